namespace Renvolia.Time
{
	using System.Diagnostics;
	using Renvolia.Tools;

	/// <summary>Provides access to the system clock with time expressed in local time, with an high precision, though at a cost.</summary>
	/// <remarks>Provides a more precise current time than <see cref="SystemTimeProvider"/>, at a higher cost</remarks>
	[DebuggerDisplay("HiPerf, Now={Now}")]
	public sealed class HiPerfTimeProvider : RealTimeProvider
	{
		/// <summary>
		/// Now, Ticks and ToTime all come from HiPerfTimer, so ToTime(Ticks) lines up with Now.
		/// </summary>
		public HiPerfTimeProvider()
			: base(
				() => HiPerfTimer.Now,
				() => new Timestamp(HiPerfTimer.Ticks),
				(t) => HiPerfTimer.ToLocalDateTime(t.Ticks)
			)
		{ }
	}

}
