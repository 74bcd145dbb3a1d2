/*
 * Holds shared spooler enums plus the action tokens that key the Actions link maps built by the
 * RPC controller.
 */
namespace Renvolia.Spooling
{
	public enum DocumentSource
	{
		JobStore = 0,
		FileOnDisk = 1
	}

	/// <summary>
	/// Unknown is 0, so an unset status reads as Unknown.
	/// </summary>
	public enum SpoolStatus
	{
		Unknown = 0,
		Queued = 1,
		PreparingToSend = 2,
		Sending = 3,
		Sent = 4,
		Error = 5,
		Retrying = 6,
		ErrorStored = 7,
		SenderError = 8,
		Cancelled = 9,
	}

	public enum RetryStatus
	{
		RetrySpool = 0,
		DropSpool = 1,
		StoreJob =  2,
	}

	public static class SpoolerActionTokens
	{

		/// <summary>
		/// nameof makes each value equal its field name, so CancelJob is the string "CancelJob",
		/// the same text as the controller action of that name.
		/// </summary>
		public const string CancelJob = nameof(CancelJob);
		public const string CancelQueue = nameof(CancelQueue);
		public const string PauseQueue = nameof(PauseQueue);
		public const string SetQueueOk = nameof(SetQueueOk);
		public const string PauseAllQueues = nameof(PauseAllQueues);
		public const string ResumeQueue = nameof(ResumeQueue);
		public const string ResumeAllQueues = nameof(ResumeAllQueues);

	}


}
