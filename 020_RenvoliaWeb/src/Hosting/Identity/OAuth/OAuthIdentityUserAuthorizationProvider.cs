namespace Renvolia.Web.Hosting.Identity.OAuth
{
	using System;
	using System.Security.Claims;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Authentication.OAuth;

	/// <summary>Represents the results of a sign in attempt</summary>
	public class SignInResult
	{
		/// <summary>The <see cref="SignInStatus">status</see> of the sign in attempt.</summary>
		public SignInStatus Status { get; set; }

		/// <summary>True if the sign in attempt failed</summary>
		public bool HasFailed => this.Status != SignInStatus.Success;

		/// <summary>
		/// These detail fields stay null unless a failure factory sets them. MarkAsInvalidGrant
		/// copies only the non-null ones into the error data.
		/// </summary>
		public IdentityUserState? AccountState { get; set; }

		public bool? LockedOut { get; set; }

		public DateTimeOffset? LockoutEnd { get; set; }
		public bool? EmailNotVerified { get; set; }
		public bool? PhoneNumberNotVerified { get; set; }

		public static SignInResult Success()
		{
			return new SignInResult() { Status = SignInStatus.Success };
		}

		public static SignInResult Failed()
		{
			return new SignInResult() { Status = SignInStatus.Failed };
		}

		public static SignInResult FailLockedOut(IdentityUserState state, DateTimeOffset? lockoutEnd)
		{
			return new SignInResult() { Status = SignInStatus.LockedOut, AccountState = state, LockedOut = true, LockoutEnd = lockoutEnd };
		}

		public static SignInResult FailEmailNotVerified()
		{
			return new SignInResult() { Status = SignInStatus.NotAllowed, EmailNotVerified = true };
		}

		public static SignInResult FailPhoneNumberNotVerified()
		{
			return new SignInResult() { Status = SignInStatus.NotAllowed, PhoneNumberNotVerified = true };
		}
	}

	/// <summary>OAuth provider for vallidating and issuing tokens for a UserManager based on a user's name and password</summary>
	/// <typeparam name="TUser">Type of the users managed by the <see cref="UserManager{TUser}"/></typeparam>
	public class OAuthIdentityUserAuthorizationProvider<TUser> : OAuthAuthorizationServerProvider
		where TUser : class
	{
		/// <summary>Create a new instance of the OAuth provider for authenticating users managed by a <see cref="UserManager{TUser}"/>.</summary>
		/// <param name="userManager">User manager.</param>
		/// <param name="claimsFactory">Factory used to create the user's identity when signing in.</param>
		public OAuthIdentityUserAuthorizationProvider(UserManager<TUser> userManager, IClaimsIdentityFactory<TUser> claimsFactory)
		{
			Contract.NotNull(userManager);
			Contract.NotNull(claimsFactory);

			this.UserManager = userManager;
			this.ClaimsFactory = claimsFactory;
		}

		/// <summary>Gets the <see cref="UserManager{TUser}"/> instance that will be used to load user entities</summary>
		public UserManager<TUser> UserManager { get; }

		/// <summary>Returns the identity factory instance used when signing in</summary>
		public IClaimsIdentityFactory<TUser> ClaimsFactory { get; }

		/// <summary>Checks whether a user is allowed to sign in</summary>
		/// <param name="user">User to check</param>
		/// <returns>SignInresult</returns>
		protected virtual Task<SignInResult> CanSignInAsync(TUser user, CancellationToken ct)
		{
			// Checks run in this order and the first failure wins: missing user, unconfirmed
			// email, unconfirmed phone, lockout. The password is not checked here.
			if (user == null)
			{ // probably not found?
				return Task.FromResult(SignInResult.Failed());
			}

			if (this.UserManager.Options.SignIn.RequireConfirmedEmail && !this.UserManager.IsEmailConfirmed(user))
			{ // must be verified
				return Task.FromResult(SignInResult.FailEmailNotVerified());
			}

			if (this.UserManager.Options.SignIn.RequireConfirmedPhoneNumber && !this.UserManager.IsPhoneNumberConfirmed(user))
			{ // must be verified
				return Task.FromResult(SignInResult.FailPhoneNumberNotVerified());
			}

			if (this.UserManager.IsLockedOut(user))
			{ // cannot sign-in with a locked account!
				// The state and lockout end are returned so the client can be told why and until
				// when sign-in is refused.
				var state = this.UserManager.GetUserState(user);
				var lockoutEndDate = this.UserManager.GetAutoLockEndDate(user);
				return Task.FromResult(SignInResult.FailLockedOut(state, lockoutEndDate));
			}

			return Task.FromResult(SignInResult.Success());
		}

		/// <summary>Creates the identity used to authenticate the specified user</summary>
		/// <param name="user">User</param>
		/// <returns>ClaimsIdentity that represents the user </returns>
		protected virtual async Task<ClaimsIdentity?> CreateIdentityAsync(TUser user, CancellationToken ct)
		{
			// A null user or a null factory result yields null. Both grants then reject the
			// request.
			if (user == null) return null;

			var identity = await this.ClaimsFactory.CreateAsync(user, ct);
			if (identity == null) return null;

			return identity;
		}

		/// <summary>Create a refreshed ticket for the specified user, based on an existing ticket whose expiry has been extended</summary>
		/// <param name="user">User entity</param>
		/// <param name="ticket">Original ticket, whose expiry has been extended</param>
		/// <param name="clientId">Id of the client against which the authentication was emitted</param>
		/// <returns>Updated authentication ticket, based on the latest information on the user</returns>
		protected virtual Task<AuthenticationTicket?> CreateRefreshTicketAsync(TUser user, AuthenticationTicket ticket, string clientId, CancellationToken ct)
		{
			// Only an authenticated ticket is turned into a refresh ticket. Otherwise null is
			// returned and no refresh token is issued.
			if (ticket == null || ticket.Identity == null || !ticket.Identity.IsAuthenticated)
			{
				return Task.FromResult<AuthenticationTicket?>(null);
			}

			string username = ticket.Identity.Name;
			// The refresh identity keeps only the name, sub and security stamp claims. All other
			// claims are rebuilt from the user when the token is redeemed.
			var identity = new ClaimsIdentity(ticket.Identity.AuthenticationType);
			identity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", username));
			identity.AddClaim(new Claim("sub", username));

			if (this.UserManager.SupportsUserSecurityStamp)
			{ // Copy aspsnet Security Stamp claim
				// The stamp is copied so GrantRefreshTokenAsync can compare it with the user's
				// current stamp. Without it, every refresh for a user who has a stamp fails as
				// revoked.
				var securityStamp = ticket.Identity.FindFirst(this.UserManager.Options.ClaimsIdentity.SecurityStampClaimType);
				if (securityStamp != null)
				{
					identity.AddClaim(securityStamp);
				}
			}

			var userId = this.UserManager.GetUserId(user);

			var respTicket = new AuthenticationTicket(identity, null);
			// GrantRefreshTokenAsync reads "userId" to reload the user and "as:client_id" to
			// enforce client binding. Both keys must stay in step with it.
			respTicket.Properties.Items["userId"] = userId;
			respTicket.Properties.Items["as:client_id"] = clientId;
			respTicket.Properties.IsPersistent = true;

			return Task.FromResult<AuthenticationTicket?>(respTicket);
		}

		/// <summary>
		/// Unknown users, wrong passwords and blocked accounts all get the same error code and
		/// message. Only the error data differs, and both unknown user and wrong password report
		/// "Failed".
		/// </summary>
		private static void MarkAsInvalidGrant<TOptions>(BaseValidatingTicketContext<TOptions> context, SignInResult? result)
		{
			var errorData = new JsonObject();
			if (result != null)
			{
				errorData["reason"] = result.Status.ToString();
				if (result.AccountState != null) errorData["account_state"] = result.AccountState.Value.ToString().ToLowerInvariant();
				if (result.LockedOut != null) errorData["locked"] = result.LockedOut.Value;
				if (result.LockoutEnd != null) errorData["lockout_end"] = result.LockoutEnd.Value;
				// The flags are inverted for the client, so EmailNotVerified = true is sent as
				// email_verified = false.
				if (result.EmailNotVerified != null) errorData["email_verified"] = !result.EmailNotVerified;
				if (result.PhoneNumberNotVerified != null) errorData["phone_verified"] = !result.PhoneNumberNotVerified;
			}
			else
			{
				errorData["reason"] = "Failed";
			}

			context.SetError("invalid_grant", "Invalid login or password", null, errorData);
			context.FudgeTimings = true;
		}

		/// <summary>Grants the resource owner credentianals by checking the username and password against a user manager.</summary>
		/// <param name="context">Validation context.</param>
		/// <returns>Validation result.</returns>
		public override async Task GrantResourceOwnerCredentialsAsync(OAuthGrantResourceOwnerCredentialsContext context, CancellationToken ct)
		{
			var user = await this.UserManager.FindByNameAsync(context.UserName!, ct);
			if (user == null)
			{ // no such user!
				MarkAsInvalidGrant(context, null);
				return;
			}

			// The account state is checked before the password, so a blocked account is refused
			// without AccessFailedAsync being called.
			var result = await this.CanSignInAsync(user, ct).ConfigureAwait(false);
			if (result.HasFailed)
			{ // sign in now allowed
				MarkAsInvalidGrant(context, result);
				return;
			}

			if (!await this.UserManager.CheckPasswordAsync(user, context.Password!, ct))
			{ // invalid password!
				// The failed attempt is recorded before replying, so repeated wrong passwords can
				// lead to lockout.
				await this.UserManager.AccessFailedAsync(user, ct);
				MarkAsInvalidGrant(context, null);
				return;
			}

			// The failure count is reset only after a correct password on an account allowed to
			// sign in.
			await this.UserManager.ResetAccessFailedCountAsync(user, ct);

			var identity = await this.CreateIdentityAsync(user, ct);
			if (identity == null)
			{ // could not create identity for user?
				context.Rejected();
				return;
			}

			var props = new AuthenticationProperties();
			// A missing client id is stored as an empty string.
			props.Items["as:client_id"] = context.ClientId ?? string.Empty;
			props.Items["userName"] = identity.Name;

			var ticket = new AuthenticationTicket(identity, props);

			// Allow the caller to customize the properties of the refresh ticket
			context.RefreshTicket = await CreateRefreshTicketAsync(user, ticket, context.ClientId, ct);

			// Send the final result containing the original ticket associated with the current client
			context.Validated(ticket);
		}

		/// <summary>Grants a new access token from a refresh token, after checking that the user is still allowed to sign in.</summary>
		/// <param name="context">Validation context.</param>
		/// <returns>Validation result.</returns>
		public override async Task GrantRefreshTokenAsync(OAuthGrantRefreshTokenContext context, CancellationToken ct)
		{
			// The checks run in order: ticket present, same client, user id present, user exists,
			// sign-in allowed, stamp matches. The user is reloaded so lockout and confirmation
			// changes apply to refreshes too.
			if (context.Ticket?.Identity == null)
			{
				context.SetError("invalid_grant");
				return;
			}

			var originalClient = context.Ticket.Properties.Get<string>("as:client_id");
			var currentClient = context.ClientId;
			// enforce client binding of refresh tokens
			if (!string.Equals(originalClient, currentClient, StringComparison.Ordinal))
			{ // Refresh token is issued to a different client
				context.SetError("invalid_client", "Refresh token was issued for a different client");
				return;
			}

			var userId = context.Ticket.Properties.Get<string>("userId");
			if (string.IsNullOrWhiteSpace(userId))
			{
				context.SetError("invalid_grant", "Invalid ticket metadata");
				return;
			}

			var user = await this.UserManager.FindByIdAsync(userId, ct);
			if (user == null)
			{ // no such user!
				MarkAsInvalidGrant(context, null);
				return;
			}

			var result = await this.CanSignInAsync(user, ct).ConfigureAwait(false);
			if (result.HasFailed)
			{ // sign in now allowed
				MarkAsInvalidGrant(context, result);
				return;
			}

			// The stamp is read once here because both branches below need it. It is null when the
			// token carries no stamp claim.
			var tokenSecurityStamp = context.Ticket.Identity.FindFirst(this.UserManager.Options.ClaimsIdentity.SecurityStampClaimType)?.Value;
			if (this.UserManager.SupportsUserSecurityStamp)
			{ // verify that the token is still valid!
				var userSecurityStamp = this.UserManager.GetSecurityStamp(user);
				// Changing the user's security stamp makes every refresh token issued before the
				// change fail here.
				if (!string.Equals(userSecurityStamp, tokenSecurityStamp, StringComparison.Ordinal))
				{ // the token has been revoked ?
					context.SetError("invalid_grant", "Token has been revoked");
					return;
				}
			}
			else
			{ // Do not accept tokens if security stamp is required but not supported
				// A token that carries a stamp is refused when the user manager cannot verify
				// stamps.
				if (!string.IsNullOrWhiteSpace(tokenSecurityStamp))
				{
					context.SetError("invalid_grant", "Unsupported security stamp");
					return;
				}
			}

			var identity = await this.CreateIdentityAsync(user, ct);
			if (identity == null)
			{ // could not create identity for user?
				context.Rejected();
				return;
			}

			var props = new AuthenticationProperties();
			props.Items["as:client_id"] = context.ClientId ?? string.Empty;
			props.Items["userName"] = identity.Name;

			// Create a new ticket with the updated claims
			var ticket = new AuthenticationTicket(identity, props);

			// Send the final result containing a new ticket
			context.Validated(ticket);
		}

	}

}
