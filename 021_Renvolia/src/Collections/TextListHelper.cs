using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvolia.Collections
{
	/// <summary>Reads text lists of keys: one "key", "key=value", "key|secret" or "key|secret=value" a line, with comments and empty lines</summary>
	public static class TextListHelper
	{
		private static readonly char[] DefaultCommentChars = { '#', ';' };

		/// <summary>Reads a text list into a dictionary of key to value</summary>
		/// <param name="path">Path of the file</param>
		/// <param name="encoding">Encoding of the file</param>
		/// <param name="comparer">Comparer of the keys (ordinal by default)</param>
		/// <param name="withSecrets">If true, each value is a string[] { value, secret } (or { value } when the line has no secret); else the value is a string</param>
		/// <param name="commentChars">Characters that start a comment, up to the end of the line ('#' and ';' by default)</param>
		/// <remarks>A key without "=value" has itself for value.</remarks>
		public static Dictionary<string, object> ReadFromFile(string path, Encoding encoding, IEqualityComparer<string> comparer = null, bool withSecrets = false, char[] commentChars = null)
		{
			var list = new Dictionary<string, object>(comparer ?? StringComparer.Ordinal);
			foreach (var raw in File.ReadAllLines(path, encoding))
			{
				var line = raw;
				int p = line.IndexOfAny(commentChars ?? DefaultCommentChars);
				if (p >= 0) line = line.Substring(0, p);

				string value = null, secret = null;
				p = line.IndexOf('=');
				if (p >= 0)
				{
					value = line.Substring(p + 1).Trim();
					line = line.Substring(0, p);
				}
				p = line.IndexOf('|');
				if (p >= 0)
				{
					secret = line.Substring(p + 1).Trim();
					line = line.Substring(0, p);
				}
				var key = line.Trim();
				if (key.Length == 0) continue;
				if (string.IsNullOrEmpty(value)) value = key;

				list[key] = !withSecrets ? value : secret == null ? new[] { value } : (new[] { value, secret });
			}
			return list;
		}
	}
}
