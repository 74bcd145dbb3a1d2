namespace Renvolia.Watchdoc.Licensing
{
	using System.Security.Cryptography.X509Certificates;

	#region Server

	public static class WatchdocServerCertificates
	{
		/// <summary>
		/// Builds a new collection on every call, parsing each certificate again from its DER
		/// bytes. If any array fails to parse, the constructor throws and no collection is
		/// returned.
		/// </summary>
		public static X509Certificate2Collection GetRootCertificates() => new X509Certificate2Collection
		{
			new X509Certificate2(GetRenvoliaRootCertificateBytes()),
			new X509Certificate2(GetRenvoliaBackupCertificateBytes()),
			new X509Certificate2(GetCloudMainCertificateBytes()),
			new X509Certificate2(GetCloudBackupCertificateBytes()),
		};

		#region Certificats Renvolia

		internal static byte[] GetRenvoliaRootCertificateBytes() => new byte[] {
			// placeholder: DER-encoded licence root certificate
		};

		internal static byte[] GetRenvoliaBackupCertificateBytes() => new byte[] {
			// placeholder: DER-encoded licence backup root certificate
		};

		internal static byte[] GetCloudMainCertificateBytes() => new byte[] {
			// placeholder: DER-encoded cloud root certificate
		};

		internal static byte[] GetCloudBackupCertificateBytes() => new byte[] {
			// placeholder: DER-encoded cloud backup root certificate
		};

		#endregion

	}

	#endregion

}
