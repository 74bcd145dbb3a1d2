using System;
using System.Diagnostics;
using System.Globalization;

namespace Renvolia.Tools
{
	/// <summary>High resolution counter (see <see cref="Stopwatch"/>), to measure durations and read a precise current time</summary>
	/// <remarks>Ticks are counts of the counter, not TimeSpan ticks: convert them with GetDuration, ToTicks or ToMilliseconds.</remarks>
	public static class HiPerfTimer
	{
		private static readonly double s_timeSpanTicksPerCount = (double) TimeSpan.TicksPerSecond / Stopwatch.Frequency;

		/// <summary>UTC time (in TimeSpan ticks) and counter value read at the same instant, from which the current time is computed</summary>
		private static Tuple<long, long> s_origin = Tuple.Create(DateTime.UtcNow.Ticks, Stopwatch.GetTimestamp());

		/// <summary>Current value of the counter</summary>
		public static long Ticks => Stopwatch.GetTimestamp();

		/// <summary>Current UTC time, in TimeSpan ticks, with the resolution of the counter</summary>
		public static long UtcNowTicks => ToUtcTicks(Stopwatch.GetTimestamp());

		/// <summary>Current local time, with the resolution of the counter</summary>
		public static DateTime Now => ToLocalDateTime(Stopwatch.GetTimestamp());

		/// <summary>Reads the system clock again, so that the times computed from the counter follow its adjustments</summary>
		/// <param name="onlyIfDrifted">If true, keeps the current origin as long as it is less than a millisecond away from the system clock</param>
		public static void SynchronizeSystemClock(bool onlyIfDrifted)
		{
			var origin = Tuple.Create(DateTime.UtcNow.Ticks, Stopwatch.GetTimestamp());
			if (onlyIfDrifted && Math.Abs(ToUtcTicks(origin.Item2) - origin.Item1) < TimeSpan.TicksPerMillisecond) return;
			s_origin = origin;
		}

		private static long ToUtcTicks(long counter)
		{
			var origin = s_origin;
			return origin.Item1 + ToTicks(counter - origin.Item2);
		}

		public static DateTime ToUtcDateTime(long counter)
		{
			return new DateTime(ToUtcTicks(counter), DateTimeKind.Utc);
		}

		public static DateTime ToLocalDateTime(long counter)
		{
			return ToUtcDateTime(counter).ToLocalTime();
		}

		/// <summary>Converts a number of counts into TimeSpan ticks</summary>
		public static long ToTicks(long counts)
		{
			return (long) (counts * s_timeSpanTicksPerCount);
		}

		/// <summary>Converts TimeSpan ticks into a number of counts</summary>
		public static long ToTimestamp(long timeSpanTicks)
		{
			return (long) (timeSpanTicks / s_timeSpanTicksPerCount);
		}

		public static long ToTimestamp(TimeSpan duration)
		{
			return ToTimestamp(duration.Ticks);
		}

		public static double ToMilliseconds(long counts)
		{
			return counts * s_timeSpanTicksPerCount / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>Duration of a number of counts</summary>
		public static TimeSpan GetDuration(long counts)
		{
			return TimeSpan.FromTicks(ToTicks(counts));
		}

		/// <summary>Time elapsed since the counter had the value start</summary>
		public static TimeSpan GetElapsedTimeSince(long start)
		{
			return GetDuration(Stopwatch.GetTimestamp() - start);
		}

		/// <summary>Formats a number of counts in milliseconds, e.g. "12.5 ms"</summary>
		public static string FormatDurationMs(long counts, int precision = 1)
		{
			return Math.Round(ToMilliseconds(counts), precision).ToString(NumberFormatInfo.InvariantInfo) + " ms";
		}

		/// <summary>Formats a number of counts in seconds, e.g. "1.5 sec"</summary>
		public static string FormatDurationSec(long counts, int precision = 1)
		{
			return Math.Round(ToMilliseconds(counts) / 1000, precision).ToString(NumberFormatInfo.InvariantInfo) + " sec";
		}

		/// <summary>Throughput, in megabytes per second, of a number of bytes processed in a number of counts</summary>
		public static double BandwidthM(long counts, long bytes)
		{
			double seconds = ToMilliseconds(counts) / 1000;
			return seconds <= 0 ? 0 : bytes / (1024.0 * 1024.0) / seconds;
		}

	}
}
