namespace Renvolia.Web.Mvc
{

	/// <summary>Version of an API that an operation belongs to</summary>
	public enum ApiVersion
	{
		v10,
	}

}
