/*
 * Runs one statistics replication at a time on a low-priority background thread, driving a
 * replication manager through a fixed series of steps. The steps are connect, optional custom SQL,
 * roles, the document, counter and incident data sets, optional cleanup and deletion by age, then
 * custom SQL and disconnect. Manager events update per-step counters and running totals, which
 * GetCurrentStatus turns into a localized progress message. Start, Abort and Stop synchronize on
 * the instance, and Run checks the shared m_aborted flag after each step so an abort takes effect
 * between steps. Once the step sequence exits, Run reports the caught exception, or null, to the
 * caller's callback.
 */
namespace Renvolia.Watchdoc.Statistics.Replication
{
	using System;
	using System.Globalization;
	using System.Threading;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Data.Replication;
	using Renvolia.Threading;

	/// <summary>Manage the transfert of data from a local DB to a remote repository</summary>
	internal class StatReplicationMonitor : IDisposable
	{
		#region Private Fields...

		/// <summary>Version SiouxSink de cette classe</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "StatReplicationMonitor");

		/// <summary>Manager in charge of running the replication process</summary>
		private DataReplicationManager m_manager;

		/// <summary>
		/// Called from Run's finally block with the fatal exception, or null on success or abort.
		/// </summary>
		private Action<Exception> m_callback;
		/// <summary>
		/// When true, Run skips refreshing the local statistics cache after the job.
		/// </summary>
		private readonly bool m_localToRemote;
		/// <summary>
		/// When true, only the "documents" data set is moved, cleaned and deleted; server counters,
		/// queue counters and incidents are skipped.
		/// </summary>
		private readonly bool m_processOnlyDocuments;

		private Thread m_thread;
		/// <summary>
		/// Set by Abort and Stop, polled by Run after every step, and cleared at the end of Run.
		/// </summary>
		private bool m_aborted;

		/// <summary>
		/// Age for CleanOldData; the cleanup pass runs only when this is set and differs from
		/// m_cleanupAllData.
		/// </summary>
		private TimeSpan? m_cleanupReplicatedData;
		/// <summary>
		/// Age for DeleteOldData; when null, the deletion pass is skipped.
		/// </summary>
		private TimeSpan? m_cleanupAllData;

		private DateTime m_start;

		/// <summary>
		/// Progress of the current step: BeginTask resets these fields and the manager event
		/// handlers update them.
		/// </summary>
		private string m_currentWhat;
		private long m_currentMoved;
		private long m_currentDeleted;
		private long m_currentTotal;

		/// <summary>
		/// Row counts summed across all steps, built from the per-step deltas computed in the event
		/// handlers.
		/// </summary>
		private long m_totalMoved;
		private long m_totalDeleted;

		#endregion

		#region Public Properties...

		public StatCollector Statistics { get; }

		#endregion

		#region Constructors...

		/// <summary>
		/// Subscribes to the manager's events here, so progress tracking works for every later run;
		/// both statistics and manager must be non-null.
		/// </summary>
		internal StatReplicationMonitor(StatCollector statistics, DataReplicationManager manager, bool localToRemote, bool processOnlyDocuments = false, TimeSpan? cleanupReplicatedData = null, TimeSpan? cleanupAllData = null)
		{
			Contract.NotNull(statistics, nameof(statistics));
			Contract.NotNull(manager, nameof(manager));

			this.Statistics = statistics;
			m_manager = manager;
			m_localToRemote = localToRemote;
			m_processOnlyDocuments = processOnlyDocuments;
			m_cleanupReplicatedData = cleanupReplicatedData;
			m_cleanupAllData = cleanupAllData;

			m_manager.ReplicationFailed += OnDataError;
			m_manager.DataMoved += OnDataMoved;
			m_manager.DataDeleted += OnDataDeleted;
		}

		/// <summary>
		/// The finalizer passes false, so it only clears references and never touches the thread or
		/// the manager.
		/// </summary>
		~StatReplicationMonitor()
		{
			Dispose(false);
		}

		#endregion

		#region Public Methodds...

		/// <summary>
		/// True from Start until Run's finally block or Stop clears m_thread.
		/// </summary>
		public bool IsRunning => m_thread != null;

		public void Start(Action<Exception> callback)
		{
			lock(this)
			{
				// Rejects a second Start while the thread reference is still set.
				if (m_thread != null)
					throw new InvalidOperationException("Another replication is still in progress!");

				Sioux.Info($"Starting data replication from {m_manager.Source} to {m_manager.Target}");

				m_callback = callback;
				// Cleared before launch so that an abort from an earlier run does not make the new
				// Run return at its first check.
				m_aborted = false;
				ThreadMaster.Launch(out m_thread, Run, "StatReplication", ThreadPriority.Lowest, true);
			}
		}

		/// <summary>
		/// Does nothing when no run is active, after disposal, or when an abort is already under
		/// way; otherwise it asks the manager to abort and lets Run leave at its next check.
		/// </summary>
		public void Abort()
		{
			lock(this)
			{
				if (m_thread == null) return;
				if (m_manager == null) return;

				if (m_aborted) return;

				Sioux.Info("Aborting the data replication thread...");

				m_aborted = true;
				m_manager.Abort();
			}
		}

		public void Stop()
		{
			lock(this)
			{
				var thread = m_thread;
				if (thread == null)
				{
					return;
				}
				try
				{
					Sioux.Info("Stopping the data replication thread...");

					m_aborted = true;
					m_manager.Abort();
					// Escalation: it waits 2 seconds for a cooperative exit, then calls
					// Thread.Abort and waits up to 10 more seconds before logging a fatal message.
					if (!thread.Join(TimeSpan.FromSeconds(2)))
					{
						Sioux.Warning("The data replication thread will be forecully aborted!");
						thread.Abort();
						if (!thread.Join(TimeSpan.FromSeconds(10)))
						{
							Sioux.Fatal("The data migration thread failed to stop after the grace period!");
						}
					}
				}
				finally
				{
					// Cleared even when the thread would not stop, so IsRunning turns false and
					// Start can launch again.
					m_thread = null;
				}
			}
		}


		#endregion

		#region Private Methods...

		private void Run()
		{
			if (m_aborted) return;

			Sioux.Info("Data replication started");

			var start = DateTime.UtcNow;
			m_start = start;
			var manager = m_manager;
			var callback = m_callback;

			#region Replication...

			bool hasLocalData = false;
			Exception fatalError = null;
			try
			{

				// controle des parametres

				manager.Settings.LogAllRequests = this.Statistics.IsDebugStats;

				// The cutoff is derived from local time, not UTC, and is stored on the manager's
				// settings for every following step.
				manager.Settings.BeforeDate = this.Statistics.GetDataReplicationCutoffDate(DateTime.Now);

				if (Sioux.IsInfo) Sioux.Info("Transfering data" + (manager.Settings.BeforeDate != null ? " up to " + manager.Settings.BeforeDate : "") + " by batch of " + manager.Settings.BatchSize + " rows " + (manager.Settings.RestrictToServer != null ? " restricted to server " + manager.Settings.RestrictToServer : " for all servers"));

				if (Sioux.IsVerbose) Sioux.Verbose("Peparing data replication...");
				BeginTask("_connect_");
				// Prepare must run before any synchronize, move or clean call; a failure here goes
				// to the catch blocks, and Done still runs in finally.
				manager.Prepare();

				if (m_aborted) return;

				////////////////
				// Custom commands before
				if (this.Statistics.ConfigStats.GetBoolean("export/replication/execute-before", false))
				{
					// Runs only when the boolean flag is true and the SQL text is not blank;
					// source: false sends it to the target side.
					string customBefore = this.Statistics.ConfigStats.GetString("export/replication/execute-before-sql");
					if (!String.IsNullOrWhiteSpace(customBefore))
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Executing custom initial request: " + customBefore);
						BeginTask("_custom_before_");
						manager.RunCustomStatement("_custom_before_", source: false, query: customBefore);
						if (m_aborted) return;
					}
				}

				// synchro des roles
				if (Sioux.IsVerbose) Sioux.Verbose("Synchronizing roles...");
				BeginTask("roles");
				// hasLocalData records whether any step reported work; it later decides whether
				// the statistics cache is refreshed.
				hasLocalData |= manager.SynchronizeDimension("roles", (missing) => missing);
				if (m_aborted) return;

				// synchronisation des documents
				if (Sioux.IsVerbose) Sioux.Verbose("Moving data...");

				BeginTask("documents");
				// A step counts as having data when it returns more than zero rows.
				hasLocalData |= manager.MoveAllData("documents", DataSetKind.DataChronological) > 0L;

				if (m_aborted) return;

				if (!m_processOnlyDocuments)
				{

					// synchronisation des counters (server et queues)
					BeginTask("servercounters-day");
					hasLocalData |= manager.MoveAllData("servercounters-day", DataSetKind.DataChronological) > 0L;
					if (m_aborted) return;
					BeginTask("queuescounters-day");
					hasLocalData |= manager.MoveAllData("queuescounters-day", DataSetKind.DataChronological) > 0L;
					if (m_aborted) return;
					BeginTask("incidents");
					hasLocalData |= manager.MoveAllData("incidents", DataSetKind.DataChronological) > 0L;
					if (m_aborted) return;
				}

				// suppression en retour des données trop anciennes
				if (m_cleanupReplicatedData != null && m_cleanupReplicatedData != m_cleanupAllData)
				{

					if (Sioux.IsVerbose) Sioux.Verbose($"Cleaning replicated data older than {m_cleanupReplicatedData.Value} ...");
					BeginTask("_cleanup_documents");
					hasLocalData |= manager.CleanOldData("documents", DataSetKind.DataChronological, m_cleanupReplicatedData.Value) > 0L;
					if (m_aborted) return;

					if (!m_processOnlyDocuments)
					{
						BeginTask("_cleanup_servercounters");
						hasLocalData |= manager.CleanOldData("servercounters", DataSetKind.DataChronological, m_cleanupReplicatedData.Value) > 0L;
						if (m_aborted) return;
						BeginTask("_cleanup_queuescounters");
						hasLocalData |= manager.CleanOldData("queuescounters", DataSetKind.DataChronological, m_cleanupReplicatedData.Value) > 0L;
						if (m_aborted) return;
						BeginTask("_cleanup_incidents");
						hasLocalData |= manager.CleanOldData("incidents-all", DataSetKind.DataChronological, m_cleanupReplicatedData.Value) > 0L;
						if (m_aborted) return;
					}
				}
				// suppression de toutes les données trop vieilles
				if (m_cleanupAllData != null)
				{
					if (Sioux.IsVerbose) Sioux.Verbose($"Deleting all data older than {m_cleanupAllData.Value}...");

					BeginTask("_delete_documents");
					hasLocalData |= manager.DeleteOldData("documents", DataSetKind.DataChronological, m_cleanupAllData.Value) > 0L;
					if (m_aborted) return;

					if (!m_processOnlyDocuments)
					{
						BeginTask("_delete_servercounters");
						hasLocalData |= manager.DeleteOldData("servercounters", DataSetKind.DataChronological, m_cleanupAllData.Value) > 0L;
						if (m_aborted) return;
						BeginTask("_delete_queuescounters");
						hasLocalData |= manager.DeleteOldData("queuescounters", DataSetKind.DataChronological, m_cleanupAllData.Value) > 0L;
						if (m_aborted) return;
						BeginTask("_delete_incidents");
						hasLocalData |= manager.DeleteOldData("incidents-all", DataSetKind.DataChronological, m_cleanupAllData.Value) > 0L;
						if (m_aborted) return;
					}
				}

				////////////////
				// Custom commands after
				if (this.Statistics.ConfigStats.GetBoolean("export/replication/execute-after", false))
				{
					string customAfter = this.Statistics.ConfigStats.GetString("export/replication/execute-after-sql");
					if (!String.IsNullOrWhiteSpace(customAfter))
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Executing custom final request: " + customAfter);
						BeginTask("_custom_after_");
						manager.RunCustomStatement("_custom_after", source: false, query: customAfter);
					}
				}
			}
			catch (ThreadAbortException tae)
			{
				// ResetAbort keeps the abort from being re-raised at the end of the catch, so the
				// thread ends normally after finally, and the callback receives the abort
				// exception.
				ThreadAbortException te = tae;
				Thread.ResetAbort();
				fatalError = te;
				return;
			}
			catch (Exception exc)
			{
				Exception e = exc;
				Sioux.Error("Internal error during data replication", e);
				fatalError = e;
				return;
			}
			finally
			{
				// rafraichiser le cache si necessaire
				if (hasLocalData && !m_aborted && !m_localToRemote)
				{
					try
					{
						this.Statistics.ClearCache();
						this.Statistics.UpdateStorageStats();
					}
					catch { }
				}

				// deconnexion
				m_thread = null;

				// The summary message depends on the outcome: abort first, then failure, then the
				// totals; for example, moved 120 and deleted 0 logs "moved 120 rows".
				if (m_aborted)
				{
					Sioux.Info($"Data replication was aborted at step '{m_currentWhat}' after {DateTime.UtcNow - start}");
				}
				else if (fatalError != null)
				{
					Sioux.Info($"Data replication failed at step '{m_currentWhat}' after {DateTime.UtcNow - start}");
				}
				else if (m_totalMoved > 0 && m_totalDeleted > 0)
				{
					Sioux.Info($"Data replication completed (moved {m_totalMoved} rows, deleted {m_totalDeleted} rows in {DateTime.UtcNow - start})");
				}
				else if (m_totalMoved > 0)
				{
					Sioux.Info($"Data replication completed (moved {m_totalMoved} rows in {DateTime.UtcNow - start})");
				}
				else if (m_totalDeleted > 0)
				{
					Sioux.Info($"Data replication completed (deleted {m_totalDeleted} rows in {DateTime.UtcNow - start})");
				}
				else
				{
					Sioux.Info($"Data replication completed without doing anything in {DateTime.UtcNow - start}");
				}

				BeginTask("_disconnect_");
				// Done runs on every exit from the try block, including failure and abort.
				manager.Done();

				BeginTask("_done_");
				if (callback != null)
				{
					// Exceptions thrown by the callback are swallowed so that they cannot escape
					// the background thread.
					try { callback(fatalError); }
					catch { }
				}

				m_aborted = false;
			}

			#endregion

		}

		/// <summary>
		/// Names the step for status and error messages and zeroes the per-step counters, so the
		/// event handlers compute their deltas from zero.
		/// </summary>
		private void BeginTask(string what)
		{
			if (Sioux.IsProfile) Sioux.Profile("Starting replication task '" + what + "' ...");
			m_currentWhat = what;
			m_currentMoved = 0L;
			m_currentDeleted = 0L;
			m_currentTotal = 0L;
		}

		/// <summary>
		/// Returns null when no run is active; otherwise it checks abort, then the named control
		/// steps, then the data sets, and falls back to a generic synchronizing message.
		/// </summary>
		public string GetCurrentStatus(string culture)
		{
			if (m_thread == null) return null;

			var pack = WmlMessages.CurrentApplication.GetLanguagePack(culture, throwIfNotFound: false);

			if (m_aborted) return pack.GetMessage("stats/replication/status/aborting");

			if (m_currentWhat == null) return pack.GetMessage("stats/replication/status/initializing");
			if (m_currentWhat == "_done_")
			{
				return m_totalMoved > 0 ? pack.FormatMessage("stats/replication/status/done", m_currentTotal.ToString()) : pack.GetMessage("stats/replication/status/done-nothing");
			}

			if (m_currentWhat == "_delay_start_") return pack.GetMessage("stats/replication/status/delayed-start");
			if (m_currentWhat == "_connect_") return pack.GetMessage("stats/replication/status/connecting");
			if (m_currentWhat == "_disconnect_") return pack.GetMessage("stats/replication/status/disconnecting");

			if (m_currentWhat == "_custom_before_") return pack.GetMessage("stats/replication/status/custom-before");
			if (m_currentWhat == "_custom_after_") return pack.GetMessage("stats/replication/status/custom-after");

			if (m_currentWhat == "documents" || m_currentWhat == "incidents" || m_currentWhat == "transactions" || m_currentWhat.StartsWith("queuescounters", StringComparison.Ordinal) || m_currentWhat.StartsWith("servercounters", StringComparison.Ordinal))
			{
				if (m_currentTotal > 0)
				{
					if (m_currentTotal != m_currentMoved)
					{
						// Example: 250 moved out of 1000 gives "25.0" percent, formatted with the
						// invariant culture.
						double percentsDone = 100.0 * m_currentMoved / m_currentTotal;
						return pack.FormatMessage("stats/replication/status/moving", m_currentWhat, percentsDone.ToString("F1", CultureInfo.InvariantCulture), m_currentMoved.ToString("N0", CultureInfo.InvariantCulture), m_currentTotal.ToString("N0", CultureInfo.InvariantCulture));
					}
					// When the moved count equals the total, the step is reported as moved rather
					// than as a percentage.
					return pack.FormatMessage("stats/replication/status/moved", m_currentWhat, m_currentMoved);
				}
				return pack.FormatMessage("stats/replication/status/preparing", m_currentWhat);
			}

			// The prefix lengths strip the step marker, so "_cleanup_documents" yields "documents"
			// and "_delete_incidents" yields "incidents".
			if (m_currentWhat.StartsWith("_cleanup_", StringComparison.Ordinal)) return pack.FormatMessage("stats/replication/status/cleaning", m_currentWhat.Substring(9));
			if (m_currentWhat.StartsWith("_delete_", StringComparison.Ordinal)) return pack.FormatMessage("stats/replication/status/deleting", m_currentWhat.Substring(8));

			return pack.FormatMessage("stats/replication/status/synchronizing", m_currentWhat);
		}

		#region DataReplicationManager Events...

		private void OnDataMoved(object sender, DataReplicationEventArgs args)
		{
			if (Sioux.IsDebug) Sioux.Debug("OnDataMoved! " + args.Context.What + "=" + args.Context.ItemsMoved + " / " + args.Context.ItemsTotal);
			m_currentWhat = args.Context.What;
			// The manager reports a cumulative count for the step, so only the difference is
			// added; events of 100 and then 250 add 100 and then 150 to the total.
			Interlocked.Add(ref m_totalMoved, (args.Context.ItemsMoved - m_currentMoved));
			m_currentMoved = args.Context.ItemsMoved;
			m_currentTotal = args.Context.ItemsTotal;
		}

		private void OnDataDeleted(object sender, DataReplicationEventArgs args)
		{
			if (Sioux.IsDebug) Sioux.Debug("OnDataDeleted! " + args.Context.What + "=" + args.Context.ItemsDeleted + " / " + args.Context.ItemsTotal);
			m_currentWhat = args.Context.What;
			// Uses the same cumulative-to-delta conversion as OnDataMoved, applied to deleted
			// rows.
			Interlocked.Add(ref m_totalDeleted, (args.Context.ItemsDeleted - m_currentDeleted));
			m_currentDeleted = args.Context.ItemsDeleted;
			m_currentTotal = args.Context.ItemsTotal;
		}

		private void OnDataError(object sender, DataReplicationEventArgs args)
		{
			// Only logs the error; the step's outcome is decided by the manager call that raised
			// the event.
			if (Sioux.IsWarning) Sioux.Warning("OnDataError! " + args.Context.What + "=" + args.Context.ItemsMoved + " / " + args.Context.ItemsTotal, args.Error);
		}

		#endregion

		#endregion

		#region IDisposable Members...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing true, it aborts the manager and the thread, waits for the thread with no
		/// timeout, then disposes the manager's source and target; the references are cleared on
		/// both paths.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				var th = m_thread;
				var man = m_manager;

				if (th != null)
				{
					if (man != null) man.Abort();
					th.Abort();
					th.Join();
				}

				if (man != null)
				{
					if (man.Source != null) man.Source.Dispose();
					if (man.Target != null) man.Target.Dispose();
				}

			}
			m_manager = null;
			m_thread = null;
			m_callback = null;
		}

		#endregion
	}
}
