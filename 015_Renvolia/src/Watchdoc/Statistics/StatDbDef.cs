namespace Renvolia.Watchdoc.Statistics
{
	/// <summary>
	/// Values are the version numbers themselves, for example 45 for Version45, with gaps between
	/// them. Numeric comparison follows version order.
	/// </summary>
	public enum StatDbVersion
	{
		Invalid = 0,
		Unknown = Invalid,
		Version41 = 41,
		Version42 = 42,
		Version45 = 45,
		Version51 = 51,
		Version52 = 52,
		Version54 = 54,
		Version60 = 60,
	}

	public enum DocumentEventsType
	{
		Invalid = 0,
		Transformation = 1,
		Redirection = 2,
		Notification = 3,
	}

	public enum DocumentEvents_Transformation
	{
		Invalid = 0,
		ColorToBW = 1,
		SimplexToDuplex = 2,
		DuplexToSimplex = 3,
		NumCopies = 4,
		CutPagesColor = 5,
		CutPagesMono = 6,
		Redirection = 7,
	}

	public enum FailureCode
	{
		Unknown = 0,
		InvalidJob = 1,
		PrinterError = 2,
		AnalyzeError = 3,
		SystemError = 4,
		JobError = 5,
	}

	public enum TransactionOperationCode
	{
		Invalid = 0,
		Payment = 1,
		Transfert = 2,
		Refund = 3,
		Gift = 4,
		Error = 5
	}
}
