/*
 * Converts .NET values into JavaScript source text. The string overloads and AppendTo return null
 * as a literal or as nothing, and return empty text as '' or as nothing. Text that
 * JavaScriptEncoding reports as clean is only wrapped in quotes, and other text goes through its
 * slower encoder. EncodeObject dispatches on the runtime type to the typed overloads and falls
 * back to CrystalJson serialization. Dates become epoch milliseconds through DateToTicks, and
 * TicksToDate reverses that conversion.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Web
{
	/// <summary>Provides methods to serialize common data types into their JavaScript representation.</summary>
	[PublicAPI]
	public static class JavaScriptEncoder
	{

		public static string Encode(string text, bool includeQuotes)
		{
			if (text == null)
			{
				return includeQuotes ? "null" : string.Empty;
			}

			if (text.Length == 0)
			{
				return includeQuotes ? "''" : string.Empty;
			}

			if (JavaScriptEncoding.IsCleanJavaScript(text))
			{ // "clean" strings do not need to be extensively encoded.
				return includeQuotes ? "'" + text + "'" : text;
			}
			// The extra 16 chars of capacity leave room for quotes and escape sequences before the
			// builder has to grow.
			return JavaScriptEncoding.EncodeSlow(new StringBuilder(text.Length + 16), text, includeQuotes).ToString();
		}

		public static string Encode(Boolean value)
		{
			return value ? "true" : "false";
		}

		public static string Encode(Int32 value)
		{
			return value != 0 ? value.ToString(CultureInfo.InvariantCulture) : "0";
		}

		public static string Encode(Int64 value)
		{
			return value != 0 ? value.ToString(CultureInfo.InvariantCulture) : "0";
		}

		public static string Encode(Single value)
		{
			if (value == 0)
			{
				return "0.0";
			}

			if (Single.IsNaN(value))
			{
				return "Number.NaN";
			}

			if (Single.IsPositiveInfinity(value))
			{
				return "Number.POSITIVE_INFINITY";
			}
			if (Single.IsNegativeInfinity(value))
			{
				return "Number.NEGATIVE_INFINITY";
			}

			// "R" gives a string that round-trips, so 3f prints as "3" and gets ".0" appended
			// below. 1E+20f keeps its exponent form, because it is at least 10000000 and its
			// string contains 'E'.
			string str = value.ToString("R", NumberFormatInfo.InvariantInfo);
			if ((value == Math.Truncate(value) && ((Math.Abs(value) < 10000000f) || (str.IndexOf('E') < 0))) && !Single.IsInfinity(value))
			{
				return (str + ".0");
			}

			return str;
		}

		public static string Encode(Double value)
		{
			if (value == 0)
			{
				return "0.0";
			}

			if (Double.IsNaN(value))
			{
				return "Number.NaN";
			}

			if (Double.IsPositiveInfinity(value))
			{
				return "Number.POSITIVE_INFINITY";
			}
			if (Double.IsNegativeInfinity(value))
			{
				return "Number.NEGATIVE_INFINITY";
			}

			string str = value.ToString("R", NumberFormatInfo.InvariantInfo);
			// Whole numbers get a ".0" suffix, so 42.0 becomes "42.0". A value such as 1E+16 is at
			// least the limit and shows an 'E', so it is returned unchanged.
			if ((value == Math.Truncate(value) && ((Math.Abs(value) < 1000000000000000.0) || (str.IndexOf('E') < 0))) && !Double.IsInfinity(value))
			{
				return (str + ".0");
			}

			return str;
		}

		public const long Ticks1970Jan1 = 621355968000000000; // Magic constant; this is the unix epoch to 1970, used in Javascript.

		public static string Encode(DateTime value)
		{
			// DateTime.MinValue means "no date" here, so it is written as the JavaScript null
			// literal instead of a Date.
			if (value == DateTime.MinValue)
			{
				// not the same as a C#/Java Date, in which reference time is 1970 and not 1 AD
				return "null";
			}
			string result = DateToTicks(value).ToString(null, CultureInfo.InvariantCulture);
			return "new Date(" + result + ")";
		}

		public static string Encode(TimeSpan value)
		{
			// The span is sent as a double number of seconds, so 90 seconds becomes "90.0".
			return Encode(value.TotalSeconds);
		}

		public static string Encode(Guid value)
		{
			// Guid.Empty means "no value" and becomes null. Other values use the hyphenated "D"
			// format inside single quotes.
			if (value == Guid.Empty)
			{
				return "null";
			}
			return "'" + value.ToString("D") + "'";
		}

		public static string EncodeObject(object value)
		{
			if (value == null)
			{
				return "null";
			}
			// Strings are tested before IHtmlString so they always get quoted and escaped.
			// IHtmlString content is emitted as-is, because it is already markup or script.
			if (value is string s)
			{
				return Encode(s, true);
			}
			if (value is IHtmlString ihs)
			{ // including DspHtmlString
				return ihs.ToHtmlString();
			}
			if (value is Int32 i32)
			{
				return Encode(i32);
			}
			if (value is Boolean b)
			{
				return Encode(b);
			}
			if (value is Double d)
			{
				return Encode(d);
			}
			if (value is Int64 i64)
			{
				return Encode(i64);
			}
			if (value is Single s32)
			{
				return Encode(s32);
			}
			if (value is DateTime dt)
			{
				return Encode(dt);
			}
			if (value is TimeSpan ts)
			{
				return Encode(ts);
			}
			if (value is Guid guid)
			{
				return Encode(guid);
			}
			// Any type not matched above is serialized as indented JavaScript, with enums written
			// by name.
			return CrystalJson.Serialize(value, CrystalJsonSettings.JavaScriptIndented.WithEnumAsStrings());
		}

		public static string EncodePropertyName(string name)
		{
			return JavaScriptEncoding.EncodePropertyName(name);
		}

		public static StringBuilder AppendTo(StringBuilder sb, string text, bool includeQuotes)
		{
			if (text == null)
			{
				return includeQuotes ? sb.Append("null") : sb;
			}
			if (text.Length == 0)
			{
				return includeQuotes ? sb.Append("''") : sb;
			}
			if (JavaScriptEncoding.IsCleanJavaScript(text))
			{ // "clean" strings do not need to be extensively encoded.
				return includeQuotes ? sb.Append('\'').Append(text).Append('\'') : sb.Append(text);
			}
			return JavaScriptEncoding.EncodeSlow(sb, text, includeQuotes);
		}

		public static long DateToTicks(DateTime date)
		{
			// Local and Unspecified dates are moved to UTC first, while MinValue and MaxValue are
			// kept as they are. Then 1970-01-01 UTC yields (ticks - Ticks1970Jan1) / 10000 = 0,
			// which is written as new Date(0).
			long ticks = (date != DateTime.MinValue && date != DateTime.MaxValue && date.Kind != DateTimeKind.Utc ? date.ToUniversalTime() : date).Ticks;
			return (ticks - JavaScriptEncoder.Ticks1970Jan1) / TimeSpan.TicksPerMillisecond;
		}

		public static DateTime TicksToDate(long ticks)
		{
			// This reverses DateToTicks and always returns a Utc kind. Precision below one
			// millisecond was already lost by the integer division.
			return new DateTime(ticks * TimeSpan.TicksPerMillisecond + JavaScriptEncoder.Ticks1970Jan1, DateTimeKind.Utc);
		}


		/// <summary>Append a block of text by encoding it for javascript (includes quotes)</summary>
		public static StringBuilder AppendJavaScriptEncoded(this StringBuilder sb, string text)
		{
			return JavaScriptEncoder.AppendTo(sb, text, true);
		}
		public static string ToJavascriptString([CanBeNull] this string str)
		{
			if (str == null)
			{
				return String.Empty;
			}

			// Backslashes are doubled first, so the backslashes that the later replacements insert
			// are not doubled again. For example, a'b becomes a\'b. No surrounding quotes are
			// added.
			str = str
				.Replace("\\", "\\\\")
				.Replace("\n", "\\n")
				.Replace("\r", "\\r")
				.Replace("'", "\\'")
				;

			return str;
		}
	}

}
