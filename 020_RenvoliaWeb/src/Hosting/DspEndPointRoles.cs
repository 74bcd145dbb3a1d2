namespace Renvolia.Web.Hosting
{
	using System;

	/// <summary>Roles of a server end point</summary>
	[Flags]
	public enum DspEndPointRoles
	{
		None = 0,
		/// <summary>Bound to a local address</summary>
		HasBindAddress = 1,
		/// <summary>Reachable from other hosts than this one</summary>
		Public = 2,
		/// <summary>Receives SSL connections</summary>
		Secure = 4,
		/// <summary>Receives the connections that a remote host hands back to this server</summary>
		ReverseHost = 8,
		/// <summary>Serves the global web services</summary>
		GlobalWebService = 16,
		All = HasBindAddress | Public | Secure | ReverseHost | GlobalWebService,
	}

}
