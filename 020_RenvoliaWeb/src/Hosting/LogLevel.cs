namespace Renvolia.Web.Hosting
{

	/// <summary>Level at which the calls of an action are logged</summary>
	public enum LogLevel
	{
		/// <summary>The calls are logged with the user that makes them</summary>
		User,
	}

}
