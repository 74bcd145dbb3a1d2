namespace Renvolia.Web.Hosting.Authentication.Certificates
{
	using System.Security.Claims;
	using System.Security.Cryptography.X509Certificates;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Identity of a client certificate, named after its subject, to be checked by the application</summary>
	public class X509CertificateIdentity : ClaimsIdentity
	{
		public X509CertificateIdentity(X509Certificate2 certificate)
			: base(new[] { new Claim(ClaimTypes.Name, Contract.ValueNotNull(certificate).Subject), new Claim(ClaimTypes.Thumbprint, certificate.Thumbprint) }, "Certificate")
		{
			this.Certificate = certificate;
		}

		public X509Certificate2 Certificate { get; }
	}

}
