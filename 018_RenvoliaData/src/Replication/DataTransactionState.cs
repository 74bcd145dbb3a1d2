namespace Renvolia.Data.Replication
{

	/// <summary>
	/// Active is 0 and so the default; the failed states record which step failed.
	/// </summary>
	public enum DataTransactionState
	{
		Active,
		Committed,
		Canceled,
		CommitFailed,
		RollbackFailed,
		Disposed
	}

}
