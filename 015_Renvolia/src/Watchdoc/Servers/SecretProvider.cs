using Renvolia.Security;
using Renvolia.Security.Certificates;
using Renvolia.Tools;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Tools.Security;

namespace Renvolia.Watchdoc.Servers
{
	/// <summary>
	/// Gère les certificats X509 sur le serveur
	/// </summary>
	public class SecretProvider : ISecretProvider
	{
		/// <summary>
		/// Default name of the configuration section that holds the certificates.
		/// </summary>
		public const string DefaultCertificatePath = "certificates";

		/// <summary>Racine: "//watchdoc/certificates"</summary>
		private ConfigNode ConfigCertificates;

		public SecretProvider(ConfigNode configCertificates)
		{
			// XPath is read from the argument, so a null node fails here before it can be stored.
			Contract.NotNull(configCertificates.XPath, nameof(configCertificates));
			ConfigCertificates = configCertificates;
		}

		/// <summary>Réserver uniquement pour les certificats</summary>
		private string GetSecretXPath(string id)
		{
			// The id is checked before it is placed inside the single-quoted XPath predicate.
			KTL.CheckIsValidXmlId(id, null);
			return "certificate[@id='" + id + "']";
		}

		/// <summary>Tente d'extraire un secret depuis la config de Watchdoc</summary>
		public bool TryGetSecret(string id, out byte[]? payload, out string? key)
		{
			payload = null;
			key = null;

			var node = ConfigCertificates.SelectSingleNode(GetSecretXPath(id));
			if (node == null)
			{
				return false;
			}

			var base64 = node.InnerText;
			// An empty element is treated the same as a missing one.
			if (string.IsNullOrEmpty(base64))
			{ // noeud vide ?
				return false;
			}

			// Malformed base64 makes FromBase64String throw a FormatException instead of returning
			// false.
			payload = Convert.FromBase64String(base64);
			// SaveSecret writes the "key" attribute only when the password is non-empty.
			key = node.GetAttribute("key");
			return true;
		}

		/// <summary>Tente de charger un certificat X509 + clé privée depuis la config de Watchdoc</summary>
		public bool TryGetSecret(string id, out X509Certificate2? certificate)
		{
			certificate = null;
			if (TryGetSecret(id, out byte[]? p12, out string? key))
			{
				certificate = CertificateHelper.ExtractFromP12(p12!, key!, out _, out _);
				return true;
			}
			return false;
		}

		/// <summary>Tente de charger un certificat X509 + clé privée depuis la config de Watchdoc</summary>
		public bool TryGetSecret(string id, out X509Certificate2? certificate, out AsymmetricAlgorithm? privateKey)
		{
			certificate = null;
			privateKey = null;
			if (TryGetSecret(id, out byte[]? p12, out string? key))
			{
				// The private key is extracted together with the certificate from the same P12 and
				// password.
				certificate = CertificateHelper.ExtractFromP12(p12!, key!, out privateKey, out _);
				return true;
			}
			return false;
		}

		/// <summary>Tente de charger un certificat X509 + clé privée depuis la config de Watchdoc</summary>
		public bool TryGetSecret(string id, out X509Certificate2? certificate, out AsymmetricAlgorithm? privateKey, out X509Certificate2[]? parents)
		{
			certificate = null;
			privateKey = null;
			parents = null;
			if (TryGetSecret(id, out byte[]? p12, out string? key))
			{
				certificate = CertificateHelper.ExtractFromP12(p12!, key!, out privateKey, out parents);
				return true;
			}
			return false;
		}

		/// <summary>Supprime un certificat par nom</summary>
		/// <param name="id">Nom du certificat</param>
		public bool DeleteSecret(string id)
		{
			return ConfigCertificates.RemoveNode(GetSecretXPath(id));
		}

		/// <summary>Enregistre un certificat (P12) dans la config de Watchdoc</summary>
		/// <param name="p12">Bundle PKCS#12 (contenant le certificat et la clé privée)</param>
		/// <param name="p12Password">Mot de passe du certificat (si pas null)</param>
		/// <param name="id">Identifiant du certificat</param>
		public void SaveSecret(string id, byte[] p12, string p12Password, bool? selfSigned, DateTime? issued = default(DateTime?), DateTime? expires = default(DateTime?))
		{
			// Base64 payload of the P12 bundle; the password, when present, goes in the "key"
			// attribute.
			var node = ConfigCertificates.CreateNode("certificate");
			node.SetAttribute("id", id);
			node.InnerText = Convert.ToBase64String(p12);

			if (!string.IsNullOrEmpty(p12Password)) node.SetAttribute("key", p12Password);
			// Dates are stored in UTC whatever kind of DateTime the caller passes.
			if (issued != null) node.SetAttribute("issued", issued.Value.ToUniversalTime());
			if (expires != null) node.SetAttribute("expires", expires.Value.ToUniversalTime());
			if (selfSigned != null) node.SetAttribute("self-signed", selfSigned.Value);

			node.InnerText = Convert.ToBase64String(p12);

			// The configuration is persisted later, not before this method returns.
			Renvolia.Configuration.Config.SaveLater();
		}

		/// <summary>Enregistre un Certificat x509 et sa clé privée dans la config de Watchdoc</summary>
		public void SaveSecret(string id, X509Certificate2 certificate, AsymmetricAlgorithm? privateKey, X509Certificate2[]? parents)
		{
			//note: ce helper génère un mot de passe aléatoire, donc là on enregistre toujours un P12
			string password = SecurityExtensions.GeneratePassword();
			var p12 = CertificateHelper.BuildP12(password, certificate, privateKey, parents);

			// The certificate counts as self-signed when the issuer and subject raw names are
			// byte-identical. The issued and expires dates come from NotBefore and NotAfter.
			SaveSecret(id, p12, password, certificate.IssuerName.RawData.SequenceEqual(certificate.SubjectName.RawData), certificate.NotBefore, certificate.NotAfter);
		}

	}


}
