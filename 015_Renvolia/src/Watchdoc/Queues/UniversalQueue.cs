/*
 * Implements a print queue with no physical output: it only holds jobs that clients upload in
 * chunks into the context's shared job store. LoadInfosCore builds the queue's single
 * UniversalPrinter over a UniversalDevice and reads the queue's default job settings. CreateNewJob
 * opens a store entry, wraps it in a UniversalJob and a Job, and adds that Job to the printer;
 * UploadChunk, MarkComplete and MarkFailed then update the store and raise the device's
 * JobStatusChanged event. On warm boot, ScanJobsCore rebuilds the in-memory jobs from what the
 * store still holds. Static methods let a non-master domain server create, update or remove queues
 * replicated from another server's XML configuration.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;

namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections.Generic;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition;
	using Renvolia.Printing.Ipp;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.Archiving;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Printing.Win32;

	/// <summary>
	/// A JobQueue whose only device is m_input: Shared returns it, while CustomOutput, Shadow and
	/// Output return null through non-nullable types, and CanPrint is false.
	/// </summary>
	public class UniversalQueue : JobQueue
	{
		private static readonly SiouxSink Sioux  = new("SPL", nameof(UniversalQueue));

		/// <summary>
		/// Set in LoadInfosCore; ListJobs, Jobs and ScanJobsCore guard against null, while
		/// CreateNewJob, ValidateJob and MarkFailed dereference it with the null-forgiving
		/// operator.
		/// </summary>
		protected UniversalPrinter m_input;

		/// <summary>
		/// Returned by all three capability-mode overrides below, so color, duplex and large
		/// formats are reported as supported.
		/// </summary>
		private const string IPP_MODE_ON = "true";

		/// <summary>
		/// Assigned the context-wide job store in LoadInfosCore; since the store is shared, every
		/// call here passes this queue's Id to scope the job.
		/// </summary>
		protected JobStore? ChunkedStore { get; private set; }

		/// <summary>
		/// The three caches below mean "not yet computed" when null; ResetInternalCache nulls them
		/// so the next read re-derives from configuration.
		/// </summary>
		private bool? m_cacheScopeLocal;
		private string? m_cacheDriver;
		private string? m_cacheBrand;

		/// <summary>
		/// Empty until LoadInfosCore replaces it with a one-element array holding m_input.
		/// </summary>
		private IPrinter[] m_devices = [ ];

		public UniversalQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense) : base(context)
		{
			LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		#region Overrides from JobQueue

		public override IReadOnlyCollection<IPrinter> Printers => m_devices;

		public override JobPrinter Shared => m_input;

		public override CustomSplrPrinter CustomOutput => null!;

		public override JobPrinter Shadow => null!;

		public override IPrinter Output => null!;

		public override bool IsUniversalQueue => true;

		public override bool IsVirtualQueue => true;

		public override bool ItemScopeIsLocal
		{
			get
			{
				// Computed on the first read and cached; for example, a config without "is-global"
				// gives GetBoolean false, so the queue is local and ListReplicableItems skips it.
				bool value = m_cacheScopeLocal ?? (bool) (m_cacheScopeLocal = ComputeScopeIsLocal());
				return value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ComputeScopeIsLocal()
		{
			return !m_config.GetBoolean("is-global", false);
		}

		public override string Driver
		{
			get
			{
				// The "PDF" fallback is cached as well, so a driver name added later is only seen
				// after ResetInternalCache.
				return this.m_cacheDriver ?? (this.m_cacheDriver = ComputeDriver());
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ComputeDriver()
		{
		
			// Win32 driver name
			var driverName = this.ConfigNode.GetString("platform/win32/driver-name");
			// Uses IsNullOrEmpty while ComputeBrand uses IsNullOrWhiteSpace, so a whitespace-only
			// driver name is returned as Driver while Brand falls back to "generic".
			if (!string.IsNullOrEmpty(driverName))
			{
				return driverName;
			}

			return "PDF";
		}

		/// <summary>
		/// Fixed at "PDF" whatever the configured Driver is.
		/// </summary>
		public override string SpoolFormat => "PDF";

		public override string Brand
		{
			get
			{
				return this.m_cacheBrand ?? (this.m_cacheBrand = ComputeBrand());
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ComputeBrand()
		{
		
			// try to deduce our name from the driver config
			var driverName = this.ConfigNode.GetString("platform/win32/driver-name");
			if (!string.IsNullOrWhiteSpace(driverName))
			{
				// The brand is derived from the same configured driver name that ComputeDriver
				// reads.
				return Win32Spool.GuessPrinterBrand(driverName);
			}

			return "generic";
		}
		
		/// <summary>
		/// Jobs are only held here; the queue itself never prints them.
		/// </summary>
		public override bool CanPrint => false;

		protected override string GetColorCapableMode() => IPP_MODE_ON;

		protected override string GetDuplexCapableMode() => IPP_MODE_ON;

		protected override string GetLargeCapableMode() => IPP_MODE_ON;

		public DesiredJobConfiguration? DefaultJobConfiguration { get; set; }

		#endregion

		#region Public methods...

		/// <summary>
		/// If m_configBackup.Update throws, the three caches are left as they were, but the finally
		/// block still runs the base reset.
		/// </summary>
		public override void ResetInternalCache(bool deep = false)
		{
			try
			{
				m_configBackup.Update(deep);
				m_cacheBrand = null;
				m_cacheDriver = null;
				m_cacheScopeLocal = null;
			}
			finally
			{
				base.ResetInternalCache(deep);
			}
		}

		#endregion

		#region Replicated Items...

		/// <summary>
		/// A lazy iterator that wraps each non-local (global) UniversalQueue of the context; the
		/// scope comes from the cached ItemScopeIsLocal.
		/// </summary>
		public static IEnumerable<IReplicableItem> ListReplicableItems(WatchdocContext context)
		{
			foreach (UniversalQueue queue in context.EnumPrinterQueues<UniversalQueue>())
			{
				if (!queue.ItemScopeIsLocal)
				{
					yield return new ReplicableItem(queue);
				}
			}
		}

		/// <summary>
		/// Only a server that belongs to a domain without being its master may call this, and never
		/// for an item it owns itself; the XML must have a "queue" root element.
		/// </summary>
		public static void InsertOrUpdateReplicableItem(WatchdocContext context, string owner, string id, string guid, string xml)
		{
			Contract.NotNull(context);
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);

			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a queue coming from ourselves!", nameof(owner));
			if (!context.Server.IsMemberOfDomain || context.Server.IsDomainMaster)
			{
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");
			}

			//HACK: we must build a XmlNode from the string, because the new config may not even have the same queue type!
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			var nodeQueue = doc.DocumentElement!;

			if (nodeQueue == null)
			{
				throw new FormatException("XML configuration for this queue cannot be empty");
			}
			if (nodeQueue.Name != "queue")
			{
				throw new FormatException($"Found '{nodeQueue.Name}' root node instead of expected 'queue' in new configuration for queue '{id}'.");
			}

			// override owner on new node
			if (!string.IsNullOrWhiteSpace(owner))
			{
				((XmlNode) nodeQueue).SetAttribute("item-owner", owner);
			}

			// 2 possibilities: 
			// * the queue exists and we need to edit its configuration
			// * the queue does not exists and we need to create it

			var q = context.GetQueue(id, false);
			// Creation path: the node is appended to the config first, so on a registration
			// failure the catch block detaches it and unregisters the queue before rethrowing,
			// leaving the configuration as it was.
			if (q == null)
			{
				// creation

				XmlNode nodeChild = context.ConfigQueues.AppendChild(nodeQueue);
				q = PrinterQueue.CreateInstance(context, nodeChild, false);
				try
				{
					context.AddPrinterQueue(q, true);
				}
				catch (Exception)
				{ // something bad happened! rollback
					Sioux.Warning("Failed to register new printing queue " + id + "! The XML configuration will be rolled back to the previous state.");
					nodeChild.ParentNode?.RemoveChild(nodeChild);
					context.RemovePrinterQueue(q);
					throw;
				}
				// For a UniversalQueue this reaches WarmBootCore with init true and forceInline
				// false, so the job scan is queued to a worker thread.
				q.WarmBoot(true, false);
				q.Resume();
				// Saving is deferred rather than written here; only the creation path sends a
				// queue-added notification.
				Renvolia.Configuration.Config.SaveLater();
				context.Notifications.SendQueueAddedEvent(q);
			}
			else
			{
				// update
				q.UpdateInfo(nodeQueue, true, false);
				// The update path resumes and schedules a save but sends no notification event.
				q.Resume();
				Renvolia.Configuration.Config.SaveLater();
			}
		}

		/// <summary>
		/// An id unknown to this server only logs and returns, so repeated removal messages have no
		/// further effect.
		/// </summary>
		public static void RemoveReplicableItem(WatchdocContext context, string owner, string id, string guid)
		{
			// we need to remove the queue from the collection of active queues and delete it from the configuration file
			var q = context.GetQueue(id, false);
			if (q == null)
			{ // already dead?
				if (Sioux.IsDebug) Sioux.Debug($"Replicated queue '{id}' ({guid}) from '{owner}' was already removed locally.");
				return;
			}

			// For a UniversalQueue JobsToPrint is 0, so the count is the jobs held on m_input;
			// with 3 held jobs the warning reads "with 3 local jobs".
			if (q.HasJobs && q.JobsBlocked + q.JobsToPrint > 0)
			{ // warn if we are deleting a queue that already has pending jobs...
				if (Sioux.IsWarning) Sioux.Warning($"Removing replicated queue '{id}' ({guid}) from the local configuration with {q.JobsBlocked + q.JobsToPrint:N0} local jobs which will be lost!");
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info($"Removing replicated queue '{id}' ({guid}) from the local configuration...");
			}

			// The queue is disabled first, then unregistered, then deleted from configuration, and
			// only then is a save scheduled.
			q.Disable(QueueDisabledReason.Removed);
			context.RemovePrinterQueue(q);
			q.Delete(false, false);
			Renvolia.Configuration.Config.SaveLater();

			if (Sioux.IsInfo) Sioux.Info($"Replicated queue '{id}' ({guid}) as been removed from the local configuration.");
		}

		#endregion

		#region JobQueue virtual methods implementation

		/// <summary>
		/// Builds one UniversalDevice and one UniversalPrinter around it; the printer is the
		/// queue's only entry in Printers and the target of every job added later.
		/// </summary>
		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
			m_configBackup = m_config.WrapSubConfigNodeUnsafe("backup");

			var device = new UniversalDevice(Id, Name);

			ChunkedStore = Context.JobStore;

			m_input = new UniversalPrinter(Context, device);
			m_devices = new IPrinter[] { m_input };

			// bind the Device to our queue
			var inputDevice = m_input;
			inputDevice.Queue = this;
			// The printer id is the queue id plus "_Q", so queue "abc" gets printer "abc_Q".
			inputDevice.Id = m_id + "_Q"; // append a suffix 

			DefaultJobConfiguration = ReadJobConfig(nodeQueue);
		}

		/// <summary>
		/// A missing "default-job-config" node yields a configuration with nothing set; copies
		/// default to -1, and any value of 0 or less leaves NbCopies unset, so 0 is ignored while 2
		/// is kept.
		/// </summary>
		private DesiredJobConfiguration ReadJobConfig(XmlNode nodeQueue)
		{
			var cfg = new DesiredJobConfiguration();
			var node = KTL.SelectSingleNode(nodeQueue, "default-job-config");
			if (node != null)
			{
				cfg.Mono = node.GetTagBool("mono");
				cfg.PlexingMode = node.GetTagEnum<PlexingMode>("plexing-mode");
				var copies = node.GetTagInt("copies", -1);
				if (copies > 0) cfg.NbCopies = copies;
				cfg.Tray = node.GetTag("tray", null);
			}

			return cfg;
		}

		/// <summary>
		/// Lifecycle hooks, shutdown and delete are empty here, since the queue holds no device
		/// connection of its own.
		/// </summary>
		protected override void OnInitializing()
		{
		}

		protected override void OnEnabling()
		{
		}

		protected override void OnDisabling(QueueDisabledReason reason)
		{
		}

		protected override void OnPausing()
		{
		}

		protected override void OnResuming()
		{
		}

		/// <summary>
		/// The default job settings are re-read only when the base reports no reboot;
		/// Context.Reindex runs in both cases.
		/// </summary>
		protected override bool OnAfterUpdateInfo(bool mustReboot)
		{
			var rebooted = base.OnAfterUpdateInfo(mustReboot);
			if (!rebooted)
			{
				DefaultJobConfiguration = ReadJobConfig(this.ConfigNode.Node!);
			}

			Context.Reindex(Id);
			return rebooted;
		}

		protected override void StartMonitorCore()
		{
			m_input.StartMonitor();
		}

		protected override void InitiateShutdownCore(bool batched = false)
		{
		}

		protected override void ShutdownCore(bool batched = false)
		{
		}

		protected override void DeleteCore()
		{
		}

		#endregion

		/// <summary>
		/// The init argument is not used; the scan runs inline when forceInline is set and
		/// otherwise on a pooled work item named after the queue id. Errors raised inside a queued
		/// scan are handled by ScanJobs, not by the catch here.
		/// </summary>
		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
			// just re-scan all the jobs...

			try
			{
				StartMonitor();
				if (forceInline)
				{
					ScanJobs(null);
				}
				else
				{
					ThreadMaster.UnsafeQueueUserWorkItem(ScanJobs, null, "JobQueue[" + m_id + "]_ScanJobs");
				}
			}
			catch (Exception x)
			{
				ShouldBeRestarted = true;
				if (x.IsFatalError()) throw;
				Sioux.Fatal("StartMonitor thread failed for queue '" + m_id + "'", x);
			}
		}

		/// <summary>
		/// Catches every exception, fatal ones included, and flags the queue for restart instead of
		/// letting the worker thread fail.
		/// </summary>
		protected void ScanJobs(object? state)
		{
			// only called by the dedicated thread from WarmBoot on initialization code...
			try
			{
				ScanJobsCore();
			}
			catch (Exception x)
			{ // this scan failed, we need to reboot the queue...

				ShouldBeRestarted = true;
				Sioux.Fatal("ScanJobs failed for queue '" + m_id + "'", x);
			}
		}

		/// <summary>
		/// Does nothing for a disabled queue. It scans the device first, then turns each job still
		/// in the store into a UniversalJob plus a Job on m_input; each failure is logged and
		/// rethrown so that ScanJobs flags a restart.
		/// </summary>
		private void ScanJobsCore()
		{
			if (!m_isEnabled) return;
			if (this.DisabledReason != QueueDisabledReason.None) return;

			var inputDevice = m_input;
			var store = this.ChunkedStore;

			if (inputDevice != null)
			{
				try
				{
					if (Sioux.IsProfile) Sioux.Profile($"Scanning jobs for Universal Queue '{Id}' ...");
					inputDevice.Scan();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"Job scan failed for Shared device '{inputDevice.Name}' of queue '{m_id}' : {e.Message}");
					throw;
				}
			}

			if (store != null)
			{
				try
				{
					if (Sioux.IsProfile) Sioux.Profile($"Reloading previously stored jobs for Universal Queue '{Id}' ...");
					// Blocks on the async store call, which is acceptable because this runs either
					// inline during warm boot or on its own work item.
					var pendingJobs = store.GetJobsForQueueAsync(Id, CancellationToken.None).GetAwaiter().GetResult();
					if (Sioux.IsProfile) Sioux.Profile($"Found {pendingJobs.Count} previously stored job(s) for Universal Queue '{Id}'");

					foreach (var job in pendingJobs)
					{
						// Complete maps to Idle because the upload is finished: the job is ready
						// to be analysed and released. Aborted and Expired map to Failed. Pulled
						// and any unknown status map back to Pending.
						var status = job.Status switch
						{
							ChunkedJobStatus.Complete => HALJobStatus.Idle,
							ChunkedJobStatus.Pending => HALJobStatus.Pending,
							ChunkedJobStatus.Aborted => HALJobStatus.Failed,
							ChunkedJobStatus.Expired => HALJobStatus.Failed,
							ChunkedJobStatus.Pulled => HALJobStatus.Pending,
							_ => HALJobStatus.Pending
						};

						// Reads the per-job settings back from the same "JobConfiguration"
						// metadata key that CreateNewJob writes; this is null when the job has no
						// metadata.
						var customConfig = job.Metadata?.Get<DesiredJobConfiguration>("JobConfiguration");

						// The delegates defer file access to the store: editing goes through the
						// job's stored QueueId, and removal goes through this queue's Id.
						var halJob = new UniversalJob(job.Id, job.OriginalJobSource, job.OriginalJobId, inputDevice.Device, job.GetReadStream, () => store.GetEditableFile(job.Id, job.QueueId), () => store.RemoveJob(job.Id, Id))
						{
							User = job.UserId,
							Date = job.LastWriteDate.ToDateTimeOffset().LocalDateTime,
							Title = job.Title,
							Status = status,
							Size = job.SpoolSize ?? 0,
							Station = job.Station
						};
						// Jobs rebuilt here get a zero Size when the store has no SpoolSize, and a
						// local-time Date taken from the last write.
						inputDevice.AddJob(new Job(Context, inputDevice, halJob, false, customConfig));
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"Job scan failed for custom job store for queue '{m_id}': [{e.GetType().Name}] {e.Message}");
					throw;
				}
			}

			// Counts every job now on the printer, including any that were there before this scan.
			if (Sioux.IsVerbose) Sioux.Verbose($"Queue '{Name}' ({m_id}) scanned ({inputDevice?.JobCount ?? 0} job(s) on hold");
		}

		protected override IHALDevice? StatusDevice => this.m_input?.Device;

		public override bool UseWesAccounting => false;

		#region External Logs

		/// <summary>
		/// Both external-log hooks throw, so universal queues record no accounting logs before or
		/// after a job.
		/// </summary>
		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			throw new NotSupportedException("Universal queues do not support external logs");
		}

		protected override IPaymentTransaction AddExternalLogAfter(HALLogEntry log, Token token)
		{
			throw new NotSupportedException("Universal queues do not support external logs");
		}

		#endregion

		#region Jobs ...

		protected override void OnJobDeletedCore(Job job)    {}

		/// <summary>
		/// Appends to the caller's list and returns only the number appended: a list already
		/// holding 2 jobs plus 3 matches returns 3 and ends with 5. Admins see every non-deleted
		/// job that passes the filter; other callers must give a token the job matches.
		/// </summary>
		public override int ListJobs(Token token, List<Job> list, bool admin, Func<Job, bool>? filter = null, JobQueue? targetQueue = null)
		{
			Contract.NotNull(list);

			var input = this.m_input;
			if (input == null) return 0;

			var count = 0;
			if (admin)
			{
				foreach (var job in input.Jobs)
				{
					if(job.IsDeleted) continue;
					if (filter != null && !filter(job)) continue;
					list.Add(job);
					++count;
				}
			}
			else
			{
				Contract.NotNull(token);

				foreach (var job in input.Jobs)
				{
					if (job.IsDeleted) continue;
					if (!job.IsMatch(token, targetQueue)) continue;
					if (filter != null && !filter(job)) continue;
					list.Add(job);
					++count;
				}
			}
			
			return count;
		}

		#region Getters...

		/// <summary>
		/// Every held job counts as blocked, and none counts as ready to print.
		/// </summary>
		public override int JobsBlocked => m_input?.JobCount ?? 0;

		public override int JobsToPrint => 0;
		
		#endregion
		#endregion Job scanning and listing...

		#region printing faits divers

		/// <summary>
		/// Returns a snapshot copy. Asking for the shadow jobs alone gives an empty array, since
		/// this queue has no shadow printer.
		/// </summary>
		public override Job[] Jobs(bool shared, bool shadow)
		{
			if (!shared && !shadow)
			{
				throw new InvalidOperationException("Params shared and shadow cannot be false together!");
			}

			var ol = shared ? this.m_input?.Jobs : null;

			var tot = ol?.Count ?? 0;
			if (tot == 0) return Array.Empty<Job>();

			var res = new Job[tot];
			ol?.CopyTo(res, 0);
			return res;
		}

		/// <summary>
		/// The archive is still null-checked before the unconditional NotImplementedException.
		/// </summary>
		public override Job Respawn(IHALArchive archive, bool unblocked)
		{
			Contract.NotNull(archive);

			throw new NotImplementedException("This operation is not supported on this type of queue");
		}

		#endregion

		#region Driver, Brand, File Format...

		public override bool TryGetDriverStoreProperties(out Win32PlatformProperties driverStoreProperties, out DeviceResources resources, bool forceRefresh = false)
		{
			return TryGetDriverStorePropertiesImpl(out driverStoreProperties, out resources, forceRefresh);
		}
		#endregion Driver, Brand, File Format...

		#region Spool Storage

		/// <summary>
		/// Fills only the unset fields of the caller's jobConfig from the queue defaults, mutating
		/// that object; e.g. a null Mono with a default of true becomes true, while an explicit
		/// NbCopies of 3 stays 3. The merged config is stored as job metadata so ScanJobsCore can
		/// restore it, and the job starts Pending until MarkComplete.
		/// </summary>
		public override async Task<Job> CreateNewJob(string? id, DateTime spooledDate, string? remoteJobSource, string? remoteJobId, string userId, string title, long? spoolSize, DesiredJobConfiguration jobConfig, CancellationToken ct)
		{
			if (!this.IsEnabled) throw new InvalidOperationException("This queue is disabled.");

			var printer = this.m_input;

			if (this.DefaultJobConfiguration != null)
			{ // Fill the missing job config items with the default queue preferences

				if (jobConfig.Mono == null && this.DefaultJobConfiguration.Mono != null)
					jobConfig.Mono = this.DefaultJobConfiguration.Mono;

				if (jobConfig.NbCopies == null && this.DefaultJobConfiguration.NbCopies != null)
					jobConfig.NbCopies = this.DefaultJobConfiguration.NbCopies;

				if (jobConfig.PlexingMode == null && this.DefaultJobConfiguration.PlexingMode != null)
					jobConfig.PlexingMode = this.DefaultJobConfiguration.PlexingMode;

				if (string.IsNullOrEmpty(jobConfig.Tray) && !string.IsNullOrEmpty(this.DefaultJobConfiguration.Tray))
					jobConfig.Tray = this.DefaultJobConfiguration.Tray;

			}

			var handle = await this.ChunkedStore.CreateNewJobAsync(Id, userId, title, id, remoteJobSource, remoteJobId, spoolSize, JsonObject.Create("JobConfiguration", JsonObject.FromObject(jobConfig)), ct);

			// The store's id replaces the requested one, which may be null, and the removal
			// delegate below captures this final value.
			id = handle.Id;

			// Station prefers the origin FQDN over the plain origin.
			var halJob = new UniversalJob(id, handle.OriginalJobSource, handle.OriginalJobId, printer!.Device, handle.GetReadStream, handle.GetEditableFile, () => this.ChunkedStore.RemoveJob(id, Id))
			{
				Title = title,
				Status = HALJobStatus.Pending,
				ExpectedSize = spoolSize,
				Date = spooledDate,
				DateCreated = spooledDate,
				User = userId,
				Station = jobConfig.OriginFqdn ?? jobConfig.Origin,
			};

			var job = new Job(Context, printer, halJob, false, jobConfig);
			printer.AddJob(job);

			return job;
		}

		/// <summary>
		/// Accepts only jobs whose HAL job is a UniversalJob on this queue's device; any other job
		/// raises ArgumentException before the store is touched.
		/// </summary>
		private UniversalJob ValidateJob(IJob job)
		{
			if (job.HALJob is not UniversalJob uj)
			{
				throw new ArgumentException("Job[" + job.JobId + "] type is '" + job.GetType().GetFriendlyName() + "' instead of expected 'UniversalJob'.", nameof(job));
			}
			if (uj.Printer != this.m_input!.Device)
			{
				throw new ArgumentException("Job[" + job.JobId + "] is attached to device '" + uj.Printer.Id + "' which does not match device of current queue '" + Id + "'.");
			}
			return uj;
		}

		/// <summary>
		/// The store returns the job's new total size, which becomes uj.Size. On any failure,
		/// cancellation included, the job is marked Failed and the event is raised before the
		/// exception is rethrown.
		/// </summary>
		public override async Task<long> UploadChunk(IJob job, long offset, Slice data, CancellationToken ct)
		{
			var uj = ValidateJob(job);
			try
			{
				var newSize = await this.ChunkedStore.UploadChunkAsync(job.JobId, Id, offset, data, ct);
				uj.Size = newSize;
				return newSize;
			}
			catch (Exception e)
			{
				Sioux.Error($"Failed to store upload chunk of {data.Count} bytes for Job[{job.JobId}] on Queue {Id}: [{e.GetType().GetFriendlyName()}] {e.Message}");
				uj.Status = HALJobStatus.Failed;
				uj.Printer.JobStatusChanged?.Invoke(uj.Printer, new JobEventArgs(job.JobId, HALJobStatus.Failed));
				throw;
			}
		}

		/// <summary>
		/// Unlike the other chunk operations, this skips ValidateJob and goes straight to the
		/// store.
		/// </summary>
		public override Task<(ChunkedJobStatus Status, long OctetsUploaded)> GetChunkedJobStatus(IJob job, CancellationToken ct)
		{
			return this.ChunkedStore.GetStatusForJob(job.JobId, Id, ct);
		}

		/// <summary>
		/// After the store finishes the job, its read delegate is swapped for the finished handle's
		/// delegate and its status set to Idle, which matches how ScanJobsCore maps Complete.
		/// Returns -1 when the store has no spool size.
		/// </summary>
		public override async Task<long> MarkComplete(IJob job, CancellationToken ct)
		{
			var uj = ValidateJob(job);
			var handle = await this.ChunkedStore.FinishJobAsync(job.JobId, Id, ct);
			uj.SetGetReadStream(handle.GetReadStream);
			uj.Status = HALJobStatus.Idle;
			uj.Printer.JobStatusChanged?.Invoke(uj.Printer, new JobEventArgs(job.JobId, HALJobStatus.Idle));

			return handle.SpoolSize ?? -1L;
		}

		/// <summary>
		/// Repeats the ValidateJob checks inline. The store abort runs first, so if it throws, the
		/// job keeps its current status and no event is raised.
		/// </summary>
		public override async Task MarkFailed(IJob job, CancellationToken ct)
		{
			if (job.HALJob is not UniversalJob uj)
			{
				throw new ArgumentException("Job[" + job.JobId + "] type is '" + job.GetType().GetFriendlyName() + "' instead of expected 'UniversalJob'.", nameof(job));
			}
			if (uj.Printer != this.m_input!.Device)
			{
				throw new ArgumentException("Job[" + job.JobId + "] is attached to device '" + uj.Printer.Id + "' which does not match device of current queue '" + Id + "'.");
			}

			await this.ChunkedStore.AbortJobAsync(job.JobId, Id, ct);
			uj.Status = HALJobStatus.Failed;
			uj.StatusMessage = "JobCancelled";
			uj.Printer.JobStatusChanged?.Invoke(uj.Printer, new JobEventArgs(job.JobId, HALJobStatus.Failed));
		}

		#endregion

		#region IPP "Get-Printer-Attributes" handling...

		/// <summary>
		/// Checks are made in order, disabled before paused, so a disabled paused queue reports
		/// "shutdown" and rejects jobs, while a paused queue still accepts jobs but reports the
		/// stopped state.
		/// </summary>
		protected override void FillIppAttributesCore(IppPrinterAttributes attributes)
		{
			attributes.PrinterMakeAndModel = "Universal Printing Queue";

			// the queue is disabled
			if (!IsEnabled)
			{
				// Indicates that this printer object will reject incoming print jobs.
				attributes.PrinterIsAcceptingJobs = false;
				// Indicates that one or more printer components has reported an error that has caused it to stop (as defined in IEEE ISTO5100.11).
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = ["shutdown"];
				attributes.PrinterStateMessage = "Queue is disabled";
				return; // reject everything else
			}

			// the queue is paused
			if (this.IsPaused)
			{
				// Indicates that this printer object will accept incoming print jobs.
				attributes.PrinterIsAcceptingJobs = true;
				// Indicates that one or more printer components has reported an error that has caused it to stop (as defined in IEEE ISTO5100.11).
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = ["paused"];
				attributes.PrinterStateMessage = "Queue is paused";
				return; // most other things are ignored
			}

			// the queue is up and ready to print
			// Indicates that this printer object will accept incoming print jobs.
			attributes.PrinterIsAcceptingJobs = true;
			// Indicates that this printer object is ready to print a job.
			attributes.PrinterState = IppPrinterState.Idle;
			attributes.PrinterStateReasons = ["none"];
			attributes.PrinterStateMessage = "Queue is ready";
		}

		#endregion

		#region Tag Handling

		/// <summary>
		/// Adds the "universal" tag to this queue's dynamic tags.
		/// </summary>
		protected override string[]? GetDynamicTags() => [ "universal" ];

		#endregion

		#region Replicatable Elements

		/// <summary>
		/// Forwards every member to the wrapped queue, so values are read live at each call; only
		/// ItemType is fixed at "universal-queue".
		/// </summary>
		sealed class ReplicableItem(UniversalQueue queue) : IReplicableItem
		{
			public UniversalQueue Queue { get; } = queue;

			public string ItemType => "universal-queue";

			public string ItemGUID => Queue.ItemGUID;

			public long ItemVersion => Queue.ItemVersion;

			public bool ItemScopeIsLocal => Queue.ItemScopeIsLocal;

			public string ItemLocalId => Queue.ItemLocalId;

			public string ItemOwner => Queue.ItemOwner;

			public DateTime ItemLastModified => Queue.ItemLastModified;

			public DateTime ItemLastModifiedUtc => Queue.ItemLastModifiedUtc;

			public string ItemEtag => Queue.ItemEtag;

			public string ItemGetData(out string format)
			{
				return Queue.ItemGetData(out format);
			}

			public List<IReplicableItem> ItemGetDependencies()
			{
				return Queue.ItemGetDependencies();
			}
		}

		#endregion
	}
}
