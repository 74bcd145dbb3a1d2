namespace Renvolia.Data.Replication
{

	/// <summary>
	/// How rows that depend on replicated data are handled; Discard (0) is the default.
	/// </summary>
	public enum DataReplicationCopyMode
	{
		/// <summary>Discard all dependent data rows</summary>
		Discard = 0,
		/// <summary>Cascade dependent data rows</summary>
		Copy = 1,
		/// <summary>Recompute dependent data</summary>
		Recompute = 2,

		// the statistics end points of each version name the copy of dependent rows in their own words
		Import = Copy,
		Replicate = Copy,
		CreateData = Copy,
		Migrate = Copy,
		Requested = Copy,
		Incremental = Copy,
	}
}
