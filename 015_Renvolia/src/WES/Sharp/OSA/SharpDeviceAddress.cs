using System;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.WES.Sharp.OSA
{
	using System.Diagnostics;
	[DebuggerDisplay("Host={Host}, Port={Port}, Ssl={UseSsl}, Url={Url}")]
	struct SharpDeviceAddress
	{
		/// <summary>Default Port for HTTP Services</summary>
		internal const int DEFAULT_OSA_PORT = 80;

		/// <summary>Default Port for Secure HTTPS Services</summary>
		internal const int DEFAULT_OSA_SSL_PORT = 443;

		/// <summary>Host name or IP address of the device</summary>
		public readonly string Host;

		/// <summary>HTTP Port of the device</summary>
		public readonly int Port;

		/// <summary>If True, uses HTTPS instead of HTTP</summary>
		public readonly bool UseSsl;

		/// <summary>Absolute URL of the device</summary>
		public readonly string Url;

		/// <summary>Path of the remote service (if not using the default path)</summary>
		public readonly string Path;

		/// <summary>
		/// Port 0 makes the main constructor pick 443 or 80 from useSsl.
		/// </summary>
		public SharpDeviceAddress(string host, bool useSsl)
			: this(host, 0, useSsl, "/MfpWebServices/MFPCoreWS.asmx")
		{ }

		public SharpDeviceAddress(string host, int port, bool useSsl, string path)
		{
			this.Host = host;
			// A null or empty path falls back to the helper's default service path.
			this.Path = String.IsNullOrEmpty(path) ? SharpOsaHelper.DefaultMfpServicePath : path;
			// Any port of zero or less is replaced; for example (host, 0, true) gives Port 443.
			if (port <= 0) port = useSsl ? DEFAULT_OSA_SSL_PORT : DEFAULT_OSA_PORT;
			this.Port = port;
			this.UseSsl = useSsl;
			this.Url = KTL.FormatHttpUrl(host, useSsl, port, this.Path);
		}
	}
}
