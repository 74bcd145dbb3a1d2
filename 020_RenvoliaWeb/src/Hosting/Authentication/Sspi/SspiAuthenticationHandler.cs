using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	/// <summary>
	/// Handshake state is attached to the connection, so multi-leg NTLM or Negotiate exchanges span
	/// several requests on the same connection.
	/// </summary>
	internal class SspiAuthenticationHandler : AuthenticationHandler<SspiAuthenticationOptions>
	{
		private const string SessionSatetKey = "sspi:Session";
		private const string ProviderKey = "sspi:Provider";
		private const string UserSidKey = "sspi:UserSID";

		/// <summary>
		/// Protocol names match without case; only NTLM, Negotiate and Digest have factories.
		/// </summary>
		static private readonly Dictionary<string, Func<SspiAuthenticationOptions, SecurityPackage>> s_registeredPackages = RegisterInitialPackages();

		protected SspiSessionState Session { get; private set; }

		protected string Protocol { get; private set; }

		protected string IncomingBlob { get; private set; }

		protected string OutgoingBlob { get; private set; }

		protected static SspiSessionState GetSessionState(IDspWebContext context)
		{
			var connection = context.Connection;
			// Null when there is no connection or no state attached to it.
			return connection != null && connection.TryGetItem<SspiSessionState>(SessionSatetKey, out var package)
				? package
				: null;
		}

		protected static void SetSessionState(IDspWebContext context, SspiSessionState package)
		{
			var connection = context.Connection;
			// State cannot be stored without a connection to carry it.
			if (connection == null) throw new InvalidOperationException("Web context must have a valid Connnection instance");
			connection.AttachItem(SessionSatetKey, package);
		}

		protected static void DeleteSessionState(IDspWebContext context)
		{
			var connection = context.Connection;
			connection?.DetachItem(SessionSatetKey, dispose: true);
		}

		/// <summary>Decode the content of the Authorization header sent by browser</summary>
		/// <param name="headerValue">Value if the authorization header</param>
		/// <param name="token">Output parameter, will be set to the authentication token, if it is encoded in the header</param>
		/// <returns>Name of the authentication Protocol used (usually NTLM or Digest)</returns>
		private static string DecodeProtocol(string headerValue, out string token)
		{
			// Example: "Negotiate abc" gives protocol "Negotiate" and token "abc"; "Negotiate"
			// alone gives a null token.
			token = null;

			headerValue = headerValue.Trim();
			int p = headerValue.IndexOf(' ');
			if (p < 0)
				return headerValue; // full protocol header

			token = headerValue.Substring(p + 1).Trim();
			return headerValue.Substring(0, p); // actual protocol id
		}

		private static Dictionary<string, Func<SspiAuthenticationOptions, SecurityPackage>> RegisterInitialPackages()
		{
			var m = new Dictionary<string, Func<SspiAuthenticationOptions, SecurityPackage>>(
				StringComparer.OrdinalIgnoreCase
			);
			m["NTLM"] = (options) => new NtlmSecurityPackage();
			m["Negotiate"] = (options) => new NegotiateSecurityPackage();
			m["Digest"] = (options) => new DigestSecurityPackage();
			return m;
		}

		protected static SecurityPackage CreatePackageFromProtocolId(string protocol, SspiAuthenticationOptions options)
		{
			SecurityPackage package = null;
			if (s_registeredPackages.TryGetValue(protocol, out var factory))
			{
				package = factory(options);
			}
			// Null for a protocol with no registered factory.
			return package;
		}

		protected virtual async Task<AuthenticationTicket> ProcessAuthenticationRequestAsync(SspiSessionState session, string headerValue)
		{
			AuthenticationTicket ticket = null;
			try
			{

				// extract the protocol and token
				string token;
				var protocol = DecodeProtocol(headerValue, out token);
				this.Protocol = protocol;
				this.IncomingBlob = token;

				if (session == null)
				{
					// No current session, create a new one
					session = new SspiSessionState();
					SetSessionState(this.Context, session);
					this.Session = session;
				}
				// validate it is the same protocol as the one used to start the request
				else if (session.Package != null && !string.Equals(protocol, session.Package.Id, StringComparison.OrdinalIgnoreCase))
				{
					// The client switched protocol mid-session. The old package and its ticket are
					// dropped so the handshake restarts with the new protocol.
					session.Package.Dispose();
					session.Package = null;
					session.Ticket = null;
				}

				var package = session.Package;
				if (package == null)
				{ // No current usable package

					// A protocol must be both listed in Options.Providers and registered;
					// otherwise no ticket is produced.
					if (!Options.Providers.Contains(protocol, StringComparer.OrdinalIgnoreCase))
					{ // not supported
						return null;
					}

					package = CreatePackageFromProtocolId(protocol, Options);
					if (package == null)
					{ // no package registered for this protocol
						return null;
					}
					session.Package = package;
				}

				if (!package.IsCompleted)
				{
					// A non-empty outgoing blob means another leg is needed. The request ends with
					// 401, and ApplyResponseChallengeAsync sends the blob.
					string outgoing = package.GetOutgoingDigestBlob(token);
					if (!string.IsNullOrEmpty(outgoing))
					{
						OutgoingBlob = outgoing;
						throw new DspRequestAbortException(DspResult.Unauthorized);
					}

					// continue handshake
					if (!package.IsCompleted)
					{
						// The handshake neither finished nor asked for another leg. A package
						// error is sent and the connection is closed.
						if (package.Error != null)
						{ // Send the error to the browser
							throw new DspRequestAbortException(DspResult.Unauthorized, package.Error) { ForceClose = true };
						}
						return null;
					}

					// auth successful, extract the security identity
					var identity = package.GetWindowsIdentity();
					if (identity == null)
					{
						return null;
					}

					var properties = new AuthenticationProperties
					{
						{ ProviderKey, package.Id },
						{ UserSidKey, identity.User.ToString() }
					};

					// add the protocol to the tickets properties so that is can be persisted in the cookie
					// also raise the context notification so the user gets the identity as well
					var validateContext = new SspiValidateIdentityContext(Context, Options, identity, properties);

					await Options.Events.ValidateIdentity(validateContext, Cancellation).ConfigureAwait(false);
					// When not validated, the session ticket is cleared too, so later requests on
					// this connection get no ticket from it.
					if (validateContext.IsValidated == false)
					{
						ticket = null;
						session.Ticket = null;
					}
					else
					{
						ticket = validateContext.Ticket;
						session.Ticket = ticket;
					}
				}
				else
				{ // already authenticated
					// Once the package is complete, later headers on the connection reuse the
					// stored ticket without running the package again.
					ticket = session.Ticket;
				}

				return ticket;
			}
			catch (Exception ex) when (ex.IsFatalError() == false)
			{
				// Abort exceptions carry the 401 response and must reach the host unchanged,
				// bypassing the Exception event.
				if (ex is DspRequestAbortException)
				{
					throw;
				}

				// Give application opportunity to include response data
				var errorContext = new SspiExceptionContext(Context, Options, ex, ticket);
				Options.Events.Exception(errorContext);
				if (errorContext.Rethrow)
				{
					throw;
				}

				// When not rethrown, the event handler may supply the ticket through errorContext.
				return errorContext.Ticket;
			}
		}

		protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			this.Session = GetSessionState(this.Context);

			string headerValue = this.Request.Headers.Get(Options.AuthorizationHeader);
			if (string.IsNullOrWhiteSpace(headerValue))
			{ // not requested
				// No header: the ticket from an earlier handshake on this connection is used, or
				// null if there was none.
				return Task.FromResult(this.Session?.Ticket);
			}

			return ProcessAuthenticationRequestAsync(this.Session, headerValue);
		}

		protected override Task ApplyResponseChallengeAsync()
		{
			if (Response.StatusCode != HttpStatusCode.Unauthorized)
			{
				return Task.CompletedTask;
			}

			// A pending blob takes precedence; otherwise one challenge header is added per
			// configured provider, in list order.
			if (!string.IsNullOrEmpty(OutgoingBlob))
			{ // created by the digest provider
				Response.Headers.Add(Options.ChallengeHeader, OutgoingBlob);
			}
			else
			{
				// add challenges for every configured provider
				foreach (string provider in Options.Providers)
				{
					// This check is case-sensitive. Digest gets a generated challenge; other
					// providers get their bare name.
					if (provider == "Digest")
					{
						Response.Headers.Add(Options.ChallengeHeader, DigestSecurityPackage.GetChallenge(this.Context, Options));
					}
					else
					{
						Response.Headers.Add(Options.ChallengeHeader, provider);
					}
				}
			}
			return Task.CompletedTask;
		}

	}

	internal class SspiSessionState : IDisposable
	{

		public SecurityPackage Package { get; set; }

		public AuthenticationTicket Ticket { get; set; }

		public void Dispose()
		{
			// The finally block clears both fields even if disposing the package throws.
			try
			{
				var package = this.Package;
				package?.Dispose();
			}
			finally
			{
				this.Package = null;
				this.Ticket = null;
			}
		}

	}

}
