/*
 * Runs one background worker that pushes locally changed configuration to the central repository,
 * one item at a time. LocalConfigChanged and SynchScanProfiles put a (kind, id) pair on the shared
 * PendingUpdates queue under its monitor lock and pulse it, while Run waits on that monitor, takes
 * one entry and synchronizes it outside the lock. Start must come before any work is done. Stop
 * cancels the token, wakes the worker, and after five seconds aborts it; Dispose calls Stop only
 * when a thread is recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using System.Diagnostics.CodeAnalysis;
using ThreadState = System.Threading.ThreadState;

namespace Renvolia.Watchdoc.Ticketing
{
	/// <summary>
	/// Thread that receives notifications (from the GUI) about the local configuration of queues, and that takes care of updating the ProxyQueueManager's database
	/// </summary>
	[DebuggerDisplay("Running={IsRunning}, Pending={PendingUpdates.Count}")]
	public class ConfigUpdaterThread : IDisposable
	{

		/// <summary>
		/// Tags each pending entry so Run knows whether its id names a printer queue or a scan
		/// instance; the shown code never enqueues Invalid.
		/// </summary>
		private enum ElementType
		{
			Invalid = 0,
			Queue = 1,
			ScanInstance = 2, // by instanceId
		}

		private static readonly SiouxSink Sioux = new("CONFIG", "ConfigUpdaterThread");

		/// <summary>ID du thread de synchronisation</summary>
		private Thread RunThread;

		/// <summary>Contexte propriétaire</summary>
		public WatchdocContext Context { get; }

		/// <summary>Source d'annulation utilisée pour notifier le thread de s'arrêter</summary>
		private CancellationTokenSource Cancellation { get; set; }

		/// <summary>Liste des mises à jour de configuration en attente de traitement</summary>
		[SuppressMessage("Spacing Rules", "SA1010:Opening square brackets should be spaced correctly", Justification = "False positive")]
		private Queue<(ElementType ElementType, string DeviceId)> PendingUpdates { get; } = new ();

		/// <summary>
		/// Only stores the context; no thread exists until Start is called.
		/// </summary>
		public ConfigUpdaterThread(WatchdocContext ctx)
		{
			Contract.NotNull(ctx);

			this.Context = ctx;
		}

		/// <summary>
		/// Entries are not merged, so a queue reported twice is synchronized twice, in FIFO order
		/// with scan entries.
		/// </summary>
		public void LocalConfigChanged(IPrinterQueue queue)
		{
			// Only Proxy and SelfHostedTerminal queues are queued; other types are
			// ignored.
			if (queue.Type != Renvolia.Watchdoc.HAL.QueueType.Proxy && queue.Type != QueueType.SelfHostedTerminal)
			{
				return;
			}

			lock (PendingUpdates)
			{
				PendingUpdates.Enqueue((ElementType.Queue, queue.Id));
				// Pulse must be called while holding the monitor, hence inside the lock; it wakes
				// Run if it is blocked in Monitor.Wait.
				System.Threading.Monitor.Pulse(PendingUpdates);
			}
		}

		public void SynchScanProfiles(string instanceId)
		{
			Contract.NotNull(instanceId);

			lock (PendingUpdates)
			{
				PendingUpdates.Enqueue((ElementType.ScanInstance, instanceId));
				System.Threading.Monitor.Pulse(PendingUpdates);
			}
		}

		/// <summary>
		/// A worker blocked in Monitor.Wait reports WaitSleepJoin, so this is false while it idles,
		/// not only after it ends.
		/// </summary>
		public bool IsRunning => this.RunThread?.ThreadState == ThreadState.Running;

		public void Start()
		{
			// Stop sets RunThread back to null, so Start can be called again after a Stop.
			if (RunThread != null) throw new InvalidOperationException("ProxyQueueManager synchronization thread is already started");
			// Must exist before the thread starts, because Run reads its Token first.
			this.Cancellation = new CancellationTokenSource();
			ThreadMaster.Launch(out RunThread, this.Run, "ProxyQueueManager", ThreadPriority.AboveNormal, false);
		}

		public void Stop()
		{
			if (Sioux.IsInfo) Sioux.Info("Stopping ProxyQueueManager synchronization thread...");

			// Cancelling before the pulse lets the woken worker see the request and return instead
			// of waiting again.
			this.Cancellation?.Cancel();
			lock (this.PendingUpdates)
			{
				System.Threading.Monitor.Pulse(this.PendingUpdates);
			}

			// Taking and clearing the field atomically means a second concurrent Stop or Dispose
			// gets null and skips the wait.
			var thread = Interlocked.Exchange(ref this.RunThread, null);

			if (thread != null && thread.ThreadState != ThreadState.Stopped)
			{
				var sw = Stopwatch.StartNew();
				var startTime = DateTime.Now;
				// Checks every 250 ms, so at most about 20 checks before the abort path.
				while (thread.ThreadState != ThreadState.Stopped && sw.Elapsed.TotalSeconds < 5)
				{
					Thread.Sleep(250); // on attend au maximum 5 secondes pour que le thread se termine
				}
				var elapsed = DateTime.Now.Subtract(startTime);

				if (thread.ThreadState != ThreadState.Stopped)
				{
					if (Sioux.IsWarning) Sioux.Warning("ProxyQueueManager synchronization thread is not stopping in time, it will be terminated!");

					// Raises ThreadAbortException inside Run, whose handler logs it and calls
					// ResetAbort.
					thread.Abort();

					if (!thread.Join(TimeSpan.FromSeconds(2)))
					{
						if (Sioux.IsError) Sioux.Error("ProxyQueueManager synchronization thread failed to stop in time!");
					}
					else if (Sioux.IsInfo)
					{
						Sioux.Info("ProxyQueueManager synchronization thread stopped after being aborted manually.");
					}
				}
				else if (elapsed.TotalSeconds >= 1)
				{
					// Shutdowns under one second are not logged.
					if (Sioux.IsInfo) Sioux.Info($"ProxyQueueManager synchronization thread stopped in {elapsed.TotalSeconds:N1}s");
				}
			}
		}

		private void Run()
		{
			var ct = this.Cancellation.Token;
			if (Sioux.IsInfo) Sioux.Info("ProxyQueueManager synchronization thread has started.");

			try
			{
				while (!ct.IsCancellationRequested)
				{
					try
					{
						// attend qu'il y a du boulot
						ElementType et;
						string deviceId;
						lock (this.PendingUpdates)
						{
							if (this.PendingUpdates.Count == 0)
							{
								// The one-minute timeout returns with an empty queue and falls to
								// the continue below, so cancellation is re-checked at least once
								// a minute.
								System.Threading.Monitor.Wait(this.PendingUpdates, TimeSpan.FromMinutes(1));
							}

							// Entries still pending when cancelled are left unprocessed.
							if (ct.IsCancellationRequested)
							{
								return;
							}

							if (this.PendingUpdates.Count == 0)
							{
								// Leaves the lock and goes back to the loop condition.
								continue;
							}

							(et, deviceId) = this.PendingUpdates.Dequeue();
						}

						// Synchronization runs outside the lock, so producers are not blocked
						// during slow network calls.
						if (et == ElementType.Queue)
						{
							// On lit l'ID de la queue à synchroniser
							var queue = this.Context.GetQueue(deviceId, false);

							// check
							if (queue == null)
							{
								continue;
							}

							try
							{
								// si on a une proxyqueue, on syncro la conf
								var proxyManager = this.Context.ClusterManager.ProxyQueueManager;
								if (proxyManager != null)
								{
									// Blocks this worker until the asynchronous synchronization
									// finishes; the token lets Stop interrupt it.
									proxyManager.SynchronizeConfiguration(queue, ct).GetAwaiter().GetResult();
								}
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning("Failed to synchronize local queue " + queue.Id + " ('" + queue.Name + "') with central repository: [" + e.GetType().Name + "] " + e.Message);
							}
						}
						else if (et == ElementType.ScanInstance)
						{
							// On lit l'ID de l'instance à synchroniser
							var instance = this.Context.Instances.GetWesInstance(deviceId);

							// check
							if (instance == null)
							{
								continue;
							}

							// check vs role
							if (!instance.ItemScopeIsLocal && (this.Context.Server.Type == WatchdocServerType.ProxyQueue || this.Context.Server.Type == WatchdocServerType.LocalStandalone))
							{
								// On ProxyQueue or LocalStandalone servers, only instances whose
								// item scope is local are synchronized.
								continue;
							}

							try
							{
								instance.SynchronizeScanAdminProfiles(ct).GetAwaiter().GetResult();
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning("Failed to synchronize adminProfiles for scanInstance " + instance.Id + " ('" + instance.Name + "') with central repository: [" + e.GetType().Name + "] " + e.Message);
							}
						}
					}
					catch (ThreadAbortException)
					{
						if (!ct.IsCancellationRequested)
						{
							Sioux.Warning("ProxyQueueManager synchronization thread was aborted unexpectedly?!");
						}
						else
						{
							Sioux.Debug("ProxyQueueManager synchronization thread has been aborted");
						}
						// Without ResetAbort the exception would be raised again at the end of the
						// handler; with it, return exits through the finally block.
						Thread.ResetAbort();
						return;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// Catches failures outside the inner handlers, such as lookups, and keeps
						// the loop alive; IsLikelyBug picks logging the full exception or only its
						// type and message.
						if (e.IsLikelyBug())
						{
							Sioux.Error("ProxyQueueManager synchronization thread failure", e);
						}
						else
						{
							Sioux.Error("ProxyQueueManager synchronization thread failure: [" + e.GetType().Name + "] " + e.Message);
						}
					}
				}
			}
			finally
			{
				Sioux.Debug("ProxyQueueManager synchronization thread has exited.");
			}
		}

		public void Dispose()
		{
			// With no recorded thread, disposing does nothing.
			if (this.RunThread != null)
			{
				Stop();
			}
		}

	}
}
