namespace Renvolia.Time
{
	using System;
	using System.Globalization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Time.Testing;

	/// <summary>Collection of static helpers for dealing with time values</summary>
	public static class GlobalTime
	{
		/// <summary>Global time provider that always returns the system local time (via DateTime.Now)</summary>
		/// <remarks>
		/// Prefer using this instance if you need the local time. For UTC, use <see cref="SystemUtc"/>.
		/// </remarks>
		public static readonly ITimeProvider System = new SystemTimeProvider();
		/// <summary>Global time provider that always returns the current UTC time (via DateTime.UtcNow)</summary>
		/// <remarks>
		/// Prefer using this instance if you need the UTC time. For local time, use <see cref="System"/>.
		/// </remarks>
		public static readonly ITimeProvider SystemUtc = new SystemUtcTimeProvider();
		/// <summary>Global time provider that always uses a low-latency time source (Win32 High-Perf Timer)</summary>
		/// <remarks>WARNING: This provider typically has a precision of less than 100ns. Do not use as an alternative to DateTime.UtcNow (or Now) unless you are certain that any time difference and you know what you are doing. On some motherboard, the counter can have large jump when the BIOS decides to adjust the core frequency based on temperature, leading to sudden jumps (potentially negative, or forward in the future).</remarks>
		public static readonly ITimeProvider HiPerf = new HiPerfTimeProvider();

		/// <summary>
		/// Starts as the local-time provider. Callers that store the returned reference keep it, so
		/// replacing Default later only affects code that reads it again.
		/// </summary>
		private static ITimeProvider s_default = System;

		/// <summary>Returns the global shared time provider</summary>
		/// <remarks>
		/// <para>You can override this, and replace it by your own provider for the duration of the test, by settings this property.</para>
		/// <para>Since most services will call <see cref="GlobalTime.Default"/> to get a reference to the time provider during construction, you should set this BEFORE your instantiate your services of invoke your code.</para>
		/// </remarks>
		public static ITimeProvider Default
		{
			get { return s_default; }
			// Every helper here, and Now below, dereferences s_default without checking, so it
			// must never hold null.
			set { s_default = Contract.ValueNotNull(value); }
		}

		/// <summary>Returns the current time, using the default time provider</summary>
		public static DateTime Now
		{
			// The provider is read on every call, so a replaced Default takes effect here at once,
			// unlike references already stored by services.
			get { return s_default.Now; }
		}

		#region FormatDuration...

		/// <summary>Format a duration in milliseconds</summary>
		/// <param name="duration">Duration to be formated</param>
		/// <param name="precision">Number of decimals to keep</param>
		/// <returns>"{precision} ms"</returns>
		public static string FormatDurationMs(TimeSpan duration, int precision)
		{
			// Invariant culture keeps the decimal point as '.' whatever the current culture. For
			// example, 1234.5678 ms with precision 2 gives "1234.57 ms".
			return RoundTime(duration.TotalMilliseconds, precision).ToString(NumberFormatInfo.InvariantInfo) + " ms";
		}

		/// <summary>Format a duration in seconds</summary>
		/// <param name="duration">Duration to be formated</param>
		/// <param name="precision">Number of decimals to keep</param>
		/// <returns>"{precision} sec"</returns>
		public static string FormatDurationSec(TimeSpan duration, int precision)
		{
			// With precision 0, 1.2 seconds gives "2 sec", because RoundTime always rounds up.
			return RoundTime(duration.TotalSeconds, precision).ToString(NumberFormatInfo.InvariantInfo) + " sec";
		}

		/// <summary>Rounds the specified time to preserve a maximum number of decimals</summary>
		private static double RoundTime(double value, int precision)
		{
			// Negative durations also go through Ceiling, so they round toward zero. For example,
			// -1.55 with precision 1 gives -1.5.
			if (value == 0) return 0;
			// Whole units, rounded up: 0.2 becomes 1.
			if (precision == 0) return Math.Ceiling(value);
			// Ceiling rounds up and never down, so 0.001 with precision 2 becomes 0.01. Both
			// factor calls must take the same precision.
			return Math.Ceiling(value * GetDecimalsFactor(precision)) / GetDecimalsFactor(precision);
		}

		/// <summary>Return the factor to use to preserve the specified decimals</summary>
		private static double GetDecimalsFactor(int decimals)
		{
			// The table avoids Math.Pow for common precisions. A negative precision falls back to
			// Math.Pow, giving a factor below 1: -1 gives 0.1, so 1234 rounds up to 1240.
			return decimals switch
			{
					0 => 1,
					1 => 10,
					2 => 100,
					3 => 1000,
					4 => 10000,
					5 => 100000,
					6 => 1000000,
					_ => Math.Pow(10, decimals)
			};
		}

		#endregion

		#region Theory...

		/// <summary>Gets whether the specified deadline has expired relative to now.</summary>
		/// <param name="provider">Time provider</param>
		/// <param name="dateInclusive">Absolute lock expiration time</param>
		/// <returns>True if the lock has expired, false if it is still valid</returns>
		public static bool HasExpired(this ITimeProvider provider, DateTime dateInclusive)
		{
			// A deadline equal to Now counts as expired. For the same Now, exactly one of
			// HasExpired and InTheFuture is true.
			return dateInclusive <= provider.Now; // <= because edge cases in unit tests
		}

		/// <summary>Tests whether the specified timestamp was more than <paramref name="age"/> ago, relative to the time provider</summary>
		/// <param name="provider">Time provider</param>
		/// <param name="ticksInclusive">Timestamp that want want to check</param>
		/// <param name="age">Maximum age that the timestamp is allowed to be</param>
		/// <returns><c>true</c> if <paramref name="ticksInclusive"/> expired, otherwise <c>false</c></returns>
		/// <example>
		/// <para><code>time.HasExpired(metadata.Timestamp, TimeSpan.FromHours(1))</code> will be <c>true</c> if the timestamp was generated more than one hour ago.</para>
		/// </example>
		public static bool HasExpired(this ITimeProvider provider, Timestamp ticksInclusive, TimeSpan age)
		{
			// The comparison is strict, so a timestamp exactly age old is not yet expired. With
			// Now at 12:00 and an age of 1h, 10:59 is expired and 11:00 is not. The timestamp must
			// come from this provider's Ticks, because ToTime interprets it in that provider's
			// units.
			return provider.ToTime(ticksInclusive) < (provider.Now - age);
		}

		/// <summary>Gets whether <param name="dateExclusive" /> is in the future, relative to now.</summary>
		/// <param name="provider">Time provider</param>
		/// <param name="dateExclusive">The date to test</param>
		/// <returns><c>true</c> if <paramref name="dateExclusive"/> is in the future, otherwise <c>false</c>.</returns>
		public static bool InTheFuture(this ITimeProvider provider, DateTime dateExclusive)
		{
			// Strict: a date equal to Now is not in the future.
			return dateExclusive > provider.Now;
		}

		/// <summary>Tests whether 'now' is between the specified date bounds</summary>
		/// <param name="provider">Time provider</param>
		/// <param name="fromInclusive">Lower bound, inclusive</param>
		/// <param name="toExclusive">Upper bound, exclusive</param>
		/// <returns><c>true</c> if <see cref="ITimeProvider.Now"/> is between the two dates</returns>
		public static bool IsBetween(this ITimeProvider provider, DateTime fromInclusive, DateTime toExclusive)
		{
			// Now is read once so both bounds test the same instant; a real clock could move
			// between two reads.
			var now = provider.Now;
			// The range is half-open, so it is always false when fromInclusive >= toExclusive.
			return now >= fromInclusive && now < toExclusive;
		}

		#endregion

		#region Age

		/// <summary>Tests whether the timestamp is older than the specified age</summary>
		/// <param name="provider">Time provider</param>
		/// <param name="ticks">Timestamp</param>
		/// <param name="age">Maximum age</param>
		/// <returns><c>true</c> if the timestamp is older than <paramref name="age"/>; otherwise, <c>false</c>.</returns>
		public static bool IsOlderThan(this ITimeProvider provider, Timestamp ticks, TimeSpan age)
		{
			// Same test as HasExpired(Timestamp, TimeSpan): a timestamp exactly age old returns
			// false.
			return provider.ToTime(ticks) < (provider.Now - age);
		}

		/// <summary>Tests whether the timestamp was generated before <paramref name="origin"/></summary>
		/// <param name="provider">Time provider</param>
		/// <param name="ticksExclusive">Timestamp</param>
		/// <param name="origin">Origin point</param>
		/// <returns><c>true</c> if the timestamp is before <paramref name="origin"/>; otherwise, <c>false</c>.</returns>
		public static bool IsBefore(this ITimeProvider provider, Timestamp ticksExclusive, DateTime origin)
		{
			// A timestamp converting exactly to origin is neither before nor after it.
			return provider.ToTime(ticksExclusive) < origin;
		}

		/// <summary>Tests whether the timestamp was generated after <paramref name="origin"/></summary>
		/// <param name="provider">Time provider</param>
		/// <param name="ticksExclusive">Timestamp</param>
		/// <param name="origin">Origin point</param>
		/// <returns><c>true</c> if the timestamp is after <paramref name="origin"/>; otherwise, <c>false</c>.</returns>
		public static bool IsAfter(this ITimeProvider provider, Timestamp ticksExclusive, DateTime origin)
		{
			return provider.ToTime(ticksExclusive) > origin;
		}

		#endregion

		#region Delay

		/// <summary>Compute a future date, given a duration (in ticks) relative to the current time</summary>
		/// <example><code>DateTime when = time.Delay(TimeSpan.TicksPerSecond)</code> == +1 second</example>
		public static DateTime Delay(this ITimeProvider provider, long ticks)
		{
			// These are TimeSpan ticks (100 ns), not raw Timestamp counter ticks.
			return provider.Delay(TimeSpan.FromTicks(ticks));
		}

		/// <summary>Compute a future date, given a duration (in milliseconds) relative to the current time</summary>
		/// <example><code>DateTime when = time.DelayMilliseconds(333.3d)</code> == +333ms</example>
		public static DateTime DelayMilliseconds(this ITimeProvider provider, double milliseconds)
		{
			// On .NET Framework, TimeSpan.FromMilliseconds rounds to the nearest whole
			// millisecond, so 333.3 gives 333 ms.
			return provider.Delay(TimeSpan.FromMilliseconds(milliseconds));
		}

		/// <summary>Compute a future date, given a duration (in seconds) relative to the current time</summary>
		/// <example><code>DateTime when = time.DelaySeconds(2.5d)</code> == +2s + 500ms</example>
		public static DateTime DelaySeconds(this ITimeProvider provider, double seconds)
		{
			// FromSeconds also rounds to the nearest millisecond; 2.5 gives exactly 2500 ms.
			return provider.Delay(TimeSpan.FromSeconds(seconds));
		}

		#endregion

		#region Time Travel...

		/// <summary>Make time advance (so that <see cref="ITimeProvider.Now"/> will be larger)</summary>
		/// <example><code>DateTime then = time.AdvanceMilliseconds(3000)</code> == +3 seconds</example>
		public static DateTime AdvanceMilliseconds(this ITimeMachineProvider provider, double milliseconds)
		{
			// Negative values move the clock backward. Sub-millisecond parts are rounded away by
			// FromMilliseconds.
			return provider.Advance(TimeSpan.FromMilliseconds(milliseconds));
		}

		/// <summary>Make time advance (so that <see cref="ITimeProvider.Now"/> will be larger)</summary>
		/// <example><code>DateTime then = time.AdvanceSeconds(3)</code> == +3 seconds</example>
		public static DateTime AdvanceSeconds(this ITimeMachineProvider provider, double seconds)
		{
			// Negative values move the clock backward. The value is rounded to the nearest
			// millisecond.
			return provider.Advance(TimeSpan.FromSeconds(seconds));
		}

		#endregion

	}

}
