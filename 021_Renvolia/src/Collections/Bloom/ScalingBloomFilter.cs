namespace Renvolia.Collections.Bloom
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	/// <summary>Scalable Bloom filter made of a growing list of counting Bloom filters</summary>
	/// <typeparam name="TKey">Type of the keys stored in the filter</typeparam>
	public class ScalingBloomFilter<TKey>
	{

		/// <summary>
		/// Each added filter gets half the previous error rate. With errorRate 0.01, the filters
		/// get 0.005, 0.0025, 0.00125 and so on.
		/// </summary>
		private const double ERROR_TIGHTENING_RATIO = 0.5;

		private int m_capacity;
		private double m_errorRate;

		private CountingBloomFilter<TKey>[] m_blooms;

		/// <summary>
		/// m_ids[i] is the lowest id routed to filter i. Entries are appended in ascending order,
		/// and GetBloomId relies on that.
		/// </summary>
		private ulong[] m_ids;

		private ulong m_maxId;

		private int m_numBlooms;
		private int m_count;
		private int m_size;

		private BloomHashFunction<TKey> m_hashFunction;

		public ScalingBloomFilter(int capacity, double errorRate, BloomHashFunction<TKey> hashFunction, ulong startId = 0)
		{
			m_capacity = capacity;
			m_errorRate = errorRate;
			m_hashFunction = hashFunction;
			// There is always at least one filter after construction, so m_blooms[0] exists for
			// GetBloomId's fallback.
			AddNewCountingBloom(startId);
		}

		public int Capacity => m_capacity;

		public double ErrorRate => m_errorRate;

		public int Count => m_count;

		public int NumBlooms => m_numBlooms;

		public ReadOnlyCollection<CountingBloomFilter<TKey>> Blooms
		{
			get
			{
				var blooms = m_blooms;
				if (m_numBlooms == 0 || blooms == null)
				{
					return CollectionHelper<CountingBloomFilter<TKey>>.EmptyReadOnlyList;
				}

				if (blooms.Length != m_numBlooms)
				{
					var clone = new CountingBloomFilter<TKey>[m_numBlooms];
					Array.Copy(blooms, 0, clone, 0, m_numBlooms);
					blooms = clone;
				}
				return Array.AsReadOnly(blooms);
			}
		}

		private CountingBloomFilter<TKey> AddNewCountingBloom(ulong id)
		{
			int n = m_numBlooms;

			// The exponent is n + 1, so even the first filter is tighter than m_errorRate: 0.01
			// becomes 0.005.
			var bloamErrorRate = m_errorRate * Math.Pow(ERROR_TIGHTENING_RATIO, n + 1);

			int prevLength = (m_blooms == null ? 0 : m_blooms.Length);
			// The arrays grow by one per filter, so their length always equals m_numBlooms.
			Array.Resize(ref m_blooms, prevLength + 1);
			Array.Resize(ref m_ids, prevLength + 1);

			var c = new CountingBloomFilter<TKey>(m_capacity, bloamErrorRate, m_hashFunction);
			m_blooms[n] = c;
			m_ids[n] = id;

			m_size += c.Size;
			++m_numBlooms;
			return c;
		}

		private int GetBloomId(ulong id)
		{
			// The scan runs from newest to oldest. Ids below the first filter's start id fall back
			// to filter 0.
			for (int i = m_numBlooms - 1; i >= 0; i--)
			{
				if (id >= m_ids[i]) return i;
			}
			return 0;
		}

		private CountingBloomFilter<TKey> FindBloomForInsertion(ulong id)
		{

			// find the bloom the id belongs to
			int n = GetBloomId(id);
			var cbf = m_blooms[n];

			// Only an id above every id seen so far can open a new filter. Older ids go into their
			// own filter even when it is full.
			if (id > m_maxId)
			{
				// we must insert a new key
				if (cbf.Count >= cbf.Capacity - 1)
				{
					// we probably need to create a new bloom filter
					cbf = AddNewCountingBloom(m_maxId + 1);
				}
				m_maxId = id;
			}
			++m_count;
			return cbf;
		}

		/// <summary>Add a key to the filter</summary>
		/// <param name="key">Key to be added to the filter</param>
		public void Add(TKey key, ulong id)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));

			var cbf = FindBloomForInsertion(id);
			cbf.Add(key);
		}

		/// <summary>Tests if a key is likely member of the filter</summary>
		/// <param name="key">Key to be tested</param>
		/// <returns>false, if the key is not in the filter, true, if the key is likely to be in the filter</returns>
		public bool Contains(TKey key)
		{
			var blooms = m_blooms;
			int n = m_numBlooms;
			// Any filter may hold the key, so a miss must check them all. The loop checks the
			// newest first.
			for (int i = n - 1; i >= 0; i--)
			{
				if (blooms[i].Contains(key))
				{
					return true;
				}
			}
			return false;
		}

	}

}
