/*
 * A plain mutable struct holding a table's name, row count and storage sizes.
 */
namespace Renvolia.Data
{

	public struct SqlTableStorageInfo
	{
		public string Name;
		public long RowCount;
		public long UsedSize;
		public long DataSize;
		public long IndexSize;
	}
}
