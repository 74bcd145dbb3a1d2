using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Renvolia.Diagnostics.Logging
{

	/// <summary>Classe utilitaire pour récupérer le <see cref="ILogProvider"/> pour le log runtime</summary>
	public static class LogProviders
	{

		/// <summary>Retourne le <see cref="ILogProvider"/> à utiliser pour la journalisation à l'intérieur de l'application.</summary>
		public static ILogProvider Default { get; set; } = NullLogProvider.Instance;

		/// <summary>Niveau de journalisation "null" qui ne log rien</summary>
		public static ILogProvider Null => NullLogProvider.Instance;

		/// <summary>
		/// Null or empty sources, and sources with no matching filter, all share this one
		/// container. Changing its Value affects all of their loggers at once.
		/// </summary>
		public static LogLevel GlobalLevel => GlobalBox.Value;
		internal static LogLevelContainer GlobalBox { get; } = new LogLevelContainer(LogLevel.Info);

		/// <summary>
		/// Stack enumerates newest first, so the most recently added matching prefix wins. After
		/// AddFilter("A", Debug) then AddFilter("A.B", Error), "A.B.C" gets Error. Added in the
		/// opposite order, it gets Debug.
		/// </summary>
		private static Stack<(string Path, LogLevelContainer Level)> Filters { get; } = new();

		public static LogLevelContainer GetLogLevelForSource(string? source)
		{
			if (!string.IsNullOrEmpty(source))
			{
				foreach (var entry in LogProviders.Filters)
				{
					// This is a plain ordinal prefix test, so "Net" also matches "Network".
					if (source.StartsWith(entry.Path, StringComparison.Ordinal))
					{
						return entry.Level;
					}
				}
			}
			return GlobalBox;
		}

		/// <summary>
		/// A repeated name shadows the earlier entry instead of replacing it. Each filter gets its
		/// own container.
		/// </summary>
		public static void AddFilter(string name, LogLevel level)
		{
			Filters.Push((name, new LogLevelContainer(level)));
		}

		#region Helpers...

		// For the DateTimes, we are always logging at a single TimeZone (UTC#Z or something like +09:00), so we ignore the tz info, and benefit from fixed format widths everywhere! YAY!

		/// <summary>Formats the time of day (aka <c>HH:mm:ss.fff</c>)</summary>
		/// <remarks>The <paramref name="time"/> should be in the local or UTC timestamp</remarks>
		public static unsafe string FastFormatTime(DateTime time)
		{
			// 32 bytes hold 16 chars, of which 12 are written.
			byte* buf = stackalloc byte[32]; // of characters
			FastFormatTimeUnsafe((char*) buf, time);
			return new string((char*) buf, 0, 12);
		}

		/// <summary>Formats the time of day (aka <c>HH:mm:ss.fff</c>)</summary>
		/// <param name="ptr">Pointer to a destination buffer. It must have at least 12 characters left</param>
		/// <param name="time">The <paramref name="time"/> should be in the local or UTC timestamp</param>
		public static unsafe void FastFormatTimeUnsafe(char* ptr, DateTime time)
		{
			// This holds milliseconds since midnight, from 0 to 86,399,999. The
			// date and sub-millisecond ticks are dropped.
			int millis = (int) ((time.Ticks / TimeSpan.TicksPerMillisecond) % 86400000L); // milliseconds in the day

			// The divisions are done by multiply and shift. For 13:45:30.250 (49,530,250 ms), hour
			// is 13, leaving 2,730,250; min is 45, leaving 30,250; sec is 30, leaving 250.
			int hour = (int) (Math.BigMul(millis >> 7, 9773437) >> 38);
			millis -= 3600000 * hour;

			int min = (int) (Math.BigMul(millis >> 5, 2290650) >> 32);
			millis -= 60000 * min;
			int sec = (millis >> 3) * 67109 >> 23;
			millis -= 1000 * sec;

			// (n * 13) >> 7 equals n / 10 for n from 0 to 68, which covers hours, minutes,
			// seconds, months and days. Each digit is written as its UTF-16 code, where 48 is '0'.
			int e = (hour * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48); // '0'
			*(ushort*) ptr++ = (ushort) (hour - 10 * e + 48); // '0'

			*ptr++ = ':'; // ':'

			e = (min * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48);
			*(ushort*) ptr++ = (ushort) (min - 10 * e + 48);

			*ptr++ = ':'; // ':'

			e = (sec * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48);
			*(ushort*) ptr++ = (ushort) (sec - 10 * e + 48);

			// .
			*ptr++ = '.';

			// Over 0..999, (n * 41) >> 12 equals n / 100 and (n * 205) >> 11 equals n / 10, giving
			// the three millisecond digits.
			e = (millis * 41) >> 12;
			*(ushort*) ptr++ = (ushort) (e + 48);

			millis = millis - 100 * e;
			e = (millis * 205) >> 11;
			*(ushort*) ptr++ = (ushort) (e + 48);
			millis = millis - 10 * e;

			*(ushort*) ptr = (ushort) (millis + 48);
		}

		public static unsafe string FastFormatShortTime(DateTime time)
		{
			// 16 bytes hold exactly the 8 chars of HH:mm:ss.
			byte* buf = stackalloc byte[16]; // of characters
			FastFormatShortTimeUnsafe((char*)buf, time);
			return new string((char*) buf, 0, 8);
		}

		public static unsafe void FastFormatShortTimeUnsafe(char* ptr, DateTime time)
		{
			int millis = (int) ((time.Ticks / TimeSpan.TicksPerMillisecond) % 86400000L); // milliseconds in the day

			int hour = (int) (Math.BigMul(millis >> 7, 9773437) >> 38);
			int min = (int) (Math.BigMul((millis - 3600000 * hour) >> 5, 2290650) >> 32);
			int sec = ((millis - 3600000 * hour - 60000 * min) >> 3) * 67109 >> 23;

			int e = (hour * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48);
			*(ushort*) ptr++ = (ushort) (hour - 10 * e + 48);

			*ptr++ = ':'; // ':'

			e = (min * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48);
			*(ushort*) ptr++ = (ushort) (min - 10 * e + 48); // '0'

			*ptr++ = ':'; // ':'

			e = (sec * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (e + 48);
			*(ushort*) ptr = (ushort) (sec - 10 * e + 48);
		}

		public static unsafe string FastFormatDate(DateTime date)
		{
			byte* b = stackalloc byte[24]; // of chars
			FastFormatDateUnsafe((char*) b, date);
			return new string((char*) b, 0, 10);
		}

		public static unsafe void FastFormatDateUnsafe(char* ptr, DateTime date)
		{
			int d = date.Year; // 2014
			int m = date.Month; // 10
			int h = date.Day; // 24

			// The leading digit is written directly. The other three come from the year minus 1000
			// or 2000, so only years 1000 to 2999 give four correct digits. For example, 2014
			// gives '2', then 0, 1, 4.
			if (d < 2000)
			{
				// 19
				*ptr = '1'; 
				d = d - 1000;
			}
			else
			{ // 20
				*ptr = '2'; 
				d = d - 2000;
			}

			int digit = (d * 41) >> 12;
			*(ushort*) (ptr + 1) = (ushort) (digit + 48);
			d = d - 100 * digit;
			digit = (d * 205) >> 11;
			*(ushort*) (ptr + 2) = (ushort) (digit + 48);
			d = d - 10 * digit;

			*(ushort*)(ptr + 3) = (ushort)(d + 48);

			ptr[4] = '-';

			digit = (m * 13) >> 7;
			*(ushort*)(ptr + 5) = (ushort)(digit + 48);
			*(ushort*)(ptr + 6) = (ushort)(m - 10 * digit + 48);

			ptr[7] = '-';

			digit = (h * 13) >> 7;
			*(ushort*)(ptr+8) = (ushort) (digit + 48);
			*(ushort*)(ptr+9) = (ushort) (h - 10 * digit + 48);
		}

		public static unsafe string FastFormatShortDate(DateTime date)
		{
			byte* b = stackalloc byte[16]; // of characters
			FastFormatShortDateUnsafe((char*) b, date);
			return new string((char*) b, 0, 5);
		}

		/// <summary>Formats a date as <c>MM-dd</c></summary>
		public static unsafe void FastFormatShortDateUnsafe(char* ptr, DateTime date)
		{
			int m = date.Month;
			int h = date.Day;

			int digit = (m * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (digit + 48);
			*(ushort*) ptr++ = (ushort) (m - 10 * digit + 48);

			*ptr++ = '-'; // 45uy

			digit = (h * 13) >> 7;
			*(ushort*) ptr++ = (ushort) (digit + 48);
			*(ushort*) ptr = (ushort) (h - 10 * digit + 48);
		}

		public static string FormatDuration(TimeSpan duration)
		{
			// Seconds are rounded up, so 0.2 s shows as "1s". Negative durations fall into the
			// seconds branch.
			long seconds = (long) Math.Ceiling(duration.TotalSeconds);

			// Examples: 150 s gives "~3min" (2.5 + 0.2, rounded), 3900 s gives "1h05m", 86400 s
			// gives "24h", 90000 s gives "~25h", and 300000 s gives "~3d11h".
			return seconds switch
			{
				0L => "0s",
				<= 60L => seconds.ToString(CultureInfo.InvariantCulture) + "s", // 0-60 seconds
				< 3600L => "~" + ((long) Math.Round(duration.TotalMinutes + 0.2d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "min", // 1 minute - 59m:59s => ~1min, ~59min ("1" minutes)
				<= 86400L => ((long) Math.Floor(duration.TotalHours)).ToString(CultureInfo.InvariantCulture) + "h" + (duration.Minutes >= 1 ? ((long) Math.Ceiling((double) duration.Minutes)).ToString("D2") + "m" : string.Empty), // 1h-24h => 1h, 1h05m, ...
				< 259200L => "~" + ((long) Math.Round(duration.TotalHours, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "h", // 1 day - 3 days => ~25h .. ~72h
				_ => "~" + ((long) Math.Floor(duration.TotalDays)).ToString(CultureInfo.InvariantCulture) + "d" + (duration.Hours > 0 ? duration.Hours.ToString() + "h" : "")
			};
		}

		#endregion

	}

}
