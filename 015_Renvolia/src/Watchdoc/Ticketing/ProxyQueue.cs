/*
 * Presents a queue tied to a remote server id: it has no local printers or monitored device, and
 * routes its jobs through an optional custom spooler output (m_customOutput) and that output's job
 * store. A client first calls CreateNewJob, which registers the job on the output. It then sends
 * data through UploadChunk and ends with MarkComplete or MarkFailed; each of these updates the
 * store, sets the job status and raises the printer's JobStatusChanged event. Enabling,
 * initialising and config updates start a background initialisation of the finishing editor. A WES
 * device session handler is created lazily under a lock and killed on disable, delete and
 * shutdown. Status, counter and supply members return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Globalization.Wml;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.WES;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Ticketing
{
	public class ProxyQueue : JobQueue
	{
		#region Fields...

		private static readonly SiouxSink Sioux = new("SPL", nameof(ProxyQueue));

		/// <summary>
		/// Lazy caches for Driver and Brand; ResetInternalCache sets both to null so they are read
		/// again from config.
		/// </summary>
		private string? m_cacheBrand;
		private string? m_cacheDriver;
		/// <summary>
		/// Cache for AccountingDisabled; null means not read yet, and ResetInternalCache clears it.
		/// </summary>
		private bool? m_acctDisabled;

		/// <summary>
		/// Custom spooler output that holds this queue's jobs and store; it stays null unless the
		/// custom spooler is enabled and the context has a spooler.
		/// </summary>
		private CustomSplrPrinter? m_customOutput;
		/// <summary>
		/// Session handler created on first demand by TryGetDeviceSessionHandlerSlow;
		/// InternalKillDeviceSessionHandler detaches it under lock (this).
		/// </summary>
		private WesDeviceSessionHandler? m_deviceSessionHandler;

		#endregion

		#region Public Properties...

		internal string RemoteServerId { get; }
		internal string? RemoteConfigEtag { get; private set; }

		/// <summary>
		/// Uses the configured "original-queue-type". When that is Jobs, it takes the type of the
		/// queue's group instead, or Unknown when there is no group.
		/// </summary>
		protected override QueueType ComputeOriginalQueueType()
		{
			lock (this)
			{
				var type = ConfigNode.GetEnum("original-queue-type", QueueType.Unknown)!;
				if (type == QueueType.Jobs)
				{ // search in group
					var group = Group;
					type = group != null ? group.Type : QueueType.Unknown;
				}
				return type;
			}
		}

		public override string ServerId => RemoteServerId;

		public override bool IsGhost => true;

		public override IReadOnlyCollection<IPrinter> Printers => Array.Empty<IPrinter>();

		public override JobPrinter? Shared => null;

		public override JobPrinter? Shadow => null;

		public override CustomSplrPrinter? CustomOutput => m_customOutput;

		public override bool IsPhysicalQueue => true;

		protected override IHALDevice? StatusDevice => null;

		/// <summary>
		/// Computed once from "assets/driver", defaulting to "Device Not Found", then served from
		/// m_cacheDriver until the cache is reset.
		/// </summary>
		public override string Driver => m_cacheDriver ?? (m_cacheDriver = ComputeDriver());

		private string ComputeDriver()
		{
			return m_config.GetString("assets/driver", "Device Not Found");
		}

		/// <summary>
		/// Computed once from "assets/brand", defaulting to "generic"; the brand is also the
		/// fallback spool transformation profile when the finishing editor is initialised.
		/// </summary>
		public override string Brand => m_cacheBrand ?? (m_cacheBrand = ComputeBrand());

		private string ComputeBrand()
		{
			return m_config.GetString("assets/brand", "generic");
		}

		/// <summary>
		/// Refreshes the backup sub-config and clears the local caches. The base reset sits in
		/// finally, so it still runs when the backup update throws.
		/// </summary>
		public override void ResetInternalCache(bool deep = false)
		{
			try
			{
				m_configBackup!.Update(deep);
				m_cacheBrand = null;
				m_cacheDriver = null;
				m_acctDisabled = null;
			}
			finally
			{
				base.ResetInternalCache(deep);
			}
		}

		public override bool HasJobs => true;

		public override bool HasStatus => false;

		public override bool HasSupplies => false;

		public override bool HasHistory => false;

		/// <summary>
		/// "auto" (any case) counts as capable; any other value is parsed as a boolean, and an
		/// unparsable value gives false for color.
		/// </summary>
		public override bool IsColorCapable
		{
			get
			{
				var mode = GetColorCapableMode();
				if ("auto".Equals(mode, StringComparison.OrdinalIgnoreCase)) return true;
				return mode.ToBoolean(false);
			}
		}

		/// <summary>
		/// Same rule as color, but an unparsable value defaults to true.
		/// </summary>
		public override bool IsDuplexCapable
		{
			get
			{
				var mode = GetDuplexCapableMode();
				if ("auto".Equals(mode, StringComparison.OrdinalIgnoreCase)) return true;
				return mode.ToBoolean(true);
			}
		}

		/// <summary>
		/// Same rule as duplex: "auto" gives true, and an unparsable value defaults to true.
		/// </summary>
		public override bool IsLargeCapable
		{
			get
			{
				var mode = GetLargeCapableMode();
				if ("auto".Equals(mode, StringComparison.OrdinalIgnoreCase)) return true;
				return mode.ToBoolean(true);
			}
		}

		/// <summary>
		/// StatusDevice is always null here, so this and IsPlotter reduce to the base values.
		/// </summary>
		public override bool IsMfp => base.IsMfp || (StatusDevice?.IsMfp ?? false);

		public override bool IsPlotter => base.IsPlotter || (StatusDevice?.IsPlotter ?? false);

		public override bool IsPaperLow => false;

		public override bool IsPaperOut => false;

		public override bool IsPaperJam => false;

		public override bool IsTonerLow => false;

		public override bool IsTonerOut => false;

		#endregion

		#region Constructor...

		/// <summary>
		/// ServerId returns RemoteServerId, so the id is assigned before LoadInfos loads the queue
		/// node.
		/// </summary>
		public ProxyQueue(WatchdocContext context, XmlNode nodeQueue, string serverId) : base(context)
		{
			this.RemoteServerId = serverId;
			LoadInfos(nodeQueue, false, false);
		}

		#endregion

		#region Start / Stop...

		protected override void OnPausing()
		{
			throw new NotSupportedException("Cannot pause proxy queue!");
		}

		protected override void OnResuming()
		{
			throw new NotSupportedException("Cannot resumle proxy queue!");
		}

		/// <summary>
		/// Marks the custom output's device Ready, then starts the finishing editor initialisation
		/// in the background without waiting for it.
		/// </summary>
		protected override void OnEnabling()
		{
			if (m_customOutput != null && m_customOutput != null)
			{
				m_customOutput.SyncStatus(m_customOutput.Device!, HALDeviceStatus.Ready);
			}

			// The task is discarded, so failures inside it are not seen by the caller of
			// OnEnabling.
			_ = Task.Run(async () =>
			{
				var config = this.ExtractSpoolingQueueConfig();
				// IppAttribute mode is always used. SpoolTransfo is added when the Pull or Json
				// protocol is enabled, and applyOnForm is true only for Json. The
				// non-short-circuit | still evaluates both protocol checks.
				var modes = new List<AlterFinishingMode> { AlterFinishingMode.IppAttribute };

				bool applyOnForm = config.IsProtocolEnabled(SendSpoolProtocol.Json);
				if (config.IsProtocolEnabled(SendSpoolProtocol.Pull) | applyOnForm)
				{
					modes.Add(AlterFinishingMode.SpoolTransfo);
				}

				// The profile comes from "spool-transformation/profile" and falls back to Brand.
				// The delegate lets the editor read the current IPP model cache version.
				await base.FinishingEditor!.Init(modes, base.Context.SpoolEditor!, ConfigNode.GetString("spool-transformation/profile", Brand)!, applyOnForm, () => GetCacheVersion(PrinterQueue.CacheKeys.IppModelCacheKey), null, CancellationToken.None);
			});
		}

		protected override void OnDisabling(QueueDisabledReason reason)
		{
			// A queue that is already disabled needs no teardown.
			if (!IsEnabled) return;

			try
			{
				// Blocks until the handler is killed. Non-fatal failures are only logged, so
				// disabling still proceeds; fatal errors propagate.
				if (m_deviceSessionHandler != null) TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning("Failed to disable queue " + m_id + " (2) : " + e.Message);
			}
		}

		protected override void DeleteCore()
		{
			try
			{
				// Same teardown as disabling, but it runs whether or not the queue is enabled.
				if (m_deviceSessionHandler != null) TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning("Failed to delete the sessionHandler of the queue " + m_id + " (2) : " + e.Message);
			}
		}

		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
			// The backup sub-config must be wrapped before anything reads it; ResetInternalCache
			// calls Update on it.
			m_configBackup = m_config.WrapSubConfigNodeUnsafe("backup", true);
			RemoteConfigEtag = m_config.GetString("@etag");

			if (IsCustomSpoolerEnabled && this.Context.Spooler != null)
			{ // CustomOutput Where INFO IS...
				// Creates the custom output for this queue's device. Its id gets a "_CO" suffix so
				// it differs from the queue id.
				m_customOutput = TaskHelpers.AwaitResult(CustomSplrPrinter.GetPrinterAsync(this.Context, this.Context.Spooler, new UniversalDevice(Id, Name), this, CancellationToken.None));
				m_customOutput.Queue = this;
				m_customOutput.Id = m_id + "_CO";
			}
		}

		protected override void OnInitializing()
		{
			// Finishing templates are loaded synchronously, before the background editor
			// initialisation starts.
			LoadFinishingTemplates();
			_ = Task.Run(async () =>
			{
				var config = this.ExtractSpoolingQueueConfig();
				var modes = new List<AlterFinishingMode> { AlterFinishingMode.IppAttribute };

				bool applyOnForm = config.IsProtocolEnabled(SendSpoolProtocol.Json);
				if (config.IsProtocolEnabled(SendSpoolProtocol.Pull) | applyOnForm)
				{
					modes.Add(AlterFinishingMode.SpoolTransfo);
				}

				await FinishingEditor!.Init(modes, Context.SpoolEditor!, ConfigNode.GetString("spool-transformation/profile", Brand)!, applyOnForm, () => GetCacheVersion(PrinterQueue.CacheKeys.IppModelCacheKey), null, CancellationToken.None);
			});
		}

		/// <summary>
		/// Loads jobs either on the calling thread (forceInline) or on a named worker item.
		/// ShouldBeRestarted is set before the fatal-error check, so the queue is flagged even when
		/// the exception is rethrown.
		/// </summary>
		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
			try
			{
				// METAINFOS + PRS + SPOOLS Loading.
				if (forceInline)
				{
					ScanJobs(null);
				}
				else
				{
					ThreadMaster.UnsafeQueueUserWorkItem(ScanJobs, null, "JobQueue[" + m_id + "]_ScanJobs");
				}
			}
			catch (Exception e)
			{
				ShouldBeRestarted = true;
				if (e.IsFatalError()) throw;
				Sioux.Fatal("StartMonitor thread failed for queue '" + m_id + "'", e);
			}
		}

		protected override void StartMonitorCore() { }

		protected override void InitiateShutdownCore(bool batched = false) { }

		protected override void ShutdownCore(bool batched = false)
		{
			TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
		}

		#endregion

		#region Job Scanning...

		/// <summary>
		/// Entry point for the worker item. Every exception, fatal or not, is caught here and only
		/// flags the queue for restart and logs it.
		/// </summary>
		protected void ScanJobs(object? state)
		{
			try
			{
				ScanJobsCore();
			}
			catch (Exception e)
			{
				ShouldBeRestarted = true;
				Sioux.Fatal("ScanJobs failed for queue '" + m_id + "'", e);
			}
		}

		/// <summary>Scan all Sources to detect and update new Jobs</summary>
		private void ScanJobsCore()
		{
			// Disabled queues, or queues with any disabled reason, are not scanned.
			if (!m_isEnabled) { return; }
			if (DisabledReason != QueueDisabledReason.None) { return; }

			var customSplr = CustomOutput;
			if (customSplr != null)
			{
				// Classic Spooler.
				try
				{
					customSplr.Scan();
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					Sioux.Error("Job scan failed for Shared device '" + customSplr.Name + "' of queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					// Rethrown after logging so that ScanJobs marks the queue for restart.
					throw;
				}
			}

			if (Sioux.IsVerbose)
			{
				// Reports 0 jobs when there is no custom output.
				Sioux.Verbose(string.Format("Queue '{0}' ({1}) scanned ({2} job(s) on store)", Name, m_id, customSplr != null ? customSplr.JobCount : 0));
			}
		}

		#endregion

		#region Jobs...

		/// <summary>
		/// Appends matching jobs to the caller's list without clearing it, and returns how many
		/// were added. Deleted jobs are always skipped. Admin callers see every job that passes the
		/// filter. Other callers need a token, and a job must also pass IsMatch against the token
		/// and targetQueue. Without a custom output nothing is added and 0 is returned.
		/// </summary>
		public override int ListJobs(Token token, List<Job> list, bool admin, Func<Job, bool>? filter = null, JobQueue? targetQueue = null)
		{
			Contract.NotNull(list);
			int count = 0;

			if (admin)
			{ // all
				var custSplr = CustomOutput;
				if (custSplr != null)
				{
					foreach (var job in custSplr.Jobs)
					{
						if (job.IsDeleted) continue;
						if (filter == null || filter(job))
						{
							list.Add(job);
							count++;
						}
					}
				}
			}
			else
			{
				Contract.NotNull(token);
				var customSplr = CustomOutput;
				if (customSplr != null)
				{
					foreach (var job in customSplr.Jobs)
					{
						if (job.IsDeleted) continue;
						if (job.IsMatch(token, targetQueue))
						{
							if (filter == null || filter(job))
							{
								list.Add(job);
								count++;
							}
						}
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Returns a copy of the custom output's job collection. The shared and shadow flags only
		/// guard against both being false; they do not choose which jobs are returned.
		/// </summary>
		public override Job[] Jobs(bool shared, bool shadow)
		{
			if (!shared && !shadow) throw new InvalidOperationException("Params shared and shadow cannot be false together!");
			var jobs = new Job[CustomOutput!.Jobs.Count];
			CustomOutput.Jobs.CopyTo(jobs, 0);
			return jobs;
		}

		/// <summary>
		/// Stamps the queue's driver on the entry. On a queue that is not color capable, the color
		/// flag and color page count are cleared, so the entry is costed as mono.
		/// </summary>
		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			log.Driver = Driver;
			if (log.IsColor && !IsColorCapable)
			{ // reject the 'color' flag because the queue is NOT color capable
				if (Sioux.IsWarning) Sioux.Warning("Ignoring color flag of " + log.Type + " log entry #" + log.JobId + " because queue '" + m_id + "' is monochrome only.");
				log.IsColor = false;
				log.ColorPages = 0;
			}
		}

		/// <summary>
		/// Only printed entries, or entries of type "scan", are charged. A temporary Job built from
		/// the entry computes the cost and is disposed on return. When the cost is positive and not
		/// already paid, it is written to the entry and charged through DoExternalAccounting. A
		/// payment failure is logged and recorded in statistics, and null is returned instead of a
		/// transaction.
		/// </summary>
		protected override IPaymentTransaction? AddExternalLogAfter(HALLogEntry log, Token token)
		{
			// has the job been printed or scanned ?
			if (!log.IsPrinted && !string.Equals(log.Type, "scan", StringComparison.OrdinalIgnoreCase))
				return null;

			IPaymentTransaction? transaction = null;

			if (token == null)
			{ // should never happen, because proto would deserve a login ?
				return null;
			}

			// The Job gets its own copy of the token, and the using declaration disposes it when
			// the method returns.
			using var job = new Job(Context, this, log, new Token(token), null);
			double cost = job.Cost(token, this);
			if (cost > 0 && !log.AlreadyPaid)
			{
				job.UnblockCost = log.Cost = cost;
				try
				{
					transaction = DoExternalAccounting(job.Token, job, cost);
				}
				catch (Exception e)
				{
					Sioux.Error(string.Format("Failed to pay log entry {0} ({1} pages, {2} units) for queue '{3}' : {4}", log.JobId, log.Pages, log.Cost, m_id, e.Message), e);
					Context.Statistics.FailureAddDocument(job, FailureCode.JobError, FailureType.Spooler, "Failed to pay for a job", string.Format("Failed to pay log entry {0} ({1} pages, {2} units) for queue '{3}' : {4}", log.JobId, log.Pages, log.Cost, m_id, e.Message));
				}
			}

			return transaction;
		}

		public override Job Respawn(IHALArchive archive, bool unblocked)
		{
			Contract.NotNull(archive);
			if (Sioux.IsDebug) Sioux.Debug("Respawning archive #" + archive.Id + " on queue '" + m_id + "' [" + (unblocked ? " UNBLOCKED" : " BLOCKED") + "]");

			throw new NotImplementedException("ProxyQueue.Respawn()");
		}

		#endregion

		#region Status...

		public override HALDeviceStatus Status => HALDeviceStatus.Unknown;

		public override string? GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return null;
		}

		public override string? GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return null;
		}

		public override int PagesBlocked => 0;

		public override int PagesBlockedColor => 0;

		public override int JobsBlocked => 0;

		public override int PagesToPrint => 0;

		public override int PagesToPrintColor => 0;

		public override int JobsToPrint => 0;

		public override bool HasMonitoredDevices => false;

		protected override HALQueuesCounters? GetStatusCounters()
		{
			return null;
		}

		protected override HALQueueMetaData? GetMetaData()
		{
			return null;
		}

		/// <summary>
		/// A4 simplex mono speed is the base value; the other speed properties fall back to it when
		/// their own setting is missing or not positive.
		/// </summary>
		public int? PpmSimplexA4Mono => m_configProfile.GetInt("speed/@ppm-mono");

		public int? PpmSimplexA4Color
		{
			get
			{
				// A null or non-positive configured value fails the val > 0 test, so the A4 mono
				// speed is used instead.
				int? val = m_configProfile.GetInt("speed/@ppm-color");
				return val > 0 ? val : PpmSimplexA4Mono;
			}
		}

		public int? PpmSimplexA3Mono
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-a3-mono");
				return val > 0 ? val : PpmSimplexA4Mono;
			}
		}

		public int? PpmSimplexA3Color
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-a3-color");
				// Without its own setting, the A3 color speed is derived from the A4 color and A3
				// mono speeds through KTL.LowestNotZero.
				return val > 0 ? val : KTL.LowestNotZero(PpmSimplexA4Color, PpmSimplexA3Mono);
			}
		}

		public int? PpmDuplexA4Mono
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-duplex-mono");
				return val > 0 ? val : PpmSimplexA4Mono;
			}
		}

		public int? PpmDuplexA4Color
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-duplex-color");
				// Duplex color speeds fall back through KTL.LowestNotZero on related speeds, and
				// these can themselves be derived, so one configured mono speed can feed every
				// property.
				return val > 0 ? val : KTL.LowestNotZero(PpmDuplexA4Mono, PpmSimplexA4Color);
			}
		}

		public int? PpmDuplexA3Mono
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-duplex-a3-mono");
				return val > 0 ? val : KTL.LowestNotZero(PpmDuplexA4Mono, PpmSimplexA3Mono);
			}
		}

		public int? PpmDuplexA3Color
		{
			get
			{
				int? val = m_configProfile.GetInt("speed/@ppm-duplex-a3-color");
				return val > 0 ? val : KTL.LowestNotZero(PpmDuplexA3Mono, PpmDuplexA4Color);
			}
		}

		/// <summary>
		/// Jobs already printing are estimated at zero. Copies of 0 are treated as 1, so 3 logical
		/// pages with 0 copies gives 3 pages, and color pages are scaled by the same copy count.
		/// </summary>
		public override TimeSpan EstimateDelay(IJob job)
		{
			Contract.NotNull(job);
			if (job.State == JobState.Printing) return TimeSpan.Zero;

			int copies = Math.Max(job.Copies, 1);	// @2024-05-16: handle "copies == 0" like "copies == 1"

			int pages = job.LogicalPages * copies;
			if (pages <= 0) return TimeSpan.Zero;

			int cpages = job.ColorPages * copies;
			return EstimateDelay(pages, cpages, job.IsLargeFormat, job.IsDuplex);
		}

		/// <summary>
		/// Chooses the mono and color speeds from the duplex and large flags, and caps color pages
		/// at the total. Mono time is (pages - cpages) minutes divided by ppm, and color time is
		/// cpages minutes divided by cppm. Example: 10 pages, 4 color, 20 mono ppm, 10 color ppm
		/// gives 6/20 min (18 s) plus 4/10 min (24 s), which is 42 s.
		/// </summary>
		public TimeSpan EstimateDelay(int pages, int cpages, bool large, bool duplex)
		{
			if (pages <= 0) return TimeSpan.Zero;
			if (cpages > pages) cpages = pages;

			int? ppm = (duplex
				? (large ? PpmDuplexA3Mono : PpmDuplexA4Mono)
				: (large ? PpmSimplexA3Mono : PpmSimplexA4Mono));

			// By default, we currently have the same speed for color and mono printing...
			// It might change for specific printer, but we are trying to keep it as simple as possible !
			int? cppm = cpages <= 0 ? 0 : (duplex
				? (large ? PpmDuplexA3Color : PpmDuplexA4Color)
				: (large ? PpmSimplexA3Color : PpmSimplexA4Color));

			// A zero or negative mono speed is replaced by defaults: 30 mono and 20 color ppm for
			// an MFP, otherwise 10 and 8. The color default is overwritten even when there are no
			// color pages, and it then has no effect.
			if (ppm <= 0) { ppm = IsMfp ? 30 : 10; cppm = IsMfp ? 20 : 8; }

			//NOTE: how do we specify an estimate when copying ?
			// for now, we assume that 'pages' has already factored the number of requested copies
			// => (pages * copies) / ppm * 60 * 1000 == copies * (pages / ppm * 60 * 1000)

			var mono = (cpages < pages && ppm > 0 ? (TimeSpan.TicksPerMinute * (pages - cpages) / ppm) : 0);
			// ppm and cppm are nullable, so mono and col are nullable longs; a null speed makes
			// its comparison false and contributes zero ticks.
			var col = cpages > 0 && cppm > 0 ? (TimeSpan.TicksPerMinute * cpages / cppm) : 0;

			return new TimeSpan((mono ?? 0) + (col ?? 0));
		}

		/// <summary>
		/// Estimates the delay from the pages still to print, all treated as A4 simplex. It adds 30
		/// seconds when the device status is Processing.
		/// </summary>
		public override TimeSpan Delay
		{
			get
			{
				int pages = PagesToPrint;
				if (pages <= 0) return TimeSpan.Zero;
				TimeSpan delay = EstimateDelay(pages, PagesToPrintColor, false, false);
				if (Status == HALDeviceStatus.Processing) delay = delay.Add(TimeSpan.FromSeconds(30));
				return delay;
			}
		}

		#endregion

		protected override void OnJobDeletedCore(Job job)
		{ }

		/// <summary>
		/// Only acts when the custom spooler is enabled: it pushes the new spooling config to the
		/// running spooler, creates or reloads the custom output, and restarts the finishing editor
		/// initialisation. Returning false when the context has no spooler skips
		/// base.OnAfterUpdateInfo.
		/// </summary>
		protected override bool OnAfterUpdateInfo(bool mustReboot)
		{
			if (IsCustomSpoolerEnabled)
			{
				var newSplrConfig = this.ExtractSpoolingQueueConfig();
				if (newSplrConfig is not null)
				{
					// We want to notify the spooler (if running on the queue) that the config has changed.
					// Even if this is not obvious, we keep this code for multiple reasons :
					//		- this is done to tell a running spooler to shut down (in case we stop it or change its protocol)
					//		- this is used by the spooler to check at each iteration if a job was pull by a user for printing
					var spooler = Context.Spooler;
					if (spooler == null) return false;

					TaskHelpers.AwaitCompletion(spooler.UpdateConfig(m_id, newSplrConfig, CancellationToken.None));
				}

				// A custom output is created here if none exists yet. An existing one reloads its
				// config and receives the spooling config a second time, so the spooler restarts
				// with it.
				if (m_customOutput == null && Context.Spooler != null)
				{
					m_customOutput = TaskHelpers.AwaitResult(CustomSplrPrinter.GetPrinterAsync(this.Context, this.Context.Spooler, new UniversalDevice(Id, Name), this, CancellationToken.None));
				}
				else if(m_customOutput != null)
				{
					// The device already exists on watchdoc DB. Not finishing editor nor spooler.
					// Time to try reloading our config.
					m_customOutput.ReloadConfig();
					if (newSplrConfig is not null)
					{
						// We need to tell the spooler to restart to account for the new config.
						var spooler = Context.Spooler;
						if (spooler == null) return false;

						TaskHelpers.AwaitCompletion(spooler.UpdateConfig(m_id, newSplrConfig, CancellationToken.None));
					}
				}

				// Same mode selection as OnEnabling, recomputed from the updated spooling config.
				_ = Task.Run(async () =>
				{
					var config = this.ExtractSpoolingQueueConfig();
					var modes = new List<AlterFinishingMode> { AlterFinishingMode.IppAttribute };

					if (config.IsProtocolEnabled(SendSpoolProtocol.Pull) | config.IsProtocolEnabled(SendSpoolProtocol.Json))
					{
                        modes.Add(AlterFinishingMode.SpoolTransfo);
                    }

					await FinishingEditor!.Init(modes, Context.SpoolEditor!, ConfigNode!.GetString("spool-transformation/profile", Brand)!, config.IsProtocolEnabled(SendSpoolProtocol.Json), () => GetCacheVersion(PrinterQueue.CacheKeys.IppModelCacheKey), null, CancellationToken.None);
				});
			}
			return base.OnAfterUpdateInfo(mustReboot);
		}

		#region Sensors...

		public override IHALMonitor? StatusMonitor => null;

		#endregion

		#region Handler...

		/// <summary>
		/// Returns the cached handler, or tries to create one with required set to true, so
		/// creation errors propagate to the caller instead of yielding null.
		/// </summary>
		public override WesDeviceSessionHandler? DeviceSessionHandler
		{
			get
			{
				WesDeviceSessionHandler? handler = m_deviceSessionHandler;
				if (handler == null)
				{
					if (!TryGetDeviceSessionHandler(out handler, true)) return null;
				}
				return handler;
			}
		}
		public override bool SupportsDeviceSessionHandler => true;

		/// <summary>
		/// Lock-free fast path on the field; TryGetDeviceSessionHandlerSlow re-checks it under
		/// lock, so concurrent callers create at most one handler.
		/// </summary>
		public override bool TryGetDeviceSessionHandler(out WesDeviceSessionHandler? handler, bool required)
		{
			handler = m_deviceSessionHandler;
			return handler != null || TryGetDeviceSessionHandlerSlow(out handler, required);
		}

		private bool TryGetDeviceSessionHandlerSlow(out WesDeviceSessionHandler? handler, bool required)
		{
			lock (this)
			{
				handler = m_deviceSessionHandler;
				if (handler == null)
				{
					try
					{
						// The handler is stored only when creation does not throw. A null result
						// is stored as well, so the next call tries again.
						handler = InternalCreateDeviceSessionHandler(required);
						m_deviceSessionHandler = handler;
					}
					catch (Exception e)
					{
						if (e.IsFatalError()) throw;
						// When required, every creation error propagates. Otherwise it is logged
						// only at debug level and the method returns false.
						if (required) throw;
						if (Sioux.IsDebug) Sioux.Warning("Failed to create WES Session Handler for queue " + Id + ": [" + e.GetType().Name + "] " + e.Message);
						handler = null;
					}
				}
				return handler != null;
			}
		}

		/// <summary>
		/// Refuses a handler for a disabled queue, for a queue without NetPod enabled, and for a
		/// missing WES profile. A missing NetPod only warns, even with throwOnError. The other
		/// refusals throw when throwOnError is set and otherwise return null.
		/// </summary>
		private WesDeviceSessionHandler? InternalCreateDeviceSessionHandler(bool throwOnError)
		{
			if (!IsEnabled)
			{ // HOLD ON !
				if (throwOnError) throw new InvalidOperationException($"Queue '{Id}' cannot have a WES Session Handler because it is disabled ({DisabledReason})");
				return null;
			}
			if (!IsNetPodEnabled)
			{ // not supposed to have a NetPod !
				if (throwOnError) Sioux.Warning("Queue '" + Id + "' is not configured to have a WES Session Handler! Please update the configuration (box-enabled == false)");
				return null;
			}

			var profile = this.GetWesProfile();
			if (profile == null)
			{
				// Picks the error message by the configured profile id: none at all, the "$CUSTOM"
				// marker, or an id whose profile was not found.
				switch(NetPodProfileId)
				{
					case null:
					{ // no profile
						if (throwOnError) throw new InvalidOperationException("Queue '" + Id + "' has no WES profile defined! Please update the configuration (netpod-profile == null)");
						break;
					}
					case "$CUSTOM":
					{ // legacy "Custom NetPOD settings"
						if (throwOnError) throw new InvalidOperationException("Custom NetPOD settings are not supported anymore! Please update the configuration of queue '" + Id + "' to use WES profiles (netpod-profile == '$CUSTOM')");
						break;
					}
					default:
					{ // refers to a config that does not exist anymore?
						if (throwOnError) throw new InvalidOperationException($"Queue '{Id}' refers to missing WES profile '{NetPodProfileId}' ! Please check the configuration (netpod-profile != null)");
						break;
					}
				}
				return null;
			}

			return profile.CreateSessionHandler(this);
		}

		private async Task InternalKillDeviceSessionHandler(CancellationToken ct)
		{
			WesDeviceSessionHandler? handler;
			// The field is swapped to null under the lock, so only one caller gets the handler to
			// kill. Kill is then awaited outside the lock.
			lock (this)
			{
				handler = m_deviceSessionHandler;
				m_deviceSessionHandler = null;
			}

			if (handler != null)
			{
				if (Sioux.IsVerbose && SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
					Sioux.Verbose("Killing " + handler.GetType().Name + " session state on queue '" + m_id + "'");

				try
				{
					await handler.Kill(ct);
				}
				catch (Exception e)
				{
					// Non-fatal kill failures are logged, and only when the process is not
					// terminating, so teardown carries on.
					if (e.IsFatalError()) throw;
					if (Sioux.IsWarning && SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
						Sioux.Warning("Failed to kill " + handler.GetType().Name + " session state on Queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		/// <summary>
		/// Drops the reference without calling Kill on the handler.
		/// </summary>
		internal void NukeDeviceSessionHandler()
		{
			m_deviceSessionHandler = null;
		}

		/// <summary>
		/// Read once from "queue-config/accounting/disabled", default false, then cached in
		/// m_acctDisabled.
		/// </summary>
		public bool AccountingDisabled => m_acctDisabled ??= m_config.GetBoolean("queue-config/accounting/disabled", false);

		/// <summary>
		/// When there is no handler or no WES instance, the result is AccountingDisabled; otherwise
		/// it is the instance's WesAccounting flag. Non-fatal errors give false.
		/// </summary>
		public override bool UseWesAccounting
		{
			get
			{
				// This is the general/default accounting mode of this queue.
				try
				{
					if (!TryGetDeviceSessionHandler(out var handler, false) || handler.WesInstance == null)
					{
						return AccountingDisabled;
					}
					return handler.WesInstance.WesAccounting;
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
				}
				return false;
			}
		}
		#endregion Handlers...

		#region Accounting Devices...

		/// <summary>
		/// Needs an enabled queue and a custom output. The store creates the job and may return
		/// another id, which replaces the given id. That id is used for the UniversalJob and
		/// captured by its removal callback. The new Job is added to the output's job list before
		/// it is returned, in Spooling status.
		/// </summary>
		public async override Task<Job> CreateNewJob(string id, DateTime spooledDate, string? remoteJobSource, string? remoteJobId, string userId, string title, long? spoolSize, DesiredJobConfiguration jobConfig, CancellationToken ct)
		{
			if (!IsEnabled) throw new InvalidOperationException("This queue is disabled.");
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Id + "] cannot create new job when customSplr is disabled");
				throw new InvalidOperationException("Create new job called when custom splr is disabled");
			}

			var printer = m_customOutput;

			var storeJob = await m_customOutput.Store!.CreateNewJobAsync(Id, userId, title, id, remoteJobSource, remoteJobId, spoolSize, null, ct);
			id = storeJob.Id;
			// The stream and editable-file delegates point at the store job, and the last delegate
			// removes the job from the store by its final id.
			var halJob = new UniversalJob(id, storeJob.OriginalJobSource, storeJob.OriginalJobId, printer.Device!, storeJob.GetReadStream, storeJob.GetEditableFile, () => m_customOutput.Store!.RemoveJob(id, Id))
			{
				Title = title,
				Status = HALJobStatus.Spooling,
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

		/// <summary>Make sure that a job belongs to us or throw</summary>
		/// <returns>This queue's job for the job.</returns>
		private UniversalJob ValidateJob(IJob job)
		{
			// This errors should never happen. Because of code regression tests are mandatory after queue refactorization.
			if (job.HALJob is not UniversalJob uJob) throw new ArgumentException($"Job[{job.JobId}] type is '{job.GetType().GetFriendlyName()}' instead of expected 'UniversalJob'.", nameof(job));
			if (uJob.Printer != m_customOutput!.Device) throw new ArgumentException($"Job[{job.JobId}] is attached to device '{uJob.Printer.Id}' which does not match device of current queue '{Id}'.");
			return uJob;
		}

		/// <summary>
		/// Writes data at offset through the store and keeps the size the store returns as the job
		/// size. On any failure the job is marked Aborted, JobStatusChanged is raised and the
		/// exception is rethrown.
		/// </summary>
		public async override Task<long> UploadChunk(IJob job, long offset, Slice data, CancellationToken ct)
		{
			var uJob = ValidateJob(job);

			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Id + "] cannot upload job chunk when customSplr is disabled");
				throw new InvalidOperationException("Upload job chunk called when custom splr is disabled");
			}
			try
			{
				uJob.Size = await m_customOutput.Store!.UploadChunkAsync(job.JobId, Id, offset, data, ct);
				return uJob.Size;
			}
			catch (Exception e)
			{
				// Error. Killing the job
				Sioux.Error($"Failed to store upload chunk of {data.Count} bytes for Job[{job.JobId}] on Queue {Id}: [{e.GetType().GetFriendlyName()}] {e.Message}");
				uJob.Status = HALJobStatus.Aborted;
				uJob.Printer.JobStatusChanged?.Invoke(uJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Aborted));
				throw;
			}
		}

		public override Task<(ChunkedJobStatus Status, long OctetsUploaded)> GetChunkedJobStatus(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Id + "] cannot get job status when customSplr is disabled");
				throw new InvalidOperationException("Get job status called when custom splr is disabled");
			}

			// Reports the store's status for the job, including the octets uploaded so far.
			return m_customOutput.Store!.GetStatusForJob(job.JobId, Id, ct);
		}

		/// <summary>
		/// Closes the upload in the store and points the job's read stream at the finished store
		/// job, then marks it Spooled and raises JobStatusChanged. It returns the spool size, or -1
		/// when the store reports none.
		/// </summary>
		public async override Task<long> MarkComplete(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Id + "] cannot mark job complete when customSplr is disabled");
				throw new InvalidOperationException("Mark job finished called when custom splr is disabled");
			}

			UniversalJob uJob = ValidateJob(job);

			var storeJob = await m_customOutput.Store!.FinishJobAsync(job.JobId, Id, ct);
			uJob.SetGetReadStream(storeJob.GetReadStream);

			uJob.Status = HALJobStatus.Spooled;
			uJob.Printer.JobStatusChanged?.Invoke(uJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Spooled));
			return storeJob.SpoolSize ?? -1;
		}

		/// <summary>
		/// Runs the same checks as ValidateJob inline, aborts the job in the store, and then marks
		/// it Aborted with the "JobCancelled" message.
		/// </summary>
		public async override Task MarkFailed(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Id + "] cannot mark job failed when customSplr is disabled");
				throw new InvalidOperationException("Mark job failed called when custom splr is disabled");
			}

			if (job.HALJob is not UniversalJob uJob) throw new ArgumentException($"Job[{job.JobId}] type is '{job.GetType().GetFriendlyName()}' instead of expected 'UniversalJob'.", nameof(job));
			if (uJob.Printer != m_customOutput.Device) throw new ArgumentException($"Job[{job.JobId}] is attached to device '{uJob.Printer.Id}' which does not match device of current queue '{Id}'.");

			var storeJob = m_customOutput.Store!;
			await storeJob.AbortJobAsync(job.JobId, Id, ct);

			uJob.Status = HALJobStatus.Aborted;
			uJob.StatusMessage = "JobCancelled";
			uJob.Printer.JobStatusChanged?.Invoke(uJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Aborted));
		}

		#endregion

		/// <summary>
		/// A disabled queue rejects jobs with a "shutdown" reason. A paused queue is reported
		/// Stopped but still accepts jobs. Otherwise it reports Idle and ready.
		/// </summary>
		protected override void FillIppAttributesCore(IppPrinterAttributes attributes)
		{
			if (!IsEnabled)
			{ 
				attributes.PrinterIsAcceptingJobs = false;
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = new[] { "shutdown" };
				attributes.PrinterStateMessage = "Device is disabled";
				return;
			}
			if (IsPaused)
			{
				attributes.PrinterIsAcceptingJobs = true;
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = new[] { "paused" };
				attributes.PrinterStateMessage = "Device is paused";
				return;
			}
			attributes.PrinterIsAcceptingJobs = true;
			attributes.PrinterState = IppPrinterState.Idle;
			attributes.PrinterStateReasons = new[] { "none" };
			attributes.PrinterStateMessage = "Device is ready";
		}
	}
}
