namespace Renvolia.Collections.Lookup
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>Hash table that maps each key to the group of the values added under it, in the order they were added</summary>
	public sealed class HashLookup<TKey, TElement> : IEnumerable<HashLookup<TKey, TElement>.Grouping>
	{

		/// <summary>Values added under one key</summary>
		public sealed class Grouping : IGrouping<TKey, TElement>, IReadOnlyCollection<TElement>
		{
			private readonly List<TElement> m_items = new List<TElement>();

			internal Grouping(TKey key)
			{
				this.Key = key;
			}

			public TKey Key { get; }

			public int Count => m_items.Count;

			internal void Add(TElement item) => m_items.Add(item);

			public IEnumerator<TElement> GetEnumerator() => m_items.GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		private readonly Dictionary<TKey, Grouping> m_groupings;

		public HashLookup(IEqualityComparer<TKey> comparer)
		{
			m_groupings = new Dictionary<TKey, Grouping>(comparer);
		}

		/// <summary>Adds <paramref name="item"/> at the end of the group of <paramref name="key"/></summary>
		public void Add(TKey key, TElement item)
		{
			GetGrouping(key, createIfMissing: true).Add(item);
		}

		/// <summary>Returns the group of <paramref name="key"/>; if there is none, a new empty group when <paramref name="createIfMissing"/> is true, or else null</summary>
		public Grouping GetGrouping(TKey key, bool createIfMissing = false)
		{
			if (!m_groupings.TryGetValue(key, out var grouping) && createIfMissing)
			{
				grouping = new Grouping(key);
				m_groupings.Add(key, grouping);
			}
			return grouping;
		}

		public IEnumerator<Grouping> GetEnumerator() => m_groupings.Values.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

}
