/*
 * Holds the settings read by the SSPI authentication plugin and handler. The constructor fills in
 * the header names, the system clock, an empty provider list and a random digest secret, then
 * applies the standard providers. Events and TicketDataFormat start unset and are filled in by the
 * plugin when it is constructed; SessionStore stays null unless the caller sets it.
 */
namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting.Authentication.DataHandler;
	using NodaTime;

	/// <summary>Provides programmatic configuration for the Sspi authentication middleware.</summary>
	public class SspiAuthenticationOptions : AuthenticationOptions
	{
		public SspiAuthenticationOptions()
			: base("SSPI")
		{
			this.AuthorizationHeader = "Authorization";
			this.ChallengeHeader = "WWW-Authenticate";
			this.Clock = SystemClock.Instance;
			this.Providers = new List<string>();
			this.DigestSecret = CreateDigestSecret();

			// Runs last, after every default above has been assigned.
			this.WithStandardProviders();
		}

		public string AuthorizationHeader
		{
			get { return m_authorizationHeader; }
			set
			{
				// Null is refused, but an empty string is accepted.
				Contract.NotNull(value, nameof(value));
				m_authorizationHeader = value;
			}
		}
		private string m_authorizationHeader;

		public string ChallengeHeader
		{
			get { return m_challengeHeader; }
			set
			{
				Contract.NotNull(value, nameof(value));
				m_challengeHeader = value;
			}
		}
		private string m_challengeHeader;

		/// <summary>List of negotiation protocols enabled for SSPI authentication</summary>
		public List<string> Providers { get; set; }

		/// <summary>Object that receives notification during the SSPI challenge workflow</summary>
		public ISspiAuthenticationEvents Events { get; set; }

		public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }

		/// <summary>Clock used to validate timestamps</summary>
		public IClock Clock { get; set; }

		public IAuthenticationSessionStore SessionStore { get; set; }

		public string DigestSecret { get; set; }

		/// <summary>
		/// 32 random bytes encode to a 44-character Base64 string. Each options instance gets its
		/// own secret, and DigestSecurityPackage.GetChallenge hashes it into the nonce, so nonces
		/// from one instance cannot be rebuilt with another's secret.
		/// </summary>
		private static string CreateDigestSecret()
		{
			var bytes = new byte[32];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return Convert.ToBase64String(bytes);
		}

	}

}
