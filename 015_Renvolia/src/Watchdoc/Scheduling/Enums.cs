namespace Renvolia.Watchdoc.Scheduling
{
	/// <summary>
	/// Operations supported by the Watchdoc Task Scheduler
	/// </summary>
	public enum Operation
	{
		/// <summary>Does nothing</summary>
		DoNOP,

		/// <summary>Job analysium</summary>
		DoAnalyseJob,

		/// <summary>Job analysium for huge jobs</summary>
		DoAnalyseBigJob,

		/// <summary>Generates a new preview</summary>
		DoCachePreview,

		/// <summary>Unblock a job</summary>
		DoAccountingUnblockJob,

		/// <summary>Let drivers know a new job has been spooled</summary>
		DoJobSpooled,

		/// <summary>Process logs</summary>
		DoExternalLogProcessing,

		/// <summary>Crypto the job (small spools)</summary>
		DoCryptoMove,

		/// <summary>Crypto the job (big spools)</summary>
		DoCryptoMoveBigJob,

		/// <summary>
		/// The last operation. Its value is 9, one past DoCryptoMoveBigJob.
		/// </summary>
		DoCustom
	}

	/// <summary>
	/// Task priorities
	/// </summary>
	public enum Priority  // +--- currently executed tasks (lowest value)
	{                     // | +- tasks queued for particular execution point (lowest value first)
		/// <summary>
		/// A lower value means a higher priority, and TopPriority at 0 is taken first.
		/// </summary>
		TopPriority = 0,  // v v +- tasks queued to be run now (lowest value first)
		Highest = 1,      // v v v
		High = 2,         // v v v
		Normal = 3,       // v v v
		Low = 4,          // v v v
		Lowest = 5,       // v v v
	}

	public enum ResultCode
	{
		/// <summary>
		/// Queued is 0, so a default ResultCode reads as Queued.
		/// </summary>
		Queued = 0,
		Success = 1,
		Aborted = 2,
		Failed = 3,
		Skipped = 4,
		Error = 5,
	}
}
