namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using Renvolia.Watchdoc.Logging;

	/// <summary>Time scales of the reports' graphs</summary>
	public static class ReportManager
	{
		/// <summary>
		/// For a graph view ("day", "week", "month" or "year"), returns the precision level of its
		/// slots, the period it covers back from its end, the offset that brings its end back onto
		/// the stored slots, and whether its end is rounded up to the next midnight.
		/// </summary>
		public static (PrecisionLevel Level, TimeSpan Period, TimeSpan Offset, bool Midnight) GetLevelsForViewPeriod(string view)
		{
			switch (view)
			{
				case "day":
					return (PrecisionLevel.Store, TimeSpan.FromDays(1), DataLoggingService.DefaultStoreQuanta, false);
				case "week":
					return (PrecisionLevel.Crunch, TimeSpan.FromDays(7), DataLoggingService.DefaultCrunchQuanta, false);
				case "month":
					return (PrecisionLevel.Archive, TimeSpan.FromDays(31), TimeSpan.Zero, true);
				case "year":
					return (PrecisionLevel.Archive, TimeSpan.FromDays(365), TimeSpan.Zero, true);
				default:
					throw new ArgumentException("Invalid view '" + view + "'", nameof(view));
			}
		}
	}
}
