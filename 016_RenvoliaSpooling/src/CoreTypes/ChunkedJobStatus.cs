namespace Renvolia.Spooling.CoreTypes
{
	/// <summary>
	/// Created is 0, so a zero-initialised status means no chunks have arrived. Numeric order is
	/// not progress order: Queued (5) ranks above Error and Missing.
	/// </summary>
	public enum ChunkedJobStatus
	{
		/// <summary>Initial state (zero chunks have arrived)</summary>
		Created = 0,
		/// <summary>The client (or device) has sent partial data, but not all chunks have arrived yet</summary>
		Partial = 1,
		/// <summary>All chunks have arrived, but the job hasn't been queued yet</summary>
		Complete = 2,
		/// <summary>The job has errored out (client disconnected, device sent unexpected error, ...)</summary>
		Error = 3,
		/// <summary>The job is missing, or has already been disposed (or is the wrong session!)</summary>
		Missing = 4,
		/// <summary>The action was successful, and the job has been queued for printing</summary>
		Queued = 5,
		/// <summary>Used by UniversalQueue</summary>
		Aborted = 6,
		/// <summary>Used by UniversalQueue</summary>
		Expired = 7,
		/// <summary>Used by UniversalQueue</summary>
		Pending = 8,
		/// <summary>Used by UniversalQueue</summary>
		Pulled = 9,
	};
}
