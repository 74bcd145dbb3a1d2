namespace Renvolia.Crypto
{
	/// <summary>
	/// These ids name keys in config and form part of the derivation salt. Changing them orphans
	/// keys already stored.
	/// </summary>
	public static class SecuredKeys
	{
		/// <summary>Key used to create a derived keys to secure other secured resources.</summary>
		public const string ROOT = "root";
		/// <summary>Key used to create a derived keys to secure files.</summary>
		public const string FILE = "file";
	}
}
