/*
 * Plugs the header authentication into the chain, with a new handler for each request.
 */
namespace Renvolia.Web.Hosting.Authentication.Headers
{

	/// <summary>Plug-in that authenticates each request by the credentials it carries</summary>
	public class HttpHeaderAuthenticationPlugin : AuthenticationPlugin<HttpHeaderAuthenticationOptions>
	{
		public HttpHeaderAuthenticationPlugin(HttpHeaderAuthenticationOptions options)
			: base(options)
		{
			// Events has a public setter and may be null, so the default events, which reject
			// every identity, are put back.
			if (this.Options.Events == null)
			{
				this.Options.Events = new HttpHeaderAuthenticationEvents();
			}
		}

		protected override AuthenticationHandler<HttpHeaderAuthenticationOptions> CreateHandler()
		{
			return new HttpHeaderAuthenticationHandler();
		}
	}

}
