/*
 * Holds three typed items as read-only properties and also passes all three to the STuple base
 * constructor.
 */
namespace Renvolia.Collections.Tuples
{
	/// <summary>A tuple of three items.</summary>
	public sealed class STuple<T1, T2, T3> : STuple
	{
		public STuple(T1 item1, T2 item2, T3 item3) : base(item1, item2, item3)
		{
			this.Item1 = item1;
			this.Item2 = item2;
			this.Item3 = item3;
		}

		public T1 Item1 { get; }

		public T2 Item2 { get; }

		public T3 Item3 { get; }
	}
}
