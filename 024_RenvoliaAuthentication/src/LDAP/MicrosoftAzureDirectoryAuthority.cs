/*
 * Authenticates and looks up users of a Microsoft Entra ID (Azure AD) tenant through Microsoft
 * Graph, behind the same authority interfaces used by the LDAP directories. Graph lookups first
 * make sure an app-only access token is stored on the UserDirectory. They then resolve a login to
 * a userPrincipalName by its shape: a value containing '@' tries the principal name and then mail,
 * a GUID is an object id, and anything else is matched against onPremisesSamAccountName. Requests
 * are built with MakeUri and GetRequest and unpacked by HandleResponse, and results are kept in
 * per-directory named caches that InitDirectory creates. Password checks use a password grant on
 * the tenant token endpoint, and PUK codes are delegated to a linked SQL PUK directory.
 */
namespace Renvolia.Authentication.LDAP
{
	using System;
	using System.Collections.Generic;
	using System.DirectoryServices;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Net;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using Renvolia.Authentication.SQL;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Integration;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Watchdoc.HAL;
	using NodaTime;
	using NodaTime.Extensions;
	using Renvolia.Time;
	using Renvolia.Web.Client;
	using System.Threading.Tasks;
	using System.Linq;
	using Renvolia.Authentification;
	using Renvolia.Authentication.AzureResponseModels;
	using UrlUtility = Renvolia.Web.UrlUtility;

	/// <summary>LDAP Authority</summary>
	public class MicrosoftAzureDirectoryAuthority : IAuthority, IPukSearchableAuthority, IEmailSearchableAuthority, IPinCodeAuthority, IMultiParamSearchableAuthority
	{

		/// <summary>
		/// Shared log sink for every instance. Each message is built only after checking the
		/// matching IsDebug, IsWarning, IsError or IsAudit flag, so disabled levels cost no string
		/// formatting.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", nameof(MicrosoftAzureDirectoryAuthority));

		#region Protected Members...

		/// <summary>Represents AzureAd User Info</summary>
		/// <remarks>This class duplicated UserInfoCached from Directory Authority, because it is not "LDAP independant ".  Contains all informations for a user that need to log us, except group membership</remarks>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2211:NonConstantFieldsShouldNotBeVisible")]
		[Serializable]
		[DebuggerDisplay("Domain={" + nameof(Domain) + "}, PrincipalName={" + nameof(PrincipalName) + "}, FullName={" + nameof(FullName) + "}, EMail={" + nameof(EMail) + "}, Code={" + nameof(Code) + "}, Id={" + nameof(Id) + "}, PukCode={" + nameof(PukCode) + "}, HomeFolder={" + nameof(HomeFolder) + "}")]
		protected sealed class AzureUserInfo
		{
			//Id Azure AD
			public string Id { get; set; }
			//Directory Id
			public string Domain { get; set; }
			//PrincipalName AzureAd (<--not displayed!)
			public string PrincipalName { get; set; }
			//DisplayName AzureAd
			public string FullName { get; set; }
			//GivenName AzureAd
			public string NickName { get; set; }
			//Email AzureAd
			public string EMail { get; set; }

			/// <summary>User login</summary>
			public string Code { get; set; }

			/// <summary>Group for DynCode</summary>
			public string DynGroup { get; set; }

			/// <summary>User's PUK code</summary>
			public string PukCode { get; set; }

			/// <summary>User's PIN code</summary>
			public string PinCode { get; set; }

			/// <summary>User's groups</summary>
			public string[] Groups { get; set; }

			//HomeFolder
			public string HomeFolder { get; set; }

			//Date of the last refresh
			public DateTime Date { get; set; }

			/// <summary>
			/// Logon and GetUserInfo copy these flags onto the token and UserInfo. Neither of the
			/// two AzureUserInfo builders in this class sets them, so they stay false unless a
			/// cached value carries them.
			/// </summary>
			public bool IsDisabled { get; set; }
			public bool IsExpired { get; set; }
		}

		#region AzureAd

		/// <summary>
		/// Default login authority, used when directory.AzureLoginUri is empty. It is also the URL
		/// given to GetNewDspWebClient for token requests, which drives proxy selection.
		/// </summary>
		public const string MICROSOFT_TOKEN_URL = "https://login.microsoftonline.com";

		/// <summary>
		/// The ".default" scope requests every application permission already granted to the daemon
		/// client, rather than naming individual Graph permissions.
		/// </summary>
		public const string MICROSOFT_DEFAULT_SCOPE = "https://graph.microsoft.com/.default";

		/// <summary>
		/// Default Graph root, used when directory.AzureApiUrl is empty. Every request path below
		/// is prefixed with API_V10; API_BETA is declared alongside it.
		/// </summary>
		private const string API_URI = "https://graph.microsoft.com";
		private const string API_V10 = "v1.0";
		private const string API_BETA = "beta";

		/// <summary>
		/// Values for the OAuth grant_type form field. The client-credentials grant is used for the
		/// app token and the password grant is used to verify a user's password.
		/// </summary>
		public const string GRANT_TYPE_CREDENTIALS = "client_credentials";
		public const string GRANT_TYPE_PASSWORD = "password";
		public const string MEDIA_TYPE_JSON = "application/json";

		/// <summary>
		/// Read-only view over the JSON returned by the password grant. Each property reads its
		/// field from the wrapped object on every access, and CheckUserPassword only looks at
		/// AccessToken.
		/// </summary>
		public sealed class AzureOAuthUserTokenResult : IJsonPackable
		{
			private readonly JsonObject Json;

			public AzureOAuthUserTokenResult(JsonObject json)
			{
				this.Json = json;
			}

			public JsonObject ToJson() => this.Json;

			JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => this.Json;

			public string TokenType => this.Json.Get<string>("token_type");

			public string Scope => this.Json.Get<string>("scope");

			public string ExpiresIn => this.Json.Get<string>("expires_in");

			public string AccessToken => this.Json.Get<string>("access_token");

			public string RefreshToken => this.Json.Get<string>("refresh_token");

			public string IdToken => this.Json.Get<string>("id_token");
		}



		/// <summary>
		/// Cached app token, stored per directory under "azure_access_token". A null ExpiresAt is
		/// treated as never expiring by RenewAccessTokenIfNeeded.
		/// </summary>
		private class AzureOAuthToken
		{
			public string AccessToken { get; set; }

			public int? ExpiresIn { get; set; }

			public int? ExtExpiresIn { get; set; }

			public string TokenType { get; set; }

			public Timestamp? ExpiresAt { get; set; }
		}

		/// <summary>
		/// Outcome of HandleAuthenticationResponse. IsSuccess false always comes with an Error, and
		/// Error.Details holds the remote JSON body when one could be parsed.
		/// </summary>
		public class CodeExchangeResult
		{
			public bool IsSuccess { get; set; }
			public HttpStatusCode StatusCode { get; set; }
			public ApiErrorViewModel Error { get; set; }
		}

		/// <summary>
		/// Error model filled locally from HTTP responses. Code is either a fixed local tag or
		/// "remote_error", and Details may hold the raw JSON returned by the server.
		/// </summary>
		public sealed class ApiErrorViewModel
		{
			[JsonProperty("code")]
			public string Code { get; set; }
			[JsonProperty("reason")]
			public string Reason { get; set; }
			[JsonProperty("details")]
			public JsonObject Details { get; set; }
		}

		/// <summary>
		/// Shape of an OAuth token endpoint error body. RenewAccessToken maps
		/// ApiErrorViewModel.Details onto this type to log the error codes and throw with the
		/// description.
		/// </summary>
		public sealed class AzureError
		{
			[JsonProperty("error")]
			public string Error { get; set; }
			[JsonProperty("error_description")]
			public string Description { get; set; }
			[JsonProperty("error_codes")]
			public string[] ErrorCodes { get; set; }
			[JsonProperty("timestamp")]
			public string TimeStamp { get; set; }
			[JsonProperty("trace_id")]
			public string TraceId { get; set; }
			[JsonProperty("correlation_id")]
			public string CorrelationId { get; set; }
			[JsonProperty("error_uri")]
			public string ErrorUri { get; set; }
		}

		#region IMultiParamSearchableAuthority Members
		/// <summary>
		/// Capability flags read by the host: groups and email search are supported, while user
		/// listing, self-registration and multi-parameter search are reported as unavailable even
		/// though SearchUser exists below.
		/// </summary>
		public bool CanListUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanListGroups(UserDirectory directory)
		{
			return true;
		}

		/// <summary>
		/// GetUserHasPukCode ignores its argument and returns true, so PUK search is always
		/// advertised. Whether a code is actually found depends on the linked PUK directory.
		/// </summary>
		public virtual bool CanSearchPukCodes(UserDirectory directory)
		{
			return GetUserHasPukCode(directory);
		}

		/// <summary>
		/// Driven by the "ldap/ldap-has-pincode" setting, which defaults to false. GetUserPinCode
		/// and CheckPinCode throw NotSupportedException when it is off.
		/// </summary>
		public virtual bool CanVerifyPinCodes(UserDirectory directory)
		{
			return GetUserHasPinCode(directory);
		}

		public bool CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanSearchByEmail(UserDirectory directory)
		{
			return true;
		}

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}
		#endregion

		#region IPinCodeAuthority Members
		/// <summary>
		/// Reads the same setting, with the same default of 4, that GetUserPinCodeAlgorithm passes
		/// to MiniPinCodeAlgorithm, so the advertised size matches the generated codes.
		/// </summary>
		public int PinCodeSize(UserDirectory directory)
		{
			return (int)directory.GetLong("ldap/ldap-pincode-size", 4);
		}
		#endregion

		/// <summary>Tente d'avoir un token si l'actuel est null ou expire.
		/// Sinon, retourne le token actuel</summary>
		/// <param name="directory"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		private async Task<string> RenewAccessTokenIfNeeded(UserDirectory directory, CancellationToken ct)
		{
			// The token is shared by every call on this directory through the directory's property
			// bag. A token is reused while ExpiresAt is unset or still later than the clock;
			// otherwise a new one is requested.
			var now = directory.Clock.Ticks;
			var accessToken = directory["azure_access_token"] as AzureOAuthToken;

			if (accessToken != null && (!accessToken.ExpiresAt.HasValue || accessToken.ExpiresAt > now))
			{
				if (Sioux.IsDebug) Sioux.Debug("Previous access token is still valid.");
				return accessToken.AccessToken;
			}

			if (Sioux.IsDebug) Sioux.Debug("Previous access token is null or expired, will renew.");
			// RenewAccessToken throws when the token endpoint refuses. The exception propagates to
			// callers, which log it as a connection error and rethrow.
			var newToken = await this.RenewAccessToken(directory, ct);
			if (Sioux.IsDebug) Sioux.Debug($"The Access token has been renewed.");
			return newToken.AccessToken;
		}

		private async Task<AzureOAuthToken> RenewAccessToken(UserDirectory directory, CancellationToken ct)
		{
			// The endpoint is built from the login root, the tenant id, then "oauth2/v2.0/token",
			// so AzureTenantId must be set for the URI to address a tenant.
			var loginUri = string.IsNullOrEmpty(directory.AzureLoginUri) ? MICROSOFT_TOKEN_URL : directory.AzureLoginUri;
			var accessTokenRequestUri = new Uri(UrlUtility.Combine(loginUri, directory.AzureTenantId, "oauth2/v2.0/token"));

			// The time is captured before the POST, so the computed expiry falls slightly before
			// the server's own, and the token is renewed early rather than late.
			var now = directory.Clock.Ticks;

			if (Sioux.IsDebug) Sioux.Debug($"{this.Id} : Will perform an accessToken request on {accessTokenRequestUri}");
			
			using (var client = this.GetNewDspWebClient(directory, MICROSOFT_TOKEN_URL))
			{
				// Client-credentials grant sent as a form body. A null bearer is passed, so no
				// Authorization header is sent. PostRequest drops pairs whose value is empty, so a
				// missing secret is simply omitted from the body.
				var query = await this.PostRequest(client, accessTokenRequestUri, null, ct,
					new ValueTuple<string, string>("client_id", directory.AzureDaemonClientId),
					new ValueTuple<string, string>("scope", MICROSOFT_DEFAULT_SCOPE),
					new ValueTuple<string, string>("client_secret", directory.AzureDaemonClientSecret),
					new ValueTuple<string, string>("grant_type", GRANT_TYPE_CREDENTIALS)
				);

				// Any non-200 status, non-JSON body, unparsable JSON or response without
				// access_token yields IsSuccess false together with null infos.
				var (result, infos) = this.HandleAuthenticationResponse(query, ct);

				if (!result.IsSuccess)
				{
					// When the remote error body was JSON, it is read as an AzureError so the log
					// shows the error codes joined by '|', and the exception message is the
					// server's error_description.
					if (result?.Error?.Details != null)
					{
						var error=result.Error.Details.As<AzureError>();
						if (Sioux.IsWarning) Sioux.Warning($"Could not renew the accessToken for directory {this.Id}, server responded with a {result.StatusCode}-[{(error.ErrorCodes is { } ? string.Join("|", error.ErrorCodes) : "")}]-{error.Error}:{error?.Description}");

						throw new Exception(error.Description);
					}

					// Without a JSON body, only the status code and the reason phrase are
					// available, and the reason phrase becomes the exception message.
					if (Sioux.IsWarning) Sioux.Warning($"Could not renew the accessToken for directory {this.Id}, server responded with a {result.StatusCode}-[{result?.Error?.Code}]:{result?.Error?.Reason}");
					throw new Exception(result.Error?.Reason);
				}

				// Only these four fields are copied from the token response. ExpiresAt is filled
				// below only when the server sent expires_in.
				var accessToken = new AzureOAuthToken
				{
					AccessToken = infos.AccessToken,
					ExpiresIn = infos.ExpiresIn,
					ExtExpiresIn = infos.ExtExpiresIn,
					TokenType = infos.TokenType
				};

				// Example: ExpiresIn 3599 converts to 3599 seconds of ticks, so ExpiresAt is the
				// pre-request time plus 3599 s. After that instant, RenewAccessTokenIfNeeded
				// requests a new token.
				if (infos.ExpiresIn != null)
				{
					var expiresIn = TimeSpan.FromSeconds((double)infos.ExpiresIn).Ticks;
					accessToken.ExpiresAt = now.Add(new Timestamp(expiresIn));
				}

				// Overwrites any previous token for this directory. Concurrent callers that both
				// find it expired will each fetch one, and the last write wins.
				directory["azure_access_token"] = accessToken;
				if (Sioux.IsDebug) Sioux.Debug($"{this.Id} : OAuth process is now complete.");

				return accessToken;
			}
		}

		protected async Task<DspQuery> GetRequest(DspWebClient client, string uri, string accessToken, CancellationToken ct, bool addConsistencyLevelHeader = false, params ValueTuple<string, string>[] args)
		{
			// Each (key, value) arg either fills a "{key}" placeholder in the path or, if no such
			// placeholder exists, becomes a query parameter. A null value is skipped for the query
			// but throws for a placeholder, and an empty key always throws.
			Contract.NotNull(client, nameof(client));
			Dictionary<string, string> queryParameters = null;

			//Get all queries elements to create pathParams
			foreach (var (key, value) in args)
			{
				//Extract all pathParams from uri
				if (string.IsNullOrEmpty(key))
					throw new ArgumentException("Key cannot be null or empty.");

				// Example: a uri ending "users/{id}/memberOf" with args ("id", "a b") becomes
				// "users/a%20b/memberOf" if EncodePath percent-encodes spaces, and the arg is not
				// added to the query.
				var pathParam = "{" + key + "}";

				//if path is found in uri path
				if (uri.IndexOf("{" + key + "}", StringComparison.Ordinal) >= 0)
				{
					if (value == null)
						throw new ArgumentException("Value for argument '" + key + "' cannot be null when part of the path.");

					uri = uri.Replace(pathParam, UrlEncoding.EncodePath(value));
				}
				else if (value != null)
				{
					//Keep the path only in args if not already used::
					if (queryParameters == null)
						queryParameters = new Dictionary<string, string>(args.Length);

					// Dictionary.Add throws ArgumentException when the same key appears twice in
					// args.
					queryParameters.Add(key, value);
				}
			}

			// With no query parameters, a null query string is packed, leaving the uri as built.
			string queryString = (queryParameters != null ? UrlUtility.FormatQueryString(queryParameters) : null);

			//Pack the utl with the queryString
			uri = UrlUtility.PackQuery(uri, queryString);

			try
			{
				var requestHeaders = new HttpHeaderCollection();
				// Graph needs this header, together with $count=true, for advanced queries such as
				// filtering on onPremisesSamAccountName. Only SearchUserBySamAccountName sets the
				// flag.
				if (addConsistencyLevelHeader)
					requestHeaders.Add("ConsistencyLevel", "eventual");

				string authorization = null;
				// An empty or null token sends no Authorization header, which is how
				// HandleResponse can repeat a redirected request without credentials.
				if (!string.IsNullOrEmpty(accessToken))
				{
					authorization = $"Bearer {accessToken}";
				}

				return await client.GetJsonAsync(uri, new DspSettings.GetJson
				{
					Authorization = authorization,
					Headers = requestHeaders
				}, ct);
			}
			catch(Exception)
			{
				throw;
			}
		}

		protected async Task<DspQuery> PostRequest(DspWebClient client, Uri uri, string accessToken, CancellationToken ct, params ValueTuple<string, string>[] args)
		{
			// Builds an application/x-www-form-urlencoded body from the pairs. Pairs with an empty
			// key or empty value are dropped silently, so optional fields such as a blank secret
			// are simply left out.
			var queryParameters = new Dictionary<string, string>(args.Length);

			foreach (var (argKey, argValue) in args)
			{
				if (string.IsNullOrEmpty(argKey) || string.IsNullOrEmpty(argValue))
					continue;
				queryParameters.Add(argKey, argValue);
			}

			var bodyParameters = UrlUtility.FormatQueryString(queryParameters);
			// If the formatted string begins with '&', that character is removed so the body
			// starts with the first key.
			if (!string.IsNullOrEmpty(bodyParameters) && bodyParameters[0] == '&')
				bodyParameters = bodyParameters.Substring(1);

			string authorization = null;
			if (!string.IsNullOrEmpty(accessToken))
			{
				authorization = $"Bearer {accessToken}";
			}

			try
			{
				var result = await client.PostAsync(uri, bodyParameters, new DspSettings.Post
				{
					Authorization = authorization,
					ContentType = "application/x-www-form-urlencoded",
				}, ct);

				return result;
			}
			catch (Exception)
			{
				throw;
			}
		}

		private string MakeUri(string root, string path, params ValueTuple<string, string>[] args)
		{
			// Same placeholder and query rules as GetRequest, applied to root + "/" + path.
			// Example: root "R", path "v1.0/users/{id}", args ("id", "42") give "R/v1.0/users/42";
			// a ("$select", "x") arg would be appended as a query parameter instead.
			string uri = root + "/" + path;

			Dictionary<string, string> queryParameters = null;

			//Get all queries elements to create pathParams
			foreach (var (key, value) in args)
			{
				//Extract all pathParams from uri
				if (string.IsNullOrEmpty(key))
					throw new ArgumentException("Key cannot be null or empty.");

				var pathParam = "{" + key + "}";

				//if path is found in uri path
				if (uri.IndexOf("{" + key + "}", StringComparison.Ordinal) >= 0)
				{
					if (value == null)
						throw new ArgumentException("Value for argument '" + key + "' cannot be null when part of the path.");

					uri = uri.Replace(pathParam, UrlEncoding.EncodePath(value));
				}
				else if (value != null)
				{
					//Keep the path only in args if not already used::
					if (queryParameters == null)
						queryParameters = new Dictionary<string, string>(args.Length);

					queryParameters.Add(key, value);
				}
			}

			string queryString = (queryParameters != null ? UrlUtility.FormatQueryString(queryParameters) : null);

			//Pack the utl with the queryString
			uri = UrlUtility.PackQuery(uri, queryString);
			return uri;
		}

		//Get something ressembling a JSON and do some parsing on it (dirty part of the code)
		private (CodeExchangeResult, AzureResponseModels.AzureOAuthTokenResult) HandleAuthenticationResponse(DspQuery query, CancellationToken ct)
		{
			// Checks run in order: the HTTP status, then the media type, then JSON parsing, then
			// the presence of access_token. The first failing check decides the returned error.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"{this.Id} : Failed to exchange the AuthorizationCode. Error is: [{query.Response.StatusCode}]{query.Response.ReasonPhrase}");
					if (!query.Response.IsJsonBody)
					{
						Sioux.Error($"Additionnaly, the remote server returned '{query.Response.ContentType}' instead of expected 'application/json'.");
						if (query.Response.HasBody)
						{
							Sioux.Error($"With content: {query.Response.GetBodyAsText(null)}.");
						}
					}
				}

				// Keeps the server's reason phrase, and its JSON body when there is one, so
				// RenewAccessToken can report the OAuth error codes.
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = query.Response.StatusCode,
					Error = new ApiErrorViewModel
					{
						Code = "remote_error",
						Reason = query.Response.ReasonPhrase,
						Details = query.Response.IsJsonBody ? query.ResultAsJsonObject() : null
					}
				}, null);
			}

			// A 200 without a JSON content type is reported as 415 UnsupportedMediaType, with the
			// expected and received media types in Details.
			if (!query.Response.IsJsonBody)
			{
				if (Sioux.IsError) Sioux.Error($"{this.Id} : Failed to get an AccessToken. The response is not a JSON. Error is: [{query.Response.StatusCode}]{query.Response.ReasonPhrase}");

				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.UnsupportedMediaType,
					Error = new ApiErrorViewModel
					{
						Code = "UnexpectedMediaType",
						Reason = query.Response.ReasonPhrase,
						Details =
							new JsonObject
							{
								["mediaTypeExpected"] = MEDIA_TYPE_JSON,
								["mediaTypeReceived"] = query.Response.ContentType
							}
					}
				}, null);
			}

			var jsonResult = query.ResultAsJsonObject();

			if (jsonResult == null)
			{
				if (Sioux.IsError) Sioux.Error($"{this.Id} : Failed to exchange the AuthorizationCode. Cannot parse the response.");
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.BadRequest,
					Error = new ApiErrorViewModel
					{
						Code = "oauth_exchange_response_invalid",
						Reason = "Could not parse the response of the code exchange response."
					}
				}, null);
			}

			// Maps the JSON onto AzureOAuthTokenResult, whose AccessToken, ExpiresIn, ExtExpiresIn
			// and TokenType feed the cached AzureOAuthToken.
			var res = jsonResult.As<AzureResponseModels.AzureOAuthTokenResult>();

			if (string.IsNullOrEmpty(res.AccessToken))
			{
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.BadRequest,
					Error = new ApiErrorViewModel
					{
						Code = "remote_error",
						Reason = "The exchange response result does not contains the AccessToken.",
						Details = jsonResult
					}
				}, null);
			}

			// On success, CodeExchangeResult carries no Error. The token fields are returned
			// separately as the second tuple item.
			return (new CodeExchangeResult
			{
				IsSuccess = true,
				StatusCode = HttpStatusCode.OK
			}, res);
		}
		#endregion
		#endregion

		#region Constants...

		// ReSharper disable MemberInitializerValueIgnored

		private static readonly TimeSpan DN_TIMEOUT = TimeSpan.FromHours(72);
		/// <summary>
		/// Each cache has a default lifetime plus MIN and MAX bounds that InitDirectory passes to
		/// GetCacheTimeout along with the configured setting.
		/// </summary>
		private static readonly TimeSpan DN_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan DN_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan PUKCODE_TIMEOUT = TimeSpan.FromHours(4);
		private static readonly TimeSpan PUKCODE_TIMEOUT_MIN = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan PUKCODE_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan INFO_TIMEOUT = TimeSpan.FromHours(24);
		private static readonly TimeSpan INFO_TIMEOUT_MIN = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan INFO_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromHours(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7);
		private static readonly TimeSpan GROUP_TIMEOUT = TimeSpan.FromHours(4);
		private static readonly TimeSpan GROUP_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan GROUP_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan EMAIL_TIMEOUT = TimeSpan.FromHours(72);
		private static readonly TimeSpan EMAIL_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan EMAIL_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT = TimeSpan.FromHours(72);
		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT_MAX = TimeSpan.FromDays(30);
		private static readonly TimeSpan USER_ID_TIMEOUT = TimeSpan.FromHours(72);
		private static readonly TimeSpan USER_ID_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan USER_ID_TIMEOUT_MAX = TimeSpan.FromDays(30);

		// ReSharper restore MemberInitializerValueIgnored

		private const string ENTRYCACHE = "directory_entry";
		/// <summary>
		/// Names of the per-directory caches registered in InitDirectory. The email, sAMAccountName
		/// and user id caches are keyed by the raw search value, while the DN, info and not-found
		/// caches use ComputeUserCacheKey.
		/// </summary>
		private const string DN_CACHE = "dn_cache";
		private const string PUKCODE_CACHE = "pukcode_cache";
		private const string INFO_CACHE = "info_cache";
		private const string NOTFOUND_CACHE = "notfound_cache";
		private const string GROUP_CACHE = "group_cache";
		private const string EMAIL_CACHE = "email_cache";
		private const string SAM_ACCOUNT_NAME_CACHE = "sam_account_name_cache";
		private const string USER_ID_CACHE = "user_id_cache";

		#endregion

		#region IAuthority Members

		/// <summary>
		/// Written into token.AuthorityId by Logon and used as the prefix of the OAuth log lines.
		/// </summary>
		public virtual string Id => "AZUREADAUTH";

		public virtual bool CanLogTrusted => true;

		public virtual bool CanMapUsers => false;

		public bool IsAuditLogonFailures { get; private set; }

		public bool IsAuditLogonSuccess { get; private set; }

		public bool IsDebugGroups { get; private set; }

		public bool IsDebugUsers { get; private set; }

		/// <summary>
		/// Global flag loaded by ResetInternalCache; IsDebugSearch also honours the per-directory
		/// "ldap/log-requests" setting.
		/// </summary>
		private bool m_isDebugSearch;

		public bool IsDebugSearch(UserDirectory directory)
		{
			return m_isDebugSearch || directory.GetBoolean("ldap/log-requests", false);
		}



		/// <summary>
		/// Loads the audit and debug flags from the authentication config. Reset calls the same
		/// loader, so flag changes take effect after a reset.
		/// </summary>
		public void Init(AuthManager auth)
		{
			ResetInternalCache(auth);
		}

		public void Shutdown(AuthManager auth)
		{ //nothing to clean
		}

		/// <summary>
		/// Registers one cache per lookup kind, each with its own serializer. Example: the DN cache
		/// defaults to 72 hours, and "ldap/caching/timeout-dn" can move that within 1 minute to 30
		/// days. The group cache stores GroupInfo arrays under a single key.
		/// </summary>
		public void InitDirectory(UserDirectory directory)
		{
			directory.InitializeCache(DN_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-dn", DN_TIMEOUT, DN_TIMEOUT_MIN, DN_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(INFO_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-info", INFO_TIMEOUT, INFO_TIMEOUT_MIN, INFO_TIMEOUT_MAX), true, UserCacheInfo<AzureUserInfo>.Serialize, UserCacheInfo<AzureUserInfo>.Deserialize);
			directory.InitializeCache(NOTFOUND_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX), true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);
			directory.InitializeCache(PUKCODE_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-puk", PUKCODE_TIMEOUT, PUKCODE_TIMEOUT_MIN, PUKCODE_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(GROUP_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-groups", GROUP_TIMEOUT, GROUP_TIMEOUT_MIN, GROUP_TIMEOUT_MAX), true, UserCacheInfo<GroupInfo[]>.Serialize, UserCacheInfo<GroupInfo[]>.Deserialize); //compatibilité jsondb
			directory.InitializeCache(EMAIL_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-email", EMAIL_TIMEOUT, EMAIL_TIMEOUT_MIN, EMAIL_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(SAM_ACCOUNT_NAME_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-sam-account-name", SAM_ACCOUNT_NAME_TIMEOUT, SAM_ACCOUNT_NAME_TIMEOUT_MIN, SAM_ACCOUNT_NAME_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(USER_ID_CACHE, directory.GetCacheTimeout("ldap/caching/timeout-user-id", USER_ID_TIMEOUT, USER_ID_TIMEOUT_MIN, USER_ID_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);

		}

		public void ShutdownDirectory(UserDirectory directory)
		{
		}

		protected virtual string GetGroupsAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-attribute", "memberOf");
		}

		protected virtual string GetSearchByGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-searchbygroup-attribute", null);
		}

		protected virtual string GetSearchByGroupValueMask(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-searchbygroup-valuemask", null);
		}

		public bool IsDynamicGroup(UserDirectory directory)
		{
			return directory.GetBoolean("ldap/ldap-group-dynamic", false);
		}

		protected virtual string GetDynamicGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-dynamic-attribute", null);
		}

		public bool IsDynamicCode(UserDirectory directory)
		{
			return directory.GetBoolean("ldap/ldap-code-dynamic", false);
		}

		protected virtual string GetCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-code-attribute", null);
		}

		protected virtual string GetUidAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-uid-attribute", "sAMAccountName");
		}

		/// <summary>
		/// An empty "ldap/ldap-search-attribute" falls back to the uid attribute, which itself
		/// defaults to sAMAccountName.
		/// </summary>
		protected virtual string GetUidSearchAttributeName(UserDirectory directory)
		{
			var search = directory.GetString("ldap/ldap-search-attribute", null);
			if (string.IsNullOrEmpty(search))
				search = GetUidAttributeName(directory);
			return search;
		}

		protected virtual string GetDisplayNameAttributeName(UserDirectory directory, string defaultValue = null)
		{
			return directory.GetString("ldap/ldap-displayname-attribute", defaultValue ?? "displayName");
		}

		protected virtual bool GetDisplayNameIsIgnored(UserDirectory directory, bool defaultValue)
		{
			return directory.GetBoolean("ldap/ldap-ignore-fullname", defaultValue);
		}

		protected virtual string GetMailAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-mail-attribute", "mail");
		}

		protected virtual string GetHomeDirectoryAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-homedirectory-attribute", "homeDirectory");
		}

		/// <summary>
		/// Example: attribute "uid", account "bob", class "person" gives
		/// "(&amp;(uid=bob)(objectClass=person))". With "uid|mail" it gives
		/// "(&amp;(|(uid=bob)(mail=bob))(objectClass=person))". The account value is escaped with
		/// LdapEncoder.EscapeFilter before being placed in the filter.
		/// </summary>
		protected virtual string GetSearchFilter(UserDirectory directory, string account, string objectClass)
		{
			string uidAttributeName = this.GetUidSearchAttributeName(directory);
			if (uidAttributeName.IndexOf('|') < 0)
			{
				return "(&(" + uidAttributeName + "=" + LdapEncoder.EscapeFilter(account) + ")(objectClass=" + objectClass + "))";
			}
			var parts = uidAttributeName.Split('|');
			var str = LdapEncoder.EscapeFilter(account);
			// Capacity estimate: each alternative needs the attribute name plus the value plus
			// brackets, about 16 extra characters, and 32 more cover the outer wrapper.
			var sb = StringBuilderCache.Acquire(parts.Length * (str.Length + 16) + 32);
			sb.Append("(&(|");
			foreach (var name in parts)
			{
				sb.Append('(').Append(name).Append('=').Append(str).Append(')');
			}
			sb.Append(")(objectClass=").Append(objectClass).Append("))");
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		protected virtual string GetPersonObjectClass(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-person-class", "person");
		}

		protected virtual string GetGroupObjectClass(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-class", "group");
		}

		protected virtual TimeSpan GetUserSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong("ldap/ldap-search-timeout", 5));
		}

		protected virtual TimeSpan GetGroupsSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong("ldap/ldap-group-timeout", 15));
		}

		protected virtual string GetPukPrefix(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-pukcode-prefix", string.Empty);
		}

		/// <summary>
		/// A blank LinkedPukDirectory yields null, and GetDirectory is called with false, so a
		/// missing name can also yield null. Callers treat null as "no PUK support configured".
		/// </summary>
		private static UserDirectory GetLinkedPukDirectory(UserDirectory directory)
		{
			string linkedDirectory = directory.LinkedPukDirectory;

			if (string.IsNullOrWhiteSpace(linkedDirectory))
				return null;
			return directory.Manager.GetDirectory(linkedDirectory, false);
		}

		/// <summary>Cherche le DN d'un utilisateur</summary>
		/// <param name="directory"></param>
		/// <param name="account"></param>
		/// <param name="objectClass"></param>
		/// <param name="isGroup"></param>
		/// <param name="options"></param>
		/// <param name="fromCache"></param>
		/// <returns></returns>
		public virtual string FindPrincipalName(UserDirectory directory, string account, string objectClass, bool isGroup, LoginOptions options, out bool fromCache)
		{
			// Resolves any login form to a userPrincipalName, filling the DN, not-found and info
			// caches as a side effect. It returns null for rejected or unknown names and throws on
			// connection or Graph errors unless the cold cache can answer.
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(account, nameof(account));
			fromCache = false;

			// An empty account returns null at once, without touching the caches.
			if (account.Length == 0)
			{ //no point sending a query without filter
				return null;
			}

			// Reserved names are refused before any cache or network access: anything starting
			// with "++", the single character "1", and "No UserName" compared without regard to
			// case.
			if (account.StartsWith("++", StringComparison.Ordinal) ||
				account == "1" ||
				string.Equals(account, "No UserName", StringComparison.OrdinalIgnoreCase))
			{ // These are name reserved for remote registration by the OPBLayer.
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				return null;
			}
			// A leading '*' or ')', or any '?', is refused. Such names would act as wildcards or
			// close a filter.
			if (account.StartsWith("*", StringComparison.Ordinal) || account.StartsWith(")", StringComparison.Ordinal))
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning("LDAPSearch: account name '" + account + "' is not valid and could be malicious!");
				return null;
			}
			if (account.LastIndexOf('?') >= 0)
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				return null;
			}

			string key = null;
			// LoginOptions.BypassCache disables both reading and writing the caches for this call,
			// and the key stays null.
			bool cacheEnabled = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (cacheEnabled)
			{
				key = ComputeUserCacheKey(account);

				// A DN hit is returned with fromCache true, without contacting Graph. The
				// not-found cache is consulted only after a DN miss.
				string dn = this.GetDnFromCache(directory, key, false);
				if (dn != null)
				{
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && this.IsDebugUsers)
						Sioux.Debug("LDAPSearch: DN cache hit for " + account + ": " + dn);
					fromCache = true;
					return dn;
				}
				// check not found cache
				if (this.GetNotFoundFromCache(directory, key, false))
				{
					// A cached negative answer also returns with fromCache true, so repeated
					// unknown logins do not reach Graph until the not-found entry expires.
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && this.IsDebugUsers)
						Sioux.Debug("LDAPSearch: NOT_FOUND cache hit for " + account);
					fromCache = true;
					return null;
				}

				directory.ProfilingCache(hit: false);
				if (Sioux.IsProfile && this.IsDebugUsers)
					Sioux.Profile("LDAPSearch: not in cache " + key);
			}


			// Start time for the ProfilingUpdate calls in both the success and the failure paths
			// below.
			var start = directory.Clock.Ticks;

			// The request scope is named "find_principal_name". Hard network errors call Failure
			// on it, and the cold-cache fallback below checks HasFailed.
			using (var cbRequest = directory.CreateNewRequest(false, "find_principal_name"))
			{
				try
				{

					// Fetching the token first separates authentication failures ("azure_connect")
					// from lookup failures ("azure_principal_name") in profiling and logs.
					this.RenewAccessTokenIfNeeded(directory, CancellationToken.None).GetAwaiter().GetResult();

					if (Sioux.IsDebug && this.IsDebugGroups) Sioux.Debug("LDAPConnect: " + directory.AzureTenantId);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Only DNS failures and timeouts, as classified by IsHardError, mark the
					// request as failed. Other errors are rethrown without that mark.
					if (IsHardError(e)) cbRequest.Failure();

					directory.ProfilingUpdate(start, "azure_connect", true, ProfilingCacheability.Cacheable);
					Sioux.Error("Internal error while connecting to Azure of " + this.GetServerErrorDescription(directory), e);
					throw;
				}

				try
				{
					AzureResponseModels.UserInfosResult? result = null;

					//si contient @ probablement un UserPrincipalName
					if (account.IndexOf('@')>=0)
					{
						// For '@' logins, the principal name lookup is tried first. Only if it
						// reports failure is the value searched as a mail, which must match
						// exactly one user.
						var infos = SearchUserByPrincipalName(directory, account, CancellationToken.None).GetAwaiter().GetResult();
						if (infos.HasFailed())
						{
							// GetFirstUserFromResults turns zero or several matches into null, so
							// an ambiguous mail is treated as not found.
							var usersResult = SearchUserByMail(directory, account, CancellationToken.None).GetAwaiter().GetResult();
							result = GetFirstUserFromResults("SearchUserByMail", account, usersResult);
						}
						else
						{
							result = infos;
						}
					}
					else if (Guid.TryParse(account, out var _))
					{
						//si je parse en guid, alors c'est un Id Azure
						var infos = SearchUserById(directory, account, CancellationToken.None).GetAwaiter().GetResult();
						// A GUID is looked up directly as an object id. A failure is logged and
						// becomes null, which leads to the not-found branch below.
						if (infos.HasFailed())
						{
							if (infos.Error.HasValue)
							{
								if(Sioux.IsWarning) Sioux.Warning($"The '{nameof(SearchUserById)}' method for '{account}' failed with error: [#{infos.Error.Value.Code}]:{infos.Error.Value.Message}.");
							}
							else
							{
								if (Sioux.IsWarning) Sioux.Warning($"The '{nameof(SearchUserById)}' method for '{account}' failed without retuning an error.");
							}

							result = null;
						}
						else
						{
							result = infos;
						}
					}
					else
					{
						// Any other value is matched exactly against onPremisesSamAccountName,
						// which also has to match exactly one user.
						var userResult =
							SearchUserBySamAccountName(directory, account, CancellationToken.None).GetAwaiter()
								.GetResult(); result = GetFirstUserFromResults("SearchUserBySamAccountName", account, userResult);
					}

					//if fails
					if (result == null || !result.HasValue)
					{
						// A miss is profiled as a failure and, when negative caching is on,
						// recorded in the not-found cache.
						directory.ProfilingUpdate(start, "azure_principal_name", true, ProfilingCacheability.Cacheable);
						
						if (Sioux.IsDebug && this.IsDebugUsers)
							Sioux.Debug("No results for " + account);
						if (cacheEnabled && directory.CacheNotFoundEnabled)
						{
							if (Sioux.IsProfile && this.IsDebugUsers)
								Sioux.Profile("LDAPSearch: adding " + key + " to failure cache!");
							this.AddToNotFoundCache(directory, key, true);
							// Removing any DN entry keeps a stale positive from outliving the new
							// negative entry under the same key.
							this.AddToDnCache(directory, key, null); //on retire les entrées du cache DN au cas où la requête ne soit pas identique/ait le casse différent.
						}
						return null;
					}


					//si success, infos est un AzureUserInfo
					var infosResult = result.Value;
					// From here on, the userPrincipalName reported by Graph replaces the login the
					// caller typed.
					string userPrincipalName = infosResult.UserPrincipalName;
					directory.ProfilingUpdate(start, "azure_principal_name", false, ProfilingCacheability.Cacheable);

					if (Sioux.IsDebug && this.IsDebugUsers)
						Sioux.Debug("SamAccountName '" + account + "' belongs to " + directory.Id + "\\" + userPrincipalName);

					//on recupère les groupes de l'utilisateur et on les met tous en cache...
					var groupsResult = this.ListUserGroups(directory, userPrincipalName, CancellationToken.None).GetAwaiter().GetResult();
					// Only group display names are kept. IsMemberOf later compares requested group
					// names against these strings.
					var userGroups = new List<string>();
					if (groupsResult.Groups.Count > 0)
					{
						foreach (var group in groupsResult.Groups)
						{
							userGroups.Add(group.DisplayName);
						}
					}

					// The DN cache key is derived from the login as typed, so a later lookup with
					// the same login, in any letter case, hits without contacting Graph.
					if (cacheEnabled)
					{
						this.AddToDnCache(directory, key, userPrincipalName);
					}


					//remplir les infos utulisateurs
					infosResult = result.Value;

					// When otherMails is present and non-empty, its first entry replaces mail as
					// the user's email.
					var mainEmail = infosResult.Mail;

					if (infosResult.OtherMails != null && infosResult.OtherMails.Length > 0)
						mainEmail = infosResult.OtherMails[0];

					// Besides the principal name, a full AzureUserInfo is built here so the info
					// cache is warm. GetPukCodeForUser may create a PUK in the linked directory as
					// part of this.
					var user = new AzureUserInfo
					{
						Id = infosResult.Id,
						FullName = infosResult.DisplayName,
						Date = DateTime.Now,
						NickName = infosResult.GivenName,
						PrincipalName = userPrincipalName,
						EMail = mainEmail,
						PukCode = this.GetPukCodeForUser(directory, userPrincipalName, infosResult.Id, (infosResult.ToJson()).ToString()),
						Groups = userGroups.ToArray(),
						Domain = directory.Id
					};

					//on met l'utilisateur en cache
					if (cacheEnabled)
					{
						// The info entry is keyed by the login as typed, while GetCachedUserInfoEx
						// reads it under the principal name, so both keys only coincide when the
						// login is the principal name.
						this.AddToInfoCache(directory, key, user);
					}

					fromCache = false;
					return userPrincipalName;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_principal_name", true, ProfilingCacheability.Cacheable);

					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down

					// On a hard failure, when cold-cache use is allowed, a DN entry is accepted
					// even if expired (forceCache true), so logins keep working while Graph is
					// unreachable.
					if (cbRequest.HasFailed && cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // ont demande a se servir du cache en cas d'erreur reseau ou down du server
						var dn = this.GetDnFromCache(directory, key, true);
						if (!string.IsNullOrEmpty(dn))
						{
							fromCache = true;
							return dn;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByPrincipalName(" + directory.Id + "','" + account + ") error", e);
					}
					else
					{
						Sioux.Error("SearchByPrincipalName(" + directory.Id + "','" + account + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Accepts only exactly one match. A failed request, an empty result or several users all
		/// return null, and the reason is logged when the matching log level is on.
		/// </summary>
		public AzureResponseModels.UserInfosResult? GetFirstUserFromResults(string reqMethod, string searchString, AzureResponseModels.UsersRequestResult res)
		{
			if (res.HasFailed())
			{
				if (res.Error.HasValue)
				{
					if (Sioux.IsWarning) Sioux.Warning($"The '{reqMethod}' method for '{searchString}' failed with error: [#{res.Error.Value.Code}]:{res.Error.Value.Message}.");
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"The '{reqMethod}' method for '{searchString}' failed without retuning an error.");
				}

				return null;
			}

			if (res.Users.Count > 1)
			{
				if (Sioux.IsError && this.IsDebugUsers)
					Sioux.Error($"Multiple ({res.Users.Count}) results for: '{searchString}'");
				return null;
			}

			if (res.Users.Count == 0)
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Debug($"No results for: '{searchString}'");
				return null;
			}

			return res.Users[0];
		}






		/// <summary>
		/// Uses the same shape rules as Logon: '@' tries principal name then email, a GUID means
		/// object id, anything else means sAMAccountName. Errors from those searches propagate to
		/// the caller.
		/// </summary>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			string principalName = null;
			if (user.IndexOf('@') >= 0)
			{
				principalName = this.SearchByUserPrincipalName(directory, user, out var _);
				if (string.IsNullOrEmpty(principalName))
					principalName = this.SearchByEmail(directory, user, out var _);
			}
			else
			{
				if (Guid.TryParse(user, out var _))
					principalName = this.SearchByUserId(directory, user, out var _);
				else
					principalName = this.SearchBySamAccountName(directory, user, out var _);
			}

			return principalName != null;
		}

		/// <summary>Connects a user</summary>
		/// <param name="directory">Directory used for the authentication</param>
		/// <param name="token">Istance of the Token where the infos will be saved</param>
		/// <param name="options">Login options</param>
		/// <param name="user">Username</param>
		/// <param name="password">Password</param>
		/// <returns>true if the user is authenticated, false otherwise (maybe because of some wrong arguments)</returns>
		public virtual bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			// Flow: resolve the login to a principal name, load the user info (from cache when
			// allowed), optionally verify the password, then copy everything onto the token. Every
			// refusal throws SecurityException, and unexpected errors are also recorded on the
			// token through Failed.
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));
			user = user.Trim();
			// Without MustValidatePassword, the call only looks up the account and fills the
			// token, with no password check.
			var doLookupOnly = !options.HasFlag(LoginOptions.MustValidatePassword);

			string principalName;
			bool isMasterDb;
			try
			{
				// The out value named isMasterDb receives the search method's fromCache flag, that
				// is, whether the principal name came from a cache.
				if (user.IndexOf('@') >= 0)
				{
					principalName = this.SearchByUserPrincipalName(directory, user, out isMasterDb);
					if (string.IsNullOrEmpty(principalName))
						principalName = this.SearchByEmail(directory, user, out isMasterDb);
				}
				else
				{
					if (Guid.TryParse(user, out var _))
						principalName = this.SearchByUserId(directory, user, out isMasterDb);
					else
						principalName = this.SearchBySamAccountName(directory, user, out isMasterDb);
				}
			}
			catch (Exception ex)
			{
				// Fatal errors are rethrown unchanged. Any other error becomes a SecurityException
				// that keeps the original exception as its inner exception.
				token.Failed(ex);
				if (ex.IsFatalError()) throw;
				if (Sioux.IsAudit && IsAuditLogonFailures)
					Sioux.Audit($"Failed to find user '{directory.Id}\\{user}': [{ex.GetType().Name}] {ex.Message}", true);
				throw new System.Security.SecurityException($"Invalid login or password for '{directory.Id}\\{user}': {ex.Message}", ex);
			}

			if (principalName == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures)
					Sioux.Audit($"Unable to find user '{directory.Id}\\{user}'", true);
				throw new System.Security.SecurityException($"Invalid login or password for '{directory.Id}\\{user}'");
			}

			bool isFromCache = false;
			// The lowercased login is passed as the "user" argument, which GetCachedUserInfoEx
			// uses for a second lookup when the principal name no longer resolves.
			AzureUserInfo userInfos = (directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache))
				? this.GetCachedUserInfoEx(directory, principalName, user.ToLowerInvariant(), options, out isFromCache)
				: this.GetUserInfoEx(directory, principalName, user.ToLowerInvariant(), options);

			// token.FromCache stays true only when both the principal name and the info came from
			// cache. Example: a live name lookup with isMasterDb false and a cached info with
			// isFromCache true ends with FromCache false.
			token.FromCache = isFromCache;
			if (userInfos?.PrincipalName == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures)
					Sioux.Audit($"Unable to get infos for user '{directory.Id}\\{user}'", true);
				throw new System.Security.SecurityException($"Invalid login or password for '{directory.Id}\\{user}'");
			}

			if (!doLookupOnly)
			{ //on verifie le password
				bool isValidPassword;
				try
				{
					// CheckUserPassword reports a bad password and also a non-fatal Graph failure
					// as false. An exception reaching this catch comes from outside that handling.
					isValidPassword = this.CheckUserPassword(directory, principalName, password);
				}
				catch (Exception ex)
				{
					token.Failed(ex);
					if (ex.IsFatalError()) throw;
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit($"Password check error for user '{directory.Id}\\{user}': [{ex.GetType().Name}] {ex.Message}", true);
					throw new System.Security.SecurityException($"Login or password invalid for '{directory.Id}\\{user}': {ex.Message}", ex);
				}

				if (!isValidPassword)
				{
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("Password check failed for user '" + directory.Id + "\\" + user + "'", true);
					throw new System.Security.SecurityException("Login or password invalid for '" + directory.Id + "\\" + user + "'");
				}

			}

			//puisqu'on a besoin de la connection dans la DB de prod/prepro pour pouvoir trouver l'utilisateur, pas besoin de double-accès dans token.IsMasterDbCandidate (utile pour le directory mergé)
			if (token.FromCache && !isMasterDb)
				// force a verification even from cache (to check the password) but if username resolution was master directory, we already checked that the username was valid, so no need to double check it.
				token.FromCache = false;

			// store account informations

			token.InternalUserId = userInfos.Id;
			token.Sid = userInfos.Id;
			token.Account = userInfos.Domain + "\\" + userInfos.PrincipalName;
			token.Name = userInfos.PrincipalName;
			token.Domain = userInfos.Domain;
			token.FullName = userInfos.FullName;
			token.HomeFolder = userInfos.HomeFolder;
			token.EMail = userInfos.EMail;
			token.NickName = userInfos.NickName;
			// A cached PUK is trimmed and reused. Otherwise one is requested from the linked PUK
			// directory with the serialized info as extra data, and that value may be null.
			if (!string.IsNullOrWhiteSpace(userInfos.PukCode))
				token.PukCode = userInfos.PukCode.Trim();
			else
				token.PukCode = this.GetPukCodeForUser(directory, userInfos.PrincipalName, userInfos.Id, CrystalJson.Serialize(userInfos));
			// The directory's PIN mode overrides the per-user value: OFF writes "@", BINARY writes
			// "#", SOFT clears it, and any other mode keeps the user's PIN when one is set.
			switch (directory.PinCodes)
			{
				case PinCodeMode.OFF:
					token.PinCode = "@"; //force-désactive les PINCodes pour les compte qui en avaient un
					break;
				case PinCodeMode.BINARY:
					token.PinCode = "#";
					break;
				case PinCodeMode.SOFT:
					token.PinCode = null;
					break;
				default:
					if (!string.IsNullOrWhiteSpace(userInfos.PinCode))
						token.PinCode = userInfos.PinCode.Trim();
					break;
			}
			// Group display names from Graph become the token's groups, which IsMemberOf checks.
			token.AddGroups(userInfos.Groups);
			if (!string.IsNullOrEmpty(userInfos.Code))
				token.Code = userInfos.Code;
			if (userInfos.IsDisabled) token.AccountDisabled = true;
			if (userInfos.IsExpired) token.AccountExpired = true;

			token.AuthorityId = this.Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;

			// Example: a user logging in by sAMAccountName or by mail gets a token Name equal to
			// the principal name, so the token is flagged as aliased and keeps the typed login in
			// lowercase.
			if (!string.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{ // 'user' is an alias pointing to a different account (Name) in the same domain

				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess)
				Sioux.Audit($"LDAP logon succeeded for {token}");
			return true;
		}

		/// <summary>Check if a user is in a groupS</summary>
		/// <param name="directory"></param>
		/// <param name="token"></param>
		/// <param name="group"></param>
		/// <param name="options"></param>
		/// <returns></returns>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			// Answers only from the groups already stored on the token, with no Graph call. A
			// token from another domain, an empty group name or a token without groups gives
			// false.
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			if (token.Domain != directory.Id && token.AliasedDomain != directory.Id)
				return false;

			if (group.Length == 0)
				return false;

			var groups = token.Groups;
			if (groups == null || groups.Length == 0)
				return false;

			// A name of at least two characters starting with '~' has the rest passed to
			// KTL.LikeAny against the token's groups, with true as the third argument.
			if (group.Length >= 2 && group.StartsWith("~", StringComparison.Ordinal))
				return KTL.LikeAny(groups, group.Substring(1), true);

			//search group by name
			for (int i = 0; i < groups.Length; i++)
			{
				// Otherwise the name must equal one of the stored group display names, compared
				// without regard to case.
				if (string.Equals(group, groups[i], StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			for (int i = 0; i < groups.Length; i++)
			{
				if (string.Equals(group, groups[i], StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Consistent with CanListUsers returning false.
		/// </summary>
		public IList<string> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException("LDAP directories don't support user listing!");
		}

		/// <summary>Liste l'ensemble des groupes (securitygroup) dans annuaire</summary>
		/// <param name="directory"></param>
		/// <param name="filterName"></param>
		/// <param name="start"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public virtual IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			// Returns one page of all Graph groups. A count of 0 means no limit, negative start
			// and count are clamped to 0, and the method returns null when the request fails or
			// the tenant has no groups.
			Contract.NotNull(directory, nameof(directory));

			if (Sioux.IsProfile) Sioux.Profile($"ListGroups({directory.Id},{filterName},{start},{count})");

			if (start < 0) start = 0;
			if (count < 0) count = 0;

			bool cacheEnabled = directory.CacheRequestEnabled;
			// The cached array always holds the full list, so paging is applied to the cached copy
			// and the cache is never narrowed.
			if (cacheEnabled)
			{
				var tmp = this.GetGroupsFromCache(directory, false);
				if (tmp != null)
				{
					directory.ProfilingCache(hit: true);
					// manage start&count
					if (start > 0 || count > 0)
					{
						// Example: 10 cached groups with start 3 and count 5 return groups 3 to 7;
						// with count 0 the result is groups 3 to 9.
						IEnumerable<GroupInfo> page = tmp.Skip(start);
						if (count > 0) page = page.Take(count);
						tmp = page.ToArray();
					}

					return new List<GroupInfo>(tmp);
				}
				directory.ProfilingCache(hit: false);
			}

			var startTicks = directory.Clock.Ticks;

			try
			{
				// A token failure is logged and rethrown here, before any group request is sent.
				this.RenewAccessTokenIfNeeded(directory, CancellationToken.None).GetAwaiter().GetResult();

				if (Sioux.IsDebug && this.IsDebugGroups) Sioux.Debug("LDAPConnect: " + directory.AzureTenantId);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(startTicks, "azure_connect", true, ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while connecting to Azure of " + this.GetServerErrorDescription(directory), e);
				throw;
			}

			try
			{
				if (Sioux.IsDebug && this.IsDebugSearch(directory))
					Sioux.Debug("LDAPSearch: Listing groups for " + directory.Id + " ...");

				// Only the first response from the groups endpoint is read, and no further result
				// pages are requested.
				var listGroupsResult = this.ListGroups(directory, CancellationToken.None).GetAwaiter().GetResult();

				directory.ProfilingUpdate(startTicks, "ldap_search", false, ProfilingCacheability.Cacheable);

				List<GroupInfo> finalResult = null;
				// A failed Graph response returns null instead of throwing, and it is profiled as
				// a search failure.
				if (listGroupsResult.HasFailed())
				{
					directory.ProfilingUpdate(startTicks, "ldap_search", true, ProfilingCacheability.Cacheable);
					if (listGroupsResult.Error.HasValue)
						Sioux.Warning($"Remote error while listing groups for directory '{directory.Id}': [#{listGroupsResult.Error.Value.Code}]:{listGroupsResult.Error.Value.Message}.");
					else
						Sioux.Warning($"Remote error while listing groups for directory '{directory.Id}'. {nameof(ListGroups)} method failed without retuning an error.");
					finalResult = null;
				}
				else
				{
					if (listGroupsResult.Groups.Count == 0)
					{
						if (Sioux.IsDebug && this.IsDebugGroups)
							Sioux.Debug("No LDAP groups found for " + directory.Id);
						finalResult = null;
					}
					else
					{
						// The same paging as the cache path. Example: 4 groups with start 6 give
						// -2, clamped to 0, so an empty array is returned rather than null.
						int resultCount = listGroupsResult.Groups.Count;
						if (start > 0) resultCount -= start;
						if (resultCount < 0) resultCount = 0;
						if (count > 0 && resultCount > count) resultCount = count;

						var array = new GroupInfo[resultCount];
						for (var i = 0; i < resultCount; i++)
						{
							// Because start is at most the group count whenever resultCount is
							// positive, i + start stays within the list.
							var group = listGroupsResult.Groups[i + start];
							array[i] = new GroupInfo(group.Id, group.DisplayName, group.Description);
						}

						if (Sioux.IsDebug && this.IsDebugGroups)
							Sioux.Debug($"Returned {array.Length:N0} out of {listGroupsResult.Groups.Count:N0} group(s) in {directory.Id}");

						if (cacheEnabled)
						{
							// Only an unpaged request (start 0, count 0) stores the array, so the
							// group cache always holds the whole list. GetGroupsCount's count of
							// -1 is clamped to 0 and fills it.
							if (start == 0 && count == 0)
							{ // we got all the groups
								this.AddGroupsToCache(directory, array);
							}
						}


						finalResult = new List<GroupInfo>(array);
					}
				}

				return finalResult;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(startTicks, "ldap_search", true, ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while listing LDAP groups for directory '" + directory.Id + "'", e);
				throw;
			}
		}

		/// <summary>Get the number of users in this directory.</summary>
		/// <param name="directory"></param>
		/// <param name="filterName">Optionnal name of a user group used as a user filter.</param>
		/// <returns>Number of users.</returns>
		public int GetUsersCount(UserDirectory directory, string filterName)
		{
			// -1 tells callers that the user count is not available for this authority.
			return -1;
		}

		/// <summary>Get the number of groups in this directory.</summary>
		/// <param name="directory"></param>
		/// <returns>Number of groups.</returns>
		public int GetGroupsCount(UserDirectory directory)
		{
			// -1 for count is clamped to 0, which means "all groups". A null list, from a failure
			// or an empty tenant, is reported as -1.
			IList<GroupInfo> groupList = this.ListGroups(directory, null, 0, -1);
			if (groupList == null) return -1;
			return groupList.Count;
		}

		/// <summary>Get infos about a user or a group</summary>
		/// <param name="directory"></param>
		/// <param name="name">User or group to get infos about</param>
		/// <param name="options"></param>
		/// <returns></returns>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			// Builds a UserInfo for a name, trying the person object class first and then the
			// group class, and throws ArgumentException when neither resolves or no info can be
			// loaded.
			var userInfos = new UserInfo();

			// Set to true only when the second, group-class lookup is the one that resolved the
			// name.
			bool isGroup = false;
			//Chercher le DN du user en commençant par les personnes.
			var principalName = this.FindPrincipalName(directory, name, this.GetPersonObjectClass(directory), false, options, out var isMasterDb);
			if (principalName == null)
			{
				//si c'est pas une personne, on cherche dans les groupes
				principalName = this.FindPrincipalName(directory, name, this.GetGroupObjectClass(directory), true, options, out isMasterDb);
				isGroup = principalName != null;
			}

			if (principalName == null)
			{
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}

			// GetCachedUserInfoEx writes straight into userInfos.FromCache. It is corrected below
			// against the flag from the name lookup.
			AzureUserInfo userInfosEx = (directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache))
				? this.GetCachedUserInfoEx(directory, principalName, name, options, out userInfos.FromCache)
				: this.GetUserInfoEx(directory, principalName, name, options);

			if (userInfosEx == null || userInfosEx.PrincipalName == null)
			{
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}

			// on ne sait s'il est en cache que maintenant...
			if (userInfos.FromCache && !isMasterDb)
			{ // force a verification even from cache (to check the password)
				// Same rule as in Logon: the result counts as cached only if both the name lookup
				// and the info lookup were served from cache.
				userInfos.FromCache = false;
			}

			userInfos.IsGroup = isGroup;
			userInfos.InternalUserId = userInfosEx.Id;
			userInfos.Domain = directory.Id;
			// The account is always stored as the lowercased principal name, whatever form the
			// caller used.
			userInfos.User = userInfosEx.PrincipalName.ToLowerInvariant();
			userInfos.Account = userInfos.Domain + "\\" + userInfos.User;
			userInfos.FullName = userInfosEx.FullName;
			userInfos.NickName = userInfosEx.NickName;
			userInfos.Email = userInfosEx.EMail;
			userInfos.PukCode = userInfosEx.PukCode;
			userInfos.PinCode = userInfosEx.PinCode;
			userInfos.HomeFolder = userInfosEx.HomeFolder;
			userInfos.DynCode = userInfosEx.Code;
			userInfos.DynGroup = userInfosEx.DynGroup;
			userInfos.IsAdmin = false;
			userInfos.DateCache = userInfosEx.Date;
			userInfos.IsDisabled = userInfosEx.IsDisabled;
			userInfos.IsExpired = userInfosEx.IsExpired;

			return userInfos;
		}

		/// <summary>
		/// Test directory connection.  Will throws an exception on error.
		/// </summary>
		/// <param name="directory"></param>
		/// <exception cref="System.Exception">Whenever an error occurs when testing the connection</exception>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		public void Test(UserDirectory directory)
		{
			// The connection test only obtains an app token. Success is profiled without
			// cacheability and may reopen a failed circuit breaker.
			var start = directory.Clock.Ticks;
			try
			{
				this.RenewAccessTokenIfNeeded(directory, CancellationToken.None).GetAwaiter().GetResult();

				directory.ProfilingUpdate(start, "test", false, ProfilingCacheability.None);
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Debug("Test('" + directory.Id + "')");

				// reactivate if disabled
				if (directory.HasBreaker && directory.Breaker.IsFailed && directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
				{
					// A breaker that an administrator opened is left alone. Only a breaker that
					// failed on its own is reconnected after a successful test.
					directory.Breaker.Reconnect("directory_test");
				}

			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(start, "test", true, ProfilingCacheability.None);
				Sioux.Error("Internal error while connecting to the Microsoft Entra ID of " + this.GetServerErrorDescription(directory), e);
				throw;
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		public void Reset(UserDirectory directory)
		{

			// Reloads the global audit and debug flags first, then clears the directory's entry
			// slot and profiling data under the directory lock.
			this.ResetInternalCache(directory.Manager);

			lock (directory)
			{
				// The slot is cleared before Dispose so no other thread can read a disposed entry
				// from the directory.
				DirectoryEntry ouEntry = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				ouEntry?.Dispose();

				directory.ProfilingReset();
			}
		}

		public void ResetUserCache(UserDirectory directory, string user)
		{
			// Clears the not-found, DN and info entries stored under the key of the given name.
			// Entries stored under other keys, such as the email or id caches or info saved under
			// a different login, are not touched.
			var key = ComputeUserCacheKey(user);
			this.AddToNotFoundCache(directory, key, null);
			this.AddToDnCache(directory, key, null);
			this.AddToInfoCache(directory, key, null);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{

			// Same slot cleanup as Reset, done on every breaker change whether it failed or
			// recovered.
			lock (directory)
			{
				DirectoryEntry ouEntry = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				if (ouEntry == null) return;
				ouEntry.Dispose();
			}

		}

		#endregion

		#region IPukSearchableAuthority Members

		public static bool GetUserHasPukCode(UserDirectory directory)
		{
			return true; //Are PukCode supported
		}

		public string SearchByPukCode(UserDirectory directory, string pukCode, out string userDir, out bool fromCache)
		{
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(pukCode, nameof(pukCode));
			if (!GetUserHasPukCode(directory))
				throw new NotSupportedException("PUK Codes are not enabled on User Directory '" + directory.Id + "'");
			string principalname;
			try
			{
				// PUK search is delegated to a linked directory whose authority is
				// SqlPukAuthority. With no such link, the result is null with fromCache false.
				UserDirectory linkedDir = GetLinkedPukDirectory(directory);
				if (linkedDir != null && linkedDir.Authority is SqlPukAuthority)
				{
					principalname = ((SqlPukAuthority)linkedDir.Authority).SearchByPukCode(linkedDir, pukCode, out userDir, out fromCache);
				}
				else
				{
					principalname = null;
					userDir = null;
					fromCache = false;
				}
			}
			catch (Exception ex)
			{
				// Any error is logged and turned into a null result, so a failing PUK store reads
				// as "no such PUK" to the caller.
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while trying to retrieve the user for a PUK code in the directory: '" + directory.Id + "'. Error is:", ex);
				}
				principalname = null;
				userDir = null;
			}

			return principalname;
		}

		#endregion

		#region IPinCodeAuthority Members

		public static bool GetUserHasPinCode(UserDirectory directory)
		{
			// Off by default. When disabled, GetUserPinCode and CheckPinCode throw
			// NotSupportedException.
			return directory.GetBoolean("ldap/ldap-has-pincode", false);
		}

		public static string GetUserPinCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-pincode-attribute", "AUTO");
		}

		public static long GetUserPinCodeDomainSeed(UserDirectory directory)
		{
			// The seed changes the generated PIN per period, so one seed value means one valid
			// code per user. Any unknown or missing mode gives 0, which makes the PIN static.
			var mode = directory.GetString("ldap/ldap-pincode-seed", null);
			switch (mode)
			{
				case "DAY":
					{ //code valide pour une journée
						// DAY: whole days since the 2000 reference, so the value grows by one at
						// each date change. Example: a date 10 days after the reference gives 10.
						var tmp = directory.Clock.Now.Date;
						return (int)tmp.Subtract(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays;
					}
				case "WEEK":
					{ //code valide pour une semaine
						var tmp = directory.Clock.Now.Date;
						// Because DayOfWeek + 6 is one less than DayOfWeek modulo 7, subtracting
						// it always lands on a Monday, 6 days back from a Sunday and 7 to 12 days
						// back from Monday to Saturday.
						int sundayDyff = (int)tmp.DayOfWeek + 6;
						var monday = tmp.AddDays(-sundayDyff);
						// WEEK: example, a Monday with DayOfYear 15 and Year - 2000 equal to 3
						// gives 15 / 7 = 2 plus 3 * 54 = 162, so the seed is 164. The factor 54
						// keeps the years from overlapping, since DayOfYear / 7 is at most 52.
						return (monday.DayOfYear / 7) + ((monday.Year - 2000) * 54);
					}
				case "MONTH":
					{ //code valide pour un mois
						var tmp = directory.Clock.Now.Date;
						// MONTH: Year * 12 + Month grows by one each month, including from month
						// 12 to month 1 of the next year, since (Y + 1) * 12 + 1 is one more than
						// Y * 12 + 12.
						return tmp.Year * 12 + tmp.Month;
					}
				default:
					// by default: static PIN code => seed is 0
					return 0;
			}
		}

		public static IPinCodeAlgorithm GetUserPinCodeAlgorithm(UserDirectory directory)
		{
			// The algorithm name is matched in upper case, so "minipin" also works. An empty
			// configured name is replaced with "WEAK", which falls to the default branch and
			// throws.
			string algo = directory.GetString("ldap/ldap-pincode-algo", "MINIPIN");
			if (string.IsNullOrEmpty(algo)) algo = "WEAK"; //compat.

			string secret = directory.GetString("ldap/ldap-pincode-secret", null);
			// A blank secret is replaced by a fixed built-in string, and a blank domain by the
			// directory id. Both are given to the generator.
			if (string.IsNullOrWhiteSpace(secret)) secret = "<pincode-default-secret>";

			string domain = directory.GetString("ldap/ldap-pincode-domain", null);
			if (string.IsNullOrWhiteSpace(domain)) domain = directory.Id;

			string fixed_algo = algo.ToUpperInvariant();
			switch (fixed_algo)
			{
				case "MINIPIN":
					{
						int size = (int)directory.GetLong("ldap/ldap-pincode-size", 4);
						// The size comes from the same setting as PinCodeSize, with the same
						// default of 4.
						return new MiniPinCodeAlgorithm(size, domain, secret, true);
					}
				default:
					throw Fail_InvalidPinCodeAlgorithm(algo);
			}
		}

		/// <summary>
		/// Keeps the construction of the exception out of the calling method's body.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static Exception Fail_InvalidPinCodeAlgorithm(string id)
		{
			return new InvalidOperationException($"Invalid PIN Code algorithm '{id}'");
		}

		public string GetUserPinCode(UserDirectory directory, string user, out bool fromCache)
		{
			// Computes the PIN from the resolved principal name and the period seed. It returns
			// null when the user cannot be resolved or has no info, and throws when PIN codes are
			// disabled.
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));
			if (GetUserHasPinCode(directory) == false)
				throw new NotSupportedException("PIN Codes are not enabled on User Directory '" + directory.Id + "'");

			bool bypassCache = false;
			// The variable named bypassCache actually receives whether the principal name came
			// from cache; it is then overwritten by the info lookup's flag.
			var principalName = this.FindPrincipalName(directory, user, this.GetPersonObjectClass(directory), false, LoginOptions.Default, out bypassCache);
			fromCache = bypassCache;

			if (principalName == null)
			{
				return null;
			}

			// Unlike Logon, this uses the info cache whenever caching is enabled and passes
			// LoginOptions.Default.
			AzureUserInfo userInfos = (directory.CacheRequestEnabled)
				? this.GetCachedUserInfoEx(directory, principalName, user, LoginOptions.Default, out bypassCache)
				: this.GetUserInfoEx(directory, principalName, user, LoginOptions.Default);
			fromCache = bypassCache;

			if (userInfos == null || userInfos.PrincipalName == null)
			{
				return null;
			}

			var algo = GetUserPinCodeAlgorithm(directory);
			long seed = GetUserPinCodeDomainSeed(directory); //this avoid to regenerate each time but also force new codes each day/week/month
			long attributePart = 0;

			// Only the principal name and the seed vary per call; attributePart is always 0 here,
			// so two users differ only by their principal name.
			return algo.GenerateCode(seed, userInfos.PrincipalName, attributePart);
		}

		public bool CheckPinCode(UserDirectory directory, string user, string pinCode)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));
			Contract.NotNullOrEmpty(pinCode, nameof(pinCode));

			//récuperer les infos user + gérer la distinction user existe mais n'as pas ses pinCodes
			var pinCodeSearch = this.GetUserPinCode(directory, user, out bool _);

			// An unknown user produces a null code, which is a plain false and is not logged as a
			// mismatch.
			if (pinCodeSearch == null)
			{
				return false;
			}

			//compare ignoring case!
			if (!String.Equals(pinCodeSearch, pinCode, StringComparison.OrdinalIgnoreCase))
			{ //pincode which does not match!
				// A mismatch on an existing account is logged as a warning. Codes are compared
				// without regard to case.
				Sioux.Warning("Found a matching account '" + directory.Id + "\\" + user + "' but the specified PIN value does not match the expected value! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
				return false;
			}
			return true;
		}

		#endregion

		#region Private Methods...

		/// <summary>
		/// Example: "JDoe@Tenant" gives "User:jdoe@tenant", so lookups that differ only in letter
		/// case share one entry.
		/// </summary>
		static string ComputeUserCacheKey(string user)
		{
			return "User:" + user.ToLowerInvariant();
		}

		protected AzureUserInfo GetCachedUserInfoEx(UserDirectory directory, string dn, string user, LoginOptions options, out bool cached)
		{
			// Info entries are keyed by the principal name, not by the login the user typed.
			string key = ComputeUserCacheKey(dn);

			// check cache
			AzureUserInfo infos = this.GetInfoFromCache(directory, key, forceCache: false);
			if (infos != null)
			{
				directory.ProfilingCache(hit: true);
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Debug("LDAPUserInfo: cache hit for " + dn);
				cached = true;
				return infos;
			}
			directory.ProfilingCache(hit: false);

			// lookup LDAP
			infos = this.GetUserInfoEx(directory, dn, user, options);
			// GetUserInfoEx returns an empty AzureUserInfo, with a null PrincipalName, when Graph
			// reports failure, and that case lands here.
			if (infos?.PrincipalName == null)
			{ // missing user
				if (Sioux.IsProfile && this.IsDebugUsers)
					Sioux.Profile("LDAPUserInfo: removing missing " + key + " from cache!");
				// The DN entry under this key is dropped so the stale principal name stops
				// resolving from cache.
				this.AddToDnCache(directory, key, null); // remove in case it is still in the dn cache

				// try to search for the user which is maybe spelled differently ...
				var betterDn = this.FindPrincipalName(directory, user, this.GetPersonObjectClass(directory), false, LoginOptions.Default, out var _/*masterDb*/);
				// The typed login is resolved again. When it yields nothing, or the same principal
				// name ignoring case, the user is treated as missing.
				if (string.IsNullOrEmpty(betterDn) || string.Equals(betterDn, dn, StringComparison.OrdinalIgnoreCase))
				{
					cached = false;
					return null;
				}

				// A different principal name is retried through this same method, so its info gets
				// cached under the new key.
				return this.GetCachedUserInfoEx(directory, betterDn, user, options, out cached);
			}
			//not in cache
			else
			{
				if (Sioux.IsProfile && this.IsDebugUsers)
					Sioux.Profile("LDAPUserInfo: adding " + key + " to cache!");
				// Fresh data is cached under the principal-name key, and cached is false because
				// it came from Graph.
				this.AddToInfoCache(directory, key, infos);
			}

			cached = false;
			return infos;
		}

		protected virtual AzureUserInfo GetUserInfoEx(UserDirectory directory, string principalName, string user, LoginOptions options)
		{
			// No cancellation is available in this synchronous path, so every Graph call waits
			// until it completes.
			var ct = CancellationToken.None;

			// Loads a user's profile and group names directly from Graph. A failed Graph answer
			// returns an empty AzureUserInfo instead of throwing, and network errors rethrow after
			// marking hard failures on the request.
			using (var cbRequest = directory.CreateNewRequest(true, "get_user_infos"))
			{

				var start = directory.Clock.Ticks;

				try
				{

					// Token errors are profiled as "azure_connect", apart from lookup errors,
					// which are profiled as "ldap_search".
					this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();

					if (Sioux.IsDebug && this.IsDebugGroups) Sioux.Debug("LDAPConnect: " + directory.AzureTenantId);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_connect", true, ProfilingCacheability.Cacheable);

					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down

					Sioux.Error("Internal error while connecting to Azure of " + this.GetServerErrorDescription(directory), e);
					throw;
				}

				try
				{
					// Errors from SearchUserByPrincipalName, including those of the Graph request
					// and of token renewal, propagate to the catch below.
					var result = SearchUserByPrincipalName(directory, principalName, ct).GetAwaiter().GetResult();
					// The caller recognises this empty object by its null PrincipalName.
					if (result.HasFailed())
					{
						if (result.Error.HasValue)
						{
							if(Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchUserByPrincipalName)} method for '{principalName}' failed with error: [#{result.Error.Value.Code}]:{result.Error.Value.Message}.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchUserByPrincipalName)} method for '{principalName}' failed without retuning an error.");
						}

						return new AzureUserInfo();
					}

					// The principal name is used as the id in the memberOf path, and only group
					// display names are kept.
					var groupsResult = this.ListUserGroups(directory, principalName, ct).GetAwaiter().GetResult();
					var userGroups = new List<string>();
					if (groupsResult.Groups.Count > 0)
					{
						foreach (var group in groupsResult.Groups)
						{
							userGroups.Add(group.DisplayName);
						}
					}

					var mainEmail = result.Mail;

					// When otherMails is present and non-empty, its first entry wins over mail,
					// the same rule FindPrincipalName applies.
					if (result.OtherMails != null && result.OtherMails.Length > 0)
						mainEmail = result.OtherMails[0];

					// Code, PinCode, HomeFolder and DynGroup are not filled from Graph, so they
					// stay null for this authority.
					var info = new AzureUserInfo
					{
						FullName = result.DisplayName,
						Date = DateTime.Now,
						NickName = result.GivenName,
						PrincipalName = result.UserPrincipalName,
						EMail = mainEmail,
						Id = result.Id,
						PukCode = this.GetPukCodeForUser(directory, result.UserPrincipalName, result.Id, (result.ToJson()).ToString()),
						Groups = userGroups.ToArray(),
						Domain = directory.Id,
					};


					// The request is marked successful only after both the user and the group
					// lookups have returned.
					cbRequest.Success();

					directory.ProfilingUpdate(start, "ldap_search", false, ProfilingCacheability.Cacheable);

					if (Sioux.IsDebug && this.IsDebugUsers)
						Sioux.Debug("Refreshed LDAP infos for " + info.PrincipalName + ": FullName=" + info.FullName + ", EMail=" + info.EMail + ", Code=" + info.Code + ", PUK=" + (string.IsNullOrEmpty(info.PukCode) ? "" : "***") + ", HomeFolder=" + info.HomeFolder);

					return info;
				}
				catch (Exception e)
				{
					// Unlike the connection catch above, this one also catches fatal errors, and
					// it rethrows them all.
					directory.ProfilingUpdate(start, "ldap_search", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					throw;
				}
			}
		}

		/// <summary>
		/// Looks up a login in another directory named as "§Name" and returns either the account
		/// the alias resolves to or one chosen attribute of that user, with null when nothing
		/// applies.
		/// </summary>
		protected virtual string GetAliasedAttribute(UserDirectory directory, string targetDir, string login, LoginOptions options, string attribute = null)
		{
			// note: targetDir should be of the form "§Name" where "Name" is the name of the target directory to search in
			string realName = targetDir.Substring(/*skip §*/1);
			// The first character is skipped as the '§' marker, and an unknown directory name
			// throws ArgumentException.
			var targetDirectory = directory.Manager.GetDirectory(realName, false);
			if (targetDirectory == null)
				throw new ArgumentException("Directory " + targetDir + "' not found", nameof(targetDir));
			// Pointing at this same directory returns null, which avoids resolving the alias
			// against itself.
			if (targetDirectory == directory)
				return null;
			else
			{
				if (targetDirectory.Authority is IAliasAuthority)
				{
					try
					{
						// For alias authorities, a resolution back to the same directory and the
						// same login counts as "no alias" and returns null. Errors from the alias
						// lookup are ignored.
						if (targetDirectory.IsUserAlias(login, null, options, out var finalDir, out var finalUser, out var resultAttribute))
						{
							if (finalDir == directory && string.Equals(finalUser, login, StringComparison.OrdinalIgnoreCase))
								return null;
							else
								return !string.IsNullOrEmpty(finalUser) ? finalUser : null;
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						//note: ignore alias errors!
					}
				}
				else
				{
					try
					{
						// For other authorities, the user info is loaded and one field is picked
						// by the lowercase attribute name. Unknown names and lookup errors are
						// logged and give null.
						var infos = targetDirectory.GetUserInfo(login, LoginOptions.Default);

						switch (attribute)
						{
							case "email":
								return infos.Email;
							case "dyncode":
								return infos.DynCode;
							case "dyngroup":
								return infos.DynGroup;
							case "homefolder":
								return infos.HomeFolder;
							case "pincode":
								return infos.PinCode;
							case "pukcode":
								return infos.PukCode;
							default:
								if (Sioux.IsWarning)
									Sioux.Warning("Attribute '" + attribute + "' not supported.");
								break;
						}
					}
					catch (Exception)
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Cannot find " + attribute + " information in domain " + realName + " for user " + directory.Id + "\\" + login);
					}
				}
			}
			return null;
		}

		/// <summary>Resets the internal cache after the config is changed</summary>
		private void ResetInternalCache(AuthManager auth)
		{
			// Flags come from the global "ldap-config/..." section. Failures are audited by
			// default and successes are not.
			this.IsAuditLogonFailures = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-failures", true);
			this.IsAuditLogonSuccess = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-success", false);
			this.IsDebugGroups = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-groups", false);
			this.IsDebugUsers = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-users", false);
			m_isDebugSearch = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-search", false);
		}

		/// <summary>Verifie le mot de passe de la personne</summary>
		/// <remarks>Doit être la derniere étape du processus d'authentification pour que le setLastError_(...) ne soit pas écrasé...</remarks>
		private bool CheckUserPassword(UserDirectory directory, string dn, string password)
		{
			// An empty password is refused before any network call, so it can never reach the
			// password grant.
			if (string.IsNullOrEmpty(password))
			{
				if (Sioux.IsAudit && this.IsAuditLogonFailures)
					Sioux.Audit($"Empty password rejected for " + dn, true);
				return false;
			}

			// Verifies the password by requesting a user token with the password grant. Only a
			// response containing an access token counts as valid.
			using (var cbRequest = directory.CreateNewRequest(true, "check_user_password"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					// The principal name is sent as the username. Any error JSON returned by the
					// token endpoint has no access_token, so it reads as a wrong password.
					var b2CUserResult = this.LoginUser(directory, dn, password, CancellationToken.None).GetAwaiter().GetResult();
					if (b2CUserResult == null || string.IsNullOrEmpty(b2CUserResult.AccessToken))
					{
						return false;
					}

					directory.ProfilingUpdate(start, "azure_check_password", false, ProfilingCacheability.None);
					cbRequest.Success();
				}
				catch (Exception e) when (!e.IsFatalError())
				{ // on suppose que c'est un bad password si le server ne repond pas ?!?
					// Non-fatal exceptions, including unreachable servers, count as a wrong
					// password, and only DNS failures and timeouts trip the request's failure
					// state.
					directory.ProfilingUpdate(start, "azure_check_password", true, ProfilingCacheability.None);
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("LDAP password check failed for " + dn, true);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					return false;
				}
				// The success audit is written only after the request has been marked successful.
				if (Sioux.IsAudit && IsAuditLogonSuccess)
					Sioux.Audit("LDAP password check succeeded for '" + dn + "'", false);
				return true;
			}
		}

		#region Cache...

		/// <summary>
		/// Each cache pair follows one rule: the getter maps a miss to null (false for the
		/// not-found cache), and forceCache true accepts entries past their timeout for the
		/// cold-cache fallbacks.
		/// </summary>
		protected string GetDnFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache<string>(DN_CACHE, key, forceCache, out var result))
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Storing null removes the entry instead of caching a null value.
		/// </summary>
		protected void AddToDnCache(UserDirectory directory, string key, string path)
		{
			if (path == null)
			{
				directory.RemoveFromCache(DN_CACHE, key);
				return;
			}
			directory.AddToCache(DN_CACHE, key, path, false);
		}

		protected AzureUserInfo GetInfoFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache<AzureUserInfo>(INFO_CACHE, key, forceCache, out var result))
			{
				return null;
			}
			return result;
		}

		protected void AddToInfoCache(UserDirectory directory, string key, AzureUserInfo info)
		{
			if (info == null)
			{
				directory.RemoveFromCache(INFO_CACHE, key);
				return;
			}
			directory.AddToCache(INFO_CACHE, key, info, false);
		}

		protected string GetPukCodeFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache<string>(PUKCODE_CACHE, key, forceCache, out var result))
			{
				return null;
			}
			return result;
		}

		protected void AddToPukCodeCache(UserDirectory directory, string key, string path)
		{
			if (path == null)
			{
				directory.RemoveFromCache(PUKCODE_CACHE, key);
				return;
			}
			directory.AddToCache(PUKCODE_CACHE, key, path, false);
		}

		protected bool GetNotFoundFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache<bool>(NOTFOUND_CACHE, key, forceCache, out var result) ? result : false;
		}

		/// <summary>
		/// A null value removes the entry. false is stored as a real entry, which overrides an
		/// earlier true under the same key.
		/// </summary>
		protected void AddToNotFoundCache(UserDirectory directory, string key, bool? value)
		{
			if (value.HasValue)
			{
				directory.AddToCache(NOTFOUND_CACHE, key, value.Value, false);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, key);
			}
		}

		/// <summary>
		/// The whole group list lives under the single key GROUPS_KEY.
		/// </summary>
		protected GroupInfo[] GetGroupsFromCache(UserDirectory directory, bool forceCache)
		{
			if (!directory.TryGetFromCache<GroupInfo[]>(GROUP_CACHE, GROUPS_KEY, forceCache, out var groups))
			{
				return null;
			}
			return groups;
		}

		protected void AddGroupsToCache(UserDirectory directory, GroupInfo[] value)
		{
			directory.AddToCache(GROUP_CACHE, GROUPS_KEY, value, false);
		}

		/// <summary>
		/// Keys here are the raw search strings, without the lowercasing of ComputeUserCacheKey, so
		/// different letter cases of the same value are separate entries.
		/// </summary>
		protected string GetUserFromEmailCache(UserDirectory directory, string email, bool forceCache)
		{
			if (!directory.TryGetFromCache<string>(EMAIL_CACHE, email, forceCache, out var value))
			{
				return null;
			}
			return value;
		}

		protected void AddUserToEmailCache(UserDirectory directory, string email, string user)
		{
			if (user == null)
			{
				directory.RemoveFromCache(EMAIL_CACHE, email);
				return;
			}
			directory.AddToCache(EMAIL_CACHE, email, user, false);
		}

		protected string GetUserFromSamAccountNameCache(UserDirectory directory, string samAccountName, bool forceCache)
		{
			if (!directory.TryGetFromCache<string>(SAM_ACCOUNT_NAME_CACHE, samAccountName, forceCache, out var value))
			{
				return null;
			}
			return value;
		}

		protected void AddUserToSamAccountNameCache(UserDirectory directory, string samAccountName, string user)
		{
			if (user == null)
			{
				directory.RemoveFromCache(SAM_ACCOUNT_NAME_CACHE, samAccountName);
				return;
			}
			directory.AddToCache(SAM_ACCOUNT_NAME_CACHE, samAccountName, user, false);
		}

		protected string GetUserFromUserIdCache(UserDirectory directory, string userId, bool forceCache)
		{
			if (!directory.TryGetFromCache<string>(USER_ID_CACHE, userId, forceCache, out var value))
			{
				return null;
			}
			return value;
		}

		protected void AddUserToUserIdCache(UserDirectory directory, string userId, string user)
		{
			if (user == null)
			{
				directory.RemoveFromCache(USER_ID_CACHE, userId);
				return;
			}
			directory.AddToCache(USER_ID_CACHE, userId, user, false);
		}
		#endregion

		public string SearchByUserPrincipalName(UserDirectory directory, string userPrincipalName, out bool fromCache)
		{
			// Resolves a principal name through Graph, with surrounding whitespace trimmed. It
			// returns null when the name is empty, rejected or unknown, and throws on hard errors
			// unless the cold cache has an entry.
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(userPrincipalName, nameof(userPrincipalName));
			userPrincipalName = userPrincipalName.Trim();
			if (userPrincipalName.Length == 0)
				return null;

			// A leading '*' or ')' is refused, the same rule FindPrincipalName applies.
			if (userPrincipalName[0] == '*' || userPrincipalName[0] == ')')
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning($"{nameof(SearchByUserPrincipalName)}: account name '{userPrincipalName}' is not valid and could be malicious!");
				return null;
			}

			string key = null;
			// BypassCache is not available on this path; only the directory-wide caching switch is
			// checked.
			bool cacheEnabled = directory.CacheRequestEnabled;
			if (cacheEnabled)
			{ //user principal name
				key = ComputeUserCacheKey(userPrincipalName);
				string dn = this.GetDnFromCache(directory, key, false);
				if (dn != null)
				{
					directory.ProfilingCache(hit: true);
					fromCache = true;
					return dn;
				}

				// check not found cache
				if (this.GetNotFoundFromCache(directory, key, false))
				{
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && this.IsDebugUsers)
						Sioux.Debug("AzureAdSearch: NOT_FOUND cache hit for " + key);
					fromCache = true;
					return null;
				}

				directory.ProfilingCache(hit: false);
				if (Sioux.IsProfile && this.IsDebugUsers)
					Sioux.Profile("AzureAdSearch: not in cache " + key);
			}

			// The request is marked successful as soon as Graph answers, even when that answer is
			// a not-found error.
			using (var cbRequest = directory.CreateNewRequest(false, "find_user_principal_name"))
			{
				var start = directory.Clock.Ticks;

				try
				{

					var result = this.SearchUserByPrincipalName(directory, userPrincipalName, CancellationToken.None).GetAwaiter().GetResult();

					directory.ProfilingUpdate(start, "azure_user_by_id", false, ProfilingCacheability.Cacheable);
					cbRequest.Success();

					// Only the Graph error code "Request_ResourceNotFound" is cached as not-found.
					// Other failures return null without touching the caches.
					if (result.HasFailed())
					{
						if (result.Error.HasValue)
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByUserPrincipalName)} method for '{userPrincipalName}' failed with error: [#{result.Error.Value.Code}]:{result.Error.Value.Message}.");
							if (!string.IsNullOrEmpty(result.Error.Value.Code))
							{
								if (result.Error.Value.Code == $"Request_ResourceNotFound")
								{
									if (Sioux.IsDebug && this.IsDebugUsers)
										Sioux.Debug("No results for " + userPrincipalName);
									if (cacheEnabled && directory.CacheNotFoundEnabled)
									{
										if (Sioux.IsProfile && this.IsDebugUsers)
											Sioux.Profile("AzureAdSearch: adding " + key + " to failure cache!");
										this.AddToNotFoundCache(directory, key, true);
										this.AddToDnCache(directory, key, null); //on retire les entrées du cache DN au cas où la requête ne soit pas identique/ait le casse différent.
									}
								}
							}
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByUserPrincipalName)} method for '{userPrincipalName}' failed without retuning an error.");
						}

						return null;
					}

					var userPrincipalNameResult = result.UserPrincipalName;

					if (!string.IsNullOrEmpty(userPrincipalNameResult))
					{
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug("Upn '" + userPrincipalName + "' belongs to " + directory.Id + "\\" + userPrincipalNameResult);

						if (cacheEnabled)
						{
							if (Sioux.IsProfile && this.IsDebugUsers)
								Sioux.Profile("AzureAdSearch: adding '" + key + "' to cache!");

							// The entries are stored under the key of the principal name Graph
							// returned, which can differ from the input in letter case or in form.
							key = ComputeUserCacheKey(userPrincipalNameResult);
							this.AddToDnCache(directory, key, userPrincipalNameResult);
							// A false entry overwrites any previous not-found marker under that
							// key.
							this.AddToNotFoundCache(directory, key, false);
						}

						return userPrincipalNameResult;
					}

					// An empty principal name from Graph is returned without being cached.
					return userPrincipalNameResult;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_user_by_principal_name", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // ont demande a se servir du cache en cas d'erreur reseau ou down du server
						// The cold lookup uses the key of the input name, and forceCache accepts
						// an expired entry.
						var dn = this.GetDnFromCache(directory, ComputeUserCacheKey(userPrincipalName), true);
						if (dn != null)
						{
							fromCache = true;
							return dn;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByUserPrincipalName(" + directory.Id + "','" + userPrincipalName + ") error", e);
					}
					else
					{
						Sioux.Error("SearchByUserPrincipalName(" + directory.Id + "','" + userPrincipalName + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		public string SearchByUserId(UserDirectory directory, string userId, out bool fromCache)
		{
			// Resolves an object id to a principal name, with a positive cache in the user id
			// cache only. Failed lookups are not cached, so unknown ids reach Graph every time.
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(userId, nameof(userId));
			if (userId.Length == 0)
				return null;

			if (userId[0] == '*' || userId[0] == ')')
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning($"{nameof(SearchByUserId)}: account name '{userId}' is not valid and could be malicious!");
				return null;
			}

			// The id is used as the cache key exactly as given, so differently cased GUID strings
			// are cached separately.
			bool cacheEnabled = directory.CacheRequestEnabled;
			//check cache
			if (cacheEnabled)
			{
				var upn = this.GetUserFromUserIdCache(directory, userId, false);

				if (upn != null)
				{
					directory.ProfilingCache(hit: true);
					fromCache = true;
					return upn;
				}

				directory.ProfilingCache(hit: false);
			}
			using (var cbRequest = directory.CreateNewRequest(false, "find_user_id"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					// SearchUserById returns a Graph failure as HasFailed, which gives null here,
					// while transport errors reach the catch below.
					var result = this.SearchUserById(directory, userId, CancellationToken.None).GetAwaiter().GetResult();

					directory.ProfilingUpdate(start, "azure_user_by_id", false, ProfilingCacheability.Cacheable);
					cbRequest.Success();

					if (result.HasFailed())
					{
						if (result.Error.HasValue)
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByUserId)} method for '{userId}' failed with error: [#{result.Error.Value.Code}]:{result.Error.Value.Message}.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByUserId)} method for '{userId}' failed without retuning an error.");
						}

						return null;
					}

					var userPrincipalName = result.UserPrincipalName;

					if (Sioux.IsDebug && IsDebugUsers)
						Sioux.Debug("UserId '" + userId + "' belongs to " + directory.Id + "\\" + userPrincipalName);

					// Only successful resolutions are cached.
					if (cacheEnabled)
					{
						this.AddUserToUserIdCache(directory, userId, userPrincipalName);
					}

					return userPrincipalName;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_user_by_id", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					// The cold fallback accepts expired entries, but only when the directory
					// allows cold-cache use.
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // ont demande a se servir du cache en cas d'erreur reseau ou down du server
						var upn = this.GetUserFromUserIdCache(directory, userId, true);
						if (upn != null)
						{
							fromCache = true;
							return upn;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByUserId(" + directory.Id + "','" + userId + ") error", e);
					}
					else
					{
						Sioux.Error("SearchByUserId(" + directory.Id + "','" + userId + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		public string SearchBySamAccountName(UserDirectory directory, string samAccountName, out bool fromCache)
		{
			// Resolves an on-premises sAMAccountName to a principal name. Exactly one match is
			// required; zero or several give null, and only single matches are cached.
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(samAccountName, nameof(samAccountName));
			if (samAccountName.Length == 0)
				return null;

			if (samAccountName[0] == '*' || samAccountName[0] == ')')
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning($"{nameof(SearchBySamAccountName)}: account name '{samAccountName}' is not valid and could be malicious!");
				return null;
			}
			// The cache is keyed by the sAMAccountName as given.
			bool cacheEnabled = directory.CacheRequestEnabled;
			//check cache
			if (cacheEnabled)
			{
				var upn = this.GetUserFromSamAccountNameCache(directory, samAccountName, false);

				if (upn != null)
				{
					directory.ProfilingCache(hit: true);
					fromCache = true;
					return upn;
				}

				directory.ProfilingCache(hit: false);
			}
			using (var cbRequest = directory.CreateNewRequest(false, "find_sam_account_name"))
			{
				var start = directory.Clock.Ticks;
				try
				{
					var result = this.SearchUserBySamAccountName(directory, samAccountName, CancellationToken.None).GetAwaiter().GetResult();

					directory.ProfilingUpdate(start, "azure_sam_account_name", false, ProfilingCacheability.Cacheable);
					cbRequest.Success();

					if (result.HasFailed())
					{
						if (result.Error.HasValue)
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchBySamAccountName)} method for '{samAccountName}' failed with error: [#{result.Error.Value.Code}]:{result.Error.Value.Message}.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchBySamAccountName)} method for '{samAccountName}' failed without retuning an error.");
						}
						return null;
					}

					var users = result.Users;

					if (users.Count == 0)
					{
						if (Sioux.IsDebug && this.IsDebugUsers)
							Sioux.Debug("No results for " + samAccountName);
						return null;
					}

					// Example: two synced accounts with the same sAMAccountName give null, so
					// neither of them can log in by that name.
					if (users.Count == 1)
					{
						var user = users[0];
						var userPrincipalName = user.UserPrincipalName;
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug("SamAccountName '" + samAccountName + "' belongs to " + directory.Id + "\\" + userPrincipalName);

						if (cacheEnabled)
						{
							this.AddUserToSamAccountNameCache(directory, samAccountName, userPrincipalName);
						}

						return userPrincipalName;
					}

					if (users.Count > 1)
					{
						if (Sioux.IsError && IsDebugUsers) Sioux.Error($"Multiple ({users.Count}) results for {samAccountName}");
						return null;
					}

					return null;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_sam_account_name", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // ont demande a se servir du cache en cas d'erreur reseau ou down du server
						var upn = this.GetUserFromSamAccountNameCache(directory, samAccountName, true);
						if (upn != null)
						{
							fromCache = true;
							return upn;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchBySamAccountName(" + directory.Id + "','" + samAccountName + ") error", e);
					}
					else
					{
						Sioux.Error("SearchBySamAccountName(" + directory.Id + "','" + samAccountName + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		public string SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			// Same pattern as the sAMAccountName search, but it matches the mail property exactly
			// and uses the email cache.
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(email, nameof(email));
			if (email.Length == 0)
				return null;
			if (email[0] == '*' || email[0] == ')')
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning($"{nameof(SearchByEmail)}: account name '{email}' is not valid and could be malicious!");
				return null;
			}
			//check cache
			bool cacheEnabled = directory.CacheRequestEnabled;
			// The raw email string is the cache key, so letter case matters for cache hits.
			if (cacheEnabled)
			{
				var upn = this.GetUserFromEmailCache(directory, email, false);

				if (upn != null)
				{
					directory.ProfilingCache(hit: true);
					fromCache = true;
					return upn;
				}

				directory.ProfilingCache(hit: false);
			}

			using (var cbRequest = directory.CreateNewRequest(false, "find_email"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					var result = this.SearchUserByMail(directory, email, CancellationToken.None).GetAwaiter().GetResult();

					directory.ProfilingUpdate(start, "azure_email", false, ProfilingCacheability.Cacheable);
					cbRequest.Success();

					if (result.HasFailed())
					{
						if (result.Error.HasValue)
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByEmail)} method for '{email}' failed with error: [#{result.Error.Value.Code}]:{result.Error.Value.Message}.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchByEmail)} method for '{email}' failed without retuning an error.");
						}
						return null;
					}

					var users = result.Users;

					if (users.Count == 0)
					{
						if (Sioux.IsDebug && this.IsDebugUsers)
							Sioux.Debug("No results for " + email);
						return null;
					}

					// Only a single match is returned and cached, so an email shared by several
					// users resolves to nothing.
					if (users.Count == 1)
					{
						var user = users[0];
						var userPrincipalName = user.UserPrincipalName;
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug("Email '" + email + "' belongs to " + directory.Id + "\\" + userPrincipalName);

						if (cacheEnabled)
						{
							this.AddUserToEmailCache(directory, email, userPrincipalName);
						}

						return userPrincipalName;
					}

					if (users.Count > 1)
					{
						if (Sioux.IsError && IsDebugUsers) Sioux.Error($"Multiple ({users.Count}) results for {email}");
						return null;
					}

					return null;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_email", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // ont demande a se servir du cache en cas d'erreur reseau ou down du server
						var upn = this.GetUserFromEmailCache(directory, email, true);
						if (upn != null)
						{
							fromCache = true;
							return upn;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error", e);
					}
					else
					{
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		public List<UserInfo> SearchUser(UserDirectory directory, string value, SearchAttributes searchAttributes)
		{
			// Prefix search on mail, principal name or display name. It returns a one-element list
			// only when exactly one user matches, and an empty list otherwise. Nothing is cached.
			var result = new List<UserInfo>();

			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(value, nameof(value));
			if (value.Length == 0)
				return new List<UserInfo>();
			if (value[0] == '*' || value[0] == ')')
			{
				if (Sioux.IsDebug && this.IsDebugUsers)
					Sioux.Warning($"{nameof(SearchUser)}: account name '{value}' is not valid and could be malicious!");
				return new List<UserInfo>();
			}

			using (var cbRequest = directory.CreateNewRequest(false, "find_email"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					// The breaker is marked successful as soon as Graph answers, whatever the
					// result.
					var responseResult = this.SearchUserByMultiParam(directory, value, CancellationToken.None).GetAwaiter().GetResult();

					cbRequest.Success();

					if (responseResult.HasFailed())
					{
						if (responseResult.Error.HasValue)
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchUser)} method for '{value}' failed with error: [#{responseResult.Error.Value.Code}]:{responseResult.Error.Value.Message}.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"The {nameof(SearchUser)} method for '{value}' failed without retuning an error.");
						}

						return result;
					}

					var users = responseResult.Users;

					if (users.Count == 0)
					{
						if (Sioux.IsDebug && this.IsDebugUsers)
							Sioux.Debug("No results for " + value);
						return result;
					}

					if (users.Count == 1)
					{
						var user = users[0];

						// Account holds the Graph object id here, not a domain-qualified account,
						// and only the name and mail are filled.
						result.Add(new UserInfo
						{
							Account = user.Id,
							FullName = user.DisplayName,
							Email = user.Mail
						});

						var userPrincipalName = user.UserPrincipalName;
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug("Search '" + value + "' belongs to " + directory.Id + "\\" + userPrincipalName);

						return result;
					}

					// Several matches give an empty list, the same outcome as no match.
					if (users.Count > 1)
					{
						if (Sioux.IsError && IsDebugUsers) Sioux.Error($"Multiple ({users.Count}) results for {value}");
						return new List<UserInfo>();
					}

					return new List<UserInfo>();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(start, "azure_email", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) cbRequest.Failure(); // erreur de DNS, de connectivité avec le server ou de timeout => server down

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + value + ") error", e);
					}
					else
					{
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + value + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		#endregion

		/// <summary>Escapes a value used inside a quoted OData string literal</summary>
		private static string EscapeODataLiteral(string value)
		{
			// Doubling single quotes keeps a value inside an OData string literal. Example:
			// O'Brien becomes O''Brien. null stays null.
			return value?.Replace("'", "''");
		}

		private async Task<UsersRequestResult> SearchUserByMail(UserDirectory directory, string mail, CancellationToken ct)
		{
			// A configured AzureApiUrl replaces the default Graph root for the request URL.
			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			// The token is fetched synchronously inside this async method, so renewal blocks the
			// calling thread.
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// Exact-match filter on mail, sent as the $filter query parameter, which MakeUri adds
			// because the path has no "{$filter}" placeholder.
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/", ("$filter", "mail eq '" + EscapeODataLiteral(mail) + "'"));

			using (var client = this.GetNewDspWebClient(directory, API_URI))
			{
				var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
				var result = await this.HandleResponse(directory, queryResult, ct);
				return new UsersRequestResult(result);
			}
		}

		private async Task<UsersRequestResult> SearchUserByMultiParam(UserDirectory directory, string searchTerm, CancellationToken ct)
		{
			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();

			var escapedTerm = EscapeODataLiteral(searchTerm);
			// Example: the term "ann" matches any user whose mail, principal name or display name
			// starts with "ann".
			var filter = $"startswith(mail,'{escapedTerm}') or startswith(userPrincipalName,'{escapedTerm}') or startswith(displayName,'{escapedTerm}')";
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/", ("$filter", filter));

			using (var client = this.GetNewDspWebClient(directory, API_URI))
			{
				var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
				var result = await this.HandleResponse(directory, queryResult, ct);
				return new UsersRequestResult(result);
			}
		}

		private async Task<UsersRequestResult> SearchUserBySamAccountName(UserDirectory directory, string samAccountName, CancellationToken ct)
		{
			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// Filtering on onPremisesSamAccountName is an advanced Graph query, which needs
			// $count=true here and the ConsistencyLevel header through the true flag below.
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/", ("$filter", "onPremisesSamAccountName eq '" + EscapeODataLiteral(samAccountName) + "'"), ("$count", "true"));

			using (var client = this.GetNewDspWebClient(directory, API_URI))
			{
				var queryResult = await this.GetRequest(client, uri, accessToken, ct, true);
				var result = await this.HandleResponse(directory, queryResult, ct);
				return new UsersRequestResult(result);
			}
		}

		private async Task<AzureResponseModels.UserInfosResult> SearchUserByPrincipalName(UserDirectory directory, string userPrincipalName, CancellationToken ct)
		{
			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// Only these properties are requested, and they include otherMails, which the email
			// selection rule reads.
			var fields = "businessPhones,displayName,givenName,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,id,otherMails";
			// The doubled braces in the interpolated string produce a literal
			// "{userPrincipalName}" placeholder, which MakeUri fills with the path-encoded name.
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/{{userPrincipalName}}", ("userPrincipalName", userPrincipalName), ("$select", fields));

			try
			{
				using (var client = this.GetNewDspWebClient(directory, API_URI))
				{
					var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
					var result = await this.HandleResponse(directory, queryResult, ct);
					return new UserInfosResult(result);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		private async Task<AzureResponseModels.UserInfosResult> SearchUserById(UserDirectory directory, string id, CancellationToken ct)
		{

			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// The GUID goes into the path through the "{id}" placeholder; no $select is sent, so
			// Graph returns its default property set.
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/{{id}}", ("id", id));

			try
			{
				using (var client = this.GetNewDspWebClient(directory, API_URI))
				{
					var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
					var result = await this.HandleResponse(directory, queryResult, ct);
					return new UserInfosResult(result);
				}

			}
			catch (Exception)
			{
				throw;
			}
		}




		/// <summary>
		/// Attempt at login a user with azure ad B2C. Returns the token response of the login request.
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="userPrincipalName"></param>
		/// <param name="password"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<AzureOAuthUserTokenResult> LoginUser(UserDirectory directory, string userPrincipalName, string password, CancellationToken ct)
		{
			// Requests a token for the user with the password grant, using the daemon client's id
			// and secret. The raw JSON response is wrapped without checking it for success.
			var loginUri = string.IsNullOrEmpty(directory.AzureLoginUri) ? MICROSOFT_TOKEN_URL : directory.AzureLoginUri;
			var endPoint = new Uri(UrlUtility.Combine(loginUri, directory.AzureTenantId, "oauth2/v2.0/token"));

			using (var client = this.GetNewDspWebClient(directory, MICROSOFT_TOKEN_URL))
			{
				// GRANT_TYPE_PASSWORD doubles as the name of the password field, since its value
				// is "password". A null or empty password is dropped from the form by PostRequest.
				var queryResult = await this.PostRequest(client, endPoint, null, ct,
					new ValueTuple<string, string>("client_id", directory.AzureDaemonClientId),
					new ValueTuple<string, string>("client_secret", directory.AzureDaemonClientSecret),
					new ValueTuple<string, string>("scope", MICROSOFT_DEFAULT_SCOPE),
					new ValueTuple<string, string>("username", userPrincipalName),
					new ValueTuple<string, string>(GRANT_TYPE_PASSWORD, password),
					new ValueTuple<string, string>("grant_type", GRANT_TYPE_PASSWORD)
				);

				// HandleResponse throws only for a failed non-JSON response. An error JSON body
				// comes back as is and is wrapped with no access token.
				var result = await this.HandleResponse(directory, queryResult, ct);
				return new AzureOAuthUserTokenResult(result);
			}
		}

		private async Task<AzureResponseModels.ListGroupsResult> ListGroups(UserDirectory directory, CancellationToken ct)
		{
			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// Only the first page of the groups endpoint is read.
			var uri = this.MakeUri(apiUrl, $"{API_V10}/groups");

			using (var client = this.GetNewDspWebClient(directory, API_URI))
			{

				var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
				var result = await this.HandleResponse(directory, queryResult, ct);

				return new ListGroupsResult(result);
			}
		}

		private async Task<AzureResponseModels.ListGroupsResult> ListUserGroups(UserDirectory directory, string userPrincipalName, CancellationToken ct)
		{

			var apiUrl = string.IsNullOrEmpty(directory.AzureApiUrl) ? API_URI : directory.AzureApiUrl;
			var accessToken = this.RenewAccessTokenIfNeeded(directory, ct).GetAwaiter().GetResult();
			// Graph accepts a principal name in place of the object id in this path, which is why
			// the principal name fills "{id}".
			var uri = this.MakeUri(apiUrl, $"{API_V10}/users/{{id}}/memberOf", ("id", userPrincipalName));

			using (var client = this.GetNewDspWebClient(directory, API_URI))
			{

				var queryResult = await this.GetRequest(client, uri, accessToken, ct, false);
				var result = await this.HandleResponse(directory, queryResult, ct);

				return new ListGroupsResult(result);
			}
		}

		private async Task<JsonObject> HandleResponse(UserDirectory directory, DspQuery query, CancellationToken ct)
		{
			// A failure with a non-JSON body throws with the reason phrase. A failure with a JSON
			// body continues and is returned as content, so callers see the Graph error object.
			if (!query.Response.IsSuccessStatusCode && !query.Response.IsJsonBody)
			{
				if (Sioux.IsError) Sioux.Error($"{this.Id} : The request failed and the response is not a JSON. Error is: [{query.Response.StatusCode}]{query.Response.ReasonPhrase}");
				throw new InvalidOperationException(query.Response.ReasonPhrase);
			}

			// A 302 is followed by repeating the GET on the Location URL with the original bearer
			// token recovered from the request, recursively until a non-redirect answer.
			if (query.Response.StatusCode == HttpStatusCode.Found)
			{
				var redirectUri = query.Response.Headers.Get("Location");
				if (string.IsNullOrEmpty(redirectUri))
				{
					if (Sioux.IsError) Sioux.Error($"{this.Id} : The request returned a 302 but no location header was found !");
					return null;
				}

				if (Sioux.IsInfo) Sioux.Info($"{this.Id} : The request returned a 302, trying to follow the new Url: {redirectUri}.");

				using (var client = this.GetNewDspWebClient(directory, redirectUri))
				{
					// Removing "Bearer " from the stored Authorization value gives back the raw
					// token, which GetRequest then prefixes again.
					var accessToken = query.Request?.Authorization?.Replace("Bearer ", "");
					var queryResult = await this.GetRequest(client, redirectUri, accessToken, ct, false);
					var result = await this.HandleResponse(directory, queryResult, ct);

					return result;
				}
			}

			// A successful non-JSON response returns null instead of throwing.
			if (!query.Response.IsJsonBody)
			{
				if (Sioux.IsError) Sioux.Error($"{this.Id} : The request was successfull but did not return a JSON");
				return null;
			}

			var content = query.ResultAsJsonObject();

			if (content == null)
			{
				if (Sioux.IsError) Sioux.Error($"{this.Id} : Cannot parse the JSON response.");
				return null;
			}
			return content;

		}

		private static bool IsHardError(Exception e)
		{
			// Only DNS resolution failures, web timeouts and TimeoutException count as the server
			// being down. All other errors leave the circuit breaker alone.
			return e switch
			{
				DspWebException dwe when dwe.Status is WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.Timeout => true,
				TimeoutException _ => true,
				_ => false
			};
		}

		private string GetServerErrorDescription(UserDirectory directory)
		{
			// The text is used in connection-error logs and includes the configured server DN,
			// plus the server name when one is set.
			if (string.IsNullOrEmpty(directory.ServerName))
				return "LDAP server for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
			return "LDAP server at " + directory.ServerName + " for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
		}

		private DspWebClient GetNewDspWebClient(UserDirectory directory, string url)
		{
			// Builds a fresh client for each request, with the TLS protocols taken from the server
			// context and with or without a proxy depending on the directory settings.
			var wdContext = directory.Manager.WatchdocContext;

			if (directory.AzureUseProxy)
			{
				// -> on recupere le proxy systeme ou celui qu'on a configuré (+ gestion des identifiants)

				IWebProxy proxy = null;
				bool isSysProxy = false;
				// The system proxy comes from the OS settings. Otherwise an HTTP proxy is built
				// from the configured host and port.
				if (directory.AzureUseSystemProxy)
				{
					proxy = WebRequest.GetSystemWebProxy();
					isSysProxy = true;
				}
				else
				{
					var proxyUri = new Uri($"http://{directory.AzureProxyHost}:{directory.AzureProxyPort}");
					ICredentials credentials = null;
					// Credentials are attached only when both login and password are set; the
					// domain part may be empty.
					if (!string.IsNullOrEmpty(directory.AzureProxyLogin) && !string.IsNullOrEmpty(directory.AzureProxyPassword))
					{
						credentials = new NetworkCredential(directory.AzureProxyLogin, directory.AzureProxyPassword, directory.AzureProxyDomain);
					}

					// false means the proxy is also used for local addresses.
					proxy = new WebProxy(proxyUri, false, null, credentials);
				}

				// Used only to report which proxy the URL would go through in the debug log lines
				// below.
				var proxyUrl = proxy.GetProxy(new Uri(url));

				if (proxy.Credentials == null)
				{
					// le proxy n'a pas de credentials, on balance l'url "brut"

					if (Sioux.IsDebug)
						Sioux.Debug($"Using {(isSysProxy ? "system " : "")}proxy: {url} -> {proxyUrl} without credentials.");
				}
				else
				{
					// Only the domain and user name are logged; the password is reported only as
					// present or absent.
					var credentials = proxy.Credentials.GetCredential(proxyUrl, "");
					var user = (string.IsNullOrEmpty(credentials.Domain) ? string.Empty : credentials.Domain + "\\") + (string.IsNullOrEmpty(credentials.UserName) ? string.Empty : credentials.UserName);

					if (Sioux.IsDebug)
						Sioux.Debug($"Using {(isSysProxy ? "system " : "")}proxy: {url} via {proxyUrl} with credentials: '{user}' {(string.IsNullOrEmpty(credentials.Password) ? "without password" : "with password")}.");
				}

				return new DspWebClient(url, proxy) { SecureProtocols = wdContext.ServerSslProtocols };
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug($"No proxy configured.");

				//--> pas de proxy au final, on ne "passe" pas par serversetting...
				return new DspWebClient(url, null) { SecureProtocols = wdContext.ServerSslProtocols };
			}

		}

		/// <summary>Generate the pukCode for a user</summary>
		/// <param name="directory"></param>
		/// <param name="userPrincipalName">User's principalName</param>
		/// <param name="userId">User's userId</param>
		/// <param name="userInfos">Optional infos : email, displayNam, id, ...</param>
		/// <returns></returns>
		public string GetPukCodeForUser(UserDirectory directory, string userPrincipalName, string userId, string userInfos = null)
		{
			// Returns the user's PUK from the linked SQL PUK directory, creating it there if
			// needed. It returns null when no user id is given, when the link is missing or of
			// another type, or when an error occurs.
			if (string.IsNullOrEmpty(userId))
			{
				return null;
			}

			try
			{
				UserDirectory linkedDir = GetLinkedPukDirectory(directory);
				if(linkedDir!=null)
				{
					if (linkedDir.Authority is SqlPukAuthority z)
					{
						var watchDocContext = directory.Manager.WatchdocContext;
						// "generate-puk-on-master" is honoured only on a domain-member server that
						// is not the domain master and in a directory whose scope is not local.
						var generatePukOnMaster = directory.GetBoolean("generate-puk-on-master", false);

						// Il n'y a pas d'AD sur le LIVE
						// Il ne doit pas générer de PukCode s'il est esclave.
						if (watchDocContext.Server == null || !watchDocContext.Server.IsMemberOfDomain || directory.ItemScopeIsLocal || watchDocContext.Server.IsDomainMaster)
						{
							generatePukOnMaster = false;
						}

						// The PUK is keyed by the lowercased object id in UTF-8, so the same user
						// gets the same PUK whatever login form was used.
						return z.CreatePukIfNeeded(linkedDir, userPrincipalName, null, Slice.FromStringUtf8(userId.ToLowerInvariant()), userInfos, generatePukOnMaster);
					}
					else
					{
						// A linked directory of another authority type gives no PUK; the debugger
						// break only happens when a debugger is attached.
						if (System.Diagnostics.Debugger.IsAttached)
							System.Diagnostics.Debugger.Break();

						if (Sioux.IsWarning)
							Sioux.Warning("The linked directory to handle the PUK Codes is of the wrong type. Expected: SqlPukAuthority");
					}
				}
				else
				{
					// A missing link is logged on every call, and users simply get no PUK code.
					if (Sioux.IsWarning)
						Sioux.Warning("No linked PukAuthority found for directory: '" + directory.Id + "'. User '" + userPrincipalName + "' won't have a PUK code until the configuration is fixed.");
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so a failing PUK store never blocks the lookup
				// or logon that asked for the code.
				if (Sioux.IsError)
					Sioux.Error("An error occurred while trying to retrieve the puk code for user '" + userPrincipalName + "'. This user won't have a PUK code for now. Error is:", ex);
			}
			return null;
		}

		/// <summary>
		/// Single key under which the complete group list is stored in the group cache.
		/// </summary>
		const string GROUPS_KEY = "ALL";

	}


}
