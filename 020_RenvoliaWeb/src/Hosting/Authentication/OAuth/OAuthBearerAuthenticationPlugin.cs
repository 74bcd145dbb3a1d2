/*
 * Fills in the missing options of the bearer authentication before any request: default events, a
 * default token provider, and a ticket format. That format is sealed by a protector whose purposes
 * are this plug-in's type name, the authentication type and a version.
 */
namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System.Security.Cryptography;
	using Renvolia.Crypto;
	using Renvolia.Web.DataProtection;
	using Renvolia.Web.Hosting.Authentication.DataHandler;

	/// <summary>Plug-in that authenticates the requests with an access token given in the Authorization header ("Bearer ...")</summary>
	public class OAuthBearerAuthenticationPlugin : AuthenticationPlugin<OAuthBearerAuthenticationOptions>
	{
		public OAuthBearerAuthenticationPlugin(OAuthBearerAuthenticationOptions options, IDataProtectionProvider dataProtectionProvider = null)
			: base(options)
		{
			if (this.Options.Events == null)
			{
				this.Options.Events = new OAuthBearerAuthenticationEvents();
			}
			if (this.Options.AccessTokenProvider == null)
			{
				this.Options.AccessTokenProvider = new AuthenticationTokenProvider();
			}
			if (this.Options.AccessTokenFormat == null)
			{
				// Without a given provider, DPAPI with the machine scope is used, so tokens can be
				// read back only on the same machine.
				dataProtectionProvider ??= new DpapiDataProtectionProvider(DataProtectionScope.LocalMachine);

				this.Options.AccessTokenFormat = new TicketDataFormat(
					dataProtectionProvider.CreateProtector(
						GetType().FullName,
						this.Options.AuthenticationType,
						"v1"));
			}
		}

		protected override AuthenticationHandler<OAuthBearerAuthenticationOptions> CreateHandler()
		{
			return new OAuthBearerAuthenticationHandler();
		}
	}

}
