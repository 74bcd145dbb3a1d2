#pragma warning disable CS0618

namespace Renvolia.Text
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Text;

	/// <summary>
	/// Repairs strings that were decoded with the wrong encoding by re-encoding them to bytes and
	/// decoding those bytes again.
	/// </summary>
	public static class EncodingHelper
	{
		[Obsolete("Don't do this! You should fix the encoding issue upstream!"), CanBeNullToNull]
		public static string AsciiToUtf8(string value)
		{
			if (value == null) return null;
			// Encoding.Default is the system ANSI code page on .NET Framework. Under code page
			// 1252, "Ã©" gives bytes C3 A9, which read back as UTF-8 give "é".
			byte[] tmp = Encoding.Default.GetBytes(value);
			return Encoding.UTF8.GetString(tmp);
		}

		[Obsolete("Don't do this! You should fix the encoding issue upstream!"), CanBeNullToNull]
		public static string UnicodeToUtf8(string value)
		{
			if (value == null) return null;
			// UTF-16LE bytes read as UTF-8: ASCII text comes back with a NUL after each char, e.g.
			// "A" becomes 41 00, which is "A\0".
			byte[] tmp = Encoding.Unicode.GetBytes(value);
			return Encoding.UTF8.GetString(tmp);
		}

		/// <summary>Convert a raw byte[] buffer into a string using Ascii Mapping (to be used only in Parsers)</summary>
		/// <param name="raw">Raw byte stream to convert from</param>
		/// <returns>String with same length as buffer, or "" if <paramref name="raw"/> is empty</returns>
		[Obsolete("Do not use this method!")]
		public static string RawToString(byte[] raw)
		{
			Contract.NotNull(raw, "raw");
			int len = raw.Length;
			// An empty array returns early because the three-argument overload rejects offset 0 on
			// an empty buffer.
			return len > 0 ? RawToString(raw, 0, len) : string.Empty;
		}

		/// <summary>Convert a raw byte[] buffer into a string using Ascii Mapping (to be used only in Parsers)</summary>
		/// <param name="raw">Raw byte stream to convert from</param>
		/// <param name="offset">Offset into buffer</param>
		/// <param name="len">Number of bytes to copy</param>
		/// <returns>String with same length as <paramref name="len"/></returns>
		[Obsolete("Do not use this method!")]
		public static unsafe string RawToString(byte[] raw, int offset, int len)
		{
			Contract.NotNull(raw, "raw");
			int size = raw.Length;
			if (offset < 0 || offset >= size) throw new System.ArgumentOutOfRangeException("offset", offset, "offset is not within the buffer!");
			if ((offset + len) > size) throw new System.ArgumentOutOfRangeException("len", len, "offset + len exceeds buffer size!");

			// Each byte is widened to the char with the same value, e.g. 0xE9 becomes U+00E9. This
			// is the inverse of StringToRaw for chars up to 0xFF.
			char[] chars = new char[len];
			size = len;
			fixed (char* buf = chars)
			fixed (byte* p = raw)
			{
				char* ptr = buf;
				byte* ps = p + offset;
				while (size-- > 0) *ptr++ = (char) *ps++;
			}
			// stockage in Unicode chars
			return new string(chars, 0, len);
		}

		/// <summary>Convert a string into a raw byte buffer using the Default Wind Encoding</summary>
		/// <param name="value">String to convert</param>
		/// <returns>Raw byte buffer</returns>
		[Obsolete("Do not use this method!")]
		public static byte[] StringToRaw(string value)
		{
			return StringToRaw(value, 0x3f); // '?'
		}

		/// <summary>Convert a string into a raw byte buffer using the Default Wind Encoding</summary>
		/// <param name="value">String to convert</param>
		/// <returns>Raw byte buffer</returns>
		[Obsolete("Do not use this method!")]
		public static byte[] StringToRaw(string value, byte overflow)
		{
			Contract.NotNull(value, "value");
			var tmp = new byte[value.Length];
			int p = 0;
			foreach(char c in value)
			{ // same as '?'
				// Chars above 0xFF become the overflow byte (default 0x3F). The output length
				// always equals value.Length.
				tmp[p++] = (c <= 0xFF) ? (byte)c : overflow;
			}
			return tmp;
		}

		[Obsolete("Don't do this! You should fix the encoding issue upstream!"), CanBeNullToNull]
		public static string RestoreUtf8String(string s)
		{
			if (s == null) return null;
			// Undoes UTF-8 bytes that were read one char per byte: "Ã©" (U+00C3 U+00A9) gives
			// bytes C3 A9, which decode to "é".
			return Encoding.UTF8.GetString(StringToRaw(s));
		}

		[Obsolete("Use Utf8Encoder instead!")]
		public static bool IsUtf8Compatible(byte[] buffer)
		{
			if (buffer == null) return false;
			return IsUtf8Compatible(EncodingHelper.RawToString(buffer));
		}

		[Obsolete("Use Utf8Encoder instead!")]
		public static bool IsUtf8Compatible(string value)
		{
			// Returns true only if at least one multi-byte sequence is seen, so pure ASCII gives
			// false. Chars above 0xFD always give false.
			if (string.IsNullOrEmpty(value)) return false;
			// bytes			0xxxxxxx	110xxxxx 10xxxxxx 1110xxxx 10xxxxxx 10xxxxxx 11110xxx 10xxxxxx 10xxxxxx 10xxxxxx 111110xx 10xxxxxx 10xxxxxx 10xxxxxx 10xxxxxx 1111110x 10xxxxxx 10xxxxxx 10xxxxxx 10xxxxxx 10xxxxxx

			int need = 0;
			// need packs the continuation bytes expected (high nibble) and seen so far (low
			// nibble). For E2 82 AC: the lead sets 0x20, 82 moves it to 0x21, and AC finishes the
			// sequence at 0.
			bool isMulti = false;

			for (int i = 0; i < value.Length; i++)
			{
				char bit = value[i];
				if (bit < 128)
				{ // 128 valeurs (0 à 127)	0x00 to 0x7F	0111 1111
					if (bit < 0)
					{
						return false;
					}
					// An ASCII char inside an open sequence fails, except NUL, which closes the
					// sequence.
					if (need > 0 && bit != 0)
					{
						return false;
					}
					need = 0;
				}
				else if (bit < 192)
				{ // isolated byte		0x80 to 0xBF	1011 1111
					isMulti = true;
					switch (need)
					{
						case 32:
						case 48: case 49:
						case 64: case 65: case 66:
						case 80: case 81: case 82: case 83:
							++need; break;	// more continuation bytes expected
						case 16:
						case 33:
						case 50:
						case 67:
						case 84:
							need = 0; break;	// last continuation byte
						default: return false;
					}
				}
				else
				{ // lead byte
					// A new lead byte while continuation bytes are still pending fails.
					if (need > 0)
					{
						return false;
					}
					need = 0;

					// Lead bytes F8 to FD (5 and 6 byte forms) are accepted. FE and FF fail.
					if (bit < 224)
					{ // 110xxxxx 2 bytes	0xC0 à 0xDF	1101 1111
						need = 16;	// 0x10
					}
					else if (bit < 240)
					{ // 1110xxxx 3 bytes	0xE0 à 0xEF	1110 1111
						need = 32;	// 0x20
					}
					else if (bit < 248)
					{ // 11110xxx 4 bytes	0xF0 à 0xF7	1111 0111
						need = 48;	// 0x30
					}
					else if (bit < 252)
					{ // 111110xx 5 bytes	0xF8 à 0xFB	1111 1011
						need = 64;	// 0x40
					}
					else if (bit < 254)
					{ // 1111110x 6 bytes	0xFC à 0xFD	1111 1101
						need = 80;	// 0x50
					}
					else
					{
						return false;
					}
				}
			}

			// The text must not end inside an open sequence.
			return need == 0 && isMulti;
		}

		[Obsolete("Don't do this! You should fix the encoding issue upstream!"), CanBeNullToNull]
		public static string CorrectStringEncoding(this string value)
		{
			if (string.IsNullOrEmpty(value)) return value;

			// Roman-8 is tested before the UTF-8 heuristic, so it wins when both would accept.
			if (Roman8Encoding.CouldBeRoman8(value))
			{ // try roman8 first !
				return Roman8Encoding.Decode(value);
			}

			if (IsUtf8Compatible(value))
			{ // looks like UTF8 !
				return RestoreUtf8String(value);
			}

			return value;
		}

		public static bool IsUTF8BOM(byte[] buffer, int offset, int count)
		{
			// Only count is checked. The caller must ensure offset + 3 stays inside buffer.
			return (
				(count >= 3) &&
				buffer[offset] == 0xEF &&
				buffer[offset + 1] == 0xBB &&
				buffer[offset + 2] == 0xBF);
		}

		/// <summary>Decode a serie of bytes from an utf8-encoded stream</summary>
		[Obsolete("Use Utf8Encoder or Utf8String instead!"), CanBeNullToNull]
		public static string ReadUTF8String(byte[] buffer, int offset, int count)
		{
			// A null buffer or zero count gives an empty string, never null.
			if (buffer == null || count == 0) return string.Empty;

			if (IsUTF8BOM(buffer, offset, count))
			{ // some utf-8 outputs have BOM ! we should delete them !
				// EF BB BF = \xEF\xBB\xBF
				if (count != 3) return Encoding.UTF8.GetString(buffer, offset + 3, count - 3);
				// Exactly three bytes means the buffer holds only the BOM.
				return string.Empty;
			}

			return Encoding.UTF8.GetString(buffer, offset, count);
		}

		public static string[] DecodeMultiString(byte[] buffer, Encoding encoding)
		{
			Contract.NotNull(buffer, nameof(buffer));
			Contract.NotNull(encoding, nameof(encoding));

			string rawContent = encoding.GetString(buffer);

			//note: not sure if this is the only way of terminating a multi-string...
			if (rawContent.EndsWith("\0\0", StringComparison.Ordinal))
			{
				// One trailing double NUL is taken as the list terminator. "a\0b\0\0" gives
				// ["a","b"], while "a\0" gives ["a",""].
				rawContent = rawContent.Substring(0, rawContent.Length - 2);
			}

			// Input that was only the terminator gives an empty array.
			if (rawContent.Length == 0) return new string[0];

			return rawContent.Split('\0');
		}

		public static unsafe string[] DecodeMultiString(byte* buffer, int size, Encoding encoding)
		{
			// Size 0 returns before the pointer check, so a null pointer is accepted with zero
			// size.
			if (size == 0) return new string[0];

			Contract.PointerNotNull(buffer, nameof(buffer));
			if (size < 0) throw new System.ArgumentException("Size must be a positive integer", nameof(size));

			byte[] tmp = new byte[size];
			for (int i = 0; i < tmp.Length; i++)
			{
				tmp[i] = *buffer++;
			}

			return DecodeMultiString(tmp, encoding);
		}

	}

}
