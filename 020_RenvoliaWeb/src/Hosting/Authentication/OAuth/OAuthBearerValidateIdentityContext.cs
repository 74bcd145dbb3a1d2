namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	/// <summary>
	/// Raised prior to the ClaimsIdentity being created allowing developers to specify how to create the ClaimsIdentity
	/// </summary>
	public sealed class OAuthBearerValidateIdentityContext : BaseValidatingTicketContext<OAuthBearerAuthenticationOptions>
	{
		/// <summary>
		/// The handler marks this validated up front when the ticket's identity is authenticated.
		/// </summary>
		public OAuthBearerValidateIdentityContext(
			IDspWebContext context,
			OAuthBearerAuthenticationOptions options,
			AuthenticationTicket ticket
		)
			: base(context, options, ticket)
		{
		}
	}
}
