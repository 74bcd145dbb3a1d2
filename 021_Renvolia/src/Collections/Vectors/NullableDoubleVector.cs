/*
 * Stores nullable doubles in 8-byte slots of a byte slice, and encodes them so that an all-zero
 * slot means null. Pack adds one to the raw IEEE bits and UnPack subtracts it, so NullValue, whose
 * bits are all ones, lands on the same zero as null. The read, write and copy hooks turn indices
 * into byte offsets and pass packed values through the BitFlobuler helpers.
 */
namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Vector of 64-bit floating points values</summary>
	public sealed unsafe class NullableDoubleVector : NullableVector<double>
	{

		/// <summary>
		/// All 64 bits set is a NaN, and a NaN never equals itself, so IsNull compares raw bits
		/// rather than using ==.
		/// </summary>
		public static readonly double NullValue = BitFlobuler.Int64BitsToDouble(-1L); // <0xFFFFFFFFFFFFFFFF>

		/// <summary>Min value</summary>
		public const double MinValue = double.MinValue + 1;

		/// <summary>Max value</summary>
		public const double MaxValue = double.MaxValue;

		/// <summary>Create a vector with the specified capacity, all nulls by default</summary>
		public NullableDoubleVector(int count)
			: base(count, 64, 0)
		{ }

		/// <summary>
		/// The element count is the byte count divided by 8, so a 20-byte slice gives 2 elements
		/// and its last 4 bytes go unused.
		/// </summary>
		public NullableDoubleVector(Slice buffer)
			: base(buffer, 0, buffer.Count / 8, 64)
		{ }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static NullableDoubleVector Create(Slice buffer, int count)
		{
			// An empty buffer gives a new vector of count elements; otherwise count is ignored and
			// the size comes from the buffer.
			if (buffer.Count == 0) return new NullableDoubleVector(count);
			return new NullableDoubleVector(buffer);
		}

		/// <summary>Returns true if the supplied value represents NULL</summary>
		public override bool IsNull(double value) => BitFlobuler.DoubleToIn64Bits(value) == -1L;

		private int GetOffset(int index) => checked(m_buffer.Offset + ((m_offset + index) * 8));

		/// <summary>
		/// For example 0.0 has raw bits 0 and packs to 1, while null packs straight to 0.
		/// </summary>
		public static ulong Pack(double? value)
		{
			if (!value.HasValue) return 0L; // => NaN Négatif == NULL !
			return (ulong)(BitConverter.DoubleToInt64Bits((double)value) + 1);
		}

		public static ulong Pack(double value)
		{
			return (ulong)(BitConverter.DoubleToInt64Bits(value) + 1);
		}

		/// <summary>
		/// Reverses Pack: a packed 1 gives bits 0, which is 0.0, and a packed 0 gives null.
		/// </summary>
		public static double? UnPack(ulong value)
		{
			if (value == 0x0000000000000000L) return null;
			return BitConverter.Int64BitsToDouble((long)(value - 1));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override bool HasValueInternal(int index)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			// Any nonzero byte means the packed value is not 0, so presence is known without
			// decoding the double.
			return arr[offset] != 0 || arr[offset + 1] != 0 || arr[offset + 2] != 0 || arr[offset + 3] != 0 || arr[offset + 4] != 0 || arr[offset + 5] != 0 || arr[offset + 6] != 0 || arr[offset + 7] != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override double? ReadInternal(int index)
		{
			int offset = GetOffset(index);
			return UnPack(BitFlobuler.ReadUInt64Unsafe(m_buffer.Array, ref offset));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, double value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt64Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, double? value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt64Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void CopyToInternal(int index, double?[] array, int arrayIndex, int count)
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
