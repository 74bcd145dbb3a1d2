namespace Renvolia.Time
{
	using System;
	using Renvolia.Tools;

	/// <summary>Base implementation of a time provider for real clocks</summary>
	public abstract class RealTimeProvider : ITimeProvider
	{

		/// <summary>
		/// The delegates are invoked on every access; no value is cached between calls.
		/// </summary>
		private readonly Func<DateTime> m_source;
		private readonly Func<Timestamp> m_ticksSource;
		private readonly Func<Timestamp, DateTime> m_ticksConverter;

		protected RealTimeProvider(Func<DateTime> timeSource, Func<Timestamp> ticksSource, Func<Timestamp, DateTime> ticksConverter)
		{
			m_source = timeSource;
			m_ticksSource = ticksSource;
			m_ticksConverter = ticksConverter;
		}

		/// <summary>Current time of the clock</summary>
		public DateTime Now
		{
			get { return m_source(); }
		}

		/// <summary>False, this provider uses the system clock</summary>
		public bool IsVirtual
		{
			get { return false; }
		}

		/// <summary>Compute a future (absolute time) date, given a duration relative to the current time</summary>
		/// <example><code>DateTime when = time.Delay(TimeSpan.FromSeconds(1))</code> == +1 second</example>
		public DateTime Delay(TimeSpan offset)
		{
			// The source is read once per call, so two Delay calls with the same offset can return
			// different dates.
			return m_source().Add(offset);
		}

		/// <summary>Compute the amount of time remaining until the specified date</summary>
		/// <example><code>Assert.That(time.RemainingUntil(time.Now + TimeSpan.FromSeconds(1))) == TimeSpan.FromSeconds(1)</code></example>
		public TimeSpan RemainingUntil(DateTime date)
		{
			// The result is negative once date has passed.
			return date.Subtract(m_source());
		}

		/// <summary>Compute the amount of time that has ellapsed since the specified date</summary>
		/// <example><code>Assert.That(time.ElapsedSince(time.Now - TimeSpan.FromSeconds(1))) == TimeSpan.FromSeconds(1)</code></example>
		public TimeSpan ElapsedSince(DateTime date)
		{
			return m_source().Subtract(date);
		}

		/// <summary>Current value of timestamp counter</summary>
		public Timestamp Ticks { get { return m_ticksSource(); } }

		/// <summary>Compute the amount of time that has ellapsed since the specified timestamp</summary>
		public TimeSpan ElapsedSince(Timestamp timestamp)
		{
			// Both timestamp durations always go through HiPerfTimer, whatever ticksSource is, so
			// Ticks must yield HiPerfTimer counts, as all three subclasses do.
			return HiPerfTimer.GetElapsedTimeSince(timestamp.Ticks);
		}

		/// <summary>Compute the amount of time held by a number of timestamp counter ticks</summary>
		public TimeSpan ElapsedTime(Timestamp timestampDelta)
		{
			return HiPerfTimer.GetDuration(timestampDelta.Ticks);
		}

		/// <summary>
		/// This uses the subclass converter, which returns local time for System and HiPerf and UTC
		/// for SystemUtc.
		/// </summary>
		public DateTime ToTime(Timestamp timestamp)
		{
			return m_ticksConverter(timestamp);
		}


	}

}
