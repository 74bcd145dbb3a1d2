namespace Renvolia.Printing.Ipp.Server
{
	/// <summary>Ways for a client to authenticate on an IPP printer</summary>
	public enum IppAuthenticationMode
	{
		/// <summary>No authentication ("none" in IPP, "anonymous" in a printer path)</summary>
		None = 0,
		Anonymous = None,
		/// <summary>Inferred from the request</summary>
		Auto,
		RequestingUserName,
		Basic,
		Digest,
		Negotiate,
		Certificate,
		OAuth,
	}
}
