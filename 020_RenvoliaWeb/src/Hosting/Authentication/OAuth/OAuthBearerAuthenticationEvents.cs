namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Default <see cref="IOAuthBearerAuthenticationEvents"/> implementation.
	/// </summary>
	public class OAuthBearerAuthenticationEvents : IOAuthBearerAuthenticationEvents
	{

		/// <summary>
		/// Defaults do nothing: validation completes at once and exceptions pass through, so the
		/// handler's own outcome stands unless a callback is set.
		/// </summary>
		public OAuthBearerAuthenticationEvents()
		{
			this.OnValidateIdentity = (context, ct) => Task.CompletedTask;
			this.OnException = context => { };
		}

		/// <summary>
		/// Invoked if exceptions are thrown during request processing. The exceptions will be re-thrown after this event unless suppressed.
		/// </summary>
		public Action<OAuthBearerExceptionContext> OnException { get; set; }

		/// <summary>
		/// Invoked after the security ticket has been validated and is ready to create a <see cref="T:System.Security.Claims.ClaimsIdentity" />.
		/// </summary>
		public Func<OAuthBearerValidateIdentityContext, CancellationToken, Task> OnValidateIdentity { get; set; }

		/// <summary>
		/// Invoked if exceptions are thrown during request processing. The exceptions will be re-thrown after this event unless suppressed.
		/// </summary>
		/// <param name="context">Contains information about the event.</param>
		public virtual void Exception(OAuthBearerExceptionContext context)
		{
			// The handler, not this method, rethrows, based on the context's Rethrow.
			this.OnException(context);
		}

		/// <summary>
		/// Invoked before a <see cref="T:System.Security.Claims.ClaimsIdentity" /> is created.
		/// </summary>
		/// <param name="context">Contains information about the event.</param>
		/// <param name="ct">The <see cref="CancellationToken"/> used to abort the operation</param>
		public virtual Task ValidateIdentity(OAuthBearerValidateIdentityContext context, CancellationToken ct)
		{
			// An already cancelled request throws OperationCanceledException without calling
			// OnValidateIdentity; the handler's catch then reports it through Exception.
			ct.ThrowIfCancellationRequested();
			return this.OnValidateIdentity(context, ct);
		}
	}
}
