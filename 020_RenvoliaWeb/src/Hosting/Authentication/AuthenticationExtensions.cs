namespace Renvolia.Web.Hosting.Authentication
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Security.Claims;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	public class UserNameWithDomain : UserNamePasswordIdentity
	{
		/// <summary>
		/// The domain is optional and may be null.
		/// </summary>
		public UserNameWithDomain(string name, string? password, string? domain, string type) : base(name, password, type)
		{
			this.Domain = domain;
		}

		public string? Domain { get; private set; }
	}

	public static class AuthenticationWebContextExtensions
	{
		/// <summary>Ask the context authentication handler to "authenticate" the HTTP request</summary>
		/// <param name="context">HTTP request context</param>
		/// <param name="authenticationType">Name of the authentication type to try.</param>
		/// <returns>First authentication result, or null if there was none</returns>
		/// <exception cref="ArgumentNullException"><paramref name="authenticationType"/> is null</exception>
		/// <exception cref="System.InvalidOperationException">The authentication type was not supported by the handler</exception>
		public static async Task<AuthenticateResult?> AuthenticateAsync(this IDspWebContext context, string authenticationType)
		{
			Contract.NotNull(authenticationType, nameof(authenticationType));

			var authHandler = context.Authentication.Handler;

			var authTypes = new[] { authenticationType };
			var authContext = new AuthenticateContext(authTypes);
			if (authHandler != null)
			{
				await authHandler.AuthenticateAsync(authContext).ConfigureAwait(false);
			}
			var notAccepted = authTypes.Except(authContext.Accepted);
			if (notAccepted.Any())
			{
				throw new InvalidOperationException("The following authentication types were not accepted: " + String.Join(", ", notAccepted));
			}
			return authContext.Results.FirstOrDefault();
		}

		/// <summary>Sign-in the user on the context</summary>
		/// <param name="context">HTTP Request context</param>
		/// <param name="properties">Additional properties of the sign-in</param>
		/// <param name="identities">One or more identities</param>
		/// <exception cref="ArgumentNullException"><paramref name="identities"/> is null</exception>
		/// <exception cref="InvalidOperationException">One of the identity's authentication type was not supported by the handler</exception>
		public static void SignIn(this IDspWebContext context, AuthenticationProperties properties, IEnumerable<ClaimsIdentity> identities)
		{
			Contract.NotNull(identities, nameof(identities));
			var authHandler = context.Authentication.Handler;
			// Null properties pass null items to the handler.
			var inContext = new SignInContext(identities, properties?.Items);
			if (authHandler != null)
			{
				authHandler.SignIn(inContext);
			}
			// The identities are enumerated again here, so pass a materialized collection if
			// producing them has side effects.
			var notAccepted = identities.Select(identity => identity.AuthenticationType).Except(inContext.Accepted);
			if (notAccepted.Any())
			{
				throw new InvalidOperationException("The following authentication types were not accepted: " + String.Join(", ", notAccepted));
			}
		}

		/// <summary>Sign-in the user on the context</summary>
		/// <param name="context">HTTP Request context</param>
		/// <param name="properties">Additional properties of the sign-in</param>
		/// <param name="identity">User identity</param>
		/// <exception cref="InvalidOperationException">One of the identity's authentication type was not supported by the handler</exception>
		public static void SignIn(this IDspWebContext context, AuthenticationProperties properties, ClaimsIdentity identity)
		{
			SignIn(context, properties, [identity]);
		}

		/// <summary>Sign the user out on the context</summary>
		/// <param name="context">HTTP Request context</param>
		/// <param name="authenticationType">Name of the authentication type to sign out of.</param>
		/// <exception cref="ArgumentNullException"><paramref name="authenticationType"/> is null</exception>
		/// <exception cref="InvalidOperationException">The authentication type was not supported by the handler</exception>
		public static void SignOut(this IDspWebContext context, string authenticationType)
		{
			Contract.NotNull(authenticationType, nameof(authenticationType));

			var authHandler = context.Authentication.Handler;
			var authTypes = new[] { authenticationType };

			var authContext = new SignOutContext(authTypes);
			if (authHandler != null)
			{
				authHandler.SignOut(authContext);
			}

			var notAccepted = authTypes.Except(authContext.Accepted);
			if (notAccepted.Any())
			{
				throw new InvalidOperationException("The following authentication types were not accepted: " + String.Join(", ", notAccepted));
			}
		}

		/// <summary>Mark the HTTP request as challenged</summary>
		/// <param name="context">HTTP request context</param>
		/// <param name="properties">Additional properties for the challenge</param>
		/// <param name="authenticationType">Name of the authentication type that is required</param>
		/// <exception cref="ArgumentNullException"><paramref name="authenticationType"/> is null</exception>
		/// <exception cref="System.InvalidOperationException">The authentication type was not supported by the handler</exception>
		public static void Challenge(this IDspWebContext context, AuthenticationProperties properties, string authenticationType)
		{
			Contract.NotNull(authenticationType, nameof(authenticationType));

			// The status becomes 401 before the handler runs, so it is already set if the type is
			// not accepted and this throws.
			context.Response.StatusCode = HttpStatusCode.Unauthorized;

			var authHandler = context.Authentication.Handler;
			var authTypes = new[] { authenticationType };
			var authContext = new ChallengeContext(authTypes, properties?.Items);
			if (authHandler != null)
			{
				authHandler.Challenge(authContext);
			}
			var notAccepted = authTypes.Except(authContext.Accepted);
			if (notAccepted.Any())
			{
				throw new InvalidOperationException("The following authentication types were not accepted: " + String.Join(", ", notAccepted));
			}
		}

	}

	/// <summary>Default implementation of <see cref="IAuthenticationTokenProvider"/> that delegates to optional callbacks</summary>
	public class AuthenticationTokenProvider : IAuthenticationTokenProvider
	{
		/// <summary>Called to create a token</summary>
		public Func<AuthenticationTokenCreateContext, CancellationToken, Task>? OnCreate { get; set; }

		/// <summary>Called to validate a token that was received from clients</summary>
		public Func<AuthenticationTokenReceiveContext, CancellationToken, Task>? OnReceive { get; set; }

		/// <remarks>You can override this as an alternative to using the Create event</remarks>
		public virtual Task CreateAsync(AuthenticationTokenCreateContext context, CancellationToken ct)
		{
			// With no callback set, nothing is written to the context.
			if (this.OnCreate != null)
			{
				return this.OnCreate(context, ct);
			}
			return Task.CompletedTask;
		}

		/// <remarks>You can override this as an alternative to using the Receive event</remarks>
		public virtual Task ReceiveAsync(AuthenticationTokenReceiveContext context, CancellationToken ct)
		{
			if (this.OnReceive != null)
			{
				return this.OnReceive(context, ct);
			}
			return Task.CompletedTask;
		}

		private const byte TOKEN_HEADER_V10 = 0x31; // '1'

		/// <summary>
		/// The layout is "WT", a version byte, 'A' or 'R', a length-prefixed UTF-8 account, then
		/// length-prefixed key bytes, all encoded as base64url. That is 4 fixed bytes before the
		/// account.
		/// </summary>
		public static string EncodeToken(string account, Slice key, bool isRefreshToken)
		{
			var sw = new SliceWriter();

			sw.WriteBytes(0x57, 0x54); // "WT" (WatchDoc Token)
			sw.WriteByte(TOKEN_HEADER_V10); // Version 1.0
			sw.WriteByte(isRefreshToken ? (byte)'R' : (byte)'A');
			sw.WriteVarStringUtf8(account);
			sw.WriteVarBytes(key);

			return Base64Encoding.ToBase64UrlString(sw.ToSlice());
		}

		public static (string Account, Slice Key, bool IsRefreshToken) DecodeToken(string token)
		{
			var r = new SliceReader(Base64Encoding.FromBase64UrlString(token));
			var header = r.ReadBytes(3);
			if (header[0] != 0x57 || header[1] != 0x54) // 'WT'
			{
				throw new FormatException("Invalid token.");
			}
			// Only version '1' is accepted. Any other version byte is rejected the same way as a
			// bad signature.
			if (header[2] != TOKEN_HEADER_V10)
			{
				throw new FormatException("Invalid token.");
			}

			var tokenType = r.ReadByte();
			if (tokenType != 'A' && tokenType != 'R')
			{
				throw new FormatException("Invalid token.");
			}

			var account = r.ReadVarString();
			var key = r.ReadVarBytes();
			// Bytes after the key are not checked.
			return (account, key, tokenType == 'R');

		}

	}

	/// <summary>
	/// Accepted lists every type a handler answered for, whether or not it authenticated. Results
	/// holds only successful authentications.
	/// </summary>
	public sealed class AuthenticateContext : IAuthenticateContext
	{
		private readonly List<AuthenticateResult> m_results = new List<AuthenticateResult>();

		private readonly List<string> m_accepted = new List<string>();

		public AuthenticateContext(IEnumerable<string> authenticationTypes)
		{
			Contract.NotNull(authenticationTypes, nameof(authenticationTypes));
			this.AuthenticationTypes = authenticationTypes;
		}

		public IEnumerable<string?> AuthenticationTypes { get; }
		public IEnumerable<AuthenticateResult?> Results => this.m_results;
		public IEnumerable<string?> Accepted => this.m_accepted;

		public void Authenticated(ClaimsIdentity identity, JsonObject? properties, JsonObject? description)
		{
			var authDesc = new AuthenticationDescription(description ?? new JsonObject());
			// The accepted type comes from the description, not the requested list. If they
			// differ, AuthenticateAsync still throws.
			this.m_accepted.Add(authDesc.AuthenticationType!);
			this.m_results.Add(new AuthenticateResult(identity, new AuthenticationProperties(properties), authDesc));
		}

		public void NotAuthenticated(string authenticationType, JsonObject? properties, JsonObject? description)
		{
			this.m_accepted.Add(authenticationType);
		}
	}
}
