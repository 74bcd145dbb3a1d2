/*
 * Moves data between a replication source and target in transactional batches. It also deletes old
 * source data, synchronizes dimension tables including a generated time dimension, runs ad hoc
 * statements and finalizes migrations. Callers set Source and Target, call Prepare to connect
 * both, run one or more operations, then call Done to disconnect. Each operation builds a
 * DataReplicationContext carrying settings, converter, counters and the open transactions, and the
 * endpoint methods read that context instead of taking separate arguments. The loop methods call a
 * private per-batch method until it returns zero, checking the shared abort flag and raising
 * progress, per-batch and completion events between batches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Data.Replication
{

	public class DataReplicationManager
	{
		/// <summary>
		/// Integer markers whose summaries describe them as cell states; ReservedMarker is an
		/// offset added to a batch serial rather than a state of its own.
		/// </summary>
		public static class MovedFlags
		{
			/// <summary>Marks the cell as Moved</summary>
			public static readonly int Moved = 255;

			/// <summary>Marks the cell as Archived</summary>
			public static readonly int Archived = 254;

			/// <summary>Marks the cell as still alive</summary>
			public static readonly int StillAlive = 253;

			/// <summary>Marks the cell as Corrupted</summary>
			public static readonly int Corrupted = 252;

			/// <summary>Added to the serial of a replication batch, marks its rows until the final commit</summary>
			public static readonly int ReservedMarker = 100;
		}

		/// <summary>
		/// Logging sink shared by all instances; most calls are guarded by their level check, so
		/// the String.Format cost is skipped when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "DataReplicationManager");

		/// <summary>Source from where the data will move from</summary>
		private IDataReplicationSource m_source;

		/// <summary>Target to where the data will be moved</summary>
		private IDataReplicationTarget m_target;

		/// <summary>If true, the migration operation must be aborted</summary>
		private Boolean m_abort;

		/// <summary>Replication settings</summary>
		private DataReplicationSettings m_settings = new DataReplicationSettings();

		/// <summary>Converter used for recasting entities</summary>
		private IEntityConverter m_converter = DefaultEntityConverter.Default;

		/// <summary>
		/// Leaves Source and Target null; they must be assigned through the properties before
		/// Prepare or any operation, which throw InvalidOperationException otherwise.
		/// </summary>
		public DataReplicationManager()
		{
		}

		/// <summary>
		/// Assigns the endpoints directly, so the CanBeSource and CanBeTarget checks done by the
		/// property setters are not applied here.
		/// </summary>
		public DataReplicationManager(IDataReplicationSource source, IDataReplicationTarget target)
		{
			Contract.NotNull(source, "source");
			Contract.NotNull(target, "target");

			m_source = source;
			m_target = target;
		}

		/// <summary>Source from where the data will move from</summary>
		public IDataReplicationSource Source
		{
			get { return m_source; }
			set
			{
				Contract.NotNull(value, "value");
				// Rejects an endpoint that reports it cannot be read from; the message embeds the
				// endpoint's ToString.
				if (!value.CanBeSource) throw new ArgumentException(String.Format("Cannot read data from {0}", value), "value");
				m_source = value;
			}
		}

		/// <summary>Target to where the data will be moved</summary>
		public IDataReplicationTarget Target
		{
			get { return m_target; }
			set
			{
				Contract.NotNull(value, "value");
				// Same rule for the target side, using CanBeTarget.
				if (!value.CanBeTarget) throw new ArgumentException(String.Format("Cannot write data to {0}", value), "value");
				m_target = value;
			}
		}

		/// <summary>
		/// CreateContext hands the value current at that time to each new context, so a context
		/// built before a swap keeps the earlier settings; the per-batch profile logs read
		/// m_settings directly.
		/// </summary>
		public DataReplicationSettings Settings
		{
			get { return m_settings; }
			set
			{
				Contract.NotNull(value, "value");
				m_settings = value;
			}
		}

		/// <summary>
		/// Defaults to DefaultEntityConverter.Default and reaches entity recasting through the
		/// contexts built by CreateContext.
		/// </summary>
		public IEntityConverter Converter
		{
			get { return m_converter; }
			set
			{
				Contract.NotNull(value, "value");
				m_converter = value;
			}
		}

		#region Events...

		/// <summary>
		/// Raised after each successful batch of MoveData or MigrateData and after a successful
		/// dimension or time synchronization, but not for a batch that returned 0 early.
		/// </summary>
		public event EventHandler<DataReplicationEventArgs> DataMoved;

		/// <summary>
		/// Raised after each committed DeleteData batch, including one that deleted zero rows, but
		/// not when the first-batch estimate was zero.
		/// </summary>
		public event EventHandler<DataReplicationEventArgs> DataDeleted;

		/// <summary>
		/// Raised by the loop methods after each batch that returned a positive count, unless the
		/// abort flag stops the loop first.
		/// </summary>
		public event EventHandler<DataReplicationEventArgs> ReplicationProgressionChanged;

		/// <summary>
		/// Raised once when a loop method ends, whether the source ran dry or Abort stopped it, but
		/// not when a batch throws.
		/// </summary>
		public event EventHandler<DataReplicationEventArgs> ReplicationCompleted;

		/// <summary>
		/// Raised with the exception when a batch or synchronization throws; the exception still
		/// propagates to the caller afterwards.
		/// </summary>
		public event EventHandler<DataReplicationEventArgs> ReplicationFailed;

		#endregion

		#region Lifetime...

		/// <summary>
		/// Public so callers can build a context for the public MigrateData(context, first)
		/// overload; what, kind and action identify the data set and the kind of work for the
		/// endpoints.
		/// </summary>
		public DataReplicationContext CreateContext(string what, DataSetKind kind, DataReplicationAction action)
		{
			return new DataReplicationContext(what, kind, action, this.Settings, this.Converter);
		}

		/// <summary>Prepares the two connectors for data replication.</summary>
		/// <exception cref="System.InvalidOperationException">If Source or Target are null</exception>
		public void Prepare()
		{
			// Both endpoints must be set; the target is connected first, then the source.
			if (m_source == null) throw new InvalidOperationException("You must provide a Source end point before calling Prepare()");
			if (m_target == null) throw new InvalidOperationException("You must provide a Target end point before calling Prepare()");

			// Clears any earlier Abort or Done so the next loop runs; an Abort issued before
			// Prepare is therefore lost.
			m_abort = false;
			if (Sioux.IsVerbose) Sioux.Verbose(String.Format("Connecting to target {0} ...", m_target));
			m_target.Connect();
			if (Sioux.IsInfo) Sioux.Info(String.Format("Connected to target {0}", m_target));

			if (Sioux.IsVerbose) Sioux.Verbose(String.Format("Connecting to source {0} ...", m_source));
			try
			{
				// If the source fails to connect, the already connected target is disconnected
				// before the exception is rethrown, so a failed Prepare does not leave the target
				// connected.
				m_source.Connect();
				if (Sioux.IsInfo) Sioux.Info(String.Format("Connected to source {0}", m_source));
			}
			catch
			{
				m_target.Disconnect();
				throw;
			}
		}

		/// <summary>Ends the data replication, by disconnecting from the source and target points</summary>
		/// <remarks>Is silent and never fails</remarks>
		public void Done()
		{
			// Raising the abort flag makes any loop still running stop after its current batch;
			// Prepare clears it again.
			m_abort = true;

			// Each endpoint is disconnected in its own try block so a failure on the target does
			// not prevent disconnecting the source.
			if (m_target != null)
			{
				if (Sioux.IsDebug) Sioux.Debug(String.Format("Disconnecting from target {0} ...", m_target));
				try
				{
					m_target.Disconnect();
					if (Sioux.IsVerbose) Sioux.Verbose(String.Format("Disconnected from target {0}", m_target));
				}
				catch (Exception e)
				{
					// Errors that IsFatalError flags are rethrown; all others are only logged as
					// warnings, which is what keeps Done from failing on ordinary disconnect
					// errors.
					if (e.IsFatalError()) throw;
					if (Sioux.IsWarning) Sioux.Warning("Target disconnect failed with: [" + e.GetType().Name + "] " + e.Message);
				}
			}
			if (m_source != null)
			{
				if (Sioux.IsDebug) Sioux.Debug(String.Format("Disconnecting from source {0} ...", m_source));
				try
				{
					m_source.Disconnect();
					if (Sioux.IsVerbose) Sioux.Verbose(String.Format("Disconnected from source {0}", m_source));
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					if (Sioux.IsWarning) Sioux.Warning("Source disconnect failed with: [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		public void Abort()
		{
			// Only raises the flag; the loops test it after a batch has committed, so the batch in
			// progress finishes and keeps its rows, and ReplicationCompleted is still raised.
			m_abort = true;
		}

		#endregion

		#region Data Replication...

		#region MoveAllData / MoveData

		/// <summary>
		/// Runs MoveData over one shared context, so ItemsTotal from the first batch's estimate and
		/// the accumulated ItemsMoved carry across batches. Example: batches of 100, 100 and 50
		/// followed by a 0 return 250, with three progress events and one completion event.
		/// </summary>
		public Int64 MoveAllData(string what, DataSetKind kind)
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new System.InvalidOperationException("You must provide a Source end point before calling MoveAllData()");
			if (m_target == null) throw new System.InvalidOperationException("You must provide a Target end point before calling MoveAllData()");

			var context = CreateContext(what, kind, DataReplicationAction.Move);

			Int64 total = 0;
			Int64 moved;
			Boolean first = true;
			// Only the first call asks the source for an estimate; a zero from any batch,
			// including an empty first batch, ends the loop.
			while ((moved = MoveData(context, first)) > 0)
			{
				total += moved;
				if (m_abort)
				{
					Sioux.Warning("Data replication aborted manually");
					break;
				}
				if (this.ReplicationProgressionChanged != null) this.ReplicationProgressionChanged(this, new DataReplicationEventArgs(context, null));

				first = false;
				// Settings is read again on each pass, so a throttling change applies to the next
				// pause; a pause also follows the last non-empty batch, before the empty call that
				// ends the loop.
				TimeSpan throttling = this.Settings.Throttling;
				if (throttling > TimeSpan.Zero)
				{
					// The profile message is written only for pauses longer than two seconds.
					if (Sioux.IsProfile && throttling > TimeSpan.FromSeconds(2)) Sioux.Profile(String.Format("Throttling migration for {0:N0} sec...", throttling.TotalSeconds));
					Thread.Sleep(throttling);
				}
			}

			if (this.ReplicationCompleted != null) this.ReplicationCompleted(this, new DataReplicationEventArgs(context, null));
			return total;
		}

		public Int64 MoveData(string what, DataSetKind kind) 
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new System.InvalidOperationException("You must provide a Source end point before calling MoveData()");
			if (m_target == null) throw new System.InvalidOperationException("You must provide a Target end point before calling MoveData()");

			// Uses a fresh context, so this single batch always counts as a first batch and
			// re-estimates the remaining data.
			return MoveData(CreateContext(what, kind, DataReplicationAction.Move), true);
		}

		/// <summary>
		/// Moves one batch inside a source transaction with a nested target transaction: read
		/// items, insert into the target, commit the target, then commit the source. Returns the
		/// batch size, or 0 when the estimate is zero or the source has nothing left, in which case
		/// the source is rolled back without error and no event is raised.
		/// </summary>
		private Int64 MoveData(DataReplicationContext context, Boolean first)
		{
			Exception error = null;
			bool success = false;
			try
			{
				if (Sioux.IsProfile) Sioux.Profile(String.Format("MoveData({0}, {1}) begin: batchSize={2}", context.What, first ? "first" : "continute", m_settings.BatchSize));

				using (var srcTrans = m_source.BeginSourceTransaction())
				{
					// The endpoints find the open transactions through the context, so this
					// assignment must precede every source or target call.
					context.SourceTransaction = srcTrans;

					Int64 moved;
					try
					{
						if (first)
						{
							// A null estimate means unknown and the batch proceeds; only an
							// explicit zero short-circuits before GetNextDataBatch.
							Int64? estimated = m_source.EstimateRemainingData(context);
							if (estimated != null)
							{
								context.ItemsTotal = estimated.Value;
								if (estimated.Value == 0)
								{
									srcTrans.Rollback(isError: false);
									return 0;
								}
							}
						}

						List<IDataReplicationItem> items = m_source.GetNextDataBatch(context);
						if (items == null || items.Count == 0)
						{
							srcTrans.Rollback(isError: false);
							return 0;
						}

						if (Sioux.IsDebug && m_settings.LogAllRequests) Sioux.Debug(String.Format("Got {0:N0} items to move from {1}", items.Count, m_source));

						using (var tgtTrans = m_target.BeginTargetTransaction())
						{
							context.TargetTransaction = tgtTrans;

							try
							{
								// The target returns positions into items for rows it could not
								// insert; those items are handed back to the source within the
								// source transaction to be flagged as corrupted, instead of
								// failing the batch.
								List<int> failIndexes = m_target.InsertDataBatch(context, items);
								if (failIndexes != null && failIndexes.Count > 0)
								{
									if (context.Settings.LogAllRequests) Sioux.Warning(String.Format("Data replication failed to insert {0:N0} items out of {1:N0}", failIndexes.Count, items.Count));
									var brokenItems = new List<IDataReplicationItem>(failIndexes.Count);
									foreach (var index in failIndexes)
									{
										brokenItems.Add(items[index]);
									}
									m_source.MarkDataAsCorrupted(context, brokenItems);
								}

								if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Data insertion successfull, committing target {0}", tgtTrans));
								tgtTrans.Commit(isError: false);
								// Failed items are still counted, so moved equals the full batch
								// size. Example: 100 items with 3 failures return 100, with 3
								// items marked corrupted.
								moved = items.Count;
								context.ItemsMoved += moved;
							}
							catch (Exception ex)
							{
								// A target failure rolls back the target here and, after the
								// rethrow, the source in the outer catch, so neither side keeps
								// the batch.
								if (Sioux.IsWarning) Sioux.Warning(String.Format("Data replication failed! Rolling back target {0}", tgtTrans), ex);
								tgtTrans.Rollback(isError: true);
								throw;
							}
						}

						if (Sioux.IsDebug && m_settings.LogAllRequests) Sioux.Debug(String.Format("Committing source {0}", srcTrans));
						// The source commits after the target commit; if this commit throws, the
						// target keeps the batch while the source is rolled back.
						srcTrans.Commit(isError: false);
						if (Sioux.IsDebug && m_settings.LogAllRequests) Sioux.Debug("Both commit succeeded!");
					}
					catch
					{
						if (Sioux.IsWarning) Sioux.Warning(String.Format("Data replication failed! Rolling back source {0}", srcTrans));
						srcTrans.Rollback(isError: true);
						throw;
					}

					success = true;
					if (Sioux.IsProfile) Sioux.Profile("MoveData(" + context.What + ", " + (first ? "first" : "continute") + ") end");
					return moved;
				}
			}
			catch (Exception e)
			{
				// The exception is kept so the finally block can pass it to ReplicationFailed; an
				// early return of 0 sets neither success nor error, so no event fires.
				error = e;
				throw;
			}
			finally
			{
				if (success)
				{
					if (this.DataMoved != null) this.DataMoved(this, new DataReplicationEventArgs(context, null));
				}
				else if (error != null)
				{
					if (this.ReplicationFailed != null) this.ReplicationFailed(this, new DataReplicationEventArgs(context, error));
				}
			}
		}

		#endregion

		#region DeleteOldData

		/// <summary>
		/// Deletes old data batch by batch through DeleteData with a Clean context; DeleteOldData
		/// differs only by the Erase action and onlyReplicated being false, and the source chooses
		/// rows from the context. There is no throttling pause between batches.
		/// </summary>
		public Int64 CleanOldData(string what, DataSetKind kind, TimeSpan olderThan)
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new InvalidOperationException("You must provide a Source end point before calling CleanOldData()");
			if (m_target == null) throw new InvalidOperationException("You must provide a Target end point before calling CleanOldData()");
			// A zero olderThan is allowed and puts the threshold at the current time.
			if(olderThan < TimeSpan.Zero) throw new ArgumentOutOfRangeException("olderThan", olderThan, "You cannot delete data in the future");

			var context = CreateContext(what, kind, DataReplicationAction.Clean);
			// Computed once from local time and fixed for every batch. Example: olderThan of 30
			// days gives now minus 30 days.
			context.Threshold = DateTime.Now.Subtract(olderThan);

			Int64 total = 0;
			Int64 deleted;
			Boolean first = true;
			// The loop ends only when a batch deletes nothing or Abort is called.
			while ((deleted = DeleteData(context, first, olderThan, onlyReplicated: true)) > 0)
			{
				total += deleted;
				if (m_abort)
				{
					Sioux.Warning("Data replication aborted manually");
					break;
				}
				if (this.ReplicationProgressionChanged != null) this.ReplicationProgressionChanged(this, new DataReplicationEventArgs(context, null));

				first = false;
			}

			if (this.ReplicationCompleted != null) this.ReplicationCompleted(this, new DataReplicationEventArgs(context, null));
			return total;
		}

		public Int64 DeleteOldData(string what, DataSetKind kind, TimeSpan olderThan)
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new InvalidOperationException("You must provide a Source end point before calling DeleteOldData()");
			if (m_target == null) throw new InvalidOperationException("You must provide a Target end point before calling DeleteOldData()");
			if (olderThan < TimeSpan.Zero) throw new ArgumentOutOfRangeException("olderThan", olderThan, "You cannot delete data in the future");

			// Same loop as CleanOldData, with the Erase action.
			var context = CreateContext(what, kind, DataReplicationAction.Erase);
			context.Threshold = DateTime.Now.Subtract(olderThan);

			Int64 total = 0;
			Int64 deleted;
			Boolean first = true;
			while ((deleted = DeleteData(context, first, olderThan, onlyReplicated: false)) > 0)
			{
				total += deleted;
				if (m_abort)
				{
					Sioux.Warning("Data replication aborted manually");
					break;
				}
				if (this.ReplicationProgressionChanged != null) this.ReplicationProgressionChanged(this, new DataReplicationEventArgs(context, null));

				first = false;
			}

			if (this.ReplicationCompleted != null) this.ReplicationCompleted(this, new DataReplicationEventArgs(context, null));
			return total;
		}

		/// <summary>
		/// Runs one delete batch inside a source transaction, the source reading the cutoff from
		/// context.Threshold. Returns the rows deleted, or 0 without committing when the
		/// first-batch estimate is zero.
		/// </summary>
		private Int64 DeleteData(DataReplicationContext context, Boolean first, TimeSpan olderThan, Boolean onlyReplicated)
		{
			Exception error = null;
			bool success = false;
			try
			{
				if (Sioux.IsProfile) Sioux.Profile(String.Format("DeleteData({0}, {1}, {2}{3}) begin: batchSize={4}", context.What, first ? "first" : "continute", olderThan, onlyReplicated ? ", REPLICATED" : ", ALL", m_settings.BatchSize));

				using (var srcTrans = m_source.BeginSourceTransaction())
				{
					context.SourceTransaction = srcTrans;

					Int64 deleted;
					try
					{
						if (first)
						{
							Int64? estimated = m_source.EstimateRemainingData(context);
							if (estimated != null)
							{
								context.ItemsTotal = estimated.Value;
								if (estimated.Value == 0)
								{
									srcTrans.Rollback(isError: false);
									return 0;
								}
							}
						}

						deleted = m_source.DeleteDataOlderThan(context);

						if (deleted > 0)
						{
							// The post-delete step runs only when rows were removed, inside the
							// same transaction, so its work commits or rolls back with the
							// deletion.
							m_source.ProcessPostDeleteDataOlderThan(context);
						}

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Data cleanup successfull, committing source {0}", srcTrans));
						srcTrans.Commit(isError: false);
						// ItemsDeleted grows only after a successful commit, so a failed batch
						// leaves the counter unchanged.
						context.ItemsDeleted += deleted;
					}
					catch
					{
						if (Sioux.IsWarning) Sioux.Warning(String.Format("Data cleanup failed! Rolling back source {0}", srcTrans));
						srcTrans.Rollback(isError: true);
						throw;
					}

					success = true;
					if (Sioux.IsProfile) Sioux.Profile(String.Format("DeleteData({0}, {1}, {2}{3}) end", context.What, first ? "first" : "continute", olderThan, onlyReplicated ? ", REPLICATED" : ", ALL"));
					return deleted;
				}
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				if (success)
				{
					if (this.DataDeleted != null) this.DataDeleted(this, new DataReplicationEventArgs(context, null));
				}
				else if (error != null)
				{
					if (this.ReplicationFailed != null) this.ReplicationFailed(this, new DataReplicationEventArgs(context, error));
				}
			}
		}

		#endregion

		#region Synchronize

		/// <summary>
		/// Copies the rows of the named dimension that the target lacks, in one pass using synchro
		/// transactions rather than batches. The source supplies item metadata, the target compares
		/// it and returns what it is missing, and missingHandler turns each missing entry into the
		/// item to insert. Returns false only when the source offers nothing; returns true after a
		/// sync and also when either end cannot synchronize this dimension.
		/// </summary>
		public Boolean SynchronizeDimension(string what, Func<IDataReplicationItem, IDataReplicationItem> missingHandler)
		{
			Contract.NotNull(what, "what");
			Contract.NotNull(missingHandler, "missingHandler");
			if (m_source == null) throw new InvalidOperationException("You must provide a Source end point before calling SynchronizeDimension()");
			if (m_target == null) throw new InvalidOperationException("You must provide a Target end point before calling SynchronizeDimension()");

			// Both endpoints must support this dimension; otherwise nothing runs and only a
			// verbose message may be logged.
			if (m_target.CanSynchronizeDimension(what) && m_source.CanSynchronizeDimension(what))
			{ // only sync dimensions

				var context = CreateContext(what, DataSetKind.Dimension, DataReplicationAction.Synchronize);
				bool success = false;
				Exception error = null;
				try
				{
					if (Sioux.IsProfile) Sioux.Profile(String.Format("SynchronizeDimension({0}) begin: batchSize={1}", what, context.Settings.BatchSize));

					using (var srcTrans = m_source.BeginSourceSynchroTransaction())
					{
						context.SourceTransaction = srcTrans;

						try
						{

							List<IDataReplicationItem> list = m_source.GetSynchItemsMetadata(context);
							if (list == null || list.Count == 0)
							{
								if (Sioux.IsProfile) Sioux.Profile(String.Format("No {0} items to synch from {1}", what, m_source));
								srcTrans.Rollback(isError: false);
								return false;
							}

							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Got {0} {1} item(s) to synch from {2}", list.Count, what, m_source));
							// ItemsTotal is the size of the source list, not of the missing set.
							context.ItemsTotal = list.Count;

							using (var tgtTrans = m_target.BeginTargetSynchroTransaction())
							{
								context.TargetTransaction = tgtTrans;
								
								try
								{

									List<IDataReplicationItem> missing = m_target.CompareSynchItemsMetadata(context, list);
									if (missing != null && missing.Count > 0)
									{
										if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Target is missing {0} {1} item(s) from source", missing.Count, what));

										//make sure it is ready to be sent to the target
										var sentToTarget = new List<IDataReplicationItem>(missing.Count);
										// Null entries and entries the handler maps to null are
										// skipped, so fewer items than missing.Count may reach the
										// target.
										foreach (var extra in missing)
										{
											if (extra == null) continue;

											var item = missingHandler(extra);
											if (item == null) continue;

											sentToTarget.Add(item);
										}

										m_target.InsertSynchedItemsBatch(context, sentToTarget);

										if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Data synchronization successfull, committing target {0}", tgtTrans));
										tgtTrans.Commit(isError: true);
										// ItemsMoved is assigned, not added, and uses
										// missing.Count, which includes any skipped entries.
										context.ItemsMoved = missing.Count;

									}
									else
									{ // both ends are already in sync
										if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("Dimension '" + what + "' is aready synched between Source and Target");
										// With nothing missing the target is rolled back, yet the
										// source still commits and the method returns true with
										// DataMoved raised.
										tgtTrans.Rollback(isError: false);
									}

								}
								catch (Exception ex)
								{
									if (Sioux.IsWarning) Sioux.Warning(String.Format("Data synchronization failed! Rolling back target {0}", tgtTrans), ex);
									// A rollback failure is logged on its own so the original
									// exception, not the rollback error, is rethrown.
									try
									{
										tgtTrans.Rollback(isError: true);
									}
									catch (Exception ex2)
									{
										Sioux.Error(String.Format("Failed to rollback target {0}", tgtTrans), ex2);
									}
									throw;
								}
							}

							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Committing source {0}", srcTrans));
							srcTrans.Commit(isError: false);
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("Both commit succeeded!");

						}
						catch
						{
							if(Sioux.IsWarning) Sioux.Warning(String.Format("Data synchronization failed! Rolling back source {0}", srcTrans));
							srcTrans.Rollback(isError: true);
							throw;
						}

						success = true;
						if (Sioux.IsProfile) Sioux.Profile("SynchronizeDimension(" + what + ") end");
						return true;
					}
				}
				catch (Exception e)
				{
					error = e;
					throw;
				}
				finally
				{
					if (success)
					{
						if (this.DataMoved != null) this.DataMoved(this, new DataReplicationEventArgs(context, null));
					}
					else if (error != null)
					{
						if (this.ReplicationFailed != null) this.ReplicationFailed(this, new DataReplicationEventArgs(context, error));
					}
				}
			}
			else
			{
				if (Sioux.IsProfile && Sioux.IsVerbose) Sioux.Verbose("No '" + what + "' synchronized because either the source or the target support it");
			}
			return true;
		}

		/// <summary>
		/// 1. Finds the last time entry in the source
		/// 2. Finds the last time entry in the target
		/// 3. Insert any missing dates between (2) and (1)
		/// </summary>
		public Boolean SynchronizeTimeDimension()
		{
			if (m_source == null) throw new InvalidOperationException("You must provide a source end point before calling SynchronizeDimension()");
			if (m_target == null) throw new InvalidOperationException("You must provide a target end point before calling SynchronizeDimension()");

			// Fills the target's time dimension up to the end of the month holding the source's
			// latest entry, under the fixed data set name "time", raising the same events as the
			// other synchronizations.
			var context = CreateContext("time", DataSetKind.Dimension, DataReplicationAction.Synchronize);
			bool success = false;
			Exception error = null;
			try
			{
				if (Sioux.IsProfile) Sioux.Profile(String.Format("SynchronizeTimeDimension() begin: batchSize={0}", context.Settings.BatchSize));

				using (var srcTrans = m_source.BeginSourceSynchroTransaction())
				{
					context.SourceTransaction = srcTrans;

					try
					{
						DateTime srcMax = m_source.GetTimeDimensionMax(context);
						// MinValue from the source means it holds no time entries; nothing is
						// filled and false is returned.
						if (srcMax == DateTime.MinValue)
						{
							srcTrans.Rollback(isError: false);
							return false;
						}

						// reset to midnight
						srcMax = srcMax.Date;

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Found max date of {0} in source {1}", srcMax.ToString(CultureInfo.InvariantCulture), m_source));

						// before moving it forward to the end of the month
						srcMax = new DateTime(srcMax.Year, srcMax.Month, DateTime.DaysInMonth(srcMax.Year, srcMax.Month));

						using (var tgtTrans = m_target.BeginTargetSynchroTransaction())
						{
							context.TargetTransaction = tgtTrans;

							try
							{
								DateTime tgtMax = m_target.GetTimeDimensionMax(context);
								// MinValue stays as the marker for an empty target; any other
								// value is truncated to its date so the comparison works on days.
								if (tgtMax != DateTime.MinValue) tgtMax = tgtMax.Date;

								// When the target already reaches the month end, both transactions
								// are rolled back and false is returned without any event.
								if (tgtMax >= srcMax)
								{
									//still close enough of a match
									tgtTrans.Rollback(isError: false);
									srcTrans.Rollback(isError: false);
									return false;
								}

								if (tgtMax == DateTime.MinValue)
								{ // Empty dw : synch from beginning
									// An empty target is filled from Settings.DateEpoch; otherwise
									// filling starts the day after the target's last date.
									// Example: target ends on the 10th, source month ends on the
									// 28th, so the 11th through the 28th are filled.
									m_target.FillTimeDimension(context, context.Settings.DateEpoch, srcMax);
								}
								else
								{ // Starting after lastest one
									m_target.FillTimeDimension(context, tgtMax.AddDays(1), srcMax);
								}

								if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Time dimension synchronization successfull, committing target {0}", tgtTrans));
								tgtTrans.Commit(isError: false);
							}
							catch (Exception ex)
							{
								if (Sioux.IsWarning) Sioux.Warning(String.Format("Data synchronization failed! Rolling back target {0}", tgtTrans), ex);
								tgtTrans.Rollback(isError: true);
								throw;
							}
						}
						// The transaction references are cleared from the context once each
						// transaction has closed.
						context.TargetTransaction = null;

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Committing source {0}", srcTrans));
						srcTrans.Commit(isError: false);
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("Both commit succeeded!");
					}
					catch
					{
						if(Sioux.IsWarning) Sioux.Warning(String.Format("Time dimension synchronization failed! Rolling back source {0}", srcTrans));
						srcTrans.Rollback(isError: true);
						throw;
					}
					context.SourceTransaction = null;
					success = true;
					if (Sioux.IsProfile) Sioux.Profile("SynchronizeTimeDimension() end");
					return true;
				}
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				// ReplicationFailed fires only when an exception escapes, not on the two false
				// returns where nothing needed doing.
				if (success)
				{
					if (this.DataMoved != null) this.DataMoved(this, new DataReplicationEventArgs(context, null));
				}
				else if (error != null)
				{
					if (this.ReplicationFailed != null) this.ReplicationFailed(this, new DataReplicationEventArgs(context, error));
				}
			}
		}
		#endregion

		#region Maintenance

		/// <summary>Run a custom SQL statement on the source or the target
		/// WARNING: There is no code injection protection, be very carefull with user inputs!</summary>
		public void RunCustomStatement(String task, Boolean source, String query)
		{
			// The query goes to the chosen endpoint unchanged, in its own transaction committed
			// right after the statement; if the statement throws, Commit is skipped and the
			// transaction is left to its Dispose.
			var context = CreateContext(task, DataSetKind.Unspecified, DataReplicationAction.Maintenance);

			if (source)
			{
				using (var trans = m_source.BeginSourceTransaction())
				{
					context.SourceTransaction = trans;
					m_source.RunCustomStatement(context, query);
					trans.Commit(isError: false);
				}
			}
			else
			{
				using (var trans = m_target.BeginTargetTransaction())
				{
					context.TargetTransaction = trans;
					m_target.RunCustomStatement(context, query);
					trans.Commit(isError: false);
				}
			}
		}

		#endregion

		#region Migration...

		/// <summary>
		/// Migration de toutes les images et document contenu dans la source, par lot de batchSize
		/// C'est un coquille qui boucle sur les appel MigrateData
		/// </summary>
		public Int64 MigrateAllData(string what, DataSetKind kind)
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new System.InvalidOperationException("You must provide a Source end point before calling MigrateAllData()");
			if (m_target == null) throw new System.InvalidOperationException("You must provide a Target end point before calling MigrateAllData()");

			// Same loop as MoveAllData, with throttling and abort checks, but each batch goes
			// through MigrateData on a single shared transaction.
			var context = CreateContext(what, kind, DataReplicationAction.Migrate);

			Int64 total = 0;
			Int64 moved;
			Boolean first = true;
			while ((moved = MigrateData(context, first)) > 0)
			{
				total += moved;
				if (m_abort)
				{
					Sioux.Warning("Data migration aborted manually");
					break;
				}
				if (this.ReplicationProgressionChanged != null) this.ReplicationProgressionChanged(this, new DataReplicationEventArgs(context, null));

				first = false;
				TimeSpan throttling = this.Settings.Throttling;
				if (throttling > TimeSpan.Zero)
				{
					if (Sioux.IsProfile && throttling > TimeSpan.FromSeconds(2)) Sioux.Profile(String.Format("Throttling migration for {0:N0} sec...", throttling.TotalSeconds));
					Thread.Sleep(throttling);
				}
			}

			if (this.ReplicationCompleted != null) this.ReplicationCompleted(this, new DataReplicationEventArgs(context, null));
			return total;
		}

		/// <summary>
		/// Démarre une migration des images et document contenu dans la source, par lot de batchSize
		/// </summary>
		public Int64 MigrateData(string what, DataSetKind kind)
		{
			Contract.NotNull(what, "what");
			if (m_source == null) throw new System.InvalidOperationException("You must provide a Source end point before calling MigrateData()");
			if (m_target == null) throw new System.InvalidOperationException("You must provide a Target end point before calling MigrateData()");

			// Uses a fresh context, so this single batch always re-estimates the remaining data.
			return MigrateData(CreateContext(what, kind, DataReplicationAction.Migrate), true);
		}

		/// <summary>
		/// Migrates one batch within a single source transaction that is also installed as the
		/// target transaction, so both endpoints must work on the source's transaction and there is
		/// no separate target commit. Returns the batch size, or 0 when the estimate is zero or no
		/// items remain.
		/// </summary>
		public Int64 MigrateData(DataReplicationContext context, Boolean first)
		{
			Exception error = null;
			bool success = false;
			try
			{
				if (Sioux.IsProfile) Sioux.Profile(String.Format("MigrateData({0}, {1}) begin: batchSize={2}", context.What, first ? "first" : "continute", m_settings.BatchSize));

				var stopWatch = Stopwatch.StartNew();

				using (var trans = m_source.BeginSourceTransaction())
				{
					// transaction is shared!
					context.SourceTransaction = trans;
					context.TargetTransaction = trans;
					// Reset first, so after an empty or failed batch these read zero rather than
					// the previous batch's figures.
					context.LastBatchSize = 0;
					context.LastBatchDuration = TimeSpan.Zero;

					Int64 moved;
					try
					{
						if (first)
						{
							Int64? estimated = m_source.EstimateRemainingData(context);
							if (estimated != null)
							{
								context.ItemsTotal = estimated.Value;
								if (estimated.Value == 0)
								{
									trans.Rollback(isError: false);
									return 0;
								}
							}
						}

						List<IDataReplicationItem> items = m_source.GetNextDataBatch(context);
						if (items == null || items.Count == 0)
						{
							trans.Rollback(isError: false);
							return 0;
						}

						if (Sioux.IsDebug && m_settings.LogAllRequests) Sioux.Debug(String.Format("Got {0:N0} items to migrate from {1}", items.Count, m_source));

						List<int> failIndexes = m_target.InsertDataBatch(context, items);
						if (failIndexes != null && failIndexes.Count > 0)
						{
							if (context.Settings.LogAllRequests) Sioux.Warning(String.Format("Data migration failed to insert {0:N0} items out of {1:N0}", failIndexes.Count, items.Count));
							var brokenItems = new List<IDataReplicationItem>(failIndexes.Count);
							foreach (var index in failIndexes)
							{
								brokenItems.Add(items[index]);
							}
							// Failed positions are mapped to items and flagged through the Source
							// property in the same transaction as the inserts, so the flags and
							// the inserted rows commit together.
							this.Source.MarkDataAsCorrupted(context, brokenItems);
						}

						moved = items.Count;
						context.ItemsMoved += moved;

						if (Sioux.IsProfile && m_settings.LogAllRequests) Sioux.Profile(String.Format("Committing {0}", trans));
						trans.Commit(isError: false);
						if (Sioux.IsProfile && m_settings.LogAllRequests) Sioux.Profile("Commit succeeded!");
					}
					catch
					{
						if (Sioux.IsWarning) Sioux.Warning(String.Format("Data migration failed! Rolling back source {0}", trans));
						trans.Rollback(isError: true);
						throw;
					}

					stopWatch.Stop();
					context.LastBatchSize = moved;
					// The duration runs from before the transaction opened until after the commit,
					// so it includes both.
					context.LastBatchDuration = stopWatch.Elapsed;

					success = true;
					if (Sioux.IsProfile) Sioux.Profile("MigrateData(" + context.What + ", " + (first ? "first" : "continute") + ") end");

					return moved;
				}
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				if (success)
				{
					if (this.DataMoved != null) this.DataMoved(this, new DataReplicationEventArgs(context, null));
				}
				else if (error != null)
				{
					if (this.ReplicationFailed != null) this.ReplicationFailed(this, new DataReplicationEventArgs(context, error));
				}
			}
		}

		/// <summary>Verifie s'il reste des images et documents à migrer</summary>
		public Boolean TryFinalizeMigration()
		{
			// Asks the source how much is left under the fixed "documents-migrate" name; a null
			// estimate counts as zero. When nothing remains it sets the target's STATUS metadata
			// to READY if the target supports metadata, commits and returns true; otherwise it
			// returns false and the transaction is disposed without a commit.
			var context = CreateContext("documents-migrate", DataSetKind.DataChronological, DataReplicationAction.Migrate);
			using (var trans = m_source.BeginSourceTransaction())
			{
				context.SourceTransaction = trans;
				// The same transaction also serves as target transaction, as in MigrateData.
				context.TargetTransaction = trans;

				if (Sioux.IsInfo) Sioux.Info("Checking for remaining data to migrate...");
				Int64? remaining = this.Source.EstimateRemainingData(context);
				if (Sioux.IsProfile) Sioux.Profile(String.Format("Found {0} rows needed to be migrated", remaining));

				if (remaining.GetValueOrDefault() == 0)
				{
					// Mettre STATUS = READY, (mais pas de commit, ca sera ds le trans primaire)
					if (this.Target.CanMetadata)
					{
						if (Sioux.IsDebug) Sioux.Debug("Setting 'STATUS' metadata to 'READY'...");
						this.Target.UpdateMetadata("STATUS", "READY");
					}

					// Pas la peine de refaire data migration
					trans.Commit(isError: false);
					Sioux.Info("No more data to migrate. Database has been marked as READY.");
					return true;
				}
			}
			return false;
		}

		#endregion

		#endregion

	}

}
