namespace Renvolia.Mathematics.Statistics
{
	using System;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Sums the values added over a sliding window of time, in steps of <c>quanta</c>: a step older than the window is forgotten</summary>
	public sealed class RollingCounter
	{
		private readonly long[] m_steps;
		private readonly long m_quanta;
		private long m_lastStep = -1;

		public RollingCounter(TimeSpan maxRange, TimeSpan quanta)
		{
			Contract.Positive(quanta.Ticks);
			Contract.Positive(maxRange.Ticks);
			m_quanta = quanta.Ticks;
			m_steps = new long[Math.Max(1, (int) ((maxRange.Ticks + m_quanta - 1) / m_quanta))];
		}

		/// <summary>Adds <paramref name="value"/> at the time <paramref name="clock"/> (from any fixed origin)</summary>
		public void Add(TimeSpan clock, long value)
		{
			long step = clock.Ticks / m_quanta;
			lock (m_steps)
			{
				if (step > m_lastStep)
				{ // the steps between the last one and this one had nothing
					for (long s = Math.Max(m_lastStep + 1, step - m_steps.Length + 1); s <= step; s++) m_steps[s % m_steps.Length] = 0;
					m_lastStep = step;
				}
				else if (step <= m_lastStep - m_steps.Length)
				{ // older than the window
					return;
				}
				m_steps[step % m_steps.Length] += value;
			}
		}
	}
}
