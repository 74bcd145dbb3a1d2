namespace Renvolia.Web.Hosting.Authentication.Headers
{
	using System.Collections.Generic;
	using Renvolia.Web.Hosting.Authentication.Headers.Packages;

	/// <summary>Settings of the authentication by the credentials that each request carries (Authorization header, client certificate)</summary>
	public class HttpHeaderAuthenticationOptions : AuthenticationOptions
	{
		public HttpHeaderAuthenticationOptions()
			: base("HttpHeader")
		{
			this.Packages = new List<HttpSchemePackage>();
			this.Events = new HttpHeaderAuthenticationEvents();
		}

		/// <summary>Schemes accepted, tried in order</summary>
		public List<HttpSchemePackage> Packages { get; }

		/// <summary>Validates the identities read from the requests</summary>
		public HttpHeaderAuthenticationEvents Events { get; set; }

		/// <summary>Realm sent in the challenges</summary>
		public string Realm { get; set; }
	}

}
