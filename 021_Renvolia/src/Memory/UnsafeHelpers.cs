namespace Renvolia.Memory
{
	using System;

	/// <summary>Low level helpers on buffers and integers</summary>
	public static class UnsafeHelpers
	{

		/// <summary>Returns <paramref name="buffer"/> if it holds at least <paramref name="minCapacity"/> bytes, or else a new array of that size, stored back into <paramref name="buffer"/>. The bytes of a new array are not copied from the previous one.</summary>
		public static byte[] EnsureCapacity(ref byte[] buffer, int minCapacity)
		{
			if (buffer == null || buffer.Length < minCapacity)
			{
				buffer = new byte[minCapacity];
			}
			return buffer;
		}

		/// <summary>Reverses the order of the four bytes of a 32-bit value (0x11223344 gives 0x44332211)</summary>
		public static uint ByteSwap32(uint value)
		{
			return (value >> 24) | ((value >> 8) & 0x0000FF00U) | ((value << 8) & 0x00FF0000U) | (value << 24);
		}

	}

}
