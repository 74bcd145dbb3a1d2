using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Security.Certificates;
using Mono.Security.X509;

namespace Renvolia.Licensing.CBSLL
{
	/// <summary>CBSLL Server License (WLK)</summary>
	[DebuggerDisplay("Status={StatusCode}, Serial={SerialNumber}, Subject={Subject}")]
	public class ServerLicense : ILicense
	{
		private static readonly SiouxSink Sioux = new SiouxSink("LIC", nameof(ServerLicense));

		internal const string DefaultPasswordP12 = "<P12_PASSWORD>";

		/// <summary>Nom de quelques attributs "connus" de la licence</summary>
		public static class KnownAttributes
		{

			/// <summary>Chaine de caractère avec le nom de la licence (demo ou client)</summary>
			public const string Name = "Name";

			/// <summary>Nom de domaine</summary>
			public const string Domain = "Domain";

			/// <summary>Nom du client</summary>
			public const string Customer = "Customer";

			/// <summary>Référence du reseller</summary>
			public const string Reseller = "Reseller";

			/// <summary>Nom DNS complet des serveurs autorisés à se servir de cette licence</summary>
			public const string FQDNS = "FQDNS";

			/// <summary>Adresse MAC des serveurs autorisés à se servir de cette licence</summary>
			public const string MAC = "MAC";

			/// <summary>Environement du serveur de cette licence: CLOUD, STAGING, SUPPORT, etc..</summary>
			public const string ENV = "ENV";

			/// <summary>Numéro du data-center</summary>
			public const string DC = "DC";

			/// <summary>Numéro du serveur dans un data-center</summary>
			public const string ST = "ST";

			/// <summary>Code identifiant le produit</summary>
			public const string Product = "Product";

			/// <summary>Sous-produit de la famille</summary>
			public const string Family = "Family";

			/// <summary>Version du produit autorisée</summary>
			public const string Version = "Version";

			/// <summary>Boolean pour indiquer si la Range est une licence de démo (false for production)</summary>
			public const string Demo = "Demo";

			/// <summary>Serie de limites paramétriques indexées par nom</summary>
			public const string Counters = "Counters";

			/// <summary>Serie de valeurs indexées par nom</summary>
			public const string Variables = "Variables";

			/// <summary>Liste de fonctionalités optionnelles qui sont activées pour cette licence</summary>
			public const string Features = "Features";

			/// <summary>Date avant laquelle les autorisations de la licence sont valides</summary>
			public const string GenerationDate = "GenerationDate";

			/// <summary>Date après laquelle les autorisations de la licence ne sont plus valides</summary>
			public const string ExpirationDate = "ExpirationDate";

			/// <summary>Date après laquelle l'achat de nouvelles instances n'est plus couverte par la maintenance</summary>
			public const string UpgradeEndDate = "UpgradeEndDate";
		}

		/// <summary>
		/// The text is WLK text and stays undecoded until Unpack. Status is UnValidated until
		/// Validate succeeds.
		/// </summary>
		internal ServerLicense(string p12Base64)
		{
			Contract.NotNull(p12Base64);
			this.m_p12Data = p12Base64;
			m_status = LicenseStatusCode.UnValidated;
		}

		/// <summary>
		/// A base64 copy is kept for Serialize. With unpackNow, format errors surface as
		/// LicenseException from this constructor.
		/// </summary>
		internal ServerLicense(byte[] blob, bool unpackNow)
		{
			Contract.NotNull(blob);
			this.m_rawData = blob; // warning: store a reference on the array
			this.m_p12Data = Convert.ToBase64String(blob);
			m_status = LicenseStatusCode.UnValidated;
			if (unpackNow) Unpack();
		}

		public static ServerLicense ReadFromBinaryFile(string path)
		{
			Contract.NotNull(path);

			if (!File.Exists(path))
			{
				throw new FileNotFoundException("License key not found", path);
			}

			var blob = File.ReadAllBytes(path);

			// An empty file is rejected here rather than later as a decode failure.
			if (blob.Length == 0) throw new InvalidOperationException("License file is empty");

			return new ServerLicense(blob, unpackNow: false);
		}

		public static ServerLicense ReadFromTextFile(string path)
		{
			Contract.NotNull(path);

			if (!File.Exists(path))
			{
				throw new FileNotFoundException("License key not found", path);
			}

			var text = File.ReadAllText(path);
			if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("License file is empty");

			return new ServerLicense(text);
		}

		public static ServerLicense ReadFromText(string p12Base64)
		{
			Contract.NotNullOrEmpty(p12Base64);

			return new ServerLicense(p12Base64);
		}

		private bool m_valid;
		private bool m_unpacked;
		private byte[] m_rawData;
		private readonly string m_p12Data;
		private string m_name;
		private string m_product;
		private string m_environment;
		private string m_version;
		private JsonObject m_attributes = JsonObject.Empty;

		private LicenseStatusCode m_status;
		private string m_lasterror;
		private ILicenseContext m_context;

		private DateTime m_expirationDate;
		private DateTime m_upgradeEndDate;
		private DateTime m_generationDate;

		private X509Certificate2 m_certificate;
		private RSA m_privateKey;
		private readonly List<X509Certificate2> m_parentCertificates = new List<X509Certificate2>();

		/// <summary>
		/// Resets state first, so a failed unpack leaves the license unusable. m_status stays
		/// BadCRC for every later failure here, whatever code the thrown exception carries. Only
		/// NotFound is stored before throwing.
		/// </summary>
		private void Unpack()
		{
			m_valid = false;
			m_unpacked = false;
			m_attributes = JsonObject.Empty;
			m_status = LicenseStatusCode.BadCRC;

			if (m_rawData == null)
			{
				// unpack
				if (string.IsNullOrEmpty(m_p12Data))
				{
					m_status = LicenseStatusCode.NotFound;
					throw new LicenseException(LicenseStatusCode.NotFound, "Invalid license key: the certificate is empty or missing");
				}

				try
				{
					// DecodeWLK drops the '#' header lines. Only its FormatException is mapped to
					// BadCRC.
					m_rawData = WLKHelper.DecodeWLK(m_p12Data);
				}
				catch (FormatException e)
				{
					throw new LicenseException(LicenseStatusCode.BadCRC, "Invalid license key: invalid or corrupted data", e);
				}
			}

			if (m_rawData == null) throw ThrowHelper.ObjectDisposedException(this);

			PKCS12 pkcs;
			try
			{
				// Every key is opened with this same container password.
				pkcs = new PKCS12(m_rawData, ServerLicense.DefaultPasswordP12);
			}
			catch (Exception e)
			{
				// Argument and overflow errors come from truncated or malformed data, and
				// cryptographic errors from a wrong password or altered content; all three map to
				// BadCRC. Anything else is a SystemError.
				if (e is ArgumentException || e is OverflowException)
				{
					throw new LicenseException(LicenseStatusCode.BadCRC, "Invalid license key: incomplete or corrupted data", e);
				}
				if (e is CryptographicException)
				{
					throw new LicenseException(LicenseStatusCode.BadCRC, "Invalid license key: invalid or hacked key", e);
				}
				throw new LicenseException(LicenseStatusCode.SystemError, "Invalid license key: could not unpack key -- " + e.ToString(), e);
			}

			if (pkcs.Certificates.Count == 0)
			{
				throw new LicenseException(LicenseStatusCode.InvalidFormat, "Invalid license key: certificate not found");
			}

			if (pkcs.Keys.Count == 0)
			{
				throw new LicenseException(LicenseStatusCode.InvalidFormat, "Invalid license key: private key not found");
			}

			// The first certificate is the license and the first key its private key. A non-RSA
			// key makes the cast throw InvalidCastException, which Validate reports as
			// SystemError.
			m_certificate = CertificateHelper.ToMsNetCertificate(pkcs.Certificates[0]);
			m_privateKey = (RSA)pkcs.Keys[0];

			m_parentCertificates.Clear();
			// The remaining certificates are intermediates, passed to chain validation.
			if (pkcs.Certificates.Count > 1)
			{
				// some parents have been included
				for (int i = 1; i < pkcs.Certificates.Count; i++)
				{
					m_parentCertificates.Add(CertificateHelper.ToMsNetCertificate(pkcs.Certificates[i]));
				}
			}

			// Same OID as ServerLicenseAttributes.LicenseAttributesOid.
			var extension = m_certificate.Extensions["1.3.6.1.4.1.31896.2.1.1"];
			if (extension == null)
			{
				throw new LicenseException(LicenseStatusCode.InvalidFormat, "Invalid license key: expected extension not found");
			}

			m_attributes = ServerLicenseAttributes.FromLicenseAttributeExtension(extension);
			m_generationDate = CertificateHelper.ExpandDateTime(m_certificate.NotBefore);
			m_expirationDate = CertificateHelper.ExpandDateTime(m_certificate.NotAfter);
			// MinValue from ExpandDateTime means no expiry and is stored as MaxValue.
			if (m_expirationDate == DateTime.MinValue) m_expirationDate = DateTime.MaxValue;

			m_name = m_attributes.Get<string>(ServerLicense.KnownAttributes.Name);
			m_product = m_attributes.Get<string>(ServerLicense.KnownAttributes.Product);
			m_version = m_attributes.Get<string>(ServerLicense.KnownAttributes.Version);
			// A missing ENV defaults to "SELFHOST", so the blank check below fails only when ENV
			// is present but empty.
			m_environment = m_attributes.Get<string>(ServerLicense.KnownAttributes.ENV) ?? "SELFHOST";
			m_upgradeEndDate = m_attributes.Get<DateTime>(ServerLicense.KnownAttributes.UpgradeEndDate);

#pragma warning disable CA1062 // Validate arguments of public methods
			if (string.IsNullOrWhiteSpace(m_name))
			{
				throw new LicenseException(LicenseStatusCode.InvalidFormat, "Invalid license key: name is missing");
			}

			if (string.IsNullOrWhiteSpace(m_product))
			{
				throw new LicenseException(LicenseStatusCode.InvalidProduct, "Invalid license key: product code is missing");
			}

			if (string.IsNullOrWhiteSpace(m_version))
			{
				throw new LicenseException(LicenseStatusCode.InvalidVersion, "Invalid license key: version is missing");
			}
#pragma warning restore CA1062 // Validate arguments of public methods

			if (string.IsNullOrWhiteSpace(m_environment))
			{
				throw new LicenseException(LicenseStatusCode.InvalidProduct, "Invalid license key: environment is missing");
			}

			// Unpacked but not yet checked. IsValid stays false until Validate completes.
			m_status = LicenseStatusCode.UnValidated;
			m_unpacked = true;
		}

		public X509Certificate2 Certificate => m_certificate;

		public RSA PrivateKey => m_privateKey;

		public JsonObject LicenseAttributes => m_attributes;

		public string Subject => m_certificate?.Subject ?? string.Empty;

		/// <summary>Identifiant unique de la licence</summary>
		public string Key => m_certificate?.SerialNumber ?? string.Empty;

		/// <summary>Numéro de série certificé de cette licence</summary>
		/// <remarks>Le numéro de série du certificat associé est égal à la clé de licence</remarks>
		public string SerialNumber => this.Key;

		public LicenseStatusCode StatusCode => m_status;

		public string LastError => m_lasterror;

		public bool IsValid => m_valid;

		/// <summary>True si la licence a une date d'expiratin et que celle-ci est inférieure à l'heure courant</summary>
		public bool IsExpired => m_expirationDate != DateTime.MinValue && m_expirationDate < DateTime.Now;

		public ILicenseContext Context => m_context;

		public JsonObject Data => m_attributes;

		public Dictionary<string, LicenseCounter> GetCounters()
		{
			return LicenseCounter.ToCounters(m_attributes.GetObject(ServerLicense.KnownAttributes.Counters));
		}

		public Dictionary<string, LicenseVariable> GetVariables()
		{
			return LicenseVariable.ToVariables(m_attributes.GetObject(ServerLicense.KnownAttributes.Variables));
		}

		public Dictionary<string, LicenseFlag> GetFeatures()
		{
			return LicenseFlag.ToFlags(m_attributes[ServerLicense.KnownAttributes.Features].AsObject());
		}

		public DateTime GenerationDate => m_generationDate;

		public DateTime ExpirationDate => m_expirationDate;

		public DateTime UpgradeEndDate => m_upgradeEndDate;

		/// <summary>Retourne vrai si les HotFixs et Upgrades sont disponibles. A défaut, les mises à jour du produit exigent une licence plus récente</summary>
		public bool IsUnderUpgrades => m_upgradeEndDate > DateTime.Now;

		public string ProductVersion => m_version;

		/// <summary>Retourne true si les upgrades de maintenance vont expirer d'ici à 2 mois</summary>
		public bool UpgradesExpireSoon
		{
			get
			{
				if (UpgradeEndDate >= DateTime.Now.AddMonths(2)) return false; // plus de 2 mois d'upgrades
				return (UpgradeEndDate.AddDays(30) > DateTime.Now);
			}
		}

		public void Validate(ILicenseContext context, bool allowExceptions)
		{
			Contract.NotNull(context);

			// Read once, so the date and chain checks all use the same instant.
			DateTime now = DateTime.Now;
			try
			{
				m_valid = false;
				m_context = context;
				if (m_p12Data == null && m_rawData == null)
				{
					throw new LicenseException(m_status, m_lasterror);
				}

				// Unpack runs only once. Later calls, e.g. with another context, reuse the parsed
				// data.
				if (!m_unpacked) Unpack();

				// A MaxValue date means no expiry and is skipped. An expiry exactly at now counts
				// as expired.
				if (m_expirationDate != DateTime.MinValue && m_expirationDate != DateTime.MaxValue && m_expirationDate <= now)
				{
					m_status = LicenseStatusCode.Expired;
					throw new LicenseException(m_status, "License expired! (" + m_expirationDate.ToDateTimeString() + ")");
				}

				// A NotBefore date still in the future is also reported as Expired.
				if (m_generationDate != DateTime.MinValue && m_generationDate >= now)
				{
					m_status = LicenseStatusCode.Expired;
					throw new LicenseException(m_status, "License expired!! (" + m_expirationDate.ToDateTimeString() + ")");
				}

				// The context must hold an X509Certificate2Collection under "ROOT_CERTIFICATES".
				// DummyLicenseContext needs SetMetaData for this before Validate.
				var localRootCertificates = context.GetMetaData("ROOT_CERTIFICATES") as X509Certificate2Collection;
				if (localRootCertificates == null)
				{
					throw new LicenseException(LicenseStatusCode.SystemError, "Corrupted state: could get the list of valid root certificates from the local context");
				}

				// The chain runs from the license through the embedded parents to one of the local
				// roots, checked at now. Any status flag fails it.
				var chainStatus = CertificateHelper.CheckCertificateIsValid(m_certificate, localRootCertificates, new X509Certificate2Collection(m_parentCertificates.ToArray()), now);
				if (chainStatus != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
				{
					m_status = LicenseStatusCode.InvalidOrigin;
					throw new LicenseException(LicenseStatusCode.InvalidOrigin, $"Invalid license key: Chain validation failed ({chainStatus})");
				}

				if (!context.AcceptProductCode(m_product))
				{
					m_status = LicenseStatusCode.InvalidProduct;
					throw new LicenseException(LicenseStatusCode.InvalidProduct, "The license is for another product! (" + m_product + " != " + string.Join(", ", context.GetProductCodes()) + ")");
				}

				// A version of "*" skips the check. Otherwise the license version is matched as a
				// pattern by the context.
				if (m_version != "*" && !context.AcceptVersion(m_version))
				{
					m_status = LicenseStatusCode.InvalidVersion;
					throw new LicenseException(LicenseStatusCode.InvalidVersion, $"The license is for another version of this product! ({m_version} != {context.GetVersion()})");
				}

				if (!context.AcceptEnvironment(m_environment))
				{
					m_status = LicenseStatusCode.InvalidEnvironment;
					throw new LicenseException(LicenseStatusCode.InvalidEnvironment, "The license is for another environment! (" + m_environment + " != " + string.Join(", ", context.GetEnvironments()) + ")");
				}

				var macs = m_attributes.Get<string[]>(ServerLicense.KnownAttributes.MAC) ?? [];
				var fqdns = m_attributes.Get<string[]>(ServerLicense.KnownAttributes.FQDNS) ?? [];

				bool hasMacs = macs.Any(s => !string.IsNullOrWhiteSpace(s));
				bool hasFqdns = fqdns.Any(s => !string.IsNullOrWhiteSpace(s));

				// A key without MAC and FQDNS restrictions is accepted only when ENV is "CLOUD"
				// (case-insensitive).
				if (!hasMacs && !hasFqdns)
				{ // les restrictions de security sont presentes que pour les environements "sensibles"
					bool hasSecurity = !string.Equals(m_environment, "CLOUD", StringComparison.OrdinalIgnoreCase);
					if (hasSecurity)
					{
						m_status = LicenseStatusCode.InvalidFormat;
						throw new LicenseException(LicenseStatusCode.SystemError, "Invalid license key: There should be either a MAC or FQDNS restriction !");
					}
				}

				if (hasMacs)
				{ // la license a des restrictions de MAC
					var hostMacs = m_context.MACAddresses ?? [];
					// One shared address is enough. Comparison is exact apart from case, so
					// separators and format must be identical.
					bool foundMac = macs.Any(mac => hostMacs.Contains(mac, StringComparer.OrdinalIgnoreCase));
					if (!foundMac)
					{ // Aucunes des mac de la license ne correspond 
						m_status = LicenseStatusCode.InvalidServer;
						throw new LicenseException(LicenseStatusCode.InvalidServer, "Invalid license key: No MAC address found on this server (" + string.Join(", ", hostMacs) + ") matches at least one authorized by the license (" + string.Join(", ", macs) + ")");
					}
				}

				if (hasFqdns)
				{ // la license a des restrictions de FQDNS 
					string thisFqdns = m_context.FullyQualifiedDnsName;
					// "*.corp.local" matches any name ending in ".corp.local", e.g.
					// "a.b.corp.local", but not "corp.local" itself. Other entries need an exact
					// case-insensitive match. Blank entries never match.
					bool foundFqdns = fqdns.Any(fqdns => !string.IsNullOrWhiteSpace(fqdns) ? !fqdns.StartsWith("*.", StringComparison.Ordinal) ? string.Equals(thisFqdns, fqdns, StringComparison.OrdinalIgnoreCase) : thisFqdns.EndsWith(fqdns.Substring(1), StringComparison.OrdinalIgnoreCase) : false);
					if (!foundFqdns)
					{ // Le serveur n'a pas le FQDNS autorisé par la license 
						m_status = LicenseStatusCode.InvalidServer;
						throw new LicenseException(LicenseStatusCode.InvalidServer, "Invalid license key: Server (" + thisFqdns + ") is not an authorized host, or is not in the sub-domain authorized by the license (" + string.Join(", ", fqdns) + ")");
					}
				}


				// Revocation is checked last, after every other check has passed.
				if (context.IsRevokedKey(this.Key))
				{
					// la license a été revoquée spécialement
					m_status = LicenseStatusCode.Revoked;
					string exception = "The license key " + this.Key + " does not seem to be valid anymore. Please contact support@licensing-vendor.example to obtain a new valid server key";
					Sioux.Fatal(exception);
					throw new LicenseException(m_status, exception);
				}

				// The only place m_valid becomes true.
				m_valid = true;
				m_status = LicenseStatusCode.Valid;
			}
			catch (LicenseException e)
			{

				// The message is always stored. It is rethrown only with allowExceptions;
				// otherwise the status keeps the code set before the throw.
				if (allowExceptions)
				{
					m_lasterror = e.Message;
					Sioux.Warning($"License validation failed: {m_status} / {m_lasterror}");
					throw;
				}
				else
				{
					m_lasterror = e.Message;
					Sioux.Warning("Uncaught license exception!", e);
				}
			}
			catch (Exception e)
			{
				Sioux.Fatal("Internal licence error!", e);
				// SystemError is set only when the exception is swallowed.
				if (allowExceptions)
				{
					throw;
				}
				else
				{
					m_status = LicenseStatusCode.SystemError;
					m_lasterror = e.Message;
				}
			}
		}

		public void Invalidate(LicenseStatusCode code, string message = null)
		{
			// Valid is rejected, so only Validate can make the license valid.
			if (code == LicenseStatusCode.Valid) throw new ArgumentException("Must be an error code", nameof(code));
			m_valid = false;
			m_status = code;
			if (message != null)
			{
				m_lasterror = message;
			}
		}

		/// <summary>Vérifie si la date d'expiration est dépassée, et si oui, changer le status de la licence en conséquence</summary>
		/// <returns>Vrai si la licence est valide (et n'a pas encore expirée), ou faux sinon</returns>
		public bool CheckExpiration()
		{
			// Only a Valid license can move to Expired. Other statuses are left as they are.
			if (m_status != LicenseStatusCode.Valid)
			{
				return false;
			}
			else if (IsExpired)
			{
				m_status = LicenseStatusCode.Expired;
				m_valid = false;
				return false;
			}
			return true;
		}

		/// <summary>Retourne le contenu en bytes de cette licence</summary>
		public byte[] GetBytes()
		{
			// Decoded once and cached. The stored array itself is returned, so changes to it
			// affect this license.
			if (m_p12Data != null && m_rawData == null)
			{
				m_rawData = Convert.FromBase64String(m_p12Data);
			}
			return m_rawData;
		}

		/// <summary>Retourne le contenu de la licence encodé en une chaine de caractères Base64</summary>
		public string Serialize()
		{
			return Convert.ToBase64String(GetBytes());
		}
	}

}
