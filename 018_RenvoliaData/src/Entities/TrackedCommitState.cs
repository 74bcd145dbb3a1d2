namespace Renvolia.Data.Entities
{

	/// <summary>
	/// Tracks how far a commit has moved through the scheduled, pending, processing and failed
	/// queues.
	/// </summary>
	internal enum TrackedCommitState
	{
		/// <summary>Not started</summary>
		None = 0,
		/// <summary>Sheduled for commit</summary>
		Scheduled,
		/// <summary>In the process pending queue</summary>
		Pending,
		/// <summary>In the process processing queue</summary>
		Processing,
		/// <summary>In the process failed queue</summary>
		Failed
	}

}
