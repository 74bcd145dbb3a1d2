namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System;

	/// <summary>
	/// Encapsulates data associated with a <see cref="OAuthBearerAuthenticationEvents.OnException"/> event.
	/// </summary>
	public sealed class OAuthBearerExceptionContext : ExceptionBaseContext<OAuthBearerAuthenticationOptions>
	{
		/// <summary>
		/// The handler passes a null ticket when the failure happens before a ticket was read.
		/// </summary>
		public OAuthBearerExceptionContext(IDspWebContext context, OAuthBearerAuthenticationOptions options, Exception exception, AuthenticationTicket ticket)
			: base(context, options, exception, ticket)
		{ }

	}
}
