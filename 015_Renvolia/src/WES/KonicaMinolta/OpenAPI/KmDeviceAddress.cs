using Renvolia.Tools;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	/// <summary>Adresse IP/Hostname d'un MFP configuré pour KMOpenAPI</summary>
	[System.Diagnostics.DebuggerDisplay("Host={" + nameof(KmDeviceAddress.Host) + "}, Port={" + nameof(KmDeviceAddress.Port) + "}, Ssl={" + nameof(KmDeviceAddress.UseHttps) + "}, Url={" + nameof(KmDeviceAddress.Url) + "}")]
	public readonly struct KmDeviceAddress
	{

		/// <summary>Port TCP par défaut du service KM OpenAPI (HTTP)</summary>
		internal const int DEFAULT_OPENAPI_PORT = 50001;

		/// <summary>Port TCP par défaut du service KM OpenAPI (HTTPS)</summary>
		internal const int DEFAULT_OPENAPI_SSL_PORT = 50003;

		/// <summary>Hostname ou Adresse IP du device</summary>
		public readonly string Host;

		/// <summary>Port TCP du service OpenAPI</summary>
		public readonly int Port;

		/// <summary>True si on utilise HTTPS</summary>
		public readonly bool UseHttps;

		/// <summary>URL de base pour appeler le service</summary>
		public readonly string Url;

		/// <summary>
		/// Port 0 makes the other constructor choose the default port for the scheme.
		/// </summary>
		public KmDeviceAddress(string host, bool useHttps)
			: this(host, 0, useHttps)
		{ }

		public KmDeviceAddress(string host, int port, bool useHttps)
		{
			this.Host = host;
			// A zero or negative port selects 50003 for HTTPS and 50001 for HTTP.
			if (port <= 0) port = (useHttps ? DEFAULT_OPENAPI_SSL_PORT : DEFAULT_OPENAPI_PORT);
			this.Port = port;
			this.UseHttps = useHttps;

			this.Url = KTL.FormatHttpUrl(host, useHttps, port, "/OpenAPI");
		}

		public override string ToString() => this.Url;

		/// <summary>
		/// Url already encodes host, scheme and port. A default instance has a null Url and hashes
		/// like an empty string.
		/// </summary>
		public override int GetHashCode() => (this.Url ?? string.Empty).GetHashCode();

	}
}
