using System.Text;

namespace Renvolia.Serialization.Xml
{
	/// <summary>Escapes text for XML content and attribute values</summary>
	public static class XmlEncoder
	{

		/// <summary>Returns the text with '&amp;', '&lt;', '&gt;', '"' and '\'' replaced by their entities (null stays null)</summary>
		public static string Encode(string text)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOfAny(s_special) < 0) return text;
			return AppendTo(new StringBuilder(text.Length + 16), text).ToString();
		}

		private static readonly char[] s_special = { '&', '<', '>', '"', '\'' };

		/// <summary>Appends the escaped text, and returns the builder</summary>
		public static StringBuilder AppendTo(StringBuilder sb, string text)
		{
			if (text == null) return sb;
			foreach (char c in text)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&apos;"); break;
					default: sb.Append(c); break;
				}
			}
			return sb;
		}

		public static StringBuilder AppendXmlEncoded(this StringBuilder sb, string text)
		{
			return AppendTo(sb, text);
		}

	}
}
