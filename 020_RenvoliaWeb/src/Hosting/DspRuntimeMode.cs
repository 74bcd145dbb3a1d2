namespace Renvolia.Web.Hosting
{

	/// <summary>Runtime mode of the web server</summary>
	public enum DspRuntimeMode
	{
	}

}
