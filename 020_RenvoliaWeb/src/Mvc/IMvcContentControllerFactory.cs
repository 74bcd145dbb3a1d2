namespace Renvolia.Web.Mvc
{

	/// <summary>Factory of the controllers that serve static content folders</summary>
	public interface IMvcContentControllerFactory : IMvcControllerFactory
	{
	}

}
