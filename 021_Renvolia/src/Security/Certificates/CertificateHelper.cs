using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security;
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
