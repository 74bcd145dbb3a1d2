namespace Renvolia.Web.Hosting.Authentication
{
	using System.Security.Claims;
	using System.Threading.Tasks;

	/// <summary>Authentication of the user of a web request</summary>
	public interface IDspWebAuthenticationFeature
	{
		/// <summary>Name of the user, or empty</summary>
		string Name { get; }

		ClaimsPrincipal User { get; set; }

		ClaimsIdentity Identity { get; }

		bool IsAuthenticated { get; }

		IAuthenticationHandler Handler { get; set; }

		/// <summary>Sets the manager and mode used to authenticate the request</summary>
		void Configure(AuthenticationManager manager, DspAuthenticationMode mode);

		/// <summary>Authenticates the request, and returns the result to send instead of the response (or null)</summary>
		Task<DspResult> AuthenticateAsync();
	}

}
