namespace Renvolia.Tools
{
	using System;

	/// <summary>Reads integers from byte buffers</summary>
	public static class BitFlobuler
	{

		/// <summary>Reads the 32-bit integer stored in little-endian order at <paramref name="offset"/> (bytes 01 02 03 04 give 0x04030201)</summary>
		public static int ToInt32(byte[] buffer, int offset)
		{
			return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
		}

	}

}
