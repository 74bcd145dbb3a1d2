namespace Renvolia.Time.Testing
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>Time provider that can be controlled explicitly</summary>
	/// <remarks>Virtual clock that can be changed by the calling code</remarks>
	[DebuggerDisplay("Manual, Now={" + nameof(m_now) + "} (+{" + nameof(m_now) + ".Subtract(m_origin)}), Origin={" + nameof(m_origin) + "}")]
	public class ManualTimeProvider : ITimeMachineProvider
	{
		/// <summary>
		/// Fixed for the provider's lifetime. Reset, Set(TimeSpan) and RelativeTime all measure
		/// from it.
		/// </summary>
		private readonly DateTime m_origin;
		private DateTime m_now;

		/// <summary>
		/// Local time is captured once. The clock stays still until Set or Advance is called.
		/// </summary>
		public ManualTimeProvider()
			: this(DateTime.Now)
		{ }

		/// <summary>
		/// Origin equals the start time, so RelativeTime starts at zero.
		/// </summary>
		public ManualTimeProvider(DateTime now)
			: this(now, now)
		{ }

		/// <summary>
		/// No order is enforced between now and origin, so RelativeTime may start negative.
		/// </summary>
		public ManualTimeProvider(DateTime now, DateTime origin)
		{
			m_now = now;
			m_origin = origin;
		}

		/// <summary>Reference point of the provider</summary>
		/// <remarks>Can be used as a reference point, for example, to compute ElapsedSince</remarks>
		public DateTime Origin
		{
			get { return m_origin; }
		}

		/// <summary>Current time of the provider</summary>
		public DateTime Now
		{
			get { return m_now; }
		}

		/// <summary>Gets the time elasped since <see cref="Origin"/></summary>
		public TimeSpan RelativeTime
		{
			get { return m_now - m_origin; }
		}

		/// <summary>True, this provider is driven by code</summary>
		public bool IsVirtual
		{
			get { return true; }
		}

		/// <summary>Compute a future (absolute time) date, given a duration relative to the current time</summary>
		/// <example><code>DateTime when = time.Delay(TimeSpan.FromSeconds(1))</code> == +1 second</example>
		public DateTime Delay(TimeSpan offset)
		{
			return m_now.Add(offset);
		}

		/// <summary>Compute the amount of time remaining until the specified date</summary>
		/// <example><code>Assert.That(time.RemainingUntil(time.Now + TimeSpan.FromSeconds(1))) == TimeSpan.FromSeconds(1)</code></example>
		public TimeSpan RemainingUntil(DateTime date)
		{
			return date - m_now;
		}

		/// <summary>Compute the amount of time that has ellapsed since the specified date</summary>
		/// <example><code>Assert.That(time.ElapsedSince(time.Now - TimeSpan.FromSeconds(1))) == TimeSpan.FromSeconds(1)</code></example>
		public TimeSpan ElapsedSince(DateTime date)
		{
			return m_now - date;
		}

		/// <summary>Sets the absolute current time</summary>
		/// <param name="now">Absolute time</param>
		/// <example><code>
		/// var now = new DateTime(2016, 5, 4, 3, 2, 1);
		/// Assert.That(provider.Now, Is.Not.EqualTo(now))
		/// provider.Set(now);
		/// Assert.That(provider.Now, Is.EqualTo(now)));
		/// </code></example>
		public TimeSpan Set(DateTime now)
		{
			// Returns the new offset from origin, not the previous time. With origin 10:00,
			// Set(10:05) returns 5 minutes.
			return (m_now = now) - m_origin;
		}

		/// <summary>Sets the current time, relative to its original value</summary>
		/// <param name="fromOrigin">Amount of time relative to the origin of this provider</param>
		/// <example><code>
		/// provider.Set(TimeSpan.FromSeconds(42));
		/// Assert.That(provider.Now, Is.EqualTo(provider.Origin.AddSeconds(42)));
		/// </code>
		/// </example>
		public DateTime Set(TimeSpan fromOrigin)
		{
			// Unlike Set(DateTime), this returns the new absolute time.
			return (m_now = m_origin.Add(fromOrigin));
		}

		/// <summary>Sets <see cref="Now"/> to the same value as <see cref="Origin"/></summary>
		public void Reset()
		{
			m_now = m_origin;
		}

		/// <summary>Make time advance (so that <see cref="Now"/> will be larger)</summary>
		/// <example><code>DateTime then = time.Advance(TimeSpan.FromSeconds(1))</code> == +1 second'</example>
		public DateTime Advance(TimeSpan step)
		{
			// A negative step moves back. DateTime.Add throws ArgumentOutOfRangeException when the
			// result leaves the DateTime range.
			return (m_now = m_now.Add(step));
		}

		/// <summary>Make time advance (so that <see cref="Now"/> will be larger)</summary>
		/// <example><code>DateTime then = time.Advance(TimeSpan.TicksPerSecond)</code> == +1 second'</example>
		public DateTime Advance(long ticks)
		{
			// The ticks are 100-ns DateTime ticks.
			return (m_now = m_now.AddTicks(ticks));
		}

		/// <summary>
		/// Timestamps here are Now's DateTime ticks, so ToTime(Ticks) returns exactly Now.
		/// </summary>
		public Timestamp Ticks { get { return new Timestamp(m_now.Ticks); } }

		public TimeSpan ElapsedSince(Timestamp timestamp)
		{
			// With Now at 10:00:01 and a timestamp taken at 10:00:00, this gives one second. The
			// result is negative for later timestamps.
			return TimeSpan.FromTicks(m_now.Ticks - timestamp.Ticks);
		}

		public TimeSpan ElapsedTime(Timestamp timestampDelta)
		{
			return TimeSpan.FromTicks(timestampDelta.Ticks);
		}

		/// <summary>
		/// The result always has Kind Unspecified, whatever Kind Now carries.
		/// </summary>
		public DateTime ToTime(Timestamp timestamp)
		{
			return new DateTime(timestamp.Ticks);
		}

	}

}
