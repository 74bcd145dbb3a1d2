namespace Renvolia.Collections.Tuples
{
	/// <summary>A tuple of any size, whose items are read by position.</summary>
	public interface IVarTuple
	{
		int Count { get; }

		/// <summary>The item at <paramref name="index"/> (from 0), as <typeparamref name="T"/>.</summary>
		T Get<T>(int index);

		/// <summary>The tuple itself when it holds exactly <paramref name="size"/> items; throws otherwise.</summary>
		IVarTuple OfSize(int size);
	}
}
