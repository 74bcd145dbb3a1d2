using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renvolia.WES.Java
{
	/// <summary>
	/// Based on http://stackoverflow.com/questions/11550158/how-to-read-properties-files-in-c-sharp
	/// </summary>
	public static class JavaPropertiesParser
	{
		/// <summary>
		/// '\r' is trimmed here, so splitting on '\n' alone also handles CRLF text.
		/// </summary>
		static readonly char[] WhiteSpaces = { ' ', '\t', '\r', '\f' };
		static readonly char[] Separators = { ' ', '=', ':' };

		internal static IEnumerable<string> Tokenize(string input)
		{
			var sb = new StringBuilder();
			foreach (string line in input.Split('\n'))
			{
				string l = line.Trim(WhiteSpaces);
				if (l.Length == 0)
				{ // it's a empty or white-space only line => ignore
					continue;
				}
				else if (l[l.Length - 1] == '\\')
				{ // the line ends with a '\' => we must concatenate with the next line
					// The backslash is kept and CRLF is added, so lines "a=1\" and "2" give the
					// value "1\" + CRLF + "2". Blank lines are skipped, so a continuation joins
					// the next non-blank line.
					sb.Append(l).Append("\r\n");
				}
				else if (sb.Length > 0)
				{ // previous line ended with a '\' => we must concatenate with the previous line
					sb.Append(l);
					yield return sb.ToString();
					sb.Clear();
				}
				else
				{ // standard line => simply add it
					yield return l;
				}
			}
		}

		public static IEnumerable<KeyValuePair<string, string>> ParseTokens(string input)
		{
			if (input == null) throw new ArgumentNullException("input");

			foreach (string line in Tokenize(input))
			{
				// ignore empty lines and comments
				if (string.IsNullOrEmpty(line) || IsCommentChar(line[0])) continue;

				// search for a separator char
				int seppos = line.IndexOfAny(Separators);

				if (seppos < 0)
				{ // there is no value => the content of the line is the key
					yield return new KeyValuePair<string, string>(line, null);
				}
				else
				{ // standard 'key value' pair

					// split the line into key, value
					var key = line.Substring(0, seppos).Trim(WhiteSpaces);
					// Space is also a separator, so "key = value" splits at the space and the loop
					// below strips the leading "= ".
					var val = line.Substring(seppos + 1).Trim(WhiteSpaces);

					// remove other white-space-like or separator chars before the value
					while (val.Length > 0 && IsWhiteSpaceOrSeparator(val[0]))
					{
						val = val.Substring(1);
					}

					yield return new KeyValuePair<string, string>(key, val);
				}
			}
		}

		public static IList<KeyValuePair<string, string>> Parse(string input)
		{
			// ParseTokens is an iterator, so its null check runs only on enumeration; ToList makes
			// it run here at once.
			return ParseTokens(input).ToList();
		}

		/// <summary>
		/// whitespace is: space(0x20), tab(\t),
		/// colon(:), equals(=) and formfeed(\f - 0x0c)
		/// </summary>
		/// <param name="c">whitespace character</param>
		/// <returns>true - is whitespace, false - otherwise</returns>
		static bool IsWhiteSpaceOrSeparator(char c)
		{
			return c == ' ' || c == '\t' || c == ':' || c == '=' || c == 0x0c;
		}

		static bool IsWhiteSpace(char c)
		{
			return c == ' ' || c == '\t' || c == 0x0c;
		}

		static bool IsCommentChar(char c)
		{
			return c == '#' || c == '!';
		}
	}
}
