namespace Renvolia.Printing.Ipp.Server
{
	using System;

	/// <summary>Address under which the IPP server is reached (scheme, host and port)</summary>
	public interface IIppServerEndpoint
	{
		string Name { get; }

		string Security { get; }

		string Scheme { get; }

		string HostNameOrAddress { get; }

		int Port { get; }

		/// <summary>Returns the absolute URI of a path on this endpoint</summary>
		Uri ComputeUri(string path, string? queryString = null);

		/// <summary>Tests if an absolute URI points at this endpoint</summary>
		bool IsSameEndpoint(Uri uri);
	}
}
