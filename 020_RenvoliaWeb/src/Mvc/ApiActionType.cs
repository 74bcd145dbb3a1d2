namespace Renvolia.Web.Mvc
{

	/// <summary>Kind of an API action</summary>
	public enum ApiActionType
	{
		/// <summary>An operation called with a request, that returns a response</summary>
		Function,
	}

}
