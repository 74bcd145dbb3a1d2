/*
 * Stores nullable longs in 8-byte slots of a byte slice by flipping the sign bit, so that null
 * packs to an all-zero slot. XOR with long.MinValue sends long.MinValue itself to 0, which makes
 * it the NullValue and moves the usable minimum up by one. The read, write and copy hooks turn
 * indices into byte offsets and pass packed values through the BitFlobuler helpers.
 */
namespace Renvolia.Collections.Vectors
{
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Vector of signed 64-bit integers with Null support</summary>
	public sealed unsafe class NullableInt64Vector : NullableVector<long>
	{
		private const ulong MASK = 0x8000000000000000;

		/// <summary>Max value</summary>
		public const long MaxValue = long.MaxValue;

		/// <summary>Min Value</summary>
		public const long MinValue = long.MinValue + 1;

		/// <summary>Value representing NULL</summary>
		public const long NullValue = long.MinValue;

		/// <summary>Create a vector with the specified capacity, all nulls by default</summary>
		public NullableInt64Vector(int count)
			: base(count, 64, 0)
		{}

		/// <summary>
		/// The element count is the byte count divided by 8, so trailing bytes beyond a multiple of
		/// 8 are ignored.
		/// </summary>
		public NullableInt64Vector(Slice buffer)
			: base(buffer, 0, buffer.Count / 8, 64)
		{}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static NullableInt64Vector Create(Slice buffer, int count)
		{
			// An empty buffer gives a new vector of count elements; otherwise count is ignored and
			// the size comes from the buffer.
			if (buffer.Count == 0) return new NullableInt64Vector(count);
			return new NullableInt64Vector(buffer);
		}

		/// <summary>Returns true if the supplied value represents NULL</summary>
		public override bool IsNull(long value) => value == NullValue;

		private int GetOffset(int index) => checked(m_buffer.Offset + ((m_offset + index) * 8));

		/// <summary>
		/// XOR with long.MinValue flips the top bit: 0 packs to 0x8000000000000000, -1 packs to
		/// 0x7FFFFFFFFFFFFFFF and long.MinValue packs to 0, the same as null.
		/// </summary>
		public static ulong Pack(long? value)
		{
			if (!value.HasValue) return 0L; // <0x8000000000000000> => NULL
			return (ulong)(value ^ NullValue);
		}

		public static ulong Pack(long value)
		{
			return (ulong) (value ^ NullValue);
		}

		/// <summary>
		/// XOR with the same constant undoes itself, so 0x8000000000000000 gives back 0, and a
		/// packed 0 gives null.
		/// </summary>
		public static long? UnPack(ulong value)
		{
			return value == 0 ? default(long?) : (long)value ^ NullValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override bool HasValueInternal(int index)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			// Any nonzero byte means the packed value is not 0, so presence is known without
			// decoding.
			return arr[offset] != 0 || arr[offset + 1] != 0 || arr[offset + 2] != 0 || arr[offset + 3] != 0 || arr[offset + 4] != 0 || arr[offset + 5] != 0 || arr[offset + 6] != 0 || arr[offset + 7] != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override long? ReadInternal(int index)
		{
			int offset = GetOffset(index);
			return UnPack(BitFlobuler.ReadUInt64Unsafe(m_buffer.Array, ref offset));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, long value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt64Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, long? value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt64Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void CopyToInternal(int index, long?[] array, int arrayIndex, int count)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			while (count-- > 0)
			{
				// The helper takes offset by ref, and that call is the only thing in this loop
				// that can move it to the next 8-byte slot.
				array[arrayIndex++] = UnPack(BitFlobuler.ReadUInt64Unsafe(arr, ref offset));
			}
		}
	}
}
