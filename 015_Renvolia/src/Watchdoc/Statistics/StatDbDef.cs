/*
 * Statistics database schema versions, and the codes for document events, transformations,
 * failures and transactions.
 */
namespace Renvolia.Watchdoc.Statistics
{
	public enum StatDbVersion
	{
		Invalid = 0,
		/// <summary>Schema 1.27, older than every version the server still reads (the transformation volumetry needs it)</summary>
		V1_27 = 27,
		/// <summary>
		/// Values equal schema numbers, so an ordering test such as version &gt;= Version42
		/// compares schema levels.
		/// </summary>
		Version41 = 41,
		Version42 = 42,
		Version45 = 45,
		Version51 = 51,
		Version52 = 52,
		Version54 = 54,
		Version60 = 60,

		// the statistics code also names each version by the schema change it brought
		Unknown = Invalid,
		/// <summary>
		/// Aliases share values, so a switch can name only one of them per value, and ToString on a
		/// shared value may return any of its names.
		/// </summary>
		VersionUnknown = Invalid,
		v41_FailureCodeDefaultIsErrCode0 = Version41,
		V42 = Version42,
		v1_42_docNewStats = Version42,
		v42_CountersDataReplication = Version42,
		DS35NETSTANDARD = Version42,
		V51 = Version51,
		v1_51_docNewTimePrinting = Version51,
		v51_DataCollector = Version51,
		V54 = Version54,
		V5_4 = Version54,
		v1_54_docCompleted = Version54,
		V60 = Version60,
		v1_60_docAddLarge = Version60,
		v60_MoreCounters = Version60,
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

	/// <summary>
	/// Unknown is zero, so an unset FailureCode reads as Unknown.
	/// </summary>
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
