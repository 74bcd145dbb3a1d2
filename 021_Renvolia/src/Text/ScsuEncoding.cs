namespace Renvolia.Text
{
	using System;
	using System.Text;

	/// <summary>Decoder of SCSU, the Standard Compression Scheme for Unicode (Unicode Technical Standard #6)</summary>
	public static class ScsuEncoding
	{

		private static readonly int[] StaticWindows = { 0x0000, 0x0080, 0x0100, 0x0300, 0x2000, 0x2080, 0x2100, 0x3000 };

		private static readonly int[] InitialDynamicWindows = { 0x0080, 0x00C0, 0x0400, 0x0600, 0x0900, 0x3040, 0x30A0, 0xFF00 };

		/// <summary>Decodes the bytes; a truncated or reserved tag ends the text there</summary>
		public static string GetString(byte[] buffer, int offset, int count)
		{
			var windows = (int[]) InitialDynamicWindows.Clone();
			int active = 0;
			bool unicode = false;
			var sb = new StringBuilder(count);
			int p = offset, end = offset + count;

			while (p < end)
			{
				int b = buffer[p++];
				if (unicode)
				{
					if (b >= 0xE0 && b <= 0xE7)
					{ // UCn: back to single-byte mode in window n
						active = b - 0xE0;
						unicode = false;
					}
					else if (b >= 0xE8 && b <= 0xEF)
					{ // UDn: define window n, back to single-byte mode
						if (p >= end || !TryGetWindowOffset(buffer[p++], out windows[active = b - 0xE8])) break;
						unicode = false;
					}
					else if (b == 0xF0)
					{ // UQU: quoted code unit
						if (p + 2 > end) break;
						sb.Append((char) ((buffer[p] << 8) | buffer[p + 1]));
						p += 2;
					}
					else if (b == 0xF1)
					{ // UDX: define an extended window, back to single-byte mode
						if (!TryReadExtendedWindow(buffer, ref p, end, windows, out active)) break;
						unicode = false;
					}
					else if (b == 0xF2)
					{ // reserved
						break;
					}
					else
					{ // a UTF-16 code unit, high byte first
						if (p >= end) break;
						sb.Append((char) ((b << 8) | buffer[p++]));
					}
					continue;
				}

				if (b >= 0x80)
				{
					Append(sb, windows[active] + (b - 0x80));
				}
				else if (b >= 0x20 || b == 0x00 || b == 0x09 || b == 0x0A || b == 0x0D)
				{
					sb.Append((char) b);
				}
				else if (b >= 0x01 && b <= 0x08)
				{ // SQn: one byte quoted from window n
					if (p >= end) break;
					int q = buffer[p++];
					Append(sb, q < 0x80 ? StaticWindows[b - 0x01] + q : windows[b - 0x01] + (q - 0x80));
				}
				else if (b == 0x0B)
				{ // SDX: define an extended window and change to it
					if (!TryReadExtendedWindow(buffer, ref p, end, windows, out active)) break;
				}
				else if (b == 0x0E)
				{ // SQU: quoted code unit
					if (p + 2 > end) break;
					sb.Append((char) ((buffer[p] << 8) | buffer[p + 1]));
					p += 2;
				}
				else if (b == 0x0F)
				{ // SCU: Unicode mode
					unicode = true;
				}
				else if (b >= 0x10 && b <= 0x17)
				{ // SCn: change to window n
					active = b - 0x10;
				}
				else if (b >= 0x18 && b <= 0x1F)
				{ // SDn: define window n and change to it
					if (p >= end || !TryGetWindowOffset(buffer[p++], out windows[active = b - 0x18])) break;
				}
				else
				{ // 0x0C is reserved
					break;
				}
			}
			return sb.ToString();
		}

		private static void Append(StringBuilder sb, int codePoint)
		{
			if (codePoint < 0x10000) sb.Append((char) codePoint);
			else sb.Append(char.ConvertFromUtf32(codePoint));
		}

		/// <summary>Offset of a window from its one-byte definition</summary>
		private static bool TryGetWindowOffset(int b, out int offset)
		{
			switch (b)
			{
				case 0xF9: offset = 0x00C0; return true;
				case 0xFA: offset = 0x0250; return true;
				case 0xFB: offset = 0x0370; return true;
				case 0xFC: offset = 0x0530; return true;
				case 0xFD: offset = 0x3040; return true;
				case 0xFE: offset = 0x30A0; return true;
				case 0xFF: offset = 0xFF60; return true;
			}
			if (b >= 0x01 && b <= 0x67) { offset = b * 0x80; return true; }
			if (b >= 0x68 && b <= 0xA7) { offset = b * 0x80 + 0xAC00; return true; }
			offset = 0;
			return false;
		}

		/// <summary>Two bytes: the window in the top 3 bits, and the offset above 0x10000 in 0x80 steps</summary>
		private static bool TryReadExtendedWindow(byte[] buffer, ref int p, int end, int[] windows, out int window)
		{
			window = 0;
			if (p + 2 > end) return false;
			int value = (buffer[p] << 8) | buffer[p + 1];
			p += 2;
			window = value >> 13;
			windows[window] = 0x10000 + 0x80 * (value & 0x1FFF);
			return true;
		}

	}

}
