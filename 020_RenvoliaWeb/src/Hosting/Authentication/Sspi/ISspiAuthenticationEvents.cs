namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Events raised by the SSPI authentication</summary>
	public interface ISspiAuthenticationEvents
	{
		/// <summary>Called when the handshake failed</summary>
		void Exception(SspiExceptionContext context);

		/// <summary>Called with the Windows identity of the client, to validate or reject it</summary>
		Task ValidateIdentity(SspiValidateIdentityContext context, CancellationToken ct);
	}

}
