/*
 * Handles a user-authorize call from a device. It first requires a valid device refresh token in
 * the bearer header. It then confirms the user's identity through the requested source: a user
 * refresh ticket, a Google or Azure access token checked against their userinfo services, an OIDC
 * directory's userinfo endpoint, a password, or a login code. Each successful branch leaves a
 * logged-in Token in the shared `token` variable, which the common tail reads. The tail issues a
 * device-bound refresh ticket unless the presented one is still fresh, builds a map of service
 * endpoints and an identicon URL, and returns a UserAuthorizeResponse.
 */
#pragma warning restore IDE0060

// ReSharper disable UseDeconstructionOnParameter

namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Security;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Authentification.OAuthModels.ResponseModels.OIDC;
	using Renvolia.Crypto.AuthTickets;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Web;
	using Renvolia.Web.Client;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using NodaTime.Text;

    #region Controller ...

    public partial class PrintApiController10 : MvcPerformanceController
	{

		#region Session ...

		/// <summary>
		/// Returns early with MissingParameter, InvalidParameter, Unauthorized, Forbidden or
		/// MakeError results on any failed check. The NTLM and NEGOCIATE sources, and a missing
		/// directory configuration, throw instead of returning a result, so those exceptions leave
		/// the action. On success it returns the payload through Success, using the same response
		/// settings `rs` that TryParseRequest produced.
		/// </summary>
		public async Task<DspResult> userAuthorize([ImpliedParameterSet("userAuthorize", Include = "source, token, user{account,password,token,directoryId,email,sub}")] UserAuthorize request)
		{
			// CORS headers are added before any early return, so error results carry them as well.
			this.AddCorsHeaders();

			if (PrintApiController10.Sioux.IsDebug) PrintApiController10.Sioux.Debug($"PrintAPI['userAuthorize'] called from client at {this.Request.RemoteAddress}");

			// TryParseRequest replaces `request` with the parsed body; `rs` is kept for MakeError
			// and Success further down.
			if (!this.TryParseRequest(nameof(userAuthorize), out request, out var early, out _, out var rs)) return early;

			var source = request.Source;
			// Source and user are checked before the bearer token is read, so a malformed request
			// gets a parameter error rather than a 401.
			if (string.IsNullOrWhiteSpace(source))
			{
				return this.MissingParameter("userAuthorize.source");
			}
			if (request.User == null)
			{
				return this.MissingParameter("userAuthorize.user");
			}

			// We need valid Device Refresh Token in order to authorize
			var refreshToken = this.GetBearerToken(request.Token);
			// A null or empty bearer token gives a 401 before any decoding is attempted.
			if (string.IsNullOrEmpty(refreshToken))
			{
				if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Missing required Bearer Token from client at {this.Request.RemoteAddress}");
				return this.Unauthorized();
			}

			// There should be a required Device Refresh Token section
			var now = this.Clock.GetCurrentInstant();
			// `now` is read once and reused for both token decodes, the expiry check, the lifetime
			// ratio and the new ticket, so all of them judge against the same instant. `ex` can be
			// null when decoding fails without an exception, which is why there are two log
			// variants.
			if (!this.TryDecodeRefreshToken(refreshToken, now, out var deviceRefreshToken, out var ex))
			{
				if (ex != null)
				{
					if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Failed to decode Bearer Token from client at {this.Request.RemoteAddress}: [{ex.GetType().Name}] {ex.Message}");
				}
				else
				{
					if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Failed to decode Bearer Token from client at {this.Request.RemoteAddress}");
				}
				return this.Unauthorized();
			}

			// The DeviceId is required because the REFRESH_TOKEN branch compares against it and
			// the new ticket issued at the end is bound to it.
			if (string.IsNullOrWhiteSpace(deviceRefreshToken.DeviceId))
			{
				if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Decoded Refresh Token '{deviceRefreshToken.Serial}' from client at {this.Request.RemoteAddress} is missing required DeviceId");
				return this.Unauthorized();
			}

			if (PrintApiController10.Sioux.IsVerbose) PrintApiController10.Sioux.Verbose($"Performing '{source}' user validation for Device Refresh Token '{deviceRefreshToken.Serial}' from device {deviceRefreshToken.DeviceId} at {this.Request.RemoteAddress}");

			// Only the REFRESH_TOKEN branch can set `hasRefreshToken`; when it is true, no new
			// ticket is issued and the response Token stays null. Every branch that reaches the
			// code after the switch assigns `token`.
			var hasRefreshToken = false;
			Token token = null!;
			// The switch uses exact, case-sensitive string matching, so "google" falls through to
			// the default branch.
			switch (source)
			{
				case "REFRESH_TOKEN":
				{
					if (string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.MissingParameter("userAuthorize.user.token");
					}

					AuthTicket userRefreshToken;
					try
					{
						// DecodeRefreshToken throws on failure, unlike TryDecodeRefreshToken; any
						// exception it raises becomes a 401.
						userRefreshToken = this.DecodeRefreshToken(request.User.Token, now);
					}
					catch (Exception x)
					{
						if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Failed to decode Refresh Token from device at {this.Request.RemoteAddress}: [{TypeHelper.GetFriendlyName(x.GetType())}] {x.Message}");
						return this.Unauthorized();
					}

					// A ticket without ExpiresAt is compared as `now < now`, which is false, so it
					// passes this check. A ticket whose ExpiresAt is one second before `now` is
					// rejected.
					if ((userRefreshToken.ExpiresAt ?? now) < now)
					{
						return this.Unauthorized();
					}

					if (string.IsNullOrWhiteSpace(userRefreshToken.UserId))
					{
						return this.Unauthorized();
					}

					// The ordinal comparison ties the user ticket to the device that presents it;
					// a ticket copied to another device gets a 401.
					if (!string.Equals(userRefreshToken.DeviceId, deviceRefreshToken.DeviceId, StringComparison.Ordinal))
					{
						if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Refresh Token of user '{userRefreshToken.UserId}' was issued for device {userRefreshToken.DeviceId} but presented by device {deviceRefreshToken.DeviceId} at {this.Request.RemoteAddress}");
						return this.Unauthorized();
					}

					// The ticket's UserId is split into directory and account for Login, which
					// receives no secret here because the ticket itself is the proof.
					Token.ParseAccount(userRefreshToken.UserId, out var domain, out var account);

					token = Token.Create();

					try
					{
						var ok = this.Watchdoc.Authentication.Login(token, LoginOptions.None, account, domain);
						if (!ok)
						{
							return this.Unauthorized();
						}
					}
					catch (Exception x)
					{
						if (PrintApiController10.Sioux.IsWarning) PrintApiController10.Sioux.Warning($"Failed to validate Refresh Token of user '{userRefreshToken.UserId}' for device {userRefreshToken.DeviceId} at {this.Request.RemoteAddress} login failed: [{x.GetType().Name}] {x.Message}");
						return this.Unauthorized();
					}

					// A ratio at or below 0.75 keeps the presented ticket, and no new one is
					// issued. For example, 0.75 keeps it, while 0.76 lets the tail issue a
					// replacement.
					if (PrintApiController10.ElapsedLifetimeRatio(userRefreshToken, now) <= 0.75)
					{
						if (PrintApiController10.Sioux.IsInfo) PrintApiController10.Sioux.Info($"User '{userRefreshToken.UserId}' still has a valid and unexpired Refresh Token{(userRefreshToken.ExpiresAt != null ? $" expiring {userRefreshToken.ExpiresAt}" : null)} for device {userRefreshToken.DeviceId} at {this.Request.RemoteAddress}.");
						hasRefreshToken = true;
					}
					else
					{
						if (PrintApiController10.Sioux.IsInfo) PrintApiController10.Sioux.Info($"User '{userRefreshToken.UserId}' still has a valid Refresh Token{(userRefreshToken.ExpiresAt != null ? $" expiring {userRefreshToken.ExpiresAt}" : null)} for device {userRefreshToken.DeviceId} at {this.Request.RemoteAddress}, but it will expire soon and must be replaced by a new one.");
					}

					break;
				}

				case "GOOGLE":
				{
					if (string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.MissingParameter("userAuthorize.user.token");
					}

					// `using var` disposes the client when the case block ends. No proxy is used,
					// and the allowed SSL protocols come from the server configuration.
					using var api = new DspWebClient(new Uri("https://www.googleapis.com"), proxy: null) { SecureProtocols = this.Watchdoc.ServerSslProtocols };

					// The user's access token is forwarded as a bearer token, and the call is
					// awaited with the request's cancellation token.
					var res = await api.GetJsonAsync("/oauth2/v3/userinfo?alt=json", new DspSettings.GetJson() { Authorization = $"Bearer {request.User.Token}" }, this.Cancellation);
					// Any status other than 200, including server errors, is treated as an invalid
					// token and gives a 401.
					if (res.Response.StatusCode != System.Net.HttpStatusCode.OK)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Google OAuth endpoint: {(int) res.Response.StatusCode} {res.Response.ReasonPhrase}");
						return this.Unauthorized();
					}
					if (!res.Response.IsJsonBody)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Google OAuth endpoint: server returned '{res.Response.ContentType}' instead of expected JSON payload.");
						return this.Unauthorized();
					}

					JsonObject body;
					try
					{
						// `required: true` makes the parse throw when no object is present; that
						// exception, like malformed JSON, becomes a 401.
						body = res.ResultAsJsonObject(required: true);
					}
					catch (Exception x)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Google OAuth endpoint: could not parse the returned JSON payload. [{x.GetType().Name}] {x.Message}");
						return this.Unauthorized();
					}

					var id = body.Get<string>("sub");
					var email = body.Get<string>("email");

					if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(email))
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Google OAuth endpoint: JSON payload is missing some required field.");
						return this.Unauthorized();
					}

					// The returned `sub` must equal request.User.Account exactly, using ordinal
					// string equality; the email is only used for the directory lookup.
					if (id != request.User.Account)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Token is valid for '{email}' but seems to be for a different user id? ({id} != {request.User.Account}.");
						return this.Unauthorized();
					}

					token = Token.Create();

					// We have to lookup the email
					// => look for user's Organization login by email
					var logonDomain = this.Watchdoc.Authentication.GetDirectory(this.Watchdoc.Authentication.DefaultDirectory);
					if (logonDomain == null)
					{
						throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");
					}
					string userLoginForEmail;
					try
					{
						// A search exception gives a 401, while an empty result gives a 403. This
						// separates an unusable lookup from a valid token whose email matches no
						// user.
						userLoginForEmail = logonDomain.SearchByEmail(email);
					}
					catch (Exception x)
					{
						PrintApiController10.Sioux.Error($"Failed to find user with email '{email}' in directory {logonDomain.Id}: [{x.GetType().Name}] {x.Message}");
						return this.Unauthorized();
					}

					if (string.IsNullOrWhiteSpace(userLoginForEmail))
					{
						if (PrintApiController10.Sioux.IsAudit) PrintApiController10.Sioux.Audit($"Could not find any user with email '{email}' in directory {logonDomain.Id}!", true);
						return this.Forbidden();
					}

					// A Login exception is captured rather than rethrown. If there is none, the
					// token's own Error is used instead. A null or SecurityException error gives a
					// 401; any other error gives an internal_error result. The branches below
					// repeat the same pattern.
					Exception loginError = null;
					bool loginSuccess;
					try
					{
						loginSuccess = this.Watchdoc.Authentication.Login(token, LoginOptions.None, userLoginForEmail, logonDomain.Id);
					}
					catch (Exception x)
					{
						loginError = x;
						loginSuccess = false;
					}

					// Login can return true while still flagging `token.ErrorOccured`; both cases
					// count as a failed login.
					if (!loginSuccess || token.ErrorOccured)
					{
						if (loginError == null)
						{
							loginError = token.Error;
						}

						if (loginError == null || loginError is SecurityException)
						{
							PrintApiController10.Sioux.Error($"Could not login user '{userLoginForEmail}' ('{email}') using GOOGLE validation: [{loginError?.GetType().Name}] {loginError?.Message}");
							return this.Unauthorized();
						}
						else
						{
							PrintApiController10.Sioux.Error($"Failed to login user '{userLoginForEmail}' ('{email}') using GOOGLE validation: [{loginError.GetType().Name}] {loginError.Message}");
							return this.MakeError(rs, "internal_error", "An internal error occurred while performing the authentication.");
						}
					}

					break;
				}

				case "AZURE":
				{
					if (string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.MissingParameter("userAuthorize.user.token");
					}

					if (PrintApiController10.Sioux.IsDebug) PrintApiController10.Sioux.Debug($"Veryfing access token for user {request.User.Account} with Azure OAuth endpoint...");
					// Only CRLF pairs are removed, so a lone "\n" stays. The stripped value is
					// written back into request.User.Token, so the bearer header and the log lines
					// below use it.
					request.User.Token = request.User.Token.Replace("\r\n", "");

					// All good we have an access token i can check against the Azure API
					using var api = new DspWebClient(new Uri("https://graph.microsoft.com"), proxy: null) { SecureProtocols = this.Watchdoc.ServerSslProtocols };
					var res = await api.GetJsonAsync("/v1.0/me", new DspSettings.GetJson() { Authorization = $"Bearer {request.User.Token}" }, this.Cancellation);

					if (res.Response.StatusCode != System.Net.HttpStatusCode.OK)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Azure OAuth endpoint: {(int) res.Response.StatusCode} {res.Response.ReasonPhrase}");
						return this.Unauthorized();
					}
					if (!res.Response.IsJsonBody)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Azure OAuth endpoint: server returned '{res.Response.ContentType}' instead of expected JSON payload.");
						return this.Unauthorized();
					}

					JsonObject body;
					try
					{
						body = res.ResultAsJsonObject(required: true);
					}
					catch (Exception x)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Azure OAuth endpoint: could not parse the returned JSON payload. [{x.GetType().Name}] {x.Message}");
						return this.Unauthorized();
					}

					// Here `email` holds the Graph "id" field and `id` holds request.User.Email.
					// The Email value is only required to be non-blank, and the Graph "id" must
					// equal request.User.Sub.
					var email = body.Get<string>("id");
					var id = request.User.Email;

					if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(id))
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for '{request.User.Account}' with Azure OAuth endpoint: JSON payload is missing some required field.");
						return this.Unauthorized();
					}

					if (email != request.User.Sub)
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Token is valid for '{id}' but seems to be for a different user id? ({email} != {request.User.Sub}.");
						return this.Unauthorized();
					}

					token = Token.Create();

					// Login runs in the default directory, with the Graph "id" value (`email`) as
					// the account name and no secret.
					var dir = this.Watchdoc.Authentication.GetDirectory(this.Watchdoc.Authentication.DefaultDirectory);
					if (dir == null)
					{
						throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");
					}

					Exception loginError = null;
					bool loginSuccess;
					try
					{
						loginSuccess = this.Watchdoc.Authentication.Login(token, LoginOptions.None, email, dir.Id);
					}
					catch (Exception x)
					{
						loginError = x;
						loginSuccess = false;
					}

					if (!loginSuccess || token.ErrorOccured)
					{
						if (loginError == null)
						{
							loginError = token.Error;
						}

						if (loginError == null || loginError is SecurityException)
						{
							PrintApiController10.Sioux.Error($"Could not login user '{id}' ('{id}') using Azure validation: [{loginError?.GetType().Name}] {loginError?.Message}");
							return this.Unauthorized();
						}
						else
						{
							PrintApiController10.Sioux.Error($"Failed to login user '{id}' ('{id}') using Azure validation: [{loginError.GetType().Name}] {loginError.Message}");
							return this.MakeError(rs, "internal_error", "An internal error occurred while performing the authentication.");
						}
					}

					break;
				}

				case "OIDC":
				{
					if (string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.MissingParameter("userAuthorize.user.token");
					}

					// OIDC needs all three of token, DirectoryId and Account; DirectoryId selects
					// the directory whose configuration holds the OIDC endpoints.
					if (string.IsNullOrWhiteSpace(request.User.DirectoryId))
					{
						return this.MissingParameter("userAuthorize.user.directoryId");
					}

					if (string.IsNullOrWhiteSpace(request.User.Account))
					{
						return this.MissingParameter("userAuthorize.user.account");
					}

					var accessToken = request.User.Token.Replace("\r\n", "");
					var domain = request.User.DirectoryId;
					var account = request.User.Account;

					var logonDomain = this.Watchdoc.Authentication.GetDirectory(domain);
					if (logonDomain == null)
					{
						throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");
					}

					// The userinfo endpoint is cached in the directory's property bag under
					// "oidc_user_endpoint". The first call runs discovery and stores the result,
					// and later calls skip discovery.
					var userDiscoveryEndPoint = logonDomain["oidc_user_endpoint"] as string;
					if (string.IsNullOrEmpty(userDiscoveryEndPoint))
					{
						if (string.IsNullOrEmpty(logonDomain.OidcDiscoveryUrl))
						{
							throw new InvalidOperationException("Internal configuration error: OidcDiscoveryUrl is missing.");
						}

						if (PrintApiController10.Sioux.IsDebug) PrintApiController10.Sioux.Debug($"Calling discovery endpoint: '{logonDomain.OidcDiscoveryUrl}' of directory '{logonDomain.Id}' to get the user endpoint.");

						using var discoApi = new DspWebClient(new Uri(logonDomain.OidcDiscoveryUrl), proxy: null) { SecureProtocols = this.Watchdoc.ServerSslProtocols };
						// The discovery document is fetched without an Authorization header.
						var discoRes = await discoApi.GetJsonAsync(logonDomain.OidcDiscoveryUrl, this.Cancellation);

						// HandleTokenValidationResponseResult yields null for an error response.
						// The OidcDiscoveryResult built from it then reports HasFailed, which
						// gives an external_error result rather than a 401.
						var dicoBody = new OidcDiscoveryResult(this.HandleTokenValidationResponseResult(discoRes, account));
						if (dicoBody.HasFailed())
						{
							if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"The discovery endpoint '{logonDomain.OidcDiscoveryUrl}' of directory: '{logonDomain.Id}' did not respond correctly. Could not verify user: '{request.User.Account}'");
							return this.MakeError(rs, "external_error", $"The discovery endpoint '{logonDomain.OidcDiscoveryUrl}' of directory: '{logonDomain.Id}' did not respond correctly. Could not verify user: '{request.User.Account}'.");
						}

						logonDomain["oidc_user_endpoint"] = dicoBody.UserinfoEndpoint;
						userDiscoveryEndPoint = dicoBody.UserinfoEndpoint;
					}

					if (PrintApiController10.Sioux.IsDebug) PrintApiController10.Sioux.Debug($"Veryfing access token for user '{logonDomain.Id}/{request.User.Account}' on endpoint: '{userDiscoveryEndPoint}'.");

					using var api = new DspWebClient(new Uri(userDiscoveryEndPoint), proxy: null) { SecureProtocols = this.Watchdoc.ServerSslProtocols };
					var res = await api.GetJsonAsync(userDiscoveryEndPoint, new DspSettings.GetJson() { Authorization = $"Bearer {accessToken}" }, this.Cancellation);

					var body = this.HandleTokenValidationResponseResult(res, account);
					if (body == null)
					{
						// we retreived an error response and handled it already, we just, need to play by the standard here
						return DspResult.Unauthorized;
					}

					// Here `email` holds the "sub" claim and `id` holds the "email" claim. Both
					// are required, and `id` is the account name passed to Login.
					var email = body.Get<string>("sub");
					var id = body.Get<string>("email");

					if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(id))
					{
						if (PrintApiController10.Sioux.IsError) PrintApiController10.Sioux.Error($"Failed to validate access token for user '{logonDomain.Id}/{account}' on endpoint: {userDiscoveryEndPoint}. Error: JSON payload is missing some required field.");
						return this.Unauthorized();
					}

					if (PrintApiController10.Sioux.IsDebug) PrintApiController10.Sioux.Debug($"Successfully validate the access token for user '{logonDomain.Id}/{account}'.");

					token = Token.Create();
					// `logonDomain` is reassigned to the default directory, so login and the log
					// lines below use the default directory's Id, not the one chosen by
					// DirectoryId. The access token is passed to Login as the secret.
					logonDomain = this.Watchdoc.Authentication.GetDirectory(this.Watchdoc.Authentication.DefaultDirectory);
					if (logonDomain == null)
					{
						throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");
					}

					Exception loginError = null;
					bool loginSuccess;
					try
					{
						loginSuccess = this.Watchdoc.Authentication.Login(token, LoginOptions.None, id, logonDomain.Id, accessToken);
					}
					catch (Exception x)
					{
						loginError = x;
						loginSuccess = false;
					}

					if (!loginSuccess || token.ErrorOccured)
					{
						if (loginError == null)
						{
							loginError = token.Error;
						}

						if (loginError == null || loginError is SecurityException)
						{
							PrintApiController10.Sioux.Error($"Could not login user '{id}' ('{id}') in directory {logonDomain.Id}: [{loginError?.GetType().Name}] {loginError?.Message}");
							return this.Unauthorized();
						}
						else
						{
							PrintApiController10.Sioux.Error($"Failed to login user '{id}' ('{id}') in directory {logonDomain.Id}: [{loginError.GetType().Name}] {loginError.Message}");
							return this.MakeError(rs, "internal_error", "An internal error occurred while performing the authentication.");
						}
					}

					break;
				}

				case "LOGIN_PASSWORD":
				case "PASSWORD":
				{
					// Password login requires an account and a password and rejects a token, so a
					// request cannot mix the two methods.
					if (string.IsNullOrWhiteSpace(request.User.Account))
					{
						return this.MissingParameter("userAuthorize.user.account");
					}

					if (!string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.InvalidParameter("userAuthorize.user.token", "Password authentication does not except a token");
					}

					if (string.IsNullOrWhiteSpace(request.User.Password))
					{
						return this.MissingParameter("userAuthorize.user.password");
					}

					// An account given without a directory part falls back to the default
					// directory.
					Token.ParseAccount(request.User.Account, out var domain, out var account);
					if (string.IsNullOrEmpty(domain))
					{
						domain = this.Watchdoc.Authentication.DefaultDirectory;
					}

					token = Token.Create();
					Exception loginError = null;
					bool loginSuccess;
					try
					{
						loginSuccess = this.Watchdoc.Authentication.Login(token, LoginOptions.Basic, account, domain, request.User.Password);
					}
					catch (Exception x)
					{
						loginError = x;
						loginSuccess = false;
					}

					if (!loginSuccess || token.ErrorOccured)
					{
						if (loginError == null)
						{
							loginError = token.Error;
						}

						if (loginError == null || loginError is SecurityException)
						{
							PrintApiController10.Sioux.Error($"Could not login user '{domain}\\{account}' using PASSWORD validation: [{loginError?.GetType().Name}] {loginError?.Message}");
							return this.Unauthorized();
						}
						else
						{
							PrintApiController10.Sioux.Error($"Failed to login user '{domain}\\{account}' using PASSWORD validation: [{loginError.GetType().Name}] {loginError.Message}");
							return this.MakeError(rs, "internal_error", "An internal error occurred while performing the authentication.");
						}
					}

					// When the login landed in a sub-directory of a MetaAuthority default
					// directory, the token is aliased. For a transitive aggregate, only the alias
					// fields change. Otherwise the domains are swapped: with default "ALL",
					// sub-directory "HR" and name "bob", Domain becomes "ALL", Account becomes
					// "ALL\bob", and AliasedDomain becomes "HR".
					if (token.Domain != this.Watchdoc.Authentication.DefaultDirectory)
					{
						var aggregateDir = this.Watchdoc.Authentication.GetDirectory(this.Watchdoc.Authentication.DefaultDirectory);
						if (aggregateDir?.Authority is MetaAuthority metaAuthority)
						{
							if (MetaAuthority.GetSubDirectories(aggregateDir).Any(subDir => subDir.Id == token.Domain))
							{
								if (MetaAuthority.IsTransitiveDomain(aggregateDir))
								{
									token.AliasedDomain = aggregateDir.Id;
									token.AliasedAccount = token.Name;
								}
								else
								{
									token.AliasedDomain = token.Domain;
									token.AliasedAccount = token.Name;
									token.Domain = aggregateDir.Id;
									token.Account = aggregateDir.Id + "\\" + token.Name;
								}
							}
						}
					}

					break;
				}

				case "LOGIN_CODE": // some 9.5 PB has been distributed with a typo, we need to keep supporting it
				case "LOGINCODE":
				{
					if (string.IsNullOrWhiteSpace(request.User.Account))
					{
						return this.MissingParameter("userAuthorize.user.account");
					}

					if (!string.IsNullOrWhiteSpace(request.User.Token))
					{
						return this.InvalidParameter("userAuthorize.user.token", "Password authentication does not except a token");
					}

					if (string.IsNullOrWhiteSpace(request.User.Password))
					{
						return this.MissingParameter("userAuthorize.user.password");
					}

					// Unlike PASSWORD, an empty directory part is passed to Login as parsed, with
					// no default-directory fallback.
					Token.ParseAccount(request.User.Account, out var domain, out var account);
					token = Token.Create();
					Exception loginError = null;
					var loginSuccess = false;
					try
					{
						loginSuccess = this.Watchdoc.Authentication.Login(token, LoginOptions.Basic, account, domain, request.User.Password);
					}
					catch (Exception x)
					{
						loginError = x;
						loginSuccess = false;
					}

					// A successful Login is not enough here; the token's PinCode must also equal
					// the submitted password. A mismatch sets `loginSuccess` to false, which leads
					// to a 401 unless an error was recorded.
					if (loginSuccess)
					{ // Now verify the pin:
						if (token.PinCode != request.User.Password)
						{
							loginSuccess = false;
						}
					}

					if (!loginSuccess || token.ErrorOccured)
					{
						if (loginError == null)
						{
							loginError = token.Error;
						}

						if (loginError == null || loginError is SecurityException)
						{
							PrintApiController10.Sioux.Error($"Could not login user '{domain}\\{account}' using LOGINCODE validation: [{loginError?.GetType().Name}] {loginError?.Message}");
							return this.Unauthorized();
						}
						else
						{
							PrintApiController10.Sioux.Error($"Failed to login user '{domain}\\{account}' using LOGINCODE validation: [{loginError.GetType().Name}] {loginError.Message}");
							return this.MakeError(rs, "internal_error", "An internal error occurred while performing the authentication.");
						}
					}

					break;
				}

				// These sources throw NotImplementedException, which leaves the action instead of
				// becoming an error result.
				case "NTLM":
					throw new NotImplementedException("NTLM auth not implemented");

				case "NEGOCIATE":
					throw new NotImplementedException("Negociate auth not implemented");

				default:
				{
					return this.InvalidParameter("userAuthorize.source", "Specified source is not supported. Currently supported sources are 'GOOGLE', 'PASSWORD' and 'CODE'.");
				}
			}

			// `token` is assigned at this point, because every case that does not return either
			// assigns it or throws.
			if (PrintApiController10.Sioux.IsInfo) PrintApiController10.Sioux.Info($"Confirmed user identity for '{token.Account}' ({token.EMail ?? "<no-email>"}) via source '{source}' on device {deviceRefreshToken.DeviceId} at {this.Request.RemoteAddress}");

			string? refreshTicket = null;
			if (!hasRefreshToken)
			{
				// The new ticket binds token.Account to the DeviceId of the device refresh token
				// and uses the same `now`.
				var deviceRefreshTicket = this.CreateRefreshTicket(now, token.Account, deviceRefreshToken.DeviceId);
				if (PrintApiController10.Sioux.IsVerbose) PrintApiController10.Sioux.Verbose($"Created new Refresh Token '{deviceRefreshTicket.Serial}' for user {deviceRefreshTicket.UserId} from device {deviceRefreshTicket.DeviceId} (exp={deviceRefreshTicket.ExpiresAt})");
				refreshTicket = this.EncodeRefreshToken(deviceRefreshTicket);
			}

			// Each service key maps to a one-element array holding the absolute URL of the
			// matching action on the current server.
			var services = new Dictionary<string, string[]>();
			services["map"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.Map)))];
			services["locationDetect"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.LocationDetect)))];
			services["deviceLookup"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.DeviceLookup)))];
			services["deviceFavorites"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.DeviceFavorites)))];
			services["userProfile"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.UserProfile)))];
			services["userStats"] = [this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.UserStats)))];
			if (this.TryGetPrintApiPerformanceTracker(out var printApiPerformanceTracker))
			{
				// devicesRedirections is added only for "Windows Client" trackers whose
				// DeviceVersion compares at or below "7.0.4377" as a string. The comparison goes
				// character by character, so "7.0.10000" counts as below because '1' sorts before
				// '4'.
				if (string.Equals(printApiPerformanceTracker.DeviceType, "Windows Client", StringComparison.OrdinalIgnoreCase) && string.Compare(printApiPerformanceTracker.DeviceVersion, "7.0.4377") <= 0)
				{
					services.Add("devicesRedirections", new string[] { this.GetCurrentServerEndpoint(this.ActionUrl(nameof(this.DevicesRedirections))) });
				}
			}

			if (PrintApiController10.Sioux.IsInfo) PrintApiController10.Sioux.Info($"User[{token.Account}] successfully logged in");

			#region [!] Generate Identicon

			// The identicon URL points at the API's own identicon route and carries the account,
			// full name and a fixed usage value in its query string.
			IDictionary<string, string> parameters_for_identicon = new Dictionary<string, string>() {
				{"account", token.Account},
				{"fullName", token.FullName},
				{"usage", "chromeExtension"}
			};

			var identicon_uri = new Uri(UrlUtility.Combine(WatchdocRestApi.GetApiUrl(this.Watchdoc!), "/print/1.0/identicon")).ToString();
			// `parameters_for_identicon` is always non-null here, so the query string is always
			// formatted and packed onto the URL.
			var c = parameters_for_identicon != null ? UrlUtility.FormatQueryString(parameters_for_identicon) : null;
			identicon_uri = UrlUtility.PackQuery(identicon_uri, c);

			#endregion

			var res10 = new UserAuthorizeResponse
			{
				Account = token.Account,
				DisplayName = token.FullName,
				Email = token.EMail,
				Token = refreshTicket,
				Customers = new List<UserCustomerDescriptor>
				{
					new UserCustomerDescriptor
					{
						// The single customer entry uses the server's DomainId, falling back to
						// ServerId when DomainId is null.
						Id = this.Watchdoc.Server.DomainId ?? this.Watchdoc.ServerId,
						Name = this.Watchdoc.Server.DomainPrimaryServer,
						Services = services
					}
				},
				AvatarUri = identicon_uri
			};

			// Success wraps the payload with the response settings captured by TryParseRequest at
			// the start.
			return this.Success(nameof(userAuthorize), res10, rs);
		}

		#endregion
	}
#endregion
}
