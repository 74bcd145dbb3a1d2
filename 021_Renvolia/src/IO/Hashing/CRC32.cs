using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>CRC-32 (IEEE 802.3) checksum</summary>
	public static class CRC32
	{

		/// <summary>Checksum of the UTF-8 bytes of a string</summary>
		public static uint FromString(string text) => System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(text));

	}

}
