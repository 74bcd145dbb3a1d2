namespace Renvolia.Web.Hosting.Authentication.Headers
{

	/// <summary>Ticket read from the credentials of a request, that the application validates or rejects</summary>
	public sealed class HttpHeaderValidateIdentityContext : BaseValidatingTicketContext<HttpHeaderAuthenticationOptions>
	{
		public HttpHeaderValidateIdentityContext(IDspWebContext context, HttpHeaderAuthenticationOptions options, AuthenticationTicket ticket)
			: base(context, options, ticket)
		{ }
	}

}
