/*
 * A unit of replicated data, exposing only its What string.
 */
namespace Renvolia.Data.Replication
{

	public interface IDataReplicationItem
	{
		string What { get; }
	}
}
