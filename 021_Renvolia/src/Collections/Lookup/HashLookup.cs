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

			public TElement this[int index] => m_items[index];

			internal void Add(TElement item) => m_items.Add(item);

			internal void AddRange(IEnumerable<TElement> items) => m_items.AddRange(items);

			internal void Clear() => m_items.Clear();

			internal bool Remove(TElement item) => m_items.Remove(item);

			/// <summary>First value of the group (default if it is empty)</summary>
			public TElement Head => m_items.Count > 0 ? m_items[0] : default(TElement);

			/// <summary>Last value of the group (default if it is empty)</summary>
			public TElement Last => m_items.Count > 0 ? m_items[m_items.Count - 1] : default(TElement);

			/// <summary>Replaces the last value of the group (or adds it, if the group is empty)</summary>
			internal void UpdateLast(TElement item)
			{
				if (m_items.Count == 0) m_items.Add(item);
				else m_items[m_items.Count - 1] = item;
			}

			public IEnumerator<TElement> GetEnumerator() => m_items.GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		private readonly Dictionary<TKey, Grouping> m_groupings;

		public HashLookup(IEqualityComparer<TKey> comparer)
		{
			m_groupings = new Dictionary<TKey, Grouping>(comparer);
		}

		public HashLookup(int capacity, IEqualityComparer<TKey> comparer)
		{
			m_groupings = new Dictionary<TKey, Grouping>(capacity, comparer);
		}

		/// <summary>Copies the groups of <paramref name="source"/> (each group is a new copy)</summary>
		public HashLookup(HashLookup<TKey, TElement> source, IEqualityComparer<TKey> comparer)
		{
			m_groupings = new Dictionary<TKey, Grouping>(source.Count, comparer);
			foreach (var grouping in source.m_groupings.Values)
			{
				GetGrouping(grouping.Key, createIfMissing: true).AddRange(grouping);
			}
		}

		/// <summary>Number of groups</summary>
		public int Count => m_groupings.Count;

		public ICollection<TKey> Keys => m_groupings.Keys;

		public ICollection<Grouping> Values => m_groupings.Values;

		public bool Contains(TKey key) => m_groupings.ContainsKey(key);

		public bool Remove(TKey key) => m_groupings.Remove(key);

		/// <summary>Removes <paramref name="item"/> from the group of <paramref name="key"/>, and the group once it is empty</summary>
		public bool Remove(TKey key, TElement item)
		{
			if (!m_groupings.TryGetValue(key, out var grouping) || !grouping.Remove(item)) return false;
			if (grouping.Count == 0) m_groupings.Remove(key);
			return true;
		}

		public void Clear() => m_groupings.Clear();

		/// <summary>Returns the group of <paramref name="key"/>, created empty if there was none</summary>
		public Grouping GetOrCreateGrouping(TKey key, out bool created)
		{
			created = !m_groupings.ContainsKey(key);
			return GetGrouping(key, createIfMissing: true);
		}

		/// <summary>Adds <paramref name="item"/> at the end of the group of <paramref name="key"/>, and returns the group</summary>
		public void AddOrUpdateGrouping(TKey key, TElement item, out Grouping grouping)
		{
			grouping = GetGrouping(key, createIfMissing: true);
			grouping.Add(item);
		}

		/// <summary>Adds <paramref name="items"/> at the end of the group of <paramref name="key"/>, and returns the group</summary>
		public void AddOrUpdateGrouping(TKey key, IEnumerable<TElement> items, out Grouping grouping)
		{
			grouping = GetGrouping(key, createIfMissing: true);
			grouping.AddRange(items);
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
