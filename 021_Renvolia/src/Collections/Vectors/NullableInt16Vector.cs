/*
 * Stores nullable 16-bit integers in two bytes each. Every value becomes an unsigned code by
 * flipping its sign bit with an XOR against NullValue, and code 0 is kept for null. Pack and
 * UnPack do the conversion, and GetOffset maps an item index to its byte pair. The read, write and
 * copy overrides combine them, so a freshly zeroed buffer reads as all nulls.
 */
using System.Runtime.CompilerServices;

namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Collections.Vectors;
	using Renvolia.Tools;

	/// <summary>
	/// Vecteur optimisé de valeurs <see cref="short"/> nullables stockées sur 16-bits non signés
	/// </summary>
	public sealed class NullableInt16Vector : NullableVector<Int16>
	{


		/// <summary>
		/// Codes run from 0x0001 for MinValue up to 0xFFFF for MaxValue, so NullValue is the one
		/// short with no code of its own.
		/// </summary>
		public const Int16 MinValue = -32767; //(u)0000000000000001 => -32,767
		public const Int16 MaxValue = 32767; //(u)1111111111111111 => 32,767
		public const Int16 NullValue = -32768; //(u)0000000000000000 => -32,768

		public NullableInt16Vector(int count)
			: base(count, 16, 0)
		{ }

		/// <summary>
		/// The item count is the byte count halved, so a 7-byte buffer holds 3 items and its last
		/// byte is ignored.
		/// </summary>
		public NullableInt16Vector(Slice buffer)
			: base(buffer, 0, buffer.Count / 2, 16)
		{ }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static NullableInt16Vector Create(Slice buffer, int count)
		{
			return buffer.Count == 0 ? new NullableInt16Vector(count) : new NullableInt16Vector(buffer);
		}

		public override bool IsNull(Int16 value)
		{
			return value == NullValue;
		}

		private int GetOffset(int index)
		{
			// m_offset and index count items, not bytes: with buffer offset 10, m_offset 2 and
			// index 3, the pair starts at byte 20.
			return checked(m_buffer.Offset + ((m_offset + index) * 2));
		}

		public static UInt16 Pack(Int16? value)
		{
			return value != null ? unchecked((UInt16)(value ^ NullValue)) : (ushort)0;
		}

		public static UInt16 Pack(Int16 value)
		{
			return unchecked((UInt16)(value ^ NullValue));
		}

		public static Int16? UnPack(UInt16 value)
		{
			// Example: code 0x0001 becomes 0x8001, which is -32767 as a short.
			if (value != 0) return unchecked((Int16)(value ^ 0x8000));
			return null;
		}

		protected override bool HasValueInternal(int index)
		{
			var temp = m_buffer.Array;
			int p = GetOffset(index);
			return temp[p] != 0 || temp[p + 1] != 0;
		}

		protected override Int16? ReadInternal(int index)
		{
			return UnPack(BitFlobuler.ToUInt16(m_buffer.Array, GetOffset(index)));
		}

		protected override void WriteInternal(int index, short value)
		{
			int p = GetOffset(index);
			BitFlobuler.WriteUInt16Unsafe(m_buffer.Array, ref p, Pack(value));
		}

		protected override void WriteInternal(int index, Int16? value)
		{
			int p = GetOffset(index);
			BitFlobuler.WriteUInt16Unsafe(m_buffer.Array, ref p, Pack(value));
		}

		protected override void CopyToInternal(int index, Int16?[] array, int arrayIndex, int count)
		{
			int p = GetOffset(index);
			var buffer = m_buffer.Array;
			while (count-- > 0)
			{
				// p is passed by ref, so each read moves on to the next two-byte item.
				array[arrayIndex++] = UnPack(BitFlobuler.ReadUInt16Unsafe(buffer, ref p));
			}
		}

	}

}
