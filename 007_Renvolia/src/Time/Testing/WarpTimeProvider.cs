/*
 * Wraps another ITimeProvider and scales the time elapsed since a fixed origin by a factor, so
 * clocks can run faster, slower or backward in tests; GlobalTime.Default is used when no provider
 * is given.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Time.Testing
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	[DebuggerDisplay("Warp, Now={Now}, Factor={m_factor}, Origin={m_origin}")]
	[PublicAPI]
	public sealed class WarpTimeProvider : ITimeProvider
	{
		// Wraps the time of another provider so that it passes, or slows down according to a factor {x>1 : faster, 0<x<1 : slower, x<0 : reverse}

		private readonly ITimeProvider m_provider;
		private readonly DateTime m_origin;        
		private readonly double m_factor;

		public WarpTimeProvider(double factor, DateTime origin, ITimeProvider provider = null)
		{
			// A zero factor would freeze Now and make RemainingUntil and ElapsedSince divide by
			// zero.
			if (factor == 0) throw new ArgumentException("Time factory cannot be zero", nameof(factor));
#pragma warning disable CS0618
			m_factor = factor;
			m_origin = origin;
			m_provider = provider ?? GlobalTime.Default;
#pragma warning restore CS0618
		}

		private DateTime ComputeDate(DateTime now, long offset)
		{
			var date = m_origin;
			// Example: origin 12:00, provider at 12:10 and factor 2 give 12:20; an offset of 5
			// minutes is scaled as well, giving 12:30.
			return date.AddTicks((long) ((now.Ticks - m_origin.Ticks + offset)*m_factor));
		}

		public DateTime Now
		{
			get 
			{ return ComputeDate(m_provider.Now, 0); }
		}

		public bool IsVirtual
		{
			get { return false; }
		}

		public DateTime Delay(TimeSpan offset)
		{
			return ComputeDate(m_provider.Now, offset.Ticks);
		}

		public TimeSpan RemainingUntil(DateTime date)
		{
			// Measured against the provider's unwarped time and divided by the factor, so with
			// factor 2 a date 10 minutes ahead is reported as 5 minutes away.
			return TimeSpan.FromTicks((long)(date.Subtract(m_provider.Now).Ticks / m_factor));
		}

		public TimeSpan ElapsedSince(DateTime date)
		{
			return TimeSpan.FromTicks((long)(m_provider.Now.Subtract(date).Ticks / m_factor));
		}

		public DateTime Origin => m_origin;
		public double Factor => m_factor;

		public Timestamp Ticks => new Timestamp(this.Now.Ticks);

		public TimeSpan ElapsedSince(Timestamp timestamp) => TimeSpan.FromTicks((long) ((this.Now.Ticks - timestamp.Ticks) * this.m_factor));

		public TimeSpan ElapsedTime(Timestamp timestampDelta) => TimeSpan.FromTicks((long) (timestampDelta.Ticks * this.m_factor));

		public DateTime ToTime(Timestamp timestamp) => new DateTime(timestamp.Ticks);

	}

}
