/*
 * Checks the binary helpers against each other: SliceReader reads what SliceWriter writes,
 * SpanReader reads what BufferFormatter writes, and SecuredFileHeader packs and unpacks through
 * the slice types. Other tests cover Slice bounds, equality and encodings, AsciiString keys, and
 * hash functions compared with fixed expected values. Several asserts cover failure paths:
 * out-of-range slices, truncated input and patches outside the written bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.Crypto;
using Renvolia.IO.Hashing;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Xunit;

namespace Renvolia.Tests.Memory
{
	public class MemoryTests
	{

		[Fact]
		public void Secured_File_Header_Round_Trips_Through_SliceWriter_And_SliceReader()
		{
			var header = new SecuredFileHeader
			{
				Version = 3, Index = 7, ChunkLength = 65536, TotalLength = 1L << 40, ChunkCount = 12,
				OffsetTableOffset = 0x0102030405060708, CheckSum = -5,
				Protector = Slice.FromString("AES"), Compressor = Slice.FromString("zstd"),
			};
			// The writer starts at 16 bytes and has to grow to hold the header.
			var writer = new SliceWriter(16);
			header.Pack(ref writer, format: 0xCAFE, flags: 1);
			// Pack writes less than the fixed header size, so the rest is padded with 0xFF to
			// reach the exact fixed length.
			writer.Skip(SecuredFileHeader.HEADER_FIXED_LENGTH - writer.Position, 0xFF);

			var packed = writer.ToSlice();
			Assert.Equal(SecuredFileHeader.HEADER_FIXED_LENGTH, packed.Count);
			Assert.Equal(0x0102030405060708, packed.Substring(SecuredFileHeader.HEADER_OFFSET_TABLE_OFFSET, 8).ToInt64());

			// The format and flags passed to Pack come back as out values.
			var read = SecuredFileHeader.Unpack(packed, out uint format, out uint flags);
			Assert.Equal((0xCAFEu, 1u), (format, flags));
			Assert.Equal((3, (byte) 7, 65536, 1L << 40, 12), (read.Version, read.Index, read.ChunkLength, read.TotalLength, read.ChunkCount));
			Assert.Equal((0x0102030405060708, -5L), (read.OffsetTableOffset, read.CheckSum));
			Assert.Equal("AES", read.Protector.ToStringUtf8());
			Assert.Equal("zstd", read.Compressor.ToStringUtf8());

			// a truncated header is refused
			Assert.Throws<FormatException>(() => SecuredFileHeader.Unpack(packed.Substring(0, 100), out _, out _));
		}

		[Fact]
		public void Writer_And_Reader_Agree_On_Byte_Order_VarInts_And_Patches()
		{
			var writer = new SliceWriter();
			// Skip reserves two bytes at offset 0, which are patched at the end.
			int patch = writer.Skip(2);
			writer.WriteFixed16BE(0xFFF0);
			writer.WriteFixed32BE(-2);
			writer.WriteFixed64(ulong.MaxValue - 1);
			writer.WriteVarInt64(300);
			writer.WriteVarStringUtf8("été");
			writer.WriteVarBytes(Slice.Nil);
			var id = Uuid128.NewUuid();
			writer.WriteUuid128(id);
			writer.PatchInt16BE(patch, 0x1234);

			var bytes = writer.ToSlice();
			// The first eight bytes are the patch, 0xFFF0 and -2 written big-endian; the 64-bit
			// value then fills bytes 8 to 15.
			Assert.Equal("1234fff0fffffffe", bytes.Substring(0, 8).ToHexaString());
			// For 300, the low 7 bits are 0x2C; the continuation bit turns them into 0xAC, and 300
			// >> 7 gives the final byte 2.
			Assert.Equal(new byte[] { 0xAC, 0x02 }, bytes.Substring(16, 2).GetBytes());

			var reader = bytes.ToSliceReader();
			Assert.Equal(0x1234, reader.ReadFixed16BE());
			Assert.Equal(0xFFF0, reader.ReadFixed16BE());
			// -2 comes back as its unsigned bits.
			Assert.Equal(0xFFFFFFFEu, reader.ReadFixed32BE());
			Assert.Equal(ulong.MaxValue - 1, reader.ReadFixed64());
			// A varint written as 64 bits reads as 32 bits when it fits.
			Assert.Equal(300u, reader.ReadVarInt32());
			Assert.Equal("été", reader.ReadVarString());
			Assert.Equal(0, reader.ReadVarBytes().Count);
			Assert.Equal(id, reader.ReadUuid128());
			Assert.False(reader.HasMore);

			// reading past the end throws, and leaves the position where it was
			Assert.Throws<FormatException>(() => reader.ReadByte());
			// The length prefix says 5, but only one byte follows, so the read fails without
			// moving the position.
			var truncated = new SliceReader(new byte[] { 5, (byte) 'a' });
			Assert.Throws<FormatException>(() => truncated.ReadVarBytes());
			Assert.Equal(0, truncated.Position);
			// Capacity alone does not allow a patch, because nothing has been written at offset 1.
			Assert.Throws<ArgumentOutOfRangeException>(() => new SliceWriter(4).PatchInt32(1, 0));
		}

		[Fact]
		public void Slice_Bounds_Equality_And_Encodings()
		{
			var s = Slice.FromString("hello world");
			Assert.Equal("world", s.Substring(6).ToStringUtf8());
			Assert.Equal("lo w", s.Substring(3, 4).ToStringAscii());
			// A substring may start at the end and be empty, but it may not start past the end.
			Assert.Equal(0, s.Substring(11).Count);
			Assert.Throws<ArgumentOutOfRangeException>(() => s.Substring(12));
			Assert.Throws<ArgumentOutOfRangeException>(() => s.Substring(6, 6));
			// A five-byte slice has no index 5.
			Assert.Throws<IndexOutOfRangeException>(() => s.Substring(0, 5)[5]);
			// Offset 2 plus count 3 runs past the end of a four-byte array.
			Assert.Throws<FormatException>(() => Slice.CreateUnsafe(new byte[4], 2, 3).EnsureSliceIsValid());

			// equal bytes are equal keys, whatever their buffer; Nil is not Empty
			var keys = new Dictionary<Slice, int> { [Slice.FromString("world")] = 1 };
			Assert.True(keys.ContainsKey(s.Substring(6)));
			Assert.True(s.Substring(6) == new byte[] { 119, 111, 114, 108, 100 }.AsSlice());
			Assert.NotEqual(Slice.Nil, Slice.Empty);
			// Nil and Empty both count as null-or-empty, but only Nil is null.
			Assert.True(Slice.Nil.IsNullOrEmpty && Slice.Empty.IsNullOrEmpty && !Slice.Empty.IsNull);
			Assert.Equal(6, s.IndexOf(Slice.FromString("wor")));

			Assert.Equal("aGVsbG8gd29ybGQ=", s.ToBase64());
			Assert.Equal(s, Slice.FromBase64("aGVsbG8gd29ybGQ="));
			Assert.Throws<FormatException>(() => Slice.FromBase64("not base64!"));
			Assert.Equal("c3a9", Slice.FromStringUtf8("é").ToHexaString());
			// FromString(null) gives a slice that decodes back to null.
			Assert.Null(Slice.FromString(null).ToStringUtf8());

			// compact little-endian integers, and variable-length big-endian ones
			Assert.Equal(2, Slice.FromUInt32(0x1234).Count);
			Assert.Equal(0x123456u, Slice.FromUInt32(0x123456).ToUInt24());
			Assert.Equal(-1, Slice.FromInt32(-1).ToInt32());
			Assert.Equal(0x010203, new byte[] { 1, 2, 3 }.AsSlice().ToInt32BE());
			// Five bytes do not fit an Int32.
			Assert.Throws<FormatException>(() => Slice.Zero(5).ToInt32());
		}

		[Fact]
		public void Formatter_Writes_Big_Endian_Frames_That_SpanReader_Reads_Back()
		{
			using var buffer = new PooledBufferWriter();
			var formatter = new BufferFormatter(buffer);
			formatter.WriteUInt16BE(0x0101);
			formatter.WriteUInt32BE(42);
			// The span writer covers seven bytes, filled with 2 + 4 + 1; Advance then commits them
			// to the formatter.
			var span = formatter.GetSpanWriter(7);
			span.WriteUInt16BE(4);
			span.WriteInt32BE(-3);
			span.WriteByte('+');
			formatter.Advance(7);
			formatter.WriteBytes(new byte[1000]);
			formatter.WriteByte(3);
			// Flush pushes the formatter's bytes into the buffer before the buffer is read.
			formatter.Flush();

			var frame = buffer.WrittenSlice;
			Assert.Equal(2 + 4 + 7 + 1000 + 1, frame.Count);
			var reader = new SpanReader(frame.Span);
			Assert.Equal(0x0101, reader.ReadUInt16BE());
			Assert.Equal(42u, reader.ReadUInt32BE());
			Assert.Equal(4, reader.ReadUInt16BE());
			Assert.Equal(-3, reader.ReadInt32BE());
			Assert.Equal('+', (char) reader.ReadByte());
			reader.Skip(1000);
			Assert.Equal(3, reader.PeekByte());
			reader.Skip(1);
			// At the end, PeekByte gives -1 instead of throwing.
			Assert.Equal(-1, reader.PeekByte());

			// AcquireMemory hands out the written bytes and leaves the buffer empty.
			using var owner = buffer.AcquireMemory(out int count);
			Assert.Equal(frame.Count, count);
			Assert.Equal(0, buffer.Written);
		}

		[Fact]
		public void Ascii_Strings_Are_Keys_By_Their_Bytes()
		{
			var attributes = new Dictionary<AsciiString, int>(AsciiString.Comparer.Ordinal) { [AsciiString.FromString("job-name")] = 1 };
			var bytes = Encoding.ASCII.GetBytes("xjob-name");
			// FromBuffer takes bytes 1 to 8, "job-name"; changing the source array afterwards
			// changes neither the string nor its key.
			var borrowed = AsciiString.FromBuffer(bytes.AsSlice(1, 8), isReadOnly: false);
			bytes[1] = (byte) 'J';
			Assert.True(attributes.ContainsKey(borrowed));
			Assert.Equal("job-name", borrowed.ToString());
			// A null string becomes Nil.
			Assert.Equal(new[] { AsciiString.FromString("a"), AsciiString.Nil }, AsciiString.FromStrings(new[] { "a", null }));
			Assert.True(AsciiString.Nil.IsNullOrEmpty);
		}

		[Fact]
		public void Hashes_Match_Their_Reference_Values()
		{
			Assert.Equal(0x050c5d7eu, Fnv1Hash32.FromString("a"));
			Assert.Equal(0xe40c292cu, Fnv1aHash32.FromString("a"));
			Assert.Equal(0xaf63bd4c8601b7beUL, Fnv1Hash64.FromString("a"));
			Assert.Equal(0xaf63dc4c8601ec8cUL, Fnv1aHash64.FromString("a"));
			// With caseSensitive false, "ABC" hashes like "abc".
			Assert.Equal(Fnv1aHash64.FromString("abc"), Fnv1aHash64.FromString("ABC", caseSensitive: false));
			Assert.Equal(0xef46db3751d8e999UL, XxHash64.FromText(""));
			Assert.Equal(0x02cc5d05u, XxHash32.Compute(""));
			var fox = Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog");
			Assert.Equal(0x2e4ff723u, Murmur3Hash32.Continue(0, fox));
			Assert.Equal("6c1b07bc7bbc4be347939ac4a93c437a", Murmur3Hash128.FromBytes(fox).ToByteArray().AsSlice().ToHexaString());
			var id = Uuid128.Parse("00112233-4455-6677-8899-aabbccddeeff");
			Assert.Equal("00112233-4455-6677-8899-aabbccddeeff", id.ToString());
		}

	}
}
