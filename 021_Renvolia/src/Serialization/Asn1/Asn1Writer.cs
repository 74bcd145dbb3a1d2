/*
 * Encodes ASN.1 values as tag, length and content bytes into one growable BinaryWriteBuffer. Most
 * Write methods first work out the exact encoded size with a SizeOf helper and reserve it with
 * EnsureBytes. They then fill it through Unsafe writers that index the array directly and advance
 * Position. Sequences, sets and other constructed values are bracketed by BeginConstructed, which
 * reserves a five-byte length slot, and EndConstructed, which measures what was written since and
 * shrinks the slot by shifting the content left. Results are read back with GetBuffer or GetBytes
 * once writing is done.
 */
namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;

	public class Asn1Writer
	{


		/// <summary>
		/// Universal tag bytes; 0x30 and 0x31 are SEQUENCE (16) and SET (17) with the constructed
		/// bit 0x20 set.
		/// </summary>
		protected const byte TAG_BOOLEAN = 0x01;

		protected const byte TAG_INTEGER = 0x02;

		protected const byte TAG_BIT_STRING = 0x03;

		protected const byte TAG_OCTET_STRING = 0x04;

		protected const byte TAG_NULL = 0x05;

		protected const byte TAG_OID = 0x06;

		protected const byte TAG_ENUMERATED = 0x0A;

		protected const byte TAG_SEQUENCE = 0x30;

		protected const byte TAG_SET = 0x31;

		/// <summary>
		/// True is written as 0xFF, the all-ones form DER requires; false is 0x00.
		/// </summary>
		protected const byte BOOL_TRUE = 0xFF;

		protected const byte BOOL_FALSE = 0x00;

		/// <summary>
		/// Every write appends at its Position; Cursor and context values are absolute offsets into
		/// this buffer, so they stay valid only while earlier bytes are not moved.
		/// </summary>
		protected readonly BinaryWriteBuffer m_buffer;

		public Asn1Writer()
			: this(capacity: 0)
		{ }

		public Asn1Writer(int capacity)
		{
			// Zero selects a default of 1024 bytes.
			if (capacity == 0)
			{
				capacity = 1024;
			}
			m_buffer = new BinaryWriteBuffer(capacity);
		}

		public Slice GetBuffer()
		{
			// Covers the first Position bytes of the array the buffer holds at the time of the
			// call.
			return m_buffer.Buffer.AsSlice(0, m_buffer.Position);
		}

		public byte[] GetBytes()
		{
			return m_buffer.GetBytes();
		}

		public int Length => m_buffer.Position;

		#region Low-level encoding...

		/// <summary>
		/// Counts the bytes WriteLength emits: one for lengths under 128, otherwise a 0x8n prefix
		/// plus n big-endian bytes, so 300 takes 3. Negative lengths count as 5 to match the fixed
		/// form.
		/// </summary>
		private static int SizeOfLength(int length)
		{
			if (length < 0)
			{ // not a valid size ?
				return 5;
			}
			if (length >= 0x80)
			{
				if (length >= 0x0100)
				{
					if (length >= 0x010000)
					{
						if (length >= 0x01000000)
						{
							return 5;
						}
						return 4;
					}
					return 3;
				}
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Uses the shortest definite form below 16 MB, for example 200 as 0x81 0xC8 and 300 as
		/// 0x82 0x01 0x2C; larger and negative values fall back to the five-byte 0x84 form.
		/// </summary>
		private static void WriteLength(BinaryWriteBuffer buffer, int length)
		{
			if (length >= 0)
			{
				if (length < 0x80)
				{
					buffer.WriteByte((byte)length);
				}
				else if (length < 0x0100)
				{
					buffer.WriteTwoBytes(0x81, (byte)length);
				}
				else if (length < 0x010000)
				{
					buffer.WriteThreeBytes(0x82, (byte)(length >> 8), (byte)length);
				}
				else if (length < 0x01000000)
				{
					buffer.WriteFourBytes(0x83, (byte)(length >> 16), (byte)(length >> 8), (byte)length);
				}
				else
				{
					WriteFixedLength(buffer, length); // > 16 MB !
				}
			}
			else
			{ // < 0 ?
				WriteFixedLength(buffer, length);
			}
		}

		private static void WriteFixedLength(BinaryWriteBuffer buffer, int length)
		{
			// always 32 bits
			buffer.WriteFiveBytes(0x84, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length);
		}

		/// <summary>
		/// Overwrites five bytes at an earlier offset rather than appending, so Position is
		/// unchanged; EndConstructed uses it when the reserved slot is kept at full size.
		/// </summary>
		private static void WriteFixedLengthAt(BinaryWriteBuffer buffer, int position, int length)
		{
			buffer.EnsureOffsetAndSize(position, 5);
			byte[] data = buffer.Buffer;

			data[position++] = 0x84; // fixed size in 4 bytes
			data[position++] = (byte)(length >> 24);
			data[position++] = (byte)(length >> 16);
			data[position++] = (byte)(length >> 8);
			data[position] = (byte)length;
		}

		#endregion

		#region Null...

		public void WriteNull()
		{
			// NULL has no content, so it is the tag followed by a zero length.
			m_buffer.WriteTwoBytes(TAG_NULL, 0);
		}

		public void WriteNull(Asn1Tag tag)
		{
			m_buffer.WriteTwoBytes(tag.Value, 0);
		}

		#endregion

		#region Constructed...

		/// <summary>
		/// Remembers the tag and the offset of the reserved length slot; it must be passed back to
		/// the matching End call.
		/// </summary>
		public readonly struct Cursor
		{ // note: cannot be a C# 7.0 non-copyable struct, as we need to return those from methods... :(

			internal Cursor(Asn1Tag tag, int offset)
			{
				this.Tag = tag;
				this.Offset = offset;
			}

			internal readonly Asn1Tag Tag;

			internal readonly int Offset;

		}

		public Cursor BeginConstructed(Asn1Tag tag)
		{
			// The tag byte is written now and five bytes are skipped for the length, the largest
			// form WriteLength can produce, so the content can follow right away before its size
			// is known.
			m_buffer.EnsureBytes(6); // (tag, length, 4)

			m_buffer.UnsafeWriteByte(tag.Value);
			return new Cursor(tag, m_buffer.Skip(5));
		}

		/// <summary>
		/// Cursors must be closed innermost first: shrinking the slot shifts every later byte left,
		/// so a cursor opened after this one would point at the wrong offset.
		/// </summary>
		public void EndConstructed(Cursor cursor)
		{
			var buf = m_buffer;
			int offset = cursor.Offset;

			// Content length is everything written after the five-byte slot; it is negative only
			// when Position was moved back before the slot.
			int len = buf.Position - offset - 5;
			if (len < 0) throw new InvalidOperationException($"Constructed ASN.1 field size cannot be negative. Please ensure that the cursor is AFTER the size of the {cursor.Tag}");

			// write size only now

			if (len < 0x80)
			{ // tag + 1 byte
				// Short form: the length takes the slot's first byte and the content moves from
				// offset+5 to offset+1, so 10 bytes of content end 4 bytes earlier.
				// Buffer.BlockCopy handles the overlapping ranges.
				buf.EnsureOffsetAndSize(offset, 2);
				var data = buf.Buffer;
				data[offset] = (byte)len;
				if (len > 0)
				{ // need to memmove one byte to the left
					Buffer.BlockCopy(data, offset + 5, data, offset + 1, len);
				}
				buf.Position -= 4;
			}
			else if (len < 0x010000)
			{ // tag + 1 length + 2 bytes
				// Lengths from 128 to 65535 are written as 0x82 and two big-endian bytes, for
				// example 200 as 0x82 0x00 0xC8, and the content moves 2 bytes left.
				buf.EnsureOffsetAndSize(offset, 4);
				var data = buf.Buffer;
				data[offset] = 0x82;
				data[offset + 1] = (byte)(len >> 8);
				data[offset + 2] = (byte)(len);
				Buffer.BlockCopy(data, offset + 5, data, offset + 3, len);
				buf.Position -= 2;
			}
			else
			{
				// From 65536 on the full five-byte slot is kept, so the content stays in place and
				// Position is not changed.
				WriteFixedLengthAt(buf, cursor.Offset, len);
			}
		}

		/// <summary>
		/// Returns the offset where the next element starts; after that element is written,
		/// EndContext replaces its first byte, the tag, with another tag while leaving length and
		/// content as they are.
		/// </summary>
		public int BeginContext()
		{
			return m_buffer.Position;
		}

		public void EndContext(Asn1Tag tag, int cursor)
		{
			m_buffer.EnsureOffsetAndSize(cursor, 1);
			m_buffer.Buffer[cursor] = tag.Value;
		}

		#endregion

		#region Boolean...

		public void WriteBoolean(bool value)
		{
			WriteBoolean(Asn1Tag.Bool, value);
		}

		public void WriteBoolean(Asn1Tag tag, bool value)
		{
			// tag + bool + payload always write as three bytes [tag] 0x01 [00,FF]
			m_buffer.WriteThreeBytes(tag.Value, 0x01, value ? BOOL_TRUE : BOOL_FALSE);
		}

		#endregion

		#region Int32...

		/// <summary>
		/// Counts content bytes of the shortest two's-complement form: -128 to 127 take 1, while
		/// -129 or 200 take 2. Callers add 2 for the tag and the single length byte, which suffices
		/// because content never exceeds 9 bytes.
		/// </summary>
		private static int SizeOfVarint32(int value)
		{
			if (value <= sbyte.MaxValue && value >= sbyte.MinValue)
			{
				return 1;
			}
			if (value <= short.MaxValue && value >= short.MinValue)
			{
				return 2;
			}
			if (value <= (1 << 23) - 1 && value >= -(1 << 23))
			{
				return 3;
			}
			return 4;
		}

		/// <summary>
		/// Writes a one-byte length and then the value big-endian, without the tag and without
		/// bounds checks; the caller must have reserved room first. For example 300 becomes 0x02
		/// 0x01 0x2C.
		/// </summary>
		private static void WriteVarint32Unsafe(BinaryWriteBuffer buffer, int value)
		{
			byte[] data = buffer.Buffer;
			int p = buffer.Position;
			if (value <= sbyte.MaxValue && value >= sbyte.MinValue)
			{
				data[p++] = 1;
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= short.MaxValue && value >= short.MinValue)
			{
				data[p++] = 2;
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= (1 << 23) - 1 && value >= -(1 << 23))
			{
				data[p++] = 3;
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else
			{
				data[p++] = 4;
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
		}

		/// <summary>
		/// Sized as a positive two's-complement number, so a zero byte leads when the top bit is
		/// set. For example, 0x1234 takes 2 bytes, and 200 takes 2 (0x00 0xC8).
		/// </summary>
		private static int SizeOfVarint32(uint value)
		{
			if (value < 128u)
			{
				return 1;
			}
			if (value < 32768u)
			{
				return 2;
			}
			if (value < 8388608u)
			{
				return 3;
			}
			if (value < 2147483648u)
			{
				return 4;
			}
			return 5;
		}

		/// <summary>
		/// Same layout as the signed writer, but values of 2^31 and above get a leading 0x00 so
		/// they stay positive: 0x80000000 becomes 0x05 0x00 0x80 0x00 0x00 0x00.
		/// </summary>
		private static void WriteVarint32Unsafe(BinaryWriteBuffer buffer, uint value)
		{
			byte[] data = buffer.Buffer;
			int p = buffer.Position;
			if (value < 128u)
			{
				data[p++] = 1;
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value < 32768u)
			{
				data[p++] = 2;
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value < 8388608u)
			{
				data[p++] = 3;
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value < 2147483648u)
			{
				data[p++] = 4;
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else
			{
				data[p++] = 5;
				data[p++] = 0;
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
		}

		/// <summary>
		/// Extends the signed size rule to 64 bits, one byte per further 8 bits of range, up to 8.
		/// </summary>
		private static int SizeOfVarint64(long value)
		{
			if (value <= sbyte.MaxValue && value >= sbyte.MinValue)
			{
				return 1;
			}
			if (value <= short.MaxValue && value >= short.MinValue)
			{
				return 2;
			}
			if (value <= (1 << 23) - 1 && value >= -(1 << 23))
			{
				return 3;
			}
			if (value <= int.MaxValue && value >= int.MinValue)
			{
				return 4;
			}
			if (value <= (1L << 39) - 1L && value >= -(1L << 39))
			{
				return 5;
			}
			if (value <= (1L << 47) - 1L && value >= -(1L << 47))
			{
				return 6;
			}
			if (value <= (1L << 55) - 1L && value >= -(1L << 55))
			{
				return 7;
			}

			return 8;
		}

		private static void WriteVarint64Unsafe(BinaryWriteBuffer buffer, long value)
		{
			// Values in int range go through the 32-bit writer, so a long and an int of equal
			// value encode identically.
			if (value <= int.MaxValue && value >= int.MinValue)
			{
				WriteVarint32Unsafe(buffer, (int)value);
				return;
			}

			byte[] data = buffer.Buffer;
			int p = buffer.Position;
			if (value <= (1L << 39) - 1L && value >= -(1L << 39))
			{
				data[p++] = 5;
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= (1L << 47) - 1L && value >= -(1L << 47))
			{
				data[p++] = 6;
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= (1L << 55) - 1L && value >= -(1L << 55))
			{
				data[p++] = 7;
				data[p++] = (byte)(value >> 48);
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else
			{
				data[p++] = 8;
				data[p++] = (byte)(value >> 56);
				data[p++] = (byte)(value >> 48);
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
		}

		/// <summary>
		/// Values above long.MaxValue need a ninth byte for the leading zero that keeps them
		/// positive.
		/// </summary>
		private static int SizeOfVarint64(ulong value)
		{
			if (value < 128u)
			{
				return 1;
			}
			if (value < 32768u)
			{
				return 2;
			}
			if (value < 8388608u)
			{
				return 3;
			}
			if (value <= int.MaxValue)
			{
				return 4;
			}
			if (value <= (1uL << 39) - 1uL)
			{
				return 5;
			}
			if (value <= (1uL << 47) - 1uL)
			{
				return 6;
			}
			if (value <= (1uL << 55) - 1uL)
			{
				return 7;
			}
			if (value <= long.MaxValue)
			{
				return 8;
			}

			return 9;
		}

		private static void WriteVarint64Unsafe(BinaryWriteBuffer buffer, ulong value)
		{
			// Values up to uint.MaxValue reuse the 32-bit unsigned writer, which already adds the
			// leading zero from 2^31 up.
			if (value <= uint.MaxValue)
			{
				WriteVarint32Unsafe(buffer, (uint)value);
				return;
			}

			byte[] data = buffer.Buffer;
			int p = buffer.Position;
			if (value <= (1uL << 39) - 1uL)
			{
				data[p++] = 5;
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= (1uL << 47) - 1uL)
			{
				data[p++] = 6;
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= (1uL << 55) - 1uL)
			{
				data[p++] = 7;
				data[p++] = (byte)(value >> 48);
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else if (value <= long.MaxValue)
			{
				data[p++] = 8;
				data[p++] = (byte)(value >> 56);
				data[p++] = (byte)(value >> 48);
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
			else
			{
				data[p++] = 9;
				data[p++] = 0;
				data[p++] = (byte)(value >> 56);
				data[p++] = (byte)(value >> 48);
				data[p++] = (byte)(value >> 40);
				data[p++] = (byte)(value >> 32);
				data[p++] = (byte)(value >> 24);
				data[p++] = (byte)(value >> 16);
				data[p++] = (byte)(value >> 8);
				data[p] = (byte)value;
				buffer.Position = p + 1;
			}
		}

		/// <summary>
		/// Reserves the tag, the length byte and the content before the unchecked writes, since
		/// WriteVarint32Unsafe indexes the array directly.
		/// </summary>
		public void WriteInteger(int value)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint32(value));
			buffer.UnsafeWriteByte(TAG_INTEGER);
			WriteVarint32Unsafe(buffer, value);
		}

		public void WriteInteger(uint value)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint32(value));
			buffer.UnsafeWriteByte(TAG_INTEGER);
			WriteVarint32Unsafe(buffer, value);
		}

		public void WriteInteger(long value)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint64(value));
			buffer.UnsafeWriteByte(TAG_INTEGER);
			WriteVarint64Unsafe(buffer, value);
		}

		public void WriteInteger(ulong value)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint64(value));
			buffer.UnsafeWriteByte(TAG_INTEGER);
			WriteVarint64Unsafe(buffer, value);
		}

		public void WriteInteger(System.Numerics.BigInteger value)
		{
			// ToByteArray yields little-endian two's complement; reversing gives the big-endian
			// content order, so 300 becomes 0x01 0x2C. Zero yields the single byte 0x00.
			byte[] bytes = value.ToByteArray();
			Array.Reverse(bytes);

			bool prefix = false;
			if (value.Sign > 0 && bytes[0] >= 0x80)
			{
			// If MSB is set (the sign bit), then we need to insert an artificial octet with the value 0 to force a positive number
				prefix = true;
			}

			var buffer = m_buffer;
			// Reserves the tag, an optional leading zero, the content and the length field before
			// the unchecked writes.
			buffer.EnsureBytes(1 + (prefix ? 1 : 0) + bytes.Length + SizeOfLength(bytes.Length));
			buffer.UnsafeWriteByte(TAG_INTEGER);
			WriteLength(buffer, bytes.Length + (prefix ? 1 : 0));
			if (prefix)
			{
				buffer.WriteByte(0x00);
			}

			buffer.UnsafeWriteBytes(bytes);
		}

		#endregion

		#region String...

		/// <summary>
		/// Uses PrintableString when CouldBePrintableString accepts the text, and UTF8String for
		/// anything else.
		/// </summary>
		public void WriteStringAuto(string value)
		{
			if (Asn1PrintableString.CouldBePrintableString(value))
			{
				WritePrintableString(value);
			}
			else
			{
				WriteUtf8String(value);
			}
		}

		#endregion

		#region Octets...

		/// <summary>
		/// An element with no content: the tag and a zero length.
		/// </summary>
		public void WritePrimitive(Asn1Tag tag)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(1 + 1);
			buffer.UnsafeWriteBytes(tag.Value, 0x00);
		}

		public void WritePrimitive(Asn1Tag tag, Slice bytes)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes((1 + bytes.Count) + SizeOfLength(bytes.Count));
			buffer.UnsafeWriteByte(tag.Value);
			WriteLength(buffer, bytes.Count);
			// Nothing is copied for an empty slice; the zero length alone forms the element.
			if (bytes.Count > 0) buffer.UnsafeWriteBytes(bytes);
		}

		public void WritePrimitive(Asn1Tag tag, byte[] bytes)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes((1 + bytes.Length) + SizeOfLength(bytes.Length));
			buffer.UnsafeWriteByte(tag.Value);
			WriteLength(m_buffer, bytes.Length);
			buffer.UnsafeWriteBytes(bytes);
		}

		public void WriteBitString(Slice bytes, int bits)
		{
			int data = (bits + 7) >> 3; // number of bytes
			int pad = (data << 3) - bits; // padding required

			var buffer = m_buffer;
			// Content is one unused-bit byte plus the data bytes: 12 bits give data 2, pad 4 and a
			// length of 3, and 0 bits give 0x03 0x01 0x00.
			buffer.EnsureBytes((1 + data + 1) + SizeOfLength(data + 1));
			buffer.UnsafeWriteByte(TAG_BIT_STRING);
			WriteLength(buffer, data + 1);
			buffer.UnsafeWriteByte((byte)pad);
			// Only the first data bytes of the slice are written, so bytes beyond the bit count
			// are dropped.
			if (data > 0) buffer.UnsafeWriteBytes(bytes, data);
		}

		public void WriteOctetString(Slice bytes)
		{
			WritePrimitive(Asn1Tag.OctetString, bytes);
		}

		public void WriteOctetString(byte[] bytes)
		{
			WritePrimitive(Asn1Tag.OctetString, bytes);
		}

		public void WritePrintableString(string value)
		{
			// Encoding.ASCII replaces any character outside ASCII with '?'.
			var bytes = System.Text.Encoding.ASCII.GetBytes(value);
			WritePrimitive(Asn1Tag.PrintableString, bytes);
		}

		public void WriteIA5String(string value)
		{
			var bytes = System.Text.Encoding.Default.GetBytes(value);
			WritePrimitive(Asn1Tag.IA5String, bytes);
		}

		public void WriteUtf8String(string value)
		{
			var bytes = System.Text.Encoding.UTF8.GetBytes(value);
			WritePrimitive(Asn1Tag.Utf8String, bytes);
		}

		public void WriteBmpString(string value)
		{
			// Big-endian UTF-16, two bytes for each char.
			var bytes = System.Text.Encoding.BigEndianUnicode.GetBytes(value);
			WritePrimitive(Asn1Tag.BmpString, bytes);
		}

		#endregion

		#region Oid...

		/// <summary>
		/// Returns how many path elements were folded into prefix, 2 or 0, and leaves path itself
		/// as it is; 2.5 folds to 85.
		/// </summary>
		private static int GetOidPrefix(ref ArraySegment<uint> path, out uint prefix)
		{
			// Specification:
			// -> Case #0: less that 2 ellements or greater than 40: first one will be encoded as-is
			// -> Case #1: {0..2}.{0..39}.*: first two values will be combined using the formula "path[1] + path[0] * 40"

			if (path.Count >= 2)
			{ // may be of form 1.10.xxx or just 1.3

				uint o1 = path.Array[path.Offset + 0];
				uint o2 = path.Array[path.Offset + 1];
				if (o1 <= 2 && o2 <= 39)
				{
					prefix = o1 * 40 + o2;
					return 2; //consume 2 values (x*40+y)
				}
			}
			prefix = 0;
			return 0;
		}

		/// <summary>
		/// Counts 7-bit groups in base-128 form, for example 840 needs 2 and 127 needs 1.
		/// </summary>
		private static int SizeOfValue(uint value)
		{
			if (value >= (1 <<  7))
			{
				if (value >= (1 << 14))
				{
					if (value >= (1 << 21))
					{
						if (value >= (1 << 28))
						{
							return 5; // handles up to 34359738367 (4294967295 may be encoded using 5 bytes)
						}
						return 4; // handles up to 268435455
					}
					return 3; // handles up to 2097151
				}
				return 2; // handles up to 16383
			}
			return 1; // handles up to 127
		}

		/// <summary>
		/// Writes the value in 7-bit groups, most significant first, with the high bit set on every
		/// byte but the last; 840 becomes 0x86 0x48.
		/// </summary>
		private static void WriteOidFragmentUnsafe(BinaryWriteBuffer buffer, uint value)
		{
			if (value < 128)
			{ // single byte value: 0..127
				buffer.UnsafeWriteByte((byte)(value & 0x7F));
			}
			else if (value < 16384)
			{ // 2 bytes value: 10vvvvvv 0vvvvvvv
				buffer.UnsafeWriteBytes(
					(byte)(0x80 | ((value >> 7) & 0x7f)),
					(byte)(value & 0x7f)
				);
			}
			else if (value < 2097152)
			{ // 3 bytes value: 10vvvvvv 1vvvvvvv 0vvvvvvv
				buffer.UnsafeWriteBytes(
					(byte)(0x80 | ((value >> 14) & 0x7f)),
					(byte)(0x80 | ((value >> 7) & 0x7f)),
					(byte)(value & 0x7f)
				);
			}
			else if (value < 268435456)
			{ // 4 bytes value: 10vvvvvv 1vvvvvvv 1vvvvvvv 0vvvvvvv
				buffer.UnsafeWriteBytes(
					(byte)(0x80 | ((value >> 21) & 0x7f)),
					(byte)(0x80 | ((value >> 14) & 0x7f)),
					(byte)(0x80 | ((value >> 7) & 0x7f)),
					(byte)(value & 0x7f)
				);
			}
			else
			{ // 5 bytes: 10vvvvvv 1vvvvvvv 1vvvvvvv 1vvvvvvv 0vvvvvvv
				buffer.UnsafeWriteBytes(
					(byte)(0x80 | ((value >> 28) & 0x7f)),
					(byte)(0x80 | ((value >> 21) & 0x7f)),
					(byte)(0x80 | ((value >> 14) & 0x7f)),
					(byte)(0x80 | ((value >> 7) & 0x7f)),
					(byte)(value & 0x7f)
				);
			}
		}

		public void WriteObjectIdentifier(Asn1Oid oid)
		{
			Contract.NotNull(oid, nameof(oid));

			WriteObjectIdentifier(oid.Path);
		}

		/// <summary>
		/// Write a OID encoded as an ObjectIdentifier (0x06)
		/// </summary>
		internal void WriteObjectIdentifier(ArraySegment<uint> path)
		{
			uint[] arr = path.Array;
			int end = path.Offset + path.Count;
			int start = path.Offset + GetOidPrefix(ref path, out uint v0); // special case 1.3 ==> 43

			// A folded prefix is at most 2 * 40 + 39 = 119, so it always fits in one byte.
			int size = start > path.Offset ? 1 : 0; // si on a une première valeur spéciale, on a 1 octet de moins
			for (int i = start; i < end; i++)
			{
				size += SizeOfValue(arr[i]);
			}

			var buffer = m_buffer;
			// Example: 1.2.840 folds 1.2 to 42 and adds two bytes for 840, giving 0x06 0x03 0x2A
			// 0x86 0x48. Paths with fewer than two elements, or whose first two values fall
			// outside the folding range, encode every element on its own.
			buffer.EnsureBytes(1 + size + SizeOfLength(size));
			buffer.UnsafeWriteByte(TAG_OID);
			WriteLength(buffer, size);

			if (start > path.Offset) WriteOidFragmentUnsafe(buffer, v0);

			for (int i = start; i < end; i++)
			{
				WriteOidFragmentUnsafe(buffer, arr[i]);
			}
		}

		#endregion

		#region Time

		/// <summary>
		/// An Unspecified value is written unchanged, and K then adds no zone suffix.
		/// </summary>
		public void WriteGeneralizedTime(DateTime value)
		{
			// A local time is written in UTC, as K would give it a "+HH:mm" offset.
			string str = (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyyMMddHHmmss.FFFK");
			var bytes = System.Text.Encoding.ASCII.GetBytes(str);
			WritePrimitive(Asn1Tag.GeneralizedTime, bytes);
		}

		public void WriteGeneralizedTime(DateTimeOffset value)
		{
			// UtcDateTime has Kind Utc, so the K specifier emits Z.
			string str = value.UtcDateTime.ToString("yyyyMMddHHmmss.FFFK");
			var bytes = System.Text.Encoding.ASCII.GetBytes(str);
			WritePrimitive(Asn1Tag.GeneralizedTime, bytes);
		}

		public void WriteUtcTime(DateTime value)
		{
			// ToUniversalTime treats an Unspecified value as local time; the result is Utc, so K
			// emits Z. The two-digit year format keeps only the last two digits.
			string str = value.ToUniversalTime().ToString("yyMMddHHmmssK");
			var bytes = System.Text.Encoding.ASCII.GetBytes(str);
			WritePrimitive(Asn1Tag.UtcTime, bytes);
		}

		public void WriteUtcTime(DateTimeOffset value)
		{
			string str = value.UtcDateTime.ToString("yyMMddHHmmssK");
			var bytes = System.Text.Encoding.ASCII.GetBytes(str);
			WritePrimitive(Asn1Tag.UtcTime, bytes);
		}

		#endregion

		#region Enumerated...

		public void WriteEnumerated(int value)
		{
			WriteEnumerated(Asn1Tag.Enumerated, value);
		}

		/// <summary>
		/// Same content encoding as INTEGER, under the tag given.
		/// </summary>
		public void WriteEnumerated(Asn1Tag tag, int value)
		{
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint32(value));
			buffer.UnsafeWriteByte(tag.Value);
			WriteVarint32Unsafe(buffer, value);
		}

		public void WriteEnumerated<TEnum>(TEnum value)
			where TEnum : struct, Enum
		{
			WriteEnumerated<TEnum>(Asn1Tag.Enumerated, value);
		}

		public void WriteEnumerated<TEnum>(Asn1Tag tag, TEnum value)
			where TEnum : struct, Enum
		{
			var l64 = Convert.ToInt64(value);
			//REVIEW: in theory, we should handle type overflow here if the enum uses UInt64
			//NOTE: but there are many application, and CLR intrinsics, that consider that 1L << 63 is not a problem WHATSOEVER...
			var buffer = m_buffer;
			buffer.EnsureBytes(2 + SizeOfVarint64(l64));
			buffer.UnsafeWriteByte(tag.Value);
			WriteVarint64Unsafe(buffer, l64);
		}
		#endregion

		#region Sequences...

		/// <summary>
		/// The returned cursor must be handed to EndSequence after all children are written.
		/// </summary>
		public Cursor BeginSequence()
		{
			return BeginConstructed(Asn1Tag.Sequence);
		}

		public void EndSequence(Cursor cursor)
		{
			EndConstructed(cursor);
		}

		#endregion

		#region Construct...

		/// <summary>
		/// Each item is converted and serialized in order inside one length slot; any constructed
		/// children open and close their own cursors, which the innermost-first rule keeps
		/// consistent.
		/// </summary>
		public void WriteConstructed(Asn1Tag tag, IEnumerable<IAsn1Bindable> items)
		{
			var cursor = BeginConstructed(tag);

			foreach (var item in items)
			{
				var value = item.ToAsn1Object();
				value.SerializeTo(this);
			}

			EndConstructed(cursor);
		}

		public void WriteConstructed(Asn1Tag tag, IEnumerable<Asn1Object> items)
		{
			var cursor = BeginConstructed(tag);

			foreach (var value in items)
			{
				value.SerializeTo(this);
			}

			EndConstructed(cursor);
		}

		public void WriteConstructed(Asn1Tag tag, params Asn1Object[] items)
		{
			var cursor = BeginConstructed(tag);

			// write object

			foreach (var value in items)
			{
				value.SerializeTo(this);
			}

			EndConstructed(cursor);
		}

		#endregion

		#region Set...

		public Cursor BeginSet()
		{
			return BeginConstructed(Asn1Tag.Set);
		}

		public void EndSet(Cursor cursor)
		{
			EndConstructed(cursor);
		}

		/// <summary>
		/// Elements are written in enumeration order; no sorting is applied.
		/// </summary>
		public void WriteSet(IEnumerable<Asn1Object> items)
		{
			var cursor = BeginSet();

			foreach (var value in items)
			{
				value.SerializeTo(this);
			}

			EndSet(cursor);
		}

		public void WriteSet(params Asn1Object[] items)
		{
			var cursor = BeginSet();

			// write object

			foreach (var value in items)
			{
				value.SerializeTo(this);
			}

			EndSet(cursor);
		}

		#endregion

		public void Write(Asn1Object value)
		{
			Contract.NotNull(value, nameof(value));
			value.SerializeTo(this);
		}

		/// <summary>
		/// A null bindable is written as an ASN.1 NULL element, 0x05 0x00.
		/// </summary>
		public void Write(IAsn1Bindable value)
		{
			if (value is null)
			{
				WriteNull();
				return;
			}
			value.ToAsn1Object().SerializeTo(this);
		}

	}
}
