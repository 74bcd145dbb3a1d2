namespace Renvolia.WES
{
	/// <summary>
	/// How the gallery searches a user (auth/keyb/search_type): the account typed, found exactly
	/// by its login, or a search of the directory on the configured attributes, as typed on the
	/// keyboard.
	/// </summary>
	public enum SearchType
	{
		AccountSearch,
		Exact = AccountSearch,
		ByLogin = AccountSearch,
		Ldap,
		Keyboard = Ldap,
	}
}
