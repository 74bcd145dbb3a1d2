using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Renvolia.Licensing.CBSLL
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security.Certificates;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Web;

	/// <summary>Gives the capability to sign data with a specified algorithm and certificate(Private key)</summary>
	public class ServerLicenseGenerator
	{

		/// <summary>
		/// Hash algorithm name passed to CreateLeafServerCertificate when the issuer signs each
		/// child certificate.
		/// </summary>
		public string HashName { get; set; } = "SHA256";

		/// <summary>
		/// Certificates bundled into every generated P12 next to the leaf; ReadFromFile never adds
		/// a self-signed one.
		/// </summary>
		public List<X509Certificate2> IssuerParents { get; } = new List<X509Certificate2>();

		/// <summary>Creates a signer for a certificate <br/>Private key must be available</summary>
		/// <param name="issuerCertificate">Certificate with a valid privakeky</param>
		public ServerLicenseGenerator(X509Certificate2 issuerCertificate, AsymmetricAlgorithm issuerPrivateKey)
		{
			Contract.NotNull(issuerCertificate, nameof(issuerCertificate));
			Contract.NotNull(issuerPrivateKey, nameof(issuerPrivateKey));
			this.Certificate = issuerCertificate;
			this.PrivateKey = issuerPrivateKey;
		}

		/// <summary>Load a certificate that will be used to generate licenses</summary>
		public static ServerLicenseGenerator ReadFromFile(string path, string password)
		{
			byte[] buffer = System.IO.File.ReadAllBytes(path);

			// load all parts of the P12
			X509Certificate2 cert = CertificateHelper.ExtractFromP12(buffer, password, out var privateKey, out var chain);

			// create the signer, authorized as an issuer of licenses if it contains a valid private key for the certificate
			var generator = new ServerLicenseGenerator(cert, privateKey);

			// the certificate is automatically added to the "parent" list if it is an intermediate CA
			if (cert.Issuer != cert.Subject) generator.IssuerParents.Add(cert);

			// then add the chain intermediaries
			if (chain.Length > 0 && chain[0].Issuer != chain[0].Subject)
			{
				// Only the first chain entry is added, and only when it is not self-signed.
				generator.IssuerParents.Add(chain[0]);
			}

			return generator;
		}

		/// <summary>Issuer certificate of the ServerLicenseSigner</summary>
		public X509Certificate2 Certificate { get; }
		public AsymmetricAlgorithm PrivateKey { get; }

		/// <summary>Generates a certificate that will be used for license generation</summary>
		public ServerLicense CreateChildLicense(string serverName, string customerName, string partnerName, string environment, string[]? allowedDnsNames, string[]? allowedMacAddresses, JsonObject attributes, DateTime? expiresOn = null)
		{
			Contract.NotNull(attributes, nameof(attributes));

			// Whitespace-only names are rejected like null; environment is not checked here and a
			// null one fails the MAC rule below.
			if (string.IsNullOrWhiteSpace(serverName)) throw new ArgumentException("Server name is required", nameof(serverName));
			if (string.IsNullOrWhiteSpace(customerName)) throw new ArgumentException("Customer name is required", nameof(customerName));
			if (string.IsNullOrWhiteSpace(partnerName)) throw new ArgumentException("Reseller name is required", nameof(partnerName));

			var dn = new System.Text.StringBuilder();
			// Each value is DN-escaped before it is placed in the subject.
			dn.Append("CN=").Append(LdapEncoder.EscapeDn(serverName));
			dn.Append(", OU=").Append(LdapEncoder.EscapeDn(customerName));
			dn.Append(", OU=").Append(LdapEncoder.EscapeDn(partnerName));
			dn.Append(", O=" + Oem.Assembly.Manufacturer + ", C=FR");
			string? subjectName = dn.ToString();

			// Read once so GenerationDate and notBefore come from the same instant. notBefore is
			// (now - 12h).Date: at 08:00 UTC that is midnight of the previous day, at 15:00 UTC
			// midnight of the same day.
			DateTime nowUTC = DateTime.UtcNow;
			// True when no DNS name is given or every name is single-label or ends in .local,
			// except media.local and its subdomains. Example: {"srv01", "db.local"} gives true,
			// {"srv.example.com"} gives false.
			var IsNatted = allowedDnsNames == null || allowedDnsNames.Length == 0 || allowedDnsNames.All(dns => (dns.IndexOf('.') < 0 || (dns.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && !string.Equals(dns, "media.local", StringComparison.OrdinalIgnoreCase) && !dns.EndsWith(".media.local", StringComparison.OrdinalIgnoreCase))));
			if (IsNatted)
			{
				// A MAC list counts as empty when null, zero-length or made only of blank entries.
				var isMACEmpty = allowedMacAddresses == null || allowedMacAddresses.Length == 0 || allowedMacAddresses.All(mac => (string.IsNullOrWhiteSpace(mac)));
				if (isMACEmpty)
				{
					// True for every environment except CLOUD (case-insensitive), so only a CLOUD
					// license may lack both a routable DNS name and a MAC address.
					var isCloud = !string.Equals(environment, "CLOUD", StringComparison.OrdinalIgnoreCase);
					if (isCloud)
					{
						throw new ArgumentException("License generated for server outside a valid domain MUST have a MAC address attribute!", nameof(allowedDnsNames));
					}
				}
			}

			// add metadata
			attributes.Set<string>("Name", serverName);
			// The caller's attributes object is changed in place and then embedded as-is, so all
			// keys must be set before the extension is built.
			attributes.Set<string>("Customer", customerName);
			attributes.Set<string>("Reseller", partnerName);
			attributes.Set<string[]>("FQDNS", allowedDnsNames);
			attributes.Set<string[]>("MAC", allowedMacAddresses);
			attributes.Set<string>("ENV", environment);
			attributes.Set<DateTime>("GenerationDate", nowUTC);
			if (expiresOn != null)
			{
				// Without expiresOn no ExpirationDate key is written and the certificate runs to
				// DateTime.MaxValue.
				attributes.Set<DateTime>("ExpirationDate", expiresOn.Value);
			}

			// All license metadata travels in this single extension of the leaf certificate.
			var extensions = new X509ExtensionCollection()
			{
				ServerLicenseAttributes.ToLicenseAttributeExtension(attributes)
			};

			// creates a child certificate that will be used to authentify the server (as TLS server cert or as authentication for license signing)
			// we use a short lived key (512bits) because its role is to validate the server's license with the vendor
			var keyValidation = new RSACryptoServiceProvider(512);

			// note: to be sure that we don't have any time sync issue, the dates are set to midnight the current day
			var notBefore = nowUTC.Subtract(TimeSpan.FromHours(12)).Date; // « 12AM »
			var notAfter = KTL.Time2359(expiresOn ?? DateTime.MaxValue); // If the license has no expiration, we generate a certificate that is valid up to year 9999

			var cert = CertificateHelper.CreateLeafServerCertificate(
				subjectName,
				keyValidation,
				this.Certificate,
				this.PrivateKey,
				notBefore,
				notAfter,
				extensions,
				HashName);

			// create the final signedlicense.
			var m_pfxFile = CertificateHelper.BuildP12("P12_PASSWORD_PLACEHOLDER", cert, keyValidation, IssuerParents.ToArray());
			var sl = new ServerLicense(m_pfxFile, unpackNow: true);
			return sl;
		}
	}
}
