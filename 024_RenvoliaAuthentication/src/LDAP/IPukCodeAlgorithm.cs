namespace Renvolia.Authentication.LDAP
{
	/// <summary>Turns the SID of a user into a PUK code, and back</summary>
	public interface IPukCodeAlgorithm
	{
		string ToPukCode(string userSid, string account);

		/// <summary>SID of the user that owns a PUK code, with the control value that it carries</summary>
		string ToUserSid(string pukCode, string domainSid, out int controlValue);

		/// <summary>Checks the control value of a PUK code against the account that it maps to</summary>
		bool VerifyControlValue(int controlValue, string account);
	}
}
