/*
 * Stores nullable floats in 4-byte slots of a byte slice, and encodes them so that an all-zero
 * slot means null. Pack adds one to the raw IEEE bits and UnPack subtracts it, so NullValue, whose
 * bits are all ones, shares the zero encoding with null. The read, write and copy hooks turn
 * indices into byte offsets and go through the BitFlobuler helpers.
 */
namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Vector of 32-bit floating point values</summary>
	public sealed unsafe class NullableSingleVector : NullableVector<float>
	{
		/// <summary>
		/// All 32 bits set is a NaN, and a NaN never equals itself, so IsNull compares raw bits
		/// rather than using ==.
		/// </summary>
		public static readonly float NullValue = BitFlobuler.Int32BitsToFloat(-1); // <0xFFFFFFFF>

		/// <summary>Min value</summary>
		public const float MinValue = float.MinValue + 1;

		/// <summary>Max value</summary>
		public const float MaxValue = float.MaxValue;

		/// <summary>Create a vector with the specified capacity, all nulls by default</summary>
		public NullableSingleVector(int count)
			: base(count, 32, 0)
		{ }

		/// <summary>
		/// The element count is the byte count divided by 4, so a 10-byte slice gives 2 elements.
		/// </summary>
		public NullableSingleVector(Slice buffer)
			: base(buffer, 0, buffer.Count / 4, 32)
		{ }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static NullableSingleVector Create(Slice buffer, int count)
		{
			// An empty buffer gives a new vector of count elements; otherwise count is ignored and
			// the size comes from the buffer.
			if (buffer.Count == 0) return new NullableSingleVector(count);
			return new NullableSingleVector(buffer);
		}

		/// <summary>Returns true if the supplied value represents NULL</summary>
		public override bool IsNull(float value) => BitFlobuler.FloatToIn32Bits(value) == -1;

		private int GetOffset(int index) => checked(m_buffer.Offset + (m_offset + index) * 4);

		/// <summary>
		/// For example 1.0f has bits 0x3F800000 and packs to 0x3F800001, while null packs straight
		/// to 0.
		/// </summary>
		public static uint Pack(float? value)
		{
			if (!value.HasValue) return 0x00000000;  // <0x00000000> => NaN Négatif == NULL !
			return (uint)(BitFlobuler.FloatToIn32Bits((float)value) + 1);
		}

		public static uint Pack(float value)
		{
			return (uint)(BitFlobuler.FloatToIn32Bits(value) + 1);
		}

		/// <summary>
		/// Subtracting one reverses Pack, so 0x3F800001 gives 1.0f back, and a stored 0 gives null.
		/// </summary>
		public static float? UnPack(uint value)
		{
			if (value == 0x00000000) return null;
			return BitFlobuler.Int32BitsToFloat((int)(value - 1));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override bool HasValueInternal(int index)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			// Any nonzero byte means the packed value is not 0, so presence is known without
			// decoding the float.
			return arr[offset] != 0 || arr[offset + 1] != 0 || arr[offset + 2] != 0 || arr[offset + 3] != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override float? ReadInternal(int index)
		{
			// This helper takes the offset by value, unlike the ref-based helpers used for writes
			// and copies.
			return UnPack(BitFlobuler.ToUInt32Unsafe(m_buffer.Array, GetOffset(index)));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, float value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt32Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, float? value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt32Unsafe(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void CopyToInternal(int index, float?[] array, int arrayIndex, int count)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			while (count-- > 0)
			{
				// The helper takes offset by ref, and that call is the only thing in this loop
				// that can move it to the next 4-byte slot.
				array[arrayIndex++] = UnPack(BitFlobuler.ReadUInt32Unsafe(arr, ref offset));
			}
		}

	}

}
