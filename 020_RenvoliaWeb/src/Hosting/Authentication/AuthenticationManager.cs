namespace Renvolia.Web.Hosting.Authentication
{

	/// <summary>Authentication settings of a web application</summary>
	public class AuthenticationManager
	{
		/// <summary>When the requests are authenticated</summary>
		public DspAuthenticationMode AuthenticationMode { get; set; }

		/// <summary>Handler that authenticates the requests, or null if there is none</summary>
		public IAuthenticationHandler Handler { get; set; }
	}

}
