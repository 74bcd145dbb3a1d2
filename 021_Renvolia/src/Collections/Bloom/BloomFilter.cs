namespace Renvolia.Collections.Bloom
{
	using System;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Bloom filter: tells that a key is surely not in a set, or probably is, with an error rate chosen for a number of keys</summary>
	/// <typeparam name="TKey">Type of the keys</typeparam>
	/// <typeparam name="TBitmap">Slots of the filter</typeparam>
	[DebuggerDisplay("Count={Count}, Capacity={Capacity}, ErrorRate={ErrorRate}, Slots={SlotCount}, Hashes={HashCount}")]
	public abstract class BloomFilter<TKey, TBitmap>
		where TBitmap : IBloomBitmap
	{
		private readonly BloomHashFunction<TKey> m_hashFunction;
		private readonly bool m_counting;

		/// <param name="capacity">Number of expected keys</param>
		/// <param name="errorRate">Acceptable rate of false positives, between 0 and 1</param>
		/// <param name="counting">If true, the slots count the keys (so that keys can be removed); else they are bits</param>
		/// <param name="hashFunction">Hash of the keys</param>
		protected BloomFilter(int capacity, double errorRate, bool counting, BloomHashFunction<TKey> hashFunction)
		{
			if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be greater than zero");
			if (errorRate <= 0 || errorRate >= 1) throw new ArgumentOutOfRangeException(nameof(errorRate), errorRate, "Error rate must be between 0 and 1");
			Contract.NotNull(hashFunction);

			this.Capacity = capacity;
			this.ErrorRate = errorRate;
			m_counting = counting;
			m_hashFunction = hashFunction;

			// optimal number of slots and of hashes for n keys at the error rate p: m = -n.ln(p) / ln(2)², k = m/n.ln(2)
			this.SlotCount = (int) Math.Ceiling(-capacity * Math.Log(errorRate) / (Math.Log(2) * Math.Log(2)));
			this.HashCount = Math.Max(1, (int) Math.Round((double) this.SlotCount / capacity * Math.Log(2)));
			this.Bitmap = AllocateBitmap(this.SlotCount);
		}

		/// <summary>Number of expected keys</summary>
		public int Capacity { get; }

		public double ErrorRate { get; }

		/// <summary>Number of keys added (less those removed)</summary>
		public int Count { get; private set; }

		public int SlotCount { get; }

		/// <summary>Number of slots that each key marks</summary>
		public int HashCount { get; }

		/// <summary>Size of the slots, in bytes</summary>
		public int Size => this.Bitmap.Bytes;

		protected TBitmap Bitmap { get; }

		/// <summary>If true, this filter supports <see cref="Remove(TKey[])"/></summary>
		public abstract bool SupportsDeletion { get; }

		/// <summary>Returns true if this filter is read-only (and cannot be modified)</summary>
		public abstract bool IsReadOnly { get; }

		/// <summary>Allocate a new bitmap of a specific capacity</summary>
		protected abstract TBitmap AllocateBitmap(int capacity);

		/// <summary>Resize the bitmap to handle a different amount of bits</summary>
		protected abstract TBitmap ResizeBitmap(TBitmap bitmap, int newCapacity);

		/// <summary>Slots of a key (double hashing of its digest)</summary>
		private int[] GetIndexes(TKey key)
		{
			var digest = m_hashFunction(key);
			if (digest == null || digest.Length < 8) throw new InvalidOperationException("The hash function must return at least 8 bytes");
			uint h1 = BitConverter.ToUInt32(digest, 0);
			uint h2 = BitConverter.ToUInt32(digest, 4);
			var indexes = new int[this.HashCount];
			for (int i = 0; i < indexes.Length; i++)
			{
				indexes[i] = (int) ((h1 + (ulong) i * h2) % (uint) this.SlotCount);
			}
			return indexes;
		}

		/// <summary>Adds a key</summary>
		public void Add(TKey key)
		{
			if (this.IsReadOnly) throw new InvalidOperationException("This filter is read-only");
			var indexes = GetIndexes(key);
			if (m_counting) this.Bitmap.Increment(indexes); else this.Bitmap.Set(indexes);
			this.Count++;
		}

		/// <summary>Tests if a key is likely in the filter</summary>
		/// <returns>False if the key is surely not in the filter, true if it probably is</returns>
		public bool Contains(TKey key)
		{
			return this.Bitmap.Test(GetIndexes(key));
		}

		/// <summary>Removes keys that were added</summary>
		public void Remove(params TKey[] keys)
		{
			if (!this.SupportsDeletion) throw new NotSupportedException("This filter does not support deletion");
			if (this.IsReadOnly) throw new InvalidOperationException("This filter is read-only");
			foreach (var key in keys)
			{
				this.Bitmap.Decrement(GetIndexes(key));
				this.Count--;
			}
		}
	}
}
