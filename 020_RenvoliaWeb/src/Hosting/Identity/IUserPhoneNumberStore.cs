namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Store of the phone numbers of the users</summary>
	public interface IUserPhoneNumberStore<TUser> : IUserStore<TUser>
	{
		string GetPhoneNumber(TUser user);

		bool GetPhoneNumberConfirmed(TUser user);

		void SetPhoneNumber(TUser user, string phoneNumber);

		void SetPhoneNumberConfirmed(TUser user, bool confirmed);
	}

}
