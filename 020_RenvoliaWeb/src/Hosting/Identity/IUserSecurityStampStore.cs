namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Store of the security stamps of the users (changed when their credentials change)</summary>
	public interface IUserSecurityStampStore<TUser> : IUserStore<TUser>
	{
		string GetSecurityStamp(TUser user);

		void SetSecurityStamp(TUser user, string stamp);
	}

}
