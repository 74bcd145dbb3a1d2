/*
 * Stores nullable floats as 16-bit fixed-point counts of 1/256 in a byte slice, two bytes per
 * element. Pack multiplies by 256 and rounds, UnPack divides by 256, and a stored 0 reads back as
 * null. Presence checks look at the two raw bytes without decoding them.
 */
namespace Renvolia.Collections.Vectors
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Vector de valeur fixed-point arrondie à 1/256 avec gestion de la valeur NULL</summary>
	/// <remarks>16 bits [0x0000 .. 0x0100[, NULL == 0x0100</remarks>
	public sealed unsafe class NullableFixed16Vector : NullableVector<float>
	{
		/// <summary>Max value</summary>
		/// <remarks>=  255.0f</remarks>
		public const float MaxValue = 255f;

		/// <summary>Min value</summary>
		public const float MinValue = 0f;

		/// <summary>Value representing NULL</summary>
		/// <remarks>= 256.0f</remarks>
		public const float NullValue = 256f;

		/// <summary>Crée un vecteur nullable de Fixed16 de la capacité spécifiée</summary>
		public NullableFixed16Vector(int count)
			: base(count, 16, 0)
		{ }

		public NullableFixed16Vector(int count, int pageSize)
			: base(count, 16, pageSize)
		{ }

		/// <summary>
		/// Wraps the array as a slice and starts the vector at element 0 of it.
		/// </summary>
		public NullableFixed16Vector(byte[] buffer, int count)
			: this(buffer.AsSlice(), 0, count)
		{ }

		public NullableFixed16Vector(Slice buffer, int offset, int count)
			: base(buffer, offset, count, 16)
		{ }

		/// <summary>
		/// Tests for the constant 256f only, not for the packed 0 that Pack writes for null.
		/// </summary>
		public override bool IsNull(float value) => value == NullValue;

		/// <summary>
		/// Two bytes per element, so element 3 with m_offset 0 starts 6 bytes into the slice.
		/// </summary>
		private int GetOffset(int index) => checked(m_buffer.Offset + (m_offset + index) * 2);

		/// <summary>
		/// Rounds half away from zero, so 1.5f packs to 384 (0x0180) and 1/512 packs to 1. A value
		/// that rounds to 0, such as 0f, is stored as 0 and reads back as null.
		/// </summary>
		public static ushort Pack(float? value)
		{
			return value.HasValue ? (ushort)Math.Round(((float)value) * NullValue, MidpointRounding.AwayFromZero) : (ushort)0x0000;
		}

		/// <summary>
		/// Adds 0.5 and truncates through the cast, so 1.5f gives 384.5 and is stored as 384.
		/// </summary>
		public static ushort Pack(float value)
		{
			return (ushort)((value * NullValue) + 0.5f);
		}

		/// <summary>
		/// A stored 384 decodes to 384 / 256 = 1.5f, and a stored 0 decodes to null.
		/// </summary>
		public static float? UnPack(ushort value)
		{
			return value == 0x0000 ? null : value / NullValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override bool HasValueInternal(int index)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			// The element has a value when either of its two bytes is nonzero, which is the same
			// as a packed value other than 0.
			return arr[offset] != 0 || arr[offset + 1] != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override float? ReadInternal(int index)
		{
			int offset = GetOffset(index);
			return UnPack(BitFlobuler.ReadUInt16Unsafe(m_buffer.Array, ref offset));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, float value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt16(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void WriteInternal(int index, float? value)
		{
			int offset = GetOffset(index);
			BitFlobuler.WriteUInt16(m_buffer.Array, ref offset, Pack(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void CopyToInternal(int index, float?[] array, int arrayIndex, int count)
		{
			int offset = GetOffset(index);
			byte[] arr = m_buffer.Array;
			while (count-- > 0)
			{
				// The helper takes offset by ref, and that call is the only thing in this loop
				// that can advance it by two bytes per element.
				array[arrayIndex++] = UnPack(BitFlobuler.ReadUInt16Unsafe(arr, ref offset));
			}
		}

	}

}
