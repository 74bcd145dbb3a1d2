namespace Renvolia.Collections.Bloom
{

	/// <summary>Counting Bloom filter</summary>
	public sealed class CountingBloomFilter<TKey> : BloomFilter<TKey, NibbleVector>
	{
		/// <summary>Creatre a new Counting Bloom filter of a specific capacity</summary>
		/// <param name="capacity">Number of expected items</param>
		/// <param name="errorRate">Acceptable error rate</param>
		/// <param name="hashFunction">Cryptographical hash function used to generate the data distribution (MD5,SHA1,...)</param>
		public CountingBloomFilter(int capacity, double errorRate, BloomHashFunction<TKey> hashFunction) : base(capacity, errorRate, true, hashFunction) { }

		/// <summary>Returns true if this filter is read-only (and cannot be modified).</summary>
		public override bool IsReadOnly => false;

		/// <summary>Returns true if this filter supports <see cref="BloomFilter.Remove(TKey[])"/>.</summary>
		public override bool SupportsDeletion => true;

		/// <summary>Allocate a new bitmap of a specific capacity</summary>
		protected override NibbleVector AllocateBitmap(int capacity)
		{
			// Each slot is a 4-bit counter, two per byte, so a slot holds up to 15 adds before
			// Increment throws.
			return new NibbleVector(capacity);
		}

		protected override NibbleVector ResizeBitmap(NibbleVector bitmap, int newCapacity)
		{
			// The same instance is returned. Existing counters are kept, and added counters start
			// at zero.
			bitmap.Resize(newCapacity);
			return bitmap;
		}
	}

}
