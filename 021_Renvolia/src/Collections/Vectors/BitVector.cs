/*
 * Packs booleans one per bit into a byte slice, lowest bit of each byte first, and implements the
 * base vector's read, write and bulk-copy hooks over it.
 */
namespace Renvolia.Collections.Vectors
{

	/// <summary>Vector of 1-bit elements</summary>
	public sealed unsafe class BitVector : Vector<bool>
	{
		/// <summary>Create a new bit vector</summary>
		public BitVector(int count)
			: base(count, 1, 16)
		{ }

		/// <summary>Create a new bit vector, using an existing buffer</summary>
		public BitVector(Slice buffer, int count)
			: base(buffer, 0, count, 1)
		{ }

		/// <summary>
		/// The byte holding an element is the slice start plus (m_offset + index) / 8, and checked
		/// makes an overflowing sum throw instead of wrapping.
		/// </summary>
		private int GetOffset(int index) => checked(m_buffer.Offset + ((m_offset + index) >> 3));

		/// <summary>
		/// Index 13 gives 13 &amp; 7 = 5, so the set mask is 0x20 and the clear mask is 0xDF.
		/// </summary>
		private static byte GetBitMask(int index) => (byte)(1 << (index & 0x7));
		private static byte GetClearMask(int index) => (byte)~(1 << (index & 0x7));

		protected override bool ReadInternal(int index)
		{
			return (m_buffer.Array[GetOffset(index)] & GetBitMask(index)) != 0;
		}

		protected override void WriteInternal(int index, bool value)
		{
			if (value)
			{
				m_buffer.Array[GetOffset(index)] |= GetBitMask(index);
			}
			else
			{
				m_buffer.Array[GetOffset(index)] &= GetClearMask(index);
			}
		}

		protected override void CopyToInternal(int index, bool[] array, int arrayIndex, int count)
		{
			int offset = GetOffset(index);
			int mask = GetBitMask(index);

			byte[] arr = m_buffer.Array;
			int val = arr[offset++];
			while (count-- > 0)
			{
				array[arrayIndex++] = (val & mask) != 0;
				// After bit 7 the next byte is loaded and the mask restarts at bit 0, but only
				// while bits remain, so no byte past the last needed one is read.
				if (mask == 0x80 && count > 0)
				{
					val = arr[offset++];
					mask = 0x01;
				}
				else
				{
					mask <<= 1;
				}
			}
		}
	}

}
