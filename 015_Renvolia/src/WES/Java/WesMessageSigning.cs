/*
 * Signs and verifies HTTP requests with RSA PKCS#1 signatures in an Authorization header of the
 * form WesSharedKey KEY METHOD HASH CHALLENGE, and signs generated credential values. The static
 * constructor registers the private and public keys by the same id, and each key is parsed lazily
 * on first use. On the sending side, ClientRequestSignHandler calls SignRequestWithKey, which
 * makes sure a Date header exists, builds a canonical token with ComputeMessageToken, and stores
 * the SignMessage header. On the receiving side, CheckRequestSignature rebuilds the token from a
 * DspWebRequest, compares hashes, then verifies the signature with the public key named in KEY.
 * Both ComputeMessageToken overloads must yield the same bytes for the same request.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Certificates;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.Java
{
	public static class WesMessageSigning
	{

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("WES", "WesMessageSigning");
		/// <summary>
		/// Used for outgoing request signatures and as the fallback whenever no hash algorithm is
		/// given.
		/// </summary>
		private const string DefaultHashAlgorithm = "SHA1";

		#region Signing Keys...

		public static readonly string WesCert1KeyId = "wes-cert-1";

		private const string WesCert1Priv = "PRIVATE_KEY_PLACEHOLDER";
		internal const string WesCert1Pub = "MIGdMA0GCSqGSIb3DQEBAQUAA4GLADCBhwKBgQCzAOjtXSWKf5EsVCsQSo//EU/8Y7LoRlzMg4vGJinj1qSSY4G4G/WQ6tCafwTp/7RMyEUhIphZ6kvc0GWRifOHi5Ye4jWU3NkJrCRPE3OqPNH0CuguZasI1dmOW1U8kYfekUQm+2Md4ccH17bqetsu9eUdUSLO5MAI6N9tS16xBQIBJQ==";

		/// <summary>
		/// Filled once by the static constructor with ordinal id lookup and only read afterwards;
		/// s_pubs below follows the same rule.
		/// </summary>
		private static readonly Dictionary<string, WesPrivateKey> s_certs;

		private static readonly Dictionary<string, WesPublicKey> s_pubs;

		/// <summary>
		/// Wraps the key factory in Lazy, so parsing happens at the first signature and, in Lazy's
		/// default mode, runs once even when threads race.
		/// </summary>
		internal class WesPrivateKey
		{
			public WesPrivateKey(string id, Func<RSA> privateKeySelector)
			{
				this.Id = id;
				this.Key = new Lazy<RSA>(privateKeySelector);
			}

			public readonly string Id;
			private readonly Lazy<RSA> Key;

			public RSA GetPrivateKey()
			{
				return this.Key.Value;
			}

			public AsymmetricSignatureFormatter GetSignatureFormatter(string hashAlgorithm = default)
			{
				return GetSignatureFormatter(GetPrivateKey(), hashAlgorithm);
			}

			private static AsymmetricSignatureFormatter GetSignatureFormatter(RSA key, string hashAlgorithm)
			{
				var formatter = new RSAPKCS1SignatureFormatter(key);
				formatter.SetHashAlgorithm(hashAlgorithm ?? DefaultHashAlgorithm);
				return formatter;
			}

			/// <summary>
			/// Produces the header value WesSharedKey KEY="id" METHOD="PKCS1-RSA-SHA1" HASH="..."
			/// CHALLENGE="...". Its five space-separated parts are the layout CheckRequestSignature
			/// requires: it reads the id from the second part and the algorithm from the text after
			/// the last '-' in METHOD.
			/// </summary>
			public string SignMessage(byte[] message, string hashAlgorithm, string secret = default(string))
			{
				if (message == null) throw ThrowHelper.ArgumentNullException(nameof(message));

				hashAlgorithm = hashAlgorithm ?? DefaultHashAlgorithm;

				var hash = CertificateHelper.ComputeHash(hashAlgorithm, message);
				var signature = CertificateHelper.CreatePkcs1Signature(message, hash, this.GetPrivateKey(), hashAlgorithm);

				var sb = new StringBuilder(384);
				sb.Append("WesSharedKey KEY=\"").Append(this.Id)
					.Append("\" METHOD=\"PKCS1-RSA-").Append(hashAlgorithm)
					.Append("\" HASH=\"").Append(Convert.ToBase64String(hash))
					.Append("\" CHALLENGE=\"").Append(Convert.ToBase64String(signature))
					.Append('"');

				return sb.ToString();
			}

			/// <summary>
			/// Returns the raw signature bytes with no header around them.
			/// </summary>
			public byte[] SignBlob(byte[] data, string hashAlgorithm = default)
			{
				if (data == null) throw ThrowHelper.ArgumentNullException(nameof(data));

				hashAlgorithm = hashAlgorithm ?? DefaultHashAlgorithm;

				var hash = CertificateHelper.ComputeHash(hashAlgorithm, data);
				var signature = CertificateHelper.CreatePkcs1Signature(data, hash, this.GetPrivateKey(), hashAlgorithm);

				return signature;
			}

			public static RSA ParsePkcs8EncodedRsaPrivateKey(string pkcs8PrivateKey, string password)
			{
				return CertificateHelper.LoadRsaPrivateKey(pkcs8PrivateKey);
			}
		}

		internal class WesPublicKey
		{
			public WesPublicKey(string id, Func<RSA> publicKeySelector)
			{
				this.Id = id;
				this.Key = new Lazy<RSA>(publicKeySelector);
			}
			public readonly string Id;
			private readonly Lazy<RSA> Key;

			public RSA GetPublicKey()
			{
				return this.Key.Value;
			}

			/// <summary>
			/// Verifies against a hash that the caller has already computed; the message itself is
			/// not hashed here.
			/// </summary>
			public bool CheckSignature(byte[] hash, byte[] signature)
			{
				var formatter = CertificateHelper.CreateSHA1SignatureDeformatter(this.Key.Value);
				return formatter.VerifySignature(hash, signature);
			}

			public static RSA ParsePkcs8EncodedRsaPublicKey(string pkcs8PrivateKey, string password)
			{
				return CertificateHelper.LoadRsaPublicKey(pkcs8PrivateKey);
			}
		}

		/// <summary>
		/// Gives the private and public key the same id, so a verifier can find the public key from
		/// the KEY value in the header.
		/// </summary>
		static WesMessageSigning()
		{
			var certs = new Dictionary<string, WesPrivateKey>(StringComparer.Ordinal);
			var pubs = new Dictionary<string, WesPublicKey>(StringComparer.Ordinal);

			RegisterSigningKey(certs, new WesPrivateKey(WesCert1KeyId, () => WesPrivateKey.ParsePkcs8EncodedRsaPrivateKey(WesCert1Priv, null)));
			RegisterPublicKey(pubs, new WesPublicKey(WesCert1KeyId, () => WesPublicKey.ParsePkcs8EncodedRsaPublicKey(WesCert1Pub, null)));

			s_certs = certs;
			s_pubs = pubs;
		}


		/// <summary>
		/// Uses the indexer, so a second registration under the same id replaces the first.
		/// </summary>
		private static void RegisterSigningKey(IDictionary<string, WesPrivateKey> keys, WesPrivateKey key)
		{
			keys[key.Id] = key;
		}

		private static void RegisterPublicKey(IDictionary<string, WesPublicKey> keys, WesPublicKey key)
		{
			keys[key.Id] = key;
		}

		/// <summary>
		/// An unknown id or a null entry ends in an InvalidOperationException raised through
		/// ThrowHelper instead of returning null.
		/// </summary>
		internal static WesPrivateKey GetSigningKey(string id)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			if (!s_certs.TryGetValue(id, out var key) || key == null)
			{
				ThrowHelper.ThrowInvalidOperationException("The specified signing key was not found");
			}
			return key;
		}

		internal static WesPublicKey GetPublicKey(string id)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			if (!s_pubs.TryGetValue(id, out var key) || key == null)
			{
				ThrowHelper.ThrowInvalidOperationException("The specified public key was not found");
			}
			return key;
		}

		#endregion

		/// <summary>
		/// Calls Trim only when the first or last character is a space or tab, and otherwise
		/// returns the string unchanged. Because Trim also removes other whitespace, " a\n" becomes
		/// "a", while "a\n" stays as it is.
		/// </summary>
		private static string Trim(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			var c = value[0];
			if (c == ' ' || c == '\t')
			{
				return value.Trim();
			}
			c = value.Last();
			if (c == ' ' || c == '\t')
			{
				return value.Trim();
			}
			return value;
		}

		/// <summary>
		/// Builds nine fields, each ending in '\n': method, URL, content encoding, language,
		/// length, type, range, Date and user agent. A password, if given, follows the last newline
		/// with no separator, and absent fields leave empty lines.
		/// </summary>
		public static byte[] ComputeMessageToken(DspQuery query, string password = default(string))
		{
			Contract.NotNull(query, nameof(query));
			var msg = query.Request;
			if (msg == null) throw ThrowHelper.InvalidOperationException("Missing Request object in query");

			var sb = new StringBuilder(256)
				.Append(msg.Method.Method.ToUpperInvariant()).Append('\n')
				.Append(Trim(msg.Url)).Append('\n')
				.Append(Trim(msg.ContentEncoding)).Append('\n')
				.Append(Trim(msg.ContentLanguage)).Append('\n')
				.Append(msg.ContentLength).Append('\n')
				.Append(Trim(msg.ContentType)).Append('\n')
				.Append(Trim(msg.Range)).Append('\n')
				.Append(Trim(msg.Headers["Date"] ?? string.Empty)).Append('\n')
				.Append(Trim(msg.UserAgent)).Append('\n');
			if (password != null)
			{
				sb.Append(password);
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		/// <summary>
		/// Must match the DspQuery overload field for field, because the verifier rebuilds the
		/// signer's token from this one. A missing ContentLength counts as 0.
		/// </summary>
		public static byte[] ComputeMessageToken(DspWebRequest request, string password = default(string))
		{
			Contract.NotNull(request, nameof(request));

			var sb = new StringBuilder(256)
				.Append(request.HttpVerb.ToString().ToUpperInvariant()).Append('\n')
				.Append(Trim(request.UriWithQueryString)).Append('\n')
				.Append(Trim(request.ContentEncoding)).Append('\n')
				.Append(Trim(request.ContentLanguage)).Append('\n')
				.Append(request.ContentLength.GetValueOrDefault()).Append('\n')
				.Append(Trim(request.ContentType)).Append('\n')
				.Append(Trim(request.Range)).Append('\n')
				.Append(Trim(((HttpHeaderCollection) request.Headers)["Date"])).Append('\n')
				.Append(Trim(request.UserAgent)).Append('\n');
			if (password != null)
			{
				sb.Append(password);
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		/// <summary>
		/// Builds uid = prefix:base64(new GUID):keyId, with prefix defaulting to "wes", so every
		/// call yields a different uid. It then signs uid, or uid:secret when a secret is given,
		/// and returns the uid with the base64 signature. The secret never appears in the uid, so a
		/// checker must obtain it separately.
		/// </summary>
		public static KeyValuePair<string, string> GenerateSignedCredentials(string key, string prefix, string secret = null)
		{
			var signingKey = GetSigningKey(key);

			//HACK: we need to have unique values every time !
			byte[] salt = Guid.NewGuid().ToByteArray();

			//qui je signe uniformément les valeurs shared et private, puisque c'est le même cas qui doit arriver des 2 côtés.
			var uid = (prefix ?? "wes") + ":" + Convert.ToBase64String(salt) + ":" + signingKey.Id;
			var signedValue = string.IsNullOrEmpty(secret) ? uid : uid + ":" + secret;

			var signedSignedValue = Convert.ToBase64String(signingKey.SignBlob(Encoding.UTF8.GetBytes(signedValue)));
			return new KeyValuePair<string, string>(uid, signedSignedValue);
		}

		public static string GetCurrentKey()
		{
			return WesCert1KeyId;
		}

		/// <summary>
		/// The Date header goes into the token and CheckRequestSignature rejects requests without
		/// one, so Date is set before the token is computed.
		/// </summary>
		public static void SignRequestWithKey(DspQuery query, string key)
		{
			Contract.NotNull(query, nameof(query));
			Contract.NotNullOrEmpty(key, nameof(key));

			if (!query.Request.Headers.Has("Date"))
			{
				query.Request.Date = DateTimeOffset.UtcNow;
			}

			var rawMessage = ComputeMessageToken(query);

			var k = GetSigningKey(key);
			var signature = k.SignMessage(rawMessage, DefaultHashAlgorithm);

			query.Request.Authorization = signature;
		}

		/// <summary>
		/// Leaves a request that already has an Authorization value untouched, so running the
		/// handler twice does not sign twice.
		/// </summary>
		public static void ClientRequestSignHandler(DspQuery query, System.Threading.CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			if (string.IsNullOrEmpty(query.Request.Authorization))
			{ // not already signed

				SignRequestWithKey(query, GetCurrentKey());
			}
		}

		public static SignatureCheckResult CheckRequestSignature(DspWebRequest request)
		{
			Contract.NotNull(request, nameof(request));

			// 1) check that there is a valid Date header
			var dateHeaderValue = request.Headers.Get("Date");
			if (dateHeaderValue == null)
			{ // no Date header
				return SignatureCheckResult.NoDateField;
			}

			// A Date value that DateTime.TryParse cannot read is treated the same as a missing
			// one.
			if (!DateTime.TryParse(dateHeaderValue, out var requestTime))
			{
				return SignatureCheckResult.NoDateField;
			}

			// 2) check timestamp
			if (DateTime.Now - requestTime > TimeSpan.FromHours(2))
			{ // Request too old
				if (Sioux.IsWarning) Sioux.Warning("Request with date '" + dateHeaderValue + "' is too old and will not be processed for request " + request.Uri + " by " + request.RemoteAddress);
				return SignatureCheckResult.RequestTooOld;
			}

			// 3) check Authorization header
			var authHeaderValue = request.Headers.Get("Authorization");
			if (authHeaderValue == null)
			{ // no auth header
				return SignatureCheckResult.NoAuthorization;
			}

			// 4) check the authentication method
			var authHeaderSegments = authHeaderValue.Split(' ');
			// Split always returns at least one element, so reading element 0 before checking the
			// length is valid.
			if (authHeaderSegments[0] != "WesSharedKey" || authHeaderSegments.Length != 5)
			{ // wrong authentication method
				if (Sioux.IsWarning) Sioux.Warning("Wrong Authentication Method in '" + authHeaderSegments[0] + "' for request " + request.Uri + " by " + request.RemoteAddress);
				return SignatureCheckResult.WrongAuthenticationMethod;
			}

			if (!authHeaderSegments[2].StartsWith("METHOD", StringComparison.Ordinal))
			{
				if (Sioux.IsWarning) Sioux.Warning("auth param number 3 is not method, invalid signature...");
				return SignatureCheckResult.WrongAuthenticationMethod;
			}

			// 5) verify signature

			//first, check that computed hash match what the client signed
			var hashMethod = HttpHeader.GetTokenAttribute(authHeaderValue, "METHOD", null);
			var freshToken = ComputeMessageToken(request);

			// METHOD "PKCS1-RSA-SHA1" yields "SHA1" after the last '-', and the server hashes its
			// own rebuilt token with it.
			var extractedHash = CertificateHelper.ComputeHash(hashMethod.Split('-').Last(), freshToken);
			var receivedHash = HttpHeader.GetTokenAttribute(authHeaderValue, "HASH", null);
			var expectedHash = Convert.ToBase64String(extractedHash);
			if (expectedHash != receivedHash)
			{ // message token was modified
				if (Sioux.IsError) Sioux.Error("Hash mismatch (" + hashMethod + ") in request signing for request " + request.Uri + " by " + request.RemoteAddress);
				return SignatureCheckResult.HashMismatch;
			}

			// second, check that the client is using the correct key (signature itself)
			var kid = authHeaderSegments[1].Split('=')[1].Trim('"');
			var challenge = Convert.FromBase64String(HttpHeader.GetTokenAttribute(authHeaderValue, "CHALLENGE", null));

			// An unknown key id raises an exception from GetPublicKey rather than returning a
			// SignatureCheckResult.
			var pubKey = GetPublicKey(kid);
			// Checks the signature against the hash computed here, not the HASH value sent by the
			// client.
			var sharedCheck = pubKey.CheckSignature(extractedHash, challenge);

			if (!sharedCheck)
			{ // signature does not match expectations
				return SignatureCheckResult.InvalidSignature;
			}

			return SignatureCheckResult.OK;
		}

	}

}
