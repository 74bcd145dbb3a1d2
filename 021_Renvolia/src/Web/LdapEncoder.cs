using System.Security;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Web
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;

	/// <summary>
	/// LdapEncoder provides LDAP encoding routines.  
	/// </summary>
	public static class LdapEncoder
	{
		// Map that specifies which character need to be escaped
		private static readonly byte[] s_dnCharsMap = InitializeCharMap();

		/// <summary>
		/// Upper-case digits used for the \xx escapes.
		/// </summary>
		private static readonly char[] s_charHex = [
			'0', '1', '2', '3', '4', '5', '6', '7',
			'8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
		];
		/// <summary>
		/// Characters that make EscapeFilter rewrite its input.
		/// </summary>
		private static readonly char[] LDAP_INVALID_CHARS =
			['*', '(', ')', '\\', '\0'];

		/// <summary>Tag used for characters that do not need to be escaped</summary>
		private const byte CLEAN = 0;

		/// <summary>Tag used for spaces, which are escaped only when leading or trailing</summary>
		private const byte ESCAPE_SPACE = 1;

		/// <summary>Tag used for characters that are escaped with a single backslash</summary>
		private const byte ESCAPE_SLASH = 2;

		/// <summary>Tag used for characters that must use \xx as escape sequence</summary>
		private const byte ESCAPE_HEX = 3;

		/// <summary>
		/// Create the character map that indicate the escaping treatment to apply to each byte of an utf-8 encoded string.
		/// </summary>
		private static byte[] InitializeCharMap()
		{
			// One entry per possible byte value, since EscapeDnSlow looks up each UTF-8 byte.
			byte[] bytes = new byte[256];

			// Default catch all
			for(int i = 0; i < bytes.Length; i++)
			{
				char ch = (char)i;
				// These get a backslash before the character itself, e.g. + becomes \+.
				if (ch == '\\' || ch == '+' || ch == '<' || ch == '>' || ch == '"' || ch == ';' || ch == '#' || ch == '=')
				{
					bytes[i] = ESCAPE_SLASH;
				}
				else if (ch == ' ')
				{
					bytes[i] = ESCAPE_SPACE;
				}
				else if (i < 0x80 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '\''))
				{
					bytes[i] = CLEAN;
				}
				else
				{
					// Everything else, such as a comma or a control byte, is written as \xx.
					bytes[i] = ESCAPE_HEX;
				}
			}

			return bytes;
		}

		/// <summary>
		/// Escape a string of characters so that it may be safely included inside a value in a distinguished name (DN).
		/// </summary>
		/// <param name="value">A string possibly containing characters that need to be escaped.</param>
		/// <returns>
		/// Returns the escaped value of this string, such that it may be safely included inside a value in a distinguished name (DN).
		/// </returns>
		/// <seealso href="http://msdn.microsoft.com/en-us/library/aa706766.aspx">Characters Escaped in Quoted String Format</seealso>
		/// <seealso href="http://opendocman.sourcearchive.com/documentation/1.2.2-2/ldap__encode_8c-source.html">OpenLdap Open Source implementation in C</seealso>
		[return: NotNullIfNotNull("value")]
		public static string? EscapeDn(string? value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			return EscapeDnSlow(value).ToString();
		}

		private static StringBuilder EscapeDnSlow(string value, StringBuilder? buffer = null)
		{
			StringBuilder sb = buffer ?? new StringBuilder(value.Length + 6);

			// The map is indexed by byte, so the value is walked as UTF-8 bytes, not chars.
			byte[] chars = Encoding.UTF8.GetBytes(value);

			byte[] map = s_dnCharsMap;
			char[] hex = s_charHex;

			for(int i = 0; i < chars.Length; i++)
			{
				byte c = chars[i];
				switch (map[c])
				{
					case CLEAN:
						sb.Append((char)c);
						break;

					case ESCAPE_SPACE:
						// The index counts bytes. A space is a single byte, so this is the first
						// or last character: " a " becomes "\ a\ ".
						if (i == 0 || i == chars.Length - 1)
						{
							sb.Append("\\ "); // leading or trailing space should be escaped
						}
						else
						{
							sb.Append(' ');
						}
						break;

					case ESCAPE_SLASH:
						sb.Append('\\').Append((char)c);
						break;

					default:
						// High nibble, then low nibble: a comma (0x2C) becomes \2C.
						sb.Append('\\').Append(hex[(c >> 4) & 0x0F]).Append(hex[c & 0x0F]);
						break;
				}
			}

			return sb;
		}

		public static StringBuilder AppendLdapDnEncoded(this StringBuilder buffer, string? value)
		{
			// Appends to the given builder; null or empty leaves it unchanged.
			return string.IsNullOrEmpty(value) ? buffer : EscapeDnSlow(value, buffer);
		}

		/// <summary>
		/// Escapes the special characters in a <see cref="System.String"/> for use in a filter for <see cref="System.DirectoryServices.DirectorySearcher"/>.
		/// </summary>
		/// <param name="value">The unescaped <see cref="String"/>.</param>
		/// <returns>The escaped <see cref="String"/>.</returns>
		[return: NotNullIfNotNull("value")]
		public static string? EscapeFilter(string? value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			int l = value.Length;

			// do we have any escapable code points ?
			if (value.IndexOfAny(LDAP_INVALID_CHARS, 0, l) < 0)
			{ // only contains clean chars
				return value;
			}

			// at this point, we know that we must escape it.
			// A value that starts with a wildcard or a closing parenthesis is rejected.
			if (value[0] == '*' || value[0] == ')')
			{
				// Only reached when the value holds an escapable char, which a leading * or )
				// always is.
				throw new SecurityException("Malicious or invalid account name '" + value + "' detected");
			}

			// Backslash must be replaced first. Done later, it would also double the backslashes
			// added by the other replacements, turning * into \5c2a instead of \2a.
			return value
				.Replace("\\", "\\5c")
				.Replace("*", "\\2a")
				.Replace("(", "\\28")
				.Replace(")", "\\29")
				.Replace("\0", "\\00");
		}

		[NotNull]
		public static string EscapeFilter(byte[] binary)
		{
			if (binary == null || binary.Length == 0)
			{
				return string.Empty;
			}

			// Each byte becomes three chars, e.g. bytes 0x01 and 0xAB give \01\AB.
			var builder = new StringBuilder(binary.Length * 3);
			for (int i = 0; i < binary.Length; ++i)
			{
				builder.Append('\\').Append(binary[i].ToString("X2"));
			}

			return builder.ToString();
		}

	}
}
