namespace Renvolia.Web.Mvc
{

	/// <summary>How an action of the web server is exposed</summary>
	public enum DSPWebMode
	{
		/// <summary>A REST operation, that reads and writes JSON</summary>
		Rest,
	}

}
