namespace Renvolia.Web.Mvc
{

	/// <summary>Factory of the controllers that serve content bundles</summary>
	public interface IMvcBundleControllerFactory : IMvcControllerFactory
	{
	}

}
