/*
 * Describes one listening address of the IPP server and turns it into absolute URIs. The
 * constructor validates its arguments, then builds the scheme, host and port text once into
 * UriPrefix, leaving out the port when it is the scheme's default. ComputeUri appends a path and
 * query to that prefix. IsSameEndpoint tells whether an incoming URI targets this endpoint, and
 * the Create helpers fix the scheme and the security label.
 */
namespace Renvolia.Printing.Ipp.Server
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking;

	public class IppServerEndpoint : IIppServerEndpoint
	{
		public string Name { get; }

		public string Security { get; }

		public string Scheme { get; }

		public string HostNameOrAddress { get; }

		public int Port { get; }

		private string UriPrefix { get; }

		public IppServerEndpoint(string name, string scheme, string hostNameOrAddress, int port, string security)
		{
			Contract.NotNullOrEmpty(name);
			Contract.NotNullOrEmpty(security);
			Contract.NotNullOrEmpty(scheme);
			Contract.NotNullOrEmpty(hostNameOrAddress);
			Contract.Positive(port);

			string prefix = scheme + "://";
			if (IPAddressHelpers.IsValidIPv6(hostNameOrAddress))
			{ // IPv6: héberger entre []
				prefix += "[" + hostNameOrAddress + "]";
			}
			else
			{
				prefix += hostNameOrAddress;
			}
			switch (port)
			{
				// Port 0 is replaced by the scheme's default and nothing is appended to the
				// prefix; for a scheme not listed here, Port stays 0.
				case 0:
				{
					switch (scheme)
					{
						case "http": { port = 80; break; }
						case "https": { port = 443; break; }
						case "ipp": { port = 631; break; }
						case "ipps": { port = 631; break; }
					}
					break;
				}
				case 80:
				{ // default for http
					if (scheme != "http") prefix += ":" + port;
					break;
				}
				case 443:
				{ // default for https
					if (scheme != "https") prefix += ":" + port;
					break;
				}
				case 631:
				{ // default for ipp and ipps
					if (scheme != "ipp" && scheme != "ipps") prefix += ":" + port;
					break;
				}
				default:
				{
					prefix += ":" + port;
					break;
				}
			}

			this.Name = name;
			this.Security = security;
			this.Scheme = scheme;
			this.HostNameOrAddress = hostNameOrAddress;
			this.Port = port;
			this.UriPrefix = prefix;
		}

		/// <summary>
		/// The path is concatenated as given, so it needs its own leading slash; a null, empty or
		/// blank query string adds no "?".
		/// </summary>
		public Uri ComputeUri(string path, string? queryString = null)
		{
			string uri = this.UriPrefix + path;
			if (!string.IsNullOrWhiteSpace(queryString)) uri += "?" + queryString;
			return new Uri(uri, UriKind.Absolute);
		}

		/// <summary>
		/// Scheme and port must match exactly, while the host comparison ignores case.
		/// </summary>
		public bool IsSameEndpoint(Uri uri)
		{
			return this.Scheme == uri.Scheme && this.Port == uri.Port && string.Equals(this.HostNameOrAddress, uri.GetComponents(UriComponents.Host, UriFormat.Unescaped), StringComparison.OrdinalIgnoreCase);
		}

		public static IppServerEndpoint CreateIpp(string name, string hostNameOrAddress, int port = 631)
		{
			return new IppServerEndpoint(name, "ipp", hostNameOrAddress, port, "none");
		}

		public static IppServerEndpoint CreateIpps(string name, string hostNameOrAddress, int port = 631)
		{
			return new IppServerEndpoint(name, "ipps", hostNameOrAddress, port, "tls");
		}

		public static IppServerEndpoint CreateHttp(string name, string hostNameOrAddress, int port = 80)
		{
			return new IppServerEndpoint(name, "http", hostNameOrAddress, port, "none");
		}

		public static IppServerEndpoint CreateHttps(string name, string hostNameOrAddress, int port = 443)
		{
			return new IppServerEndpoint(name, "https", hostNameOrAddress, port, "tls");
		}

	}


}
