namespace Renvolia.Watchdoc.Logging
{

	public enum MonitoredType
	{
		/// <summary>
		/// Null is 0, so an unset monitored type reads as Null.
		/// </summary>
		Null,
		Boolean,
		Level,
		Counter,
		ResettableCounter,
		Bandwidth,
		Percentage,
		Duration,
		State,
		MinMax,
		AverageLevel,
	}

	/// <summary>Log precision to use for a certain log entry</summary>
	public enum PrecisionLevel : int
	{
		/// <summary>Don't log</summary>
		Grab = -1,
		/// <summary>Standard mode</summary>
		Store = 0,
		/// <summary>Store in "volatile" entries</summary>
		Crunch = 1,
		/// <summary>Archive (reserved mode)</summary>
		Archive = 2,
		/// <summary>Scale of the archived counters: one slot a day (DefaultArchiveQuanta)</summary>
		Days = Archive,
		/// <summary>No counter is kept above a day: a yearly scale reads the archived ones</summary>
		Years = Archive
	}

}
