using System.DirectoryServices;
using System.Net;
using System.Security;
using Renvolia.Authentication.SQL;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Time;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Client;
using Novell.Directory.Ldap;
using Renvolia.Authentification.OAuthModels.ResponseModels.OIDC;
using Renvolia.Authentication.AzureResponseModels;
using Renvolia.Authentification.OAuthModels.ResponseModels.OAuth;
using System.Security.Authentication;
using Renvolia.Mathematics;

namespace Renvolia.Authentication.LDAP
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Integration;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;

	/// <summary>Provides an authority using an Active Directory or OpenLDAP directory server</summary>
	/// <remarks>You should only use the interface 'IAuthority' when interacting with objects of this class.
	/// The other methods are for internal use only and are subject to change at any time</remarks>
	public partial class OidcDirectoryAuthority : IAuthority, IPukSearchableAuthority, IEmailSearchableAuthority, IPinCodeAuthority
	{

		private static readonly SiouxSink Sioux = new("AUTH", nameof(OidcDirectoryAuthority));

		#region Constants...

		/// <summary>Grant type allowed by Azure for daemon apps connections on behalf of themselves (as opposed to on behalf of any users)</summary>
		public const string GRANT_TYPE_CREDENTIALS = "client_credentials";

		/// <summary>Grant type allowed by Azure for headless apps (such as command-line tools, or web applications hosted on the same domain) that need an impersonation token on behalf of the user.</summary>
		public const string GRANT_TYPE_PASSWORD = "password";

		/// <summary>Media Type for JSON</summary>
		public const string MEDIA_TYPE_JSON = "application/json";

		/// <summary>
		/// Each timeout below is a default with a lower and an upper bound, which InitDirectory
		/// passes to GetCacheTimeout together with its configuration key.
		/// </summary>
		private static readonly TimeSpan DN_TIMEOUT = TimeSpan.FromHours(72); // DN are VERY stables, so we can have a long (but yet unsafe!) lifetime
		private static readonly TimeSpan DN_TIMEOUT_MIN = TimeSpan.FromMinutes(1); // should never be less than one minute
		private static readonly TimeSpan DN_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan PUKCODE_TIMEOUT = TimeSpan.FromHours(4);
		private static readonly TimeSpan PUKCODE_TIMEOUT_MIN = TimeSpan.FromSeconds(30); // should never be less than 30 seconds
		private static readonly TimeSpan PUKCODE_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan INFO_TIMEOUT = TimeSpan.FromHours(24); // user info can be cached for a rather long time
		private static readonly TimeSpan INFO_TIMEOUT_MIN = TimeSpan.FromSeconds(30); // should never be less than 30 seconds
		private static readonly TimeSpan INFO_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromHours(1); // non-existant entries should be cached shortly
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(10); // should never be less than 10 seconds
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7); // more than 7 days don't make any sense

		private static readonly TimeSpan GROUP_TIMEOUT = TimeSpan.FromHours(4); // groups don't create/disappear a lot
		private static readonly TimeSpan GROUP_TIMEOUT_MIN = TimeSpan.FromMinutes(1); // should never be less than 1 minute
		private static readonly TimeSpan GROUP_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan EMAIL_TIMEOUT = TimeSpan.FromHours(72); // User/Email can be cached for a long time since they DON'T change
		private static readonly TimeSpan EMAIL_TIMEOUT_MIN = TimeSpan.FromMinutes(1); // should never be less than 1 minute
		private static readonly TimeSpan EMAIL_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT = TimeSpan.FromHours(72); // User/SamAccountName can be cached for a long time since they DON'T change
		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT_MIN = TimeSpan.FromMinutes(1); // should never be less than 1 minute
		private static readonly TimeSpan SAM_ACCOUNT_NAME_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		private static readonly TimeSpan USER_ID_TIMEOUT = TimeSpan.FromHours(72); // User/UserId can be cached for a long time since they DON'T change
		private static readonly TimeSpan USER_ID_TIMEOUT_MIN = TimeSpan.FromMinutes(1); // should never be less than 1 minute
		private static readonly TimeSpan USER_ID_TIMEOUT_MAX = TimeSpan.FromDays(30); // more than 30 days don't make any sense

		#endregion
		#region Cache

		private bool m_isDebugSearch = false;

		// note this potentially breaking changes (ie: add top-level object, add aditional values inside a JSON object), if used with different keys
		// => introduce a new value for the DirectoryAccountId, and it should be reloaded
		// IMPORTANT: don't forget to keep a copy pf these constants in Negotiate.WebReceptor and Cbm.
#pragma warning disable SA1311

		private const string ENTRYCACHE = "directory_entry";
		private const string DN_CACHE = "dn_cache";
		private const string PUKCODE_CACHE = "pukcode_cache";
		private const string INFO_CACHE = "info_cache";
		private const string NOTFOUND_CACHE = "notfound_cache";
		private const string GROUP_CACHE = "group_cache";
		private const string EMAIL_CACHE = "email_cache";
		private const string SAM_ACCOUNT_NAME_CACHE = "sam_account_name_cache";
		private const string USER_ID_CACHE = "user_id_cache";

#pragma warning restore SA1311

		/// <summary>Clé primaire unique identifiant le type d'autorité (c'est la Key dans etc/auth/authorities)</summary>
		public virtual string Id => "OIDCADAUTH";

		/// <summary>Returns true as LDAPs can log the user in the background</summary>
		public virtual bool CanLogTrusted => true;

		/// <summary>For LDAP servers, returns false because we don't (yet?) map external groups in private groups...</summary>
		public virtual bool CanMapUsers => false;

		/// <summary>For LDAP servers, returns false because we don't (yet?) map external groups in private groups...</summary>
		public bool CanListUsers(UserDirectory directory)
		{
			return false;
		}

		/// <summary>For LDAP servers, returns false because we don't (yet?) map external groups in private groups...</summary>
		public bool CanListGroups(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Return true if the given directory can search users by their PUK codes</summary>
		public virtual bool CanSearchPukCodes(UserDirectory directory)
		{
			// GetUserHasPukCode always returns true, so PUK search is always reported as
			// available.
			return GetUserHasPukCode(directory);
		}

		/// <summary>Return true if the given directory can verify users by their PIN codes</summary>
		public virtual bool CanVerifyPinCodes(UserDirectory directory)
		{
			return GetUserHasPinCode(directory);
		}

		/// <summary>Return true if unknown users can be automatically registered on their first connection.</summary>
		public bool CanSelfRegUsers(UserDirectory directory)
		{
			// On ne fait jamais d'auto-enregistrement, puisque les login sont déjà dans l'annuaire
			return false;
		}

		/// <summary>Return true if the authority can directly search users by their email address</summary>
		public bool CanSearchByEmail(UserDirectory directory)
		{
			// LDAP Not compatible (yet ?)
			return false;
		}

		/// <summary>Return true if the authority can directly search users by a Multiple Parameters.</summary>
		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Return the size of the PIN Code for this directory</summary>
		public int PinCodeSize(UserDirectory directory)
		{
			// This uses the same key and default as the MINIPIN size in GetUserPinCodeAlgorithm,
			// so the size reported here matches the codes generated.
			return (int) directory.GetLong("ldap/ldap-pincode-size", 4);
		}

		#endregion

		#region Oauth2 spefic...

		/// <summary>
		/// Returns the stored service token while it is still valid, otherwise fetches a new one
		/// with client credentials. Throws when the endpoint refuses.
		/// </summary>
		private async Task<string?> RenewAccessTokenIfNeeded(UserDirectory directory, CancellationToken ct)
		{
			var now = directory.Clock.Ticks;
			// A stored token is reused until the clock passes ExpiresAt, with no safety margin. A
			// token stored without expires_in has no ExpiresAt and is reused until something
			// replaces directory["oidc_access_token"].
			if ((directory["oidc_access_token"] is OAuthToken current) && (current.ExpiresAt is null || current.ExpiresAt > now))
			{
				// Current access token is still valid.
				if (Sioux.IsDebug) Sioux.Debug($"Previous access token is still valid.");
				return current.AccessToken;
			}

			if (Sioux.IsDebug) Sioux.Debug($"Previous access token is null or expired, will renew.");

			var newToken = await RenewAccessToken(directory, ct);

			if (Sioux.IsDebug) Sioux.Debug($"The Access token has been renewed.");
			return newToken.AccessToken;
		}

		/// <summary>
		/// Fetches a client-credentials token, follows one 302 if returned, and stores the result
		/// on the directory. Returns null when a 302 has no Location header; throws on any other
		/// failure.
		/// </summary>
		private async Task<OAuthToken?> RenewAccessToken(UserDirectory directory, CancellationToken ct)
		{
			string? tokenEndPoint = directory["oidc_token_endpoint"] as string;
			if (string.IsNullOrEmpty(tokenEndPoint))
			{
				// Discovery runs synchronously here only while the token endpoint is still
				// unknown. Both endpoints are then stored, so later calls skip it.
				var infos = GetInfosFromDiscovery(directory, CancellationToken.None).GetAwaiter().GetResult();
				tokenEndPoint = infos.TokenEndpoint;
				directory["oidc_user_endpoint"] = infos.UserinfoEndpoint;
				directory["oidc_token_endpoint"] = infos.TokenEndpoint;
			}
			// The token POST goes to OidcLoginUri when it is set, otherwise to the discovered
			// token endpoint. Either way, the web client and its proxy choice are built for
			// tokenEndPoint.
			var baseUri = string.IsNullOrEmpty(directory.OidcLoginUri) ? tokenEndPoint : directory.OidcLoginUri;
			Contract.Assert(!string.IsNullOrEmpty(baseUri), "Discovery url did not return the TokenEndpoint url.");
			var uri = new Uri(baseUri);

			var now = directory.Clock.Ticks;
			if (Sioux.IsDebug) Sioux.Debug($"{Id} : Will perform an accessToken request on {uri}");
			using (var client = GetNewDspWebClient(directory, tokenEndPoint!))
			{
				// PostRequest drops pairs whose value is null or empty. So the empty scope is
				// never sent, and neither is a missing client id or secret.
				var query = await PostRequest(client, uri, null, ct, new(string, string)[]{
						("client_id", directory.OidcDaemonClientId),
						("scope", ""),
						("client_secret", directory.OidcDaemonClientSecret),
						("grant_type", GRANT_TYPE_CREDENTIALS)
					});

				var handled = HandleAuthenticationResponse(query, ct);

				// The redirect is followed with a plain GET that carries no client credentials,
				// and its result replaces the earlier failure.
				if (query.Response.StatusCode == HttpStatusCode.Found)
				{
					var follow = query.Response.Headers.Get("Location");
					if (string.IsNullOrEmpty(follow))
					{
						if (Sioux.IsError) Sioux.Error(Id + " : The request returned a 302 but no location header was found !");
						return null;
					}

					if (Sioux.IsInfo) Sioux.Info(Id + " : The request returned a 302, trying to follow the new Url: " + follow + ".");
					using (var followClient = GetNewDspWebClient(directory, follow!))
					{
						var followQuery = await GetRequest(followClient, follow, null, ct);
						handled = HandleAuthenticationResponse(followQuery, ct);
					}
				}

				if (!handled.result.IsSuccess)
				{
					// Details exist only when the failing response had a JSON body. It is read as
					// the token endpoint's error object, and its description becomes the exception
					// message.
					if (handled.result?.Error?.Details is not null)
					{
						var azureError = handled.result.Error.Details.As<AzureError>();
						if (Sioux.IsWarning) Sioux.Warning($"Could not renew the accessToken for directory {Id}, server responded with a {handled.result.StatusCode}-[{string.Join("|", azureError.ErrorCodes ?? [])}]-{azureError.Error}:{azureError?.Description}");
						throw new Exception(azureError.Description);
					}
					if (Sioux.IsWarning) Sioux.Warning($"Could not renew the accessToken for directory {Id}, server responded with a {handled.result.StatusCode}-[{handled.result?.Error?.Code}]:{handled.result?.Error?.Reason}");
					throw new Exception(handled.result!.Error?.Reason);
				}
				var newToken = new OAuthToken
				{
					AccessToken = handled.response!.AccessToken,
					ExpiresIn = handled.response.ExpiresIn,
					TokenType = handled.response.TokenType
				};

				if(handled.response.ExpiresIn != null)
				{
					// expires_in is in seconds and becomes TimeSpan ticks of 100 ns: 3600 s gives
					// 36,000,000,000 ticks. The expiry is counted from `now`, which was read
					// before the request was sent.
					var ticks = TimeSpan.FromSeconds(handled.response.ExpiresIn.Value).Ticks;
					newToken.ExpiresAt = now.Add(new Timestamp(ticks));
				}
				directory["oidc_access_token"] = newToken;

				if (Sioux.IsDebug) Sioux.Debug($"{Id} : OAuth process is now complete.");

				return newToken;
			}
		}

		/// <summary>Perform a GET request restricted to the AzureDirectory</summary>
		protected async Task<DspQuery> GetRequest(DspWebClient client, string uri, string? accessToken, CancellationToken ct, bool addConsistencyLevelHeader = false, params (string key, string value)[] args)
		{
			Contract.NotNull(client);
			Dictionary<string, string>? query = null;

			foreach (var arg in args)
			{
				if (string.IsNullOrEmpty(arg.key)) throw new ArgumentException("Key cannot be null or empty.");

				// A key written as "{key}" in the URI is substituted into the path; any other
				// non-null value goes to the query string, and null values are skipped. For
				// example, "users/{id}" with ("id", "42") and ("top", "5") gives "users/42" with
				// top=5 in the query. Replace substitutes every occurrence of the placeholder.
				string path = "{" + arg.key + "}";
				int p = uri.IndexOf("{" + arg.key + "}", StringComparison.Ordinal);
				if (p >= 0)
				{
					if (arg.value == null) throw new ArgumentException("Value for argument '" + arg.key + "' cannot be null when part of the path.");
					uri = uri.Replace(path, UrlEncoding.EncodePath(arg.value));
				}
				else if (arg.value != null)
				{
					// Dictionary.Add throws ArgumentException on a repeated key, so each query key
					// may appear only once.
					if (query == null) query = new(args.Length);
					query.Add(arg.key, arg.value);
				}
			}

			string? rawquery = query == null ? null : UrlUtility.FormatQueryString(query);
			uri = UrlUtility.PackQuery(uri, rawquery);

			try
			{
				var headers = new HttpHeaderCollection();
				// This header is sent only when asked for. Microsoft Graph expects it for advanced
				// queries such as $count and $search.
				if (addConsistencyLevelHeader)
					headers.Add("ConsistencyLevel", "eventual");

				string? authorization = null;
				if (!string.IsNullOrEmpty(accessToken))
				{
					authorization = "Bearer " + accessToken;
				}

				DspQuery response = await client.GetJsonAsync(uri, new DspSettings.GetJson
				{
					Authorization = authorization,
					Headers = headers
				}, ct);

				return response;
			}
			catch (Exception)
			{
				throw;
			}
		}

		///<summary>Perform a POST request using application/x-www-form-urlencoded to authenticate on a Oidc point.</summary>
		protected async Task<DspQuery> PostRequest(DspWebClient client, Uri uri, string? accessToken, CancellationToken ct, params (string key, string value)[] args)
		{
			var query = new Dictionary<string, string>(args.Length);
			// Pairs with an empty key or value are left out of the form body, and a repeated key
			// throws from Dictionary.Add.
			foreach(var arg in args)
				if (!string.IsNullOrEmpty(arg.key) && !string.IsNullOrEmpty(arg.value))
					query.Add(arg.key, arg.value);

			var rawquery = UrlUtility.FormatQueryString(query);
			// The form body must start with the first key, so a leading separator from
			// FormatQueryString is removed.
			if (!string.IsNullOrEmpty(rawquery) && rawquery[0] == '&') // We don't want to add a '?' in the query, since it will be used as a POST content,
				rawquery = rawquery.Substring(1);

			string? authorization = null;
			if (!string.IsNullOrEmpty(accessToken))
				authorization = "Bearer " + accessToken;

			DspQuery response = await client.PostAsync(uri, rawquery, new DspSettings.Post()
			{
				Authorization = authorization,
				ContentType = "application/x-www-form-urlencoded"
			}, ct);
			return response;
		}

		/// <summary>
		/// Turns a token response into (result, token). The token is non-null only when IsSuccess
		/// is true.
		/// </summary>
		private (CodeExchangeResult result, OAuthTokenResult? response) HandleAuthenticationResponse(DspQuery query, CancellationToken ct)
		{
			// Any status other than 200 is a failure here, 302 included. RenewAccessToken checks
			// for 302 itself and replaces this result with the redirected one. Details are filled
			// in only when the body is JSON.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"{Id} : Failed to exchange the AuthorizationCode. Error is: [{query.Response.StatusCode}]{query.Response.ReasonPhrase}");
					if (!query.Response.IsJsonBody)
					{
						Sioux.Error("Additionnaly, the remote server returned '" + query.Response.ContentType + "' instead of expected 'application/json'.");

						if (query.Response.HasBody)
							Sioux.Error("With content: " + query.Response.GetBodyAsText() + ".");
					}
				}
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = query.Response.StatusCode,
					Error = new ApiErrorViewModel
					{
						Code = "remote_error",
						Reason = query.Response.ReasonPhrase,
						Details = query.Response.IsJsonBody ? query.ResultAsJsonObject() : null,
					}
				}, null);
			}

			// A 200 without a JSON body is reported as 415, so callers can tell it apart from a
			// remote error status.
			if (!query.Response.IsJsonBody)
			{
				if (Sioux.IsError)
					Sioux.Error($"{Id} : Failed to get an AccessToken. The response is not a JSON. Error is: [{query.Response.StatusCode}]{query.Response.ReasonPhrase}");
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.UnsupportedMediaType,
					Error = new ApiErrorViewModel
					{
						Code = "UnexpectedMediaType",
						Reason = query.Response.ReasonPhrase,
						Details = new JsonObject
						{
							["mediaTypeExpected"] = MEDIA_TYPE_JSON,
							["mediaTypeReceived"] = query.Response.ContentType
						}
					}
				}, null);
			}

			var result = query.ResultAsJsonObject();
			if(result == null)
			{
				if (Sioux.IsError) Sioux.Error($"{Id} : Failed to exchange the AuthorizationCode. Cannot parse the response.");
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.BadRequest,
					Error = new ApiErrorViewModel
					{
						Code = "oauth_exchange_response_invalid",
						Reason = "Could not parse the response of the code exchange response.",
					}
				}, null);
			}
			var oauth = result!.As<OAuthTokenResult>();

			// A JSON body without access_token is a failure that keeps the whole body in Details.
			// RenewAccessToken then reads Details as an AzureError.
			if (string.IsNullOrEmpty(oauth.AccessToken))
			{
				return (new CodeExchangeResult
				{
					IsSuccess = false,
					StatusCode = HttpStatusCode.BadRequest,
					Error = new ApiErrorViewModel
					{
						Code = "remote_error",
						Reason = "The exchange response result does not contains the AccessToken.",
						Details = result
					}
				}, null);
			}

			return (new CodeExchangeResult
			{
				IsSuccess = true,
				StatusCode = HttpStatusCode.OK
			}, oauth);
		}

		#endregion

		#region Lifecycle

		/// <summary>Initialize the authority</summary>
		/// <param name="auth">Runtime that will host the authority (Hosting)</param>
		public void Init(AuthManager auth)
		{
			ResetInternalCache(auth);
		}

		/// <summary>Shutdown the authority</summary>
		/// <param name="auth">Runtime that hosts the authority (Hosting)</param>
		public void Shutdown(AuthManager auth)
		{

		}

		/// <summary>Initialize the directory</summary>
		/// <param name="directory">Directory that will be initialized</param>
		public void InitDirectory(UserDirectory directory)
		{
			// Each cache gets its timeout from its own ldap/caching key, bounded by the MIN and
			// MAX constants, plus a serializer for the type the helpers below store in it.
			directory.InitializeCache(DN_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-dn", DN_TIMEOUT, DN_TIMEOUT_MIN, DN_TIMEOUT_MAX),
				true,
				UserCacheInfo<string>.Serialize,
				UserCacheInfo<string>.Deserialize
			);
			directory.InitializeCache(INFO_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-info", INFO_TIMEOUT, INFO_TIMEOUT_MIN, INFO_TIMEOUT_MAX),
				true,
				UserCacheInfo<AzureUserInfo>.Serialize,
				UserCacheInfo<AzureUserInfo>.Deserialize
			);
			directory.InitializeCache(NOTFOUND_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX),
				true,
				UserCacheInfo<bool>.Serialize,
				UserCacheInfo<bool>.Deserialize
			);
			directory.InitializeCache(PUKCODE_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-puk", PUKCODE_TIMEOUT, PUKCODE_TIMEOUT_MIN, PUKCODE_TIMEOUT_MAX),
				true,
				UserCacheInfo<string?>.Serialize,
				UserCacheInfo<string?>.Deserialize
			);
			directory.InitializeCache(GROUP_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-groups", GROUP_TIMEOUT, GROUP_TIMEOUT_MIN, GROUP_TIMEOUT_MAX),
				true,
				UserCacheInfo<GroupInfo[]>.Serialize,
				UserCacheInfo<GroupInfo[]>.Deserialize
			);
			directory.InitializeCache(EMAIL_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-email", EMAIL_TIMEOUT, EMAIL_TIMEOUT_MIN, EMAIL_TIMEOUT_MAX),
				true,
				UserCacheInfo<string?>.Serialize,
				UserCacheInfo<string?>.Deserialize
			);
			directory.InitializeCache(SAM_ACCOUNT_NAME_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-sam-account-name", SAM_ACCOUNT_NAME_TIMEOUT, SAM_ACCOUNT_NAME_TIMEOUT_MIN, SAM_ACCOUNT_NAME_TIMEOUT_MAX),
				true,
				UserCacheInfo<string?>.Serialize,
				UserCacheInfo<string?>.Deserialize
			);
			directory.InitializeCache(USER_ID_CACHE,
				directory.GetCacheTimeout("ldap/caching/timeout-user-id", USER_ID_TIMEOUT, USER_ID_TIMEOUT_MIN, USER_ID_TIMEOUT_MAX),
				true,
				UserCacheInfo<string?>.Serialize,
				UserCacheInfo<string?>.Deserialize
			);
		}

		/// <summary>Shutdown the Directory</summary>
		/// <param name="directory">Directory to shutdown</param>
		public void ShutdownDirectory(UserDirectory directory)
		{
		}

		#region Parametres...

		/// <summary>Name of the attribute that points to the DN of the groups of this user</summary>
		/// <returns>Attribut name (for example: "memberOf")</returns>
		protected virtual string GetGroupsAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-attribute", "memberOf")!;
		}

		/// <summary>Name of the attribute on which we can search users that belong to a specific group</summary>
		/// <returns>Attribut name (for example: "dspBusiness")</returns>
		protected virtual string? GetSearchByGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-searchbygroup-attribute", null);
		}

		/// <summary>Value mask to apply when searching users that belong to a specific group</summary>
		/// <returns>Mask (for example: "DSP{0}")</returns>
		protected virtual string? GetSearchByGroupValueMask(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-searchbygroup-valuemask");
		}

		/// <summary>Tells if the membership of this user is dynamic</summary>
		/// <returns>true if the users groups are computed from attributes values, or false if the membership is stored in the Group attribute</returns>
		/// <remarks>The user will still be part of any group listed in the Group attribute. If this method returns true,
		/// then the additional groups will be computed and injected in the token. If this method returns false, then
		/// the only groups in the token will be the ones in the GetGroupsAttributeName() attribute</remarks>
		public bool IsDynamicGroup(UserDirectory directory)
		{
			return directory.GetBoolean("ldap/ldap-group-dynamic", false);
		}

		/// <summary>Return the name of the attribute containing the dynamic group criteria, if IsDynamicGroup() return true</summary>
		/// <returns>Name of the attribute (for example: "department")</returns>
		/// <remarks>This method is not called if the directory does not support dynamic group memberships</remarks>
		protected virtual string? GetDynamicGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-dynamic-attribute", null);
		}

		/// <summary>Tells if the Dynamic Code (DynCode) of this user is dynamic</summary>
		/// <returns>true if the users code is computed from attributes values, or false if the code is stored in the attribute</returns>
		public bool IsDynamicCode(UserDirectory directory)
		{
			return directory.GetBoolean("ldap/ldap-code-dynamic", false);
		}

		/// <summary>Name of the attribute that containts the Dynamic Code (DynCode) of this user</summary>
		/// <returns>Attribut name (for example: "clef_actions")</returns>
		protected virtual string? GetCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-code-attribute", null);
		}

		/// <summary>Name of the attribute that will be used as the login in tokens</summary>
		/// <returns>Attribut name (for example: "sAMAccountName")</returns>
		protected virtual string? GetUidAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-uid-attribute", "sAMAccountName");
		}

		/// <summary>Name of the attribute that will be used to search users on this directory</summary>
		/// <returns>Attribut name (for example: "mail")</returns>
		protected virtual string? GetUidSearchAttributeName(UserDirectory directory)
		{
			string? s = directory.GetString("ldap/ldap-search-attribute", null);
			if (string.IsNullOrEmpty(s))
			{ // On retourne l'attribut de login
				s = GetUidAttributeName(directory);
			}
			return s;
		}

		/// <summary>Name of the attribute that contains the FullName of the user</summary>
		protected virtual string? GetDisplayNameAttributeName(UserDirectory directory, string? defaultValue = null)
		{
			return directory.GetString("ldap/ldap-displayname-attribute", defaultValue ?? "displayName");
		}

		/// <summary>Tells if getting the fullname of the user must by bypassed</summary>
		protected virtual bool GetDisplayNameIsIgnored(UserDirectory directory, bool defaultValue)
		{
			return directory.GetBoolean("ldap/ldap-ignore-fullname", defaultValue);
		}

		/// <summary>Name of the attribute that contains the email address of the user</summary>
		protected virtual string? GetMailAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-mail-attribute", "mail");
		}

		/// <summary>Name of the attribute that contains the HomeDirectory of the user</summary>
		protected virtual string? GetHomeDirectoryAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-homedirectory-attribute", "homeDirectory");
		}

		/// <summary>Return the search filter to use for listing all the users with the specified login</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="account">Name of the account (MUST be already escaped)</param>
		/// <param name="objectClass">Class of the object (user or group)</param>
		/// <returns>LDAP filter</returns>
		protected virtual string GetSearchFilter(UserDirectory directory, string account, string objectClass)
		{
			// la clause objectClass sert à différencier
			// - les sAMAccountName d'un même nom "SuperAdmin" pour un user et un groupe
			// - les sAMAccountName d'un GROUPE CHILD pour le Child et les groupes dans lequel il est endossé

			string s = GetUidSearchAttributeName(directory)!;
			// A '|' in the configured attribute means several attributes searched with OR.
			// "mail|sAMAccountName" with account "bob" and class "person" gives
			// "(&(|(mail=bob)(sAMAccountName=bob))(objectClass=person))", while "mail" alone gives
			// "(&(mail=bob)(objectClass=person))". Only the account is escaped; attribute names
			// and objectClass are inserted from configuration as they are.
			int p = s.IndexOf('|');
			if (p < 0)
			{ // Cas standard avec un seul attribut
				return "(&(" + s + "=" + LdapEncoder.EscapeFilter(account) + ")(objectClass=" + objectClass + "))";
			}
			else
			{ // Il y a plusieurs attributs qui sont cherchée en parallèle. Dans ce cas il faut utiliser l'opérateur OR
				string[] ss = s.Split(new char[] { '|' });
				string v = LdapEncoder.EscapeFilter(account);
				// The capacity is only a starting guess; the builder grows if the filter is
				// longer.
				var sb = Text.StringBuilderCache.Acquire(ss.Length * (v.Length + 16) + 32);

				sb.Append("(&(|");
				foreach (string x in ss)
				{
					sb.Append('(').Append(x).Append('=').Append(v).Append(')');
				}
				sb.Append(")(objectClass=").Append(objectClass).Append("))");

				return Text.StringBuilderCache.GetStringAndRelease(sb);
			}
		}

		/// <summary>Return the name of the objectClass of an account</summary>
		protected virtual string GetPersonObjectClass(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-person-class", "person")!;
		}

		/// <summary>Return the name of the objectClass of a group</summary>
		protected virtual string GetGroupObjectClass(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-class", "group")!;
		}

		/// <summary>Return the timeout for user search</summary>
		protected virtual TimeSpan GetUserSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong("ldap/ldap-search-timeout", 5));
		}

		/// <summary>Return the timeout for group search</summary>
		protected virtual TimeSpan GetGroupsSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong("ldap/ldap-group-timeout", 15));
		}

		/// <summary>Return the prefix to add to User PUK Codes for SqlPuk directories that share the same table</summary>
		/// <returns>Should be null or empty if this is not relevant to this directory</returns>
		protected virtual string? GetPukPrefix(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-pukcode-prefix", string.Empty);
		}

		/// <summary>
		/// Resolves the linked PUK directory by its id, or returns null when none is configured.
		/// </summary>
		private static UserDirectory? GetLinkedPukDirectory(UserDirectory directory)
		{
			string? subId = directory.LinkedPukDirectory;
			if (string.IsNullOrWhiteSpace(subId))
			{ // Aucun annuaire associé
				return null;
			}
			return directory.Manager.GetDirectory(subId);
		}

		/// <summary>Converts a login into the formal name of the account, if it exists</summary>
		/// <param name="directory">Target Directory</param>
		/// <param name="account">User Login</param>
		/// <param name="objectClass">ObjectClass of the account (ie: "user", "group", ...)</param>
		/// <param name="isGroup">True if the result is a group, else false</param>
		/// <param name="options">Options to use</param>
		/// <param name="fromCache">Will be set to true if the result was cached</param>
		/// <returns>Distinguished name of the object (ie: "login", "@child", "NT AUTHORITY\SYSTEM", ...) Can be null if the object is not found.</returns>
		public virtual string FindPrincipalName(UserDirectory directory, string account, string objectClass, bool isGroup, LoginOptions options, out bool fromCache)
		{
			Contract.NotNull(directory);
			Contract.NotNull(account);

			// Endpoints are fetched from discovery on first use, before the name is validated, and
			// kept on the directory.
			string? userInfoEndpoint = directory["oidc_user_endpoint"] as string;
			if (string.IsNullOrEmpty(userInfoEndpoint))
			{ // endpoints are not known yet, read them from the discovery document
				var infos = GetInfosFromDiscovery(directory, CancellationToken.None).GetAwaiter().GetResult();
				userInfoEndpoint = infos.UserinfoEndpoint;
				directory["oidc_user_endpoint"] = userInfoEndpoint;
				directory["oidc_token_endpoint"] = infos.TokenEndpoint;
			}

			// Init return value
			fromCache = false;

			// Minimal account name validation
			if (account.Length == 0) return null;

			// "++" names, "1" and "No UserName" are rejected before any cache lookup, so they
			// never reach the caches.
			if (account.StartsWith("++", StringComparison.Ordinal) || ((account == "1") || (string.Equals(account, "No UserName", StringComparison.OrdinalIgnoreCase))))
			{ // This is the PUK Prefix for temporary accounts (ie: for attributions), or one of the patterns forged by external tools
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				return null;
			}
			if (account.StartsWith("*", StringComparison.Ordinal) || account.StartsWith(")", StringComparison.Ordinal))
			{ // Someone is trying to hack us!
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("LDAPSearch: account name '" + account + "' is not valid and could be malicious!");
				return null;
			}
			if (account.IndexOf('?') >= 0)
			{ // Unknown encoding. We used to consider it as invalid (because we used to not support any encoding), but now, we should treat it as an *unknown* name instead
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				return null;
			}

			string? key = null;
			// The cache is skipped when request caching is disabled on the directory or when the
			// caller passes BypassCache.
			bool cache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (cache)
			{ // Search in cache if the account name is already known
				string? old;
				key = ComputeUserCacheKey(account);

				old = GetDnFromCache(directory, key, false);
				if (old != null)
				{ // Mapping "login" -> "path" known in LRU cache
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("LDAPSearch: DN cache hit for " + account + ": " + old);
					fromCache = true;
					return old;
				}

				if (GetNotFoundFromCache(directory, key, false))
				{ // This key is known to be missing
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("LDAPSearch: NOT_FOUND cache hit for " + account);
					fromCache = true;
					return null;
				}

				// not in cache
				directory.ProfilingCache(false);
				if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("LDAPSearch: not in cache " + key);
			}

			// Past the cache checks, no remote lookup is made. A miss logs an error and returns
			// null, and nothing is added to the not-found cache. Only DN entries written
			// elsewhere, such as by SearchByUserPrincipalName, can be returned from here.
			if (Sioux.IsError) Sioux.Error("No known API in OIDC mode to request users or groups (was looking for " + (isGroup ? "group" : "user") + " " + account + ").");
			return null;
		}

		#endregion

		#region IAuthority Members

		/// <summary>Tests if an userdirectory exists for this authority</summary>
		/// <param name="directory">Directory that may contain the user</param>
		/// <param name="user">Login of the user to search (with the hint included)</param>
		/// <param name="options">Options to use during the search</param>
		/// <returns>Always returns true in this version of the directory as there is not a way to actially check the username validity.</returns>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			if (Sioux.IsAudit) Sioux.Debug($"UserExists called on directory '{directory.Id}' but is not supported on this kind of directory [{directory.AuthorityId}] yet. Returning true.");
			return true;
		}

		/// <summary>Logs a user into completing the given token</summary>
		/// <param name="directory">Active Directory that contains the user details</param>
		/// <param name="token">Token that the authority will use to place the user identity</param>
		/// <param name="options">Login options</param>
		/// <param name="user">Login of the user (with the hint included)</param>
		/// <param name="password">Password to verify</param>
		public virtual bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);
			Contract.NotNull(user);

			// The login is trimmed first, so surrounding spaces never reach the identity provider,
			// the cache keys or the alias comparison.
			user = user.Trim();

			// A logon is trusted unless the caller demands a password check, and trusted logons
			// skip CheckUserPassword.
			bool trusted = !options.HasFlag(LoginOptions.MustValidatePassword);

			// The service token is renewed before any credential check. A failing token endpoint
			// therefore makes every logon throw, trusted ones included.
			var accessToken = RenewAccessTokenIfNeeded(directory, CancellationToken.None).GetAwaiter().GetResult();

			string? objectId;

			//Si un mot de passe est en jeu, on tente une recharche d'utilisateur avec les identifiants donné, sinon on utilise le login donné en parametre
			if (!string.IsNullOrEmpty(password))
			{
				// With a password, the provider's user-info call itself checks the credentials.
				// Any non-fatal exception becomes a SecurityException.
				OidcUserInfosResult result;
				try
				{
					var oidc = new OidcHandler()
					{
						DiscoveryUrl = directory.OidcDiscoveryUrl,
						RequestConfig = new()
						{
							SslProtocols = SslProtocols.None,
							// The directory's proxy, as its own requests use it; an unset port is http's 80.
							UseProxy = directory.AzureUseProxy,
							UseSystemProxy = directory.AzureUseSystemProxy,
							ProxyHost = directory.AzureProxyHost,
							ProxyPort = directory.AzureProxyPort ?? 80,
							ProxyLogin = directory.AzureProxyLogin,
							ProxyPassword = directory.AzureProxyPassword,
							ProxyDomain = directory.AzureProxyDomain,
						}
					};

					if (Sioux.IsDebug) Sioux.Debug($"Calling {oidc.DiscoveryInfos.UserinfoEndpoint} for user '" + directory.Id + "/" + user + "'");
					result = oidc.GetUserInfos(user, password, CancellationToken.None).GetAwaiter().GetResult();
				}
				catch (Exception ex)
				{
					token.Failed(ex);
					if (ExceptionExtensions.IsFatalError(ex)) throw;
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("Failed to find user '" + directory.Id + "\\" + user + "': [" + ex.GetType().Name + "] " + ex.Message, true);
					throw new SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "': " + ex.Message, ex);
				}

				if (result.HasFailed())
				{
					if (result.Error.HasValue)
					{
						var error = result.Error.Value;
						if (Sioux.IsAudit && IsAuditLogonFailures)
							Sioux.Audit("Unable to find user '" + directory.Id + "\\" + user + "': [" + error.Code + "] " + error.Message, true);
					}
					else
					{
						if (Sioux.IsAudit && IsAuditLogonFailures)
							Sioux.Audit("Unable to find user '" + directory.Id + "\\" + user + "' without any detail.", true);
					}
					throw new SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "'");
				}

				// The OIDC subject serves as both PrincipalName and Id. The PUK is created from
				// it, and the raw claims JSON goes along to the SQL directory.
				var firstInfos = new AzureUserInfo
				{
					FullName = result.Name,
					Date = DateTime.Now,
					NickName = null,
					PrincipalName = result.Sub,
					EMail = result.Email,
					Id = result.Sub,
					PukCode = GetPukCodeForUser(directory, result.Sub, result.Sub, result.ToJson().ToString()),
					Groups = [],
					Domain = directory.Id
				};

				objectId = result.Sub;

				var key = ComputeUserCacheKey(objectId);
				// This seeds INFO_CACHE under the key of the OIDC subject. That is the key
				// GetCachedUserInfoEx computes from objectId below, so a cached lookup finds these
				// claims instead of asking the linked directory. The write happens even when
				// request caching is disabled.
				AddToInfoCache(directory, key, firstInfos);
			}
			else
			{
				// Without a password, the typed login is used as the object id as it is: trimmed,
				// not lowercased.
				objectId = user;
			}

			bool cached = false;

			// The lookup uses the token's PUK code when it already carries one, otherwise the
			// lowercased login. That value is what GetUserInfoEx passes to the linked directory.
			if(Sioux.IsDebug) Sioux.Debug($"Trying to find cached info with key: {objectId}.");

			// Récupération des infos de l'utilisateur
			var infos = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache)
				? GetCachedUserInfoEx(directory, objectId!, string.IsNullOrEmpty(token.PukCode) ? user.ToLowerInvariant() : token.PukCode, options, out cached)
				: GetUserInfoEx(directory, objectId, string.IsNullOrEmpty(token.PukCode) ? user.ToLowerInvariant() : token.PukCode, options);
			token.FromCache = cached;

			if (infos?.PrincipalName is null)
			{ // User does not exist!
				if (Sioux.IsAudit && IsAuditLogonFailures)
					Sioux.Audit("Unable to get infos for user '" + directory.Id + "\\" + user + "'", true);
				throw new SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "'");
			}

			if (!trusted)
			{ // We need to check the password
				bool check;
				try
				{
					// The password is checked against objectId: the OIDC subject when a password
					// was given, otherwise the login as typed. With MustValidatePassword and an
					// empty password this always fails, because CheckUserPassword rejects empty
					// passwords.
					check = CheckUserPassword(directory, objectId, password);
				}
				catch (Exception ex)
				{
					token.Failed(ex);
					if (ExceptionExtensions.IsFatalError(ex)) throw;
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("Password check error for user '" + directory.Id + "\\" + user + "': [" + ex.GetType().Name + "] " + ex.Message, true);
					throw new SecurityException("Login or password invalid for '" + directory.Id + "\\" + user + "': " + ex.Message, ex);
				}

				if (!check)
				{ // Bad password
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("Password check failed for user '" + directory.Id + "\\" + user + "'", true);
					throw new SecurityException("Login or password invalid for '" + directory.Id + "\\" + user + "'");
				}
			}

			token.InternalUserId = infos.Id;
			token.Sid = infos.Id;
			token.Account = infos.Domain + "\\" + infos.PrincipalName;
			token.Name = infos.PrincipalName;
			token.Domain = infos.Domain;
			token.FullName = infos.FullName;
			token.HomeFolder = infos.HomeFolder;
			token.EMail = infos.EMail;
			token.NickName = infos.NickName;

			if (!string.IsNullOrWhiteSpace(infos.PukCode))
			{
				token.PukCode = infos.PukCode!.Trim();
			}
			else
			{
				// When the info has no PUK, the linked SQL directory is asked to create one. This
				// can still be null when no SqlPukAuthority is linked.
				token.PukCode = GetPukCodeForUser(directory, infos.PrincipalName, infos.Id, CrystalJson.Serialize(infos))!;
			}
			switch (directory.PinCodes)
			{
				case PinCodeMode.Required:
					{ // Pin will be given by user
						token.PinCode = "@"; // Will force the UI to ask for code
						break;
					}
				case PinCodeMode.NotApplicable:
					{ // no pin code
						token.PinCode = null;
						break;
					}
				case PinCodeMode.Delegated:
					{ // Azure datas are handled by external means
						token.PinCode = "#";
						break;
					}
				default:
					{ // choose between LDAP attribute or computed value

						// In the default mode, token.PinCode is set only when the user info
						// carries one; otherwise it keeps whatever it already held.
						if (!string.IsNullOrWhiteSpace(infos.PinCode))
							token.PinCode = infos.PinCode!.Trim();

						break;
					}

			}
			token.AddGroups(infos.Groups);
			if (!string.IsNullOrEmpty(infos.Code))
			{
				token.Code = infos.Code;
			}
			if (infos.IsDisabled)
			{
				token.AccountDisabled = true;
			}
			if (infos.IsExpired)
			{
				token.AccountExpired = true;
			}
			// Every token this authority builds is stamped with Id, so a change to Id shows up in
			// every token's AuthorityId.
			token.AuthorityId = Id;
			token.IsAnonymous = false;
			token.IsAdmin = false; // Should always be false since LDAP users don't have the admin flag
			// token.Name comes from infos.PrincipalName, which is the OIDC subject when the claims
			// seeded above are used. In that case any typed login that differs from the subject,
			// ignoring case, marks the token as aliased.
			if (!string.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{ // The user used the PUK code (or another alias) to logon, and the resulting token contains the id of the real user account instead
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess)
				Sioux.Audit($"LDAP logon succeeded for {token}", false);
			return true;
		}

		/// <summary>Test if a user is a member of a specific group</summary>
		/// <param name="directory">Directory that should contain the token</param>
		/// <param name="token">Token to check</param>
		/// <param name="group">Group to search (ex: "Users", "Administrators", "~^S_-328-183-128")</param>
		/// <param name="options">Options to use during the checks</param>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);
			Contract.NotNull(group);

			// Tokens d'un annuaire, deux possibilités:
			// - directement dans cet annuaire
			// - Dans un annuaire miroir si l'annuaire courant est un symlink (utile pour les alias)
			if ((token.Domain != directory.Id) && (token.AliasedDomain != directory.Id)) return false;

			if (group.Length == 0) return false;

			// etractions des groupes du token
			string[]? groups = token.Groups;
			if (groups == null || groups.Length == 0) return false;

			// comparaison pour chaque groupe...
			if (group.Length >= 2 && group.StartsWith("~", StringComparison.Ordinal))
			{ // le pattern est une expression régulière
				// A pattern starts with "~" and needs at least one more character. A lone "~" is
				// compared as a plain group name.
				return KTL.LikeAny(groups, group.Substring(1), true);
			}
			else
			{ // comparaison simple
				//// 1er : tenter en case sensitive
				foreach (string g in groups)
				{
					// An exact match returns first. Otherwise any case-insensitive match counts,
					// so group names are in effect compared without case.
					if (string.Equals(group, g, StringComparison.Ordinal))
					{
						return true;
					}
				}
				//// 2nd : tenter en case insensitive
				foreach (string g in groups)
				{
					if (string.Equals(group, g, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>Lists all the users in this Directory</summary>
		/// <param name="directory">Directory to search in</param>
		/// <param name="filterName">Filter to apply (ex: "M*" to only list the users whose name starts with 'M'), or null to list everyone</param>
		/// <param name="start">Index of the first result to get</param>
		/// <param name="count">Maximum number of results to return</param>
		/// <param name="sort">Optionnal : The name of the property to sort the users by. Cannot be null or empty.</param>
		/// <returns>List of users that match the query</returns>
		public IList<string> ListUsers(UserDirectory directory, string? filterName, int start, int count, string? sort)
		{
			throw new NotSupportedException("LDAP directories don't support user listing!");
		}

		/// <summary>Lists all the groups in this Directory</summary>
		/// <param name="directory">Directory to search in</param>
		/// <param name="filterName">Filter to apply (ex: "M*" to only list the users whose name starts with 'M'), or null to list everyone</param>
		/// <param name="start">Index of the first result to get</param>
		/// <param name="count">Maximum number of results to return</param>
		/// <returns>List of users that match the query</returns>
		public virtual IList<GroupInfo> ListGroups(UserDirectory directory, string? filterName, int start, int count)
		{
			return [];
		}

		/// <summary>Count the number of users matching a specific filter</summary>
		/// <param name="directory">Directory to search in</param>
		/// <param name="filterName">Filter to apply (ex: "M*" to only list the users whose name starts with 'M'), or null to list everyone</param>
		/// <returns>Number of users that match the query, or -1 if the method fails</returns>
		public int GetUsersCount(UserDirectory directory, string? filterName)
		{
			return -1;
		}

		/// <summary>Count the number of groups matching a specific filter</summary>
		/// <param name="directory">Directory to search in</param>
		/// <returns>Number of groups that match the query, or -1 if the method fails</returns>
		public int GetGroupsCount(UserDirectory directory)
		{
			// ListGroups here always returns an empty list, so this yields 0 rather than -1.
			var groups = ListGroups(directory, null, 0, -1);
			return groups == null ? -1 : groups.Count;
		}

		/// <summary>Gets the information about a specified user</summary>
		/// <param name="directory">Target Directory</param>
		/// <param name="name">Login of the account to lookup (ex: "mlepage", "hkasparov", ...)</param>
		/// <param name="options">Options for the search</param>
		/// <returns>UserInfo with the fullname, infos and groups of the user, or null if the user does not exist.</returns>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			// Get the info on the user

			// If the account is defined, we will look if a user account already exist
			// in the Ldap Database.
			bool isGroup = false;
			string? dn;
			bool bp;
			// A person is looked up first and a group only when that fails, so a user and a group
			// with the same name resolve to the user.
			dn = FindPrincipalName(directory, name, GetPersonObjectClass(directory), false, options, out bp);
			if (dn == null)
			{
				dn = FindPrincipalName(directory, name, GetGroupObjectClass(directory), true, options, out bp);
				isGroup = dn != null;
			}

			if (dn == null)
			{ // No user and no group ... :(
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}

			bool cached = false;
			AzureUserInfo? infos;
			infos = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache)
				? GetCachedUserInfoEx(directory, dn, name, options, out cached)
				: GetUserInfoEx(directory, dn, name, options);
			if (infos?.PrincipalName is null)
			{
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}
			else if (cached && !bp)
			{ // We don't want to use cached DN's for GetUserInfo...
				// FromCache is reported only when both the DN and the info came from cache. Cached
				// info reached through a freshly resolved DN counts as live.
				cached = false;
			}
			
			UserInfo info = default;

			info.IsGroup = isGroup;
			info.InternalUserId = infos.Id;
			info.Domain = directory.Id;
			// The login is lowercased here, while Logon keeps the server's casing in token.Name.
			info.User = infos.PrincipalName.ToLowerInvariant();
			info.Account = info.Domain + "\\" + info.User;
			info.FullName = infos.FullName;
			info.NickName = infos.NickName;
			info.Email = infos.EMail;
			info.PukCode = infos.PukCode!;
			info.PinCode = infos.PinCode!;
			info.HomeFolder = infos.HomeFolder!;
			info.DynCode = infos.Code!;
			info.DynGroup = infos.DynGroup!;
			info.IsAdmin = false; // User never has the Admin flag
			info.DateCache = infos.Date;
			info.IsDisabled = infos.IsDisabled;
			info.IsExpired = infos.IsExpired;
			info.FromCache = cached;

			return info;
		}

		/// <summary>Test a directory</summary>
		/// <exception cref="Exception">Throws an exception if the connection could not be established, or if the Authority is unable to lookup for users</exception>
		public void Test(UserDirectory directory)
		{
			var start = directory.Clock.Ticks;

			try
			{
				var discoveryInfos = GetInfosFromDiscovery(directory, CancellationToken.None).GetAwaiter().GetResult();
				directory["oidc_user_endpoint"] = discoveryInfos.UserinfoEndpoint;
				directory["oidc_token_endpoint"] = discoveryInfos.TokenEndpoint;

				// try to find a user that should(?) exist...
				bool providesAccessToken = discoveryInfos.GrantTypesSupported != null && discoveryInfos.GrantTypesSupported.Any(x => x == GRANT_TYPE_CREDENTIALS);
				// The token is renewed only when discovery lists client_credentials among the
				// supported grants; otherwise the test ends after discovery.
				if (providesAccessToken) RenewAccessTokenIfNeeded(directory, CancellationToken.None).GetAwaiter().GetResult();

				directory.ProfilingUpdate(start, "test", false, ProfilingCacheability.None);

				if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("Test('" + directory.Id + "')");

				// After a successful test, a failed breaker is reconnected unless it is marked
				// BrokenFatal.
				if (directory.HasBreaker)
				{
					if (directory.Breaker.IsFailed && (directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin))
					{
						directory.Breaker.Reconnect("directory_test");
					}
				}
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				directory.ProfilingUpdate(start, "test", true, ProfilingCacheability.None);
				Sioux.Error("Internal error while connecting to the directory: '" + directory.Id + "' of " + GetServerErrorDescription(directory), e);
				throw;
			}
		}

		/// <summary>Resets the internal state of the Directory</summary>
		/// <param name="directory">Directory to reset</param>
		public void Reset(UserDirectory directory)
		{
			ResetInternalCache(directory.Manager);

			// The slot is cleared before Dispose inside the lock on the directory, which
			// OnBreakerStatusChanged also takes. The service token stored on the directory is left
			// in place.
			lock (directory)
			{
				var entry = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				entry?.Dispose();
				directory.ProfilingReset();
			}
		}

		/// <summary>Remove any cached information about an user login</summary>
		/// <param name="directory">LDAP Directory to reset</param>
		/// <param name="user">User login to reset</param>
		public void ResetUserCache(UserDirectory directory, string user)
		{
			string key = ComputeUserCacheKey(user);
			// Passing null removes this login's entries from the not-found, DN and info caches.
			// The email, sAMAccountName and user id caches are left as they are.
			AddToNotFoundCache(directory, key, null);
			AddToDnCache(directory, key, null);
			AddToInfoCache(directory, key, null);
		}

		/// <summary>Called when the status of the circuit breaker changes</summary>
		/// <param name="directory">Directory</param>
		/// <param name="failed">True if the breaker has failed, or false if it is now back online</param>
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			lock (directory)
			{
				var entry = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				if (entry == null) return;
				entry.Dispose();
			}
		}

		#endregion

		#region IPukSearchableAuthority Members

		/// <summary>Returns true if the given Azure Directory uses PIN Codes</summary>
		/// <param name="directory">Active Directory</param>
		/// <returns>True if the directory uses PIN Codes with users, else false</returns>
		public static bool GetUserHasPukCode(UserDirectory directory)
		{
			return true;
		}

		/// <summary>Tries to find a user by its PUK Code</summary>
		/// <param name="directory">Target Directory</param>
		/// <param name="pukCode">PUK Code</param>
		/// <param name="fromCache">True if the DN was found from cache</param>
		/// <param name="userDir">The user directory that contains that user, or null, if not found</param>
		/// <returns>DN of the object, or null if no object has this PUK code (or the PUK Code is invalid)</returns>
		public string? SearchByPukCode(UserDirectory directory, string pukCode, out string? userDir, out bool fromCache)
		{// Adapted from Negotiate
			fromCache = false;

			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(pukCode);

			if (!GetUserHasPukCode(directory))
			{
				throw new NotSupportedException($"PUK Codes are not enabled on User Directory '{directory.Id}'");
			}

			try
			{
				// Only a linked SqlPukAuthority can resolve PUK codes. Any other linked authority,
				// or no linked directory, gives null.
				var sqlDirectory = GetLinkedPukDirectory(directory);

				if (sqlDirectory is not null)
				{
					var m = sqlDirectory.Authority as SqlPukAuthority;
					if (m != null)
					{
						return m.SearchByPukCode(sqlDirectory, pukCode, out userDir, out fromCache);
					}
				}

				userDir = null;
				fromCache = false;
				return null;
			}
			catch (Exception e)
			{
				// Every exception, fatal ones included, ends here with null. fromCache keeps
				// whatever value it had when the exception was thrown.
				if (Sioux.IsError) Sioux.Error("An error occurred while trying to retrieve the user for the PUK code: '" + pukCode + "'. Error is:", e);
				userDir = null;
				return null;
			}
		}

		#endregion

		#region IPinCodeAuthority Members

		/// <summary>Returns true if the given Azure Directory uses PIN Codes</summary>
		/// <param name="directory">Active Directory</param>
		/// <returns>True if the directory uses PIN Codes with users, else false</returns>
		public static bool GetUserHasPinCode(UserDirectory directory)
		{
			return directory.GetBoolean("ldap/ldap-has-pincode", false);
		}

		/// <summary>Return the name of the Azure attribute that contains the PIN Code, or null/empty if the PIN Code is not stored in an attribute</summary>
		/// <param name="directory">Active Directory</param>
		/// <returns>Name of the Azure attribute that contains the PIN Code, or null if the value is not stored in an attribute (default value: "AUTO")</returns>
		/// <remarks>Should be unused when the PIN Code can be generated by an algorithm</remarks>
		public static string? GetUserPinCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-pincode-attribute", "AUTO");
		}

		/// <summary>Return the domain seed used when generating the PIN Code.</summary>
		/// <param name="directory">Active Directory</param>
		/// <returns>Seed to use for the PIN Code algorithm, when it needs one</returns>
		public static long GetUserPinCodeDomainSeed(UserDirectory directory)
		{
			// Every change in this value changes every user's generated PIN, so PINs from one
			// period stop matching in the next.
			long dayIndex;
			switch (directory.GetString("ldap/ldap-pincode-seed", null))
			{
				case "DAY":
					{// depuis le 1/1/2000
						var _d0 = directory.Clock.Now.Date;
						// These are whole days elapsed since the epoch below. Subtract ignores
						// DateTimeKind, so only the calendar date of the clock's Now counts: ten
						// days past the epoch gives 10.
						dayIndex = (long)(_d0.Subtract(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays);
						break;
					}
				case "WEEK":
					{
						var _d0 = directory.Clock.Now.Date;
						// Adding 6 to DayOfWeek (Sunday is 0) always steps back onto a Monday.
						// Sunday goes back 6 days to the Monday before it, and the next Monday (7
						// days) through Saturday (12 days) land on that same Monday. So the seed
						// changes every Sunday and holds through the following Saturday.
						int dow = (int)_d0.DayOfWeek + 6;
						var _d1 = _d0.AddDays(-dow);
						// This is the week number within the year plus 54 per year since 2000.
						// DayOfYear / 7 never exceeds 52 (366 / 7), so years never overlap. For
						// example, a Monday with DayOfYear 8, 24 years after 2000, gives 8 / 7 +
						// 24 * 54 = 1 + 1296 = 1297. In early January _d1 can fall in the previous
						// year, and then that year is used.
						dayIndex = (_d1.DayOfYear / 7) + ((_d1.Year - 2000) * 54);
						break;
					}
				case "MONTH":
					{
						var _d0 = directory.Clock.Now.Date;
						// Year * 12 + Month goes up by exactly 1 per month, across year ends too.
						// Month 12 of year Y gives 12Y + 12 and month 1 of Y + 1 gives 12Y + 13.
						// Unlike DAY and WEEK, it is not offset from 2000.
						dayIndex = (_d0.Year * 12) + _d0.Month;
						break;
					}
				default:
					{
						// A missing seed name, or one that doesn't match these case-sensitive
						// names, gives 0, so the generated PIN never rotates.
						dayIndex = 0;
						break;
					}
			}
			return dayIndex;
		}

		/// <summary>Return the PIN Code algorithm used by this directory</summary>
		/// <param name="directory">Active Directory</param>
		/// <returns>Instance implementing this PIN Code algorithm</returns>
		public static IPinCodeAlgorithm GetUserPinCodeAlgorithm(UserDirectory directory)
		{
			string id = directory.GetString("ldap/ldap-pincode-algo", "MINIPIN")!;
			if (string.IsNullOrEmpty(id))
			{ // No algorithm defined: Should be an error, but for compatibility sake, we must use the WeakPinCodeAlgorithm
				id = "WEAK";
			}

			string secret = directory.GetString("ldap/ldap-pincode-secret", null)!;
			// A blank or whitespace secret falls back to the built-in default, so the algorithm
			// always receives a non-empty secret.
			if (string.IsNullOrWhiteSpace(secret))
			{ // Use default secret
				secret = "<PINCODE_SECRET_PLACEHOLDER>";
			}

			string domain = directory.GetString("ldap/ldap-pincode-domain", null)!;
			if (string.IsNullOrWhiteSpace(domain))
			{ //Use current user directory Id;
				// Without a configured domain, the directory Id feeds the algorithm, so renaming
				// the directory changes all generated PINs.
				domain = directory.Id;
			}

			// The id is compared upper-cased, so "minipin" is accepted too. Any other id throws
			// InvalidOperationException.
			switch (id.ToUpperInvariant())
			{
				case "MINIPIN":
					{
						var size = (int)directory.GetLong("ldap/ldap-pincode-size", 4);

						return new MiniPinCodeAlgorithm(size, domain, secret, true);
					}
			}

			throw Fail_InvalidPinCodeAlgorithm(id);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_InvalidPinCodeAlgorithm(string id) => new InvalidOperationException($"Invalid PIN Code algorithm '{id}'");

		/// <summary>Returns the PIN Code of a user in an Azure Directory</summary>
		/// <param name="directory">Active Directory</param>
		/// <param name="user">Name of the user to verify</param>
		/// <param name="fromCache">If true, the DN of the user was found from cache</param>
		/// <returns>Expected PIN Code or null if the user does not have a PIN Code (or does not exist)</returns>
		/// <remarks>Useful as a placeholder to summarize cancelled transactions</remarks>
		public string? GetUserPinCode(UserDirectory directory, string user, out bool fromCache)
		{// Adapted from Negotiate
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(user);

			if (!GetUserHasPinCode(directory))
			{
				throw new NotSupportedException($"PIN Codes are not enabled on User Directory '{directory.Id}'");
			}

			bool t;
			// FindPrincipalName returns non-null only from the DN cache, so a PIN can be produced
			// only for users already cached there.
			string dn = FindPrincipalName(directory, user, GetPersonObjectClass(directory), false, LoginOptions.Default, out t);
			fromCache = t;
			if (dn == null)
			{ //introuvable
				return null;
			}

			// attributs de l'utilisateur

			AzureUserInfo infos = directory.CacheRequestEnabled
				? GetCachedUserInfoEx(directory, dn, user, LoginOptions.Default, out t)
				: GetUserInfoEx(directory, dn, user, LoginOptions.Default);
			// t is overwritten by the info lookup, so fromCache reports whether the info came from
			// cache, not the DN.
			fromCache = t;

			if (infos?.PrincipalName is null)
			{ // can't get User infos (not found ?)
				return null;
			}

			// génèrer le code

			var algo = GetUserPinCodeAlgorithm(directory);
			long seed = GetUserPinCodeDomainSeed(directory);
			long portal = 0;

			// The code depends only on algorithm, size, domain, secret, seed and PrincipalName,
			// and portal is always 0 here. Changing any of the pincode configuration keys changes
			// every user's PIN. GetUserPinCodeAlgorithm either returns an instance or throws.
			return algo?.GenerateCode(seed, infos.PrincipalName, portal);
		}

		/// <summary>Verifies that a PIN Code is correct for a user</summary>
		/// <param name="directory">Active Directory</param>
		/// <param name="user">Name of the user to verify</param>
		/// <param name="pinCode">PIN Code to verify</param>
		/// <returns>True if the PIN Code is valid for this user, else false</returns>
		public bool CheckPinCode(UserDirectory directory, string user, string pinCode)
		{
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(user);
			Contract.NotNullOrEmpty(pinCode);

			string? expectedPin = GetUserPinCode(directory, user, out bool _);
			if (expectedPin == null)
			{
				return false;
			}

			// The comparison ignores case, so PINs with letters match whatever case the terminal
			// sends. Each mismatch logs a warning.
			if (!string.Equals(expectedPin, pinCode, StringComparison.OrdinalIgnoreCase))
			{ // mismatch!
				Sioux.Warning("Found a matching account '" + directory.Id + "\\" + user + "' but the specified PIN value does not match the expected value! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
				return false;
			}

			return true;
		}

		#endregion

		#region User Cache

		private static string ComputeUserCacheKey(string user)
		{
			// The key is lowercased with the invariant culture, so logins that differ only in case
			// share entries: "Bob" and "BOB" both give "User:bob". The email, sAMAccountName and
			// user id caches use their raw keys instead, so they are case-sensitive.
			return "User:" + user.ToLowerInvariant();
		}

		/// <summary>Return a copy of the info about a user</summary>
		/// <param name="directory">Directory that contains the user</param>
		/// <param name="dn">DN of the user</param>
		/// <param name="user">Login of the user</param>
		/// <param name="options">Options to use</param>
		/// <param name="cached">If true, the value came from cache</param>
		/// <returns>Cached copy or live copy of the user (if available). Should not be null (but can have null properties), or null if the object is not found.</returns>
		protected AzureUserInfo GetCachedUserInfoEx(UserDirectory directory, string dn, string user, LoginOptions options, out bool cached)
		{
			AzureUserInfo? infos;
			// Info is keyed by the DN (or OIDC subject), not by the login, so different logins
			// that resolve to the same DN share one entry.
			string ikey = ComputeUserCacheKey(dn);

			infos = GetInfoFromCache(directory, ikey, false);
			if (infos != null)
			{ // we have a cached version
				directory.ProfilingCache(true);
				if (Sioux.IsDebug && IsDebugUsers)
					Sioux.Debug("LDAPUserInfo: cache hit for " + dn);
				cached = true;
				return infos;
			}

			// Not found in cache
			directory.ProfilingCache(false);

			infos = GetUserInfoEx(directory, dn, user, options);
			// On a miss, the DN mapping under this key is dropped and the login is resolved again.
			// The retry stops when no DN comes back or the same DN comes back; otherwise it
			// recurses with the new DN.
			if (infos?.PrincipalName is null)
			{
				if (Sioux.IsProfile && IsDebugUsers)
					Sioux.Profile("LDAPUserInfo: removing missing " + ikey + " from cache!");
				AddToDnCache(directory, ikey, null);

				// let us retry with another DN?
				string? dnFix = FindPrincipalName(directory, user, GetPersonObjectClass(directory), false, LoginOptions.Default, out cached);
				if (string.IsNullOrEmpty(dnFix) || string.Equals(dnFix, dn, StringComparison.OrdinalIgnoreCase))
				{
					cached = false;
					return null;
				}

				return GetCachedUserInfoEx(directory, dnFix, user, options, out cached);
			}
			if (Sioux.IsProfile && IsDebugUsers)
				Sioux.Profile("LDAPUserInfo: adding " + ikey + " to cache!");
			AddToInfoCache(directory, ikey, infos);

			cached = false;
			return infos;
		}
		#endregion User Cache

		#region Query Data from Server

		/// <summary>Query the LDAP server to fetch an account by its DN</summary>
		/// <param name="directory">Target Directory</param>
		/// <param name="principalName">DN of the account</param>
		/// <param name="user">Login of the account (for logging purpose only)</param>
		/// <param name="options">Options to use</param>
		/// <returns>User infos or null if the object does not exist</returns>
		protected virtual AzureUserInfo? GetUserInfoEx(UserDirectory directory, string principalName, string user, LoginOptions options)
		{
			if(Sioux.IsAudit)
				Sioux.Debug($"GetUserInfoEx called on directory '{directory}' for upn: '{principalName}' and user: '{user}'");

			// The only source of user details is the linked PUK directory, queried with `user` (a
			// login or a PUK code). Without one, or when it throws, the result is null and callers
			// treat the user as missing.
			if (!string.IsNullOrEmpty(directory.LinkedPukDirectory))
			{

				UserDirectory? email = directory.Manager.GetDirectory(directory.LinkedPukDirectory);
				if (email != null)
				{ // Il y a un annuaire associé pour les Puk Codes
					try
					{
						UserInfo uinfo = email.GetUserInfo(user, LoginOptions.Default);
						if (Sioux.IsAudit) Sioux.Debug("Found user '" + principalName + "' in sub-directory '" + directory.LinkedPukDirectory + "' with PUK code: '" + user + "'.");

						// PrincipalName and Id both take the linked entry's InternalUserId, so
						// tokens built from this path carry that id as their name. Groups are
						// always empty.
						var infos = new AzureUserInfo
						{
							Domain = uinfo.Domain,
							Code = uinfo.DynCode
						};
						//Creation de l'objet AzureUserInfo
						infos.PrincipalName = uinfo.InternalUserId;
						infos.Id = uinfo.InternalUserId;
						infos.NickName = uinfo.NickName;
						infos.FullName = uinfo.FullName;
						infos.IsExpired = uinfo.IsExpired;
						infos.EMail = uinfo.Email;
						infos.HomeFolder = uinfo.HomeFolder;
						infos.PukCode = uinfo.PukCode;
						infos.PinCode = uinfo.PinCode;
						infos.IsDisabled = uinfo.IsDisabled;
						infos.DynGroup = uinfo.DynGroup;
						infos.Date = uinfo.DateCache;
						infos.Groups = [];
						return infos;
					}
					catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Cannot find information in domain: '" + directory.LinkedPukDirectory + "' for user: '" + directory.Id + "\\" + user + "'");
					}
				}
			}
			if (Sioux.IsError)
				Sioux.Error("Could not get infos for user: " + user + "[" + principalName + "] because there is no API on this directory yet.");
			return null;
		}

		#endregion

		/// <summary>Return the value of an attribute of an account in another user directory (i.e: the "profile" else FullName, NickName,...)</summary>
		protected virtual string? GetAliasedAttribute(UserDirectory directory, string targetDir, string login, LoginOptions options, string? attribute = null)
		{
			// The first character of targetDir is a prefix and is dropped. An empty targetDir
			// makes Substring throw ArgumentOutOfRangeException.
			string targetDirKey = targetDir.Substring(1);
			var directoryEmail = directory.Manager.GetDirectory(targetDirKey);
			if (directoryEmail == null)
			{
				throw new ArgumentException($"Directory {targetDir}' not found", nameof(targetDir));
			}
			if (directoryEmail == directory)
			{ // Même annuaire, pas d'émulation nécessaire
				return null;
			}

			if (directoryEmail.Authority is IAliasAuthority)
			{
				try
				{
					// For alias authorities, the result is the roaming profile user name, or null
					// when the alias points back to the caller's own account in this directory.
					// Non-fatal exceptions also give null.
					if (directoryEmail.IsUserAlias(login, null, options, out var aliasDirectory, out string? roamingProfileUserName, out string? aliasedUserName))
					{
						// Gestion des alias par annuaire
						if (aliasDirectory == directory && String.Equals(roamingProfileUserName, login, StringComparison.OrdinalIgnoreCase))
						{ // Alias vers son propre compte, le profil n'est pas renseigné
							aliasedUserName = null;
						}
						else
						{	// Le de l'alias est un utilisateur différent de celui qui se connecte ou l'alias existe dans un compte différent du compte qui se connecte.
							aliasedUserName = string.IsNullOrEmpty(roamingProfileUserName) ? null : roamingProfileUserName;
						}
					}
					else
					{
						return null;
					}
					return aliasedUserName;
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
				}
			}
			else
			{
				try
				{
					// Gestion des alias standards
					UserInfo targetUserInfo = directoryEmail.GetUserInfo(login, LoginOptions.Default);

					// Attribute names must match exactly and in lowercase. A null or unknown name
					// logs a warning and returns null.
					switch (attribute)
					{
						case "email": return targetUserInfo.Email;
						case "dyncode": return targetUserInfo.DynCode;
						case "dyngroup": return targetUserInfo.DynGroup;
						case "homefolder": return targetUserInfo.HomeFolder;
						case "pincode": return targetUserInfo.PinCode;
						case "pukcode": return targetUserInfo.PukCode;
					}
					if (Sioux.IsWarning)
					{ // attribut incorrect
						Sioux.Warning("Attribute '" + attribute + "' not supported.");
					}
				}
				catch (Exception)
				{
					if (Sioux.IsWarning) Sioux.Warning("Cannot find " + attribute + " information in domain " + targetDirKey + " for user " + directory.Id + "\\" + login);
				}
			}

			return null;
		}

		#endregion

		#region Internal Logic

		#region Logger

		/// <summary>
		/// Reads the audit and debug flags from the authority configuration; this runs at Init and
		/// again on every Reset.
		/// </summary>
		private void ResetInternalCache(AuthManager auth)
		{
			IsAuditLogonFailures = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-failures", true);
			IsAuditLogonSuccess = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-success", false);

			IsDebugGroups = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-groups", false);
			IsDebugUsers = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-users", false);
			m_isDebugSearch = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-search", false);
		}

		/// <summary>Tells if the authority must log failed logon attempts in the audit logger</summary>
		public bool IsAuditLogonFailures
		{
			get;
			private set;
		}

		/// <summary>Tells if the authority must log succeed logon attempts in the audit logger</summary>
		public bool IsAuditLogonSuccess
		{
			get;
			private set;
		}

		/// <summary>Tells if logs are enabled for group searching</summary>
		public bool IsDebugGroups
		{
			get;
			private set;
		}

		/// <summary>Tells if logs are enabled for user searching</summary>
		public bool IsDebugUsers
		{
			get;
			private set;
		}

		/// <summary>Tells if advanced logs are enabled for user and group searching</summary>
		public bool IsDebugSearch(UserDirectory directory)
		{
			return m_isDebugSearch || directory.GetBoolean("ldap/log-requests", false);
		}

		#endregion

		#region Password Checking...

		/// <summary>Check a user credentials by logging in on the OIDC server</summary>
		private bool CheckUserPassword(UserDirectory directory, string dn, string password)
		{
			// An empty password is rejected before any remote call.
			if (string.IsNullOrEmpty(password))
			{ // Users must have a password...
				if (Sioux.IsAudit && IsAuditLogonFailures)
					Sioux.Audit("Empty password rejected for " + dn, true);
				return false;
			}

			using (var request = directory.CreateNewRequest(true, "check_user_password"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					var result = LoginUser(directory, dn, password, CancellationToken.None).GetAwaiter().GetResult();

					// This returns false without marking the request as either a success or a
					// failure.
					if (result == null || string.IsNullOrEmpty(result.AccessToken))
						return false;
					directory.ProfilingUpdate(start, "azure_check_password", false, ProfilingCacheability.None);
					request.Success();
				}
				catch(Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					directory.ProfilingUpdate(start, "azure_check_password", true, ProfilingCacheability.None);
					if (Sioux.IsAudit && IsAuditLogonFailures)
						Sioux.Audit("LDAP password check failed for " + dn, true);

					// Only hard errors mark the request as failed. Any other exception just makes
					// the check return false.
					if (IsHardError(e))
						request.Failure();

					return false;
				}

				if (Sioux.IsAudit && IsAuditLogonSuccess)
					Sioux.Audit("LDAP password check succeeded for '" + dn + "'", false);
				return true;
			}
		}

		#endregion;

		#region Cache

		/// <summary>Get the DN of a login from the 'login' -> 'dn' cache</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="forceCache">True to return the value even if it is expired</param>
		/// <returns>Cached path, or null if no entry is cached</returns>
		protected string? GetDnFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache(DN_CACHE, key, forceCache, out string? value) ? value : null;
		}

		/// <summary>Add a DN to the [login -> DN] cache</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="path">DN for the login</param>
		protected void AddToDnCache(UserDirectory directory, string key, string? path)
		{
			if (path == null)
			{ // remove from cache so that we don't have old DN entries
				directory.RemoveFromCache(DN_CACHE, key);
				return;
			}

			directory.AddToCache(DN_CACHE, key, path);
		}

		/// <summary>Return the cached fileinfos of a file (or directory) with the path</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="forceCache">True to return the value even if it is expired</param>
		/// <returns>FileInfo for the path, or null if no entry is cached</returns>
		protected AzureUserInfo? GetInfoFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache(INFO_CACHE, key, forceCache, out AzureUserInfo? value) ? value : null;
		}

		/// <summary>Add a file infos into the paht -> infos cache</summary>
		protected void AddToInfoCache(UserDirectory directory, string key, AzureUserInfo? info)
		{
			if (info == null)
			{
				// remove from cache so that we don't have old DN entries
				directory.RemoveFromCache(INFO_CACHE, key);
				return;
			}

			directory.AddToCache(INFO_CACHE, key, info);
		}

		/// <summary>Get the PUK code of a login from the 'login' -> 'pukcode' cache</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="forceCache">True to return the value even if it is expired</param>
		/// <returns>Cached PUK code, or null if no entry is cached</returns>
		protected string? GetPukCodeFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache(PUKCODE_CACHE, key, forceCache, out string? value) ? value : null;
		}

		/// <summary>Add a DN to the [login -> DN] cache</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="path">DN for the login</param>
		protected void AddToPukCodeCache(UserDirectory directory, string key, string? path)
		{
			if (path == null)
			{ // remove from cache so that we don't have old DN entries
				directory.RemoveFromCache(PUKCODE_CACHE, key);
				return;
			}

			directory.AddToCache(PUKCODE_CACHE, key, path);
		}

		/// <summary>Return the cached "does not exist" status of a file (or directory) with the path</summary>
		/// <param name="directory">Directory to look into</param>
		/// <param name="key">Key that was previously added into the cache (use GetCacheKey if necessary)</param>
		/// <param name="forceCache">True to return the value even if it is expired</param>
		/// <returns>True if the file does not exist, else false if it may exists (but might not be correct, tho)</returns>
		protected bool GetNotFoundFromCache(UserDirectory directory, string key, bool forceCache)
		{
			// This is true only when an entry exists and holds true. A stored false and an absent
			// entry both read as "may exist".
			return directory.TryGetFromCache<bool>(NOTFOUND_CACHE, key, forceCache, out var fail) && fail;
		}

		/// <summary>Add the "does not exist" status of the path of a file (or directory)</summary>
		/// <param name="directory">Directory that the file should contain</param>
		/// <param name="key">Key of the entry</param>
		/// <param name="value">False to remove the entry, or true to set the entry</param>
		protected void AddToNotFoundCache(UserDirectory directory, string key, bool? value)
		{
			// null removes the entry, false stores "may exist", and true stores "missing".
			if (value.HasValue)
			{
				directory.AddToCache(NOTFOUND_CACHE, key, value.Value);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, key);
			}
		}

		/// <summary>Retourne la liste des groupes connus dans l'annuaire sous forme de cache</summary>
		protected GroupInfo[] GetGroupsFromCache(UserDirectory directory, bool forceCache)
		{
			// All groups are kept under the single key "ALL".
			return directory.TryGetFromCache(GROUP_CACHE, "ALL", forceCache, out GroupInfo[]? value) ? value : null;
		}

		/// <summary>Ajoute une liste de groupe au cache</summary>
		protected void AddGroupsToCache(UserDirectory directory, GroupInfo[] value)
		{
			directory.AddToCache(GROUP_CACHE, "ALL", value);
		}

		protected string? GetUserFromEmailCache(UserDirectory directory, string email, bool forceCache)
		{
			return directory.TryGetFromCache<string>(EMAIL_CACHE, email, forceCache, out var user) ? user : null;
		}

		protected void AddUserToEmailCache(UserDirectory directory, string email, string? user)
		{
			if (user == null)
			{
				// remove from cache so that we don't have old user entries
				directory.RemoveFromCache(EMAIL_CACHE, email);
				return;
			}

			directory.AddToCache(EMAIL_CACHE, email, user);
		}

		protected string? GetUserFromSamAccountNameCache(UserDirectory directory, string samAccountName, bool forceCache)
		{
			return directory.TryGetFromCache<string>(SAM_ACCOUNT_NAME_CACHE, samAccountName, forceCache, out var user) ? user : null;
		}

		protected void AddUserToSamAccountNameCache(UserDirectory directory, string samAccountName, string? user)
		{
			if (user == null)
			{
				// remove from cache so that we don't have old user entries
				directory.RemoveFromCache(SAM_ACCOUNT_NAME_CACHE, samAccountName);
				return;
			}

			directory.AddToCache(SAM_ACCOUNT_NAME_CACHE, samAccountName, user);
		}

		protected string? GetUserFromUserIdCache(UserDirectory directory, string userId, bool forceCache)
		{
			return directory.TryGetFromCache<string>(USER_ID_CACHE, userId, forceCache, out var user) ? user : null;
		}

		protected void AddUserToUserIdCache(UserDirectory directory, string userId, string? user)
		{
			if (user == null)
			{
				// remove from cache so that we don't have old user entries
				directory.RemoveFromCache(USER_ID_CACHE, userId);
				return;
			}

			directory.AddToCache(USER_ID_CACHE, userId, user);
		}

		#endregion

		#region SearchUserByUserPrincipalName...

		/// <summary>Searches the account name (login) of a user by his upn</summary>
		public string? SearchByUserPrincipalName(UserDirectory directory, string userPrincipalName, out bool fromCache)
		{// Adapted from Negotiate
			fromCache = false;

			Contract.NotNull(directory);
			Contract.NotNull(userPrincipalName);

			// Only this search trims its input; the id, sAMAccountName and email searches take
			// theirs as given.
			userPrincipalName = userPrincipalName.Trim();

			// Minimal account name validation
			if (userPrincipalName.Length == 0) return null;

			// Detect invalid account names (that might be malicious)
			if ((userPrincipalName[0] == '*') || (userPrincipalName[0] == ')'))
			{ // Someone is trying to hack us!
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("SearchByUserPrincipalName: account name '" + userPrincipalName + "' is not valid and could be malicious!");
				return null;
			}

			string? dnCacheKey = null;
			bool dnCacheEnabled = directory.CacheRequestEnabled;
			if (dnCacheEnabled)
			{ // Search in cache if the account name is already known
				string? old;
				dnCacheKey = ComputeUserCacheKey(userPrincipalName);

				old = GetDnFromCache(directory, dnCacheKey, false);
				if (old != null)
				{ // Mapping "login" -> "path" known in LRU cache
					directory.ProfilingCache(true);
					fromCache = true;
					return old;
				}

				if (GetNotFoundFromCache(directory, dnCacheKey, false))
				{ // This key is known to be missing
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("AzureAdSearch: NOT_FOUND cache hit for " + dnCacheKey);
					fromCache = true;
					return null;
				}

				// not in cache
				directory.ProfilingCache(false);
				if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("AzureAdSearch: not in cache " + dnCacheKey);
			}

			using (var request = directory.CreateNewRequest(false, "find_user_principal_name"))
			{
				var start = directory.Clock.Ticks;
				try
				{
					var oauthResult = SearchUserByPrincipalName(directory, userPrincipalName, CancellationToken.None).GetAwaiter().GetResult();
					directory.ProfilingUpdate(start, "azure_user_by_id", false, ProfilingCacheability.Cacheable);
					request.Success();

					if (oauthResult.HasFailed())
					{ // erreur retournée par AD
						if (oauthResult.Error.HasValue)
						{
							var error = oauthResult.Error.Value;
							if (Sioux.IsWarning) Sioux.Warning("The SearchByUserPrincipalName method for '" + userPrincipalName + "' failed with error: [#" + error.Code + "]:" + error.Message + ".");

							if (!string.IsNullOrEmpty(error.Code))
							{
								if (error.Code == "Request_ResourceNotFound")
								{ // On ne met pas en cache le résultat si c'est une erreur due à la connexion ou au serveur.
									if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("No results for " + userPrincipalName);
									// A not-found result is cached only when both request caching
									// and not-found caching are enabled. Other error codes are
									// never cached.
									if (dnCacheEnabled && directory.CacheNotFoundEnabled)
									{ // met à jour le cache: du coup ce sera direct la prochaine fois
										if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("AzureAdSearch: adding " + dnCacheKey + " to failure cache!");
										AddToNotFoundCache(directory, dnCacheKey, true);
										AddToDnCache(directory, dnCacheKey, null);
									}
								}
							}
						}
						else if (Sioux.IsWarning)
						{
							Sioux.Warning("The SearchByUserPrincipalName method for '" + userPrincipalName + "' failed without retuning an error.");
						}
						return null;
					}

					var foundUserPrincipalName = oauthResult.UserPrincipalName;
					if (!string.IsNullOrEmpty(foundUserPrincipalName))
					{
						if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("Upn '" + userPrincipalName + "' belongs to " + directory.Id + "\\" + foundUserPrincipalName);
						if (dnCacheEnabled)
						{ // met à jour le cache: du coup ce sera direct la prochaine fois
							if (Sioux.IsProfile && IsDebugUsers)
								Sioux.Profile("AzureAdSearch: adding '" + dnCacheKey + "' to cache!");

							// The key is rebuilt from the UPN the server returned, not from the
							// queried name. A later query spelled differently, beyond case, still
							// misses the DN cache. The Profile log above shows the queried key,
							// not this one.
							dnCacheKey = ComputeUserCacheKey(foundUserPrincipalName);
							AddToDnCache(directory, dnCacheKey, foundUserPrincipalName);
							// Writing false into the not-found cache reads back as "may exist",
							// which clears any earlier miss for this key.
							AddToNotFoundCache(directory, dnCacheKey, false);
						}
					}

					return foundUserPrincipalName;
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					directory.ProfilingUpdate(start, "azure_user_by_principal_name", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
					{ // failure of the CBM
						request.Failure();
					}
					// The cold-cache fallback returns a DN even if it has expired (forceCache is
					// true). dnCacheKey is set here because the cache branch above ran under the
					// same flag.
					if (dnCacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // Certaines utilisateurs sont en cache depuis longtemps et leur cache n'expirera pas, donc si le CBM tombe, ils ne pourront plus se logguer -> risque d'infarctus en masse
						string? old = GetDnFromCache(directory, dnCacheKey!, true);
						if (old != null)
						{ // Mapping "login" -> "path" known in LRU cache
							fromCache = true;
							return old;
						}
					}

					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByUserPrincipalName(" + directory.Id + "','" + userPrincipalName + ") error", e);
					}
					else
					{ // n'écrit pas le stack-trace dans la console
						Sioux.Error("SearchByUserPrincipalName(" + directory.Id + "','" + userPrincipalName + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		#endregion

		#region SearchUserByUserId...

		/// <summary>Searches the account name (login) of a user by his userId</summary>
		public string? SearchByUserId(UserDirectory directory, string userId, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory);
			Contract.NotNull(userId);

			// Minimal account name validation
			if (userId.Length == 0) return null;

			// Detect invalid account names (that might be malicious)
			if ((userId[0] == '*') || (userId[0] == ')'))
			{ // Someone is trying to hack us!
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("SearchByUserId: account name '" + userId + "' is not valid and could be malicious!");
				return null;
			}

			bool cacheEnabled = directory.CacheRequestEnabled;
			if (cacheEnabled)
			{ // Search in cache if the account name is already known
				string? old = GetUserFromUserIdCache(directory, userId, false);
				if (old != null)
				{ // Mapping "login" -> "path" known in LRU cache
					directory.ProfilingCache(true);
					fromCache = true;
					return old;
				}

				// not in cache
				directory.ProfilingCache(false);
			}

			using (var request = directory.CreateNewRequest(false, "find_user_id"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					var oauthResult = SearchUserById(directory, userId, CancellationToken.None).GetAwaiter().GetResult();
					directory.ProfilingUpdate(start, "azure_user_by_id", false, ProfilingCacheability.Cacheable);
					request.Success();

					if (oauthResult.HasFailed())
					{ // erreur retournée par AD
						if (oauthResult.Error.HasValue)
						{
							if (Sioux.IsWarning)
							{
								var error = oauthResult.Error.Value;
								Sioux.Warning("The SearchByUserId method for '" + userId + "' failed with error: [#" + error.Code + "]:" + error.Message + ".");
							}
						}
						else if (Sioux.IsWarning)
						{
							Sioux.Warning("The SearchByUserId method for '" + userId + "' failed without retuning an error.");
						}
						return null;
					}

					var userPrincipalName = oauthResult.UserPrincipalName;
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("UserId '" + userId + "' belongs to " + directory.Id + "\\" + userPrincipalName);
					if (cacheEnabled)
					{ // met à jour le cache: du coup ce sera direct la prochaine fois
						// A null UPN removes the entry instead of storing it. Failures are not
						// cached, so an unknown id reaches the server every time.
						AddUserToUserIdCache(directory, userId, userPrincipalName);
					}
					return userPrincipalName;
				}

				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					directory.ProfilingUpdate(start, "azure_user_by_id", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
					{ // failure of the CBM
						request.Failure();
					}
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // Certaines utilisateurs sont en cache depuis longtemps et leur cache n'expirera pas, donc si le CBM tombe, ils ne pourront plus se logguer -> risque d'infarctus en masse
						string? old = GetUserFromUserIdCache(directory, userId, true);
						if (old != null)
						{ // Mapping "login" -> "path" known in LRU cache
							fromCache = true;
							return old;
						}
					}
					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchByUserId(" + directory.Id + "','" + userId + ") error", e);
					}
					else
					{ // n'écrit pas le stack-trace dans la console
						Sioux.Error("SearchByUserId(" + directory.Id + "','" + userId + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		#endregion

		#region SearchUserBySamAccountName...

		/// <summary>Searches the account name (login) of a user by its samAccountName</summary>
		public string? SearchBySamAccountName(UserDirectory directory, string samAccountName, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory);
			Contract.NotNull(samAccountName);

			// Minimal account name validation
			if (samAccountName.Length == 0) return null;

			// Detect invalid account names (that might be malicious)
			if ((samAccountName[0] == '*') || (samAccountName[0] == ')'))
			{ // Someone is trying to hack us!
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("SearchBySamAccountName: account name '" + samAccountName + "' is not valid and could be malicious!");
				return null;
			}

			bool cacheEnabled = directory.CacheRequestEnabled;
			if (cacheEnabled)
			{ // Search in cache if the account name is already known
				string? old = GetUserFromSamAccountNameCache(directory, samAccountName, false);
				if (old != null)
				{ // Mapping "login" -> "path" known in LRU cache
					directory.ProfilingCache(true);
					fromCache = true;
					return old;
				}

				// not in cache
				directory.ProfilingCache(false);
			}
			using (var request = directory.CreateNewRequest(false, "find_sam_account_name"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					var oauthResult = SearchUserBySamAccountName(directory, samAccountName, CancellationToken.None).GetAwaiter().GetResult();
					directory.ProfilingUpdate(start, "azure_sam_account_name", false, ProfilingCacheability.Cacheable);
					request.Success();

					if (oauthResult.HasFailed())
					{ // erreur retournée par AD
						if (oauthResult.Error.HasValue)
						{
							if (Sioux.IsWarning)
							{
								var error = oauthResult.Error.Value;
								Sioux.Warning("The SearchBySamAccountName method for '" + samAccountName + "' failed with error: [#" + error.Code + "]:" + error.Message + ".");
							}

						}
						else if (Sioux.IsWarning)
						{
							Sioux.Warning("The SearchBySamAccountName method for '" + samAccountName + "' failed without retuning an error.");
						}
						return null;
					}

					var users = oauthResult.Users;
					if (users.Count == 0)
					{ // No AD object found
						if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("No results for " + samAccountName);
						return null;
					}

					// Only a single match is cached. Zero or several matches return null and are
					// asked again on the next call.
					if (users.Count == 1)
					{
						var foundUser = users[0];
						var upn = foundUser.UserPrincipalName!;
						if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("SamAccountName '" + samAccountName + "' belongs to " + directory.Id + "\\" + upn);
						if (cacheEnabled)
						{ // met à jour le cache: du coup ce sera direct la prochaine fois
							AddUserToSamAccountNameCache(directory, samAccountName, upn);
						}
						return upn;
					}

					if (users.Count > 1)
					{ // plusieurs CNs, <!!!!>
						if (Sioux.IsError && IsDebugUsers) Sioux.Error(string.Format("Multiple ({0}) results for {1}", users.Count, samAccountName));
						return null;
					}

					return null;
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					directory.ProfilingUpdate(start, "azure_sam_account_name", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
					{ // failure of the CBM
						request.Failure();
					}
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // Certaines utilisateurs sont en cache depuis longtemps et leur cache n'expirera pas, donc si le CBM tombe, ils ne pourront plus se logguer -> risque d'infarctus en masse
						string? old = GetUserFromSamAccountNameCache(directory, samAccountName, true);
						if (old != null)
						{ // Mapping "login" -> "path" known in LRU cache
							fromCache = true;
							return old;
						}
					}
					if (Sioux.IsDebug)
					{
						Sioux.Error("SearchBySamAccountName(" + directory.Id + "','" + samAccountName + ") error", e);
					}
					else
					{ // n'écrit pas le stack-trace dans la console
						Sioux.Error("SearchBySamAccountName(" + directory.Id + "','" + samAccountName + ") error: " + e.Message);
					}
					throw;
				}
			}
		}

		#endregion

		#region SearchUserByEmail...

		/// <summary>Searches the account name (login) of a user by its email</summary>
		/// <seealso href="https://developer.microsoft.com/en-us/graph/blogs/controlling-attribute-level-access-in-microsoft-graph/"/>
		public string? SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory);
			Contract.NotNull(email);

			// Minimal account name validation
			if (email.Length == 0) return null;

			// This is checked before validation and before any cache read, so a directory without
			// email search never touches EMAIL_CACHE here.
			if (!directory.CanSearchByEmail)
			{
				// Email Search not available
				return null;
			}

			// Detect invalid account names (that might be malicious)
			if ((email[0] == '*') || (email[0] == ')'))
			{ // Someone is trying to hack us!
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Warning("SearchByEmail: account name '" + email + "' is not valid and could be malicious!");
				return null;
			}

			bool cacheEnabled = directory.CacheRequestEnabled;
			if (cacheEnabled)
			{ // Search in cache if the account name is already known
				string? old = GetUserFromEmailCache(directory, email, false);
				if (old != null)
				{ // Mapping "login" -> "path" known in LRU cache
					directory.ProfilingCache(true);
					fromCache = true;
					return old;
				}

				// not in cache
				directory.ProfilingCache(false);
			}

			using (var request = directory.CreateNewRequest(false, "find_email"))
			{
				var start = directory.Clock.Ticks;

				try
				{
					var azureRequestResult = SearchUserByMail(directory, email, CancellationToken.None).GetAwaiter().GetResult();
					directory.ProfilingUpdate(start, "azure_email", false, ProfilingCacheability.Cacheable);
					request.Success();

					if (azureRequestResult.HasFailed())
					{ // erreur retournée par AD
						if (azureRequestResult.Error.HasValue)
						{
							if (Sioux.IsWarning)
							{
								var error = azureRequestResult.Error.Value;
								Sioux.Warning("The SearchByEmail method for '" + email + "' failed with error: [#" + error.Code + "]:" + error.Message + ".");
							}

						}
						else if (Sioux.IsWarning)
						{
							Sioux.Warning("The SearchByEmail method for '" + email + "' failed without retuning an error.");
						}
						return null;
					}

					var users = azureRequestResult.Users;
					if (users.Count == 0)
					{ // No AD object found
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug($"No results for {email}");
						return null;
					}

					if (users.Count == 1)
					{
						var foundUser = users[0];
						var upn = foundUser.UserPrincipalName!;
						if (Sioux.IsDebug && IsDebugUsers)
							Sioux.Debug($"Email '{email}' belongs to {directory.Id}\\{upn}");
						if (cacheEnabled)
						{ // met à jour le cache: du coup ce sera direct la prochaine fois
							AddUserToEmailCache(directory, email, upn);
						}
						return upn;
					}

					if (users.Count > 1)
					{ // plusieurs CNs, <!!!!>
						if (Sioux.IsError && IsDebugUsers)
							Sioux.Error(string.Format("Multiple ({0}) results for {1}", users.Count, email));
						return null;
					}

					return null;
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					directory.ProfilingUpdate(start, "azure_email", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
						request.Failure();
					if (cacheEnabled && directory.CanUseColdCacheOnFailure)
					{ // Certaines utilisateurs sont en cache depuis longtemps et leur cache n'expirera pas, donc si le CBM tombe, ils ne pourront plus se logguer -> risque d'infarctus en masse
						string? old = GetUserFromEmailCache(directory, email, true);
						if (old != null)
						{ // Mapping "login" -> "path" known in LRU cache
							fromCache = true;
							return old;
						}
					}
					if (Sioux.IsDebug)
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error", e);
					else
						Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error: " + e.Message);

					throw;
				}
			}
		}

		#endregion

		#region RESPONSES

		/// <summary>
		/// Returns the parsed JSON body, or null when a redirect has no Location header or a
		/// successful body is not JSON.
		/// </summary>
		private async Task<JsonObject> HandleResponse(UserDirectory directory, Renvolia.Web.Client.DspQuery query, CancellationToken ct)
		{
			//1) If not founds or errors.
			if (!query.Response.IsSuccessStatusCode && !query.Response.IsJsonBody)
			{
				if (query.Response.StatusCode == HttpStatusCode.NotFound)
				{
					if (Sioux.IsError) Sioux.Error($"{Id} : The request failed [{query.Response.StatusCode}]. Endpoint not found: {query.Request.Url}");
				}
				else
				{
					if (Sioux.IsError) Sioux.Error($"{Id} : The request failed and the response is not a JSON. Error is: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
				}
				// Only failures without a JSON body throw. An error status with a JSON body falls
				// through, and its parsed body is returned as if the call had succeeded.
				throw new InvalidOperationException(query.Response.ReasonPhrase);
			}

			//2) If found, but moved.
			if (query.Response.StatusCode == HttpStatusCode.Found)
			{
				var follow = query.Response.Headers.Get("Location");
				if (string.IsNullOrEmpty(follow))
				{
					if (Sioux.IsError) Sioux.Error(Id + " : The request returned a 302 but no location header was found !");
					// A redirect without a Location header ends with null rather than an
					// exception.
					return null;
				}

				if (Sioux.IsInfo) Sioux.Info(Id + " : The request returned a 302, trying to follow the new Url: " + follow + ".");
				using (var client = GetNewDspWebClient(directory, follow!))
				{
					// The redirect is followed with the same bearer token, recovered from the
					// original Authorization header, and the new response is handled recursively.
					var accessToken = query.Request?.Authorization?.Replace("Bearer ", "");
					var followQuery = await GetRequest(client, follow, accessToken, ct);
					return await HandleResponse(directory, followQuery, ct);
				}
			}

			JsonObject json;
			if (query.Response.IsJsonBody)
			{
				var temp = query.ResultAsJsonObject();
				if(temp is null)
				{
					if (Sioux.IsError) Sioux.Error(Id + " : Cannot parse the JSON response.");
					return null;
				}
				json = temp!;
			}
			else
			{
				if (Sioux.IsError) Sioux.Error(Id + " : The request was successfull but did not return a JSON");
				return null!;
			}
			return json;
		}


		#endregion
		#region Failure

		/// <summary>
		/// Only name-resolution failures, web timeouts and TimeoutException count as hard errors.
		/// HTTP error statuses and other exceptions never mark the request as failed.
		/// </summary>
		private static bool IsHardError(Exception e)
		{
			var ex = e as DspWebException;
			if (ex != null)
			{ // Web exception, we need to check the status!
					switch (ex.Status)
				{
					case WebExceptionStatus.NameResolutionFailure: // Le serveur ne peut être trouvé (association IP/nom)
					case WebExceptionStatus.Timeout: // Le délai d'expiration de la requête s'est écoulé avant que l'appel du serveur ne soit achevé.
						return true;
				}
			}
			else if (e is TimeoutException)
			{ // SSRV HACK: When SSRV is not reachable, we get a generic exception with "The timeout was reached" as the error message!
				return true;
			}
			return false;
		}
		
		#endregion
		#region Debug

		/// <summary>Return the description of the LDAP server that a directory connects to</summary>
		/// <param name="directory">LDAP Directory to describe</param>
		/// <returns>"LDAP persistent connection at SERVER_IP:PORT @ BASE"</returns>
		private string GetServerErrorDescription(UserDirectory directory)
		{
			if (string.IsNullOrEmpty(directory.ServerName))
				return "LDAP server for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
			return "LDAP server at " + directory.ServerName + " for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
		}

		#endregion

		#region DspWebClient

		///<summary>
		///Create a new DSpWebClient initialized with the proxy defined in the configuration file.
		///</summary>
		///<param name="url"></param>
		///<returns>A new DspWebClient Initialized</returns>
		private DspWebClient GetNewDspWebClient(UserDirectory directory, string url)
		{
			if (directory.AzureUseProxy)
			{
				IWebProxy proxy = null;
				bool isExplicitSystemProxy = false;
				if (directory.AzureUseSystemProxy)
				{
					proxy = WebRequest.GetSystemWebProxy();
					isExplicitSystemProxy = true;
				}
				else
				{
					// The explicit proxy is always addressed over http on the configured host and
					// port. Credentials are attached only when both login and password are set.
					var uri = new Uri(string.Format("http://{0}:{1}", directory.AzureProxyHost, directory.AzureProxyPort));
					ICredentials credentials = null;
					if (!string.IsNullOrEmpty(directory.AzureProxyLogin) && !string.IsNullOrEmpty(directory.AzureProxyPassword))
					{
						credentials = new NetworkCredential(directory.AzureProxyLogin, directory.AzureProxyPassword, directory.AzureProxyDomain);
					}
					proxy = new WebProxy(uri, false, null, credentials);
				}
				// The proxy chosen for the target URL is used only for logging; the client
				// receives the proxy object itself.
				var destProxy = proxy.GetProxy(new Uri(url));
				if (proxy.Credentials == null)
				{
					if (Sioux.IsDebug)
						Sioux.Debug(string.Format("Using {0}proxy: {1} -> {2} without credentials.", isExplicitSystemProxy ? "system " : "", url, destProxy));
				}
				else
				{
					// Only the user name and whether a password is present are logged.
					var credentials = proxy.Credentials.GetCredential(destProxy, "");
					string username = (string.IsNullOrEmpty(credentials.Domain) ? string.Empty : credentials.Domain + "\\") + (string.IsNullOrEmpty(credentials.UserName) ? string.Empty : credentials.UserName);
					if (Sioux.IsDebug)
						Sioux.Debug(string.Format("Using {0}proxy: {1} via {2} with credentials: '{3}' {4}.", isExplicitSystemProxy ? "system " : "", url, destProxy, username, string.IsNullOrEmpty(credentials.Password) ? "without password" : "with password"));
				}
				return new DspWebClient(url, proxy);
			}
			else
			{
				if (Sioux.IsDebug)
					Sioux.Debug("No proxy configured.");
				return new DspWebClient(url);
			}
		}

		#endregion

		/// <summary>
		/// Returns the user's PUK from the linked SQL directory, creating it there when needed, or
		/// null when none can be obtained.
		/// </summary>
		public string? GetPukCodeForUser(UserDirectory directory, string userPrincipalName, string userId, string userInfos)
		{
			// With no user id, this returns null without touching the SQL directory.
			if (string.IsNullOrEmpty(userId))
			{
				return null;
			}
			try
			{
				// retrieve the puk code from the SqlPukDirectory
				var sqlDirectory = GetLinkedPukDirectory(directory);
				if (sqlDirectory is not null)
				{
					var sqlPukAuthority = (sqlDirectory.Authority as SqlPukAuthority);
					if (sqlPukAuthority != null)
					{
						// The SQL record is keyed by the UTF-8 bytes of the lowercased user id, so
						// ids that differ only by case share one PUK. The claims JSON in userInfos
						// goes along with the call.
						return sqlPukAuthority.CreatePukIfNeeded(sqlDirectory, userPrincipalName, null, Slice.FromStringUtf8(userId.ToLowerInvariant()), userInfos);
					}

					// Execution stops here only when a debugger is attached; otherwise a warning
					// is logged and null is returned.
					if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
					if (Sioux.IsWarning) Sioux.Warning("The linked directory to handle the PUK Codes is of the wrong type. Expected: SqlPukAuthority");
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning("No linked PukAuthority found for directory: '" + directory.Id + "'. User '" + userPrincipalName + "' won't have a PUK code until the configuration is fixed.");
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so the logon goes on without a PUK code.
				if (Sioux.IsError) Sioux.Error("An error occurred while trying to retrieve the puk code for user '" + userPrincipalName + "'. This user won't have a PUK code for now. Error is:", ex);
			}

			return null;
		}

		public async Task<OidcDiscoveryResult> GetInfosFromDiscovery(UserDirectory directory, CancellationToken ct)
		{
			// Each call fetches the discovery document again; callers keep the endpoints on the
			// directory to avoid repeating it.
			var query = await PerformDiscoveryRequest(directory, ct);

			var json = await HandleResponse(directory, query, ct);
			return new OidcDiscoveryResult(json);
		}

		private async Task<DspQuery> PerformDiscoveryRequest(UserDirectory directory, CancellationToken ct)
		{
			// This fails when no discovery URL is configured, before any client is created.
			Contract.Assert(!string.IsNullOrEmpty(directory.OidcDiscoveryUrl), "The discovery URL is not configured.");

			using (var client = GetNewDspWebClient(directory, directory.OidcDiscoveryUrl!))
			{
				DspQuery query = await client.GetJsonAsync(directory.OidcDiscoveryUrl, ct);
				return query;
			}
		}

		#endregion

		#region Structs...

		/// <summary>
		/// Instances are what INFO_CACHE stores through UserCacheInfo&lt;AzureUserInfo&gt;. As the
		/// note above the cache names says, changing this shape affects entries already cached.
		/// </summary>
		[Serializable]
		[DebuggerDisplay("Domain={Domain}, PrincipalName={PrincipalName}, FullName={FullName}, EMail={EMail}, Code={Code}, Id={Id}, PukCode={PukCode}, HomeFolder={HomeFolder}")]
		protected sealed class AzureUserInfo
		{
			/// <summary>ID interne de l'utilisateur (GUID Azure actuellement)</summary>
			public string? Id { get; set; }

			/// <summary>Nom de l'annuaire dont provient l'utilisateur</summary>
			public string? Domain { get; set; }

			/// <summary>Login de l'utilisateur</summary>
			public string? PrincipalName { get; set; }

			/// <summary>Nom complet de l'utilisateur</summary>
			public string? FullName { get; set; }

			/// <summary>Surnom (nickname) de l'utilisateur</summary>
			public string? NickName { get; set; }

			/// <summary>Adresse email de l'utilisateur</summary>
			public string? EMail { get; set; }

			/// <summary>Code dynamique (attribut "code" ou calculé) d l'utilisateur</summary>
			public string? Code { get; set; }

			/// <summary>Convention de groupes dynamique (attribut "dyngroup") de l'utilisateur</summary>
			public string? DynGroup { get; set; }

			/// <summary>Code PUK de l'utilisateur, ou null/empty si non renseigné</summary>
			public string? PukCode { get; set; }

			/// <summary>Code PIN de l'utilisateur (renseigné depuis un attribut, ou null/empty si non renseigné)</summary>
			public string? PinCode { get; set; }

			/// <summary>Array of groups stored in the user attribute</summary>
			public string[]? Groups { get; set; }

			/// <summary>HomeFolder (file share) of this user</summary>
			public string? HomeFolder { get; set; }

			/// <summary>Date et heure à laquelle l'entrée a été ajoutée en cache (ou utcnow si on vient de la lire)</summary>
			public DateTime Date { get; set; }

			/// <summary>true si le compte est désactivé, sinon false</summary>
			public bool IsDisabled { get; set; }

			/// <summary>true si le compte a expiré, sinon false</summary>
			public bool IsExpired { get; set; }

		}

		/// <summary>
		/// Stored in directory["oidc_access_token"] and shared by every caller of that directory. A
		/// null ExpiresAt means RenewAccessTokenIfNeeded never renews it.
		/// </summary>
		private class OAuthToken
		{
			/// <summary>Gets or sets the access token</summary>
			public string? AccessToken { get; set; }

			/// <summary>Gets or sets the lifetime in seconds of the access token.</summary>
			public int? ExpiresIn { get; set; }

			/// <summary>Gets or sets the access token type identifier.</summary>
			public string? TokenType { get; set; }

			/// <summary>Gets or sets the time at which the access token expires.</summary>
			public Timestamp? ExpiresAt { get; set; }
		}

		/// <summary>
		/// Holds the given JsonObject itself, so later changes to that object show through every
		/// property.
		/// </summary>
		public sealed class AzureOAuthUserTokenResult : IJsonPackable
		{
			private readonly JsonObject Json;

			public AzureOAuthUserTokenResult(JsonObject json)
			{
				this.Json = json;
			}

			public JsonObject ToJson() => this.Json;

			JsonValue IJsonPackable.JsonPack(CrystalJsonSettings? settings, ICrystalJsonTypeResolver? resolver) => this.Json;

			/// <summary>The type of the access token: usually 'bearer'</summary>
			public string? TokenType => this.Json.Get<string>("token_type");

			/// <summary>The scopes encoded in the Access token</summary>
			public string? Scope => this.Json.Get<string>("scope");

			/// <summary>Duration, in seconds, the token is valid</summary>
			public string? ExpiresIn => this.Json.Get<string>("expires_in");

			/// <summary>Encoded JWT token that give access to the scopes</summary>
			public string? AccessToken => this.Json.Get<string>("access_token");

			/// <summary>Encoded JWT token that give access to the access token renewal</summary>
			public string? RefreshToken => this.Json.Get<string>("refresh_token");

			/// <summary>Encoded JWT token that contains the basic information about the user</summary>
			public string? IdToken => this.Json.Get<string>("id_token");
		}

		public class CodeExchangeResult
		{
			/// <summary>True if the call to exchange the code to a key worked, else false</summary>
			public bool IsSuccess { get; set; }

			/// <summary>HTTP Status code of the result</summary>
			/// <remarks>In theory, these codes are supposed to match the ris values</remarks>
			public HttpStatusCode StatusCode { get; set; }

			/// <summary>Details on the error that occurred, if any</summary>
			/// <remarks>This value must be null if IsSuccess is true</remarks>
			public ApiErrorViewModel? Error { get; set; }
		}

		public sealed class ApiErrorViewModel
		{
			/// <summary>Error code associated to this error</summary>
			[JsonProperty("code")]
			public string? Code { get; set; }

			/// <summary>Additional data</summary>
			[JsonProperty("reason")]
			public string? Reason { get; set; }

			/// <summary>Informations détaillées sur l'erreur (peuvent être vides)</summary>
			[JsonProperty("details")]
			public JsonObject? Details { get; set; }
		}

		public sealed class AzureError
		{
			[JsonProperty("error")]
			public string? Error { get; set; }

			[JsonProperty("error_description")]
			public string? Description { get; set; }

			[JsonProperty("error_codes")]
			public string[]? ErrorCodes { get; set; } // https://learn.microsoft.com/en-us/azure/active-directory/develop/reference-aadsts-error-codes

			[JsonProperty("timestamp")]
			public string? TimeStamp { get; set; }

			[JsonProperty("trace_id")]
			public string? TraceId { get; set; }

			[JsonProperty("correlation_id")]
			public string? CorrelationId { get; set; }

			[JsonProperty("error_uri")]
			public string? ErrorUri { get; set; }
		}
		#endregion
	}
}
