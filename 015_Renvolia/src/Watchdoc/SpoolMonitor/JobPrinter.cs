/*
 * Wraps one IHALDevice and keeps a lock-protected table of Job objects keyed by job id, from which
 * it derives the printer's displayed status and page totals. Open opens the device and calls
 * Refresh(true); StartMonitor then wires the device callbacks, whose job and printer events update
 * the table and are forwarded to the owning queue. Scan rebuilds the table from jobs already on
 * the device, and Respawn adds a reprinted archive job. Page totals are cached and cleared by
 * ResetPageCache each time the table changes. Close and NukeAllJobs unregister and dispose every
 * stored job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>Represent one physical Printer</summary>
	[DebuggerDisplay("Id={m_id}, Name={m_name}, Queue={m_queue.Id}, Status={m_deviceStatus}")]
	public abstract class JobPrinter : GenericPrinter
	{
		/// <summary>
		/// Shared by every instance; the Is* level checks before each call keep message strings
		/// from being built when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "JobPrinter");

		protected JobPrinter m_outputPrinter;

		/// <summary>
		/// Guards m_jobs: readers take the read lock and every mutation takes the write lock. The
		/// event handlers also lock m_device, which serializes look-up-then-add of jobs.
		/// </summary>
		protected readonly ReaderWriterLockSlim m_jobLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Keyed by Job.JobId; AddJob assigns by index, so a job with an id already present
		/// replaces the old entry.
		/// </summary>
		protected readonly Dictionary<string, Job> m_jobs = new Dictionary<string, Job>();

		/// <summary>
		/// Device status as last read by Refresh, possibly raised to Error or Processing from the
		/// state of a job.
		/// </summary>
		protected HALDeviceStatus m_deviceStatus;
		/// <summary>
		/// Message of the job that set the status in Refresh; null means GetStatusMessage falls
		/// back to the device's own message.
		/// </summary>
		protected string m_jobStatusMessage;

		protected JobPrinter(WatchdocContext context, IHALDevice device) : base(context)
		{
			Contract.NotNull(context, "context");
			Contract.NotNull(device, "device");

			m_device = device;
			m_name = device.Name;
		}

		/// <summary>
		/// Read without taking m_jobLock, so under concurrent changes the value may already be out
		/// of date.
		/// </summary>
		public virtual int JobCount => m_jobs?.Count ?? 0;

		public ReadOnlyCollection<Job> Jobs
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				using (var _ = ThreadMaster.GetReadLock(m_jobLock))
				{
					// The list is built while the read lock is held; an empty table returns the
					// shared empty list instead.
					return m_jobs.Count == 0 ? CollectionHelper<Job>.EmptyReadOnlyList : m_jobs.Values.ToReadOnlyList();
				}
			}
		}

		public string SpoolPath
		{
			get { return m_device.SpoolPath; }
		}

		public JobPrinter OutputPrinter
		{
			get { return m_outputPrinter; }
			set { m_outputPrinter = value; }
		}

		[Obsolete]
		public virtual bool IsShadow => false;

		/// <summary>Total number of logical pages on this device</summary>
		public virtual int PagesCount
		{
			get
			{
				// -1 means not computed; a filled cache is returned without taking the lock.
				var cached = m_cachePageCount;
				if (cached != -1) return cached;

				try
				{
					int n = 0, nCol = 0;
					Debugger.NotifyOfCrossThreadDependency();
					using (var _ = ThreadMaster.GetReadLock(m_jobLock))
					{
						if (m_jobs.Count == 0) return 0;
						// Checked again under the lock because another thread may have filled the
						// cache in the meantime.
						cached = m_cachePageCount;
						if (cached != -1) return cached;

						// Both totals are filled together, e.g. jobs with 3 logical/1 color and
						// 5/0 pages give 8 and 1, so PagesCountColor can reuse this pass.
						foreach (Job job in m_jobs.Values)
						{
							n += job.LogicalPages;
							nCol += job.ColorPages;
						}
						m_cachePageCount = n;
						m_cachePageCountColor = nCol;
					}
					return n;
				}
				catch (InvalidOperationException)
				{
					// An InvalidOperationException during the sum is reported as zero pages
					// instead of reaching the caller.
					return 0;
				}
			}
		}

		public virtual int PagesCountColor
		{
			get
			{
				var cached = m_cachePageCountColor;
				if (cached != -1) return cached;

				Debugger.NotifyOfCrossThreadDependency();
				using (var _ = ThreadMaster.GetReadLock(m_jobLock))
				{
					cached = m_cachePageCountColor;
					if (cached != -1) return cached;
					// Clearing the total forces PagesCount to recompute both values instead of
					// returning its cached total while the color cache is still -1.
					m_cachePageCount = -1;
				}
				// PagesCount takes the read lock itself, so it is called once this one is released.
				if (PagesCount <= 0) return 0;

				// Clamped because a ResetPageCache from another thread between the two steps can
				// leave the color cache at -1.
				return m_cachePageCountColor < 0 ? 0 : m_cachePageCountColor;
			}
		}

		public override string Description => m_device.Description;

		public override string Location => m_device.Location;

		public override int? PPM => (int) m_device.AveragePPM;

		public override HALDeviceStatus Status => m_deviceStatus;

		public override string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return m_jobStatusMessage ?? m_device.GetStatusMessage(wmlPack);
		}

		public override string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return m_device.GetExtendedErrorMessage(wmlPack);
		}

		public override string Model => m_device.Driver; // no model info available via winspool

		public override string Driver => m_device.Driver;

		/// <summary>
		/// False when there is no device or it cannot update; otherwise the device's own result.
		/// </summary>
		public bool UpdateDescription(string newDescription, string newLocation)
		{
			if (m_device == null) return false;
			if (!m_device.CanUpdateDescription) return false;
			return m_device.UpdateDescription(newDescription, newLocation);
		}

		public bool CanUpdateDescription => m_device?.CanUpdateDescription ?? false;

		public override void Init(string xpath)
		{
			if (m_device == null) return;
			m_device.Init(xpath);
		}

		public override void Open()
		{
			try
			{
				m_device.Open();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					Sioux.Error($"Failed to open JobPrinter {m_id}: [{e.GetType().Name}] {e.Message}");
				}
				// Status is captured before rethrowing so Status reflects the failed device.
				m_deviceStatus = m_device.Status;
				throw;
			}
			// Only reached on success; enumerates the device's jobs to set the initial status.
			Refresh(true);
		}

		public override void InitiateClose()
		{
			// Only asks the monitor to stop; Close performs the full teardown.
			m_device?.StopMonitor(false);
		}

		public override void Close()
		{
			if (m_device == null) return;
			// The monitor is stopped before the job table is emptied, since the callbacks wired in
			// StartMonitor can add jobs to it.
			if (m_device.IsRunning)
			{
				if (Sioux.IsDebug) Sioux.Debug("Shutting down monitor for " + m_name);
				m_device.StopMonitor(false);
			}
			m_device.Close();

			using (var _ = ThreadMaster.GetWriteLock(m_jobLock))
			{
				if (m_jobs.Count > 0)
				{
					foreach (Job job in m_jobs.Values)
					{
						Context.UnregisterJob(job.JobId);
						job.Dispose();
					}
					m_jobs.Clear();
				}
				ResetPageCache();
			}
		}

		/// <summary>
		/// The device status is read first; jobs are inspected only when it is Ready, PowerSave or
		/// Processing. A job in error wins over a printing job, e.g. jobs [A printing, B error]
		/// give Error with B's message. rescanJobs chooses a fresh device enumeration or the stored
		/// jobs' HALJob objects.
		/// </summary>
		public virtual void Refresh(bool rescanJobs)
		{
			if (m_device == null) return;
			// obtenir l'état du périphérique
			m_device.Refresh();
			m_deviceStatus = m_device.Status;
			// Cleared so an old job message does not remain once no job drives the status.
			m_jobStatusMessage = null;
			// si périphérique actif, vérifier l'état des jobs
			if (m_deviceStatus == HALDeviceStatus.Ready || m_deviceStatus == HALDeviceStatus.PowerSave || m_deviceStatus == HALDeviceStatus.Processing)
			{
				// détecter une erreur bloquante sur un job
				bool hasActiveJob = false;
				bool hasErroringJob = false;
				string referenceJobMessage = null;
				if (rescanJobs)
				{ // on récupère les jobs à jour
					IHALJob[] jobs = m_device.EnumJobs();
					if (jobs != null && jobs.Length >= 0)
					{
						IHALJob referenceJob = null;
						foreach (IHALJob job in jobs)
						{
							if (job == null) continue;
							if (job.IsError)
							{ // the job that triggered the error
								hasErroringJob = true;
								referenceJob = job;
								break; //=> cet état est prioritaire, pas besoin d'aller plus loin
							}
							// In this path the first printing job is kept; the stored-jobs path
							// below keeps the last one found.
							if (!hasActiveJob && job.IsPrinting)
							{
								hasActiveJob = true;
								referenceJob = job;
							}
						}
						if (referenceJob != null) referenceJobMessage = referenceJob.StatusMessage;
						// Every enumerated job is disposed, including the reference job, after its
						// message has been copied.
						foreach (IHALJob job in jobs)
						{
							job?.Dispose();
						}
					}
				}
				else
				{ // on utilise les jobs que l'on a en stock
					// Stored jobs stay owned by the table, so nothing is disposed in this path.
					using (var _ = ThreadMaster.GetReadLock(m_jobLock))
					{
						if (m_jobs.Count > 0)
						{
							IHALJob referenceJob = null;
							foreach (var kv in m_jobs)
							{
								var job = kv.Value.HALJob;
								if (job == null) continue;
								if (job.IsError)
								{
									hasErroringJob = true;
									referenceJob = job;
									break;
								}
								if (job.IsPrinting)
								{
									hasActiveJob = true;
									referenceJob = job;
								}
							}
							if (referenceJob != null) referenceJobMessage = referenceJob.StatusMessage;
						}
					}
				}

				// With neither flag set, the device status and the null message from above are
				// kept.
				if (hasErroringJob)
				{
					m_deviceStatus = HALDeviceStatus.Error;
					m_jobStatusMessage = referenceJobMessage;
				}
				else if (hasActiveJob)
				{
					m_deviceStatus = HALDeviceStatus.Processing;
					m_jobStatusMessage = referenceJobMessage;
				}
			}
		}

		/// <summary>Restart all failed jobs currently on the printer</summary>
		public virtual void STFU()
		{
			// Enumerates the device's jobs, restarts each one in error, and disposes every
			// enumerated job whether restarted or not.
			if (m_device == null) return;
			if (Sioux.IsDebug) Sioux.Debug("Looking for failed jobs on " + m_name);
			IHALJob[] jobs = m_device.EnumJobs();
			if (jobs == null || jobs.Length == 0) return;
			for (int i = 0; i < jobs.Length; i++)
			{
				var job = jobs[i];
				if (job == null) continue;
				if (job.IsError)
				{
					if (Sioux.IsInfo) Sioux.Info("Restarting failed Job[" + job.Id + "] on printer " + m_name);
					job.Restart();
				}
				job.Dispose();
			}
		}

		/// <summary>Scan for jobs that are already on the device</summary>
		public virtual void Scan()
		{
			// The table is emptied first; the device enumeration below runs outside the lock.
			using (var _ = ThreadMaster.GetWriteLock(m_jobLock))
			{
				m_jobs.Clear();
				ResetPageCache();
			}

			var jobs = m_device.EnumJobs();

			if (jobs == null || jobs.Length == 0)
			{
				if (Sioux.IsProfile) Sioux.Debug(string.Format("No residual jobs found for printer '{0}'", m_name));
				return;
			}
			if (Sioux.IsVerbose) Sioux.Verbose(String.Format("Found {0:N0} residual jobs for printer '{1}'", jobs.Length, m_name));

			// Counts from 1 and also drives the yield below: (counter & 7) == 0 holds for jobs 8,
			// 16, 24 and so on.
			int counter = 1;
			foreach (var job in jobs)
			{
				if (job == null) continue;
				try
				{
					// The title goes through Job.ScrambleJobTitleForLogs when the context's log
					// setting asks for it.
					if (Sioux.IsDebug) Sioux.Debug($"- {counter}/{jobs.Length}: Job[{job.Id}]@{m_name} : {(Context.IsObfuscateLogs ? Job.ScrambleJobTitleForLogs(job.Title) : job.Title)}");

					// Each job is wrapped, marked residual and added; completed jobs are deleted,
					// the rest paused, or resumed when IsShadow is true.
					Job j = new Job(Context, this, job, false);
					j.IsResidual = true;
					AddJob(j);
					if (j.Status == HALJobStatus.Completed)
					{
						j.Delete(JobDeletionReason.ByService);
					}
					else if (!IsShadow)
					{ // ensure that we will not print it twice!
						j.HALJob.AssertPaused();
					}
					else
					{ // we are the only process to access this job for now, so we restart it
						j.HALJob.Resume();
					}
					// note: do not put to sleep or it will jam the communication with the spooler ...
					if ((counter & 7) == 0) Thread.Yield(); // make other threads a chance to take some CPU ...
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A failing job is logged and the loop continues with the next one.
					Sioux.Error("* Job[" + job.Id + "] problem: [" + e.GetType().Name + "] " + e.Message, e);
				}
				++counter;
			}
			// Reset once more after the loop so totals are recomputed from the final job states.
			ResetPageCache();
		}

		public override void Pause()
		{
			m_device?.Pause();
		}

		public override void Resume()
		{
			m_device?.Resume();
		}

		public override bool IsPaused
		{
			get { return m_device.IsPaused; }
		}

		public override bool IsMissing
		{
			// Missing when there is no device, the device reports itself missing, or its driver
			// name is the literal "Device Not Found".
			get { return m_device == null || m_device.IsMissing || m_device.Driver == "Device Not Found"; }
		}

		public override void ForceStatus(HALDeviceStatus status)
		{
			m_device.ForceStatus(status);
		}

		public override void SyncStatus(IHALDevice device, HALDeviceStatus status)
		{
			m_device.SyncStatus(device, status);
		}

		public override void SyncConfig(IHALDevice device)
		{
			m_device.SyncConfig(device);
		}

		public void StartMonitor()
		{
			IHALDevice device = m_device;
			// m_device is set by the constructor, so this only catches a null device.
			if (device == null) throw new InvalidOperationException("You must call Open() before StartMonitor()");

			// Handlers are assigned before the device monitor starts so that its first events
			// reach them.
			device.JobStatusChanged = OnJobStatusChanged;
			device.JobPropertyChanged = OnJobPropertyChanged;
			device.PrinterStatusChanged = OnPrinterStatusChanged;
			device.PrinterConfigurationChanged = OnPrinterConfigurationChanged;
			device.PrinterSuppliesChanged = OnPrinterSuppliesChanged;
			device.SpoolerCrashed = OnSpoolerCrashed;
			device.StartMonitor(m_queue.XPath, IsShadow, config: base.Queue.GetSnmpConfig());
		}

		public void RebootMonitor(bool razConfig)
		{
			IHALDevice device = m_device;
			if (device == null) throw new InvalidOperationException("you must call Open() before RebootMonitor()");
			device.RebootAuxMonitor(razConfig, Queue.GetSnmpConfig());
		}

		private void OnJobStatusChanged(object sender, JobEventArgs e)
		{
			if (m_device == null) return;
			if (e == null) return;
			var jobId = e.JobId;
			var status = (HALJobStatus) e.IntValue;
			Job job;
			// Lookup and creation happen under the device lock so two events for the same unknown
			// id cannot both create a Job.
			lock (m_device)
			{
				if (Sioux.IsProfile) Sioux.Profile($"OnJobStatusChanged(Job[{jobId}], {status})");

				job = JobById(jobId);
				if (job == null)
				{
					if (status == HALJobStatus.Deleted)
					{ // for kyocera printers: if we received a message that the queue has been purged,
						// and that no previous logical job was defined, we assume this job has been
						// spawned outside of us, for exemple by a tamper by the end-user!
						return;
					}
					if (status == HALJobStatus.Push)
					{   // when a job is spawned, it receives a Push event followed quickly by a
						// Created event. We want to wait to get the real id (=document number)
						// that is assigned with the Created event.
						Thread.Sleep(0);
						return;
					}
					// maybe have to add this job

					// we need to create the right type of job
					var halJob = m_device.GetJob(jobId);
					if (halJob != null)
					{
						job = new Job(Context, this, halJob, false);
						AddJob(job);
					}
				}
			}

			if (job != null)
			{
				var oldStatus = job.Status;
				// Applied outside the device lock; Refresh(false) then recomputes the printer
				// status from the stored jobs only.
				job.StatusChanged(status);

				lock (m_device) Refresh(false);
			}
		}

		private void OnJobPropertyChanged(object sender, JobEventArgs e)
		{
			if (m_device == null) return;
			if (e == null) return;
			var jobId = e.JobId;
			Job job = null;
			lock (m_device)
			{
				if (Sioux.IsProfile) Sioux.Profile("OnJobPropertyChanged(Job[" + jobId + "], " + e.Property + ", " + e.StringValue + ")");

				job = JobById(jobId);
				// Events for ids not in the table are ignored.
				job?.PropertyChanged(e.Property, e.StringValue);
			}
		}

		private void OnPrinterStatusChanged(object sender, PrinterEventArgs e)
		{
			if (e == null) return;
			var status = e.Status;

			var isAuxiliary = e.IsAuxiliary;
			var retryCount = e.RetryCount;
			// Events are dropped while the queue is disabled; unless IsShadow is overridden to
			// true, only Ready passes the next check.
			if (!m_queue.IsEnabled) return;
			if (!IsShadow && status != HALDeviceStatus.Ready) return;
			// Refreshed before dispatch so queue handlers see the updated Status, though the
			// switch uses the event's status, not the refreshed one.
			Refresh(true);

			switch (status)
			{ // dispatch event for the queue
				case HALDeviceStatus.Error:
					m_queue.OnPrinterError(this, status);
					break;
				case HALDeviceStatus.Processing:
					m_queue.OnPrinterProcessing(this);
					break;
				case HALDeviceStatus.Offline:
					m_queue.OnPrinterOffline(this);
					break;
				case HALDeviceStatus.Paused:
					m_queue.OnPrinterPaused(this);
					break;
				case HALDeviceStatus.Ready:
					m_queue.OnPrinterReady(this);
					break;
				case HALDeviceStatus.PowerSave:
					m_queue.OnPrinterPowerSave(this);
					break;
				case HALDeviceStatus.Unreachable:
					m_queue.OnPrinterUnreachable(this, e);
					break;
				case HALDeviceStatus.WarmingUp:
					m_queue.OnPrinterWarmingUp(this);
					break;
				default:
					m_queue.OnPrinterError(this, status);
					break;
			}
		}

		private void OnPrinterConfigurationChanged(object sender, PrinterConfigurationEventArgs args)
		{
			Contract.NotNull(sender, nameof(sender));
			Contract.NotNull(args, nameof(args));
			// Only events raised by this printer's own device are accepted.
			if (sender != m_device)
			{
				throw new ArgumentException("The sender is not the same object", nameof(sender));
			}
			if (!m_queue.IsEnabled) return;
			Refresh(false);
			m_queue.OnPrinterConfigurationChanged(this, args);
		}

		private void OnPrinterSuppliesChanged(object sender, PrinterSuppliesEventArgs args)
		{
			Contract.NotNull(sender, nameof(sender));
			Contract.NotNull(args, nameof(args));
			// Filled in before the enabled check, so the args are updated even when the event is
			// then dropped.
			if (args.Printer == null) args.Printer = this;
			if (!m_queue.IsEnabled) return;
			// Unless IsShadow is true, supplies events stop here and never reach the queue.
			if (!IsShadow) return;
			Refresh(true);
			m_queue.OnPrinterSuppliesChanged(sender, args);
		}

		private void OnSpoolerCrashed(IHALDevice sender, string printer)
		{
			if (!m_queue.IsEnabled) return;
			Context.NotifySpoolerCrash(m_queue);
		}

		internal void ResetPageCache()
		{
			// -1 marks both caches stale; callers in this class invoke it while holding the write
			// lock.
			m_cachePageCount = -1;
			m_cachePageCountColor = -1;
		}

		private int m_cachePageCount = -1;
		private int m_cachePageCountColor = -1;

		public virtual void AddJob(Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (m_device == null) return;
			if (Sioux.IsProfile) Sioux.Profile("Add Job[" + job.JobId + "] on '" + Name + "'");
			// The job is registered with the context before it enters the table.
			Context.RegisterJob(job);

			using (var _ = ThreadMaster.GetWriteLock(m_jobLock))
			{
				m_jobs[job.JobId] = job;
				ResetPageCache();
			}

			// Analyzed, Completed and Deleted jobs are stored but the queue is not notified.
			switch (job.Status)
			{
				case HALJobStatus.Analyzed:
				case HALJobStatus.Completed:
				case HALJobStatus.Deleted:
					// ignore changes to deleted jobs
					return;
			}
			job.Queue.OnJobAdded(job);

			// Analysis is scheduled only once, and only for a stable job not yet analyzed.
			if (!job.IsAnalysisScheduled && !job.IsAnalyzed && job.IsStable) job.ScheduleForAnalysis();
		}

		/// <summary>
		/// Removes by the HAL job id and unregisters it after releasing the lock; the Job is not
		/// disposed, and an unknown id is simply not found by Dictionary.Remove.
		/// </summary>
		public virtual void RemoveJob(IHALJob job)
		{
			Contract.NotNull(job, nameof(job));
			if (m_device == null) return;
			string jobId = job.Id;
			if (Sioux.IsProfile) Sioux.Profile("Removing Job[" + jobId + "] from '" + Name + "' ...");
			using (var _ = ThreadMaster.GetWriteLock(m_jobLock))
			{
				m_jobs.Remove(job.Id);
				ResetPageCache();
			}
			Context.UnregisterJob(jobId);
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Removed Job[" + jobId + "] from '" + Name + "'");
			}
		}

		internal virtual void NukeAllJobs()
		{
			// Same job teardown as Close, but the device is left untouched.
			using (var _ = ThreadMaster.GetWriteLock(m_jobLock))
			{
				foreach (var job in m_jobs.Values)
				{
					Context.UnregisterJob(job.JobId);
					job.Dispose();
				}
				m_jobs.Clear();
				ResetPageCache();
			}
		}

		/// <summary>Retrouve le logical job correspondant</summary>
		public Job JobById(string jobId)
		{
			// Returns null when there is no device or the id is unknown.
			if (m_device == null) return null;
			using (var _ = ThreadMaster.GetReadLock(m_jobLock))
			{
				Job job;
				return m_jobs.TryGetValue(jobId, out job) ? job : null;
			}
		}

		#region reimpression

		public virtual Job Respawn(IHALArchive archive)
		{
			Contract.NotNull(archive, nameof(archive));
			// Takes this printer's lock, then the device lock used by the event handlers, so the
			// new job is added before a status event for it can be handled.
			lock (this)
			{
				if (!m_device.CanReprint)
				{
					throw new InvalidOperationException("The device '" + m_device.Name + "' does not support reprinting of spool jobs");
				}
				lock (m_device)
				{
					IHALJob halJob;
					Job job;
					try
					{
						halJob = m_device.RespawnJob(archive, archive.JobMetas);
					}
					catch (Exception e)
					{
						// Any device failure is rethrown as InvalidOperationException with the
						// original as inner exception.
						throw new InvalidOperationException(string.Format("Failed to unblock {0}. Printing sub-system failed with error: {1}", this, e.Message), e);
					}

					// wrap the job
					job = new Job(Context, this, halJob, false);
					// AddJob registers the job and notifies the queue unless its status is
					// Analyzed, Completed or Deleted.
					AddJob(job);

					// As in Scan, the job is paused unless IsShadow, so it does not print before
					// the service releases it.
					if (IsShadow) halJob.Resume();
					else halJob.AssertPaused();

					return job;
				}
			}
		}

		#endregion
	}
}
