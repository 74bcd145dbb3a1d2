using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web
{
	/// <summary>Static class for creating Cookies with KVP values</summary>
	public static class HttpCookies
	{
		/// <summary>
		/// The order matters because BuildCookie reads SeparatorChars[1] as the ';' that joins
		/// pairs.
		/// </summary>
		private static readonly char[] SeparatorChars = ",;".ToCharArray();
		private static readonly char[] ValidInNameChars = " \t\r\n=;,".ToCharArray();

		private const string HttpDateFormat = "ddd, dd-MMM-yyyy HH':'mm':'ss 'GMT'";
		private const string EqualSign = "=";
		private const char SpaceSign = (char)32; //ASCII for space, decimal 32

		private static readonly System.DateTime MaxCookieDateTime;
		private static readonly System.DateTime MinCookieDateTime;
		private static readonly System.DateTimeOffset MaxCookieDateTimeOffset;
		private static readonly System.DateTimeOffset MinCookieDateTimeOffset;

		static HttpCookies()
		{
			// The bounds sit one day inside the type's range. The formatters convert to UTC only
			// strictly between them, so a zone offset can't carry the result past the range.
			// Values outside the bounds are formatted without conversion.
			MaxCookieDateTime = System.DateTime.MaxValue.AddDays(-1);
			MinCookieDateTime = System.DateTime.MinValue.AddDays(1);
			MaxCookieDateTimeOffset = System.DateTimeOffset.MaxValue.AddDays(-1);
			MinCookieDateTimeOffset = System.DateTimeOffset.MinValue.AddDays(1);
		}

		/// <summary>Converts an opaque "Cookie:" header value into a list of cookie objects.</summary>
		public static List<System.Net.Cookie> Parse(string headerValue)
		{
			var result = new List<System.Net.Cookie>();
			if (!string.IsNullOrWhiteSpace(headerValue))
			{
				foreach (var value in headerValue.Split(';'))
				{
					// Split at first equal sign...
					var idxOfFirstEqualSign = value.IndexOf('=');
					string cName;
					string cValue;
					// If there is no '=', or the '=' is at index 0, the whole trimmed part becomes
					// the name with an empty value. For example, "a=1; b" gives a="1" and b="".
					if (idxOfFirstEqualSign > 0)
					{
						cName = value.Substring(0, idxOfFirstEqualSign).Trim();
						// The value is split at the first '=' only, so "k=a=b" gives name "k" and
						// value "a=b".
						cValue = value.Substring(idxOfFirstEqualSign + 1).Trim();
					}
					else
					{
						cName = value.Trim();
						cValue = string.Empty;
					}

					// Empty parts, such as the one after a trailing ';', are skipped, as are parts
					// that System.Net.Cookie rejects.
					if (!string.IsNullOrEmpty(cName))
					{
						try
						{
							result.Add(new System.Net.Cookie(cName, cValue));
						}
						catch (CookieException)
						{
						}
					}
				}
			}
			return result;
		}

		/// <summary>Check the validity of an HTTP-cookie name according to the RFC</summary>
		public static bool IsValidCookieName(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;

			// Names starting with '$' are rejected, as are names containing any of
			// ValidInNameChars.
			if (name[0] == '$' || name.IndexOfAny(ValidInNameChars) != -1) return false;
			return true;
		}

		/// <summary>Check the validity of an HTTP-cookie value according to the RFC</summary>
		public static bool IsValidCookieValue(string value)
		{
			if (value == null) return false;

			// A value in double quotes is accepted even when it contains ';' or ','. The length
			// must be over 2, so an empty "" falls through to the separator check.
			if (value.Length > 2 && value[0] == '"' && value[value.Length - 1] == '"')
			{
				return true;
			}

			// An unquoted value may not contain ',' or ';'. An empty string passes.
			if (value.IndexOfAny(SeparatorChars) >= 0) return false;
			return true;
		}

		/// <summary>Format a System Date according to RFC format</summary>
		public static string FormatHttpCookieDateTime(System.DateTime dt)
		{
			// MaxValue can't be converted need to check that.
			// but if you took the time to set the expiration value
			// somewhere down the line, better we miss that.
			if (dt < MaxCookieDateTime && dt > MinCookieDateTime) dt = dt.ToUniversalTime();
			// InvariantInfo keeps the day and month names in English whatever the current culture
			// is.
			return dt.ToString(HttpDateFormat, DateTimeFormatInfo.InvariantInfo);
		}

		/// <summary>Format a System Date according to RFC format</summary>
		public static string FormatHttpCookieDateTime(System.DateTimeOffset dt)
		{
			// MaxValue can't be converted need to check that.
			// but if you took the time to set the expiration value
			// somewhere down the line, better we miss that.
			if (dt < MaxCookieDateTimeOffset && dt > MinCookieDateTimeOffset) dt = dt.ToUniversalTime();
			return dt.ToString(HttpDateFormat, DateTimeFormatInfo.InvariantInfo);
		}

		#region New Set-Cookie builder...

		/// <summary>
		/// Builds the content of a "Set-Cookie" header
		/// </summary>
		public static string BuildSetCookie(
			string name,
			string value,
			System.DateTimeOffset? expires = null,
			string path = null,
			string domain = null,
			bool secure = false,
			bool httpOnly = false
		)
		{
			var sb = Renvolia.Text.StringBuilderCache.Acquire(128);

			// An empty name writes no "name=" prefix, and a null value writes nothing. Attributes
			// always follow in the order domain, expires, path, secure, HttpOnly.
			if (!string.IsNullOrEmpty(name))
			{
				if (!IsValidCookieName(name)) throw ThrowHelper.ArgumentException(nameof(name), "Invalid Cookie name");
				sb.Append(name).Append(EqualSign);
			}

			if (value != null)
			{
				if (!IsValidCookieValue(value)) throw ThrowHelper.ArgumentException(nameof(value), "Invalid Cookie value");
				sb.Append(value);
			}

			if (!string.IsNullOrEmpty(domain))
			{
				if (!IsValidCookieValue(domain)) throw ThrowHelper.ArgumentException(nameof(domain), "Invalid Cookie domain");
				sb.Append("; domain=").Append(domain);
			}

			// DateTimeOffset.MinValue counts the same as null, so no expires attribute is written.
			if (expires != null && expires != System.DateTimeOffset.MinValue)
			{
				sb.Append("; expires=").Append(FormatHttpCookieDateTime(expires.Value));
			}

			if (!string.IsNullOrEmpty(path))
			{
				if (!IsValidCookieValue(path)) throw ThrowHelper.ArgumentException(nameof(path), "Invalid Cookie path");
				sb.Append("; path=").Append(path);
			}

			if (secure)
			{
				sb.Append("; secure");
			}

			if (httpOnly)
			{
				sb.Append("; HttpOnly");
			}

			return Renvolia.Text.StringBuilderCache.GetStringAndRelease(sb);
		}

		#endregion

		/// <summary>
		/// Builds the HTTP Cookie header from a name and a value
		/// </summary>
		public static string BuildCookie(string name, string value)
		{
			// Unlike BuildSetCookie, both parts are validated unconditionally, so a null value
			// throws.
			if (!IsValidCookieName(name)) throw ThrowHelper.ArgumentException(nameof(name), "Invalid Cookie name");
			if (!IsValidCookieValue(value)) throw ThrowHelper.ArgumentException(nameof(value), "Invalid Cookie value");
			return name + EqualSign + value;
		}

		/// <summary>
		/// Builds the Cookie headers from a dictionary of cookies
		/// </summary>
		/// <remarks>See https://tools.ietf.org/html/rfc6265#section-4.2 for format</remarks>
		public static string BuildCookie(IEnumerable<KeyValuePair<string, string>> cookies)
		{
			Contract.NotNull(cookies, nameof(cookies));

			var sb = Renvolia.Text.StringBuilderCache.Acquire(256);
			foreach (var kvp in cookies)
			{
				if (!IsValidCookieName(kvp.Key)) throw ThrowHelper.ArgumentException(nameof(cookies), "Invalid Cookie name " + kvp.Key);
				if (!IsValidCookieValue(kvp.Value)) throw ThrowHelper.ArgumentException(nameof(cookies), "Invalid Cookie value " + kvp.Value);
				if (sb.Length > 0)
				{
					// This joins pairs as "; ", so two entries give "a=1; b=2", which matches the
					// format of the Cookie request header.
					sb.Append(SeparatorChars[1]).Append(SpaceSign);
				}
				sb.Append(kvp.Key).Append(EqualSign).Append(kvp.Value);
			}

			return Renvolia.Text.StringBuilderCache.GetStringAndRelease(sb);
		}

	}

}
