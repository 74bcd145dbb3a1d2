namespace Renvolia.Web.Hosting
{

	/// <summary>Profiling of the requests of a server or an application</summary>
	public enum DspProfilingMode
	{
		/// <summary>Only profiled when an application requests it</summary>
		OnDemand = 0,
		Disabled,
		Enabled,
	}

}
