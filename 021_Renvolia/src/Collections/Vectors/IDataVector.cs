namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Collections.Generic;

	/// <summary>Fixed-size vector of values packed on a number of bits, with their indexes</summary>
	public interface IDataVector<T> : IReadOnlyList<T>, IEnumerable<KeyValuePair<int, T>>
	{
		/// <summary>Number of bits of each value</summary>
		int BitSize { get; }

		/// <summary>Type of the values</summary>
		Type ElementType { get; }

		T Read(int index);

		void Write(int index, T value);
	}

	/// <summary>Vector of values that may be null, that also enumerates its non-null values with their indexes</summary>
	public interface INullableDataVector<T> : IDataVector<T?>, IEnumerable<KeyValuePair<int, T>>
		where T : struct
	{
		bool HasValue(int index);

		/// <summary>Value at an index, or <paramref name="missingValue"/> if it is null</summary>
		T Read(int index, T missingValue);
	}
}
