namespace Renvolia.Authentication
{
	/// <summary>Authority that gives and checks the PIN code of a user</summary>
	public interface IPinCodeAuthority
	{
		string GetUserPinCode(UserDirectory directory, string user, out bool fromCache);

		bool CheckPinCode(UserDirectory directory, string user, string pinCode);
	}
}
