namespace Renvolia.Web.Hosting
{

	/// <summary>Whether the server trusts the forwarding headers sent by a reverse proxy</summary>
	public enum DspReverseProxyMode
	{
		Disabled = 0,
		/// <summary>Only from the proxies in the trusted list</summary>
		OnlyForTrustedProxy,
		/// <summary>From any client</summary>
		TrustAlways,
	}

}
