/*
 * Builds the SSPI authentication plugin: it fills missing Events and TicketDataFormat on the
 * supplied options object, changing that object in place, and creates a new
 * SspiAuthenticationHandler on each CreateHandler call.
 */
namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System.Security.Cryptography;
	using System.Security.Principal;
	using Renvolia.Collections.Caching;
	using Renvolia.Crypto;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Web.DataProtection;
	using Renvolia.Web.Hosting.Authentication.DataHandler;

	/// <summary>Middleware for SSPI authentication</summary>
	public class SspiAuthenticationPlugin : AuthenticationPlugin<SspiAuthenticationOptions>
	{

		/// <summary>Plugin for SSPI authentication</summary>
		public SspiAuthenticationPlugin(SspiAuthenticationOptions options, IDataProtectionProvider? dataProtectionProvider = null)
			: base(options)
		{
			if (Options.Events == null)
			{
				Options.Events = new SspiAuthenticationEvents();
			}

			if (Options.TicketDataFormat == null)
			{
				// With no provider given, tickets are protected by DPAPI at machine scope, so they
				// cannot be read on another machine.
				dataProtectionProvider ??= new DpapiDataProtectionProvider(DataProtectionScope.LocalMachine);

				// The three purpose strings must match for unprotecting to succeed; changing any
				// of them makes earlier tickets unreadable.
				Options.TicketDataFormat = new TicketDataFormat(
					dataProtectionProvider.CreateProtector(
						GetType().FullName!,
						Options.AuthenticationType,
						"v1"));
			}
		}

		/// <inheritdoc />
		protected override AuthenticationHandler<SspiAuthenticationOptions> CreateHandler()
		{
			return new SspiAuthenticationHandler();
		}
	}

}
