// ReSharper disable InconsistentNaming

namespace Renvolia.WES.Oki.sXP2
{
	#region class OkiDeviceAddress

	/// <summary>
	/// Immutable endpoint of a device service: every field is readonly, so Url, built once in the
	/// constructor, always matches Host, Port, UseSsl and Path.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Host={Host}, Port={Port}, Ssl={UseSsl}, Url={Url}")]
    public struct OkiDeviceAddress
	{
		public readonly string Host;
		public readonly int Port;
		public readonly bool UseSsl;
		public readonly string Url;
		public readonly string Path;

		public OkiDeviceAddress(string host, int port, bool useSsl, string path)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(host, "host");
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(path, "path");

			this.Host = host;
			this.Path = path;
			this.Port = port;
			this.UseSsl = useSsl;

			// Port is not checked here, because only host and path pass through the contract
			// checks above.
			this.Url = Renvolia.Tools.KTL.FormatHttpUrl(host, useSsl, port, this.Path);
		}
	}

	#endregion
}
