using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;

namespace Renvolia.Web
{
	/// <summary>Represents an HTTP header.</summary>
	[DebuggerDisplay("Name={m_name}, Value={m_value}")]
	[SuppressMessage("", "S4023")]
	public sealed class HttpHeader : IEquatable<HttpHeader>
	{
		private const string DoubleQuote = "\"";
		private const string EmptyQuotedString = "\"\"";
		private static readonly char[] LineBreakChars = new [] { '\r', '\n' };
		private static readonly char[] InvalidHeaderChars = new [] { '\r', '\n', ':' };
		private static readonly char[] QuotableChars = new[] { '\\', '"' };

		/// <summary>Contains the name of the header.</summary>
		private readonly string m_name;

		/// <summary>Contains the value of the header.</summary>
		private readonly string m_value;

		/// <summary>Dictionary of tokens in the header value.</summary>
		private NameValueCollection m_tokens;

		/// <summary>Constructs a new header having a specific name and value. The header name and value gets verified according to the rules of HTTP RFCs.</summary>
		/// <param name="name">The name of the header.</param>
		/// <param name="value">The value of the header.</param>
		public HttpHeader(string name, string value)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(value, nameof(value));

			m_name = HttpHeaders.GetWellKnownHeaderName(name);
			m_value = value;
		}

		/// <summary>Name of the HTTP header.</summary>
		public string Name => m_name;

		/// <summary>Value of the HTTP header.</summary>
		public string Value => m_value;

		/// <summary>Retrieves a token contained within a header value.</summary>
		public string GetToken(string token)
		{
			if (m_value == null)
			{
				return null;
			}

			// Does the tokens collection need to be created?
			if (m_tokens == null)
			{
				// Create tokens collection.
				m_tokens = Tokenize(m_value);
			}

			// The collection compares names ignoring case and returns null for a name that isn't
			// present.
			return m_tokens[token];
		}

		/// <summary>Formats the header as string.</summary>
		public override string ToString() => m_name + ": " + m_value;

		#region Equality...

		/// <summary>Gets the hashcode of the object.</summary>
		public override int GetHashCode()
		{
			return m_name != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(m_name) : 0;
		}

		/// <summary>Evaluates if two objects are equal.</summary>
		/// <param name="name">The header name to compare with.</param>
		/// <returns></returns>
		public bool Equals(string name)
		{
			// Only the name is compared, ignoring case, and the value is not considered.
			var header = this;
			return string.Equals(header.m_name, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Evaluates if two objects are equal.</summary>
		public bool Equals(HttpHeader header)
		{
			return header != null &&
				string.Equals(m_name, header.m_name, StringComparison.OrdinalIgnoreCase) &&
				m_value == header.Value; // value is case-sensitive
		}

		/// <summary>Evaluates if two objects are equal.</summary>
		public override bool Equals(object obj)
		{
			return obj is HttpHeader header && Equals(header);
		}

		#endregion

		/// <summary>Adds a token to the dictionary of tokens.</summary>
		/// <param name="tokens">Collection of tokens.</param>
		/// <param name="buffer">Input string.</param>
		/// <param name="nameStart">Index in input string where the token starts.</param>
		/// <param name="valueStart">Index in input string where the value of the token starts. If there is no token value the parameter needs to be set to -1.</param>
		/// <param name="end">Length of the buffer. This is usually the end of the string.</param>
		private static void AddToken(NameValueCollection tokens, char[] buffer, int nameStart, int valueStart, int end)
		{
			string tokenName;
			string tokenValue;
			if (valueStart == -1)
			{
				// Value is missing in the buffer.
				tokenName = string.Empty;
				// A part without '=' is stored under the empty name. NameValueCollection joins
				// repeated names with commas, so GetToken("") returns all of these parts
				// comma-joined.
				tokenValue = new string(buffer, nameStart, end - nameStart).Trim();
			}
			else
			{
				tokenName = new string(buffer, nameStart, valueStart - nameStart).Trim();
				tokenValue = new string(buffer, valueStart + 1, end - valueStart - 1).Trim();
			}
			// Unquote the string.
			tokenValue = UnquoteValue(tokenValue);

			// Add new token to the dictionary of tokens.
			tokens.Add(tokenName, tokenValue);
		}

		/// <summary>Tokenizes a string.</summary>
		private static NameValueCollection Tokenize(string text)
		{
			// Tokens are split on ';' outside double quotes. Each '=' moves the value start, so
			// the last '=' before ';' wins. For example, "a=1; b=\"x;y\"; c" gives a="1", b="x;y"
			// and ""="c". "a=b=c" gives name "a=b" with value "c".
			var tokens = new NameValueCollection(2);
			bool inQuote = false;
			var buffer = text.ToCharArray();

			int name = -1, value = -1;

			for (int i = 0; i < buffer.Length; ++i)
			{
				char ch = buffer[i];

				if (name == -1)
				{
					name = i;
				}

				if (inQuote)
				{
					if (ch == '"')
					{
						inQuote = false;
					}
				}
				else
				{
					if (ch == '"')
					{
						inQuote = true;
					}

					if (ch == '=')
					{
						value = i;
					}
					else if (ch == ';')
					{
						AddToken(tokens, buffer, name, value, i);
						name = value = -1;
					}
				}
			}

			// The text after the last ';' is added here when it is non-empty. A trailing ';' adds
			// nothing more.
			if (name >= 0)
			{
				AddToken(tokens, buffer, name, value, buffer.Length);
			}

			return tokens;
		}

		#region Static Methods...

		/// <summary>Gets an attribute from a token.</summary>
		/// <param name="token">Token containing the attribute.</param>
		/// <param name="attribute">Name of the attribute to get.</param>
		/// <param name="missingValue">Value to return f the attribute is missing.</param>
		public static string GetTokenAttribute(string token, string attribute, string missingValue = null)
		{
			// Odd number of quote characters means that invalid characters are being used in the token... this is to be on the safe side.
			if (token.CountOccurences('"') % 2 == 1)
			{
				return missingValue;
			}

			// Only the first match is used, and case is ignored.
			int index = token.IndexOf(attribute + "=", StringComparison.InvariantCultureIgnoreCase);
			if (index < 0)
			{
				return missingValue;
			}

			// This moves index past the name and the '='. In "PLAIN ID=u, PWD=p" with attribute
			// "ID", the match is at 6 and 6 + 3 = 9 points at 'u'.
			index += attribute.Length + 1;

			int end;
			if (index < token.Length && token[index] == '"')
			{
				// Move one character forward.
				++index;

				// Find the desired character in token string.
				end = token.IndexOf('"', index);

				// Check whether the attribute was followed by a valid end of attribute value char.
				if (end < token.Length - 1 && token[end + 1] != ' ' && token[end + 1] != ',')
				{
					return missingValue;
				}

				// Is the attribute value same as value to load?
				return end >= 0 ? token.Substring(index, end - index) : missingValue;
			}

			// Find the desired character in token string.
			end = token.IndexOfAny(new[] { ' ', ',' }, index);

			// Is the attribute value same as value to load?
			return end >= 0 ? token.Substring(index, end - index) : token.Substring(index);
		}

		/// <summary>Checks whether a header name is valid.</summary>
		public static bool IsValidName(string name)
		{
			// This rejects null, whitespace-only names, and names containing CR, LF or ':'.
			return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(InvalidHeaderChars) < 0;
		}

		/// <summary>Checks whether an header value is invalid (contains CR or LF characters).</summary>
		public static bool HasLineBreaks(string? value)
		{
			return !string.IsNullOrEmpty(value) && value!.IndexOfAny(LineBreakChars) >= 0;
		}

		/// <summary>Checks whether an header value is contains double-quotes (contains ")</summary>
		public static bool HasDoubleQuotes(string? value)
		{
			return !string.IsNullOrEmpty(value) && value!.IndexOf('"') >= 0;
		}

		/// <summary>Checks whether a string contains quotes at the beginning and end.</summary>
		public static bool IsQuotedString(string value)
		{
			return value != null && value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"';
		}

		/// <summary>HTTP headers must not contain line breaks. This method replaces line breaks with space characters for security sake.</summary>
		public static string SanitizeValue(string value)
		{
			// CR is removed and LF becomes a space, so "a\r\nb" becomes "a b".
			return !HasLineBreaks(value) ? value : value.Replace("\r", "").Replace('\n', ' ');
		}

		/// <summary>Returns the header value without leading and ending quotes and replaces all escaped literals in the value with their unescaped representation. The value must be a valid quoted-string.</summary>
		public static string UnquoteValue(string value)
		{
			if (!IsQuotedString(value))
			{
				return value;
			}
			// A bare "\"\"" unquotes to the empty string.
			if (value.Length == 2)
			{
				return string.Empty;
			}
			var valueWithoutQuotes = value.Substring(1, value.Length - 2);
			return Unescape(valueWithoutQuotes);
		}

		/// <summary>Quotes the header value without leading and ending quotes. The value must be a complete valid quoted-string.</summary>
		public static string? QuoteValue(string? value)
		{
			if (value == null)
			{
				return null;
			}

			// An empty value quotes to "\"\"". EncodeValue instead returns an empty string without
			// quotes.
			if (value.Length == 0)
			{
				return EmptyQuotedString;
			}
			return DoubleQuote + Escape(value) + DoubleQuote;
		}

		/// <summary>Encodes a string for usage in the value of an http header.</summary>
		/// <param name="value">Original value string</param>
		/// <param name="withQuotes">Surround the returned value with double-quotes</param>
		/// <returns>Encoded value string</returns>
		public static string EncodeValue(string value, bool withQuotes = true)
		{
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}
			if (value.IndexOfAny(QuotableChars) >= 0)
			{
				// If the value contains invalid characters for the double quoted string, we will need to escape the double quoting character
				value = value.Replace(@"\", @"\\").Replace("\"", "\\\"");
			}

			// A null or empty value returns string.Empty here, even when withQuotes is true.
			return withQuotes ? DoubleQuote + value + DoubleQuote : value;
		}

		/// <summary>Escapes a string to be put into a quoted string: \ --> \\ and " --> \"</summary>
		private static string Escape(string value)
		{
			if (value.IndexOfAny(QuotableChars) < 0)
			{
				return value;
			}
			// Backslashes are doubled before quotes are escaped. In the other order, the backslash
			// added before a quote would be doubled again: a"b must become a\"b, not a\\"b.
			return value.Replace(@"\", @"\\").Replace("\"", "\\\"");
		}

		/// <summary>Unescapes a previously escaped quoted string: \\ --> \ and \" --> "</summary>
		private static string Unescape(string value)
		{
			if (value.IndexOf('\\') < 0)
			{
				return value;
			}
			return UnescapeSlow(value);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string UnescapeSlow(string value)
		{
			var result = new char[value.Length];
			int p = 0;
			for (int i = 0; i < value.Length; ++i)
			{
				char ch = value[i];
				// Any escaped character loses its backslash, not just \ and ", so \x becomes x. A
				// lone trailing backslash is kept. The output is never longer than the input, so
				// the buffer sized to value.Length is enough.
				if (ch == '\\' && i + 1 < value.Length)
				{
					++i;
					ch = value[i];
				}
				result[p++] = ch;
			}
			return new string(result, 0, p);
		}

		/// <summary>Removes leading and trailing spaces and horizontal tabs in a string; CR and LF are not removed. If the string does not contain any leading/trailing white spaces, returns the original instance.</summary>
		public static string TrimFast(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			int start = 0;
			for (; start < value.Length; start++)
			{
				var c = value[start];
				if (c != ' ' && c != '\t')
				{
					break;
				}
			}

			// The backward scan stops at start, so an all-blank string gives an empty result. For
			// "  ", start = 2 and end = 1, so the length is 0.
			int end = value.Length - 1;
			for (; end >= start; end--)
			{
				var c = value[end];
				if (c != ' ' && c != '\t')
				{
					break;
				}
			}

			var result = end - start + 1;
			// The same instance is returned when nothing was trimmed.
			return result != value.Length ? value.Substring(start, result) : value;
		}

		/// <summary>Appends a new token with a given name and value to a header value.</summary>
		/// <param name="header">Http header</param>
		/// <param name="name">Token name</param>
		/// <param name="value">Token value</param>
		/// <param name="withQuotes">Surround the returned value with double-quotes</param>
		/// <returns>Header value with appended token</returns>
		public static string AppendTokenValue(string header, string name, string value, bool withQuotes = true)
		{
			var builder = new StringBuilder(header);
			// A comma is added only when the header already holds a space after index 0. "Digest"
			// plus realm gives "Digest realm=\"x\"". Adding nonce then gives "Digest realm=\"x\",
			// nonce=\"y\"".
			if (header.IndexOf(' ') > 0)
			{
				builder.Append(',');
			}

			builder.Append(' ').Append(name).Append('=').Append(EncodeValue(value, withQuotes));
			return builder.ToString();
		}

		/// <summary>Try basic authorization header.</summary>
		/// <param name="token">The Authorization header value</param>
		/// <param name="login">The login from the header</param>
		/// <param name="password">The password from the header</param>
		/// <returns>Returns true if the header is valid and could be parsed. Returns false if not.</returns>
		public static bool TryDecodeBasicAuthorizationHeader(string token, out string login, out string password)
		{
			// Basic is used for compatibility with other implementations. Basic credentials are only Base64 encoded, NOT encrypted,
			// so is recommended to enforce the usage of TLS when using Basic Authorization header.

			if (!string.IsNullOrEmpty(token) && token.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				// Bad Base64 throws and is caught below, so the method reports false instead of
				// throwing.
				try
				{
					// decode...
					var bytes = Encoding.UTF8.GetString(Convert.FromBase64String(token.Substring("Basic ".Length)));
					// has a seperating ":" between username and password?
					int idxOfSeperator = bytes.IndexOf(':');
					if (idxOfSeperator >= 0)
					{
						login = bytes.Substring(0, idxOfSeperator);
						password = bytes.Substring(idxOfSeperator + 1);
						return true;
					}
				}
				catch (FormatException)
				{
					// couldn't convert the auth header
				}
				catch (ArgumentException)
				{
					// also a invalid format -> we are not able to convert the base64
				}
			}

			login = null;
			password = null;
			return false;
		}

		/// <summary>Decodes an authorization header with the authentication scheme PLAIN</summary>
		/// <param name="token">Authorization header, e.g. PLAIN ID=xxx, PWD=yyy, DOMAIN=zzz</param>
		/// <param name="login">Token attribute ID</param>
		/// <param name="pwd">Token attribute PWD</param>
		/// <param name="domain">Token attribute DOMAIN</param>
		/// <returns></returns>
		public static bool TryDecodePlainAuthorizationHeader(string? token, out string? login, out string? pwd, out string? domain)
		{
			// Each attribute is looked up on its own. Success depends only on a non-empty ID, so
			// PWD and DOMAIN may come back null.
			if (token == null)
			{
				login = pwd = domain = null;
				return false;
			}
			login = GetTokenAttribute(token!, "ID", null);
			pwd = GetTokenAttribute(token!, "PWD", null);
			domain = GetTokenAttribute(token!, "DOMAIN", null);
			return !string.IsNullOrEmpty(login);
		}

	}

	#endregion

}
