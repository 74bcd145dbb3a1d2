using System;
using Renvolia.Memory;

namespace Renvolia.Serialization.Asn1
{

	/// <summary>
	/// BER primitives (X.690) that the SNMP packets and the OIDs read and write in place: lengths,
	/// integers, raw strings and the base-128 nodes of an OBJECT IDENTIFIER.
	/// </summary>
	public static class Asn1
	{

		#region Lengths...

		/// <summary>Number of bytes taken by a BER length: one below 128, else one more than the bytes of the value</summary>
		public static int SizeOfLength(int length)
		{
			if (length < 0x80) return 1;
			if (length <= 0xFF) return 2;
			if (length <= 0xFFFF) return 3;
			if (length <= 0xFFFFFF) return 4;
			return 5;
		}

		/// <summary>Writes a BER length at pos, and returns the position just past it</summary>
		public static int PutLength(byte[] buffer, int pos, int length)
		{
			int size = SizeOfLength(length);
			if (size == 1)
			{
				buffer[pos++] = (byte) length;
				return pos;
			}
			buffer[pos++] = (byte) (0x80 | (size - 1));
			for (int shift = (size - 2) * 8; shift >= 0; shift -= 8)
			{
				buffer[pos++] = (byte) (length >> shift);
			}
			return pos;
		}

		/// <summary>Reads the BER length that follows a tag. Throws FormatException, naming what was read, on a truncated or oversized length</summary>
		public static int ReadTagLength(ref SliceReader reader, string what)
		{
			if (!reader.HasMore) throw new FormatException($"Unexpected end of buffer while reading the length of the {what}");
			int b = reader.ReadByte();
			if (b < 0x80) return b;
			int count = b & 0x7F;
			if (count == 0 || count > 4) throw new FormatException($"Invalid length encoding (0x{b:X2}) for the {what} at offset {reader.Position - 1}");
			if (reader.Remaining < count) throw new FormatException($"Unexpected end of buffer while reading the length of the {what}");
			long length = 0;
			while (count-- > 0)
			{
				length = (length << 8) | reader.ReadByte();
			}
			if (length > int.MaxValue) throw new FormatException($"Length of the {what} is too large: {length}");
			return (int) length;
		}

		#endregion

		#region Integers...

		/// <summary>Number of bytes of the shortest two's complement form of the value</summary>
		public static int SizeOfInt32Data(int value)
		{
			int size = 4;
			// A leading byte may go when it only repeats the sign bit of the next one.
			while (size > 1)
			{
				int lead = (value >> ((size - 1) * 8)) & 0xFF;
				int nextSign = (value >> ((size - 1) * 8 - 1)) & 1;
				if ((lead == 0x00 && nextSign == 0) || (lead == 0xFF && nextSign == 1)) --size;
				else break;
			}
			return size;
		}

		/// <summary>Writes the length and the two's complement bytes of the value at pos (the 0x02 tag is the caller's), and returns the position just past them</summary>
		public static int PutInt32Data(byte[] buffer, int pos, int value)
		{
			int size = SizeOfInt32Data(value);
			pos = PutLength(buffer, pos, size);
			for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
			{
				buffer[pos++] = (byte) (value >> shift);
			}
			return pos;
		}

		/// <summary>Reads the length and the value of an INTEGER whose tag was just read</summary>
		public static int ReadTagInt32(ref SliceReader reader, string what)
		{
			int length = ReadTagLength(ref reader, what);
			if (length == 0 || length > 5) throw new FormatException($"Invalid integer size ({length}) for the {what}");
			if (reader.Remaining < length) throw new FormatException($"Unexpected end of buffer while reading the {what}");
			return checked((int) GetInt64Data(reader.ReadBytes(length)));
		}

		/// <summary>Signed big-endian value of the bytes; an empty value is 0</summary>
		public static int GetInt32Data(Slice data)
		{
			return unchecked((int) GetInt64Data(data));
		}

		/// <summary>Signed big-endian value of the bytes; an empty value is 0</summary>
		public static long GetInt64Data(Slice data)
		{
			if (data.Count == 0) return 0;
			long value = (sbyte) data[0];
			for (int i = 1; i < data.Count; i++)
			{
				value = (value << 8) | data[i];
			}
			return value;
		}

		/// <summary>Unsigned big-endian value of the bytes (a leading zero byte included); an empty value is 0</summary>
		public static ulong GetUInt64Data(Slice data)
		{
			return data.Count == 0 ? 0UL : GetUInt64Data(data.Array, data.Offset, data.Count);
		}

		/// <summary>Unsigned big-endian value of the bytes (a leading zero byte included); an empty value is 0</summary>
		public static ulong GetUInt64Data(byte[] buffer, int offset, int count)
		{
			ulong value = 0;
			for (int i = 0; i < count; i++)
			{
				value = (value << 8) | buffer[offset + i];
			}
			return value;
		}

		#endregion

		#region Strings...

		/// <summary>Writes the length and the chars of the string, one byte each, at pos, and returns the position just past them</summary>
		public static int PutStringData(byte[] buffer, int pos, string value)
		{
			pos = PutLength(buffer, pos, value.Length);
			foreach (var c in value)
			{
				buffer[pos++] = (byte) c;
			}
			return pos;
		}

		/// <summary>String whose chars are the bytes, one each (the inverse of PutStringData)</summary>
		public static string GetStringData(byte[] buffer, int offset, int count)
		{
			return RawToString(buffer, offset, count);
		}

		/// <summary>String whose chars are the bytes, one each: 0xE9 gives U+00E9</summary>
		public static string RawToString(byte[] buffer, int offset, int count)
		{
			if (count <= 0) return string.Empty;
			var chars = new char[count];
			for (int i = 0; i < count; i++)
			{
				chars[i] = (char) buffer[offset + i];
			}
			return new string(chars);
		}

		#endregion

		#region OID nodes...

		/// <summary>Number of bytes of a node in base 128</summary>
		public static int SizeOfOidFragment(long value)
		{
			int size = 1;
			while ((value >>= 7) != 0) ++size;
			return size;
		}

		/// <summary>Writes a node in base 128, high groups first with bit 0x80 set, at pos, and returns the position just past it</summary>
		public static int PutOidFragment(byte[] buffer, int pos, long value)
		{
			int size = SizeOfOidFragment(value);
			for (int i = size - 1; i > 0; i--)
			{
				buffer[pos++] = (byte) (0x80 | ((value >> (7 * i)) & 0x7F));
			}
			buffer[pos++] = (byte) (value & 0x7F);
			return pos;
		}

		/// <summary>Reads the node that starts at pos; next receives the position just past it</summary>
		public static long GetNextOidFragment(byte[] buffer, int pos, out int next)
		{
			long value = 0;
			int end = buffer.Length;
			while (pos < end)
			{
				byte b = buffer[pos++];
				value = (value << 7) | (long) (b & 0x7F);
				if ((b & 0x80) == 0) break;
			}
			next = pos;
			return value;
		}

		/// <summary>Reads the node that starts at p; frag receives it, or -1 when it is truncated or too large</summary>
		public static unsafe byte* ReadNextOidFragment(byte* p, byte* sentinel, out long frag)
		{
			long value = 0;
			int count = 0;
			while (p < sentinel)
			{
				byte b = *p++;
				value = (value << 7) | (long) (b & 0x7F);
				if ((b & 0x80) == 0)
				{
					frag = value;
					return p;
				}
				if (++count >= 9)
				{ // more than 63 bits
					break;
				}
			}
			frag = -1;
			return p;
		}

		/// <summary>Last node of an encoded OID: the second packed node when the OID holds only its first byte</summary>
		public static long GetLastOidFragment(byte[] buffer, int offset, int count)
		{
			if (count <= 0) return 0;
			if (count == 1) return buffer[offset] % 40;
			// The last node ends with the last byte and starts after the previous byte whose bit 0x80 is clear.
			int start = offset + count - 1;
			while (start - 1 > offset && (buffer[start - 1] & 0x80) != 0) --start;
			return GetNextOidFragment(buffer, start, out _);
		}

		#endregion

	}

}
