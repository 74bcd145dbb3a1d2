using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security;
using PKCS12 = Mono.Security.X509.PKCS12;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Security.Certificates
{
	/// <summary>Conversions and checks of X.509 certificates</summary>
	public static class CertificateHelper
	{

		/// <summary>Converts a certificate read by Mono.Security into a certificate of the framework</summary>
		public static X509Certificate2 ToMsNetCertificate(Mono.Security.X509.X509Certificate certificate)
		{
			Contract.NotNull(certificate);
			return new X509Certificate2(certificate.RawData);
		}

		/// <summary>Maps the bounds of the validity period of a certificate to the bounds of <see cref="DateTime"/></summary>
		/// <returns><see cref="DateTime.MaxValue"/> for the "no expiration" date of X.509 (the last day of 9999), <see cref="DateTime.MinValue"/> for a date at or before the first one that a certificate can hold (1950), or else the date</returns>
		public static DateTime ExpandDateTime(DateTime date)
		{
			if (date.Year >= 9999) return DateTime.MaxValue;
			if (date.Year <= 1950 && date.Month == 1 && date.Day == 1) return DateTime.MinValue;
			return date;
		}

		/// <summary>Checks that a certificate chains up, through intermediate certificates, to one of a list of roots, at a given time</summary>
		/// <returns><see cref="X509ChainStatusFlags.NoError"/> if the chain is valid; else the faults found (<see cref="X509ChainStatusFlags.UntrustedRoot"/> if it does not end on one of <paramref name="roots"/>)</returns>
		public static X509ChainStatusFlags CheckCertificateIsValid(X509Certificate2 certificate, X509Certificate2Collection roots, X509Certificate2Collection intermediates, DateTime now)
		{
			Contract.NotNull(certificate);
			Contract.NotNull(roots);
			using (var chain = new X509Chain())
			{
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
				chain.ChainPolicy.VerificationTime = now;
				chain.ChainPolicy.ExtraStore.AddRange(roots);
				if (intermediates != null) chain.ChainPolicy.ExtraStore.AddRange(intermediates);
				chain.Build(certificate);

				var status = X509ChainStatusFlags.NoError;
				foreach (var s in chain.ChainStatus) status |= s.Status;
				// the roots are those of the caller, not those of the machine
				status &= ~X509ChainStatusFlags.UntrustedRoot;

				var top = chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : certificate;
				if (!roots.Cast<X509Certificate2>().Any(root => string.Equals(root.Thumbprint, top.Thumbprint, StringComparison.OrdinalIgnoreCase)))
				{
					status |= X509ChainStatusFlags.UntrustedRoot;
				}
				return status;
			}
		}

		/// <summary>Hashes data with a named algorithm (see <see cref="HashNames"/>)</summary>
		public static byte[] ComputeHash(string hashAlgorithm, byte[] buffer, int offset, int count)
		{
			Contract.NotNullOrEmpty(hashAlgorithm);
			using (var algorithm = HashAlgorithm.Create(hashAlgorithm) ?? throw new ArgumentException($"Unknown hash algorithm '{hashAlgorithm}'", nameof(hashAlgorithm)))
			{
				return algorithm.ComputeHash(buffer, offset, count);
			}
		}

		/// <summary>Hashes data with a named algorithm (see <see cref="HashNames"/>)</summary>
		public static byte[] ComputeHash(string hashAlgorithm, byte[] data)
		{
			Contract.NotNull(data);
			return ComputeHash(hashAlgorithm, data, 0, data.Length);
		}

		/// <summary>Hashes data with a named algorithm (see <see cref="HashNames"/>)</summary>
		public static Slice ComputeHash(string hashAlgorithm, Slice data)
		{
			return ComputeHash(hashAlgorithm, data.Array ?? Array.Empty<byte>(), data.Offset, data.Count).AsSlice();
		}

		/// <summary>Signs data with an RSA key (PKCS #1 v1.5)</summary>
		public static byte[] CreatePkcs1Signature(byte[] data, RSA privateKey, string hashAlgorithm)
		{
			Contract.NotNull(privateKey);
			var formatter = new RSAPKCS1SignatureFormatter(privateKey);
			formatter.SetHashAlgorithm(hashAlgorithm);
			return formatter.CreateSignature(ComputeHash(hashAlgorithm, data));
		}

		/// <summary>Public point of an elliptic curve key: its X and Y coordinates, one after the other</summary>
		public static ArraySegment<byte> GetECDsaPublicKey(ECDsa key)
		{
			Contract.NotNull(key);
			var q = key.ExportParameters(false).Q;
			var point = new byte[q.X.Length + q.Y.Length];
			Buffer.BlockCopy(q.X, 0, point, 0, q.X.Length);
			Buffer.BlockCopy(q.Y, 0, point, q.X.Length, q.Y.Length);
			return new ArraySegment<byte>(point);
		}

		/// <summary>Appends bytes as a PEM section ("-----BEGIN label-----", base64 in lines of 64 characters, "-----END label-----")</summary>
		public static StringBuilder AppendPemSection(StringBuilder sb, byte[] data, string label)
		{
			sb.Append("-----BEGIN ").Append(label).Append("-----\n");
			var base64 = Convert.ToBase64String(data);
			for (int i = 0; i < base64.Length; i += 64)
			{
				sb.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
			}
			return sb.Append("-----END ").Append(label).Append("-----\n");
		}

		/// <summary>Opens a PKCS#12 container</summary>
		public static PKCS12 LoadP12(byte[] p12, string password)
		{
			Contract.NotNull(p12);
			return new PKCS12(p12, password);
		}

		/// <summary>Reads the certificate, its private key and its parent certificates from a PKCS#12 container</summary>
		/// <returns>The first certificate of the container</returns>
		public static X509Certificate2 ExtractFromP12(PKCS12 p12, out AsymmetricAlgorithm privateKey, out X509Certificate2[] parents)
		{
			Contract.NotNull(p12);
			if (p12.Certificates.Count == 0) throw new CryptographicException("The container holds no certificate");
			privateKey = p12.Keys.Count > 0 ? (AsymmetricAlgorithm) p12.Keys[0] : null!;
			parents = new X509Certificate2[p12.Certificates.Count - 1];
			for (int i = 1; i < p12.Certificates.Count; i++) parents[i - 1] = ToMsNetCertificate(p12.Certificates[i]);
			return ToMsNetCertificate(p12.Certificates[0]);
		}

		/// <summary>Reads the certificate, its private key and its parent certificates from a PKCS#12 container</summary>
		public static X509Certificate2 ExtractFromP12(byte[] p12, string password, out AsymmetricAlgorithm privateKey, out X509Certificate2[] parents)
		{
			return ExtractFromP12(LoadP12(p12, password), out privateKey, out parents);
		}

		/// <summary>Builds a PKCS#12 container that holds a certificate, its private key, and its parent certificates</summary>
		public static byte[] BuildP12(string password, X509Certificate2 certificate, AsymmetricAlgorithm privateKey, X509Certificate2[]? parents = null)
		{
			Contract.NotNull(certificate);
			var p12 = new PKCS12 { Password = password };
			p12.AddCertificate(new Mono.Security.X509.X509Certificate(certificate.RawData));
			if (parents != null)
			{
				foreach (var parent in parents) p12.AddCertificate(new Mono.Security.X509.X509Certificate(parent.RawData));
			}
			if (privateKey != null) p12.AddPkcs8ShroudedKeyBag(ToDerKey(privateKey));
			return p12.GetBytes();
		}

		/// <summary>Writes a PKCS#12 container again, under another password</summary>
		public static byte[] ResignP12(PKCS12 p12, string password)
		{
			Contract.NotNull(p12);
			var copy = new PKCS12 { Password = password };
			foreach (Mono.Security.X509.X509Certificate certificate in p12.Certificates) copy.AddCertificate(certificate);
			foreach (AsymmetricAlgorithm key in p12.Keys) copy.AddPkcs8ShroudedKeyBag(ToDerKey(key));
			return copy.GetBytes();
		}

		/// <summary>The key as PKCS#8 holds it: Mono pads the private numbers of an RSA key to their full size, Mono.Security writes them as they are, and a container whose key has an integer with a leading zero byte is read back without its key</summary>
		private static AsymmetricAlgorithm ToDerKey(AsymmetricAlgorithm key) => key is RSA rsa ? new UnpaddedRsa(rsa) : key;

		/// <summary>An RSA key that exports its private numbers without leading zero bytes</summary>
		private sealed class UnpaddedRsa : RSA
		{
			private readonly RSA m_key;

			public UnpaddedRsa(RSA key)
			{
				m_key = key;
				this.KeySizeValue = key.KeySize;
			}

			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				var p = m_key.ExportParameters(includePrivateParameters);
				if (includePrivateParameters)
				{
					p.D = TrimInteger(p.D);
					p.P = TrimInteger(p.P);
					p.Q = TrimInteger(p.Q);
					p.DP = TrimInteger(p.DP);
					p.DQ = TrimInteger(p.DQ);
					p.InverseQ = TrimInteger(p.InverseQ);
				}
				return p;
			}

			public override void ImportParameters(RSAParameters parameters) => m_key.ImportParameters(parameters);
		}

		/// <summary>RSA public key of a certificate</summary>
		public static RSA GetPublicKey(X509Certificate2 certificate)
		{
			Contract.NotNull(certificate);
			return (RSA) certificate.PublicKey.Key;
		}

		/// <summary>True if <paramref name="now"/> is within the validity period of the certificate</summary>
		public static bool CheckCertificateIsCurrent(X509Certificate2 certificate, DateTime now)
		{
			Contract.NotNull(certificate);
			return certificate.NotBefore <= now && now <= certificate.NotAfter;
		}

		/// <summary>Creates a self-signed certificate authority</summary>
		public static X509Certificate2 CreateRootCACertificate(string subject, AsymmetricAlgorithm key, DateTime notBefore, DateTime notAfter, X509ExtensionCollection? extensions = null, string hashName = HashNames.SHA256)
		{
			return CreateCertificate(subject, key, subject, key, true, notBefore, notAfter, extensions, hashName);
		}

		/// <summary>Creates a certificate signed by a certificate authority</summary>
		public static X509Certificate2 CreateLeafServerCertificate(string subject, AsymmetricAlgorithm key, X509Certificate2 issuer, AsymmetricAlgorithm issuerKey, DateTime notBefore, DateTime notAfter, X509ExtensionCollection? extensions = null, string hashName = HashNames.SHA256)
		{
			Contract.NotNull(issuer);
			// the issuer's name in the order of its encoding, which the builder keeps (X509Certificate2.Subject reverses it)
			return CreateCertificate(subject, key, new Mono.Security.X509.X509Certificate(issuer.RawData).SubjectName, issuerKey, false, notBefore, notAfter, extensions, hashName);
		}

		private static X509Certificate2 CreateCertificate(string subject, AsymmetricAlgorithm key, string issuer, AsymmetricAlgorithm issuerKey, bool authority, DateTime notBefore, DateTime notAfter, X509ExtensionCollection? extensions, string hashName)
		{
			Contract.NotNullOrEmpty(subject);
			Contract.NotNull(key);
			Contract.NotNull(issuerKey);

			var serial = new byte[16];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(serial);
			serial[0] &= 0x7F; // positive

			var builder = new Mono.Security.X509.X509CertificateBuilder(3)
			{
				SerialNumber = serial,
				IssuerName = issuer,
				SubjectName = subject,
				NotBefore = notBefore.ToUniversalTime(),
				NotAfter = notAfter.ToUniversalTime(),
				SubjectPublicKey = key,
				Hash = hashName,
			};
			if (authority)
			{
				builder.Extensions.Add(new Mono.Security.X509.Extensions.BasicConstraintsExtension { CertificateAuthority = true });
			}
			if (extensions != null)
			{
				foreach (X509Extension extension in extensions)
				{
					var asn = new ASN1(TAG_SEQUENCE);
					asn.Add(ASN1Convert.FromOid(extension.Oid.Value));
					if (extension.Critical) asn.Add(new ASN1(TAG_BOOLEAN, new byte[] { 0xFF }));
					asn.Add(new ASN1(0x04, extension.RawData));
					builder.Extensions.Add(new Mono.Security.X509.X509Extension(asn));
				}
			}
			return new X509Certificate2(builder.Sign(issuerKey));
		}

		/// <summary>Creates a certificate signed by another one</summary>
		/// <param name="isCA">If true, the certificate can sign other certificates</param>
		public static X509Certificate2 CreateCertificate(string subject, AsymmetricAlgorithm key, X509Certificate2 issuer, AsymmetricAlgorithm issuerKey, bool isCA, DateTime notBefore, DateTime notAfter, X509ExtensionCollection? extensions)
		{
			Contract.NotNull(issuer);
			return CreateCertificate(subject, key, new Mono.Security.X509.X509Certificate(issuer.RawData).SubjectName, issuerKey, isCA, notBefore, notAfter, extensions, HashNames.SHA256);
		}

		/// <summary>Creates a self-signed certificate for a server, valid for its names and addresses</summary>
		public static X509Certificate2 CreateNewSelfSignedCertificate(string subject, RSA key, string[]? altNames)
		{
			var now = DateTime.UtcNow;
			return CreateCertificate(subject, key, subject, key, false, now.AddDays(-1), now.AddYears(1), GetAltNamesExtensions(altNames), HashNames.SHA256);
		}

		/// <summary>Creates a new key and its certificate for a server, signed by an issuer (or by itself), in a PKCS#12 container</summary>
		/// <param name="subject">Subject of the certificate</param>
		/// <param name="password">Password of the container</param>
		/// <param name="altNames">Names and addresses of the server</param>
		/// <param name="hashName">Hash of the signature</param>
		/// <param name="keySize">Size of the new RSA key, in bits</param>
		/// <param name="issuer">Certificate of the issuer, or null for a self-signed certificate</param>
		/// <param name="issuerKey">Private key of the issuer, or null for a self-signed certificate</param>
		/// <param name="isCA">If true, the certificate can sign other certificates</param>
		public static PKCS12 CreateNewSelfSignedP12(string subject, string password, string[]? altNames, string hashName, int keySize, X509Certificate2? issuer, AsymmetricAlgorithm? issuerKey, bool isCA)
		{
			// a key size of 0 (DspWebServer's default) takes 2048 bits
			var key = new RSACryptoServiceProvider(keySize > 0 ? keySize : 2048);
			var now = DateTime.UtcNow;
			var certificate = CreateCertificate(subject, key, issuer?.Subject ?? subject, issuerKey ?? key, isCA, now.AddDays(-1), now.AddYears(isCA ? 10 : 1), GetAltNamesExtensions(altNames), hashName);
			return new PKCS12(BuildP12(password, certificate, key, issuer != null ? new[] { issuer } : null), password);
		}

		private static X509ExtensionCollection GetAltNamesExtensions(string[]? altNames)
		{
			var extensions = new X509ExtensionCollection();
			if (altNames != null && altNames.Length > 0)
			{
				var san = new Mono.Security.X509.Extensions.SubjectAltNameExtension(null, altNames.Where(n => !System.Net.IPAddress.TryParse(n, out _)).ToArray(), altNames.Where(n => System.Net.IPAddress.TryParse(n, out _)).ToArray(), null);
				// the encoded extension is SEQUENCE { OID, [critical,] OCTET STRING value }
				var encoded = new ASN1(san.GetBytes());
				extensions.Add(new X509Extension(san.Oid, encoded[encoded.Count - 1].Value, san.Critical));
			}
			return extensions;
		}

		/// <summary>Copy of a certificate that holds its private key</summary>
		public static X509Certificate2 BindPrivateKeyToCertificate(X509Certificate2 certificate, RSA key)
		{
			Contract.NotNull(certificate);
			// through a PKCS#12 container, since not every runtime lets a key be set on a certificate
			return new X509Certificate2(BuildP12(string.Empty, certificate, key), string.Empty, X509KeyStorageFlags.Exportable);
		}

		/// <summary>RSA private key of a certificate</summary>
		public static RSA GetPrivateKey(X509Certificate2 certificate)
		{
			Contract.NotNull(certificate);
			return (RSA) certificate.PrivateKey;
		}

		/// <summary>Public part of an RSA key</summary>
		public static RSA ConvertPrivateKeyToPublic(RSA key)
		{
			Contract.NotNull(key);
			var publicKey = RSA.Create();
			publicKey.ImportParameters(key.ExportParameters(false));
			return publicKey;
		}

		/// <summary>Signs a hash already computed over <paramref name="data"/> with an RSA key (PKCS #1 v1.5)</summary>
		public static byte[] CreatePkcs1Signature(byte[] data, byte[] hash, RSA privateKey, string hashAlgorithm)
		{
			Contract.NotNull(privateKey);
			var formatter = new RSAPKCS1SignatureFormatter(privateKey);
			formatter.SetHashAlgorithm(hashAlgorithm);
			return formatter.CreateSignature(hash);
		}

		/// <summary>Checks an RSA signature of data (PKCS #1 v1.5)</summary>
		public static bool VerifyPkcs1Signature(byte[] data, byte[] signature, RSA publicKey, string hashAlgorithm)
		{
			Contract.NotNull(publicKey);
			var deformatter = new RSAPKCS1SignatureDeformatter(publicKey);
			deformatter.SetHashAlgorithm(hashAlgorithm);
			return deformatter.VerifySignature(ComputeHash(hashAlgorithm, data), signature);
		}

		/// <summary>Checker of SHA1 RSA signatures (PKCS #1 v1.5)</summary>
		public static AsymmetricSignatureDeformatter CreateSHA1SignatureDeformatter(RSA publicKey)
		{
			var deformatter = new RSAPKCS1SignatureDeformatter(publicKey);
			deformatter.SetHashAlgorithm(HashNames.SHA1);
			return deformatter;
		}

		/// <summary>Reads an RSA public key (DER SubjectPublicKeyInfo, or PKCS #1 RSAPublicKey)</summary>
		public static RSA LoadRsaPublicKey(byte[] der)
		{
			var asn = new ASN1(der);
			// SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING { RSAPublicKey } }
			if (asn.Count == 2 && asn[0].Tag == TAG_SEQUENCE && asn[1].Tag == 0x03)
			{
				var bits = asn[1].Value;
				asn = new ASN1(bits.Skip(1).ToArray());
			}
			var rsa = RSA.Create();
			rsa.ImportParameters(new RSAParameters { Modulus = TrimInteger(asn[0].Value), Exponent = TrimInteger(asn[1].Value) });
			return rsa;
		}

		/// <summary>Reads an RSA public key, in base64</summary>
		public static RSA LoadRsaPublicKey(string base64) => LoadRsaPublicKey(Convert.FromBase64String(base64));

		/// <summary>Reads an RSA private key (PKCS #8 PrivateKeyInfo, in base64)</summary>
		public static RSA LoadRsaPrivateKey(string base64)
		{
			var info = new Mono.Security.Cryptography.PKCS8.PrivateKeyInfo(Convert.FromBase64String(base64));
			return Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(info.PrivateKey);
		}

		/// <summary>Reads an RSA private key (PKCS #1 RSAPrivateKey, or PKCS #8 PrivateKeyInfo)</summary>
		public static RSA DecodeRsaPrivateKey(byte[] der)
		{
			var asn = new ASN1(der);
			// PrivateKeyInfo: SEQUENCE { INTEGER version, AlgorithmIdentifier, OCTET STRING { RSAPrivateKey } }
			if (asn.Count >= 3 && asn[1].Tag == TAG_SEQUENCE && asn[2].Tag == 0x04) der = asn[2].Value;
			return Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(der);
		}

		/// <summary>Sections of a PEM text ("-----BEGIN label-----" ... "-----END label-----"), with their label and their decoded bytes</summary>
		public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>> DecodePEMContent(string pem)
		{
			var sections = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>>();
			string? label = null;
			var base64 = new StringBuilder();
			foreach (var raw in pem.Split('\n'))
			{
				var line = raw.Trim();
				if (line.StartsWith("-----BEGIN ", StringComparison.Ordinal) && line.EndsWith("-----", StringComparison.Ordinal))
				{
					label = line.Substring(11, line.Length - 16);
					base64.Clear();
				}
				else if (line.StartsWith("-----END ", StringComparison.Ordinal) && label != null)
				{
					sections.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(label, Convert.FromBase64String(base64.ToString())));
					label = null;
				}
				else if (label != null && line.IndexOf(':') < 0)
				{
					base64.Append(line);
				}
			}
			return sections;
		}

		private static byte[] TrimInteger(byte[] value)
		{
			// a DER INTEGER has a leading zero when its high bit is set, a padded number has as many as it was padded with
			return value.SkipWhile((b, i) => b == 0 && i < value.Length - 1).ToArray();
		}

		// JSON in ASN.1: an object is a SEQUENCE of SEQUENCE { UTF8String name, value }; an array is a [0] of values;
		// a string is a UTF8String, a number a NumericString of its literal, a boolean a BOOLEAN, null a NULL.

		private const byte TAG_BOOLEAN = 0x01;
		private const byte TAG_NULL = 0x05;
		private const byte TAG_UTF8 = 0x0C;
		private const byte TAG_NUMERIC = 0x12;
		private const byte TAG_SEQUENCE = 0x30;
		private const byte TAG_ARRAY = 0xA0;

		/// <summary>Decodes a JSON object held in ASN.1 (see <see cref="ToCertificateExtension"/>)</summary>
		public static JsonObject ParseObject(ASN1 asn)
		{
			Contract.NotNull(asn);
			if (asn.Tag != TAG_SEQUENCE) throw new FormatException("Expected an ASN.1 SEQUENCE for a JSON object");
			var obj = new JsonObject();
			for (int i = 0; i < asn.Count; i++)
			{
				var field = asn[i];
				if (field.Tag != TAG_SEQUENCE || field.Count != 2 || field[0].Tag != TAG_UTF8) throw new FormatException("Expected a (name, value) pair in a JSON object");
				obj[Encoding.UTF8.GetString(field[0].Value)] = ParseValue(field[1]);
			}
			return obj;
		}

		private static JsonValue ParseValue(ASN1 asn)
		{
			switch (asn.Tag)
			{
				case TAG_NULL: return JsonNull.Null;
				case TAG_BOOLEAN: return JsonBoolean.Return(asn.Value != null && asn.Value.Length == 1 && asn.Value[0] != 0);
				case TAG_UTF8: return JsonString.Return(Encoding.UTF8.GetString(asn.Value ?? Array.Empty<byte>()));
				case TAG_NUMERIC: return JsonNumber.Parse(Encoding.ASCII.GetString(asn.Value));
				case TAG_SEQUENCE: return ParseObject(asn);
				case TAG_ARRAY:
				{
					var array = new JsonArray();
					for (int i = 0; i < asn.Count; i++) array.Add(ParseValue(asn[i]));
					return array;
				}
				default: throw new FormatException($"Unexpected ASN.1 tag 0x{asn.Tag:X2} in a JSON value");
			}
		}

		private static ASN1 ToAsn1(JsonValue value)
		{
			switch (value.Type)
			{
				case JsonType.Null: return new ASN1(TAG_NULL);
				case JsonType.Boolean: return new ASN1(TAG_BOOLEAN, new[] { value.ToBoolean() ? (byte) 0xFF : (byte) 0 });
				case JsonType.Number: return new ASN1(TAG_NUMERIC, Encoding.ASCII.GetBytes(value.ToStringOrDefault()));
				case JsonType.Array:
				{
					var asn = new ASN1(TAG_ARRAY);
					foreach (var item in value.AsArray()) asn.Add(ToAsn1(item));
					return asn;
				}
				case JsonType.Object:
				{
					var asn = new ASN1(TAG_SEQUENCE);
					foreach (var field in value.AsObject())
					{
						var pair = new ASN1(TAG_SEQUENCE);
						pair.Add(new ASN1(TAG_UTF8, Encoding.UTF8.GetBytes(field.Key)));
						pair.Add(ToAsn1(field.Value));
						asn.Add(pair);
					}
					return asn;
				}
				default: return new ASN1(TAG_UTF8, Encoding.UTF8.GetBytes(value.ToStringOrDefault() ?? string.Empty));
			}
		}

		/// <summary>Encodes a JSON object into a (non critical) certificate extension</summary>
		public static X509Extension ToCertificateExtension(string oid, JsonObject data)
		{
			Contract.NotNullOrEmpty(oid);
			Contract.NotNull(data);
			return new X509Extension(oid, ToAsn1(data).GetBytes(), false);
		}

	}
}
