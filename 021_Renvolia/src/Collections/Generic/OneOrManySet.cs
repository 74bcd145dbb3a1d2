namespace Renvolia.Collections.Generic
{
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>Set of one or more distinct values, kept in the order they were added</summary>
	public sealed class OneOrManySet<T> : IEnumerable<T>
	{
		private readonly List<T> m_items = new List<T>(1);
		private readonly IEqualityComparer<T> m_comparer;

		public OneOrManySet(IEqualityComparer<T>? comparer = null)
		{
			m_comparer = comparer ?? EqualityComparer<T>.Default;
		}

		/// <summary>Number of distinct values</summary>
		public int Count => m_items.Count;

		/// <summary>Adds the value, unless an equal one is already in the set</summary>
		public bool Add(T item)
		{
			foreach (var x in m_items)
			{
				if (m_comparer.Equals(x, item)) return false;
			}
			m_items.Add(item);
			return true;
		}

		/// <summary>Copy of this set, with the same comparer</summary>
		public OneOrManySet<T> Clone()
		{
			var set = new OneOrManySet<T>(m_comparer);
			set.m_items.AddRange(m_items);
			return set;
		}

		public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

}
