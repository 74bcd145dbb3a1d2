namespace Renvolia.Collections.Bloom
{
	/// <summary>Hash of a key that a Bloom filter spreads over its slots (ex: the MD5 or SHA1 digest of the key, at least 8 bytes)</summary>
	public delegate byte[] BloomHashFunction<in TKey>(TKey key);
}
