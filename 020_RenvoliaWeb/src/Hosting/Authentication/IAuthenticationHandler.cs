namespace Renvolia.Web.Hosting.Authentication
{
	using System.Threading.Tasks;

	/// <summary>Handler of an authentication type for one request; the handlers of a request form a chain</summary>
	public interface IAuthenticationHandler
	{
		/// <summary>Adds the authentication types that this handler (and the next ones) support</summary>
		void GetDescriptions(AuthTypeContext context);

		/// <summary>Authenticates the request for the types asked by <paramref name="context"/></summary>
		Task AuthenticateAsync(IAuthenticateContext context);

		void Challenge(ChallengeContext context);

		void SignIn(SignInContext context);

		void SignOut(SignOutContext context);
	}

}
