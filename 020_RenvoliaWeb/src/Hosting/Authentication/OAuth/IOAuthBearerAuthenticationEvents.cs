namespace Renvolia.Web.Hosting.Authentication.OAuth
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Events raised by the bearer authentication</summary>
	public interface IOAuthBearerAuthenticationEvents
	{
		/// <summary>Called when the token of a request could not be read</summary>
		void Exception(OAuthBearerExceptionContext context);

		/// <summary>Called with the ticket read from the token, to validate or reject it</summary>
		Task ValidateIdentity(OAuthBearerValidateIdentityContext context, CancellationToken ct);
	}

}
