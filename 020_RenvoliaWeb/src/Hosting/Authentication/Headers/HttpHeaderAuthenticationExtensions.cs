namespace Renvolia.Web.Hosting.Authentication.Headers
{
	using System;

	public static class HttpHeaderAuthenticationExtensions
	{
		/// <summary>Authenticates the requests of the application by the credentials that they carry, with the packages added to the options</summary>
		public static TApplication UseHttpHeaderAuthentication<TApplication>(this TApplication app, Action<HttpHeaderAuthenticationOptions> configureOptions)
			where TApplication : IDspWebApplication
		{
			var options = new HttpHeaderAuthenticationOptions();
			configureOptions?.Invoke(options);
			app.Authentication.Use(new HttpHeaderAuthenticationPlugin(options));
			return app;
		}
	}

}
