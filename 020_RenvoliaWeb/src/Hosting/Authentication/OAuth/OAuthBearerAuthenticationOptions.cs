namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using NodaTime;

	/// <summary>Settings of the bearer authentication (access tokens in the Authorization header)</summary>
	public class OAuthBearerAuthenticationOptions : AuthenticationOptions
	{
		public OAuthBearerAuthenticationOptions()
			: base("Bearer")
		{
			this.Clock = SystemClock.Instance;
		}

		/// <summary>Value of the WWW-Authenticate header of a 401 response (default: "Bearer", with the realm if any)</summary>
		public string Challenge { get; set; }

		public string Realm { get; set; }

		/// <summary>Format of the access tokens</summary>
		public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }

		/// <summary>Reads the access tokens (by default, through <see cref="AccessTokenFormat"/>)</summary>
		public IAuthenticationTokenProvider AccessTokenProvider { get; set; }

		public IOAuthBearerAuthenticationEvents Events { get; set; }

		/// <summary>Clock used to check the expiration of the tickets</summary>
		public IClock Clock { get; set; }
	}

}
