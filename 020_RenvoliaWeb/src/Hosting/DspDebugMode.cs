namespace Renvolia.Web.Hosting
{

	/// <summary>Debug mode of an application or a request</summary>
	public enum DspDebugMode
	{
		/// <summary>Uses the application or server settings</summary>
		Inherits = 0,
		Disabled,
		Forced,
		/// <summary>Debug mode, with the javascript served unminified</summary>
		DebugJavascript,
	}

}
