/*
 * Immutable endpoint of a device's EIP web service. Defaults are filled in at construction, and
 * both the full URL and the base address are precomputed through KTL.FormatHttpUrl.
 */
using Renvolia.Tools;
using System.IO;
using System.Net.NetworkInformation;
using System.Web;
using System.Security.Cryptography.X509Certificates;

namespace Renvolia.WES.Xerox.EIP
{
	[System.Diagnostics.DebuggerDisplay("Host={Host}, Port={Port}, SSL={UseSsl}, Url={Url}")]
	internal struct XeroxEipAddress
	{
		internal const int DEFAULT_EIP_PORT = 80;
		internal const int DEFAULT_EIP_SSL_PORT = 443;

		public readonly string Host;
		public readonly int Port;
		public readonly bool UseSsl;

		public readonly string Url;
		public readonly string BaseAddress;
		public readonly string Path;

		public XeroxEipAddress(string host, bool useSsl, int port, string path)
		{
			this.Host = host;
			this.Path = string.IsNullOrEmpty(path) ? "/webservices/office/smart_auth/1" : path;
			// A port of zero or less means unset: it becomes 443 with SSL, else 80; for example,
			// (host, true, 0, null) yields Port 443.
			if (port <= 0) port = useSsl ? DEFAULT_EIP_SSL_PORT : DEFAULT_EIP_PORT;
			this.Port = port;
			this.UseSsl = useSsl;
			this.Url = KTL.FormatHttpUrl(host, useSsl, port, this.Path);
			this.BaseAddress = KTL.FormatHttpUrl(host, useSsl, port, null);
		}

	}

}
