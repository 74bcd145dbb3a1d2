using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace Renvolia.Web
{
	/// <summary>Percent-encoding of URLs (RFC 3986), in UTF-8 unless an other encoding is given</summary>
	public static class UrlEncoding
	{
		private const string UNRESERVED = "-_.~";
		private const string PATH_ALLOWED = UNRESERVED + ":@!$&'()*+,;=";
		private const string URI_ALLOWED = PATH_ALLOWED + "/?#[]%";

		/// <summary>Encodes a value of a query string or of a form: only letters, digits and "-_.~" are kept</summary>
		public static string EncodeData(string value, Encoding encoding = null) => Encode(value, UNRESERVED, encoding);

		public static string EncodeDataObject(object value, Encoding encoding = null) => EncodeData(ToText(value), encoding);

		/// <summary>Encodes one segment of a path: '/' and '?' are encoded, the characters allowed in a segment are kept</summary>
		public static string EncodePath(string value, Encoding encoding = null) => Encode(value, PATH_ALLOWED, encoding);

		public static string EncodePathObject(object value, Encoding encoding = null) => EncodePath(ToText(value), encoding);

		/// <summary>Encodes a whole URI: its separators (and existing escapes) are kept, spaces and other characters are encoded</summary>
		public static string EncodeUri(string value, Encoding encoding = null) => Encode(value, URI_ALLOWED, encoding);

		private static string ToText(object value)
		{
			return value == null ? string.Empty : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static string Encode(string value, string allowed, Encoding encoding)
		{
			if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
			var sb = new StringBuilder(value.Length + 16);
			var bytes = (encoding ?? Encoding.UTF8).GetBytes(value);
			foreach (byte b in bytes)
			{
				char c = (char) b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || (b < 0x80 && allowed.IndexOf(c) >= 0)) sb.Append(c);
				else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		/// <summary>Decodes the "%XX" escapes and the '+' (space) of an encoded value</summary>
		public static string Decode(string value, Encoding encoding = null)
		{
			if (string.IsNullOrEmpty(value) || (value.IndexOf('%') < 0 && value.IndexOf('+') < 0)) return value;
			var bytes = new byte[value.Length];
			int n = 0;
			var sb = new StringBuilder(value.Length);
			encoding = encoding ?? Encoding.UTF8;
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c == '%' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
				{
					bytes[n++] = (byte) ((Uri.FromHex(value[i + 1]) << 4) | Uri.FromHex(value[i + 2]));
					i += 2;
					continue;
				}
				if (n > 0)
				{
					sb.Append(encoding.GetString(bytes, 0, n));
					n = 0;
				}
				sb.Append(c == '+' ? ' ' : c);
			}
			if (n > 0) sb.Append(encoding.GetString(bytes, 0, n));
			return sb.ToString();
		}

		/// <summary>Reads "a=1&amp;b=2" (with or without a leading '?') into decoded names and values</summary>
		public static NameValueCollection ParseQueryString(string query)
		{
			var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrEmpty(query)) return result;
			if (query[0] == '?') query = query.Substring(1);
			foreach (var pair in query.Split('&'))
			{
				if (pair.Length == 0) continue;
				int p = pair.IndexOf('=');
				if (p < 0) result.Add(Decode(pair), string.Empty);
				else result.Add(Decode(pair.Substring(0, p)), Decode(pair.Substring(p + 1)));
			}
			return result;
		}

	}
}
