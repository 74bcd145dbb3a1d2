namespace Renvolia.Authentication
{
	/// <summary>Authority whose accounts (cards, PUK codes, aliases) stand for users of another directory</summary>
	public interface IAliasAuthority
	{
		/// <summary>Id of the directory that holds the aliased users</summary>
		string GetAliasedDirectory(UserDirectory directory);

		bool IsUserAlias(UserDirectory directory, string user, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode);
	}
}
