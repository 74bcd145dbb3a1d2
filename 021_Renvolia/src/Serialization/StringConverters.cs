using System;
using System.Globalization;
using NodaTime;

namespace Renvolia.Serialization
{
	/// <summary>Conversions between values and the text stored in configuration files, XML and protocols (invariant culture)</summary>
	/// <remarks>Dates are written in the compact form "yyyyMMddHHmmss", that also fits in a file name.</remarks>
	public static class StringConverters
	{
		private const string DATE_TIME_FORMAT = "yyyyMMddHHmmss";
		private const string DATE_FORMAT = "yyyyMMdd";
		private const string TIME_FORMAT = "HHmmss";
		private static readonly string[] s_compactFormats = { DATE_TIME_FORMAT, "yyyyMMddHHmm", DATE_FORMAT };

		#region To String...

		public static string ToString(int value) => value.ToString(NumberFormatInfo.InvariantInfo);

		public static string ToString(long value) => value.ToString(NumberFormatInfo.InvariantInfo);

		public static string ToString(uint value) => value.ToString(NumberFormatInfo.InvariantInfo);

		public static string ToString(ulong value) => value.ToString(NumberFormatInfo.InvariantInfo);

		/// <summary>Shortest text that reads back as the same value ("R")</summary>
		public static string ToString(double value) => value.ToString("R", NumberFormatInfo.InvariantInfo);

		public static string ToString(float value) => value.ToString("R", NumberFormatInfo.InvariantInfo);

		public static string ToString(decimal value) => value.ToString(NumberFormatInfo.InvariantInfo);

		public static string ToString(bool value) => value ? "true" : "false";

		public static string ToDateTimeString(this DateTime value) => value.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture);

		/// <summary>UTC date and time of the instant</summary>
		public static string ToDateTimeString(this Instant value) => ToDateTimeString(value.ToDateTimeUtc());

		/// <summary>Local date and time, in the zone of the value</summary>
		public static string ToDateTimeString(this ZonedDateTime value) => ToDateTimeString(value.ToDateTimeUnspecified());

		public static string ToDateString(this DateTime value) => value.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);

		public static string ToTimeString(this DateTime value) => value.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);

		#endregion

		#region From String...

		public static int? ToInt32(this string value)
		{
			return int.TryParse(value?.Trim(), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int result) ? result : null;
		}

		public static int ToInt32(this string value, int defaultValue) => ToInt32(value) ?? defaultValue;

		/// <summary>Reads an integer; 0 if the text is empty or not a number</summary>
		public static long ToInt64(this string value) => ToInt64(value, 0L);

		public static long ToInt64(this string value, long defaultValue)
		{
			return long.TryParse(value?.Trim(), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out long result) ? result : defaultValue;
		}

		/// <summary>Reads a number; 0 if the text is empty or not a number</summary>
		public static double ToDouble(this string value) => ToDouble(value, 0d);

		/// <summary>Reads a number with the given format (the invariant one if null); null if the text is empty or not a number</summary>
		public static double? ToDouble(this string value, IFormatProvider provider)
		{
			return double.TryParse(value?.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, provider ?? NumberFormatInfo.InvariantInfo, out double result) ? result : null;
		}

		/// <summary>Reads a number with the given format (the invariant one if null)</summary>
		public static double ToDouble(this string value, double defaultValue, IFormatProvider provider = null)
		{
			return double.TryParse(value?.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, provider ?? NumberFormatInfo.InvariantInfo, out double result) ? result : defaultValue;
		}

		public static decimal ToDecimal(this string value, decimal defaultValue, IFormatProvider provider = null)
		{
			return decimal.TryParse(value?.Trim(), NumberStyles.Number, provider ?? NumberFormatInfo.InvariantInfo, out decimal result) ? result : defaultValue;
		}

		/// <summary>Reads a number; 0 if the text is empty or not a number</summary>
		public static float ToSingle(this string value) => ToSingle(value, 0f);

		public static float ToSingle(this string value, float defaultValue, IFormatProvider provider = null)
		{
			return float.TryParse(value?.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, provider ?? NumberFormatInfo.InvariantInfo, out float result) ? result : defaultValue;
		}

		/// <summary>Reads "true"/"false", "1"/"0", "yes"/"no" or "on"/"off" (any case); false for anything else</summary>
		public static bool ToBoolean(this string value) => ToBoolean(value, false);

		public static bool ToBoolean(this string value, bool defaultValue)
		{
			switch (value?.Trim().ToLowerInvariant())
			{
				case "true": case "1": case "yes": case "on": return true;
				case "false": case "0": case "no": case "off": return false;
				default: return defaultValue;
			}
		}

		public static Guid? ToGuid(this string value)
		{
			return Guid.TryParse(value?.Trim(), out var result) ? result : null;
		}

		public static Guid ToGuid(this string value, Guid defaultValue) => ToGuid(value) ?? defaultValue;

		/// <summary>Reads the name (any case) or the number of a value of the enum</summary>
		public static TEnum? ToEnum<TEnum>(this string value) where TEnum : struct, Enum
		{
			return Enum.TryParse(value?.Trim(), true, out TEnum result) ? result : null;
		}

		public static TEnum ToEnum<TEnum>(this string value, TEnum defaultValue) where TEnum : struct, Enum => ToEnum<TEnum>(value) ?? defaultValue;

		public static DateTime? ToDateTime(this string value)
		{
			return TryParseDateTime(value, out var result) ? result : null;
		}

		public static DateTime ToDateTime(this string value, DateTime defaultValue) => ToDateTime(value) ?? defaultValue;

		/// <summary>Reads an instant written by ToDateTimeString (UTC), or null if the text is missing or unreadable</summary>
		public static Instant? ToInstant(this string value) => TryParseDateTime(value, out _, null) ? ToInstant(value, default(Instant)) : null;

		/// <summary>Reads an instant written by ToDateTimeString (UTC)</summary>
		public static Instant ToInstant(this string value, Instant defaultValue, IFormatProvider provider = null)
		{
			return TryParseDateTime(value, out var result, provider) ? Instant.FromDateTimeUtc(DateTime.SpecifyKind(result.Kind == DateTimeKind.Local ? result.ToUniversalTime() : result, DateTimeKind.Utc)) : defaultValue;
		}

		/// <summary>Reads a date in the compact form ("yyyyMMdd", "yyyyMMddHHmm" or "yyyyMMddHHmmss") or in any form of the invariant culture (ISO 8601 included)</summary>
		/// <exception cref="FormatException">If the text is not a date</exception>
		public static DateTime ParseDateTime(this string value)
		{
			if (!TryParseDateTime(value, out var result)) throw new FormatException("Invalid date '" + value + "'");
			return result;
		}

		public static DateTime ParseDateTime(this string value, DateTime defaultValue)
		{
			return TryParseDateTime(value, out var result) ? result : defaultValue;
		}

		private static bool TryParseDateTime(string value, out DateTime result, IFormatProvider provider = null)
		{
			value = value?.Trim();
			if (string.IsNullOrEmpty(value))
			{
				result = default;
				return false;
			}
			return DateTime.TryParseExact(value, s_compactFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
				|| DateTime.TryParse(value, provider ?? CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result);
		}

		/// <summary>Today at the time of day given as "HH:mm", "HH:mm:ss", "HHmm" or "8h30"</summary>
		/// <exception cref="FormatException">If the text is not a time of day</exception>
		public static DateTime ParseTime(this string value)
		{
			var text = (value ?? string.Empty).Trim().ToLowerInvariant().Replace('h', ':');
			if (text.EndsWith(":", StringComparison.Ordinal)) text += "00";
			if (text.Length == 4 && text.IndexOf(':') < 0) text = text.Substring(0, 2) + ":" + text.Substring(2);
			if (!TimeSpan.TryParseExact(text, new[] { @"h\:m", @"h\:m\:s" }, CultureInfo.InvariantCulture, out var time) || time.TotalDays >= 1)
			{
				throw new FormatException("Invalid time of day '" + value + "'");
			}
			return DateTime.Today.Add(time);
		}

		/// <summary>Reads the digits at start, up to the separator or the end; next is the index after the separator</summary>
		/// <returns>False, with value set to defaultValue, if there is no digit or an other character</returns>
		public static unsafe bool FastTryGetLong(char* ptr, int start, int length, char separator, long defaultValue, out long value, out int next)
		{
			long result = 0;
			int p = start;
			while (p < length && ptr[p] != separator)
			{
				int digit = ptr[p] - '0';
				if (digit < 0 || digit > 9)
				{
					value = defaultValue;
					next = p;
					return false;
				}
				result = checked(result * 10 + digit);
				p++;
			}
			next = p < length ? p + 1 : p;
			if (p == start)
			{
				value = defaultValue;
				return false;
			}
			value = result;
			return true;
		}

		public static unsafe bool FastTryGetInt(char* ptr, int start, int length, char separator, int defaultValue, out int value, out int next)
		{
			bool ok = FastTryGetLong(ptr, start, length, separator, defaultValue, out long result, out next) && result <= int.MaxValue;
			value = ok ? (int) result : defaultValue;
			return ok;
		}

		#endregion

	}
}
