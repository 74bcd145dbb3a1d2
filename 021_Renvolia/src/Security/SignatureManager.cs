/*
 * Signs and verifies payloads with RSA PKCS#1 signatures. A payload is first turned into a
 * deterministic byte form and hashed with the named algorithm. The hash is then signed with a
 * private key or checked against a public key. Subclasses decide which kind of key is reachable,
 * and their constructors must set the shared m_getKey delegate before any call.
 */
namespace Renvolia.Security
{
	using System;
	using System.Linq;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Security.Certificates;
	using Renvolia.Serialization.Json;

	/// <summary>Handle the computation of signatures and verification</summary>
	public abstract class SignatureManager
	{

		private static readonly SiouxSink Sioux = new("SignMgr", nameof(SignatureManager));

		/// <summary>
		/// Set by each subclass constructor; it maps a key id to a key, or to null when none is
		/// found.
		/// </summary>
		protected Func<string, AsymmetricAlgorithm?> m_getKey;

		protected abstract AsymmetricAlgorithm? GetPublicKey(string keyId);

		protected abstract AsymmetricAlgorithm? GetPrivateKey(string keyId);

		/// <summary>Return the default key with the specified Id</summary>
		protected AsymmetricAlgorithm? GetKey(string keyId)
		{
			return m_getKey(keyId);
		}

		public string GetSignature<T>(T payload, string hashAlgo, string keyId)
		{
			var data = GetDeterministicPayload(payload);
			return GetSignatureFromPayload(data, hashAlgo, keyId);
		}

		public string GetSignatureFromPayload(Slice payload, string hashAlgo, string keyId)
		{
			var key = GetPrivateKey(keyId)!;
			// A null key from the lookup fails here with the key id, rather than later inside the
			// formatter.
			if (key == null) throw new InvalidOperationException("Cannot retrieve key with id = " + keyId);

			var hash = CertificateHelper.ComputeHash(hashAlgo, payload);
			// The formatter works only with an RSA key, and hashAlgo must name the same algorithm
			// that produced the hash above.
			var formatter = new RSAPKCS1SignatureFormatter(key);
			formatter.SetHashAlgorithm(hashAlgo);
			var signature = formatter.CreateSignature(hash.GetBytes());

			return Convert.ToBase64String(signature);
		}

		public bool VerifySignature<T>(T payload, string hashAlgo, string keyId, string b64Rgbhash)
		{
			var data = GetDeterministicPayload(payload);
			return VerifySignatureFromPayload(data, hashAlgo, keyId, b64Rgbhash);
		}

		public bool VerifySignatureFromPayload(Slice payload, string hashAlgo, string keyId, string b64Rgbhash)
		{
			var key = GetPublicKey(keyId)!;
			if (key == null) throw new InvalidOperationException("Cannot retrieve key with id = " + keyId);

			var hash = CertificateHelper.ComputeHash(hashAlgo, payload);
			var deformatter = new RSAPKCS1SignatureDeformatter();
			deformatter.SetKey(key);
			deformatter.SetHashAlgorithm(hashAlgo);
			// FromBase64String throws on malformed text instead of returning false.
			return deformatter.VerifySignature(hash.GetBytes(), Convert.FromBase64String(b64Rgbhash));
		}

		public static Slice GetDeterministicPayload<T>(T payload)
		{
			var writer = new SliceWriter();
			// Strings become UTF-8 bytes and byte arrays are written as they are; any other value
			// goes through JSON, so equal objects yield equal bytes.
			if (typeof(T) == typeof(string))
				writer.WriteStringUtf8(payload as string);
			else if (typeof(T) == typeof(byte[]))
				writer.WriteBytes(payload as byte[]);
			else
				WriteObject(JsonObject.FromObject(payload), ref writer);
			return writer.ToSlice();
		}

		private static void WriteObject(JsonObject obj, ref SliceWriter writer)
		{
			Contract.NotNull(obj);

			// Ordinal key order makes the output independent of property order. For example, keys
			// b then a are written as {a:...,b:...,}, with a comma after every entry.
			var items = obj.OrderBy(kv => kv.Key, StringComparer.Ordinal);
			writer.WriteString("{");
			foreach (var kv in items)
			{
				writer.WriteString(kv.Key);
				writer.WriteString(":");
				if (kv.Value.IsMap)
					WriteObject(kv.Value.AsObject(readOnly: true), ref writer);
				else
					writer.WriteString(kv.Value.ToJson());
				writer.WriteString(",");
			}
			writer.WriteString("}");
		}

	}

}
