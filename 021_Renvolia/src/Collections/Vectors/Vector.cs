namespace Renvolia.Collections.Vectors
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using JetBrains.Annotations;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>Vecteur générique de valeurs compressées sur un nombre fixe et inférieur à huit bits</summary>
	[PublicAPI]
	[Serializable]
	[DebuggerDisplay("Count={m_count}, BitSize={m_bitSize}, Size={m_size}, Capacity={m_buffer.Count}, ReadOnly={m_readOnly}, Dirty={m_dirty}")]
	public abstract class Vector<T> : IDataVector<T>, IReadOnlyList<T>, IEnumerable<T>, IEnumerable, IList<T>, IEnumerable<KeyValuePair<int, T>>
	{
		protected readonly Slice m_buffer;
		protected readonly int m_bitSize;
		protected readonly int m_offset;
		protected readonly int m_count;
		protected readonly int m_size;
		protected readonly bool m_readOnly;
		protected bool m_dirty;

		protected Vector(int count, int bitSize, int pageSize)
		{
			if (count < 0) throw ThrowHelper.ArgumentOutOfRangeException(nameof(count), count, "Count must be a positive integer");
			if (bitSize <= 0) throw ThrowHelper.ArgumentOutOfRangeException(nameof(bitSize), bitSize, "Item size must be at least one bit");
			// pageSize is in bytes and bitSize in bits, hence the << 3. A 1-byte page holds 8
			// bits, enough for 2-bit items but not for 32-bit ones.
			if (pageSize != 0 && ((pageSize << 3) < bitSize)) throw new ArgumentException("Page size must be at least as big as the size of one item", nameof(pageSize));

			//note: on suppose qu'il n'y a pas besoin de vérifier l'overflow), puisque count est un Int!

			long size = (long)count * bitSize + 7 >> 3;
			// size above rounds up to whole bytes because '+' binds before '>>': 10 items of 2
			// bits need 27 >> 3 = 3 bytes. Long arithmetic keeps int.MaxValue items of 32 bits
			// from overflowing. A page size of 0 means no rounding; otherwise BitHelpers.Align
			// sets the capacity.
			long capacity = pageSize == 0 ? size : BitHelpers.Align(size, pageSize, 0L);
			// The limit applies to capacity, which can exceed size after page rounding.
			if (capacity > Int32.MaxValue) throw ThrowHelper.InvalidOperationException("Cannot create a vector of this size, because it exceeds the maximum .NET Object size of 2 GB");

			this.m_count = count;
			this.m_bitSize = bitSize;
			this.m_size = (int)size;
			// The buffer starts zeroed, which is the null pattern for the bool, Int16 and Int32
			// vectors, so those start all null.
			this.m_buffer = Slice.Zero((int)capacity);
		}

		protected Vector(Slice buffer, int offset, int count, int bitSize)
		{
			if (buffer.Array == null) throw new ArgumentException("Buffer should contain a valid array", nameof(buffer));
			if (buffer.Count < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(buffer.Count));
			if (buffer.Offset < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(buffer.Offset));
			if (count < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(count));
			if (offset < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(offset));

			// The check covers count items only, not offset. A caller passing a nonzero offset
			// must make sure offset plus count items fit in the buffer.
			long size = ((long)count * bitSize + 7) >> 3; // on pad que si c'est nécessaire!
			if (size > buffer.Count)
				throw new InvalidOperationException("The buffer seems to be too small to be able to store the specified amount of items");

			// The vector reads and writes buffer.Array in place, so every write is visible through
			// the caller's array.
			m_buffer = buffer;
			m_offset = offset;
			m_count = count;
			m_bitSize = bitSize;
			m_size = (int)size;
		}

		/// <summary>Nombre d'éléments stockés dans le vecteur</summary>
		public int Count { get { return m_count; } }

		/// <summary>Nombre de bits utilisés par élement</summary>
		public int BitSize { get { return m_bitSize; } }

		/// <summary>Taille (en bytes) des données actuellement stockées dans le vecteur</summary>
		public int Size { get { return m_size; } }

		/// <summary>Taille (en bytes) du buffer allouée pour le vecteur</summary>
		public int Capacity { get { return m_buffer.Count; } }

		public virtual Type ElementType { get { return typeof(T); } }

		public bool IsReadOnly { get { return m_readOnly; } }

		public bool IsEmpty
		{
			get
			{
				// This scans the whole capacity, padding included. True means every byte is zero,
				// which makes every item null in the bool, Int16 and Int32 vectors. It does not
				// mean Count is 0.
				var data = m_buffer.Array;
				int p = m_buffer.Offset;
				int n = m_buffer.Count;
				while (n-- > 0)
				{
					if (data[p++] != 0) return false;
				}
				return true;
			}
		}

		/// <summary>Lecture de la valeur à un index donné du vecteur</summary>
		/// <param name="index">Index de la valeur à lire</param>
		/// <returns>Valeur à l'index</returns>
		protected abstract T ReadInternal(int index);

		/// <summary>Ecriture de la valeur à un index donné du vecteur</summary>
		/// <param name="index">Index de la valeur à écrire</param>
		/// <param name="value">Nouvelle valeur</param>
		protected abstract void WriteInternal(int index, T value);

		protected virtual void CopyToInternal(int index, T[] array, int arrayIndex, int count)
		{
			while (count-- > 0)
			{
				// This goes through Read, so each index is bounds-checked. The typed overrides
				// read the buffer directly.
				array[arrayIndex++] = Read(index++);
			}
		}

		protected virtual void CopyFromInternal(int index, T[] array, int arrayIndex, int count)
		{
			while (count-- > 0)
			{
				// This goes through Write, so the read-only and bounds checks run for every item.
				Write(index++, array[arrayIndex++]);
			}
		}

		protected virtual void ClearInternal()
		{
			// This clears the full capacity, including padding and any bytes outside the items'
			// range.
			Array.Clear(m_buffer.Array, m_buffer.Offset, m_buffer.Count);
		}

		/// <summary>Retourne le buffer contenant les données du vecteur.</summary>
		/// <returns>Instance sur les données du vecteur.</returns>
		public Slice GetBuffer()
		{
			return m_buffer;
		}

		/// <summary>Retourne une copie des données du vecteur.</summary>
		public byte[] ToByteArray()
		{
			return m_buffer.GetBytes();
		}

		/// <summary>Lecture de la valeur à un index donné du vecteur</summary>
		/// <param name="index">Index de la valeur à lire</param>
		/// <returns>Valeur à l'index</returns>
		public T Read(int index)
		{
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			return ReadInternal(index);
		}

		/// <summary>Ecriture de la valeur à un index donné du vecteur</summary>
		/// <param name="index">Index de la valeur à écrire</param>
		/// <param name="value">Nouvelle valeur</param>
		public void Write(int index, T value)
		{
			if (m_readOnly) ThrowHelper.ThrowNotSupportedReadOnlyCollection();
			if (index < 0 || index >= m_count) ThrowHelper.ThrowArgumentOutOfRangeIndex(index);
			WriteInternal(index, value);
		}

		/// <summary>Accès à la valeur d'un index du vecteur</summary>
		public T this[int index]
		{
			get { return Read(index); }
			set { Write(index, value); }
		}

		public int IndexOf([JetBrains.Annotations.NotNull] T item)
		{
			var comparer = EqualityComparer<T>.Default;
			int i = 0;
			foreach (var t in this)
			{
				// Linear scan where the first match wins and -1 means none. For nullable items,
				// searching for null finds the first null.
				if (comparer.Equals(t, item)) return i;
				++i;
			}
			return -1;
		}

		public bool Contains([JetBrains.Annotations.NotNull] T item)
		{
			var comparer = EqualityComparer<T>.Default;
			foreach (var t in this)
			{
				if (comparer.Equals(t, item)) return true;
			}
			return false;
		}

		public void CopyTo([JetBrains.Annotations.NotNull] T[] array, int arrayIndex)
		{
			if (arrayIndex < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(arrayIndex));
			// The destination needs room for all Count items from arrayIndex on.
			if (array.Length - arrayIndex < m_count) throw ThrowHelper.ArgumentInvalidOffLen();
			CopyToInternal(0, array, arrayIndex, m_count);
		}

		public void CopyFrom([JetBrains.Annotations.NotNull] T[] array, int index)
		{
			if (index < 0) throw ThrowHelper.ArgumentOutOfRangeNeedNonNegNum(nameof(index));
			// This writes array.Length items starting at index. With Count 10 and index 7, at most
			// 3 values fit. An index past Count makes the left side negative and throws.
			if (m_count - index < array.Length) throw ThrowHelper.ArgumentInvalidOffLen();
			CopyFromInternal(index, array, 0, array.Length);
		}

		/// <summary>Copie les éléments du vecteur dans un tableau.</summary>
		/// <returns>Tableau contenant les éléments du vecteur.</returns>
		/// <example>["patates" "raclette" "fondue"] => ["patates" "raclette"]</example>
		public virtual T[] Substring(int index, int count)
		{
			// Precondition: index >= 0 and index + count <= Count. A negative count throws
			// OverflowException here.
			var arr = new T[count];
			CopyToInternal(index, arr, 0, count);
			return arr;
		}

		/// <summary>Copie les éléments du vecteur dans un tableau.</summary>
		/// <returns>Tableau contenant les éléments du vecteur.</returns>
		/// <example>["patates" "raclette" "fondue"] => ["patates" "raclette" "fondue"]</example>
		public T[] ToArray()
		{
			var arr = new T[m_count];
			// An empty vector yields an empty array.
			CopyToInternal(0, arr, 0, arr.Length);
			return arr;
		}

		/// <summary>
		/// Returning the struct lets foreach avoid an allocation. There is no version check, so
		/// writes made during enumeration are seen.
		/// </summary>
		public Vector<T>.Enumerator GetEnumerator()
		{
			return new Vector<T>.Enumerator(this);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		void ICollection<T>.Add(T item)
		{
			// The length is fixed, so adding, removing or inserting items is not supported.
			throw new NotSupportedException();
		}

		bool ICollection<T>.Remove(T item)
		{
			throw new NotSupportedException();
		}

		void IList<T>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		void IList<T>.Insert(int index, T item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			if (m_readOnly) ThrowHelper.ThrowNotSupportedReadOnlyCollection();
			ClearInternal();
		}

		/// <summary>Calcule la valeur maximale du vecteur</summary>
		/// <returns>Valeur maximale contenue dans le vecteur</returns>
		public virtual T Max()
		{
			return Max(Comparer<T>.Default);
		}

		public virtual T Max(IComparer<T> comparer)
		{
			Contract.NotNull(comparer, nameof(comparer));

			T max = default(T);
			// This is true only when T is a reference type or Nullable<T>. Nulls are then skipped,
			// and null is returned when none is found; [null, 3, 7] gives 7. For other types an
			// empty vector throws.
			if (null == max)
			{ // max doit être un type nullable
				foreach (var t in this)
				{
					if (t != null && (max == null || comparer.Compare(t, max) > 0)) max = t;
				}
				return max;
			}

			using (var iter = GetEnumerator())
			{
				if (!iter.MoveNext())
				{
					throw ThrowHelper.InvalidOperationNoElements();
				}
				max = iter.Current;
				while (iter.MoveNext())
				{
					if (comparer.Compare(iter.Current, max) > 0) max = iter.Current;
				}
			}
			return max;
		}

		/// <summary>Calcule la valeur minimale du vecteur</summary>
		/// <returns>Valeur minimale contenue dans le vecteur</returns>
		public virtual T Min()
		{
			return Min(Comparer<T>.Default);
		}

		public virtual T Min([JetBrains.Annotations.NotNull] IComparer<T> comparer)
		{
			Contract.NotNull(comparer, nameof(comparer));

			T min = default(T);
			// Same split as Max: [null, 3, 7] gives 3 for nullable items.
			if (null == min)
			{ // min doit être un type nullable
				foreach (var t in this)
				{
					if (t != null && (min == null || comparer.Compare(t, min) < 0)) min = t;
				}
				return min;
			}

			using (var iter = GetEnumerator())
			{
				if (!iter.MoveNext())
				{
					throw ThrowHelper.InvalidOperationNoElements();
				}
				min = iter.Current;
				while (iter.MoveNext())
				{
					if (comparer.Compare(iter.Current, min) < 0) min = iter.Current;
				}
			}
			return min;
		}

		IEnumerator<KeyValuePair<int, T>> IEnumerable<KeyValuePair<int, T>>.GetEnumerator()
		{
			// Keys are item positions counted from 0.
			return this.WithIndexes().GetEnumerator();
		}

		[Serializable]
		public struct Enumerator : IEnumerator<T>
		{
			private Vector<T> m_vector;
			/// <summary>
			/// Index of the next item to read. Count + 1 marks past the end, and the non-generic
			/// Current rejects it as well as 0.
			/// </summary>
			private int m_index;
			private T m_current;

			public Enumerator(Vector<T> vector)
			{
				this.m_vector = vector;
				this.m_index = 0;
				this.m_current = default(T);
			}

			/// <summary>
			/// This does not throw before or after enumeration and returns default(T) there.
			/// </summary>
			public T Current { get { return m_current; } }

			object IEnumerator.Current
			{
				get
				{
					if (m_index == 0 || m_index == (m_vector.m_count + 1))
					{
						ThrowHelper.ThrowInvalidOperationException("The enumerator is positioned before the first element of the collection or after the last element.");
					}
					return this.Current;
				}
			}

			public bool MoveNext()
			{
				int index = m_index;
				if (index < m_vector.m_count)
				{
					// No bounds check is needed because index is below Count here.
					this.m_current = m_vector.ReadInternal(index);
					this.m_index = index + 1;
					return true;
				}
				return MoveNextRare();
			}

			private bool MoveNextRare()
			{
				this.m_index = m_vector.m_count + 1;
				this.m_current = default(T);
				return false;
			}

			void IEnumerator.Reset()
			{
				this.m_index = 0;
				this.m_current = default(T);
			}

			public void Dispose()
			{
				//none
			}
		}

	}

	[PublicAPI]
	public static class Vector
	{
		/// <summary>Convertie un tableau de int16 en vecteur</summary>
		/// <param name="values">Tableau de int16 a convertir</param>
		/// <returns>Vecteur contenant les éléments du tableau.</returns>
		[JetBrains.Annotations.NotNull]
		public static NullableInt16Vector FromInt16Array([JetBrains.Annotations.NotNull] params short?[] values)
		{
			// An entry of -32768 packs to the null pattern and comes back as null.
			var vector = new NullableInt16Vector(values.Length);
			vector.CopyFrom(values, 0);
			return vector;
		}

		/// <summary>Convertie un tableau de int32 en vecteur</summary>
		/// <param name="values">Tableau de int32 a convertir</param>
		/// <returns>Vecteur contenant les éléments du tableau.</returns>
		[JetBrains.Annotations.NotNull]
		public static NullableInt32Vector FromInt32Array([JetBrains.Annotations.NotNull] params int?[] values)
		{
			// An entry of int.MinValue packs to the null pattern and comes back as null.
			var vector = new NullableInt32Vector(values.Length);
			vector.CopyFrom(values, 0);
			return vector;
		}

		/// <summary>Convertie un tableau de int64 en vecteur</summary>
		/// <param name="values">Tableau de int64 a convertir</param>
		/// <returns>Vecteur contenant les éléments du tableau.</returns>
		[JetBrains.Annotations.NotNull]
		public static NullableInt64Vector FromInt64Array([JetBrains.Annotations.NotNull] params long?[] values)
		{
			var vector = new NullableInt64Vector(values.Length);
			vector.CopyFrom(values, 0);
			return vector;
		}

		/// <summary>Crée un vecteur nullable à partir d'un buffer existant et réutilisable</summary>
		/// <typeparam name="T">Type d'éléments stockés</typeparam>
		/// <param name="buffer">Buffer de destination</param>
		/// <param name="count">Nombre attendu d'éléments</param>
		/// <returns>Instance d'un vecteur nullable</returns>
		[JetBrains.Annotations.NotNull]
		public static NullableVector<T> LoadNullable<T>([JetBrains.Annotations.NotNull] Slice buffer, int count)
			where T : struct
		{

			// With a non-empty buffer, the bit vector uses count, while the Int16 and Int32
			// vectors take their item count from the buffer length.
			var tt = typeof(T);
			// Casting through object is needed because a concrete vector cannot convert to
			// NullableVector<T> directly when T is generic. Type.GetTypeCode returns the
			// underlying code for an enum, so an int-backed enum reaches the Int32 case and the
			// cast throws InvalidCastException.
			switch (Type.GetTypeCode(tt))
			{
				case TypeCode.Single:
					return (NullableVector<T>)(object)NullableSingleVector.Create(buffer, count);

				case TypeCode.Double:
					return (NullableVector<T>)(object)NullableDoubleVector.Create(buffer, count);

				case TypeCode.Boolean:
					return (NullableVector<T>)(object)NullableBitVector.Create(buffer, count);

				case TypeCode.Int16:
					return (NullableVector<T>)(object)NullableInt16Vector.Create(buffer, count);

				case TypeCode.Int32:
					return (NullableVector<T>)(object)NullableInt32Vector.Create(buffer, count);

				case TypeCode.Int64:
					return (NullableVector<T>)(object)NullableInt64Vector.Create(buffer, count);

				default:
					throw new NotSupportedException(string.Format("Doesn't know how to create nullable vectors of '{0}'", tt.Name));
			}
		}

		/// <summary>Crée un vecteur nullable à partir d'un buffer existant et réutilisable</summary>
		/// <typeparam name="T">Type d'éléments stockés</typeparam>
		/// <param name="count">Nombre attendu d'éléments</param>
		/// <returns>Instance d'un vecteur nullable</returns>
		[JetBrains.Annotations.NotNull]
		public static NullableVector<T> CreateNullable<T>(int count)
			where T : struct
		{

			var tt = typeof(T);
			switch (Type.GetTypeCode(tt))
			{
				case TypeCode.Single:
					return (NullableVector<T>)(object)new NullableSingleVector(count);

				case TypeCode.Double:
					return (NullableVector<T>)(object)new NullableDoubleVector(count);

				case TypeCode.Boolean:
					return (NullableVector<T>)(object)new NullableBitVector(count);

				case TypeCode.Int16:
					return (NullableVector<T>)(object)new NullableInt16Vector(count);

				case TypeCode.Int32:
					return (NullableVector<T>)(object)new NullableInt32Vector(count);

				case TypeCode.Int64:
					return (NullableVector<T>)(object)new NullableInt64Vector(count);

				default:
					throw new NotSupportedException(string.Format("Doesn't know how to create nullable vectors of '{0}'", tt.Name));
			}
		}

		#region LINQ...

		/// <summary>Projette chaque élement d'un vecteur en nouveau type</summary>
		/// <typeparam name="T">Type des éléments du vecteur source</typeparam>
		/// <typeparam name="R">Type des élements retournés</typeparam>
		/// <param name="source">Vecteur source</param>
		/// <param name="selector">Fonction de projection</param>
		/// <returns>Sequence avec les éléments projetés</returns>
		[JetBrains.Annotations.NotNull]
		public static IEnumerable<R> Select<T, R>([JetBrains.Annotations.NotNull] this Vector<T> source, [JetBrains.Annotations.NotNull] Func<T, R> selector)
		{
			// These methods are iterators, so they check their arguments only when enumeration
			// starts, not at the call.
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(selector, nameof(selector));

			foreach (var element in source)
			{
				yield return selector.Invoke(element);
			}
		}

		/// <summary>Projette chaque élement d'un vecteur en nouveau type</summary>
		/// <typeparam name="T">Type des éléments du vecteur source</typeparam>
		/// <typeparam name="R">Type des élements retournés</typeparam>
		/// <param name="source">Vecteur source</param>
		/// <param name="selector">Fonction de projection (accepte l'index courant en paramètre)</param>
		/// <returns>Sequence avec les éléments projetés</returns>
		[JetBrains.Annotations.NotNull]
		public static IEnumerable<R> Select<T, R>([JetBrains.Annotations.NotNull] this Vector<T> source, [JetBrains.Annotations.NotNull] Func<T, int, R> selector)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(selector, nameof(selector));

			var index = 0;
			foreach (var element in source)
			{
				yield return selector.Invoke(element, index);
				++index;
			}
		}

		public static IEnumerable<T> Where<T>([JetBrains.Annotations.NotNull] this Vector<T> source, [JetBrains.Annotations.NotNull] Func<T, bool> predicate)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(predicate, nameof(predicate));

			foreach (var element in source)
			{
				if (predicate(element)) yield return element;
			}
		}

		public static IEnumerable<T> Where<T>([JetBrains.Annotations.NotNull] this Vector<T> source, [JetBrains.Annotations.NotNull] Func<T, int, bool> predicate)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(predicate, nameof(predicate));

			var index = 0;
			foreach (var element in source)
			{
				if (predicate(element, index)) yield return element;
				++index;
			}
		}

		public static int Count<T>([JetBrains.Annotations.NotNull] this Vector<T> source)
		{
			Contract.NotNull(source, nameof(source));
			// O(1), with no enumeration.
			return source.Count;
		}

		public static int Count<T>([JetBrains.Annotations.NotNull] this Vector<T> source, [JetBrains.Annotations.NotNull] Func<T, bool> predicate)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(predicate, nameof(predicate));

			int count = 0;
			foreach (T e in source)
			{
				if (predicate(e)) ++count;
			}
			return count;
		}

		public static int CountNonNull<T>([JetBrains.Annotations.NotNull] this NullableVector<T> source)
			where T : struct
		{
			Contract.NotNull(source, nameof(source));

			int count = 0;
			foreach (T? e in source)
			{
				if (e.HasValue) ++count;
			}
			return count;
		}

		public static IEnumerable<KeyValuePair<int, T>> WithIndexes<T>([JetBrains.Annotations.NotNull] this Vector<T> source)
		{
			Contract.NotNull(source, nameof(source));

			int index = 0;
			foreach (T element in source)
			{
				yield return new KeyValuePair<int, T>(index, element);
				++index;
			}
		}

		public static IEnumerable<KeyValuePair<int, T>> NonNullWithIndexes<T>([JetBrains.Annotations.NotNull] this NullableVector<T> source)
			where T : struct
		{
			Contract.NotNull(source, nameof(source));

			int index = 0;
			foreach (T? element in source)
			{
				// The index advances over nulls too, so keys are positions in the vector: [null,
				// 5] yields (1, 5).
				if (element.HasValue) yield return new KeyValuePair<int, T>(index, element.Value);
				++index;
			}
		}

		#endregion

	}
}
