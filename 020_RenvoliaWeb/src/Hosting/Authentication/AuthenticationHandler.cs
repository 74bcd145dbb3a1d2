namespace Renvolia.Web.Hosting.Authentication
{
	using System;
	using System.Linq;
	using System.Security.Claims;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Handler of an authentication type for one request, created by its <see cref="AuthenticationPlugin{TOptions}"/></summary>
	/// <remarks>The handler takes its place in the chain of handlers of the request, authenticates it if its mode is Active, and challenges the client when the response is 401.</remarks>
	public abstract class AuthenticationHandler : IAuthenticationHandler
	{
		private IAuthenticationHandler m_priorHandler;
		private AuthenticationOptions m_baseOptions;
		private Task<AuthenticationTicket> m_authenticateTask;

		protected IDspWebContext Context { get; private set; }

		protected DspWebRequest Request => this.Context.Request;

		protected DspWebResponse Response => this.Context.Response;

		protected CancellationToken Cancellation => this.Context.Cancellation;

		internal async Task<DspResult> BaseInitializeAsync(AuthenticationOptions options, IDspWebContext context)
		{
			m_baseOptions = options;
			this.Context = context;

			m_priorHandler = context.Authentication.Handler;
			context.Authentication.Handler = this;

			context.Response.OnSendingHeaders(state => ((AuthenticationHandler)state).ApplyResponseChallengeAsync(), this);

			if (options.AuthenticationMode == DspAuthenticationMode.Active)
			{
				var ticket = await AuthenticateAsync().ConfigureAwait(false);
				if (ticket?.Identity != null)
				{
					AddUserIdentity(ticket.Identity);
				}
			}
			return null;
		}

		/// <summary>Authenticates the request (once: later calls return the same ticket)</summary>
		/// <returns>Ticket of the user, or null</returns>
		public Task<AuthenticationTicket> AuthenticateAsync()
		{
			return m_authenticateTask ??= AuthenticateCoreAsync();
		}

		protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

		/// <summary>Adds the challenge of this authentication type to a 401 response</summary>
		protected virtual Task ApplyResponseChallengeAsync()
		{
			return Task.CompletedTask;
		}

		private void AddUserIdentity(ClaimsIdentity identity)
		{
			var user = this.Context.User;
			if (user?.Identity == null || !user.Identity.IsAuthenticated)
			{ // replaces the anonymous user
				this.Context.User = new ClaimsPrincipal(identity);
			}
			else
			{
				user.AddIdentity(identity);
			}
		}

		private bool IsAsked(System.Collections.Generic.IEnumerable<string> authenticationTypes)
		{
			return authenticationTypes.Contains(m_baseOptions.AuthenticationType, StringComparer.Ordinal);
		}

		#region IAuthenticationHandler...

		public void GetDescriptions(AuthTypeContext context)
		{
			context.Results.Add(m_baseOptions.Description);
			m_priorHandler?.GetDescriptions(context);
		}

		public async Task AuthenticateAsync(IAuthenticateContext context)
		{
			if (IsAsked(context.AuthenticationTypes))
			{
				var ticket = await AuthenticateAsync().ConfigureAwait(false);
				if (ticket?.Identity != null)
				{
					context.Authenticated(ticket.Identity, ticket.Properties.Items, m_baseOptions.Description.Items);
				}
				else
				{
					context.NotAuthenticated(m_baseOptions.AuthenticationType, null, m_baseOptions.Description.Items);
				}
			}
			if (m_priorHandler != null)
			{
				await m_priorHandler.AuthenticateAsync(context).ConfigureAwait(false);
			}
		}

		public void Challenge(ChallengeContext context)
		{
			// the challenge itself is added when the 401 response is sent
			if (IsAsked(context.AuthenticationTypes))
			{
				context.Accept(m_baseOptions.AuthenticationType, m_baseOptions.Description.Items);
			}
			m_priorHandler?.Challenge(context);
		}

		public void SignIn(SignInContext context)
		{
			// these handlers read the credentials of each request, and keep no session to sign in to
			m_priorHandler?.SignIn(context);
		}

		public void SignOut(SignOutContext context)
		{
			m_priorHandler?.SignOut(context);
		}

		#endregion
	}

	/// <summary>Handler with the options of its plug-in</summary>
	public abstract class AuthenticationHandler<TOptions> : AuthenticationHandler
		where TOptions : AuthenticationOptions
	{
		protected TOptions Options { get; private set; }

		internal Task<DspResult> InitializeAsync(TOptions options, IDspWebContext context)
		{
			this.Options = options;
			return BaseInitializeAsync(options, context);
		}
	}

}
