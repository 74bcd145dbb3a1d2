namespace Renvolia.Web.Hosting.Authentication.Headers.Packages
{
	using System.Security.Claims;
	using Renvolia.Web.Hosting.Authentication.Certificates;

	/// <summary>Identity of the client certificate of the secured connection (no Authorization header)</summary>
	public class HttpCertificateSchemePackage : HttpSchemePackage
	{
		public HttpCertificateSchemePackage()
			: base("Certificate")
		{ }

		public override ClaimsIdentity Authenticate(IDspWebContext context)
		{
			var certificate = context.Connection?.GetClientCertificate();
			return certificate == null ? null : new X509CertificateIdentity(certificate);
		}

		protected override ClaimsIdentity ReadCredentials(string parameter) => null;

		/// <summary>The certificate is asked for by the TLS handshake, not by a challenge</summary>
		public override string GetChallenge(string realm) => null;
	}

}
