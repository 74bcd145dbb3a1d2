/*
 * Lists replication actions; without explicit values, Move is zero and each next member adds one.
 */
namespace Renvolia.Data.Replication
{
	public enum DataReplicationAction
	{
		Move,
		Synchronize,
		Clean,
		Erase,
		Migrate,
		Maintenance
	}
}
