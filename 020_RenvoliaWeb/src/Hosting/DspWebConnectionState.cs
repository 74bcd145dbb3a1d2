namespace Renvolia.Web.Hosting
{

	/// <summary>State of a client connection of the web server</summary>
	public enum DspWebConnectionState
	{
		Pending = 0,
		Executing,
		SendingResponse,
		Complete,
		KeptAlive,
		Upgraded,
		Aborted,
		Failed,
		Disposed,
	}

}
