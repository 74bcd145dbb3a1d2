/*
 * Runs a data migration through a DataReplicationManager on a dedicated lowest-priority thread. It
 * turns the manager's progress events into per-step counters and cumulative totals, which are
 * reported as localized status text or as an XML fragment. Start launches Run, which goes through
 * the connect, documents and finalize steps and then the disconnect and done steps. BeginTask
 * marks each step, so CurrentWhat always names the step in progress. Abort and Stop set Aborted
 * and ask the manager to abort. Run checks that flag between steps; in its finally block it clears
 * RunThread, invokes the callback and resets the flag.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Data.Replication;
using Renvolia.Diagnostics;
using Renvolia.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Tools.Crystal;

namespace Renvolia.Watchdoc.Statistics.Replication
{
	internal class StatMigrationMonitor : IDisposable
	{

		private StatCollector Statistics { get; }

		private DataReplicationManager Manager { get; }

		/// <summary>
		/// A non-null value means a run is in progress; IsRunning reads it. ThreadMaster.Launch
		/// sets it in Start, and Run's finally block, Stop and Dispose clear it.
		/// </summary>
		private Thread RunThread;
		private Action<Exception> Callback { get; set; }

		private bool Aborted { get; set; }

		private DateTime? StartedAt { get; set; }

		/// <summary>Quelle tâche est en cours d'être synchronisée</summary>
		private string CurrentWhat { get; set; }
		/// <summary>
		/// Per-step counters, reset by BeginTask and overwritten by the event handlers;
		/// CurrentTotal is the item count the manager reports for the current step.
		/// </summary>
		private long CurrentMoved = 0L, CurrentDeleted = 0L, CurrentTotal = 0L;
		public DateTime CurrentStartedAt = DateTime.MinValue;

		/// <summary>
		/// Cumulative counts across all steps, grown by deltas in the event handlers; neither Start
		/// nor BeginTask resets them.
		/// </summary>
		private long TotalMoved = 0L, TotalDeleted = 0L;

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "StatMigrationMonitor");

		#region Constructors...

		/// <summary>
		/// The three handlers run on whatever thread the manager raises its events from, usually
		/// the migration thread.
		/// </summary>
		internal StatMigrationMonitor(StatCollector statistics, DataReplicationManager manager)
		{
			Contract.NotNull(statistics, nameof(statistics));
			Contract.NotNull(manager, nameof(manager));

			this.Statistics = statistics;
			this.Manager = manager;
			manager.ReplicationFailed += OnReplicationFailed;
			manager.DataMoved += OnDataMoved;
			manager.DataDeleted += OnDataDeleted;
		}

		/// <summary>
		/// Dispose(false) only clears RunThread.
		/// </summary>
		~StatMigrationMonitor()
		{
			this.Dispose(false);
		}

		#endregion 

		#region Public Properties...

		/// <summary>Indique si l'agent de migration est en cours d'exécution</summary>
		public bool IsRunning
		{
			get { return this.RunThread != null; }
		}

		#endregion

		#region Public Methods...

		/// <summary>Lance une boucle de synchronisation</summary>
		/// <param name="callback">Méthode à appeler lorsque la synchronisation est terminée. Le paramètre prend la valeur <see langword="null"/>, ou contient l'exception qui a interrompu la synchronisation</param>
		public void Start(Action<Exception> callback)
		{

			// Locking on the instance serializes Start, Abort and Stop against each other.
			lock (this)
			{
				if (this.RunThread != null) throw new InvalidOperationException("Another migration is still in progress!");

				Sioux.Info($"Starting data migration for {this.Manager.Source} ...");

				this.Callback = callback;

				this.Aborted = false;
				// Aborted is cleared before launch, because Run returns at once if the flag is
				// still set.
				ThreadMaster.Launch(out this.RunThread, this.Run, "StatMigration", ThreadPriority.Lowest, true);
			}
		}

		/// <summary>
		/// The task completes with null on success and faults with the exception passed to the
		/// callback. It also faults with any exception thrown by Start itself, such as the
		/// InvalidOperationException when a run is already active.
		/// </summary>
		public Task RunAsync()
		{
			var tcs = new TaskCompletionSource<object>();
			try
			{
				this.Start((x) => {
					if (x != null)
					{
						tcs.TrySetException(x);
					}
					else
					{
						tcs.TrySetResult(null);
					}
				});
			}
			catch (Exception e)
			{
				tcs.TrySetException(e);
			}

			return tcs.Task;
		}

		/// <summary>Demande à l'agent de synchronisation d'abandonner au plus vite</summary>
		public void Abort()
		{
			lock (this)
			{
				if (this.RunThread == null) return;
				if (this.Aborted) return; // already aborting ?

				Sioux.Info("Aborting the data migration thread...");
				this.Aborted = true;

				// on signale à la réplique que l'on veut interrompre
				this.Manager.Abort();
			}
		}

		/// <summary>Stoppe la synchronisation (et attend qu'elle termine)</summary>
		public void Stop()
		{

			// Stop waits at most 2 seconds for a cooperative stop, then calls Thread.Abort and
			// waits 10 more seconds. It can therefore block for about 12 seconds while holding the
			// lock. RunThread is cleared in the finally block even if the thread is still alive.
			lock (this)
			{
				var thread = this.RunThread;
				if (thread == null) return;

				try
				{
					Sioux.Info("Stopping the data migration thread...");

					this.Aborted = true;

					// on signale à la réplique que l'on veut interrompre
					this.Manager.Abort();

					// on attend mais pas plus de 2 sec
					if (!thread.Join(TimeSpan.FromSeconds(2)))
					{ // c'est qu'il doit être bloqué dans une opération ?
						Sioux.Warning("The data migration thread will be forecully aborted!");
						thread.Abort();

						// on attend encore 10 sec..
						if (!thread.Join(TimeSpan.FromSeconds(10)))
						{ // crevé
							Sioux.Fatal("The data migration thread failed to stop after the grace period!");
						}
					}

				}
				finally
				{
					this.RunThread = null;
				}
			}
		}

		#endregion

		#region Private Methods...

		/// <summary>Boucle de synchronisation</summary>
		private void Run()
		{

			// This check sits outside the try, so an abort requested before the thread got here
			// skips logging and Done, but still ends the run and invokes the callback.
			if (this.Aborted)
			{ // hu ho, ça avait pourtant bien débuté...
				// This path clears RunThread and Aborted itself and reports success with null.
				// Exceptions thrown by the callback are swallowed.
				var abortedCallback = this.Callback;
				this.RunThread = null;
				this.Aborted = false;
				try
				{
					abortedCallback?.Invoke(null);
				}
				catch
				{
				}
				return;
			}

			Sioux.Info("Data migration started");

			// Start time of the whole run, used for the elapsed time in the final log line.
			var lastOK = DateTime.Now;
			this.StartedAt = lastOK;

			var manager = this.Manager;
			var callback = this.Callback; // on copie ici, car il peut changer si un nouveau démarrage est demandé
			// The result of each step is ORed in, so the statistics cache is cleared if any step
			// changed data.
			var statsDirty = false;
			Exception error = null;
			try
			{
				manager.Settings.LogAllRequests = this.Statistics.IsDebugStats;

				if (Sioux.IsInfo) Sioux.Info($"Migrating data by batch of {manager.Settings.BatchSize} rows...");

				if (Sioux.IsInfo) Sioux.Verbose("Peparing data migration...");

				BeginTask("_connect_");
				manager.Prepare();

				// A return inside the try still runs the finally block, so an abort between steps
				// is logged, disconnects and invokes the callback with a null error.
				if (this.Aborted) return;

				// Documents

				if (Sioux.IsInfo) Sioux.Verbose("Migrating documents data...");
				BeginTask("documents-migrate");
				// MigrateAllData returns a row count, and any count above zero marks the
				// statistics as dirty.
				statsDirty |= manager.MigrateAllData("documents-migrate", DataSetKind.DataChronological) > 0L;

				if (this.Aborted) return;

				// finalisation

				if (Sioux.IsInfo) Sioux.Info("Finalizaing migration...");
				BeginTask("_finalize_");
				statsDirty |= manager.TryFinalizeMigration();

				if (this.Aborted) return;

			}
			catch (ThreadAbortException tx)
			{
				// ResetAbort stops the abort from being re-raised at the end of this catch block.
				// The finally block can then finish and hand the exception to the callback.
				Thread.ResetAbort();
				error = tx;
			}
			catch (Exception x)
			{
				Sioux.Error("Internal error during data migration", x);
				error = x;
			}
			finally
			{
				if (statsDirty)
				{
					try
					{
						// A failure while clearing the cache is ignored so that the remaining
						// cleanup still runs.
						this.Statistics.ClearCache();
					}
					catch
					{
					}
				}
				// RunThread is cleared before the callback runs, so the callback may call Start
				// again. It uses the callback copied into the local at the start of the run.
				this.RunThread = null;

				var elapsed = DateTime.Now - lastOK;
				// Checked in order: aborted, failed, rows both moved and deleted, moved only,
				// deleted only, nothing. For example, 500 rows moved and 0 deleted logs "moved 500
				// rows in ...".
				if (this.Aborted)
				{
					Sioux.Info($"Data migration was aborted at step '{this.CurrentWhat}' after {elapsed}");
				}
				else if (error != null)
				{
					Sioux.Info($"Data migration failed at step '{this.CurrentWhat}' after {elapsed}");
				}
				else if (Volatile.Read(ref this.TotalMoved) > 0L && Volatile.Read(ref this.TotalDeleted) > 0L)
				{
					Sioux.Info($"Data migration completed (moved {this.TotalMoved} rows, deleted {this.TotalDeleted} rows in {elapsed})");
				}
				else if (Volatile.Read(ref this.TotalMoved) > 0L)
				{
					Sioux.Info($"Data migration completed (moved {this.TotalMoved} rows in {elapsed})");
				}
				else if (Volatile.Read(ref this.TotalDeleted) > 0L)
				{
					Sioux.Info($"Data migration completed (deleted {this.TotalDeleted} rows in {elapsed})");
				}
				else
				{
					Sioux.Info($"Data migration completed without doing anything in {elapsed}");
				}

				// Done runs on every outcome, including when Prepare threw.
				BeginTask("_disconnect_");
				manager.Done();

				BeginTask("_done_");
				if (callback != null)
				{
					try
					{
						callback.Invoke(error);
					}
					catch
					{
					}
				}
				// Aborted is reset last. A Stop or Abort issued while the callback runs finds
				// RunThread null and does nothing.
				this.Aborted = false;
			}
		}

		/// <summary>
		/// Resetting the per-step counters matters because the event handlers add only the
		/// difference from these values to the totals.
		/// </summary>
		private void BeginTask(string what)
		{
			if (Sioux.IsProfile) Sioux.Profile($"Starting migration task '{what}' ...");

			this.CurrentWhat = what;
			this.CurrentMoved = 0L;
			this.CurrentDeleted = 0L;
			this.CurrentTotal = 0L;
			this.CurrentStartedAt = DateTime.Now;
		}

		/// <summary>
		/// Returns null when no run is active. The abort flag takes precedence, and after it the
		/// message is chosen from CurrentWhat.
		/// </summary>
		public string GetCurrentStatus(string culture)
		{
			if (!this.IsRunning) return null;
			var lp = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

			if (this.Aborted)
			{
				return lp.GetMessage("stats/replication/status/aborting");
			}

			if (this.CurrentWhat == null)
			{
				return lp.GetMessage("stats/replication/status/initializing");
			}

			if (this.CurrentWhat == "_done_")
			{
				if (this.TotalMoved > 0L)
				{
					return lp.FormatMessage("stats/replication/status/done", this.CurrentTotal.ToString());
				}
				else
				{
					return lp.GetMessage("stats/replication/status/done-nothing");
				}
			}

			if (this.CurrentWhat == "_connect_")
			{
				return lp.GetMessage("stats/replication/status/connecting");
			}

			if (this.CurrentWhat == "_finalize_")
			{
				return lp.GetMessage("stats/replication/status/finalizing");
			}

			if (this.CurrentWhat == "_disconnect_")
			{
				return lp.GetMessage("stats/replication/status/disconnecting");
			}

			if (this.CurrentWhat == "_custom_before_")
			{
				return lp.GetMessage("stats/replication/status/custom-before");
			}

			if (this.CurrentWhat == "_custom_after_")
			{
				return lp.GetMessage("stats/replication/status/custom-after");
			}

			if (this.CurrentWhat == "documents-migrate")
			{

				// A total of zero means no progress event has arrived yet for this step.
				if (this.CurrentTotal <= 0)
				{
					return lp.FormatMessage("stats/replication/status/preparing", this.CurrentWhat.Replace("-migrate", ""));
				}
				else if (this.CurrentTotal == this.CurrentMoved)
				{
					return lp.FormatMessage("stats/replication/status/migrated", this.CurrentWhat.Replace("-migrate", ""), this.CurrentMoved);
				}
				else
				{
					// For example, 250 moved of 1000 gives "25.0", "250" and "1,000", all
					// formatted with the invariant culture.
					double p = 100.0 * this.CurrentMoved / this.CurrentTotal;
					return lp.FormatMessage("stats/replication/status/migrating", this.CurrentWhat.Replace("-migrate", ""), p.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), this.CurrentMoved.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), this.CurrentTotal.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
				}
			}

			// Any other step name is shown raw in the generic message.
			return lp.FormatMessage("stats/replication/status/synchronizing", this.CurrentWhat);
		}

		/// <summary>
		/// Writes a migration element at the given depth, with children one level deeper. The
		/// elapsed values are computed from the current time. Since StartedAt is nullable, the
		/// start and elapsed values are null before the first run.
		/// </summary>
		public void AppendCurrentStatus(CrystalXmlWriter builder, StringBuilder sb, int depth)
		{
			builder.WriteLine(sb, "<migration>", depth);
			var next = depth + 1;

			if (this.Aborted)
			{
				builder.WriteTextNode(sb, "aborted", true, next);
			}
			builder.WriteTextNode(sb, "start", this.StartedAt, next);
			builder.WriteTextNode(sb, "elapsed", DateTime.Now - this.StartedAt, next);

			builder.WriteTextNode(sb, "total-moved", this.TotalMoved, next);
			builder.WriteTextNode(sb, "total-deleted", this.TotalDeleted, next);

			builder.WriteTextNode(sb, "current-what", this.CurrentWhat, next);
			builder.WriteTextNode(sb, "current-start", this.CurrentStartedAt, next);
			builder.WriteTextNode(sb, "current-elapsed", DateTime.Now - this.CurrentStartedAt, next);

			builder.WriteTextNode(sb, "current-total", this.CurrentTotal, next);
			builder.WriteTextNode(sb, "current-moved", this.CurrentMoved, next);
			builder.WriteTextNode(sb, "current-deleted", this.CurrentDeleted, next);

			builder.WriteLine(sb, "</migration>", depth);
		}

		#endregion

		#region Events Handlers...

		private void OnReplicationFailed(object sender, DataReplicationEventArgs args)
		{
			if (Sioux.IsWarning) Sioux.Warning($"OnDataError! {args.Context.What}={args.Context.ItemsMoved} / {args.Context.ItemsTotal}", args.Error);
		}

		private void OnDataMoved(object sender, DataReplicationEventArgs args)
		{
			var context = args.Context;

			// The rows-per-second figure divides by the batch duration in seconds. Only the
			// percentage is guarded against a zero total.
			if (Sioux.IsInfo) Sioux.Info($"Migrated '{context.What}' batch of {context.LastBatchSize:N0} rows in {context.LastBatchDuration.TotalSeconds:N1} sec ({context.LastBatchSize / context.LastBatchDuration.TotalSeconds:N0} rps). Current progress is {context.ItemsMoved:N0} / {context.ItemsTotal:N0}{(context.ItemsTotal != 0 ? $" ({100.0 * context.ItemsMoved / context.ItemsTotal:F2}%)" : null)} after {LogProviders.FormatDuration(DateTime.Now - this.CurrentStartedAt)}");

			this.CurrentWhat = context.What;
			// ItemsMoved is cumulative for the step, so only the increment is added to the total.
			// For example, 200 moved earlier and 500 now adds 300. Interlocked pairs with the
			// Volatile reads in Run.
			Interlocked.Add(ref this.TotalMoved, context.ItemsMoved - this.CurrentMoved);
			this.CurrentMoved = context.ItemsMoved;
			this.CurrentTotal = context.ItemsTotal;
		}

		private void OnDataDeleted(object sender, DataReplicationEventArgs args)
		{
			if (Sioux.IsDebug) Sioux.Debug($"OnDataDeleted! {args.Context.What}={args.Context.ItemsDeleted} / {args.Context.ItemsTotal}");

			this.CurrentWhat = args.Context.What;
			// Same delta scheme as for moved rows, applied to the deleted count.
			Interlocked.Add(ref this.TotalDeleted, args.Context.ItemsDeleted - this.CurrentDeleted);
			this.CurrentDeleted = args.Context.ItemsDeleted;
			this.CurrentTotal = args.Context.ItemsTotal;
		}

		#endregion

		#region IDisposable Members...

		/// <summary>Libère les ressources du moteur de synchro</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Libère les ressources du moteur de synchro</summary>
		protected virtual void Dispose(bool disposing)
		{
			// When disposing, an active run is aborted and joined without a timeout. Then the
			// source and target connections are disposed if they implement IDisposable. The target
			// is skipped when it is the same object as the source.
			if (disposing)
			{
				var thread = this.RunThread;
				var mgr = this.Manager;

				if (thread != null)
				{
					mgr?.Abort();
					thread.Abort();
					thread.Join();
				}

				if (mgr != null)
				{
					// close connections
					(mgr.Source as IDisposable)?.Dispose();
					if (!object.ReferenceEquals(mgr.Target, mgr.Source))
					{
						(mgr.Target as IDisposable)?.Dispose();
					}
				}

			}

			// Cleared on both the Dispose and finalizer paths.
			this.RunThread = null;
		}

		#endregion
	}
}
