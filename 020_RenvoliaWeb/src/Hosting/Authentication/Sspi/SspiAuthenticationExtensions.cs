using System;

namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	public static class SspiAuthenticationExtensions
	{
		/// <summary>Enable support for the SSPI authentication (Negotiate/NTLM/Digest) methods</summary>
		/// <typeparam name="TApplication">Type of the webapp instance</typeparam>
		/// <param name="app">Web Application</param>
		/// <param name="configureOptions">Handler called with the configurable options</param>
		/// <returns>Web application, so that it can be chained</returns>
		public static TApplication UseSspiAuthentication<TApplication>(
			this TApplication app,
			Action<SspiAuthenticationOptions> configureOptions = null
		) where TApplication : IDspWebApplication
		{
			// Options are created fresh on each call; without a callback the defaults of
			// SspiAuthenticationOptions apply.
			var options = new SspiAuthenticationOptions();
			configureOptions?.Invoke(options);
			app.Authentication.Use(new SspiAuthenticationPlugin(options));
			return app;
		}

		/// <summary>Enable support for the SSPI authentication (Negotiate/NTLM/Digest) methods</summary>
		/// <param name="self">Authentication Manager</param>
		/// <param name="configureOptions">Handler called with the configurable options</param>
		/// <returns>Authentication manager, so that it can be chained</returns>
		public static AuthenticationManager UseSspiAuthentication(
			this AuthenticationManager self,
			Action<SspiAuthenticationOptions> configureOptions = null
		)
		{
			var options = new SspiAuthenticationOptions();
			configureOptions?.Invoke(options);
			self.Use(new SspiAuthenticationPlugin(options));
			return self;
		}

		public static SspiAuthenticationOptions WithStandardProviders(this SspiAuthenticationOptions options)
		{
			// Replaces the whole list, dropping Digest. Negotiate comes before NTLM, which is the
			// order challenges are sent in.
			options.Providers.Clear();
			options.Providers.AddRange(new[]
			{
				"Negotiate",
				"NTLM"
			});
			return options;
		}

		public static SspiAuthenticationOptions WithCustomProviders(this SspiAuthenticationOptions options, params string[] providers)
		{
			options.Providers.Clear();
			// Replaces the list. A name without a registered factory is accepted here, but
			// requests using it get no ticket.
			options.Providers.AddRange(providers);
			return options;
		}
	}
}
