namespace Renvolia.Authentication
{
	/// <summary>Authority that finds a user by his PUK code</summary>
	public interface IPukSearchableAuthority
	{
		/// <summary>Returns the user that owns the PUK code, or null</summary>
		string SearchByPukCode(UserDirectory directory, string pukCode, out string userDir, out bool fromCache);
	}
}
