namespace Renvolia.Web.Hosting.Authentication
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Store of the tokens given to the clients</summary>
	public interface IAuthenticationTokenStore<TToken>
		where TToken : class, IAuthenticationToken
	{
		Task AddTokenAsync(TToken token, CancellationToken ct);

		/// <summary>Returns the token, or null if the store does not hold it</summary>
		Task<TToken> GetTokenAsync(string tokenId, CancellationToken ct);

		/// <summary>Removes a token, and returns false if the store did not hold it</summary>
		Task<bool> RemoveTokenAsync(string tokenId, CancellationToken ct);

		Task RemoveAllTokensBySubjectAsync(string subject, CancellationToken ct);
	}

}
