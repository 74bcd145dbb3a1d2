namespace Renvolia.Data.Replication
{

	/// <summary>
	/// Pending is 0 and so the default; the failed states record which step failed.
	/// </summary>
	public enum DataTransactionState
	{
		Pending,
		Committed,
		Canceled,
		CommitFailed,
		RollbackFailed,
		Disposed
	}

}
