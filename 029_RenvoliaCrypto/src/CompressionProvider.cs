namespace Renvolia.Crypto
{
	/// <summary>
	/// 0 is the default value of this enum, so an unset value means no compression.
	/// </summary>
	public enum CompressionProvider : int
	{
		/// <summary>No data compression</summary>
		None = 0,
		/// <summary>Use the ZSTD algorithm from Facebook</summary>
		Zstd = 1,
	}
}
