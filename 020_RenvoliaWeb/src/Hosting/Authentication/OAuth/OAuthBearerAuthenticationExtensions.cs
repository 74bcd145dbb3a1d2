/*
 * Registers bearer-token authentication: builds default options, lets the optional callback adjust
 * them, then adds a plugin wrapping them to the application's authentication pipeline.
 */
namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System;

	public static class OAuthBearerAuthenticationExtensions
	{
		/// <summary>Add support for access token validation via the OAuth 'Bearer' scheme</summary>
		public static TApplication UseOAuthBearerAuthentication<TApplication>(this TApplication app, Action<OAuthBearerAuthenticationOptions>? configureOptions)
			where TApplication : IDspWebApplication
		{
			var options = new OAuthBearerAuthenticationOptions();
			// A null callback leaves every default in place.
			configureOptions?.Invoke(options);
			app.Authentication.Use(new OAuthBearerAuthenticationPlugin(options));
			return app;
		}
	}

}
