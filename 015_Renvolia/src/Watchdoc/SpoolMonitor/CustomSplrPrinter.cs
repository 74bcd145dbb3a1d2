
/*
 * Presents a spooling queue and its job store as a JobPrinter. GetPrinterAsync gets or creates the
 * spooling queue for a printer queue, substitutes a UniversalDevice when no device is given, and
 * starts the monitor before returning. Refresh turns the spooling queue's status into a HAL device
 * status and message. Pause, resume, forced status and config reloads are passed to the queue.
 * Scan rebuilds the in-memory job list from the store under the job lock. StatusChanged forwards
 * status changes to the owning PrinterQueue, and on error it starts a single backoff loop that
 * calls SetOk on the spooling queue once the queue leaves its error statuses.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition;
	using Renvolia.HAL.FileAccess;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Telemetry.Models;

	public sealed class CustomSplrPrinter : JobPrinter
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", nameof(CustomSplrPrinter));
		/// <summary>
		/// The statuses that keep RetryTimer waiting; any other status, including Unknown, ends the
		/// loop.
		/// </summary>
		public static readonly HashSet<HALDeviceStatus> ErrorStatuses = new HashSet<HALDeviceStatus>() { HALDeviceStatus.Error, HALDeviceStatus.StorageIsFull, HALDeviceStatus.ErrorInAcquiring };

		/// <summary>
		/// The first retry wait; later waits double from 10 s up to the MAX_RETRY_DELAY_MS cap of
		/// 120 s.
		/// </summary>
		public const int BASE_RETRY_DELAY_MS = 5 * 1000;
		public const int MAX_RETRY_DELAY_MS = 120000;

		public CustomSplrPrinter(WatchdocContext context, IHALDevice device, JobStore store, RenvoliaSpoolingQueue splQueue, PrinterQueue queue)
			: base(context, device)
		{
			this.Store = store;
			this.SpoolingQueue = splQueue;
			// The printer acts as its own output printer, and its Id is the spooling queue's
			// QueueId rather than the PrinterQueue id.
			this.OutputPrinter = this;
			this.Id = splQueue.QueueId;
			m_queue = queue;
		}

		public JobStore Store { get; }

		public RenvoliaSpoolingQueue SpoolingQueue { get; }

		public static async Task<CustomSplrPrinter> GetPrinterAsync(WatchdocContext context, RenvoliaSpooler splr, IHALDevice device, PrinterQueue queue, CancellationToken ct)
		{
			// The queue must exist before the store is read, because the store is taken from it.
			var splQueue = await splr.GetOrCreateQueue(queue, ct);

			var store = splQueue.JobStore;

			if (device is null)
			{
				device = new UniversalDevice(queue.Id, queue.Name);
			}

			var prn = new CustomSplrPrinter(context, device, store, splQueue, queue);
			// The monitor is started before the instance is returned, so callers get a printer
			// that is already running.
			prn.StartMonitor();
			return prn;
		}

		public override PrinterFlags Flags
		{
			get
			{
				return PrinterFlags.Output;
			}
		}

		public override void Refresh(bool rescanJobs)
		{
			// Without a device, the earlier status and message stay as they were.
			if (m_device == null)
			{
				return;
			}

			var newStatus = SpoolingQueue.Status;

			String message = null;

			// OK, Busy and unknown states leave the message null, which clears any
			// earlier message.
			switch (newStatus)
			{
				case SpoolerQueueStatus.Error:
					m_deviceStatus = HALDeviceStatus.Error;
					message = SpoolingQueue.ErrorMessage;
					break;
				case SpoolerQueueStatus.OK:
					m_deviceStatus = HALDeviceStatus.Ready;
					break;
				case SpoolerQueueStatus.NotInitialized:
					m_deviceStatus = HALDeviceStatus.Error;
					message = "Spooling queue needs init...";
					break;
				case SpoolerQueueStatus.Paused:
					m_deviceStatus = HALDeviceStatus.Paused;
					message = "Spooling queue is paused...";
					break;
				case SpoolerQueueStatus.Busy:
					m_deviceStatus = HALDeviceStatus.Processing;
					break;
				default:
					m_deviceStatus = HALDeviceStatus.Unknown;
					break;
			}

			// Always written, so an OK or Busy status clears a message set by an earlier error or
			// pause.
			m_jobStatusMessage = message;
		}

		public override void AddJob(Job job)
		{
			// The job is added first; a failed ticket notification is only logged and does not
			// undo the add.
			base.AddJob(job);

			// Si le ticket manager est en fonctionnement, on prévient qu'on a un nouveau job
			if (Context.ClusterManager.JobTicketManager?.Enabled ?? false)
			{
				try
				{
					// Jobs without a token are never reported to the ticket manager.
					if (job.Token != null)
					{
						Context.ClusterManager.JobTicketManager.NotifyNewJob(job.Token.Account, Id, job.JobId);
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to register Job["+job.JobId+"] with JobTicket Manager: [" + e.GetType().Name + "] " + e.Message);
					}
				}
			}
		}

		public override void Scan()
		{
			// Purge all jobs
			using (ThreadMaster.GetWriteLock(m_jobLock))
			{
				m_jobs.Clear();
				ResetPageCache();
			}

			// in the case of a driver Printer, fetch all jobs in store for this queue
			var jobs = Store.GetJobsForQueue(this.Queue.Id);

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"Found {jobs.Count:N0} residual jobs for printer '{m_name}' in jobstore");
			}

			int i = 1;
			foreach (var job in jobs)
			{
				// A null entry skips the rest of the body, including ++i, so it does not count
				// toward the yield cadence.
				if (job is null)
				{
					continue;
				}

				try
				{
					// reconstitute the jobs that are still in the queue
					var udJob = new UniversalJob(job.Id, job.OriginalJobSource, job.OriginalJobId, this.Device, job.GetReadStream,
						() => Store.GetEditableFile(job.Id, job.QueueId),
						() => Store.RemoveJob(job.Id, job.QueueId))
						{
							User = job.UserId,
						};

					udJob.Date = job.LastWriteDate.ToDateTimeOffset().LocalDateTime;
					udJob.Title = job.Title;
					udJob.Status = HALJobStatus.Unknown;
					// A missing spool size is recorded as 0.
					udJob.Size = job.SpoolSize ?? 0;
					udJob.Station = job.Station;

					// extract the job configuration, if present
					var jobConfig = job.Metadata?.Get<DesiredJobConfiguration>("JobConfiguration");

					var j = new Job(this.Context, this, udJob, false, jobConfig);
					j.IsResidual = true;
					AddJob(j);

					// Yields on every eighth job (i = 8, 16, 24, …); a failed job still increments
					// i.
					if ((i & 7) == 0)
					{ // try to give back control to the OS, for other threads to proceed
						Thread.Yield();
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError)
					{
						Sioux.Error("* Job[" + job.Id + "] problem: [" + e.GetType().Name + "] " + e.Message, e);
					}
				}

				++i;
			}

			// Reset again after the rebuild, since AddJob has added jobs since the reset done
			// under the lock.
			ResetPageCache();
		}

		public override void STFU()
		{
			// Only a read lock is taken: the jobs are restarted and disposed in place but stay in
			// m_jobs.
			using (ThreadMaster.GetReadLock(m_jobLock))
			{
				foreach (var wdJob in m_jobs.Values)
				{
					if (wdJob != null)
					{
						if (wdJob.IsError)
						{
							if (Sioux.IsInfo)
							{
								Sioux.Info("Restarting failed Job[" + wdJob.JobId + "] on printer " + m_name);
							}
							wdJob.HALJob.Restart();
						}
						wdJob.Dispose();
					}
				}
			}
		}

		public override void Pause()
		{
			SpoolingQueue.Pause();
		}

		public override void Resume()
		{
			SpoolingQueue.Resume();
		}

		public override bool IsPaused
		{
			// Reads the spooling queue live instead of the m_deviceStatus cached by Refresh.
			get { return SpoolingQueue.Status == SpoolerQueueStatus.Paused; }
		}

		public override bool IsMissing
		{
			get { return SpoolingQueue == null; }
		}

		public override void ForceStatus(HALDeviceStatus status)
		{
			SpoolingQueue?.ForceStatus(status);
		}

		public override void SyncStatus(IHALDevice device, HALDeviceStatus status)
		{
			SpoolingQueue?.SyncStatus(status).Observed();
		}

		public void StatusChanged(SpoolerQueueStatus status)
		{
			// The retry loop is started without awaiting it; if a loop is already running, the
			// call returns at once.
			if (status == SpoolerQueueStatus.Error)
			{
				RetryTimer();
			}

			// NotInitialized and unlisted statuses are not forwarded to the queue.
			switch (status)
			{
				case SpoolerQueueStatus.Error:
					this.Queue.OnPrinterError(this, HALDeviceStatus.Error);
					break;
				case SpoolerQueueStatus.OK:
					this.Queue.OnPrinterReady(this);
					break;
				case SpoolerQueueStatus.Paused:
					this.Queue.OnPrinterPaused(this);
					break;
				case SpoolerQueueStatus.Busy:
					this.Queue.OnPrinterProcessing(this);
					break;
			}
		}

		public override void SyncConfig(IHALDevice device)
		{
			SpoolingQueue.SpoolDumper?.LoadConfig();
		}

		/// <summary>Respool an archived job on this printer</summary>
		/// <param name="archive">Archive to copy the spool from</param>
		public override Job Respawn(Archiving.IHALArchive archive)
		{
			Contract.NotNull(archive, nameof(archive));

			// The printer is locked first and then the device; other code that takes both locks
			// must use the same order.
			lock (this)
			{
				if (!m_device.CanReprint)
				{
					throw new InvalidOperationException("The device '" + m_device.Name + "' does not support reprinting of spool jobs");
				}

				lock (m_device)
				{
					IHALJob hjob;
					Job wdJob;
					try
					{
						hjob = m_device.RespawnJob(archive, archive.JobMetas);
					}
					catch (Exception ex)
					{
						// Any respawn failure comes back as InvalidOperationException, with the
						// original as its inner exception.
						throw new InvalidOperationException($"Failed to unblock {this}. Printing sub-system failed with error: {ex.Message}", ex);
					}

					wdJob = new Job(this.Context, this, hjob, false);
					AddJob(wdJob);

					// A shadow printer releases the respawned job at once; otherwise the job is
					// held paused.
					if (IsShadow)
					{
						hjob.Resume();
					}
					else
					{
						hjob.AssertPaused();
					}
					return wdJob;
				}
			}
		}


		/// <summary>
		/// 0 when idle and 1 while a retry loop runs; CompareExchange lets only one loop start.
		/// </summary>
		private int m_timerRunning;

		private async Task RetryTimer()
		{
			if (Interlocked.CompareExchange(ref m_timerRunning, 1, 0) != 0)
			{
				return;
			}

			await Task.Delay(BASE_RETRY_DELAY_MS);
			int mult = 2;

			// Polls the owning PrinterQueue's HAL status, not the spooling queue; a missing Queue
			// reads as Unknown, which ends the wait.
			HALDeviceStatus driverState = this.Queue?.Status ?? HALDeviceStatus.Unknown;

			while (ErrorStatuses.Contains(driverState))
			{
				// mult is 2 at the start, so the waits after the first 5 s run 10, 20, 40, 80,
				// 120, 120 s and so on. Once mult reaches 32 (160 s) it stops doubling and the
				// wait stays capped at 120 s.
				await Task.Delay(Math.Min(mult * BASE_RETRY_DELAY_MS, MAX_RETRY_DELAY_MS));
				driverState = this.Queue?.Status ?? HALDeviceStatus.Unknown;
				if (mult * BASE_RETRY_DELAY_MS < MAX_RETRY_DELAY_MS)
				{
					mult *= 2;
				}
			}

			// Called as soon as the status is out of ErrorStatuses, whatever status it then has.
			SpoolingQueue.SetOk();

			Interlocked.Exchange(ref m_timerRunning, 0);
		}

		public void ReloadConfig()
		{
			SpoolingQueue.SpoolDumper?.LoadConfig();
		}
	}
}
