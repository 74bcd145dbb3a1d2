/*
 * Handles the userAuthorize POST of the print API. It first checks that the caller presents a
 * device refresh token that carries a device id. It then confirms a user identity through the
 * method named in request.Source. It answers with an account description, a refresh token bound to
 * that user and device, and a set of service URLs. Each source branch that succeeds fills the
 * shared local token through Authentication.Login, and the code after the switch reads only that
 * token, the device ticket and keepAccessToken. One instant taken from Clock is reused for every
 * decode, expiry and ticket-creation step.
 */
using Renvolia.Authentication;
using Renvolia.Authentification.OAuthModels.ResponseModels.OIDC;
using Renvolia.Crypto.AuthTickets;
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10 : MvcPerformanceController
	{

		/// <summary>
		/// Every failure returns early, as a missing or invalid parameter, Unauthorized, Forbidden
		/// or an error result built by MakeError. Only the NTLM and NEGOCIATE sources and a missing
		/// default directory throw instead.
		/// </summary>
		[HttpPost("~/print/1.0/userAuthorize")]
		public async Task<DspResult> UserAuthorize()
		{
			// Each switch branch that reaches break assigns this through Token.Create and passes
			// it to a Login call that returned true. Every other path returns or throws first, so
			// the code after the switch can read it without checks.
			Token token;

			// Runs before any validation, so it applies whichever path produces the response.
			AddCorsHeaders();

			if (Sioux.IsDebug) { Sioux.Debug("PrintAPI['userAuthorize'] called from client at " + this.Request.RemoteAddress); }

			// On failure only httpError is used: it is already the complete response to send,
			// which is why it is returned with the null-forgiving operator.
			if (!TryParseRequest("userAuthorize", out UserAuthorize? request, out var httpError, out var jsonError, out var protocolVersion))
			{
				return httpError!;
			}

			var source = request.Source;
			if (string.IsNullOrWhiteSpace(source))
			{
				return MissingParameter("userAuthorize.source");
			}

			var user = request.User;
			if (user == null)
			{
				return MissingParameter("userAuthorize.user");
			}

			// The bearer value is taken from the Token field of the parsed request body, not from
			// an HTTP header.
			var bearerToken = GetBearerToken(request.Token);
			if (string.IsNullOrEmpty(bearerToken))
			{ // missing bearer token
				if (Sioux.IsWarning) { Sioux.Warning("Missing required Bearer Token from client at " + this.Request.RemoteAddress); }
				return base.Unauthorized();
			}

			// Read once so that the device ticket, the user's refresh token, the lifetime ratio
			// and any new ticket are all judged against the same instant.
			var now = Clock.GetCurrentInstant();

			// The bearer value is itself a device refresh token. A failed decode may or may not
			// come with an exception, and that only changes which warning is logged.
			if (!TryDecodeRefreshToken(bearerToken, now, out var deviceAuthTicket, out var ex))
			{
				if (ex != null)
				{
					if (Sioux.IsWarning) { Sioux.Warning($"Failed to decode Bearer Token from client at {this.Request.RemoteAddress}: [{ex.GetType().Name}] {ex.Message}"); }
				}
				else
				{
					if (Sioux.IsWarning) { Sioux.Warning("Failed to decode Bearer Token from client at " + this.Request.RemoteAddress); }
				}
				// Le token est invalid
				return base.Unauthorized();
			}

			// The device id is required because the REFRESH_TOKEN branch compares against it and
			// the new refresh ticket is issued for it.
			if (string.IsNullOrWhiteSpace(deviceAuthTicket.DeviceId))
			{ // missing device id !
				if (Sioux.IsWarning) { Sioux.Warning($"Decoded Refresh Token '{deviceAuthTicket.Serial}' from client at {this.Request.RemoteAddress} is missing required DeviceId"); }
				return base.Unauthorized();
			}

			if (Sioux.IsVerbose) { Sioux.Verbose($"Performing '{source}' user validation for Device Refresh Token '{deviceAuthTicket.Serial}' from device {deviceAuthTicket.DeviceId} at {this.Request.RemoteAddress}"); }

			// Only the REFRESH_TOKEN branch sets this to true. When it is true, the response
			// carries a null Token and the client keeps the one it already has.
			var keepAccessToken = false;
			string? accessToken;

			switch (source)
			{
				// The user's token is decoded locally with DecodeRefreshToken, so no outside
				// service is contacted to re-confirm the user.
				case "REFRESH_TOKEN":
				{ // check if the user's CONNECT token is still valid
					// => the user was already verified, so we will not have to check again if the 
					// website is unreachable

					if (string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return MissingParameter("userAuthorize.user.token");
					}

					AuthTicket tok;
					try
					{
						// Unlike the Try variant used for the bearer value, this call throws on
						// bad input, so any exception here ends the request as Unauthorized.
						tok = DecodeRefreshToken(user.Token, now);
					}
					catch (Exception x)
					{
						if (Sioux.IsWarning) { Sioux.Warning($"Failed to decode Refresh Token from device at {this.Request.RemoteAddress}: [{TypeHelper.GetFriendlyName(x.GetType())}] {x.Message}"); }
						return base.Unauthorized();
					}
					// A ticket with no expiry falls back to now, and now < now is false, so it is
					// never treated as expired. With ExpiresAt one second before now, the test is
					// true and the request is refused.
					if ((tok.ExpiresAt ?? now) < now) // token has expired
					{
						return Unauthorized();
					}

					if (string.IsNullOrWhiteSpace(tok.UserId)) // token is missing name
					{
						return Unauthorized();
					}

					// The comparison is ordinal, so device ids that differ only in letter case are
					// treated as different devices.
					if (!string.Equals(tok.DeviceId, deviceAuthTicket.DeviceId, StringComparison.Ordinal)) // token issued for another device
					{
						if (Sioux.IsWarning) { Sioux.Warning($"Refresh Token of user '{tok.UserId}' was issued for device {tok.DeviceId} but presented by device {deviceAuthTicket.DeviceId} at {this.Request.RemoteAddress}"); }
						return Unauthorized();
					}

					// The account stored in the ticket is split into authority and identity. It is
					// then logged in again with LoginOptions.None and a null secret, so the
					// decision rests on the account alone.
					Token.ParseAccount(tok.UserId, out var authority, out var identity);

					token = Token.Create();
					try
					{
						if (!Watchdoc.Authentication.Login(token, LoginOptions.None, identity, authority, null))
						{ // not authorized
							return Unauthorized();
						}
					}
					catch (Exception x)
					{
						if (Sioux.IsWarning) { Sioux.Warning($"Failed to validate Refresh Token of user '{tok.UserId}' for device {tok.DeviceId} at {this.Request.RemoteAddress} login failed: [{x.GetType().Name}] {x.Message}"); }
						return Unauthorized();
					}

					// If the ratio from ElapsedLifetimeRatio is at most 0.75, the presented token
					// is kept and keepAccessToken becomes true. Above that, keepAccessToken stays
					// false and a fresh ticket is created after the switch.
					if (ElapsedLifetimeRatio(tok, now) <= 0.75)
					{ // token is still valid !
						if (Sioux.IsInfo) { Sioux.Info($"User '{tok.UserId}' still has a valid and unexpired Refresh Token{(tok.ExpiresAt != null ? $" expiring {tok.ExpiresAt}" : null)} for device {tok.DeviceId} at {this.Request.RemoteAddress}."); }

						// since it is still valid, we don't need to send back a new one
						keepAccessToken = true;
					}
					else
					{
						if (Sioux.IsInfo) { Sioux.Info($"User '{tok.UserId}' still has a valid Refresh Token{(tok.ExpiresAt != null ? $" expiring {tok.ExpiresAt}" : null)} for device {tok.DeviceId} at {this.Request.RemoteAddress}, but it will expire soon and must be replaced by a new one."); }
					}

					break;
				}
				// The access token is checked against Google's userinfo endpoint. The returned
				// "sub" must equal user.Account, and an email must be present so it can be mapped
				// to a directory account.
				case "GOOGLE":
				{
					if (string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return MissingParameter("userAuthorize.user.token");
					}

					string userId;
					string? email;

					// we have to validate the token with Google first
					using (var client = new DspWebClient(new Uri("https://www.googleapis.com")) { SecureProtocols = this.Watchdoc.ServerSslProtocols })
					{
						// base.Cancellation is passed along, so an aborted request also cancels
						// the outgoing call.
						var result = await client.GetJsonAsync("/oauth2/v3/userinfo?alt=json", new DspSettings.GetJson { Authorization = "Bearer " + user.Token }, base.Cancellation);
						if (result.Response.StatusCode != HttpStatusCode.OK)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Google OAuth endpoint: {(int) result.Response.StatusCode} {result.Response.ReasonPhrase}"); }
							return Unauthorized();
						}
						if (!result.Response.IsJsonBody)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Google OAuth endpoint: server returned '{result.Response.ContentType}' instead of expected JSON payload."); }
							return Unauthorized();
						}

						JsonObject content;
						try
						{
							content = result.ResultAsJsonObject();
						}
						catch (Exception x)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Google OAuth endpoint: could not parse the returned JSON payload. [{x.GetType().Name}] {x.Message}"); }
							return Unauthorized();
						}

						// The null-forgiving read is covered by the whitespace test below, which
						// rejects a null or blank "sub" as well as a missing email.
						userId = content.Get<string>("sub")!;
						email = content.Get<string>("email");
						if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(email))
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Google OAuth endpoint: JSON payload is missing some required field."); }
							return Unauthorized();
						}
					}
					// This is an ordinal string comparison: the token must have been issued for
					// exactly the account id the client claims.
					if (userId != user.Account)
					{
						if (Sioux.IsError) { Sioux.Error($"Token is valid for '{email}' but seems to be for a different user id? ({userId} != {user.Account}."); }
						return Unauthorized();
					}

					// user is valid
					// No we have to scan the AD to find the user name that correspond to email

					token = Token.Create();

					// A missing default directory is treated as a configuration fault and thrown,
					// not returned as a client error.
					var dir = Watchdoc.Authentication.GetDirectory(Watchdoc.Authentication.DefaultDirectory);
					if (dir == null) throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");

					string? name;
					try
					{
						// The verified email is mapped to an account name in the default
						// directory. A search exception ends as Unauthorized, while an empty
						// result ends as Forbidden because the identity was proven but has no
						// account.
						name = dir.SearchByEmail(email!);
					}
					catch (Exception x)
					{
						Sioux.Error($"Failed to find user with email '{email}' in directory {dir.Id}: [{x.GetType().Name}] {x.Message}");
						return Unauthorized();
					}

					if (string.IsNullOrWhiteSpace(name))
					{
						if (Sioux.IsAudit) { Sioux.Audit($"Could not find any user with email '{email}' in directory {dir.Id}!", true); }
						return Forbidden();
					}

					// The login outcome is gathered in two places: an exception thrown by Login,
					// or a false result and token.ErrorOccured with the error kept in token.Error.
					Exception? exception = null;
					bool loginResult;
					try
					{
						loginResult = Watchdoc.Authentication.Login(token, LoginOptions.None, name, dir.Id, null);
					}
					catch (Exception x)
					{
						exception = x;
						loginResult = false;
					}

					if (!loginResult || token.ErrorOccured)
					{
						// The ??= keeps a thrown exception in preference to token.Error when both
						// exist.
						exception ??= token.Error;

						// A false result with no exception, or a SecurityException, counts as
						// refused credentials (Unauthorized). Any other exception is reported to
						// the client as an internal_error.
						if (exception == null || exception is SecurityException)
						{
							Sioux.Error($"Could not login user '{name}' ('{email}') using GOOGLE validation: [{exception?.GetType().Name}] {exception?.Message}");
							return Unauthorized(); // not authorized`!
						}

						Sioux.Error($"Failed to login user '{name}' ('{email}') using GOOGLE validation: [{exception.GetType().Name}] {exception.Message}");
						return MakeError(protocolVersion, "internal_error", "An internal error occurred while performing the authentication.");
					}
					break;
				}
				// The access token is checked against Microsoft Graph /v1.0/me. The returned "id"
				// must be non-blank and equal request.User.Sub, and that id is then used as the
				// account name for login.
				case "AZURE":
				{
					if (string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return MissingParameter("userAuthorize.user.token");
					}

					string? id;
					string? email;

					if (Sioux.IsDebug) { Sioux.Debug($"Veryfing access token for user {user.Account} with Azure OAuth endpoint..."); }

					// Removes CRLF pairs, for example from a token that was wrapped over several
					// lines, and writes the result back to user.Token before it is sent. A lone
					// "\n" is not removed.
					user.Token = user.Token.Replace("\r\n", "");

					using (var client = new DspWebClient(new Uri("https://graph.microsoft.com")) { SecureProtocols = this.Watchdoc.ServerSslProtocols })
					{
						var result = await client.GetJsonAsync("/v1.0/me", new DspSettings.GetJson { Authorization = "Bearer " + user.Token }, base.Cancellation);
						if (result.Response.StatusCode != HttpStatusCode.OK)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Azure OAuth endpoint: {(int) result.Response.StatusCode} {result.Response.ReasonPhrase}"); }
							return Unauthorized();
						}
						if (!result.Response.IsJsonBody)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Azure OAuth endpoint: server returned '{result.Response.ContentType}' instead of expected JSON payload."); }
							return Unauthorized();
						}

						JsonObject content;
						try
						{
							content = result.ResultAsJsonObject();
						}
						catch (Exception x)
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Azure OAuth endpoint: could not parse the returned JSON payload. [{x.GetType().Name}] {x.Message}"); }
							return Unauthorized();
						}
						id = content.Get<string>("id");
						email = request.User.Email;
						if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(email))
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for '{user.Account}' with Azure OAuth endpoint: JSON payload is missing some required field."); }
							return Unauthorized();
						}
					}

					if (id != request.User.Sub)
					{
						if (Sioux.IsError) { Sioux.Error($"Token is valid for '{email}' but seems to be for a different user id? ({id} != {request.User.Sub}."); }
						return Unauthorized();
					}

					// user is valid
					// so we have to create a spool connect token for that user...

					token = Token.Create();

					var dir = Watchdoc.Authentication.GetDirectory(Watchdoc.Authentication.DefaultDirectory);
					if (dir == null) throw new InvalidOperationException("Internal configuration error: defaut directory is missing.");

					Exception? exception = null;
					bool loginResult;
					try
					{
						// Logs in with the Graph id as the identity in the default directory,
						// without a secret.
						loginResult = Watchdoc.Authentication.Login(token, LoginOptions.None, id, dir.Id, null);
					}
					catch (Exception x)
					{
						exception = x;
						loginResult = false;
					}
					if (!loginResult || token.ErrorOccured)
					{
						exception ??= token.Error;

						if (exception == null || exception is SecurityException)
						{
							Sioux.Error($"Could not login user '{email}' ('{email}') using Azure validation: [{exception?.GetType().Name}] {exception?.Message}");
							return Unauthorized(); // not authorized`!
						}

						Sioux.Error($"Failed to login user '{email}' ('{email}') using Azure validation: [{exception.GetType().Name}] {exception.Message}");
						return MakeError(protocolVersion, "internal_error", "An internal error occurred while performing the authentication.");
					}
					break;
				}
				// Needs a token, a directory id and an account. The directory named by the client
				// supplies the OIDC endpoints used to verify the token.
				case "OIDC":
				{
					if (string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return MissingParameter("userAuthorize.user.token");
					}

					if (string.IsNullOrWhiteSpace(user.DirectoryId))
					{ // missing directory
						return MissingParameter("userAuthorize.user.directoryId");
					}
					
					if (string.IsNullOrWhiteSpace(user.Account))
					{ // no account given
						return MissingParameter("userAuthorize.user.account");
					}

					string? id;
					string? email;

					var userToken = user.Token.Replace("\r\n", "");

					//Get user directory
					var userDirectoryId = user.DirectoryId;
					var accountToValidate = user.Account;
					// This directory is used only to locate the endpoints; dir is later reassigned
					// to the default directory for the login itself.
					var dir = Watchdoc.Authentication.GetDirectory(userDirectoryId, false);
					if (dir == null) { throw new InvalidOperationException("Internal configuration error: defaut directory is missing."); }
					// The userinfo endpoint is read from the directory under "oidc_user_endpoint".
					// Discovery runs only while that key is empty.
					var userInfosEndpoint = dir["oidc_user_endpoint"] as string;
					if (string.IsNullOrEmpty(userInfosEndpoint))
					{
						if (string.IsNullOrEmpty(dir.OidcDiscoveryUrl)) { throw new InvalidOperationException("Internal configuration error: OidcDiscoveryUrl is missing."); }
						if (Sioux.IsDebug) { Sioux.Debug($"Calling discovery endpoint: '{dir.OidcDiscoveryUrl}' of directory '{dir.Id}' to get the user endpoint."); }
						using (var client = new DspWebClient(new Uri(dir.OidcDiscoveryUrl)) { SecureProtocols = this.Watchdoc.ServerSslProtocols })
						{
							var discoveryResponse = await client.GetJsonAsync(dir.OidcDiscoveryUrl, base.Cancellation);
							// The discovery JSON goes through the same response handler as the
							// userinfo call. HasFailed on the wrapped result decides whether to
							// return an external_error.
							var discoveryResult = new OidcDiscoveryResult(HandleTokenValidationResponseResult(discoveryResponse, accountToValidate));
							if (discoveryResult.HasFailed())
							{
								if (Sioux.IsError) { Sioux.Error($"The discovery endpoint '{dir.OidcDiscoveryUrl}' of directory: '{dir.Id}' did not respond correctly. Could not verify user: '{user.Account}'"); }
								return MakeError(
									protocolVersion,
									"external_error",
									$"The discovery endpoint '{dir.OidcDiscoveryUrl}' of directory: '{dir.Id}' did not respond correctly. Could not verify user: '{user.Account}'.");
							}

							// Stores the discovered endpoint under the key checked above, so a
							// later read of that key finds it and skips discovery.
							dir["oidc_user_endpoint"] = discoveryResult.UserinfoEndpoint;
							userInfosEndpoint = discoveryResult.UserinfoEndpoint;
						}
					}

					if (Sioux.IsDebug) { Sioux.Debug($"Veryfing access token for user '{dir.Id}/{user.Account}' on endpoint: '{userInfosEndpoint}'."); }

					using (var client = new DspWebClient(new Uri(userInfosEndpoint)) { SecureProtocols = this.Watchdoc.ServerSslProtocols })
					{
						// The CRLF-stripped token is sent as the Bearer credential to the endpoint
						// obtained from the directory.
						var result = await client.GetJsonAsync(userInfosEndpoint, new DspSettings.GetJson { Authorization = "Bearer " + userToken }, base.Cancellation);
						var jsonResult = HandleTokenValidationResponseResult(result, accountToValidate);
						// The handler returns null when the endpoint did not accept the token, and
						// that null is mapped straight to the static Unauthorized result.
						if (jsonResult == null)
						{ // not authorized!
							return DspResult.Unauthorized;
						}

						id = jsonResult.Get<string>("sub");
						email = jsonResult.Get<string>("email");
						if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(email))
						{
							if (Sioux.IsError) { Sioux.Error($"Failed to validate access token for user '{dir.Id}/{accountToValidate}' on endpoint: {userInfosEndpoint}. Error: JSON payload is missing some required field."); }
							return Unauthorized();
						}
						if (Sioux.IsDebug) { Sioux.Debug($"Successfully validate the access token for user '{dir.Id}/{accountToValidate}'."); }
					}

					// user is valid
					// so we have to create a spool connect token for that user...

					token = Token.Create();

					// Login always happens in the default directory, whatever directory id the
					// client sent. It uses the verified email as the identity and passes the
					// access token as the last argument.
					dir = Watchdoc.Authentication.GetDirectory(Watchdoc.Authentication.DefaultDirectory);
					if (dir == null) { throw new InvalidOperationException("Internal configuration error: defaut directory is missing."); }

					Exception? exception = null;
					bool loginResult;
					try
					{
						loginResult = Watchdoc.Authentication.Login(token, LoginOptions.None, email!, dir.Id, userToken);
					}
					catch (Exception x)
					{
						exception = x;
						loginResult = false;
					}
					if (!loginResult || token.ErrorOccured)
					{
						exception ??= token.Error;

						if (exception == null || exception is SecurityException)
						{
							Sioux.Error($"Could not login user '{email}' ('{email}') in directory {dir.Id}: [{exception?.GetType().Name}] {exception?.Message}");
							return Unauthorized(); // not authorized`!
						}

						Sioux.Error($"Failed to login user '{email}' ('{email}') in directory {dir.Id}: [{exception.GetType().Name}] {exception.Message}");
						return MakeError(protocolVersion, "internal_error", "An internal error occurred while performing the authentication.");
					}
					break;
				}
				// Both source names share one branch. An account and a password are required, and
				// a token, if present, is rejected rather than ignored.
				case "LOGIN_PASSWORD":
				case "PASSWORD":
				{
					if (string.IsNullOrWhiteSpace(user.Account))
					{ // no account
						return MissingParameter("userAuthorize.user.account");
					}

					if (!string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return InvalidParameter("userAuthorize.user.token", "Password authentication does not except a token");
					}

					if (string.IsNullOrWhiteSpace(user.Password))
					{ // but password is missing
						return MissingParameter("userAuthorize.user.password");
					}

					// When the account carries no authority, the default directory is used, so a
					// bare user name logs in there.
					Token.ParseAccount(user.Account, out var authority, out var identity);

					// without an explicit authority, use the default directory
					if (string.IsNullOrEmpty(authority))
					{
						authority = Watchdoc.Authentication.DefaultDirectory;
					}

					token = Token.Create();

					Exception? exception = null;
					bool loginResult;
					try
					{
						// Login with LoginOptions.Password is the step that actually checks the
						// password. The outcome is then classified as in the other branches.
						loginResult = Watchdoc.Authentication.Login(token, LoginOptions.Password, identity, authority, user.Password);
					}
					catch (Exception x)
					{
						exception = x;
						loginResult = false;
					}

					if (!loginResult || token.ErrorOccured)
					{
						exception ??= token.Error;

						if (exception == null || exception is SecurityException)
						{
							Sioux.Error($"Could not login user '{authority}\\{identity}' using PASSWORD validation: [{exception?.GetType().Name}] {exception?.Message}");
							return Unauthorized(); // not authorized`!
						}

						Sioux.Error($"Failed to login user '{authority}\\{identity}' using PASSWORD validation: [{exception.GetType().Name}] {exception.Message}");
						return MakeError(protocolVersion, "internal_error", "An internal error occurred while performing the authentication.");
					}

					// the token.Domain contains the name of the domain that contains the real account, and token.Name the name of the user, but we also need a token.AliasedDomain
					// that contains the name of the server our account was using
					// => if the default WD domain is a MetaDomain (i.e.: { "Domain Name"; "Default Domain Name" }, then token.Domain should be the name of the selected domain,
					// but we also want token.AliasedDomain to contain "Default Domain Name"
					if (token.Domain != Watchdoc.Authentication.DefaultDirectory)
					{
						var defaultDirectory = Watchdoc.Authentication.GetDirectory(Watchdoc.Authentication.DefaultDirectory);
						// Aliasing applies only when the default directory is a MetaAuthority and
						// one of its sub-directories has the Id found in token.Domain. For
						// example, with default "CORP" and sub-directory "EU", a login returning
						// Domain "EU" and Name "user1" is rewritten below.
						if (defaultDirectory?.Authority is MetaAuthority meta && MetaAuthority.GetSubDirectories(defaultDirectory).Any(a => a.Id == token.Domain))
						{ // we authenticate against a sub-directory of the default directory, so we need to mask the alias

							if (!MetaAuthority.IsTransitiveDomain(defaultDirectory))
							{ // non transitive sub-domains: active directory
								// => Login on sub-domain •\Name
								// => Alias to current-domain\Name

								token.AliasedDomain = token.Domain;
								token.AliasedAccount = token.Name;
								token.Domain = defaultDirectory.Id;
								token.Account = defaultDirectory.Id + "\\" + token.Name;
							}
							else
							{ // transitive sub-domains: local users + ad
								// => Login on current-domain\Name
								// => Alias to current-domain\Name (as is)
								token.AliasedDomain = defaultDirectory.Id;
								token.AliasedAccount = token.Name;
							}
						}
					}
					break;
				}
				// Both source names share one branch. The password field carries the code, and
				// unlike the PASSWORD branch, an account without an authority is passed to Login
				// as parsed.
				case "LOGIN_CODE":
				case "LOGINCODE":
				{ // login with badge identifier
					if (string.IsNullOrWhiteSpace(user.Account))
					{ // no account
						return MissingParameter("userAuthorize.user.account");
					}

					if (!string.IsNullOrWhiteSpace(user.Token))
					{ // no token
						return InvalidParameter("userAuthorize.user.token", "Password authentication does not except a token");
					}

					if (string.IsNullOrWhiteSpace(user.Password))
					{ // but password is missing
						return MissingParameter("userAuthorize.user.password");
					}

					Token.ParseAccount(user.Account, out var authority, out var identity);

					token = Token.Create();

					Exception? exception = null;
					bool loginResult;
					try
					{
						loginResult = Watchdoc.Authentication.Login(token, LoginOptions.Password, identity, authority, user.Password);
					}
					catch (Exception x)
					{
						exception = x;
						loginResult = false;
					}

					// A successful login still fails unless token.PinCode equals the supplied code
					// exactly (ordinal). That failure carries no exception, so it ends as
					// Unauthorized.
					if (loginResult && token.PinCode != user.Password)
					{ // wrong pin code
						loginResult = false;
					}

					if (!loginResult || token.ErrorOccured)
					{
						exception ??= token.Error;

						if (exception == null || exception is SecurityException)
						{
							Sioux.Error($"Could not login user '{authority}\\{identity}' using LOGINCODE validation: [{exception?.GetType().Name}] {exception?.Message}");
							return Unauthorized(); // not authorized`!
						}

						Sioux.Error($"Failed to login user '{authority}\\{identity}' using LOGINCODE validation: [{exception.GetType().Name}] {exception.Message}");
						return MakeError(protocolVersion, "internal_error", "An internal error occurred while performing the authentication.");
					}
					break;
				}
				case "NTLM":
				{
					throw new NotImplementedException("NTLM auth not implemented");
				}
				case "NEGOCIATE":
				{
					throw new NotImplementedException("Negociate auth not implemented");
				}
				default:
				{
					return InvalidParameter("userAuthorize.source", "Specified source is not supported. Currently supported sources are 'GOOGLE', 'PASSWORD' and 'CODE'.");
				}
			}
			
			// From here on every source is handled alike, using only token, deviceAuthTicket and
			// keepAccessToken.
			if (Sioux.IsInfo) { Sioux.Info("Confirmed user identity for '" + token.Account + "' (" + (token.EMail ?? "<no-email>") + ") via source '" + source + "' on device " + deviceAuthTicket.DeviceId + " at " + this.Request.RemoteAddress); }

			//get tokens
			if (keepAccessToken)
			{ // no need to generate a new one
				accessToken = null;
			}
			else
			{
				// generate a new and shiny set of tokens
				var ticket = CreateRefreshTicket(now, token.Account!, deviceAuthTicket.DeviceId);
				// The new ticket binds the logged-in account to the device id taken from the
				// bearer ticket, and is encoded as the response Token.
				if (Sioux.IsVerbose) { Sioux.Verbose($"Created new Refresh Token '{ticket.Serial}' for user {ticket.UserId} from device {ticket.DeviceId} (exp={ticket.ExpiresAt})"); }

				accessToken = EncodeRefreshToken(ticket);
			}

			// Each service name maps to a one-element array holding that action's URL on the
			// current server.
			var endPoints = new Dictionary<string, string[]>
			{
				["map"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("Map")) },
				["locationDetect"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("LocationDetect")) },
				["deviceLookup"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("DeviceLookup")) },
				["deviceFavorites"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("DeviceFavorites")) },
				["userProfile"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("UserProfile")) },
				["userStats"] = new[] { GetCurrentServerEndpoint(base.ActionUrl("UserStats")) }
			};

			// only necessary for clients version <= 7.0.4377
			if (TryGetPrintApiPerformanceTracker(out var tracker) && string.Equals(tracker.DeviceType, "Windows Client", StringComparison.OrdinalIgnoreCase) && string.Compare(tracker.DeviceVersion, "7.0.4377") <= 0) {
				// Added only when a performance tracker is available, its device type is "Windows
				// Client" (case-insensitive), and string.Compare ranks its DeviceVersion at or
				// below the given version string.
				endPoints.Add("devicesRedirections", new[] { GetCurrentServerEndpoint(base.ActionUrl("DevicesRedirections")) });
			}

			// Success login done
			if (Sioux.IsInfo) { Sioux.Info("User[" + token.Account + "] successfully logged in"); }

			// These values are appended as a query string, so the avatar URL identifies the
			// account and display name and marks the usage.
			var queryParams = new Dictionary<string, string>
			{
				{ "account", token.Account },
				{ "fullName", token.FullName },
				{ "usage", "chromeExtension" }
			};

			// Builds the identicon URL from the API base URL, then appends the formatted query
			// with PackQuery.
			var avatarUri = new Uri(UrlUtility.Combine(WatchdocRestApi.GetApiUrl(this.Watchdoc), "/print/1.0/identicon")).ToString();
			var extraQuery = UrlUtility.FormatQueryString(queryParams);
			avatarUri = UrlUtility.PackQuery(avatarUri, extraQuery);

			// Token is null when keepAccessToken was set, so a client that keeps its current
			// refresh token receives no replacement.
			return Success("userAuthorize",
				new UserAuthorizeResponse
				{
					Account = token.Account!,
					DisplayName = token.FullName,
					Email = token.EMail,
					Token = accessToken,
					Customers = new() { new()
					{
						// Falls back to ServerId when the server has no DomainId.
						Id = this.Watchdoc.Server.DomainId ?? this.Watchdoc.ServerId,
						Name = this.Watchdoc.Server.DomainPrimaryServer,
						Services = endPoints,
					} },
					AvatarUri = avatarUri,
				},
				protocolVersion
			);
		}

	}

}
