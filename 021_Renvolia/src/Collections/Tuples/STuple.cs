/*
 * Holds tuple items boxed in one object array, in order: Create for four or six items fills it,
 * Get casts an item back by position, and OfSize checks the count first.
 */
using System;

namespace Renvolia.Collections.Tuples
{
	/// <summary>A tuple of items of any type, held in order.</summary>
	public class STuple : IVarTuple
	{
		private readonly object[] m_items;

		protected STuple(params object[] items)
		{
			m_items = items;
		}

		public static STuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3) => new STuple<T1, T2, T3>(item1, item2, item3);

		public static IVarTuple Create<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4) => new STuple(item1, item2, item3, item4);

		public static IVarTuple Create<T1, T2, T3, T4, T5, T6>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) => new STuple(item1, item2, item3, item4, item5, item6);

		public int Count => m_items.Length;

		/// <summary>
		/// A wrong T throws InvalidCastException, and an index outside 0 to Count - 1 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public T Get<T>(int index) => (T) m_items[index];

		public IVarTuple OfSize(int size)
		{
			if (m_items.Length != size) throw new InvalidOperationException($"The tuple holds {m_items.Length} items where {size} are expected.");
			return this;
		}

		public override string ToString() => "(" + string.Join(", ", m_items) + ")";
	}
}
