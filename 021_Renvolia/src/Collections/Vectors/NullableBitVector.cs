using System;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Collections.Vectors
{

	/// <summary>
	/// Vecteur optimisé de <see cref="bool"/> pouvant être à <c>null</c>, compressé avec 2 bits par élement.
	/// 
	/// <para>Le vecteur est composé de N paires de bits, où
	/// le premier bit indique si la valeur est nulle ou pas.
	/// Le second bit indique la valeur 'true' ou 'false'.</para>
	/// <para>Par exemple, avec N=1:
	/// <list type="table">
	/// <listheader>
	/// <term><c>Valeur</c></term>
	/// <description><c>Octet</c></description>
	/// </listheader>
	/// <item>
	/// <term><c>null</c></term>
	/// <description><code>b00000000 (0x00)</code></description>
	/// </item>
	/// <item>
	/// <term><c>false</c></term>
	/// <description><code>b00000010 (0x02)</code></description>
	/// </item>
	/// <item>
	/// <term><c>true</c></term>
	/// <description><code>b00000011 (0x03)</code></description>
	/// </item>
	/// </list>
	/// </para>
	/// </summary>
	public sealed class NullableBitVector : NullableVector<bool>
	{

		public NullableBitVector(int count)
			: base(count, 2, 1)
		{ }

		public NullableBitVector(Slice buffer, int count)
			: base(buffer, 0, count, 2)
		{ }

		public static NullableBitVector Create(Slice buffer, int count)
		{
			return buffer.Count == 0 ? new NullableBitVector(count) : new NullableBitVector(buffer, count);
		}

		public override bool IsNull(bool value)
		{// jamais null!
			// Null is carried by the presence bit, not a reserved value, so every bool can be
			// stored.
			return false;
		}

		private int GetOffset(int index)
		{
			// Four 2-bit items share a byte, so the byte is (m_offset + index) / 4. Index 6 lands
			// in byte 1.
			return checked(m_buffer.Offset + ((m_offset + index) >> 2));
		}

		private static byte GetBitMask(int index)
		{ // 00000011 ou 00001100 ou 00110000 ou 11000000
			// Example: index 6 gives 1 << 4 = 0x10, and the mask is 0x30.
			int mask = 1 << ((index & 3) << 1);
			return (byte)(mask | (mask << 1));
		}

		private static int GetShift(int index)
		{
			// The shift uses index alone. It matches GetOffset because both constructors leave
			// m_offset at 0. Index 6 gives shift 4.
			return (index & 3) << 1;
		}

		private static byte GetClearMask(int index)
		{
			return (byte)~GetBitMask(index);
		}

		protected override bool HasValueInternal(int index)
		{
			int value = (m_buffer.Array[GetOffset(index)] >> GetShift(index)) & 0x03; // 00000011
			// The high bit of the pair marks a value. The pattern 01 lacks it and reads as null,
			// like 00.
			return (value & 2) != 0;
		}

		protected override bool? ReadInternal(int index)
		{
			int value = (m_buffer.Array[GetOffset(index)] >> GetShift(index)) & 0x03; // 00000011
			return (value & 2) == 0 ? default(bool?) : ((value & 1) == 1);
		}

		protected override void WriteInternal(int index, bool? value)
		{
			int p = GetOffset(index);
			// Clearing the slot first keeps the other three items of the byte intact. Writes to
			// items that share a byte must not run concurrently.
			int checkAndSet = m_buffer.Array[p] & GetClearMask(index);
			if (value != null)
			{	// true => 11, false => 10
				checkAndSet |= ((bool)value ? 0x03 : 0x02) << GetShift(index);
			}
			// sinon null => 00
			m_buffer.Array[p] = unchecked((byte)checkAndSet);
		}

		protected override void WriteInternal(int index, bool value)
		{
			int p = GetOffset(index);
			int checkAndSet = m_buffer.Array[p] & GetClearMask(index);
			checkAndSet |= (value ? 0x03 : 0x02) << GetShift(index);
			m_buffer.Array[p] = unchecked((byte)checkAndSet);
		}

		protected override void CopyToInternal(int index, bool?[] array, int arrayIndex, int count)
		{
			int p = GetOffset(index);
			int shift = GetShift(index);
			var buffer = m_buffer.Array;
			int data = buffer[p++];

			while (count-- > 0)
			{
				int bits = (data >> shift) & 0x3;
				array[arrayIndex++] = (bits & 2) != 0 ? bits == 3 : default(bool?);

				// note: on sait que l'index est aligné avec le bit 0 (bits 0 et 1) ou le bit 6 (bits 6 et 7)
				if (shift < 6 || count == 0) // pas le dernier
				{
					shift += 2;
				}
				else
				{
					data = buffer[p++];
					shift = 0;
				}
			}
		}

	}
}
