namespace Renvolia.Time
{
	using System;
	using System.Diagnostics;
	using Renvolia.Tools;

	/// <summary>Provides access to the system time, with time expressed in universal time</summary>
	/// <remarks>Attach to <see cref="DateTime.UtcNow"/> but adds the ticks timestamp with more precision</remarks>
	[DebuggerDisplay("SystemUtc, Now={Now}")]
	public sealed class SystemUtcTimeProvider : RealTimeProvider
	{
		/// <summary>
		/// Same HiPerfTimer ticks as the local providers; only ToTime differs, returning UTC to
		/// match Now.
		/// </summary>
		public SystemUtcTimeProvider()
			: base(
				() => DateTime.UtcNow,
				() => new Timestamp(HiPerfTimer.Ticks),
				(t) => HiPerfTimer.ToUtcDateTime(t.Ticks)
			)
		{ }
	}

}
