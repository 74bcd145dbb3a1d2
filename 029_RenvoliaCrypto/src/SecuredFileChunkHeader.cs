/*
 * Describes the fixed 32-byte record written before each chunk: format and flags words, chunk
 * index, version, clear length and checksum. Pack writes all six fields, while Unpack skips format
 * and flags and returns only the other four.
 */
namespace Renvolia.Crypto
{
	using System;
	using Renvolia.Memory;

	public class SecuredFileChunkHeader
	{
		public const int CHUNK_HEADER_LENGTH = 32;

		public int Index { get; set; }

		public int Version { get; set; }

		public long ClearLength { get; set; }

		public long CheckSum { get; set; }

		public void Pack(ref SliceWriter sw, uint format, uint flags)
		{
			// 4+4+4+4+8+8 is 32, which equals CHUNK_HEADER_LENGTH.
			sw.EnsureBytes(4 + 4 + 4 + 4 + 8 + 8);

			sw.WriteFixed32(format);
			sw.WriteFixed32(flags);
			sw.WriteFixed32(Index);
			sw.WriteFixed32(Version);
			sw.WriteFixed64(ClearLength);
			sw.WriteFixed64(CheckSum);
		}

		public static SecuredFileChunkHeader Unpack(Slice data)
		{
			var reader = new SliceReader(data);

			// Unpack requires all 32 bytes before it reads anything.
			reader.EnsureBytes(CHUNK_HEADER_LENGTH);

			// 4
			reader.ReadFixed32();

			// 4
			reader.ReadFixed32();

			// 4
			var index = (int)reader.ReadFixed32();

			// 4
			var version = (int)reader.ReadFixed32();

			// 8
			var length = (long)reader.ReadFixed64();

			// 8
			var checkSum = (long)reader.ReadFixed64();

			return new SecuredFileChunkHeader
			{
				Index = index,
				Version = version,
				ClearLength = length,
				CheckSum = checkSum
			};
		}
	}
}
