namespace Renvolia.Web.Client
{

	/// <summary>Step of a <see cref="DspQuery"/> (the step at which a failed query stopped)</summary>
	public enum DspQueryState
	{
		Initialized = 0,
		Started,
		Connecting,
		ProxyConnect,
		SendingHeaders,
		SendingBody,
		WaitingForReply,
		ReadingResponse,
		ReadingBody,
		Completed,
	}

}
