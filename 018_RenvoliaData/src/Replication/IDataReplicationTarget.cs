/*
 * The target side of replication. Data batches are inserted inside a target transaction,
 * synchronisation has separate compare and insert steps for item batches, and the time dimension
 * can be filled between two dates.
 */
namespace Renvolia.Data.Replication
{
	using System;
	using System.Collections.Generic;

	public interface IDataReplicationTarget : IDataReplicationEndPoint
	{
		IDataReplicationTransaction BeginTargetTransaction();

		List<int> InsertDataBatch(DataReplicationContext context, List<IDataReplicationItem> data);

		IDataReplicationTransaction BeginTargetSynchroTransaction();

		List<IDataReplicationItem> CompareSynchItemsMetadata(DataReplicationContext context, List<IDataReplicationItem> items);

		void InsertSynchedItemsBatch(DataReplicationContext context, List<IDataReplicationItem> items);

		void FillTimeDimension(DataReplicationContext context, DateTime fromDate, DateTime untilDate);
	}
}
