using System.Globalization;
using System.Text;

namespace Renvolia.Web
{
	/// <summary>Encodes text into JavaScript string literals (single-quoted), safe to write inside an HTML page</summary>
	public static class JavaScriptEncoding
	{
		/// <summary>True if the text can be written between quotes as is: letters, digits, spaces and punctuation that needs no escape in JavaScript nor in HTML</summary>
		public static bool IsCleanJavaScript(string text)
		{
			foreach (char c in text)
			{
				if (char.IsLetterOrDigit(c) || c == ' ') continue;
				switch (c)
				{
					case '.': case ',': case ':': case ';': case '-': case '_': case '!': case '?': case '(': case ')': case '[': case ']': case '{': case '}': case '=': case '+': case '*': case '/': case '@': case '#': case '%': case '$':
						continue;
					default:
						return false;
				}
			}
			return true;
		}

		/// <summary>Appends the text with every character that needs it escaped</summary>
		/// <param name="sb">Output</param>
		/// <param name="text">Text to encode</param>
		/// <param name="includeQuotes">If true, the text is written between single quotes</param>
		public static StringBuilder EncodeSlow(StringBuilder sb, string text, bool includeQuotes)
		{
			if (includeQuotes) sb.Append('\'');
			foreach (char c in text)
			{
				switch (c)
				{
					case '\'': sb.Append("\\'"); break;
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						// '<', '>' and '&' are escaped so that the literal cannot close a script block or start an entity
						if (c < ' ' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int) c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			}
			if (includeQuotes) sb.Append('\'');
			return sb;
		}

		/// <summary>Name of a property of a JavaScript object: as is if it is an identifier, else a quoted literal</summary>
		public static string EncodePropertyName(string name)
		{
			bool identifier = name.Length > 0 && !char.IsDigit(name[0]);
			foreach (char c in name)
			{
				if (!char.IsLetterOrDigit(c) && c != '_' && c != '$') { identifier = false; break; }
			}
			return identifier ? name : EncodeSlow(new StringBuilder(name.Length + 8), name, true).ToString();
		}
	}
}
