/*
 * Holds one database's storage sizes and a per-table lookup, where a table that is absent or not
 * collected reads as a default entry rather than an error.
 */
namespace Renvolia.Data
{
	using System.Collections.Generic;

	public struct SqlDatabaseStorageInfo
	{
		public bool IsValid;

		public long TotalSize;
		public long UnallocatedSpace;
		public long UsedSize;

		public long DataSize;
		public long IndexSize;

		public Dictionary<string, SqlTableStorageInfo> Tables;

		public bool HasTable(string name) => this.Tables != null && this.Tables.ContainsKey(name);

		/// <summary>
		/// Returns default(SqlTableStorageInfo) when Tables is null, empty or lacks the name, since
		/// TryGetValue also writes the default on a miss.
		/// </summary>
		public SqlTableStorageInfo GetTable(string name)
		{
			var table = default(SqlTableStorageInfo);
			if (this.Tables != null && this.Tables.Count > 0)
			{
				this.Tables.TryGetValue(name, out table);
			}
			return table;
		}
	}
}
