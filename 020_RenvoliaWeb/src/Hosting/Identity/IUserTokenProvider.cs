namespace Renvolia.Web.Hosting.Identity
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Issues the tokens that a user presents for a purpose (password reset, confirmation, ...), and checks them</summary>
	public interface IUserTokenProvider<TUser>
		where TUser : class
	{
		Task<string> GenerateAsync(string? purpose, UserManager<TUser> manager, TUser user, CancellationToken ct);

		Task<bool> ValidateAsync(string? purpose, string? token, UserManager<TUser> manager, TUser user, CancellationToken ct);
	}

}
