namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Store of the password hashes of the users</summary>
	public interface IUserPasswordStore<TUser> : IUserStore<TUser>
	{
		string GetHashedPassword(TUser user);

		bool HasPassword(TUser user);

		void SetPasswordHash(TUser user, string passwordHash);
	}

}
