namespace Renvolia.Collections.Bloom
{

	/// <summary>Regular Bloom filter</summary>
	public sealed class StandardBloomFilter<TKey> : BloomFilter<TKey, BitVector>
	{
		/// <summary>Creates a new Standard Bloom filter of a specific capacity</summary>
		/// <param name="capacity">Number of expected items</param>
		/// <param name="errorRate">Acceptable error rate</param>
		/// <param name="hashFunction">Cryptographical hash function used to generate the data distribution (MD5,SHA1,...)</param>
		public StandardBloomFilter(int capacity, double errorRate, BloomHashFunction<TKey> hashFunction) : base(capacity, errorRate, false, hashFunction) { }

		/// <summary>If true, this filter supports <see cref="BloomFilter.Remove(TKey[])"/> operations.</summary>
		public override bool SupportsDeletion => false;

		/// <summary>Returns true if this filter is read-only (and cannot be modified).</summary>
		public override bool IsReadOnly => false;

		/// <summary>Allocate a new bitmap of a specific capacity</summary>
		protected override BitVector AllocateBitmap(int capacity)
		{
			// Each slot is one bit, and the bit count is rounded up to whole bytes.
			return new BitVector(capacity);
		}

		/// <summary>Resize the bitmap to handle a different amount of bits</summary>
		/// <param name="bitmap">Bitmap to resize</param>
		/// <param name="newCapacity">Number of bits to byte</param>
		/// <returns>Resized bitmap</returns>
		protected override BitVector ResizeBitmap(BitVector bitmap, int newCapacity)
		{
			// Resize swaps the internal buffer but keeps the same instance, so existing references
			// stay valid and bits below the new size are kept.
			bitmap.Resize(newCapacity);
			return bitmap;
		}

	}

}
