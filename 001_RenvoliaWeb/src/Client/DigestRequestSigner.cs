using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using JetBrains.Annotations;

namespace Renvolia.Web.Client
{
	using System;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>Helper class that can be used to generate the "Authorization: Digest ..." header from a WWW-Authenticate (Digest ...) challenge</summary>
	public static class DigestRequestSigner
	{

		/// <summary>
		/// Raw scheme parsed from a WWW-Authenticate header. Name is the scheme token, and
		/// Properties keeps the key/value pairs in header order. A key-less entry has an empty key.
		/// </summary>
		public class Challenge
		{
			public Challenge()
			{
				this.Properties = new List<Tuple<string, string>>();
			}

			/// <summary>Nom de l'authentification</summary>
			public string Name { get; set; }
			/// <summary>Liste des propriétés</summary>
			public List<Tuple<string, string>> Properties { get; set; }
		}

		/// <summary>
		/// Kept lower-case because challenge names are lower-cased before being compared to it.
		/// </summary>
		public const string DIGEST = "digest";

		public class DigestChallenge
		{
			/// <summary>realm (REQUIRED)</summary>
			public string Realm { get; set; }
			/// <summary>domain (OPTIONAL); domain MUST be present and MUST have at least one URI as the value, or the directive SHOULD be omitted.</summary>
			public List<string> Domains { get; set; }
			/// <summary>nonce(REQUIRED)</summary>
			public string Nonce { get; set; }
			/// <summary>opaque (OPTIONAL)</summary>
			public string Opaque { get; set; }
			/// <summary>stale (OPTIONAL): indicates that the previous request from the client was rejected, so a new request can be made.</summary>
			public bool Stale { get; set; }
			/// <summary>algorithm (OPTIONAL)</summary>
			public SupportedAlgorithm Algo { get; set; }
			/// <summary>qop (REQUIRED)</summary>
			public bool SupportsAuthQOP { get; set; }
			/// <summary>qop (REQUIRED)</summary>
			public bool SupportsAuthIntQOP { get; set; }
			/// <summary>userhash (OPTIONAL)</summary>
			public bool UserHash { get; set; }
		}

		/// <summary>List of supported algorithms</summary>
		public enum SupportedAlgorithm
		{
			/// <summary>
			/// Declaration order matters. ChooseBestHeader ranks by the numeric value, and
			/// ComputeResponse treats the odd values (1, 3, 5) as the session variants.
			/// </summary>
			MD5,
			MD5sses,
			SHA256,
			SHA256sses,
			SHA512,
			SHA512sses
		}

		/// <summary>Returns a client authentication callback that can be used to sign queries using Digest Authentication</summary>
		/// <param name="unauthorizedQuery"></param>
		/// <param name="getLogin"></param>
		/// <param name="getPassword"></param>
		/// <returns></returns>
		public static Action<DspQuery, CancellationToken> GetAuthenticationHandler(DspQuery unauthorizedQuery, Func<string, List<string>, string> getLogin, Func<string, List<string>, string> getPassword, Func<string, string> getCnonce = null)
		{
			// Every WWW-Authenticate header is scanned, and non-Digest challenges drop out as
			// null. If nothing is left, the method throws.
			var challenges = new List<DigestChallenge>();
			foreach (var header in unauthorizedQuery.Response.Headers)
			{
				if (header.Name != "WWW-Authenticate") continue;

				var parsed = ParseWWWAuthenticateHeader(header);
				challenges.AddRange(parsed.Select(ParseDigestChallenge).Where(dc => dc != null));
			}
			if (challenges.Count == 0)
			{
				throw new System.InvalidOperationException("Digest not supported by server...");
			}

			return GetAuthenticationHandler(challenges, getLogin, getPassword, getCnonce);
		}

		/// <summary>Returns a list of all challenges found in the given WWW-Authenticate header</summary>
		/// <param name="header">WWW-Authenticate header</param>
		/// <returns>List of challenges that were parsed</returns>
		[NotNull]
		public static List<Challenge> ParseWWWAuthenticateHeader([NotNull] HttpHeader header)
		{
			Contract.NotNull(header, nameof(header));

			var challenges = new List<Challenge>();
			var tokens = new List<Tuple<string, string>>(); // liste temporaire des tokens trouvés dans le header (avant parsing en challenge)

			// Splits the value into (key, value) tokens. For example, `Digest realm="a, b",
			// nonce=x` gives a key-less "Digest", then realm and nonce. The comma inside the
			// quotes does not split.
			var chars = header.Value.ToCharArray();
			// We iterate on the chararacters of the value, to find tokens of the form TOKEN_KEY(SPACE)*=(SPACE)*(TOKEN_VALUE|"QUOTED_TOKEN_VALUE")
			int tokenStart = -1;
			int equalPosition = -1;
			bool quoted = false;
			for (int i = 0; i < chars.Length; i++)
			{
				char c = chars[i];

				if(tokenStart == -1)
				{
					// A token may start on a space just after a comma. AddToken trims it away.
					tokenStart = i;
				}

				if (quoted)
				{
					//in quoted state, only '"' is an ending delimiter
					if (c == '"')
						quoted = false;
				}
				else
				{
					if(c == '"')		//begining of a quoted state
					{
						quoted = true;
					}
					else if(c == '=')	//start of token's value
					{
						equalPosition = i;
					}
					else if(c == ',')	//end delimiter
					{
						AddToken(tokens, chars, tokenStart, equalPosition, i);
						tokenStart = equalPosition = -1;
					}
					else if(c == ' ')	//space character
					{
						//skip all consecutive spaces
						var k = i + 1;
						for (; k < chars.Length && chars[k] == ' '; k++) ;

						//spaces are not significant for us
						if (tokenStart != i && tokenStart != -1 && equalPosition == -1)
						{
							//if next is '=' then it's just some spaces between tokenKey and '=', ignore it
							//else, this is a delimiter
							if (k >= chars.Length || chars[k] != '=')
							{
								AddToken(tokens, chars, tokenStart, equalPosition, i);
								tokenStart = equalPosition = -1;
							}
						}
						else if (equalPosition != -1 && equalPosition != i - 1)
						{
							AddToken(tokens, chars, tokenStart, equalPosition, i);
							tokenStart = equalPosition = -1;
						}

						// Resumes on the last space of the run, so the loop increment lands on the
						// next non-space character.
						i = k - 1;	//<=> skipSpaces = true
					}
				}
			}

			// Flushes the final token, which has no trailing comma.
			if(tokenStart >= 0) AddToken(tokens, chars, tokenStart, equalPosition, chars.Length);

			//Add tokens from headers to challenge => we separate challenges by checking if there is no value and no '=' before

			var currentChallenge = new Challenge
			{
				Name = tokens[0].Item2
			};

			// A key-less token starts a new challenge. Keyed tokens become properties of the
			// current challenge.
			for (int i = 1; i < tokens.Count; i++)
			{
				if (string.IsNullOrEmpty(tokens[i].Item1)) //new challenge
				{
					// When a key-less token follows a name that has no properties yet, it is
					// stored as an empty-key property, and the pairs after it join the first
					// challenge. For example, `Negotiate, Digest realm=x` yields one challenge
					// named Negotiate.
					if (string.IsNullOrEmpty(tokens[i - 1].Item1) && currentChallenge.Properties.Count == 0) //if a new challenge starts just after current challenge, we choose the FIRST, same if there is no properties (malformed)
					{
						currentChallenge.Properties.Add(Tuple.Create<string, string>(string.Empty, tokens[i].Item2));
						//=> first challenge we see will be kept
					}
					else
					{
						challenges.Add(currentChallenge);
						currentChallenge = new Challenge()
						{
							Name = tokens[i].Item2
						};
					}

				}
				else
				{
					currentChallenge.Properties.Add(Tuple.Create(tokens[i].Item1, tokens[i].Item2));
				}
			}

			challenges.Add(currentChallenge);
			return challenges;
		}

		/// <summary>
		/// When equals is -1 the token is bare: the whole range is the value and the key is empty.
		/// The end index is exclusive.
		/// </summary>
		private static void AddToken(List<Tuple<string, string>> tokens, char[] buffer, int start, int equals, int end)
		{
			string key, value;
			if (equals == -1)
			{
				key = string.Empty;
				value = new string(buffer, start, end - start).Trim();
			}
			else
			{
				key = new string(buffer, start, equals - start).Trim();
				value = new string(buffer, equals + 1, end - equals - 1).Trim();
			}

			value = HttpHeader.UnquoteValue(value);

			tokens.Add(Tuple.Create(key, value));
		}

		/// <summary>Returns the Digest Challenge from a WWW-Authenticate header. If this header is not Digest, null is returned</summary>
		/// <param name="challenge">Header</param>
		/// <returns>challenge, or null</returns>
		[CanBeNull]
		public static DigestChallenge ParseDigestChallenge([NotNull] Challenge challenge)
		{
			Contract.NotNull(challenge, nameof(challenge));

			// The scheme name is matched case-insensitively. Any other scheme gives null.
			if (challenge.Name.ToLower() != DIGEST)
			{
				return null;
			}

			var result = new DigestChallenge();

			string key, value;
			foreach (var prop in challenge.Properties)
			{
				key = prop.Item1?.ToLower();
				switch (key)
				{
					case "realm":
						result.Realm = prop.Item2;
						break;
					case "nonce":
						result.Nonce = prop.Item2;
						break;
					case "opaque":
						result.Opaque = prop.Item2;
						break;
					case "domain":
						if (string.IsNullOrEmpty(prop.Item2)) break;
						result.Domains = HttpHeader.UnquoteValue(prop.Item2).Split(' ').ToList(); //domains are always quoted, so remove quotes before splitting
						break;
					case "stale":
						bool stale;
						// bool.TryParse accepts only "true" or "false" in any case. Anything else
						// counts as false.
						if (!bool.TryParse(prop.Item2, out stale)) stale = false;
						result.Stale = stale;
						break;
					case "algorithm":
						{
							// A missing value means MD5. An unrecognised name leaves Algo
							// unchanged, which is MD5 unless an earlier property set it.
							value = prop.Item2?.ToLowerInvariant();
							switch(value)
							{
								case null:
								case "md5": result.Algo = SupportedAlgorithm.MD5; break;
								case "md5-sess":
								case "md5-sses": result.Algo = SupportedAlgorithm.MD5sses; break;
								case "sha-256": result.Algo = SupportedAlgorithm.SHA256; break;
								case "sha-256-sess":
								case "sha-256-sses": result.Algo = SupportedAlgorithm.SHA256sses; break;
								case "sha-512": result.Algo = SupportedAlgorithm.SHA512; break;
								case "sha-512-sess":
								case "sha-512-sses": result.Algo = SupportedAlgorithm.SHA512sses; break;
							}
							break;
						}
					case "qop":
						// An empty qop rejects the whole challenge, because the caller drops null
						// results.
						if (string.IsNullOrEmpty(prop.Item2)) return null;
						// Accepts comma- or space-separated lists. Options other than auth and
						// auth-int are ignored.
						var qops = HttpHeader.UnquoteValue(prop.Item2).Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < qops.Length; i++)
						{
							var s = qops[i];
							if (s == "auth") result.SupportsAuthQOP = true;
							if (s == "auth-int") result.SupportsAuthIntQOP = true;
						} 
						break;
					case "userhash":
						if (!string.IsNullOrEmpty(prop.Item2))
						{
							bool userHash;
							if (!bool.TryParse(prop.Item2, out userHash)) userHash = false;
							result.UserHash = userHash;
						}
						break;
				}
			}
			
			return result;
		}

		/// <summary>Returns a client authentication callback that can be used to sign queries using Digest Authentication</summary>
		/// <param name="headers">headers sent by server from which we build the authentication response</param>
		/// <param name="getLogin">function called back when user name is required</param>
		/// <param name="getPassword">function called back when password is required</param>
		/// <returns></returns>
		[NotNull]
		public static Action<DspQuery, CancellationToken> GetAuthenticationHandler([NotNull] List<DigestChallenge> headers, [NotNull] Func<string, List<string>, string> getLogin, [NotNull] Func<string, List<string>, string> getPassword, Func<string, string> getCNonce = null)
		{
			Contract.NotNull(getLogin, nameof(getLogin));
			Contract.NotNull(getPassword, nameof(getPassword));
			Contract.NotNullOrEmpty(headers, nameof(headers));

			// The challenge is chosen once. Every request signed by the returned callback reuses
			// its realm, nonce, opaque and qop.
			var header = ChooseBestHeader(headers);
			int reqNb = 0;
			
			// Credentials are requested once, here, not per request. An empty login or password
			// throws before any callback exists.
			string login = getLogin(header.Realm, header.Domains);
			string pass = getPassword(header.Realm, header.Domains);

			if (string.IsNullOrEmpty(login))
				throw new InvalidOperationException("Could not retrieve login");

			if (string.IsNullOrEmpty(pass))
				throw new InvalidOperationException("Could not retrieve pass");

			return (query, ct) =>
			{
				//**CLIENT**
				string value = DIGEST;
				value = HttpHeader.AppendTokenValue(value, "username", login, true);
				value = HttpHeader.AppendTokenValue(value, "realm", header.Realm, true);
				value = HttpHeader.AppendTokenValue(value, "uri", query.Uri.PathAndQuery, true);
				value = HttpHeader.AppendTokenValue(value, "algorithm", SerializeAlgorithm(header.Algo), false);
				value = HttpHeader.AppendTokenValue(value, "nonce", header.Nonce, true);

				int reqCount;
				// The counter is shared by every call of this callback, so concurrent requests
				// each get a distinct nc. With D8, 1 becomes "00000001".
				lock (header)
					reqCount = ++reqNb;

				value = HttpHeader.AppendTokenValue(value, "nc", reqCount.ToString("D8"), false);

				var e = query.Request.Headers.GetAsString("ETag", null);
				// The request's ETag, or null, only feeds the generated cnonce.
				string cnonce = getCNonce != null ? getCNonce(e) : GetNonce(e);
				value = HttpHeader.AppendTokenValue(value, "cnonce", cnonce, true);
				// This must match the qop hashed in ComputeResponse. Both choose auth-int whenever
				// the challenge offers it.
				value = HttpHeader.AppendTokenValue(value, "qop", header.SupportsAuthIntQOP ? "auth-int" : "auth", false);
				value = HttpHeader.AppendTokenValue(value, "response", ComputeResponse(header, query, cnonce, reqCount, login, pass), true);
				value = HttpHeader.AppendTokenValue(value, "opaque", header.Opaque, true);
				
				query.Request.Headers.Add("Authorization", value);
				return;
			};
		}

		/// <summary>Choose the "best" header according to supported algorithms</summary>
		/// <param name="headers">List of sent headers to client side</param>
		/// <returns>Preferred authentication header</returns>
		[NotNull]
		internal static DigestChallenge ChooseBestHeader([NotNull] List<DigestChallenge> headers)
		{
			DigestChallenge best = null;
			foreach (var header in headers)
			{
				int score = (int)header.Algo;
				// With no best yet, the score is -1, so the first header always wins. A higher
				// enum value wins. On a tie, a header offering auth-int replaces one that does
				// not. For example, MD5 with auth-int (0) loses to SHA-256 (2).
				int bestScore = (int?)best?.Algo ?? -1;
				if (score > bestScore)
					best = header;
				else if (score == bestScore && header.SupportsAuthIntQOP && best?.SupportsAuthIntQOP != true)
					best = header;
			}
			return best;
		}

		/// <summary>Serialize an algorithm to string according to it's RFC 2617 specification (ie : "MD5-sess" is not the same as "MD5-sees")</summary>
		/// <param name="algo">Algorithm</param>
		/// <returns>String describing the algorihtm</returns>
		[NotNull]
		internal static string SerializeAlgorithm(SupportedAlgorithm algo)
		{
			// These strings must stay in step with the names parsed in ParseDigestChallenge, so
			// the echoed algorithm matches the server's.
			switch (algo)
			{
				case SupportedAlgorithm.MD5: return "MD5";
				case SupportedAlgorithm.MD5sses: return "MD5-sess";
				case SupportedAlgorithm.SHA256: return "SHA-256";
				case SupportedAlgorithm.SHA256sses: return "SHA-256-sess";
				case SupportedAlgorithm.SHA512: return "SHA-512";
				case SupportedAlgorithm.SHA512sses: return "SHA-512-sess";
				default:
					throw new NotSupportedException($"Unsupported hash algorithm '{algo}'");
			}
		}

		/// <summary>Create the hash algorithm instance</summary>
		/// <param name="algo">Algorithm</param>
		/// <returns>Implementation of the specified hash algorithm</returns>
		[NotNull]
		private static HashAlgorithm CreateHashAlgorithm(SupportedAlgorithm algo)
		{
			switch (algo)
			{
				case SupportedAlgorithm.MD5:
				case SupportedAlgorithm.MD5sses:
					return System.Security.Cryptography.MD5.Create();

				case SupportedAlgorithm.SHA256:
				case SupportedAlgorithm.SHA256sses:
					return System.Security.Cryptography.SHA256.Create();

				case SupportedAlgorithm.SHA512:
				case SupportedAlgorithm.SHA512sses:
					return System.Security.Cryptography.SHA512.Create();

				default:
					throw new NotSupportedException($"Unsupported hash algorithm '{algo}'");
			}
		}

		/// <summary>Generates a new challenge</summary>
		/// <param name="etag"></param>
		/// <returns></returns>
		[NotNull]
		internal static string GetNonce(string etag)
		{
			// Builds 8 bytes holding the ticks, then the 32-byte SHA-256 hash: 40 bytes, or 80 hex
			// chars. Cutting to 32 chars keeps the tick bytes and the first 8 hash bytes.
			var ticks = DateTime.Now.Ticks;
			var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes($"{ticks}:{etag}:{Guid.NewGuid()}"));
			var tmp = new byte[hash.Length + 8];
			BitFlobuler.WriteInt64(tmp, 0, ticks);
			Array.Copy(hash, 0, tmp, 8, hash.Length);
			var res = ToHexString(tmp);
			if (res.Length > 32) return res.Substring(0, 32);
			return res;
		}

		/// <summary>Computes a challenge response based on given challenge, query and cnonce</summary>
		/// <param name="challenge">Data from server</param>
		/// <param name="query">Query from client</param>
		/// <param name="cnonce">Client Nonce</param>
		/// <param name="reqCount"> </param>
		/// <param name="password">Returns the password associated with the given couple realm/login</param>
		/// <param name="login">Returns the login to log as</param>
		/// <returns>A valid response for the server</returns>
		[NotNull]
		internal static string ComputeResponse([NotNull] DigestChallenge challenge, [NotNull] DspQuery query, string cnonce, int reqCount, string login, string password)
		{
			// Odd enum values are the session variants. For those, HA1 is
			// H(H(user:realm:password):nonce:cnonce).
			bool sess = ((int)challenge.Algo % 2 == 1);
			var hash = CreateHashAlgorithm(challenge.Algo);

			string a1 = HttpHeader.EncodeValue(login, false)
					  + ":" + HttpHeader.EncodeValue(challenge.Realm, false)
					  + ":" + password;
			if (sess)
			{
				var sessHashA1 = ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(a1)));
				a1 = sessHashA1 + ":" + HttpHeader.EncodeValue(challenge.Nonce, false) + ":" + HttpHeader.EncodeValue(cnonce, false);
			}
			string a2 = query.Request.Method + ":" + query.Uri.PathAndQuery;
			// The body hash is appended to A2 whenever auth-int is used. A request without a body
			// hashes as an empty body.
			if (challenge.SupportsAuthIntQOP)
			{
				byte[] bodyHash;
				if (query.Request.HasBody)
				{
					var body = query.Request.Body;
					bodyHash = hash.ComputeHash(body.Array, body.Offset, body.Count);
				}
				else
				{
					bodyHash = hash.ComputeHash(new byte[0]);
				}
				a2 += ":" + ToHexString(bodyHash);
			}
			
			var hashA2 = ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(a2)));

			var hashA1 = ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(a1)));

			// response = H(HA1:nonce:nc:cnonce:qop:HA2), with nc in the same D8 form as the
			// header.
			var challengeAndResponse = $"{hashA1}:{challenge.Nonce}:{reqCount:D8}:{HttpHeader.EncodeValue(cnonce, false)}:{(challenge.SupportsAuthIntQOP ? "auth-int" : "auth")}:{hashA2}";

			return ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(challengeAndResponse)));

		}

		/// <summary>Converts an array of byte to its hex string representation</summary>
		/// <param name="data">Binary data</param>
		/// <returns>Hex string representation</returns>
		[NotNull]
		internal static string ToHexString(byte[] data)
		{
			// Lower-case, two digits per byte, so 3 bytes give 6 chars.
			var builder = new StringBuilder(data.Length * 2);
			foreach (var x in data)
			{
				builder.Append(x.ToString("x2"));
			}
			return builder.ToString();
		}

	}

	
}
