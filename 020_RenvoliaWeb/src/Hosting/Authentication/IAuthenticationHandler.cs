namespace Renvolia.Web.Hosting.Authentication
{
	using System.Threading.Tasks;

	/// <summary>Authenticates the requests of a web application</summary>
	public interface IAuthenticationHandler
	{
		/// <summary>Authenticates the request, and returns the result to send instead of the response (or null to continue)</summary>
		Task<DspResult> InvokeAsync(IDspWebContext context);

		/// <summary>Adds the authentication types that this handler supports</summary>
		void GetDescriptions(AuthTypeContext context);
	}

}
