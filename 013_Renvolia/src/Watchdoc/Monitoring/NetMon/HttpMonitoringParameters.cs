/*
 * Holds the target of an HTTP check as host, port, TLS flag and full Uri, built either from an
 * existing Uri or from parts formatted into a URL.
 */
using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{

	[System.Diagnostics.DebuggerDisplay("Uri={this.Uri}")]
	public class HttpMonitoringParameters : IHttpMonitoringParameters
	{
		public HttpMonitoringParameters(Uri uri)
		{
			Contract.NotNull(uri, nameof(uri));

			this.Uri = uri;
			this.HostName = uri.Host;
			this.Port = uri.Port;
			// Only the https scheme counts as secure.
			this.IsSecure = uri.Scheme == Uri.UriSchemeHttps;
		}

		public HttpMonitoringParameters(string uri)
			: this(new Uri(uri))
		{ }

		public HttpMonitoringParameters(string hostName, bool ssl)
			: this(hostName, 0, ssl, "/")
		{ }

		public HttpMonitoringParameters(string hostName, int port, bool ssl, string path)
		{
			Contract.NotNullOrEmpty(hostName, nameof(hostName));

			// A host of "." stands for the local machine name.
			if (hostName == ".") hostName = Environment.MachineName;

			this.HostName = hostName.ToLowerInvariant();
			// A port of zero or less picks the scheme default; for example, ("srv", 0, true, "/")
			// gives 443.
			this.Port = port > 0 ? port : (ssl ? 443 : 80);
			this.IsSecure = ssl;

			var url = Renvolia.Tools.KTL.FormatHttpUrl(hostName, ssl, port, path);

			this.Uri = new Uri(url);
		}

		public string HostName { get; }

		public int Port { get; }

		public bool IsSecure { get; }

		public Uri Uri { get; }

		public override string ToString()
		{
			return this.Uri.ToString();
		}
	}

}
