/*
 * Records printer and authentication incidents, and per-timeslot counter rows for queues and
 * servers, in the statistics database, and also deletes or sums those rows. Each insert builds a
 * positional SqlInsertQuery whose trailing columns depend on DatabaseVersion, then runs it through
 * ExecuteNonQuery. Non-fatal errors are logged and then either rethrown or turned into a false or
 * 0 result. Queue counter inserts can be batched: LevelsBeginUpdate opens a shared multiple-insert
 * query, LevelsInsertQueuesCounter appends to it and flushes at s_levelsBatchThreshold, and
 * LevelsEndUpdate executes and clears it. The "Safe" entry points do nothing when the collector is
 * not ready or stats are offline.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Data.JsonDb;
using Renvolia.Data.Replication;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Logging;
using Renvolia.Web;

namespace Renvolia.Watchdoc.Statistics
{
    public partial class StatCollector
	{
		/// <summary>
		/// Builds one incident row for an authentication problem and inserts it. The column
		/// sequence is the same as in FailureInternalAddPrinter, except that user fills icnUser
		/// instead of NULL. Values are added by position with no column names, so their order must
		/// follow the Incidents table layout for the current DatabaseVersion.
		/// </summary>
		private void FailureInternalAddAuthenticationIssue(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description, string user, bool throwIfFail)
		{
			SqlInsertQuery q = this.SQLProxy.CreateInsertQuery(Tables.Incidents);

			q.FirstIsSeed = true;
			q.AddValue((int)code); // set by default
			// Schemas up to v41 get ERRCODE0 in this column and newer schemas get NULL, so the
			// column is written in both cases and the positions after it do not shift.
			if (this.DatabaseVersion <= StatDbVersion.v41_FailureCodeDefaultIsErrCode0) q.AddValue((int)Watchdoc.HAL.FailureLevel.ERRCODE0);
			else q.AddNULL(); // in some cases the coe might not be an icnFailureLevel

			// Now is read once, so the full date and the year, month, day, hour, weekday and
			// minute columns below all describe the same instant; reading it per column could
			// split them across a minute or midnight boundary.
			DateTime now = DateTime.Now;
			q.AddValue(now);

			// A null queue is accepted: the queue id and group id columns then receive null.
			q.AddValueAscii(queue != null ? queue.Id : null);
			q.AddValue(error, FIELD_docTITLE_MAX);
			q.AddValue(description);
			q.AddValue(0); // icnPrice
			q.AddValue(0); // icnPriceSplit
			q.AddValue((int)type); // icnType
			q.AddValue(user, 128); // icnUser
            q.AddNULL(); // icnAD0
            q.AddNULL(); // icnAD1
			q.AddValue(now.Year);			// icnYEAR 
			q.AddValue(now.Month);			// icnMONTH 
			q.AddValue(now.Day);			// icnDAY 
			q.AddValue(now.Hour);			// icnHOUR 
			q.AddValue((int)now.DayOfWeek);	// icnDOW 
			q.AddValue(now.Minute);			// icnMINUTE 

			// GROUP-ID is RESERVED FOR ZONES!!!
			// la zone de l'incident se fait au niveau du reporting désormais!
			q.AddValueAscii(queue != null ? queue.GroupId : null);	// group id, ie zone
			// The handling server falls back to Context.ServerId when there is no queue or the
			// queue's ServerId is null.
			q.AddValueAscii(queue?.ServerId ?? Context.ServerId); // serveur qui gère la queue

			// avant la v42, on mettait le stationNAME dans ce champ
			q.AddNULL(); // this was: [queue != null ? queue.Station : null]

			// The two replication columns exist only from v42 on; on older schemas the row ends
			// after the station column.
			if (this.DatabaseVersion >= StatDbVersion.v42_CountersDataReplication)
			{
				q.AddNULL(); // Guid for replication!
				q.AddNULL(); // Flags, ServerID for replication!
			}

			if (Sioux.IsDebug && this.IsDebugStats)
			{
				Sioux.Debug($"FailureAddAuthenticationIssue: {q}");
			}

			try
			{
				// A zero result is turned into an exception so that it goes through the same catch
				// as SQL errors: it is logged, and rethrown only when throwIfFail is set.
				long result = ExecuteNonQuery(q);
				if (result == 0) throw new Exception("L'enregistrement de la statistique du document a échoué sans provoquer d'erreur SQL!");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Fatal errors do not pass the catch filter and propagate whatever throwIfFail
				// says.
				Sioux.Error($"Failed to add an entry to the failure table ({q}) : {e.GetErrorMessage(this.SQLProxy)}");
				if (throwIfFail) throw;
			}
		}

		/// <summary>
		/// Best-effort printer incident: returns without writing when the collector is not ready or
		/// stats are offline, and passes throwIfFail false so a failed insert is only logged.
		/// </summary>
		public void FailureSafeAddPrinter(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description)
		{
			if (!IsReady || !Context.StatusFlags.StatsIsOnline)
			{ // we are down, can't do anything...
				return;
			}

			FailureInternalAddPrinter(queue, code, type, error, description, false);
		}

		/// <summary>
		/// Same row layout and error handling as the authentication variant, with icnUser left
		/// NULL.
		/// </summary>
		private void FailureInternalAddPrinter(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description, bool throwIfFail)
		{
			SqlInsertQuery q = this.SQLProxy.CreateInsertQuery(Tables.Incidents);

			q.FirstIsSeed = true;
			q.AddValue((int)code);// set by default
			if (this.DatabaseVersion <= StatDbVersion.v41_FailureCodeDefaultIsErrCode0) q.AddValue((int)Watchdoc.HAL.FailureLevel.ERRCODE0);
			else q.AddNULL(); // in some cases the coe might not be an icnFailureLevel

			DateTime now = DateTime.Now;
			q.AddValue(now);

			q.AddValueAscii(queue != null ? queue.Id : null);
			q.AddValue(error, FIELD_docTITLE_MAX);
			q.AddValue(description);
			q.AddValue(0); // icnPrice
			q.AddValue(0); // icnPriceSplit
			q.AddValue((int)type); // icnType
            q.AddNULL(); // icnUser
            q.AddNULL(); // icnAD0
            q.AddNULL(); // icnAD1

            q.AddValue(now.Year);			// icnYEAR 
			q.AddValue(now.Month);			// icnMONTH 
			q.AddValue(now.Day);			// icnDAY 
			q.AddValue(now.Hour);			// icnHOUR 
			q.AddValue((int)now.DayOfWeek);	// icnDOW 
			q.AddValue(now.Minute);			// icnMINUTE 

			// GROUP-ID is RESERVED FOR ZONES!!!
			// la zone de l'incident se fait au niveau du reporting désormais!
			q.AddValueAscii(queue != null ? queue.GroupId : null); // group id, ie zone
			q.AddValueAscii(queue?.ServerId ?? Context.ServerId); // serveur qui gère la queue

			// avant la v42, on mettait le stationNAME dans ce champ
			q.AddNULL(); // this was: [queue != null ? queue.Station : null]

			if (this.DatabaseVersion >= StatDbVersion.v42_CountersDataReplication)
			{
				q.AddNULL(); // Guid for replication!
				q.AddNULL(); // Flags, ServerID for replication!
			}

			if (Sioux.IsDebug && this.IsDebugStats)
			{
				Sioux.Debug($"FailureAddPrinter: {q}");
			}

			try
			{
				long result = ExecuteNonQuery(q);
				if (result == 0) throw new Exception("L'enregistrement de la statistique du document a échoué sans provoquer d'erreur SQL!");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error($"Failed to add an entry to the failure table ({q}) : {e.GetErrorMessage(this.SQLProxy)}");
				if (throwIfFail) throw;
			}
		}


		/// <summary>
		/// Throwing variant: there is no readiness check and throwIfFail is true, so a failed
		/// insert ends as a faulted task.
		/// </summary>
		public Task FailureAddPrinterAsync(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description, CancellationToken cancellationToken = default(CancellationToken))
		{
			return FailureInternalAddPrinterAsync(queue, code, type, error, description, throwIfFail: true, cancellationToken: cancellationToken);
		}

		/// <summary>
		/// Returns an already completed task when the collector is down; otherwise starts the
		/// non-throwing background insert.
		/// </summary>
		public Task FailureSafeAddPrinterAsync(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (!IsReady || !Context.StatusFlags.StatsIsOnline)
			{ // we are down, can't do anything...
				return Task.CompletedTask;
			}

			return FailureInternalAddPrinterAsync(queue, code, type, error, description, throwIfFail: false, cancellationToken: cancellationToken);
		}

		private Task FailureInternalAddPrinterAsync(IPrinterQueue queue, FailureCode code, FailureType type, string error, string description, bool throwIfFail, CancellationToken cancellationToken)
		{
			// The insert runs synchronously on a thread-pool thread. The token goes only to
			// Task.Run, so it can stop the work before it starts but cannot interrupt an insert
			// already running.
			return Task.Run(() => FailureInternalAddPrinter(queue, code, type, error, description, throwIfFail), cancellationToken);
		}

		/// <summary>
		/// Deletes every incident of one queue, which must be non-null and non-empty. There is no
		/// readiness check or catch here, so SQL errors reach the caller.
		/// </summary>
		public void FailureClearQueue(string queue)
		{
			Contract.NotNullOrEmpty(queue, "queue");

			SqlDeleteQuery query = this.SQLProxy.CreateDeleteQuery(Tables.Incidents);
			query.AddWhereEQ("incQUEUE", queue, true);

			if (Sioux.IsDebug && this.IsDebugStats)
			{
				Sioux.Debug($"FailureClearQueue: {query}");
			}

			ExecuteNonQuery(query);
		}

		/// <summary>
		/// Each filter is optional: an empty queue, DateTime.MinValue for date_from and
		/// DateTime.MaxValue for date_to each drop their condition. Called with (null, MinValue,
		/// MaxValue), the delete has no WHERE clause and removes all incident rows.
		/// </summary>
		public void FailureClearByDate(string queue, DateTime date_from, DateTime date_to)
		{
			SqlDeleteQuery query = SQLProxy.CreateDeleteQuery(Tables.Incidents);

			if (!string.IsNullOrEmpty(queue))
			{
				query.AddWhereEQ("incQUEUE", queue, ascii: true);
			}

			if (date_from != DateTime.MinValue)
			{
				query.AddWhereGE("incDATE", date_from);
			}

			if (date_to != DateTime.MaxValue)
			{
				// The upper bound uses date_to after Time2359(), not date_to as given.
				query.AddWhereLE("incDATE", date_to.Time2359());
			}

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug($"FailureClearByDate: {query}");
			}

			ExecuteNonQuery(query);
		}

		#region Levels/Counters/Counters stuff...

		/// <summary>
		/// True between LevelsBeginUpdate and LevelsEndUpdate; LevelsInsertQueuesCounter reads it
		/// to choose queueing over immediate execution.
		/// </summary>
		public bool LevelsIsBatch
		{
			get { return s_levelsBatchMode; }
		}

		/// <summary>
		/// Starts a queue-counter batch. A second call while batching returns early and keeps the
		/// pending queries instead of replacing them.
		/// </summary>
		public void LevelsBeginUpdate()
		{
			if (s_levelsBatchMode) return;

			s_levelsBatchMode = true;
			s_levelsQueuesQueries = SQLProxy.CreateMultipleInsertQuery(Tables.QueuesCounters);
		}

		/// <summary>
		/// Executes the pending batch, if any, and leaves batch mode. Returns true when not
		/// batching, when the batch was empty or ran, and also when the collector is not ready;
		/// returns false only when execution raised a non-fatal error.
		/// </summary>
		public bool LevelsEndUpdate()
		{
			if (!s_levelsBatchMode) return true; // not batching, rien a faire!

			// This early return comes before the try, so the finally does not run: batch mode and
			// the pending queries are kept for a later call.
			if (!IsReady)
			{
				Sioux.Warning($"The SQL server seems to be down! Will keep the datalogger data in cache until next time...");
				return true;
			}

			try
			{
				if (s_levelsQueuesQueries.Count > 0)
				{
					ExecuteNonQuery(s_levelsQueuesQueries);
				}
				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error($"Batch LevelsEndUpdate() : {e.GetErrorMessage(this.SQLProxy)}");
				return false;
			}
			finally
			{
				// After an attempt, whether it succeeded or not, the batch is dropped, so queries
				// from a failed execution are not retried.
				s_levelsBatchMode = false;
				s_levelsQueuesQueries = null;
			}
		}

		/// <summary>
		/// Flushes once the batch holds at least s_levelsBatchThreshold queries, then reopens an
		/// empty batch. Example: with a threshold of 100 and 100 queued rows, LevelsEndUpdate runs
		/// them, the finally calls LevelsBeginUpdate, and the next insert starts the new batch at
		/// count 1. If the server is not ready, LevelsEndUpdate leaves batch mode on, so
		/// LevelsBeginUpdate returns at once and the 100 rows stay queued.
		/// </summary>
		public bool LevelsFlushIfNeeded()
		{
			if (!s_levelsBatchMode) return true;
			if (s_levelsQueuesQueries.Count < s_levelsBatchThreshold) return true;

			try
			{
				// A false from LevelsEndUpdate is returned to the caller, but only after the
				// finally has reopened a fresh batch.
				if (!LevelsEndUpdate()) return false;
			}
			finally
			{
				LevelsBeginUpdate();
			}
			return true;
		}

		/// <summary>
		/// Writes one counter row for a queue at the slot's date, value and level, either at once
		/// or into the open batch. Returns false before any check when not ready or read-only; only
		/// after that are an empty slot, null counters, or a null ServerId, QueueId or QueueGroupId
		/// rejected with exceptions.
		/// </summary>
		public bool LevelsInsertQueuesCounter(Timeslot slot, HALQueuesCounters counters)
		{
			if (!IsReady || IsReadOnly)
			{ // no sql server!
				return false;
			}

			if (slot.IsEmpty) throw new ArgumentException("Slot cannot be empty", "slot");

			Contract.NotNull(counters, "counters");
			if (counters.ServerId == null) throw new ArgumentException("serverId");
			if (counters.QueueId == null) throw new ArgumentException("queueId");
			if (counters.QueueGroupId == null) throw new ArgumentException("queueGroupId");

			var query = this.SQLProxy.CreateInsertQuery(Tables.QueuesCounters);

			query.AddValue(slot.Date);
			query.AddValue(slot.Value);
			query.AddValue((int)slot.Level);
			query.AddValueAscii(counters.ServerId);
			query.AddValueAscii(counters.QueueId);
			query.AddValueAscii(counters.QueueGroupId);
			query.AddValue(counters.HasSnmp);

			// Optional counters from here on are each passed to AddValueOrNULL together with the
			// sentinel for their type: -1, -1L or TimeSpan.MinValue.
			query.AddValueOrNULL(counters.Uptime, TimeSpan.MinValue); // the value is actually an INT representing uptime in seconds.

			query.AddValueOrNULL(counters.NetworkInbound,  -1L);
			query.AddValueOrNULL(counters.NetworkOutbound, -1L);

			// PingTime goes through LevelsGetAsMilliseconds with a flag that is true for schemas
			// up to v41.
			query.AddValue(LevelsGetAsMilliseconds(counters.PingTime, this.DatabaseVersion <= StatDbVersion.v41_FailureCodeDefaultIsErrCode0));

			query.AddValueOrNULL(counters.PacketLoss, -1);
			query.AddValueOrNULL(counters.StorageFree, -1L);

			query.AddValueOrNULL(counters.JobsQueued, -1);
			query.AddValueOrNULL(counters.PagesQueued, -1);

			query.AddValueOrNULL(counters.CounterTotal,      -1);
			query.AddValueOrNULL(counters.CounterMono,       -1);
			query.AddValueOrNULL(counters.CounterColor,      -1);
			query.AddValueOrNULL(counters.CounterDuplexSheets, -1);

			query.AddValueOrNULL(counters.CounterA4, -1);
			query.AddValueOrNULL(counters.CounterA3, -1);

			query.AddValueOrNULL(counters.CounterPrint, -1);
			query.AddValueOrNULL(counters.CounterCopy, -1);
			query.AddValueOrNULL(counters.CounterScan, -1);
			query.AddValueOrNULL(counters.CounterFax, -1);

			query.AddValueOrNULL(counters.CounterPrintMono, -1);
			query.AddValueOrNULL(counters.CounterPrintColor, -1);

			query.AddValueOrNULL(counters.CounterCopyMono, -1);
			query.AddValueOrNULL(counters.CounterCopyColor, -1);

			query.AddValueOrNULL(counters.CounterSession, -1);

			query.AddValueOrNULL(counters.StatusUnreachable, TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusError,       TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusOffline,     TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusPaused,      TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusPowerSave,   TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusReady,       TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusWarmingUp,   TimeSpan.MinValue);
			query.AddValueOrNULL(counters.StatusProcessing,  TimeSpan.MinValue);

			query.AddValueOrNULL(counters.SupplyTonerBlack,      -1);
			query.AddValueOrNULL(counters.SupplyTonerCyan,       -1);
			query.AddValueOrNULL(counters.SupplyTonerMagenta,    -1);
			query.AddValueOrNULL(counters.SupplyTonerYellow,     -1);
			query.AddValueOrNULL(counters.SupplyDrumBlack,       -1);
			query.AddValueOrNULL(counters.SupplyDrumCyan,        -1);
			query.AddValueOrNULL(counters.SupplyDrumMagenta,     -1);
			query.AddValueOrNULL(counters.SupplyDrumYellow,      -1);
			query.AddValueOrNULL(counters.SupplyFuser,           -1);
			query.AddValueOrNULL(counters.SupplyTransfer,        -1);
			query.AddValueOrNULL(counters.SupplyWaste,           -1);
			query.AddValueOrNULL(counters.SupplyStaples,         -1);
			query.AddValueOrNULL(counters.InputTray1, -1);
			query.AddValueOrNULL(counters.InputTray2, -1);
			query.AddValueOrNULL(counters.InputTray3, -1);
			query.AddValueOrNULL(counters.InputTray4, -1);
			query.AddValueOrNULL(counters.InputManual, -1);
			query.AddValueOrNULL(counters.InputOther, -1);
			query.AddValueOrNULL(counters.OutputBin1, -1);
			query.AddValueOrNULL(counters.OutputBin2, -1);
			query.AddValueOrNULL(counters.OutputOther, -1);

			query.AddValueOrNULL(counters.CoverageAvg,     -1);
			query.AddValueOrNULL(counters.CoverageBlack,   -1);
			query.AddValueOrNULL(counters.CoverageCyan,    -1);
			query.AddValueOrNULL(counters.CoverageMagenta, -1);
			query.AddValueOrNULL(counters.CoverageYellow,  -1);

			// Counter rows get a single replication column here, whereas incident rows get two
			// NULLs.
			if (this.DatabaseVersion >= StatDbVersion.v42_CountersDataReplication)
			{
				// Levels below Archive get the StillAlive flag; Archive gets NULL.
				if (slot.Level < PrecisionLevel.Archive)
				{
					// les données de mesure ont des champs MovedGuid a NULL, Flags int à 0
					query.AddValue(DataReplicationManager.MovedFlags.StillAlive);
				}
				else
				{
					query.AddNULL();
				}
			}

			// Each newer schema version appends its columns at the end, so a v60 schema receives
			// the v42, v51 and v60 columns in that order.
			if (this.DatabaseVersion >= StatDbVersion.v51_DataCollector)
			{
				query.AddValueAscii(counters.IpAddress);
				query.AddValue(counters.CounterColorLow);
				query.AddValue(counters.CounterColorMedium);
				query.AddValue(counters.CounterColorHigh);
				query.AddValue(counters.CounterExtra1);
				query.AddValue(counters.CounterExtra2);
			}

			if (this.DatabaseVersion >= StatDbVersion.v60_MoreCounters)
			{
				query.AddValueAscii(counters.Serial);
				query.AddValueAscii(counters.MacAddress);

				// The ?? -1 maps a missing counter to the sentinel, so a null value and -1 take
				// the same path through AddValueOrNULL.
				query.AddValueOrNULL(counters.cntSHEETSSMALLTOTAL ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLTOTALBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLTOTALCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLIMPRESSIONBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLIMPRESSIONCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLCOPYBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLCOPYCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLFAXINBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSSMALLFAXINCOLOR ?? -1, -1);

				query.AddValueOrNULL(counters.cntSHEETSLARGETOTAL ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGETOTALBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGETOTALCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGEIMPRESSIONBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGEIMPRESSIONCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGECOPYBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGECOPYCOLOR ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGEFAXINBLACK ?? -1, -1);
				query.AddValueOrNULL(counters.cntSHEETSLARGEFAXINCOLOR ?? -1, -1);
			}

			// version? non je le fait pas!

			if (this.LevelsIsBatch)
			{ // in batch-mode, will execute-on-demand
				// In batch mode the method returns true once the query is queued. The flush result
				// is not checked here, and a failed flush is only logged by LevelsEndUpdate.
				if (Sioux.IsDebug && this.IsDebugLogger) Sioux.Debug($"LevelsInsertQueuesCounter('{counters.QueueId}', {slot}): (queueing) {query}");
				this.s_levelsQueuesQueries.Add(query);
				LevelsFlushIfNeeded();
			}
			else
			{
				if (Sioux.IsDebug && this.IsDebugLogger) Sioux.Debug($"LevelsInsertQueuesCounter('{counters.QueueId}', {slot}): (execute) {query}");
				try
				{
					// Outside batch mode, a non-fatal error is logged and turned into false.
					ExecuteNonQuery(query);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"LevelsInsertQueuesCounter('{counters.QueueId}', {slot}): {e.GetErrorMessage(this.SQLProxy)}");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Inserts one server counter row and executes it at once; server rows are never batched.
		/// serverId is checked before readiness, so a null id throws even when offline, while an
		/// empty slot throws only when the database is ready and writable. Every value is written
		/// as given, with no sentinel pairing as in the queue counters.
		/// </summary>
		public bool LevelsInsertServerCounter(
			string serverId,
			Timeslot slot,
			long srvMemory,
			TimeSpan srvUptime,
			int srvSqlQueries,
			int srvDocsSpooled,
			int srvPagesSpooled,
			int srvDocsPrinted,
			int srvPagesPrinted,
			int srvDocsDeleted,
			int srvPagesDeleted,
			int srvStations,
			long srvSpoolDiskFree,
			long srvFreeMemory,
			int srvLoadAverage,
			int srvQueueJobs,
			string srvVersion,
			int srvNumQueues, int srvNumFIR, int srvNumFIL, int srvNumWES,
			int srvWatchdocLoadAverage, int srvSpoolerLoadAverage, int srvSqlLoadAverage, int srvLdapLoadAverage,
			int srvPrintApiCalls, long srvPrintApiSizeIn, long srvPrintApiSizeOut, int srvPrintApiDistinctUsers, int srvPrintApiDistinctDevices, int srvPrintApiOutdatedClients,
			int srvWesAuth,
			string srvExtra1, string srvExtra2, float srvExtra3
		)
		{
			Contract.NotNull(serverId, "serverId");

			if (!IsReady || IsReadOnly)
			{ // no sql server!
				return false;
			}

			if (slot.IsEmpty) throw new ArgumentException("Slot cannot be empty", "slot");

			var query = SQLProxy.CreateInsertQuery(Tables.ServerCounters);

			query.AddValue(slot.Date);
			query.AddValue(slot.Value);
			query.AddValue((int)slot.Level);
			query.AddValue(serverId);

			query.AddValue(srvMemory);
			query.AddValue(srvUptime);
			query.AddValue(srvSqlQueries);
			query.AddValue(srvDocsSpooled);
			query.AddValue(srvPagesSpooled);
			query.AddValue(srvDocsPrinted);
			query.AddValue(srvPagesPrinted);
			query.AddValue(srvDocsDeleted);
			query.AddValue(srvPagesDeleted);
			query.AddValue(srvStations);
			query.AddValue(srvSpoolDiskFree);
			query.AddValue(srvFreeMemory);
			query.AddValue(srvLoadAverage);
			query.AddValue(srvQueueJobs);

			if (this.DatabaseVersion >= StatDbVersion.v42_CountersDataReplication)
			{
				if (slot.Level < PrecisionLevel.Archive)
				{
					// les données de mesure ont des champs MovedGuid a NULL, Flags int à 0
					query.AddValue(DataReplicationManager.MovedFlags.StillAlive);
				}
				else
				{
					query.AddNULL();
				}
			}

			// The v51 and v60 blocks follow the same append-only order; the string and float
			// extras are written only for v60 schemas.
			if (this.DatabaseVersion >= StatDbVersion.v51_DataCollector)
			{
				query.AddValue(srvVersion);

				query.AddValue(srvNumQueues);
				query.AddValue(srvNumFIR);
				query.AddValue(srvNumFIL);
				query.AddValue(srvNumWES);

				query.AddValue(srvWatchdocLoadAverage);
				query.AddValue(srvSpoolerLoadAverage);
				query.AddValue(srvSqlLoadAverage);
				query.AddValue(srvLdapLoadAverage);
			}

			if (this.DatabaseVersion >= StatDbVersion.v60_MoreCounters)
			{
				query.AddValue(srvPrintApiCalls);
				query.AddValue(srvPrintApiSizeIn);
				query.AddValue(srvPrintApiSizeOut);
				query.AddValue(srvPrintApiDistinctUsers);
				query.AddValue(srvPrintApiDistinctDevices);
				query.AddValue(srvPrintApiOutdatedClients);

				query.AddValue(srvWesAuth);

				query.AddValue(srvExtra1);
				query.AddValue(srvExtra2);
				query.AddValue(srvExtra3);
			}
			
			if (Sioux.IsDebug && this.IsDebugLogger) Sioux.Debug($"LevelsInsertServerCounter('{serverId}', {slot}): {query}");
			try
			{
				ExecuteNonQuery(query);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error($"LevelsInsertServerCounter('{serverId}', {slot}) : {e.GetErrorMessage(this.SQLProxy)}");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Deletes one server's counter rows, optionally for one queue, in a timeslot range at a
		/// single level. Either bound may be empty but not both, so one call cannot clear a whole
		/// table. The level comes from from, or from to when from is empty. Example: with from
		/// empty and to at value 500 and level L, rows with cntTIMESLOT ≤ 500 and cntLEVEL = L are
		/// removed. Returns ExecuteNonQuery's result.
		/// </summary>
		private int LevelsCleanUp(string tableName, string serverId, string queueId, Timeslot from, Timeslot to)
		{
			if (from.IsEmpty && to.IsEmpty) throw new InvalidOperationException("Cannot delete EVERYTHING in the database!!! Please check the from & to parameters");

			var query = SQLProxy.CreateDeleteQuery(tableName);

			if (!from.IsEmpty) query.AddWhereGE("cntTIMESLOT", from.Value);
			if (!to.IsEmpty) query.AddWhereLE("cntTIMESLOT", to.Value);
			query.AddWhereEQ("cntLEVEL", (int)(from.IsEmpty ? to.Level : from.Level));
			query.AddWhereEQ("cntSERVER", serverId, ascii: true);
			if (!string.IsNullOrEmpty(queueId)) query.AddWhereEQ("cntQUEUE", queueId, ascii: true);

			if (Sioux.IsDebug && IsDebugLogger) Sioux.Debug($"LevelsCleanUp({tableName}, {serverId}, {queueId}, {from}, {to}): {query}");

			return ExecuteNonQuery(query);
		}

		/// <summary>
		/// Any non-fatal error, including the guard against two empty bounds, gives 0 without
		/// logging, so 0 means either nothing was deleted or the call failed.
		/// </summary>
		public int LevelsCleanUpServer(string serverId, Timeslot from, Timeslot to)
		{
			try
			{
				return LevelsCleanUp(Tables.ServerCounters, serverId, null, from, to);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return 0;
			}
		}

		/// <summary>
		/// Queue variant: a null or empty queueId clears the counters of every queue on the server
		/// within the range.
		/// </summary>
		public int LevelsCleanUpQueues(string serverId, string queueId, Timeslot from, Timeslot to)
		{
			try
			{
				return LevelsCleanUp(Tables.QueuesCounters, serverId, queueId, from, to);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return 0;
			}
		}

		/// <summary>
		/// Delegates to LevelsSum with no queue or group. A non-fatal failure yields false and is
		/// logged with the full exception when IsLikelyBug holds, otherwise with the type name and
		/// message only.
		/// </summary>
		public bool LevelsSumServer(string serverId, Timeslot slot)
		{
			try
			{
				return LevelsSum(Tables.ServerCounters, serverId, null, null, slot);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e.IsLikelyBug())
				{
					Sioux.Warning($"LevelsSumServer failed(serverId={serverId},timeSlot={slot})", e);
				}
				else
				{
					Sioux.Warning($"LevelsSumServer failed(serverId={serverId},timeSlot={slot}): [{e.GetType().Name}] {e.Message}");
				}
				return false;
			}
		}

		/// <summary>
		/// Same as the server variant but for queue counters, except that the failure warning is
		/// written only in verbose mode.
		/// </summary>
		public bool LevelsSumQueues(string serverId, string queueId, string queueGroupId, Timeslot slot)
		{
			try
			{
				return LevelsSum(Tables.QueuesCounters, serverId, queueId, queueGroupId, slot);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsVerbose) Sioux.Warning($"LevelsSumQueues(serverId=" + serverId + ",queueId=" + queueId + ",timeSlot=" + slot.ToString() + ") failed: " + e.Message);
				return false;
			}
		}
		#endregion

	}
}
