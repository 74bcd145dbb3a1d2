/*
 * Integers are read and written one byte at a time with shifts, so the byte order in the buffer
 * never depends on the machine's byte order. The signed and 64-bit versions reuse the unsigned
 * 32-bit and 16-bit helpers through casts, which keep the bit pattern. The overloads with a ref
 * offset move the offset past the bytes they touched, so successive calls walk through a buffer.
 * Bounds are checked only by array indexing, which throws IndexOutOfRangeException.
 */
using System;

namespace Renvolia.Tools
{
	/// <summary>Reads and writes integers in byte arrays (little-endian unless the name ends with BE), and counts bits</summary>
	/// <remarks>The Unsafe variants do the same work; their callers have already checked the bounds.</remarks>
	public static class BitFlobuler
	{

		#region Bits...

		/// <summary>Smallest power of two that is greater than or equal to value (1 for 0 or less)</summary>
		public static int NextPowerOfTwo(int value)
		{
			// Without this test, 0 would become -1 below, smear to all ones, and return 0.
			if (value <= 1) return 1;
			// Decrementing first keeps an exact power unchanged: 8 becomes 7 (0b111), stays 7, and
			// returns 8, while 9 becomes 8, smears to 15, and returns 16.
			value--;
			// Each shift copies the highest set bit into the bits below it, doubling the run, so
			// after shifts of 1, 2, 4, 8 and 16 every bit under the top one is set.
			value |= value >> 1;
			value |= value >> 2;
			value |= value >> 4;
			value |= value >> 8;
			value |= value >> 16;
			return value + 1;
		}

		/// <summary>Index (0 to 31) of the highest bit set, or -1 for 0</summary>
		public static int MostSignificantBit(uint value)
		{
			// Starting at -1 makes a value of 1 give 0 and 0x80000000 give 31.
			int n = -1;
			while (value != 0)
			{
				value >>= 1;
				n++;
			}
			return n;
		}

		/// <summary>Number of bits set</summary>
		public static int CountBits(ulong value)
		{
			int n = 0;
			while (value != 0)
			{
				// Clearing the lowest set bit means one pass per set bit: 0b1011 becomes 0b1010,
				// then 0b1000, then 0, in three passes.
				value &= value - 1;
				n++;
			}
			return n;
		}

		public static int CountBits(long value) => CountBits((ulong) value);

		public static int CountBits(uint value) => CountBits((ulong) value);

		/// <summary>
		/// Casting to uint first zero-extends a negative int, so -1 counts 32 bits, not the 64 that
		/// a sign-extending cast to ulong would give.
		/// </summary>
		public static int CountBits(int value) => CountBits((uint) value);

		/// <summary>
		/// Reinterprets the float's four bytes as an int with no numeric conversion, so 1.0f gives
		/// 0x3F800000.
		/// </summary>
		public static unsafe int FloatToIn32Bits(float value) => *(int*) &value;

		public static unsafe float Int32BitsToFloat(int value) => *(float*) &value;

		public static long DoubleToIn64Bits(double value) => BitConverter.DoubleToInt64Bits(value);

		public static double Int64BitsToDouble(long value) => BitConverter.Int64BitsToDouble(value);

		#endregion

		#region Little-endian...

		public static ushort ToUInt16(byte[] buffer, int offset) => (ushort) (buffer[offset] | (buffer[offset + 1] << 8));

		/// <summary>
		/// Each byte is promoted to int before shifting, so a top byte of 0x80 or more makes the
		/// int negative, and the cast to uint keeps the same bits.
		/// </summary>
		public static uint ToUInt32(byte[] buffer, int offset) => (uint) (buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));

		public static uint ToUInt32Unsafe(byte[] buffer, int offset) => ToUInt32(buffer, offset);

		public static int ToInt32(byte[] buffer, int offset) => (int) ToUInt32(buffer, offset);

		/// <summary>
		/// The low half is a uint, so it is zero-extended when or-ed with the ulong high half and
		/// never fills bits 32 to 63.
		/// </summary>
		public static ulong ToUInt64(byte[] buffer, int offset) => ToUInt32(buffer, offset) | ((ulong) ToUInt32(buffer, offset + 4) << 32);

		public static ushort ReadUInt16Unsafe(byte[] buffer, ref int offset)
		{
			var value = ToUInt16(buffer, offset);
			offset += 2;
			return value;
		}

		public static uint ReadUInt32Unsafe(byte[] buffer, ref int offset)
		{
			var value = ToUInt32(buffer, offset);
			offset += 4;
			return value;
		}

		public static ulong ReadUInt64Unsafe(byte[] buffer, ref int offset)
		{
			var value = ToUInt64(buffer, offset);
			offset += 8;
			return value;
		}

		public static void WriteInt16(byte[] buffer, int offset, short value) => WriteUInt16(buffer, offset, (ushort) value);

		public static void WriteUInt16(byte[] buffer, int offset, ushort value)
		{
			// The byte cast keeps only the low 8 bits, and the shift brings the high 8 bits down.
			buffer[offset] = (byte) value;
			buffer[offset + 1] = (byte) (value >> 8);
		}

		public static void WriteUInt16(byte[] buffer, ref int offset, ushort value)
		{
			WriteUInt16(buffer, offset, value);
			offset += 2;
		}

		public static void WriteUInt16Unsafe(byte[] buffer, ref int offset, ushort value) => WriteUInt16(buffer, ref offset, value);

		public static void WriteInt32(byte[] buffer, int offset, int value) => WriteUInt32(buffer, offset, (uint) value);

		public static void WriteUInt32(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte) value;
			buffer[offset + 1] = (byte) (value >> 8);
			buffer[offset + 2] = (byte) (value >> 16);
			buffer[offset + 3] = (byte) (value >> 24);
		}

		public static void WriteUInt32Unsafe(byte[] buffer, ref int offset, uint value)
		{
			WriteUInt32(buffer, offset, value);
			offset += 4;
		}

		public static void WriteInt64(byte[] buffer, int offset, long value)
		{
			WriteUInt32(buffer, offset, (uint) value);
			WriteUInt32(buffer, offset + 4, (uint) (value >> 32));
		}

		public static void WriteUInt64Unsafe(byte[] buffer, ref int offset, ulong value)
		{
			// The cast to long keeps the bit pattern, so the same 8 bytes are written as for the
			// unsigned value.
			WriteInt64(buffer, offset, (long) value);
			offset += 8;
		}

		/// <summary>Reads 16 bytes in the layout of Guid.ToByteArray</summary>
		public static Guid ReadGuidUnsafe(byte[] buffer, int offset)
		{
			// The Guid constructor takes a whole 16-byte array, so the bytes are first copied out
			// of the larger buffer.
			var bytes = new byte[16];
			Buffer.BlockCopy(buffer, offset, bytes, 0, 16);
			return new Guid(bytes);
		}

		public static void WriteGuid(byte[] buffer, int offset, Guid value)
		{
			Buffer.BlockCopy(value.ToByteArray(), 0, buffer, offset, 16);
		}

		#endregion

		#region Big-endian...

		/// <summary>
		/// The first byte is the most significant: bytes 0x12 and 0x34 give 0x1234.
		/// </summary>
		public static ushort ToUInt16BE(this byte[] buffer, int offset) => (ushort) ((buffer[offset] << 8) | buffer[offset + 1]);

		public static short ToInt16BE(this byte[] buffer, int offset) => (short) ToUInt16BE(buffer, offset);

		public static short ReadInt16BE(byte[] buffer, ref int offset)
		{
			var value = ToInt16BE(buffer, offset);
			offset += 2;
			return value;
		}

		public static uint ToUInt32BE(this byte[] buffer, int offset) => (uint) ((buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3]);

		public static uint ToUInt32BEUnsafe(byte[] buffer, int offset) => ToUInt32BE(buffer, offset);

		public static int ToInt32BE(this byte[] buffer, int offset) => (int) ToUInt32BE(buffer, offset);

		/// <summary>
		/// The first four bytes make the high half and the next four the low half.
		/// </summary>
		public static ulong ToUInt64BE(byte[] buffer, int offset) => ((ulong) ToUInt32BE(buffer, offset) << 32) | ToUInt32BE(buffer, offset + 4);

		public static long ToInt64BE(byte[] buffer, int offset) => (long) ToUInt64BE(buffer, offset);

		public static void WriteUInt32BE(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte) (value >> 24);
			buffer[offset + 1] = (byte) (value >> 16);
			buffer[offset + 2] = (byte) (value >> 8);
			buffer[offset + 3] = (byte) value;
		}

		#endregion

	}
}
