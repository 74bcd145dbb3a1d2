namespace Renvolia.Authentication
{
	/// <summary>Authority that finds a user by his e-mail address</summary>
	public interface IEmailSearchableAuthority
	{
		/// <summary>Returns the user that owns the address, or null</summary>
		string SearchByEmail(UserDirectory directory, string email, out bool fromCache);
	}
}
