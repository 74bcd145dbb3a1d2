using System;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	/// <summary>Tuple of any size whose items are read by index, as the printer database stores its keys</summary>
	public interface IVarTuple
	{
		int Count { get; }

		object this[int index] { get; }
	}

	public static class VarTupleExtensions
	{
		/// <summary>Throws unless the tuple holds exactly <paramref name="size"/> items</summary>
		public static IVarTuple OfSize(this IVarTuple tuple, int size)
		{
			if (tuple == null) throw new ArgumentNullException(nameof(tuple));
			if (tuple.Count != size) throw new InvalidOperationException($"Expected a tuple of size {size}, but it holds {tuple.Count} items.");
			return tuple;
		}

		public static T Get<T>(this IVarTuple tuple, int index)
		{
			var item = tuple[index];
			return item == null ? default : (T) item;
		}
	}

	public readonly struct STuple<T1, T2, T3> : IVarTuple
	{
		public readonly T1 Item1;
		public readonly T2 Item2;
		public readonly T3 Item3;

		public STuple(T1 item1, T2 item2, T3 item3)
		{
			Item1 = item1;
			Item2 = item2;
			Item3 = item3;
		}

		public int Count => 3;

		public object this[int index] => index switch { 0 => Item1, 1 => Item2, 2 => Item3, _ => throw new IndexOutOfRangeException() };
	}

	public static class STuple
	{
		private sealed class ListTuple : IVarTuple
		{
			private readonly object[] m_items;

			public ListTuple(params object[] items) => m_items = items;

			public int Count => m_items.Length;

			public object this[int index] => m_items[index];
		}

		public static STuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3) => new STuple<T1, T2, T3>(item1, item2, item3);

		public static IVarTuple Create<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4) => new ListTuple(item1, item2, item3, item4);

		public static IVarTuple Create<T1, T2, T3, T4, T5, T6>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) => new ListTuple(item1, item2, item3, item4, item5, item6);
	}
}
