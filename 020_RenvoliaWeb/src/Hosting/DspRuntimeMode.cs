namespace Renvolia.Web.Hosting
{

	/// <summary>Runtime mode of the web server</summary>
	public enum DspRuntimeMode
	{
		/// <summary>Error pages show the type and message of exceptions only</summary>
		Release = 0,
		/// <summary>Error pages show the full exception, with its stack trace</summary>
		Debug,
	}

}
