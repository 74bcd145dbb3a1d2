/*
 * Stores nullable signed bytes one byte per element by flipping the top bit, so a stored 0 means
 * null. sbyte.MinValue also packs to 0, which is why it serves as NullValue and the usable minimum
 * is one higher. Reads, writes and copies index straight into the slice's array.
 */
namespace Renvolia.Collections.Vectors
{
	using System.Runtime.CompilerServices;

	/// <summary>Vector de valeur signées 8-bits avec gestion de la valeur NULL</summary>
	public sealed unsafe class NullableInt8Vector : NullableVector<sbyte>
	{
		private const int MASK = 0x80;

		/// <summary>Min value</summary>
		public const sbyte MinValue = sbyte.MinValue + 1;

		/// <summary>Max value</summary>
		public const sbyte MaxValue = sbyte.MaxValue;

		/// <summary>Value representing NULL</summary>
		public const sbyte NullValue = sbyte.MinValue;

		/// <summary>Create a vector with the specified capacity, all nulls by default</summary>
		public NullableInt8Vector(int count)
			: base(count, 8, 0)
		{ }

		/// <summary>Returns true if the supplied value represents NULL</summary>
		public override bool IsNull(sbyte value) => value == NullValue;

		/// <summary>
		/// One byte per element, so the offset is the slice start plus m_offset plus index.
		/// </summary>
		private int GetOffset(int index) => checked(m_buffer.Offset + (m_offset + index));

		/// <summary>
		/// The sbyte is widened to int before the XOR and then truncated: 0 gives 0x80, -1 gives
		/// 0x7F, 127 gives 0xFF and -128 gives 0, the null encoding.
		/// </summary>
		public static byte Pack(sbyte? value)
		{
			if (!value.HasValue) return 0;
			return (byte)((sbyte)value ^ MASK);
		}

		public static byte Pack(sbyte value)
		{
			return (byte)(value ^ MASK);
		}

		/// <summary>
		/// 0x7F ^ 0x80 = 0xFF, which casts back to -1, and 0x80 gives 0, while a stored 0 gives
		/// null.
		/// </summary>
		public static sbyte? UnPack(byte value)
		{
			return value == 0 ? default(sbyte?) : (sbyte)(value ^ MASK);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override bool HasValueInternal(int index)
		{
			return m_buffer.Array[GetOffset(index)] != 0x00;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override sbyte? ReadInternal(int index)
		{
			return UnPack(m_buffer.Array[GetOffset(index)]);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, sbyte value)
		{
			m_buffer.Array[GetOffset(index)] = Pack(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, sbyte? value)
		{
			m_buffer.Array[GetOffset(index)] = Pack(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void CopyToInternal(int index, sbyte?[] array, int arrayIndex, int count)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			while (count-- > 0)
			{
				// Bytes are read one after another, each decoded on its own.
				array[arrayIndex++] = UnPack(arr[offset++]);
			}
		}

	}

}
