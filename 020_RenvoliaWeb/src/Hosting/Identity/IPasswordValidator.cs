namespace Renvolia.Web.Hosting.Identity
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Checks that a password follows the rules of a user manager</summary>
	public interface IPasswordValidator<TUser>
		where TUser : class
	{
		Task<IdentityResult> ValidateAsync(TUser user, string password, UserManager<TUser> manager, CancellationToken ct);
	}

}
