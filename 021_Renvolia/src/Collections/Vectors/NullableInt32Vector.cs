/*
 * Stores nullable 32-bit integers in four bytes each. Pack flips the sign bit with an XOR against
 * NullValue, so stored codes run from 1 to 0xFFFFFFFF and code 0 stands for null. Reads, writes
 * and bulk copies go through GetOffset and these codes. Min and Max walk the enumerator and skip
 * nulls.
 */
using System.Runtime.CompilerServices;

namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Vecteur optimisé de valeurs <see cref="int"/> nullables stockées sur 32-bits non signés</summary>
	public sealed class NullableInt32Vector : NullableVector<int>
	{

		//IMPORTANT: le Int32Vector stocke ses valeurs sur 32b mais en temps normal un int est signé (donc -2,147,483,647 à 2,147,483,647)
		// => pour pouvoir stocker les valeurs entre [0 et 4,294,967,295] on applique un Mask pour scaler toutes les valeurs
		private const uint MASK = 0x80000000;

		public const int MaxValue = 2147483647;   // (u)1111111111111111111111111111111 => 2,147,483,647
		public const int MinValue = -2147483647;  // (u)0000000000000000000000000000001 => -2,147,483,647
		public const int NullValue = -2147483648; // (u)0000000000000000000000000000000 => -2,147,483,648

		public NullableInt32Vector(int count)
			: base(count, 32, 0)
		{ }

		/// <summary>
		/// A non-zero pageSize goes to the base constructor, which refuses a page smaller than one
		/// 4-byte item.
		/// </summary>
		public NullableInt32Vector(int count, int pageSize)
			: base(count, 32, pageSize)
		{ }

		public NullableInt32Vector(Slice buffer)
			: base(buffer, 0, buffer.Count / 4, 32)
		{ }

		public NullableInt32Vector(byte[] buffer, int count)
			: this(buffer.AsSlice(), 0 /*start*/, count)
		{ }

		/// <summary>
		/// offset counts items, not bytes: GetOffset adds it to the index before multiplying by
		/// four.
		/// </summary>
		public NullableInt32Vector(Slice buffer, int offset, int count)
			: base(buffer, offset, count, 32)
		{ }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static NullableInt32Vector Create(Slice buffer, int count)
		{
			// With an empty buffer, a new zeroed vector of count items is allocated; otherwise
			// count is ignored and the size comes from buffer.Count / 4.
			return buffer.Count == 0 ? new NullableInt32Vector(count) : new NullableInt32Vector(buffer);
		}

		public override bool IsNull(int value)
		{
			return value == NullValue;
		}

		private int GetOffset(int index)
		{
			return checked(m_buffer.Offset + ((m_offset + index) * 4));
		}

		public static uint Pack(int? value)
		{
			// Example: 5 becomes 0x80000005 and -1 becomes 0x7FFFFFFF, while null gives 0.
			return value != null ? unchecked((uint)(value ^ NullValue)) : 0;
		}

		public static uint Pack(int value)
		{
			return unchecked((uint)(value ^ NullValue));
		}

		public static int? UnPack(uint value)
		{
			return value != 0 ? unchecked((int)value ^ NullValue) : default(int?);
		}

		protected override bool HasValueInternal(int index)
		{
			int p = GetOffset(index);
			var temp = m_buffer.Array;
			// A null entry is four zero bytes, so any non-zero byte means a value is present.
			return temp[p] != 0 || temp[p + 1] != 0 || temp[p + 2] != 0 || temp[p + 3] != 0;
		}

		protected override int? ReadInternal(int index)
		{
			int p = GetOffset(index);
			return UnPack(BitFlobuler.ReadUInt32Unsafe(m_buffer.Array, ref p));
		}

		protected override void WriteInternal(int index, int value)
		{
			int p = GetOffset(index);
			BitFlobuler.WriteUInt32Unsafe(m_buffer.Array, ref p, Pack(value));
		}

		protected override void WriteInternal(int index, int? value)
		{
			int p = GetOffset(index);
			BitFlobuler.WriteUInt32Unsafe(m_buffer.Array, ref p, Pack(value));
		}

		protected override void CopyToInternal(int index, int?[] array, int arrayIndex, int count)
		{
			int p = GetOffset(index);
			var buffer = m_buffer.Array;
			while (count-- > 0)
			{
				array[arrayIndex++] = UnPack(BitFlobuler.ReadUInt32Unsafe(buffer, ref p));
			}
		}

		public override int? Max()
		{
			// max holds 0 only until the first non-null item sets found; if the vector is empty or
			// every item is null, the result is null instead of an exception.
			int max = 0;
			var found = false;
			foreach (int? t in this)
			{
				if (t != null)
				{
					if (found)
					{
						if (t > max) max = t.Value;
					}
					else
					{
						max = t.Value;
						found = true;
					}
				}
			}
			return found ? new int?(max) : null;
		}

		public override int? Min()
		{
			// Same walk as Max: the first non-null item seeds min, and later items replace it only
			// when smaller.
			int min = 0;
			var found = false;
			foreach (int? t in this)
			{
				if (t != null)
				{
					if (found)
					{
						if (t < min) min = t.Value;
					}
					else
					{
						min = t.Value;
						found = true;
					}
				}
			}
			return found ? new int?(min) : null;
		}
	}

}
