namespace Renvolia.Data.Replication
{

	/// <summary>
	/// The shape of a replicated data set; Unspecified (0) is the value of an uninitialised field.
	/// </summary>
	public enum DataSetKind
	{
		/// <summary>Unspecified</summary>
		Unspecified = 0,
		/// <summary>Dimension (ideally normalized)</summary>
		Dimension = 1,
		/// <summary>Timing Dimension</summary>
		TimeDimension = 2,
		/// <summary>Chronologically-ordered data (typical fact-table)</summary>
		DataChronological = 3,
		/// <summary>Irregularly (ie: unordered) data</summary>
		DataUnordered = 4,
	}
}
