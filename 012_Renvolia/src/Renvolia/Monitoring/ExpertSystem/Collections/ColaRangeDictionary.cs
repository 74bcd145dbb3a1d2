namespace Renvolia.Monitoring.ExpertSystem.Collections
{
	using System;
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>Map of non-overlapping key ranges [Begin, End) to values, in key order</summary>
	/// <remarks>
	/// Marking a range gives it its value over whatever was there: ranges that overlap it are cut, and
	/// touching ranges that end up with equal values are merged into one.
	/// </remarks>
	public sealed class ColaRangeDictionary<TKey, TValue> : IEnumerable<ColaRangeDictionary<TKey, TValue>.Entry>
	{
		/// <summary>One range and its value</summary>
		public readonly struct Entry
		{
			public readonly TKey Begin;
			public readonly TKey End;
			public readonly TValue Value;

			public Entry(TKey begin, TKey end, TValue value)
			{
				this.Begin = begin;
				this.End = end;
				this.Value = value;
			}
		}

		private readonly List<Entry> m_items = new List<Entry>();
		private readonly IComparer<TKey> m_keyComparer;
		private readonly IEqualityComparer<TValue> m_valueComparer;

		public ColaRangeDictionary(IComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
		{
			m_keyComparer = keyComparer ?? Comparer<TKey>.Default;
			m_valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
		}

		/// <summary>Number of ranges</summary>
		public int Count => m_items.Count;

		/// <summary>Gives the range [begin, end) the value, over what it held before</summary>
		public void Mark(TKey begin, TKey end, TValue value)
		{
			if (m_keyComparer.Compare(begin, end) >= 0) return; // empty range

			var result = new List<Entry>(m_items.Count + 2);
			int at = -1;
			foreach (var item in m_items)
			{
				if (m_keyComparer.Compare(item.End, begin) <= 0)
				{ // before
					result.Add(item);
					continue;
				}
				if (m_keyComparer.Compare(item.Begin, end) >= 0)
				{ // after
					if (at < 0) { at = result.Count; result.Add(new Entry(begin, end, value)); }
					result.Add(item);
					continue;
				}
				// overlaps: keep the parts outside of [begin, end)
				if (m_keyComparer.Compare(item.Begin, begin) < 0) result.Add(new Entry(item.Begin, begin, item.Value));
				if (at < 0) { at = result.Count; result.Add(new Entry(begin, end, value)); }
				if (m_keyComparer.Compare(item.End, end) > 0) result.Add(new Entry(end, item.End, item.Value));
			}
			if (at < 0) result.Add(new Entry(begin, end, value));

			// merge the touching ranges that hold equal values
			m_items.Clear();
			foreach (var item in result)
			{
				int last = m_items.Count - 1;
				if (last >= 0 && m_keyComparer.Compare(m_items[last].End, item.Begin) == 0 && m_valueComparer.Equals(m_items[last].Value, item.Value))
				{
					m_items[last] = new Entry(m_items[last].Begin, item.End, item.Value);
				}
				else
				{
					m_items.Add(item);
				}
			}
		}

		public IEnumerator<Entry> GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
