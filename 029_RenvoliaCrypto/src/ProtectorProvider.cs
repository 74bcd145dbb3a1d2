namespace Renvolia.Crypto
{
	/// <summary>
	/// 0 is the default value of this enum, so an unset value disables protection.
	/// </summary>
	public enum ProtectorProvider : int
	{
		/// <summary>Disable all data protection</summary>
		None = 0,
		/// <summary>Use AES encryption with derived keys</summary>
		AES = 1,
	}
}
