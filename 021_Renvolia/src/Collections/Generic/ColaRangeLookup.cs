namespace Renvolia.Collections.Generic
{
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>Maps half-open key ranges [Begin, End) to the set of values marked on them; ranges marked with different values are split where they overlap</summary>
	public sealed class ColaRangeLookup<TKey, TValue> : IEnumerable<ColaRangeLookup<TKey, TValue>.Entry>
	{

		/// <summary>Range of keys [Begin, End) and the values marked on all of it</summary>
		public readonly struct Entry
		{
			public Entry(TKey begin, TKey end, OneOrManySet<TValue> values)
			{
				this.Begin = begin;
				this.End = end;
				this.Values = values;
			}

			public TKey Begin { get; }

			public TKey End { get; }

			public OneOrManySet<TValue> Values { get; }
		}

		// Ranges that do not overlap, sorted by Begin
		private readonly List<Entry> m_entries = new List<Entry>();
		private readonly IComparer<TKey> m_keyComparer;
		private readonly IEqualityComparer<TValue> m_valueComparer;

		public ColaRangeLookup(IComparer<TKey>? keyComparer = null, IEqualityComparer<TValue>? valueComparer = null)
		{
			m_keyComparer = keyComparer ?? Comparer<TKey>.Default;
			m_valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
		}

		/// <summary>Number of distinct ranges</summary>
		public int Count => m_entries.Count;

		public void Clear() => m_entries.Clear();

		/// <summary>Marks every key of [begin, end) with the value</summary>
		public void Mark(TKey begin, TKey end, TValue value)
		{
			if (m_keyComparer.Compare(begin, end) >= 0) return;
			var result = new List<Entry>(m_entries.Count + 2);
			var cursor = begin;
			foreach (var e in m_entries)
			{
				if (m_keyComparer.Compare(e.End, begin) <= 0 || m_keyComparer.Compare(e.Begin, end) >= 0)
				{ // outside of the marked range
					result.Add(e);
					continue;
				}
				if (m_keyComparer.Compare(e.Begin, begin) < 0)
				{ // the part before the marked range keeps its values
					result.Add(new Entry(e.Begin, begin, e.Values));
				}
				else if (m_keyComparer.Compare(cursor, e.Begin) < 0)
				{ // gap before this range
					result.Add(new Entry(cursor, e.Begin, With(null, value)));
				}
				var from = Max(e.Begin, begin);
				var to = Min(e.End, end);
				result.Add(new Entry(from, to, With(e.Values, value)));
				if (m_keyComparer.Compare(e.End, end) > 0)
				{ // the part after the marked range keeps its values
					result.Add(new Entry(end, e.End, e.Values));
				}
				cursor = to;
			}
			if (m_keyComparer.Compare(cursor, end) < 0)
			{
				result.Add(new Entry(cursor, end, With(null, value)));
			}
			result.Sort((x, y) => m_keyComparer.Compare(x.Begin, y.Begin));
			m_entries.Clear();
			m_entries.AddRange(result);
		}

		/// <summary>Finds the range that contains the key</summary>
		public bool TryGetEntry(TKey key, out Entry entry)
		{
			int lo = 0, hi = m_entries.Count - 1;
			while (lo <= hi)
			{
				int mid = (lo + hi) >> 1;
				var e = m_entries[mid];
				if (m_keyComparer.Compare(key, e.Begin) < 0) hi = mid - 1;
				else if (m_keyComparer.Compare(key, e.End) >= 0) lo = mid + 1;
				else { entry = e; return true; }
			}
			entry = default;
			return false;
		}

		private OneOrManySet<TValue> With(OneOrManySet<TValue>? values, TValue value)
		{
			var set = values?.Clone() ?? new OneOrManySet<TValue>(m_valueComparer);
			set.Add(value);
			return set;
		}

		private TKey Max(TKey x, TKey y) => m_keyComparer.Compare(x, y) >= 0 ? x : y;

		private TKey Min(TKey x, TKey y) => m_keyComparer.Compare(x, y) <= 0 ? x : y;

		public IEnumerator<Entry> GetEnumerator() => m_entries.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

}
