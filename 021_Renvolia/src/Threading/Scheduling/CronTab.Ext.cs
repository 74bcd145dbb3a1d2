namespace Renvolia.Threading.Scheduling
{
	using System;

	public static class CronTabExtensions
	{
		/// <summary>Truncates the seconds and milliseconds, to conform with the Cron minimal scheduling granularity</summary>
		public static DateTime TruncateMinutes(this DateTime date)
		{
			// Drops seconds and sub-second ticks, e.g. 10:42:37.250 becomes 10:42:00. Only Ticks
			// is passed on, so the result's Kind is Unspecified.
			long dateInTicks = date.Ticks;

			//note: Cron only rely on minutes and ignore seconds/ticks
			// => round down to previous minute (if there was a few millis of delay)
			dateInTicks -= dateInTicks % TimeSpan.TicksPerMinute;

			return new DateTime(dateInTicks);
		}

		/// <summary>Truncates the seconds and milliseconds, to conform with the Cron minimal scheduling granularity</summary>
		public static DateTimeOffset TruncateMinutes(this DateTimeOffset date)
		{
			// Works on local wall-clock time, so the result carries the local offset, not the
			// input's offset.
			return new DateTimeOffset(date.LocalDateTime.TruncateMinutes());
		}

		/// <summary>Rounds to the closest minute, to conform with the Cron minimal scheduling granularity</summary>
		public static DateTime NearestMinute(this DateTime date)
		{
			long dateInTicks = date.Ticks;

			// Cron only rely on minutes and ignore seconds/ticks
			// => round down to minute if we are less than 1 sec past the minute,
			// otherwise forward to next minute
			long ticksAfterMinute = dateInTicks % TimeSpan.TicksPerMinute;
			const long SEC_TICKS = TimeSpan.TicksPerSecond;
			// Under one second past the minute rounds down (10:00:00.800 to 10:00:00). Anything
			// later rounds up (10:00:01 to 10:01:00). Exact minutes stay as they are.
			if (ticksAfterMinute < SEC_TICKS * 1)
			{
				dateInTicks -= ticksAfterMinute;
			}
			else
			{
				dateInTicks += TimeSpan.TicksPerMinute - ticksAfterMinute;
			}

			return new DateTime(dateInTicks);
		}

		/// <summary>Rounds to the closest minute, to conform with the Cron minimal scheduling granularity</summary>
		public static DateTimeOffset NearestMinute(this DateTimeOffset date)
		{
			return new DateTimeOffset(date.LocalDateTime.NearestMinute());
		}

	}
}
