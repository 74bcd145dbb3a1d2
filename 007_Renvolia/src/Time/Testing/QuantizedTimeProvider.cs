namespace Renvolia.Time.Testing
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>Time provider that is explicitly controlled by the calling code, and will jump by a fixed amount of time every time</summary>
	/// <remarks>Virtual clock that can be changed by the calling code</remarks>
	[DebuggerDisplay("Quantized, Now={m_now} (+{m_now.Subtract(m_origin)}), Step={" + nameof(m_step) + "}, Origin={m_origin}")]
	public sealed class QuantizedTimeProvider : ManualTimeProvider
	{
		private readonly TimeSpan m_step;

		/// <summary>
		/// The origin is DateTime.MinValue, so RelativeTime and Set(TimeSpan) measure from year 1,
		/// not from now.
		/// </summary>
		public QuantizedTimeProvider(TimeSpan timeStep)
			: this(timeStep, DateTime.Now, DateTime.MinValue)
		{ }

		public QuantizedTimeProvider(TimeSpan timeStep, DateTime now, DateTime origin)
			: base(now, origin)
		{
			m_step = timeStep;
		}

		/// <summary>Make time advance by a single step of <see cref="TimeStep"/></summary>
		public DateTime Tic()
		{
			// Uses Advance(TimeSpan), so the DateTime range limits apply.
			return this.Advance(m_step);
		}

		/// <summary>Make time advance by multiple steps of <see cref="TimeStep"/></summary>
		/// <example><code>DateTime then = time.Tics(10)</code> will be 10 times the step of this provider</example>
		public DateTime Tics(int steps)
		{
			// Steps of 0 leave the clock unchanged; negative steps move it back. A 250 ms step
			// (2,500,000 ticks) times 4 advances 1 second. The long product is not
			// overflow-checked here.
			return this.Advance(m_step.Ticks * steps);
		}

		/// <summary>Size of the step by which the time will advance by when calling <see cref="Tic"/> or <see cref="Tics"/></summary>
		public TimeSpan TimeStep
		{
			get { return m_step; }
		}
	}

}
