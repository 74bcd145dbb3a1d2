/*
 * Authenticates requests from an OAuth bearer token and writes the matching challenge.
 * AuthenticateCoreAsync strips the "Bearer " prefix, lets the configured token provider produce a
 * ticket (falling back to the access token format), rejects expired tickets, and lets the
 * ValidateIdentity event approve or refuse the result. Each refusal goes through RejectToken,
 * whose ErrorCode and ErrorDescription are shared state that ApplyResponseChallengeAsync later
 * appends to the WWW-Authenticate header, so a challenge only carries an error if authentication
 * ran earlier on the same handler instance. Thrown exceptions go to the Exception event, which can
 * suppress them and supply a ticket.
 */
namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System;
	using System.Net;
	using System.Security;
	using System.Security.Claims;
	using System.Threading.Tasks;

	internal class OAuthBearerAuthenticationHandler : AuthenticationHandler<OAuthBearerAuthenticationOptions>
	{
		private const string BearerProtocol = "Bearer";
		private const string BearerPrefix = "Bearer ";

		/// <summary>Bearer token from the Authorization header</summary>
		protected string? BearerToken { get; set; }

		protected override async Task<AuthenticationTicket?> AuthenticateCoreAsync()
		{
			AuthenticationTicket? ticket = null;
			// Find the token
			try
			{
				var authzHeader = this.Context.Request.Headers.Get("Authorization");
				// A missing header or another scheme returns null without recording an error, so
				// the challenge stays bare; the prefix match ignores case, so "bearer abc" is
				// accepted.
				if (string.IsNullOrWhiteSpace(authzHeader) || !authzHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				// "Bearer    " trims to an empty token and is rejected as missing.
				string token = authzHeader.Substring(BearerPrefix.Length).Trim();
				if (string.IsNullOrEmpty(token))
				{
					this.RejectToken("invalid_token", "Token is missing");
					return null;
				}

				this.BearerToken = token;

				var tokenReceiveContext = new AuthenticationTokenReceiveContext(this.Context, this.Options.AccessTokenFormat, token);
				await this.Options.AccessTokenProvider.ReceiveAsync(tokenReceiveContext, this.Cancellation).ConfigureAwait(false);

				// The provider may have set the ticket itself; only when it did not is the token
				// deserialized with the options' format.
				if (tokenReceiveContext.Ticket is null)
				{
					tokenReceiveContext.DeserializeTicket(tokenReceiveContext.Token);
				}

				ticket = tokenReceiveContext.Ticket;
				if (ticket is null)
				{
					this.RejectToken("invalid_token", "The access token is invalid");
					return null;
				}

				// Validate Expiration
				var now = this.Options.Clock.GetCurrentInstant();
				// A ticket without an expiry never expires here, and the strict comparison lets a
				// ticket expiring exactly now pass.
				if (ticket.Properties.ExpiresUtc is not null && ticket.Properties.ExpiresUtc.Value < now)
				{
					this.RejectToken("invalid_token", "The access token expired");
					return null;
				}

				var validateContext = new OAuthBearerValidateIdentityContext(this.Context, this.Options, ticket);
				// An authenticated identity starts out validated; an unauthenticated one is
				// refused unless the event validates it.
				if (ticket.Identity?.IsAuthenticated ?? false)
				{
					validateContext.Validated();
				}

				await this.Options.Events.ValidateIdentity(validateContext, this.Cancellation).ConfigureAwait(false);

				if (!validateContext.IsValidated)
				{
					this.RejectToken("invalid_token", "The access token has been rejected");
					return null;
				}

				// The event may have replaced the ticket, so the context's ticket is returned, not
				// the local one.
				return validateContext.Ticket;
			}
			catch (Exception ex)
			{
				// The ticket is still null when the failure happened before deserialization.
				var errorContext = new OAuthBearerExceptionContext(this.Context, this.Options, ex, ticket);
				this.Options.Events.Exception(errorContext);
				// A bare throw keeps the original stack trace.
				if (errorContext.Rethrow) throw;
				return errorContext.Ticket;
			}
		}

		protected void RejectToken(string errorCode, string errorDescription)
		{
			this.ErrorCode = errorCode;
			this.ErrorDescription = errorDescription;
		}

		protected string? ErrorCode { get; set; }

		protected string? ErrorDescription { get; set; }

		protected override Task ApplyResponseChallengeAsync()
		{
			if (this.Context.Response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
			{
				return Task.CompletedTask;
			}

			string authenticateHeader;

			// Header precedence: an explicit Challenge string, then "Bearer realm=...", then plain
			// "Bearer".
			if (!string.IsNullOrEmpty(this.Options.Challenge))
			{
				authenticateHeader = this.Options.Challenge!;
			}
			else if (!string.IsNullOrEmpty(this.Options.Realm))
			{
				authenticateHeader = BearerProtocol + " realm=" + HttpHeader.EncodeValue(this.Options.Realm, true);
			}
			else
			{
				authenticateHeader = BearerProtocol;
			}

			if (this.ErrorCode is not null)
			{
				authenticateHeader = HttpHeader.AppendTokenValue(authenticateHeader, "error", this.ErrorCode, true);
				// With no description recorded, the error code is repeated as the description.
				authenticateHeader = HttpHeader.AppendTokenValue(authenticateHeader, "error_description", this.ErrorDescription ?? this.ErrorCode, true);
			}

			this.Context.Response.Headers.Add("WWW-Authenticate", authenticateHeader);

			return Task.CompletedTask;
		}
	}

}
