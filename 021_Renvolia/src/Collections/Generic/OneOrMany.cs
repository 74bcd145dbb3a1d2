namespace Renvolia.Collections.Generic
{
	using System;
	using System.Collections.Generic;

	/// <summary>Builder of a short list that allocates nothing until a second item comes (default is empty)</summary>
	public struct OneOrMany<T>
	{
		private int m_count;
		private T m_first;
		private List<T>? m_items;

		/// <summary>Number of items added</summary>
		public int Count => m_count;

		public void Add(T item)
		{
			if (m_count == 0)
			{
				m_first = item;
			}
			else
			{
				if (m_items == null) m_items = new List<T> { m_first };
				m_items.Add(item);
			}
			++m_count;
		}

		/// <summary>The items, in the order they were added</summary>
		public T[] ToArray()
		{
			if (m_count == 0) return Array.Empty<T>();
			if (m_items == null) return new[] { m_first };
			return m_items.ToArray();
		}
	}

}
