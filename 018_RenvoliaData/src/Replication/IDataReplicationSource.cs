/*
 * The source side of replication. Data batches are read inside a source transaction, bad items can
 * be flagged as corrupted, and remaining data can be estimated while old data is deleted.
 * Synchronisation uses its own transaction and item metadata.
 */
namespace Renvolia.Data.Replication
{
	using System.Collections.Generic;

	public interface IDataReplicationSource : IDataReplicationEndPoint
	{ 

		IDataReplicationTransaction BeginSourceTransaction();


		List<IDataReplicationItem> GetNextDataBatch(DataReplicationContext context);

		void MarkDataAsCorrupted(DataReplicationContext context, List<IDataReplicationItem> badItems);


		/// <summary>
		/// The return type is nullable, so a source can return no estimate.
		/// </summary>
		long? EstimateRemainingData(DataReplicationContext context);
		long DeleteDataOlderThan(DataReplicationContext context);

		void ProcessPostDeleteDataOlderThan(DataReplicationContext context);


		IDataReplicationTransaction BeginSourceSynchroTransaction();

		List<IDataReplicationItem> GetSynchItemsMetadata(DataReplicationContext context);
	}
}
