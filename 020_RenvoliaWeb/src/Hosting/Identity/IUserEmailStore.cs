namespace Renvolia.Web.Hosting.Identity
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Store of the e-mail addresses of the users</summary>
	public interface IUserEmailStore<TUser> : IUserStore<TUser>
	{
		/// <summary>Returns the user, or null if there is none with this address</summary>
		Task<TUser> FindByEmailAsync(string email, CancellationToken ct);

		string GetEmail(TUser user);

		bool GetEmailConfirmed(TUser user);

		void SetEmail(TUser user, string email);

		void SetEmailConfirmed(TUser user, bool confirmed);
	}

}
