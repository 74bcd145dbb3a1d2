namespace Renvolia.WES.OpenPlatform {
	using System.Diagnostics;
	using Renvolia.Tools;

	/// <summary>
	/// Port 0 or less is replaced by 49630 when SSL is used and by 49629 otherwise, so Port and Url
	/// always carry a positive port.
	/// </summary>
	[DebuggerDisplay("Host={Host}, Port={Port}, Ssl={UseSsl}, Url={Url}")]
	public struct OpenPlatformDeviceAddress {
		/// <summary>Adresse IP du device (uniquement)</summary>
		public readonly string Host;

		/// <summary>Numero de port TCP du device (ex: 49629, 49630...)</summary>
		public readonly int Port;

		/// <summary>Indique si la connexion doit être sécurisée ou non</summary>
		public readonly bool UseSsl;

		/// <summary>Url complète pour accéder au device (ex: "http://192.168.1.17:49629")</summary>
		public readonly string Url;

		/// <summary>Path du Service Web OpenPlatform (par défaut "/OutputManagementService")</summary>
		public readonly string Path;

		public OpenPlatformDeviceAddress(bool useSsl, string host) : this(useSsl, host, 0, OpenPlatformConstantes.MfpDefaultServicePath) {
		}

		public OpenPlatformDeviceAddress(bool useSsl, string host, int port, string path) {
			this.Host = host;
			this.Path = string.IsNullOrEmpty(path) ? OpenPlatformConstantes.MfpDefaultServicePath : path;
			if (port <= 0)
				port = useSsl ? OpenPlatformConstantes.MfpDefaultSslServicePort : OpenPlatformConstantes.MfpDefaultServicePort;
			this.Port = port;
			this.UseSsl = useSsl;
			this.Url = KTL.FormatHttpUrl(host, useSsl, port, Path);
		}

	}

}
