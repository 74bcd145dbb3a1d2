/*
 * Runs an OAuth 2.0 authorization-code sign-in with PKCE against the Microsoft identity platform
 * for a user directory, then reads the signed-in user's profile from Microsoft Graph.
 * GenerateCodeChallenge creates a random verifier and its SHA-256 challenge. It saves them in
 * JsonDbOAuthCodesTokens under a temporary id and returns what the browser needs to call the
 * tenant's authorize endpoint. PerformCodeExchange later posts the received code together with the
 * stored verifier to the tenant token endpoint, and GetUserInfos calls Graph with the resulting
 * access token. Both calls use a DspWebClient built from the directory's proxy settings. Both pass
 * their reply through HandleResponse, which yields a JsonObject, follows 302 redirects or throws
 * on non-JSON failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Authentication;
using Renvolia.Authentication.AzureResponseModels;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.BusinessLogic;

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
	public class AzureOAuth
	{
		// https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-client-creds-grant-flow#get-a-token-request
		// https://learn.microsoft.com/en-us/dotnet/api/system.net.http.httpmethod.post
		public const string MICROSOFT_TOKEN_COMMON_URL = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
		public const string MICROSOFT_TOKEN_ROOT_URL = "https://login.microsoftonline.com/";
		public const string MICROSOFT_TOKEN_PATH_URL = "/oauth2/v2.0/token";

		/// <summary>
		/// The unreserved characters allowed in a PKCE verifier, 66 in all; GenerateRandomString
		/// also uses them for a generated state.
		/// </summary>
		public const string ALLOWED_CHARACTERS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";
		public const string PREFERED_HASH_ALGORITHM = "S256";
		public const int CODE_VERIFIER_MIN_SIZE = 43;
		public const int CODE_VERIFIER_MAX_SIZE = 128;
		private const int STATE_DEFAULT_SIZE = 10;

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("OAuth", "AzureOAuth");

		private WatchdocContext Context { get; }

		public AzureOAuth(WatchdocContext context)
		{
			this.Context = context;
		}

		public async Task<OAuthCodeChallengeViewModel> GenerateCodeChallenge(WatchdocContext context, UserDirectory directory, string websiteState, CancellationToken ct)
		{
			// An empty AzureLoginUri falls back to the public login host, then the tenant id and
			// authorize path are appended.
			var azureLoginBase = string.IsNullOrEmpty(directory.AzureLoginUri) ? "https://login.microsoftonline.com" : directory.AzureLoginUri;
			var azureLoginEndpoint = new Uri(UrlUtility.Combine(azureLoginBase, directory.AzureTenantId, "oauth2/v2.0/authorize"));
			// For directory id 7 this is "7:" followed by a new GUID; it keys the stored secrets
			// and also becomes the state when the caller gives none.
			var tempId = directory.Id + ":" + Guid.NewGuid().ToString();
			if (string.IsNullOrEmpty(websiteState))
			{
				websiteState = tempId;
			}

			var results = GenerateAuthCodes(
				codeChallengeMethod: PREFERED_HASH_ALGORITHM,
				codeVerifierSize: CODE_VERIFIER_MAX_SIZE,
				websiteState: websiteState
			);

			var scopes = new List<string>() {
				"User.Read",
			};

			// Keyed by tempId so the later code exchange can find the verifier that matches the
			// challenge sent to the browser.
			await context.JsonDbOAuthCodesTokens.AddOrUpdateAsync(
				tempId,
				() =>
				{
					return new OAuthCodeExchangeSecrets();
				},
				(infos, exists) =>
				{
					if (exists)
					{
						infos.CodeChallenge = results.CodeChallenge;
						infos.CodeVerifier = results.CodeVerifier;
						infos.State = results.State;
						infos.CodeChallengeMethod = results.CodeChallengeMethod;
					}
					return true;
				},
				ct
			);

			// The browser receives the base64url challenge, the form S256 expects; RedirectUri,
			// CheckStateUri and CodeExchangeUri are left null here.
			return new OAuthCodeChallengeViewModel()
			{
				TemporaryId = tempId,
				State = results.State,
				CodeChallenge = results.CodeChallengesBase64Url,
				CodeChallengeMethod = results.CodeChallengeMethod,
				ClientId = directory.AzureWebClientId,
				LoginEndpoint = azureLoginEndpoint.ToString(),
				ResponseType = "code",
				Scope = string.Join(" ", scopes)
			};
		}

		/// <summary>
		/// Sizes outside 43 to 128 and an empty method throw ArgumentException before any random
		/// data is drawn. The four accepted spellings all select SHA-256, and the caller's spelling
		/// is echoed back in the result. Any other method throws NotSupportedException.
		/// </summary>
		public CodeChallengeResponse GenerateAuthCodes(string codeChallengeMethod, int codeVerifierSize, string websiteState = null)
		{
			if (string.IsNullOrEmpty(codeChallengeMethod))
			{
				throw new ArgumentException("The codeChallengeMethod cannot be an empty string.");
			}
			if (codeVerifierSize < CODE_VERIFIER_MIN_SIZE)
			{
				throw new ArgumentException("The size must be at least 43.");
			}
			else if (codeVerifierSize > CODE_VERIFIER_MAX_SIZE)
			{
				throw new ArgumentException("The size must be at most 128.");
			}

			var codeVerifier = GenerateRandomString(codeVerifierSize);
			var codeState = websiteState ?? GenerateRandomString(STATE_DEFAULT_SIZE);
			if (codeChallengeMethod == "s256" || codeChallengeMethod == PREFERED_HASH_ALGORITHM || codeChallengeMethod == "sha256" || codeChallengeMethod == "Sha256")
			{
				using (var sha256 = SHA256.Create())
				{
					// The challenge is the SHA-256 of the verifier's UTF-8 bytes, kept as
					// base64url text and as hex text.
					var codeChallenge = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
					var codeChallengesBase64Url = Renvolia.Serialization.Base64Encoding.ToBase64UrlString(codeChallenge);
					var codeChallengesHex = codeChallenge.AsSlice().ToHexaString(true);

					var responses = new CodeChallengeResponse(
						state: codeState,
						codeChallenge: codeChallengesHex,
						codeChallengesBase64Url: codeChallengesBase64Url,
						codeChallengeMethod: codeChallengeMethod,
						codeVerifier: codeVerifier
					);
					return responses;
				}
			}
			else
			{
				throw new NotSupportedException("Unsupported code challenge method '" + codeChallengeMethod + "'.");
			}
		}

		/// <summary>
		/// Each character takes 4 random bytes read as an Int32, whose remainder modulo 66 picks
		/// the character: for example -135 % 66 = -3, Math.Abs gives 3, which selects 'd'.
		/// </summary>
		private string GenerateRandomString(int size)
		{
			var codeVerifier = new StringBuilder(size);

			using (var rng = RandomNumberGenerator.Create())
			{
				for (var i = 0; i < size; i++)
				{
					var randomBytes = new byte[4];
					rng.GetBytes(randomBytes);

					var randomValue = BitConverter.ToInt32(randomBytes, 0);
					var index = Math.Abs(randomValue % ALLOWED_CHARACTERS.Length);
					codeVerifier.Append(ALLOWED_CHARACTERS[index]);
				}
			}
			return codeVerifier.ToString();
		}

		/// <summary>
		/// The form carries the directory's client id and secret, the code, the stored verifier and
		/// the redirect URI. That URI goes through Uri, which throws if it is not absolute.
		/// </summary>
		public async Task<CodeExchangeResult> PerformCodeExchange(UserDirectory directory, OAuthCodeExchangeSecrets tokenSecrets, string code, string receiveAuthorizationCodeUrl, CancellationToken ct)
		{
			var commonTokenUrl = new Uri(MICROSOFT_TOKEN_ROOT_URL + directory.AzureTenantId + MICROSOFT_TOKEN_PATH_URL).ToString();
			const string grantType = "authorization_code";
			var body = new Dictionary<string, string>()
			{
				{ "client_id", directory.AzureWebClientId },
				{ "client_secret", directory.AzureWebClientSecret },
				{ "code", code },
				{ "grant_type", grantType },
				{ "code_verifier", tokenSecrets.CodeVerifier },
				{ "redirect_uri", new Uri(receiveAuthorizationCodeUrl).ToString() }
			};

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Will perform code exchange with AuthorizationCode on " + commonTokenUrl);
			}
			using (var cli = this.GetNewDspWebClientForAzure(directory, commonTokenUrl))
			{
				var settings = new DspSettings.Post() { ContentType = "application/x-www-form-urlencoded" };
				var q = await cli.PostAsync(
					commonTokenUrl,
					this.GetBodyASlice(body),
					settings,
					ct
				);
				// HandleResponse can return null for a success it cannot read as JSON, and that
				// null goes straight into CodeExchangeResult.
				var jsonResult = await this.HandleResponse(directory, "PerformCodeExchange", q, ct);
				return new CodeExchangeResult(jsonResult);
			}
		}

		private async Task<DspQuery> PerformUserInfosRequest(UserDirectory directory, string token, CancellationToken ct)
		{
			// The client is rooted at Graph, so the relative /v1.0/me path returns the profile of
			// the token's owner.
			using (var cli = this.GetNewDspWebClientForAzure(directory, "https://graph.microsoft.com"))
			{
				var settings = new DspSettings.GetJson() { Authorization = $"Bearer {token}" };
				var result = await cli.GetJsonAsync(
					"/v1.0/me",
					settings,
					ct);
				return result;
			}
		}

		public async Task<UserInfosResult> GetUserInfos(UserDirectory directory, string token, CancellationToken ct)
		{
			var q = await this.PerformUserInfosRequest(directory, token, ct);
			var jsonResult = await this.HandleResponse(directory, "GetUserInfos", q, ct);
			return new UserInfosResult(jsonResult);
		}

		/// <summary>
		/// The media type is checked first, so a non-JSON reply returns only its reason phrase and
		/// its body is never read. A JSON error returns the raw body. Only a successful JSON reply
		/// yields Success true and a deserialized token.
		/// </summary>
		protected virtual async Task<CodeExchangeResponse> HandleAuthenticationResponse(HttpResponseMessage response, string code, CancellationToken ct)
		{
			var result = new CodeExchangeResponse
			{
				ResponseMessage = response,
				Success = false,
			};

			if (response.Content.Headers.ContentType?.MediaType != "application/json")
			{
				result.ErrorMessage = response.ReasonPhrase;
				return result;
			}
			var body = await response.Content.ReadAsStringAsync();
			if (!response.IsSuccessStatusCode)
			{
				Sioux.Error($"Failed to exchange the AuthorizationCode. Error is: [{response.StatusCode}]{body}");
				result.ErrorMessage = body;
				return result;
			}

			var callResult = CrystalJson.Deserialize<OAuthTokenResult>(body, CrystalJsonSettings.Json.WithoutCaseOnFields(), null, false);
			result.Success = true;
			result.Result = callResult;
			return result;
		}

		/// <summary>
		/// Pairs with an empty key or value are dropped, so ("scope", "") is not sent; a bearer
		/// header is added only when accessToken is not null.
		/// </summary>
		protected Task<HttpResponseMessage> PostRequest(string uri, Secret accessToken, CancellationToken ct, params (string key, string value)[] args)
		{
			var body = new Dictionary<string, string>();
			foreach (var (key, value) in args)
			{
				if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
				{
					body.Add(key, value);
				}
			}
			return DoRequest(HttpMethod.Post, uri, body, accessToken, ct);
		}

		private async Task<HttpResponseMessage> DoRequest(HttpMethod method, string uri, IEnumerable<KeyValuePair<string, string>> body, Secret accessToken, CancellationToken ct)
		{
			var httpClient = new HttpClient();
			try
			{
				using (var content = new FormUrlEncodedContent(body))
				{
					using (var request = new HttpRequestMessage(method, uri) { Content = content })
					{
						if (accessToken != null)
						{
							request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.DecodeAsText());
						}

						return await httpClient.SendAsync(request, ct);
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Throws only when the status is a failure and the body is not JSON; a failure with a JSON
		/// body is returned as its JSON object, like a success. A 302 is followed by a GET to its
		/// Location and handled recursively. A missing Location, unparsable JSON or a non-JSON
		/// success gives null.
		/// </summary>
		private async Task<JsonObject> HandleResponse(UserDirectory directory, string id, DspQuery q, CancellationToken ct)
		{
			if (!q.Response.IsSuccessStatusCode && !q.Response.IsJsonBody)
			{
				if (q.Response.StatusCode == HttpStatusCode.NotFound)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request failed [{q.Response.StatusCode}]. Endpoint not found: {q.Request.Url}");
					}
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request failed and the response is not a JSON. Error is: [{q.Response.StatusCode}] {q.Response.ReasonPhrase}");
					}
				}
				throw new InvalidOperationException(q.Response.ReasonPhrase);
			}
			if (q.Response.StatusCode == HttpStatusCode.Found)
			{
				//The request was successfull but with a redirect.
				var location = q.Response.Headers.Get("Location");
				if (string.IsNullOrEmpty(location))
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request returned a 302 but no location header was found !");
					}
					return null;
				}
				if (Sioux.IsInfo)
				{
					Sioux.Info($"{id} : The request returned a 302, trying to follow the new Url: {location}.");
				}
				using (var client = this.GetNewDspWebClientForAzure(directory, location))
				{
					var subResult = await client.GetJsonAsync(location, ct);
					return await this.HandleResponse(directory, id, subResult, ct);
				}
			}
			else
			{
				if (q.Response.IsJsonBody)
				{
					var obj = q.ResultAsJsonObject();
					if (obj is null)
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"{id} : Cannot parse the JSON response.");
						}
						return null;
					}
					return obj;
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request was successfull but did not return a JSON");
					}
					return null;
				}
			}
		}

		private DspWebClient GetNewDspWebClientForAzure(UserDirectory directory, string url)
		{
			return this.GetNewDspWebClientForAzure(directory, new Uri(url));
		}

		/// <summary>
		/// Without AzureUseProxy the client connects directly. Otherwise it uses the system proxy,
		/// or an http proxy from host and port that carries credentials only when both login and
		/// password are set. The credential lookups below only feed debug logging.
		/// </summary>
		private DspWebClient GetNewDspWebClientForAzure(UserDirectory directory, Uri uri)
		{
			if (directory.AzureUseProxy)
			{
				IWebProxy proxy = null;
				var useSystemProxy = false;
				if (directory.AzureUseSystemProxy)
				{
					proxy = WebRequest.GetSystemWebProxy();
					useSystemProxy = true;
				}
				else
				{
					var manualProxy = new Uri($"http://{directory.AzureProxyHost}:{directory.AzureProxyPort}");
					ICredentials creds = null;
					// WebProxy will add with credentials with domain and username for the monitoring url
					if (!string.IsNullOrEmpty(directory.AzureProxyLogin) && !string.IsNullOrEmpty(directory.AzureProxyPassword))
					{
						creds = new NetworkCredential(directory.AzureProxyLogin, directory.AzureProxyPassword, directory.AzureProxyDomain);
					}
					proxy = new WebProxy(manualProxy, false, null, creds);
				}

				// get the actual proxy used for the given uri
				var actualProxy = proxy.GetProxy(uri);

				if (proxy.Credentials is null)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Using {(useSystemProxy ? "system " : "")}proxy: {uri} -> {actualProxy} without credentials.");
					}
				}
				else
				{
					var proxyNetCreds = proxy.Credentials.GetCredential(actualProxy, "");
					var credsStr = (string.IsNullOrEmpty(proxyNetCreds.Domain) ? string.Empty : proxyNetCreds.Domain + @"\") + (string.IsNullOrEmpty(proxyNetCreds.UserName) ? string.Empty : proxyNetCreds.UserName);
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Using {(useSystemProxy ? "system " : "")}proxy: {uri} via {actualProxy} with credentials: '{credsStr}' {(string.IsNullOrEmpty(proxyNetCreds.Password) ? "without password" : "with password")}.");
					}
				}
				return new DspWebClient(uri: uri, proxy: proxy) { SecureProtocols = this.Context.ServerSslProtocols };
			}
			else
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("No proxy configured.");
				}
			}
			return new DspWebClient(uri: uri, proxy: null) { SecureProtocols = this.Context.ServerSslProtocols };
		}

		/// <summary>
		/// Builds a form-urlencoded body: keys and values are percent-escaped with %20 turned into
		/// +, then joined with &amp; between pairs. For example, client_id=x and code "a b&amp;c"
		/// give client_id=x&amp;code=a+b%26c.
		/// </summary>
		private Slice GetBodyASlice(IEnumerable<KeyValuePair<string, string>> body)
		{
			var sb = new StringBuilder();
			foreach (var kvp in body)
			{
				if (sb.Length > 0) { sb.Append('&'); }
				sb.Append(string.IsNullOrEmpty(kvp.Key) ? string.Empty : System.Uri.EscapeDataString(kvp.Key).Replace("%20", "+"));
				sb.Append('=');
				sb.Append(string.IsNullOrEmpty(kvp.Value) ? string.Empty : System.Uri.EscapeDataString(kvp.Value).Replace("%20", "+"));
			}
			return Slice.FromStringUtf8(sb.ToString());
		}
	}


}
