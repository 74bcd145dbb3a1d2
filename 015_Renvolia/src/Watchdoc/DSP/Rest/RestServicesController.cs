/*
 * Serves the REST endpoints for external OAuth sign-in, directory cache resets, user lookup,
 * configuration export and PUK creation, all working against the WatchdocContext given to the
 * constructor. External sign-in takes two calls in order: the start action returns a code
 * challenge together with the URL of the exchange action, and the client then posts the
 * authorization code there. The configuration exports first log in as root on the "$MAINTENANCE"
 * directory. The PUK action instead requires a signed request body, checked by
 * AuthenticateRequest. Outcomes are turned into DspResult values, and the private Error overload
 * maps ApiError codes to HTTP status codes.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Concurrent;
	using System.Data.Common;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Security;
	using System.Security.Cryptography;
	using System.Threading.Tasks;
	using System.Runtime.CompilerServices;
	using System.Diagnostics;
	using System.Xml;
    using Renvolia;
    using Renvolia.Authentication;
	using Renvolia.Authentication.SQL;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Monitoring;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Ldap;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling;
	using Renvolia.Web;
	using Renvolia.Security;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.API;
	using Renvolia.Watchdoc.SpoolMonitor.API.OAuth;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using NodaTime;
	using NodaTime.Text;

	public sealed class RestServicesController : MvcController
	{
		/// <summary>
		/// Shared by every instance of the controller. Each log call first checks the matching Is*
		/// level flag, so the message strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "RestServicesController");

		/// <summary>
		/// Assigned once in the constructor. Every action reads directories, authentication and
		/// configuration through it.
		/// </summary>
		private WatchdocContext Watchdoc { get; }
		/// <summary>
		/// Built per controller instance from the same context and used by both OAuth actions for
		/// "AZUREADAUTH" directories.
		/// </summary>
		private AzureOAuth AzureOAuthProvider { get; set; }
		private OidcOAuth OidcOauthProvider { get; set; }

		public RestServicesController(WatchdocContext watchdoc)
		{
			// The null check runs before either provider is built, so neither provider is ever
			// created without a context.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
			OidcOauthProvider = new OidcOAuth(watchdoc);
			AzureOAuthProvider = new AzureOAuth(watchdoc);
		}

		/// <summary>
		/// The preflight reply writes the same five headers as AddCorsHeaders, so a change to the
		/// allowed methods or headers has to be made in both places. A max age of 86400 seconds
		/// lets the browser reuse this preflight for one day.
		/// </summary>
		protected internal override DspResult OnOptionsRequest()
		{
			string actionName = this.Action.Name;
			this.Response.Headers.Add("Access-Control-Allow-Origin", "*");
			this.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
			this.Response.Headers.Add("Access-Control-Allow-Methods", "GET,HEAD,OPTIONS,POST,PUT");
			this.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-DSP-PartnerKey");
			this.Response.Headers.Add("Access-Control-Max-Age", 86400L);
			return Success();
		}

		/// <summary>
		/// The OAuth actions call this first, so the headers are present even on their early error
		/// replies.
		/// </summary>
		private void AddCorsHeaders()
		{
			this.Response.Headers.Add("Access-Control-Allow-Origin", "*");
			this.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
			this.Response.Headers.Add("Access-Control-Allow-Methods", "GET,HEAD,OPTIONS,POST,PUT");
			this.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-DSP-PartnerKey");
			this.Response.Headers.Add("Access-Control-Max-Age", 86400L);
		}

		/// <summary>
		/// Returns null when the request passes and DspResult.Unauthorized otherwise, so callers
		/// treat a non-null result as the reply to send. The Authorization header must carry the
		/// KEY, HASH_ALGO and CHALLENGE attributes. A missing header, any empty attribute, a body
		/// that yields no JSON object, or a failed signature check all give the same Unauthorized
		/// result.
		/// </summary>
		private DspResult AuthenticateRequest()
		{
			string authenticationToken = this.Request.Authorization;
			if (string.IsNullOrEmpty(authenticationToken))
			{
				return DspResult.Unauthorized;
			}

			string key = HttpHeader.GetTokenAttribute(authenticationToken, "KEY", null);
			string algo = HttpHeader.GetTokenAttribute(authenticationToken, "HASH_ALGO", null);
			string nonce = HttpHeader.GetTokenAttribute(authenticationToken, "CHALLENGE", null);

			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(algo) || string.IsNullOrEmpty(nonce))
			{
				return DspResult.Unauthorized;
			}

			// The signature is checked over the parsed JSON body. GetOrCreatePuk parses the body
			// again once this check has passed.
			JsonObject body = this.Request.GetBodyAsJson().AsObject(false);

			if (body == null)
			{
				return DspResult.Unauthorized;
			}

			if (!this.Watchdoc.Server.MessageVerifier.VerifySignature(body, algo, key, nonce))
			{
				return DspResult.Unauthorized;
			}

			return null;
		}

		[HttpGetOrPost("~/services")]
		public DspResult ServicesIndex()
		{
			return WatchdocRestApi.FailNotImplemented();
		}

		/// <summary>
		/// First OAuth step. An unknown directoryId, like any exception from a provider, lands in
		/// the catch and becomes an invalid-parameter reply, so this action never surfaces a raw
		/// exception.
		/// </summary>
		[HttpGet("~/1.0/oauth/start")]
		public async Task<DspResult> StartOAuthProcess(string tokenName, string directoryId)
		{
			AddCorsHeaders();

			if (string.IsNullOrEmpty(directoryId))
			{
				return MissingParameter("directoryId", "directoryId parameter is missing");
			}

			try
			{
				UserDirectory dir = Watchdoc.Directories.GetDirectory(directoryId, true);
				// The URL of the PerformCodeExchange action is placed in the returned model, so
				// the client learns where to post the authorization code.
				string codeExchangeEndpoint = WatchdocRestApi.GetEndpointExternalUrl(this.Watchdoc, "RestServices", nameof(PerformCodeExchange), null);

				// The choice of provider depends only on the directory's AuthorityId string. Only
				// the Azure provider also receives the context. Directories with any other
				// authority are rejected as not external.
				switch (dir.AuthorityId)
				{
					case "AZUREADAUTH":
					{
						OAuthCodeChallengeViewModel model = await AzureOAuthProvider.GenerateCodeChallenge(Watchdoc, dir, tokenName, Cancellation);
						model.CodeExchangeUri = codeExchangeEndpoint;
						return Json(model);
					}
					case "OIDCADAUTH":
					{
						OAuthCodeChallengeViewModel model = await OidcOauthProvider.GenerateCodeChallenge(dir, tokenName, Cancellation);
						model.CodeExchangeUri = codeExchangeEndpoint;
						return Json(model);
					}
					default:
						return InvalidParameter("directoryId", "The given directoryId parameter does not point to an external authentication provider.");
				}
			}
			catch (Exception ex)
			{
				// The exception text goes only to the debug log. The client gets a generic
				// message.
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"The given directoryId parameter is not a valid directory Id. Error is: {ex.Message}");
				}

				return InvalidParameter("directoryId", $"The given directoryId parameter is not a valid directory Id.");
			}
		}

		/// <summary>
		/// Second OAuth step. The JSON body needs directoryId, state, code and redirectUrl. The
		/// state value is the key for the secrets read from the JsonDbOAuthCodesTokens store.
		/// </summary>
		[HttpPost("~/1.0/oauth/performcodeexchange")]
		public async Task<DspResult> PerformCodeExchange()
		{
			AddCorsHeaders();

			JsonObject body;
			try
			{
				// When parsing throws, the error is logged, the raw body text is added to the log
				// at debug level, and the reply is built through Error(ApiError), which picks the
				// status from the error code.
				body = this.BodyAsJsonObject(required: false);
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Parsing error on {nameof(PerformCodeExchange)} request: [{ex.GetType().Name}] {ex.Message}");
				}

				if (Sioux.IsDebug && this.Request.HasBody)
				{
					string content = this.Request.GetBodyAsText();
					if (!string.IsNullOrEmpty(content))
					{
						Sioux.Debug(content);
					}
				}

				return Error(ApiError.MissingBody(ex.Message));
			}

			// Rejects both a missing object and a body that is the JSON null literal.
			if (body == null || body.IsNull)
			{
				return Error(ApiError.InvalidBody("Parsed body is null !"));				
			}

			string directoryId = body.Get<string>("directoryId", true);
			string state = body.Get<string>("state", true);
			string code = body.Get<string>("code", true);
			string redirectUrl = body.Get<string>("redirectUrl", true);

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Will try to find secret for state: {state}");
			}

			// Looks up the secrets stored under the state sent by the client, for use in the code
			// exchange below.
			OAuthCodeExchangeSecrets secrets = await Watchdoc.JsonDbOAuthCodesTokens.GetAsync<OAuthCodeExchangeSecrets>(state, Cancellation);

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Secret found for state: {state}. Will now perform code exchange for directory: {directoryId}");
			}

			UserDirectory directory = Watchdoc.Directories.GetDirectory(directoryId, true);

			switch (directory.AuthorityId)
			{
				// A failed exchange becomes a 500 carrying the provider's message, which may be
				// null. The access token is then used to read the user's details: a failure there
				// gives 401, and success returns the user principal name together with the access
				// token.
				case "AZUREADAUTH":
				{
					Renvolia.Authentication.AzureResponseModels.CodeExchangeResult response = await AzureOAuthProvider.PerformCodeExchange(directory, secrets, code, redirectUrl, Cancellation);
					if (response.HasFailed())
					{
						if (response.Error is {} err)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"The '{nameof(AzureOAuthProvider.PerformCodeExchange)}' method for failed with error: [#{err.Code}]:{err.Message}.");
							}
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"The '{nameof(AzureOAuthProvider.PerformCodeExchange)}' method for failed without retuning an error.");
							}
						}
						return Failed(HttpStatusCode.InternalServerError, response.Error?.Message);
					}

					Renvolia.Authentication.AzureResponseModels.UserInfosResult userInfo = await AzureOAuthProvider.GetUserInfos(directory, response.AccessToken, Cancellation);
					if (userInfo.HasFailed())
					{
						return Unauthorized();
					}
					return Json(new { userInfo.UserPrincipalName, response.AccessToken });
				}

				case "OIDCADAUTH":
					throw new NotImplementedException("OIDC is not implemented");
			}

			// Reached for any authority other than the two handled above.
			return InvalidParameter("directoryId", "The given directoryId parameter does not point to an external authentication provider.");
		}



		/// <summary>
		/// The domain "_" stands for the default directory. With a lookup flag of false,
		/// GetDirectory is followed by an explicit null check for unknown ids. Without a user, the
		/// whole directory cache is reset. With a user, only that user's entries are reset. Both
		/// paths log the caller's user agent and address at info level and reply 204.
		/// </summary>
		[HttpPost("~/1.0/directories/{domain}/resetcache")]
		public DspResult ResetCache(string domain, string user = null)
		{
			if (string.IsNullOrEmpty(domain))
				return MissingParameter("domain", "Domain is missing");

			if (domain == "_")
				domain = Watchdoc.Directories.DefaultDirectory;

			UserDirectory dir = Watchdoc.Directories.GetDirectory(domain, false);

			if (dir == null)
				return InvalidParameter("directory", "The user directory does not exist");

			if (string.IsNullOrEmpty(user))
			{
				if(Sioux.IsInfo) 
					Sioux.Info(String.Format("Reset ALL cache for directory {0}. Request made from userAgent: {1} from IpAdress: {2}", dir.Id, this.Request.UserAgent, this.Request.RemoteAddress));
				dir.Reset(false);
			}
			else
			{
				if(Sioux.IsInfo)
					Sioux.Info(String.Format("Reset cache for user '{0}' of directory {1}. Request made from userAgent: {2} from IpAdress: {3}",user, dir.Id, this.Request.UserAgent, this.Request.RemoteAddress));
				dir.ResetUserCache(user);
			}


			return DspResult.NoContent;
		}

		[HttpPost("~/services/login", Extensions = new string[] { ".xml", ".json" })]
		public DspResult Login()
		{
			return WatchdocRestApi.FailNotImplemented();
		}

		/// <summary>
		/// Looks up a user by login and either returns the URL of that user's action page as plain
		/// text or redirects to it. When the user is not found, it returns an empty body, or a 404
		/// when redirect is set.
		/// </summary>
		[HttpGetOrPost("~/services/users/find", Extensions = new string[] { ".xml", ".json" })]
		public DspResult ServicesUsersFind()
		{
			// check the supported mim-type
			string mimeType = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);

			// Content negotiation accepts only XML or JSON. Anything else gives 415 before any
			// parameter is read.
			if (mimeType == null)
			{
				return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			}

			// check the API version
			string strVersion = this.Request.Params.AsString("v", WatchdocRestApi.Version10);

			// retrieve request parameters
			string domain = this.Request.Params.AsString("domain");

			// A blank domain and "_" both fall back to the default directory.
			if (String.IsNullOrWhiteSpace(domain) || domain == "_")
				domain = Watchdoc.Directories.DefaultDirectory;

			bool redirect = this.Request.Params.AsBoolean("redirect");

			string action = this.Request.Params.AsString("action", null, false);

			if (string.IsNullOrEmpty(action))
				action = "details";

			string mode = this.Request.Params.AsString("mode", null, false);

			string[] includes = this.Request.Params.GetValues("includes");

			string[] excludes = this.Request.Params.GetValues("excludes");

			string username = this.Request.Params.AsString("login", null, false);

			if (username != null && username.IndexOf('\\') >= 0)
			{
				var components = username.Split('\\');
				domain = components[0];
				username = components[1];
				mode = "force";
			}

			// check the parameters
			if (strVersion != WatchdocRestApi.Version10)
			{
				return WatchdocRestApi.FailVersionNotSupported();
			}

			if (String.IsNullOrEmpty(username))
			{
				return MissingParameter("login");
			}

			UserDirectory dir = Watchdoc.Directories[domain];

			if (dir == null)
			{
				return InvalidParameter("domain", "The domain '" + domain + "' is missing");
			}

			// In proxy mode the lookup runs against the directory that this one aliases. The
			// domain variable keeps the requested name, which is still used to build the URL
			// below.
			if (mode == "proxy")
			{
				UserDirectory aliasedDir = !string.IsNullOrEmpty(dir.AliasedDirectory) ? Watchdoc.Directories[dir.AliasedDirectory] : null;
				if (aliasedDir == null)
				{
					return InvalidParameter("domain", "Target domain for directory '" + domain + "' is missing");
				}
				dir = aliasedDir;
			}

		   

			// check DSP directory

			try
			{
				// if the directory is in failed state, 
				if (dir.HasBreaker && dir.Breaker.IsFailed)
				{
					// return failed right now
					return Failed(HttpStatusCode.InternalServerError, String.Format("Unable to check the user: '{0}{1}{2}', the breaker of the directory '{3}' is open", dir.Id, '/', username, dir.Id));
				}

				// otherwise, test the directory, to detect the failed state, if it is the case
				dir.Test();
			}
			catch (Exception ex)
			{
				// An open breaker fails at once with 500, without contacting the directory.
				// Otherwise Test() is called, and any exception it throws becomes a 500 carrying
				// its message.
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while testing the connection to the directory " + dir.Id, ex);
				}
				return Error(ex, HttpStatusCode.InternalServerError, ex.Message);
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Trying to find the user: '" + username + "' in the domain '" + domain + "' into the directory '" + dir.Id + "'");
			}

			// proceed
			try
			{
				// The login passes a null password and allows disabled accounts, so it serves as
				// an existence lookup. The "disabled" and "expired" flags make a disabled or
				// expired account count as not found.
				var token = Renvolia.Authentication.Token.Create(null);
				bool disabled = this.Request.Params.AsBoolean("disabled");
				bool expired = this.Request.Params.AsBoolean("expired");

				//changed here to get the disable user
				if (this.Watchdoc.Authentication.Login(token, LoginOptions.AllowDisabledAccount, username, dir.Id, null))
				{
					if (token.AccountDisabled && (disabled))
					{
						return redirect ? Failed(HttpStatusCode.NotFound, "User Not Found") : Content(string.Empty, "text/plain");
					}
					else if (token.AccountExpired && (expired))
					{
						return redirect ? Failed(HttpStatusCode.NotFound, "User Not Found") : Content(string.Empty, "text/plain");
					}
					else
					{
						// The action URL is built from the domain, username, action and the
						// request's file extension, then mapped to a virtual path before it is
						// returned or redirected to.
						var url = this.Request.MapVirtualPath(RestApi10Controller.ComputeUserActionUrl(domain, username, action, this.Request.FileExtension));

						return redirect ? Redirect(url) : Content(url, "text/plain");
					}
				}
				else if (token.ErrorOccured)
				{
					// On a login error, the non-redirect reply is a 500 carrying the token's
					// error.
					return redirect ? Failed(HttpStatusCode.NotFound, "User Not Found") : Error(token.Error, HttpStatusCode.InternalServerError, token.Error.Message);
				}
				else
				{
					return redirect ? Failed(HttpStatusCode.NotFound, "User Not Found") : Content(string.Empty, "text/plain");
				}
			}
			catch (SecurityException)
			{
				// A SecurityException is reported the same way as an unknown user.
				return redirect ? Failed(HttpStatusCode.NotFound, "User Not Found") : Content(string.Empty, "text/plain");
			}
			catch (Exception ex)
			{
				if(Sioux.IsInfo)
					Sioux.Info(string.Format("Check user called from userAgent: {0} from IpAdress: {1} return: false", this.Request.UserAgent, this.Request.RemoteAddress));
				return Error(ex, HttpStatusCode.InternalServerError, ex.Message);
			}
		}

		[HttpGetOrPost("~/services/queues/find")]
		public DspResult ServicesQueuesFind()
		{
			// retrieve request parameters
	  		string strVersion = this.Request.Params.AsString("v", WatchdocRestApi.Version10);

			return WatchdocRestApi.FailNotImplemented();
		}



		/// <summary>
		/// Reads Password from the JSON body and logs in as root on "$MAINTENANCE" with auto-lock
		/// disabled. A failed login returns the token's error if one was recorded, and unauthorized
		/// otherwise. On success, the directories configuration node is passed through
		/// GetDescendantsPasswordDecipheredNode and returned as XML.
		/// </summary>
		[HttpPost("~/1.0/directories/getconfig")]
		public DspResult GetConfig()
		{
			var jsonBody = this.Request.GetBodyAsJson().AsObject(true);

			var masterPassword = jsonBody.Get<string>("Password");

			var token = Token.Create(null);
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.DisableAutoLock, "root", "$MAINTENANCE", masterPassword))
				{
					if(Sioux.IsWarning)
						Sioux.Warning("Attempt of retrieving directories config failed. Bad credentials.");

					if (token.ErrorOccured)
					{
						return Error(token.Error);
					}

					return WatchdocRestApi.FailUnAuthorized();
				}
			}
			catch (SecurityException)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Attempt of retrieving directories config failed. Bad credentials.");
				return WatchdocRestApi.FailUnAuthorized();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(ex.Message);
				return Error(ex);
			}

			var directoriesNode = this.Watchdoc.ConfigDirectories.Node;
			return Xml(Watchdoc.SecureConfig.GetDescendantsPasswordDecipheredNode(directoriesNode).OuterXml);
		}

		/// <summary>
		/// Uses the same login gate as GetConfig, applied to the stats configuration node.
		/// </summary>
		[HttpPost("~/1.0/stats/getconfig")]
		public DspResult GetStatsConfig()
		{
			var jsonBody = this.Request.GetBodyAsJson().AsObject(true);

			var masterPassword = jsonBody.Get<string>("Password");

			var token = Token.Create(null);
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.DisableAutoLock, "root", "$MAINTENANCE", masterPassword))
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Attempt of retrieving stats config failed. Bad credentials.");

					if (token.ErrorOccured)
					{
						return Error(token.Error);
					}

					return WatchdocRestApi.FailUnAuthorized();
				}
			}
			catch (SecurityException)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Attempt of retrieving stats config failed. Bad credentials.");
				return WatchdocRestApi.FailUnAuthorized();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(ex.Message);
				return Error(ex);
			}

			var statsNode = this.Watchdoc.ConfigStats.Node;
			return Xml(Watchdoc.SecureConfig.GetDescendantsPasswordDecipheredNode(statsNode).OuterXml);
		}



		/// <summary>
		/// Uses the same login gate, applied to the "config" child of the "notifications"
		/// configuration node. If the child is missing, SelectSingleNode returns null before the
		/// conversion is called.
		/// </summary>
		[HttpPost("~/1.0/smtp/getconfig")]
		public DspResult GetSMTPConfig()
		{
			var jsonBody = this.Request.GetBodyAsJson().AsObject(true);

			var masterPassword = jsonBody.Get<string>("Password");

			var token = Token.Create(null);
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.DisableAutoLock, "root", "$MAINTENANCE", masterPassword))
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Attempt of retrieving directories config failed. Bad credentials.");

					if (token.ErrorOccured)
					{
						return Error(token.Error);
					}

					return WatchdocRestApi.FailUnAuthorized();
				}
			}
			catch (SecurityException)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Attempt of retrieving directories config failed. Bad credentials.");
				return WatchdocRestApi.FailUnAuthorized();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(ex.Message);
				return Error(ex);
			}

			var smtpNode = this.Watchdoc.GetConfigNode("notifications").SelectSingleNode("config");
			return Xml(Watchdoc.SecureConfig.GetDescendantsPasswordDecipheredNode(smtpNode).OuterXml);
		}



		/// <summary>
		/// Here the datasource lookup sits inside the try block, so the MissingMemberException
		/// thrown for a missing DS_BILLINGCODES datasource is caught by the general handler and
		/// returned through Error(ex).
		/// </summary>
		[HttpPost("~/1.0/billingcodes/getconfig")]
		public DspResult GetBillingCodesConfig()
		{
			var jsonBody = this.Request.GetBodyAsJson().AsObject(true);

			var masterPassword = jsonBody.Get<string>("Password");

			var token = Token.Create(null);
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.DisableAutoLock, "root", "$MAINTENANCE", masterPassword))
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Attempt of retrieving analytical codes config failed. Bad credentials.");

					if (token.ErrorOccured)
					{
						return Error(token.Error);
					}

					return WatchdocRestApi.FailUnAuthorized();
				}

				var datasourcesNode = Watchdoc.SecureConfig.GetDescendantsPasswordDecipheredNode(this.Watchdoc.ConfigRoot.SelectSingleNode("datasources/datasource[@id=\"DS_BILLINGCODES\"]"));
				if (datasourcesNode == null)
					throw new MissingMemberException("Missing the datasource DS_BILLINGCODES in the config file");

				return Xml(datasourcesNode.OuterXml);
			}
			catch (SecurityException)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Attempt of retrieving analytical codes config failed. Bad credentials.");
				return WatchdocRestApi.FailUnAuthorized();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(ex.Message);
				return Error(ex);
			}
		}


		/// <summary>
		/// The signed-body check must pass before the body is read for DirectoryId, UserId,
		/// UserAlias and the optional UserInfos.
		/// </summary>
		[HttpPost("~/1.0/puk/getorcreate")]
		public DspResult GetOrCreatePuk()
		{
			DspResult result = AuthenticateRequest();
			if (result != null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Attempt to get or create PUK failed. Bad credentials.");
				}
				return result;
			}

			JsonObject jsonBody = this.Request.GetBodyAsJson().AsObject(true);

			string directoryId = jsonBody.Get<string>("DirectoryId", true);
			string userId = jsonBody.Get<string>("UserId", true);
			string userAlias = jsonBody.Get<string>("UserAlias", true);
			JsonValue userInfos = jsonBody["UserInfos"];

			var token = Token.Create(null);

			try
			{
				// The direct cast throws if the "SQLPUKAUTH" authority is of another type. The
				// general catch below turns that into an error reply.
				var pukAuthority = (SqlPukAuthority) this.Watchdoc.Authentication.GetAuthority("SQLPUKAUTH");
				if (pukAuthority == null)
				{
					return BadRequest("The authority of the PUK directory does not exists.");
				}

				var directory = this.Watchdoc.Directories.GetDirectory(directoryId, false);
				if (directory == null)
				{
					return BadRequest($"The directory '{directoryId}' does not exists.");
				}

				// UserId must be a GUID string, or Guid.Parse throws and the general catch reports
				// it. UserInfos, when present, is passed on as its JSON text, and null otherwise.
				var sliceUserId = Slice.FromGuid(Guid.Parse(userId));

				string puk = pukAuthority.CreatePukIfNeeded(directory, userAlias, null, sliceUserId, userInfos?.ToString());

				return Json(new { PUK = puk });
			}
			catch (SecurityException)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Attempt to get or create PUK failed. Bad credentials.");
				return WatchdocRestApi.FailUnAuthorized();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(ex.Message);
				return Error(ex);
			}
		}

		/// <summary>
		/// A status of 0 means the status is derived from the error code: ServerError, ConfigError
		/// and unknown codes give 500, AuthenticationError gives 401, InvalidRequest and
		/// InvalidOperation give 400, and RestApiDisabled gives 403. The error is serialized under
		/// an "error" property.
		/// </summary>
		private DspJsonResult Error(ApiError error, HttpStatusCode statusCode = 0)
		{
			if (statusCode == 0)
			{
				switch (error.Code)
				{
					case ApiErrorCode.ServerError:
						statusCode = HttpStatusCode.InternalServerError;
						break;
					case ApiErrorCode.AuthenticationError:
						statusCode = HttpStatusCode.Unauthorized;
						break;
					case ApiErrorCode.InvalidRequest:
						statusCode = HttpStatusCode.BadRequest;
						break;
					case ApiErrorCode.InvalidOperation:
						statusCode = HttpStatusCode.BadRequest;
						break;
					case ApiErrorCode.ConfigError:
						statusCode = HttpStatusCode.InternalServerError;
						break;
					case ApiErrorCode.RestApiDisabled:
						statusCode = HttpStatusCode.Forbidden;
						break;
					default:
						statusCode = HttpStatusCode.InternalServerError;
						break;
				}
			}
			this.Response.StatusCode = statusCode;
			return Json(new { error }, JsonSettings);
		}
	}
}
