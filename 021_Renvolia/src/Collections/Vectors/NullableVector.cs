namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Vector that stores nullable primitives, using a mix of zones and nulls</summary>
	public abstract class NullableVector<T> : Vector <T?>, INullableDataVector<T> where T : struct
	{

		/// <summary>Test si la valeur est NULL ou non</summary>
		protected abstract bool HasValueInternal(int index);

		protected abstract void WriteInternal(int index, T value);

		/// <summary>Retourne true si la valeur est considérée comme NULL</summary>
		/// <param name="value">Valeur à tester</param>
		public abstract bool IsNull(T value);

		protected NullableVector(int count, int bitSize, int pageSize)
			: base(count, bitSize, pageSize)
		{ }

		protected NullableVector(Slice buffer, int offset, int count, int bitSize)
			: base(buffer, offset, count, bitSize)
		{ }

		/// <summary>
		/// A nullable argument counts as null when it has no value, or when its value is one the
		/// subclass treats as null. Both forms of null therefore test the same here.
		/// </summary>
		public bool IsNull(T? value)
		{
			return !value.HasValue || IsNull(value.Value);
		}

		/// <summary>Retourne 'true' si la valeur n'est pas un NULL.</summary>
		public bool HasValue(int index)
		{
			// Bounds are checked here, so HasValueInternal and ReadInternal may assume 0 <= index
			// < m_count.
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			return HasValueInternal(index);
		}

		public T ReadOrDefault(int index)
		{
			// attention: doit retourner default(T) si HasValueInternal() == false
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			// ReadInternal yields null for an unset slot, which is mapped to default(T). A stored
			// default(T) and an unset slot then read alike; HasValue tells them apart.
			var value = ReadInternal(index);
			return value == null ? default(T) : value.Value;
		}

		/// <summary>Return the value at the given position, or a default value if it is null</summary>
		/// <param name="index">0-based index of the item to read from the vector</param>
		/// <param name="missingValue">Value to return if the item is null</param>
		/// <returns>Value, or <paramref name="missingValue"/> if it is null</returns>
		public T Read(int index, T missingValue)
		{
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			var value = ReadInternal(index);
			return value == null ? missingValue : value.Value;
		}

		public void Write(int index, T value)
		{
			// The read-only test runs before the bounds test, so a read-only vector reports
			// NotSupported even for an out-of-range index.
			if (m_readOnly) ThrowHelper.ThrowNotSupportedReadOnlyCollection();
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			WriteInternal(index, value);
		}


		/// <summary>Enumère uniquement les valeurs non null de ce tableau</summary>
		/// <returns>Enumérateur rapide sans boxing</returns>
		public NonNullEnumerator NonNull()
		{
			return new NonNullEnumerator(this);
		}

		/// <summary>
		/// Yields index and value pairs for the set entries only.
		/// </summary>
		IEnumerator<KeyValuePair<int, T>> IEnumerable<KeyValuePair<int, T>>.GetEnumerator()
		{
			return Vector.NonNullWithIndexes(this).GetEnumerator();
		}

		public override T? Max(IComparer<T?> comparer)
		{
			Contract.NotNull(comparer, nameof(comparer));

			T? max = null;
			// Null items are skipped, so an empty or all-null vector returns null and the comparer
			// never sees a null.
			foreach (var value in this)
			{
				if (value != null)
				{
					if (max == null || comparer.Compare(value, max) > 0) max = value;
				}
			}
			return max;
		}

		public override T? Min(IComparer<T?> comparer)
		{
			Contract.NotNull(comparer, nameof(comparer));

			T? min = null;
			foreach (var value in this)
			{
				if (value != null)
				{
					if (min == null || comparer.Compare(value, min) < 0) min = value;
				}
			}
			return min;
		}

		/// <summary>Iterate over the non-null items of a Nullable Array</summary>
		[Serializable]
		public struct NonNullEnumerator : IEnumerator<T>
		{
			/// <summary>Cached reference to the vector being enumerated</summary>
			private NullableVector <T> m_vector;
			/// <summary>Index of the next item to return</summary>
			private int m_index;
			/// <summary>Current item, or null if it is null</summary>
			private T m_current;

			/// <summary>Create a new enumerator</summary>
			/// <param name="vector">Vector to enumerate</param>
			public NonNullEnumerator(NullableVector<T> vector)
			{
				m_vector = vector;
				m_index = 0;
				m_current = default(T);
			}

			public T Current => m_current;

			object IEnumerator.Current
			{
				get
				{
					// m_index is 0 before the first MoveNext and m_count + 1 after the end.
					// Current has no item in either state. For example, with m_count 3, an
					// exhausted enumerator holds 4.
					if (m_index == 0 || m_index == (m_vector.m_count + 1))
					{
						ThrowHelper.ThrowInvalidOperationException("The enumerator is positioned before the first element of the collection or after the last element.");
					}
					return this.Current;
				}
			}

			public bool MoveNext()
			{
				var vector = m_vector;

				while (m_index < vector.m_count)
				{
					var value = vector.ReadInternal(m_index);
					// The index is advanced before the null test, so the next call resumes just
					// after the slot returned.
					++m_index;
					if (value != null)
					{
						m_current = value.Value;
						return true;
					}
				}
				return MoveNextRare();
			}

			private bool MoveNextRare()
			{
				// Parking at m_count + 1 keeps the end state distinct from any valid position,
				// which the non-generic Current relies on.
				m_index = m_vector.m_count + 1;
				m_current = default(T);
				return false;
			}

			void IEnumerator.Reset()
			{
				m_index = 0;
				m_current = default(T);
			}

			public void Dispose()
			{ }

		}

	}

}
