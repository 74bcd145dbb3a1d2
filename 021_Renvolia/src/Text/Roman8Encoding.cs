namespace Renvolia.Text
{
	using System;

	/// <summary>HP Roman-8, the 8-bit character set of the HP printers: ASCII below 0x80, and its own accented letters and signs from 0xA1 to 0xFE</summary>
	public static class Roman8Encoding
	{

		/// <summary>Chars of the bytes 0xA0 to 0xFF (0xA0 and 0xFF are not defined, and are kept as they are)</summary>
		private const string HighHalf =
			"\u00A0\u00C0\u00C2\u00C8\u00CA\u00CB\u00CE\u00CF\u00B4\u02CB\u02C6\u00A8\u02DC\u00D9\u00DB\u20A4" +
			"\u00AF\u00DD\u00FD\u00B0\u00C7\u00E7\u00D1\u00F1\u00A1\u00BF\u00A4\u00A3\u00A5\u00A7\u0192\u00A2" +
			"\u00E2\u00EA\u00F4\u00FB\u00E1\u00E9\u00F3\u00FA\u00E0\u00E8\u00F2\u00F9\u00E4\u00EB\u00F6\u00FC" +
			"\u00C5\u00EE\u00D8\u00C6\u00E5\u00ED\u00F8\u00E6\u00C4\u00EC\u00D6\u00DC\u00C9\u00EF\u00DF\u00D4" +
			"\u00C1\u00C3\u00E3\u00D0\u00F0\u00CD\u00CC\u00D3\u00D2\u00D5\u00F5\u0160\u0161\u00DA\u0178\u00FF" +
			"\u00DE\u00FE\u00B7\u00B5\u00B6\u00BE\u2014\u00BC\u00BD\u00AA\u00BA\u00AB\u25A0\u00BB\u00B1\u00FF";

		private static char Map(int b)
		{
			return b >= 0xA0 ? HighHalf[b - 0xA0] : (char) b;
		}

		/// <summary>Decodes the bytes as Roman-8</summary>
		public static string GetString(byte[] buffer, int offset, int count)
		{
			if (count <= 0) return string.Empty;
			var chars = new char[count];
			for (int i = 0; i < count; i++)
			{
				chars[i] = Map(buffer[offset + i]);
			}
			return new string(chars);
		}

		/// <summary>True if the text, read one byte per char, holds Roman-8 letters: chars up to 0xFE, none of 0x80 to 0xA0, and at least one above</summary>
		public static bool CouldBeRoman8(string value)
		{
			bool high = false;
			foreach (var c in value)
			{
				if (c > 0xFE || (c >= 0x80 && c <= 0xA0)) return false;
				if (c > 0xA0) high = true;
			}
			return high;
		}

		/// <summary>Decodes the text, read one byte per char, as Roman-8</summary>
		public static string Decode(string value)
		{
			var chars = new char[value.Length];
			for (int i = 0; i < chars.Length; i++)
			{
				chars[i] = Map(value[i] & 0xFF);
			}
			return new string(chars);
		}

	}

}
