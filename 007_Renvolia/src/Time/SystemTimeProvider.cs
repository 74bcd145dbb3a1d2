namespace Renvolia.Time
{
	using System;
	using System.Diagnostics;
	using Renvolia.Tools;

	/// <summary>Provides access to the system clock with time expressed in local time</summary>
	/// <remarks>Attach to <see cref="DateTime.Now"/> but provides the ticks timestamp with more precision</remarks>
	[DebuggerDisplay("System, Now={Now}")]
	public sealed class SystemTimeProvider : RealTimeProvider
	{
		/// <summary>
		/// Now comes from DateTime.Now but Ticks from HiPerfTimer, so timestamps convert to local
		/// time through HiPerfTimer, not the system clock.
		/// </summary>
		public SystemTimeProvider()
			: base(
				() => DateTime.Now,
				() => new Timestamp(HiPerfTimer.Ticks),
				(t) => HiPerfTimer.ToLocalDateTime(t.Ticks)
			)
		{ }
	}

}
