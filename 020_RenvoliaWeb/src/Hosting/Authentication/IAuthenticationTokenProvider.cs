namespace Renvolia.Web.Hosting.Authentication
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Creates the tokens given to the clients, and reads them back</summary>
	public interface IAuthenticationTokenProvider
	{
		Task CreateAsync(AuthenticationTokenCreateContext context, CancellationToken ct);

		Task ReceiveAsync(AuthenticationTokenReceiveContext context, CancellationToken ct);
	}

}
