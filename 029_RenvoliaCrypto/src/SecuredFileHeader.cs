/*
 * Describes the file-level header: 53 bytes of fixed fields followed by the protector and
 * compressor bytes, whose lengths are stored just before them. Pack and Unpack use the same field
 * order, with version placed before flags, unlike the chunk header. Unpack requires
 * HEADER_FIXED_LENGTH bytes to be available, so a header is read from a block of 4096 bytes.
 */
namespace Renvolia.Crypto
{
	using System;
	using Renvolia.Memory;

	public sealed class SecuredFileHeader
	{
		public const int HEADER_FIXED_LENGTH = 4096;
		/// <summary>
		/// Format 4 + version 4 + flags 4 + index 1 + chunk length 4 + total length 8 + chunk count
		/// 4 = 29, the byte where OffsetTableOffset starts.
		/// </summary>
		public const int HEADER_OFFSET_TABLE_OFFSET = 29;

		public int Version { get; set; }

		public byte Index { get; set; }

		public int ChunkLength { get; set; }

		public long TotalLength { get; set; }

		public int ChunkCount { get; set; }

		public long OffsetTableOffset { get; set; }

		public long CheckSum { get; set; }

		public Slice Protector { get; set; }

		public Slice Compressor { get; set; }

		public void Pack(ref SliceWriter sw, uint format, uint flags)
		{
			// The fixed part adds up to 53 bytes, and the two variable slices follow it.
			sw.EnsureBytes(4 + 4 + 4 + 1 + 4 + 8 + 4 + 8 + 8 + 4 + 4 + Protector.Count + Compressor.Count);

			sw.WriteFixed32(format);
			sw.WriteFixed32(Version);
			sw.WriteFixed32(flags);
			sw.WriteByte(Index);
			sw.WriteFixed32(ChunkLength);
			sw.WriteFixed64(TotalLength);
			sw.WriteFixed32(ChunkCount);
			sw.WriteFixed64(OffsetTableOffset);
			sw.WriteFixed64(CheckSum);
			sw.WriteFixed32(Protector.Count);
			sw.WriteFixed32(Compressor.Count);
			sw.WriteBytes(Protector);
			sw.WriteBytes(Compressor);
		}

		public static SecuredFileHeader Unpack(Slice data, out uint format, out uint flags)
		{
			var reader = new SliceReader(data);

			reader.EnsureBytes(HEADER_FIXED_LENGTH);
			var header = new SecuredFileHeader();

			// 4
			format = reader.ReadFixed32();

			// 4
			header.Version = (int)reader.ReadFixed32();

			// 4
			flags = reader.ReadFixed32();

			// 1
			header.Index = reader.ReadByte();

			// 4
			header.ChunkLength = (int)reader.ReadFixed32();

			// 8
			header.TotalLength = (long)reader.ReadFixed64();

			// 4
			header.ChunkCount = (int)reader.ReadFixed32();

			// 8
			header.OffsetTableOffset = (long)reader.ReadFixed64();

			// 8
			header.CheckSum = (long)reader.ReadFixed64();

			// 4
			int protectorLength = (int)reader.ReadFixed32();

			// 4
			int compressorLength = (int)reader.ReadFixed32();

			// Uses the two lengths read just above to split the trailing bytes.
			header.Protector = reader.ReadBytes(protectorLength);

			header.Compressor = reader.ReadBytes(compressorLength);

			return header;
		}
	}
}
