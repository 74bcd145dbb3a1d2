namespace Renvolia.WES
{
	using System;
	using System.Text;

	/// <summary>Hex dump of binary payloads for the WES traces</summary>
	public static class HexaDump
	{
		/// <summary>
		/// One line per 16 bytes: the offset, the bytes in hex, then the bytes as text, where
		/// anything outside printable ASCII shows as a dot.
		/// </summary>
		public static string Format(Slice content)
		{
			var sb = new StringBuilder();
			for (int offset = 0; offset < content.Count; offset += 16)
			{
				int n = Math.Min(16, content.Count - offset);
				sb.Append(offset.ToString("X4")).Append(": ");
				for (int i = 0; i < 16; i++)
				{
					sb.Append(i < n ? content[offset + i].ToString("X2") + " " : "   ");
				}
				sb.Append(' ');
				for (int i = 0; i < n; i++)
				{
					byte b = content[offset + i];
					sb.Append(b >= 32 && b < 127 ? (char) b : '.');
				}
				sb.AppendLine();
			}
			return sb.ToString();
		}
	}
}
