using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Globalization.Wml;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Authentication;
using System.Threading;
using System.Diagnostics;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Text;
using Renvolia.FinishingEdition;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Queues
{
	public class VirtualQueue : JobQueue
	{

		/// <summary>
		/// Shared input printer set by LoadInfosCore; most members dereference it without a null
		/// check, so loading must complete before initialization, scanning or job calls.
		/// </summary>
		protected JobPrinter m_input;
		/// <summary>
		/// Stays null unless the custom spooler is enabled and the context has a spooler; the
		/// chunked-job methods and ValidateJob depend on it.
		/// </summary>
		protected CustomSplrPrinter m_customOutput;

		public VirtualQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense) : base(context)
		{
			LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		/* Devices & Jobs Management  -------------------- */

		private IPrinter[] m_devices = Array.Empty<IPrinter>();

		/// <inheritdoc />
		public override IReadOnlyCollection<IPrinter> Printers => m_devices;

		/// <inheritdoc />
		public override JobPrinter Shared => m_input;

		/// <inheritdoc />
		public override CustomSplrPrinter CustomOutput => m_customOutput;

		/// <inheritdoc />
		public override JobPrinter Shadow => null;

		/// <inheritdoc />
		public override IPrinter Output => null;

		/// <inheritdoc />
		public override bool IsVirtualQueue => true;

		/// <summary>
		/// Lazily filled cache; null means not yet computed, and ResetInternalCache sets it back to
		/// null.
		/// </summary>
		private string m_cacheBrand;

		private string m_cacheDriver;

		/// <summary>
		/// Derived from Driver, so it must be cleared whenever the driver cache is, which
		/// ResetInternalCache does.
		/// </summary>
		private string m_cacheSpoolFormat;

		/// <inheritdoc />
		public override string Driver => m_cacheDriver ?? (m_cacheDriver = ComputeDriver());

		/// <summary>
		/// Returns empty when there is no input device, and the configured "assets/driver" value
		/// (default "Device Not Found") when the device is marked missing.
		/// </summary>
		private string ComputeDriver()
		{
			var device = m_input?.Device;
			if (device is null) return string.Empty;
			return device.IsMissing ? m_config.GetString("assets/driver", "Device Not Found") : device.Driver;
		}

		/// <inheritdoc />
		public override string SpoolFormat => m_cacheSpoolFormat ?? (m_cacheSpoolFormat = PrinterQueue.ExtractSpoolFormatFromDriver(this.Driver));

		/// <inheritdoc />
		public override string Brand => m_cacheBrand ?? (m_cacheBrand = ComputeBrand());
		/// <inheritdoc />
		public override bool CanPrint => false;

		/// <summary>
		/// Reads the input printer's device through StatusDevice and falls back to the configured
		/// "assets/brand", default "generic", when that device is null or missing.
		/// </summary>
		private string ComputeBrand()
		{
			var device = this.StatusDevice;

			return device is not null && !device.IsMissing ? device.Brand : m_config.GetString("assets/brand", "generic");
		}

		/// <summary>
		/// The caches are cleared inside the try so that the base reset still runs if updating the
		/// backup config throws.
		/// </summary>
		public override void ResetInternalCache(bool deep = false)
		{
			try
			{
				m_configBackup.Update(deep);
				m_cacheBrand = null;
				m_cacheDriver = null;
				m_cacheSpoolFormat = null;
			}
			finally
			{
				base.ResetInternalCache(deep);
			}
		}

		/* Monitoring ------------------------------------ */

		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
			// global queue backup config (wids9797: history tab need)
			m_configBackup = m_config.WrapSubConfigNodeUnsafe("backup", true);

			// Input

			var idSource = Tools.KTL.GetTag(nodeQueue, "prn-shared", string.Empty);
			// A queue cannot load without a source device; an empty or absent tag aborts loading
			// with an ArgumentException.
			if (string.IsNullOrEmpty(idSource))
			{
				throw new ArgumentException("Missing field 'prn-shared' for queue '" + m_id + "'", nameof(nodeQueue));
			}

			// One timestamp is shared by every disable path below, so reason and date stay
			// consistent.
			var now = DateTime.Now;

			// When the licence is valid but has blocking disabled, the queue is marked disabled
			// for NoLicense; loading continues so the printers still exist.
			if (Context.License is { IsValid: true, IsBlockingEnabled: false })
			{
				Sioux.Error("Unable to activate the virtual mode for queue '" + m_id + "' because the user licence does not allow it.");
				m_disabledReason = QueueDisabledReason.NoLicense;
				m_disabledDate = now;
			}

			var inputDevice = this.Context.GetDeviceById(idSource);

			// The input printer wraps the device even when it is invalid, so m_input is always set
			// once loading succeeds.
			var inputPrinter = new InputPrinter(this.Context, inputDevice);
			if (!inputDevice.IsValid)
			{ // Source device not found at initialization
				inputDevice.Close();

				// DocuShare queue types stay enabled with a cleared reason when the source device
				// is missing, which also overrides a NoLicense reason set above.
				if (m_type is QueueType.DocuShare or QueueType.DocuShareLogical)
				{
					//# wids3356: do not disable the queue if the parent device is not found
					m_disabledReason = QueueDisabledReason.None;
					m_disabledDate = DateTime.MinValue;
					m_isEnabled = true;
				}
				else
				{
					// NoLicense keeps priority over DeviceNotFound as the disabled reason; only
					// the date and enabled flag are refreshed.
					if (m_disabledReason != QueueDisabledReason.NoLicense) m_disabledReason = QueueDisabledReason.DeviceNotFound;
					m_disabledDate = now;
					m_isEnabled = false;
				}
			}

			if (this.IsCustomSpoolerEnabled && this.Context.Spooler is not null && inputDevice is not null)
			{
				// Waits synchronously for the spooler printer. The ids get suffixes to keep them
				// distinct: queue "Q1" yields "Q1_CO" here and "Q1_Q" for the input.
				m_customOutput = CustomSplrPrinter.GetPrinterAsync(this.Context, this.Context.Spooler, new UniversalDevice(this.Id, this.Name), this, CancellationToken.None).AwaitResult();
				m_customOutput.Queue = this;
				m_customOutput.Id = m_id + "_CO";
			}

			m_input = inputPrinter;
			// Only the input printer is exposed through Printers; the custom output is reached
			// through CustomOutput.
			m_devices = [inputPrinter];

			inputPrinter.Queue = this;
			inputPrinter.Id = m_id + "_Q";
		}

		protected override void OnInitializing()
		{
			try
			{
				// An open failure disables the queue rather than propagating. The event-log entry
				// is written only when the process is not terminating.
				m_input.Open();
			}
			catch (Exception ex)
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					Sioux.Error("Could not initialize Input Device '" + m_input.Name + "' on Queue '" + m_id + "': [" + ex.GetType().Name + "] " + ex.Message);
					Sioux.EventLog(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/alert/cantopenshared", m_input.Name, this.Name) + " " + ex.Message, EventLogEntryType.Warning);
				}
				else
				{
					Sioux.Warning("Could not initialize input printer '" + m_input.Name + "' on queue '" + m_id + "': [" + ex.GetType().Name + "] " + ex.Message);
				}
				m_isEnabled = false;
			}

			// While enabled, the input is kept paused so jobs wait on the queue instead of
			// printing.
			if (m_isEnabled && !m_input.IsPaused)
			{
				m_input.Pause();
			}

			// A disabled queue closes its input and skips Init, description sync and asset work.
			if (!m_isEnabled)
			{
				m_input.Close();
				return;
			}

			m_input.Init(m_xpath);

			// Only fills blanks: a non-empty description or location already on the Windows device
			// is never overwritten.
			if (this.Context.IsSyncConfigOnStart && this.IsAutoSyncMeta && m_input.CanUpdateDescription)
			{
				if (string.IsNullOrEmpty(m_input.Description) && !string.IsNullOrEmpty(this.Description))
				{
					if (Sioux.IsInfo) Sioux.Info("Updating the description of Windows device '" + m_input.Name + "' of queue '" + m_id + "' to: '" + this.Description + "'");
					m_input.UpdateDescription(this.Description, m_input.Location);
				}

				if (string.IsNullOrEmpty(m_input.Location) && !string.IsNullOrEmpty(this.Location))
				{
					if (Sioux.IsInfo) Sioux.Info("Updating the location of Windows device '" + m_input.Name + "' of queue '" + m_id + "' to: '" + this.Location + "'");
					m_input.UpdateDescription(null, this.Location);
				}
			}

			// The install date comes from the current period in the queues config. The install
			// admin is only defaulted when the date was also empty.
			if (m_config.IsEmpty("assets/install-date"))
			{ // automatic install date
				m_config.SetString("assets/install-date", this.Context.ConfigQueues.GetString("periods/current-period", string.Empty));
				if (m_config.IsEmpty("assets/install-admin"))
				{ // idem for the user/computer : let's assume it's automatic
					m_config.SetString("assets/install-admin", "$MAINTENANCE/root");
				}
			}

			// asset maintenance
			if (this.SynchronizeAssets()) NotifyAssetsHaveChanged();
		}

		private bool SynchronizeAssets()
		{
			// check device changes (compared to local queue)
			string brand = this.Brand;
			string model = this.Model;
			string kind = this.Kind;
			string driver = this.Driver;
			string driverVersion = this.StatusDevice?.DriverVersion?.ToString() ?? string.Empty;
			// Date is formatted as yyyyMMdd, so 5 March 2021 becomes "20210305"; an unset date
			// (MinValue) stores empty.
			string driverDate = this.StatusDevice is { } d && d.DriverDate != DateTime.MinValue ? d.DriverDate.ToString("yyyyMMdd") : string.Empty;
			string color = this.IsColorCapable ? "true" : "false";
			string duplex = this.IsDuplexCapable ? "true" : "false";
			string large = this.IsLargeCapable ? "true" : "false";

			string brand_o = m_config.GetString("assets/brand", string.Empty);
			string model_o = m_config.GetString("assets/model", string.Empty);
			string driver_o = m_config.GetString("assets/driver", string.Empty);
			string driverVersion_o = m_config.GetString("assets/driver-version", string.Empty);
			string driverDate_o = m_config.GetString("assets/driver-date", string.Empty);
			string color_o = m_config.GetString("assets/color", string.Empty);
			string duplex_o = m_config.GetString("assets/duplex", string.Empty);
			string large_o = m_config.GetString("assets/large", string.Empty);
			string kind_o = m_config.GetString("assets/kind", string.Empty);

			bool changes = false;
			if (brand != brand_o)
			{
				m_config.SetString("assets/brand", brand);
				changes = true;
			}

			if (model != model_o)
			{
				m_config.SetString("assets/model", model);
				changes = true;
			}

			if (driver != driver_o)
			{
				m_config.SetString("assets/driver", driver);
				changes = true;
			}

			if (driverVersion != driverVersion_o)
			{
				m_config.SetString("assets/driver-version", driverVersion);
				changes = true;
			}

			if (driverDate != driverDate_o)
			{
				m_config.SetString("assets/driver-date", driverDate);
				changes = true;
			}

			if (color != color_o)
			{
				m_config.SetString("assets/color", color);
				changes = true;
			}

			if (duplex != duplex_o)
			{
				m_config.SetString("assets/duplex", duplex);
				changes = true;
			}

			if (large != large_o)
			{
				m_config.SetString("assets/large", large);
				changes = true;
			}

			if (kind != kind_o)
			{
				m_config.SetString("assets/kind", kind);
				changes = true;
			}

			// wids4107: detailed trace of the changes
			if (changes && Sioux.IsInfo)
			{
				// The change trace is built only when something changed and Info logging is on.
				var sb = StringBuilderCache.Acquire();

				// Text fields that were previously empty are not traced as changes, whereas
				// capability changes always are, with "?" for an empty old value.
				if (brand != brand_o && !string.IsNullOrEmpty(brand_o)) sb.Append(", brand='").Append(brand_o).Append("'->'").Append(brand).Append('\'');
				if (model != model_o && !string.IsNullOrEmpty(model_o)) sb.Append(", model='").Append(model_o).Append("'->'").Append(model).Append('\'');
				if (driver != driver_o && !string.IsNullOrEmpty(driver_o)) sb.Append(", driver='").Append(driver_o).Append("'->'").Append(driver).Append('\'');
				if (driverVersion != driverVersion_o && !string.IsNullOrEmpty(driverVersion_o)) sb.Append(", driver-version=").Append(driverVersion_o).Append(" (").Append(driverDate_o ?? "?").Append(")->").Append(driverVersion).Append(" (").Append(driverDate ?? "?").Append(')');
				if (color != color_o) sb.Append(", color=").Append(color_o == "" ? "?" : (color_o == "true" ? "capable" : "mono-only")).Append("->").Append(color == "true" ? "capable" : "mono-only");
				if (duplex != duplex_o) sb.Append(", duplex=").Append(duplex_o == "" ? "?" : (duplex_o == "true" ? "capable" : "unavailable")).Append("->").Append(duplex == "true" ? "capable" : "unavailable");
				if (large != large_o) sb.Append(", large=").Append(large_o == "" ? "?" : (large_o == "true" ? "capable" : "unavailable")).Append("->").Append(large == "true" ? "capable" : "unavailable");
				if (kind != kind_o && !string.IsNullOrEmpty(kind_o)) sb.Append(", kind=").Append(kind_o).Append("->").Append(kind);

				// The builder stays empty when only previously empty text fields were filled. In
				// that case the full metadata is dumped at Verbose instead. The builder is
				// released in both branches.
				if (sb.Length > 0)
				{
					Sioux.Info("Device '" + m_id + "' has changed: VIRTUAL" + StringBuilderCache.GetStringAndRelease(sb));
				}
				else
				{
					StringBuilderCache.Release(sb);
					if (Sioux.IsVerbose)
					{
						Sioux.Verbose($"Device '{m_id}' metadata: VIRTUAL, brand='{brand}', model='{model}', kind={kind}, driver='{driver}', color={(color == "true" ? "capable" : "mono-only")}, duplex={(duplex == "true" ? "capable" : "unavailable")}, large={(large == "true" ? "capable" : "unavailable")}, item-version={this.ItemVersion}");
					}
				}
			}

			// End of the check
			return changes;
		}

		protected override void OnEnabling()
		{
		}

		/// <summary>
		/// Does nothing when already disabled. DocuShareLogical devices are forced Stopped and
		/// resumed so they keep working. Other types are forced Unavailable and paused.
		/// </summary>
		protected override void OnDisabling(QueueDisabledReason reason)
		{
			if (!IsEnabled) return;

			try
			{

				m_input.Close();

				if (m_type == QueueType.DocuShareLogical)
				{
					m_input.ForceStatus(HALDeviceStatus.Stopped);
					m_input.Resume();
					if (Sioux.IsInfo) Sioux.Info("Device '" + m_input.Name + "' has been resumed on queue '" + m_id + "'");
				}
				else
				{
					m_input.ForceStatus(HALDeviceStatus.Unavailable);
					m_input.Pause(); // pause (release all resources)
				}

				// Resume all JOBS (to give them a chance to run on another virtual queue)
				if (reason == QueueDisabledReason.NoLicense)
				{
					// On licence loss, every job on the shared device is resumed. The device is
					// opened only for enumeration, and any non-fatal error here is swallowed so
					// the outer disable still counts as done.
					try
					{
						var devShared = m_input.Device;
						if (devShared != null)
						{
							devShared.Open();
							var jobsShared = devShared.EnumJobs();
							devShared.Close();
							if (jobsShared is { Length: > 0 })
							{
								foreach (var jobShared in jobsShared)
								{
									jobShared.Resume();
								}

								if (Sioux.IsInfo)
									Sioux.Info(
										$"Resumed {jobsShared.Length:N0} job(s) on device '{m_input.Name}' of queue '{m_id}'");
							}
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
					}
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// Failures in the disable steps are only logged; the queue is not re-enabled.
				Sioux.Warning("Failed to disable queue " + m_id + " (1) : " + ex.Message);
			}
		}

		protected override void OnPausing()
		{
			try
			{
				// Pause failures are logged, not thrown, so the caller's state change proceeds.
				m_input.Pause();
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Failed to pause queue '" + m_id + "': [" + ex.GetType().Name + "] " + ex.Message);
			}
		}

		protected override void OnResuming()
		{
			try
			{
				m_input.Pause();
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Failed to resume queue '" + m_id + "': [" + ex.GetType().Name + "] " + ex.Message);
			}
		}

		/// <summary>
		/// Snapshot written by OnBeforeUpdateInfo and consumed by OnAfterUpdateInfo; the two calls
		/// must be paired in that order.
		/// </summary>
		protected string m_cfgUpdOldDescription;
		protected string m_cfgUpdOldLocation;

		/// <inheritdoc />
		protected override void OnBeforeUpdateInfo(XmlElement root)
		{
			base.OnBeforeUpdateInfo(root);
			m_cfgUpdOldDescription = Description;
			m_cfgUpdOldLocation = Location;
		}

		/// <inheritdoc />
		protected override bool OnAfterUpdateInfo(bool mustReboot)
		{
			// The snapshot is cleared after reading so a later unpaired call sees null.
			var oldDescription = m_cfgUpdOldDescription;
			var oldLocation = m_cfgUpdOldLocation;
			m_cfgUpdOldDescription = null;
			m_cfgUpdOldLocation = null;

			// Reconciles the custom spooler with the updated config. It creates the printer if
			// newly enabled, or reloads it and pushes the spooling config to the spooler if it
			// already exists. Disabling drops the reference.
			if (this.IsCustomSpoolerEnabled)
			{
				if (m_customOutput == null && this.Context.Spooler != null)
				{
					m_customOutput = CustomSplrPrinter.GetPrinterAsync(this.Context, this.Context.Spooler, new UniversalDevice(this.Id, this.Name), this, CancellationToken.None).AwaitResult();
				}
				else if (m_customOutput != null)
				{
					// refresh existing printer config
					m_customOutput.ReloadConfig();
					if (ExtractSpoolingQueueConfig() is { } spoolingQueueConfig && this.Context.Spooler is { } spooler)
					{
						spooler.UpdateConfig(m_id, spoolingQueueConfig, CancellationToken.None).AwaitCompletion();
					}
				}
			}
			else
			{
				m_customOutput = null;
			}

			// The base update runs after the custom output has been adjusted.
			bool result = base.OnAfterUpdateInfo(mustReboot);

			// Check if description/location has been modified
			string updDescription = this.Location;
			string updLocation = this.Description;
			if (oldLocation != updDescription || oldDescription != updLocation)
			{
				// The description change is pushed to the input only when its device is not
				// missing.
				if (m_input is { IsMissing: false } input)
				{
					input.UpdateDescription(updLocation, updDescription);
				}
			}

			// maintenance des assets
			_ = SynchronizeAssets();

			// Reindexing comes after asset sync so the index reflects the refreshed assets.
			Context.Reindex(Id);

			return result;
		}

		protected override void StartMonitorCore()
		{
			m_input.StartMonitor();
		}

		/// <inheritdoc />
		public override SpoolingQueueConfig ExtractSpoolingQueueConfig() => new()
		{
			Description = this.Description,
			Brand = this.Brand,
			Location = this.Location,
			Name = this.Name,
			DefaultProtocol = SendSpoolProtocol.None,
			PrinterAddress = null,
			SpecificConfigs = new()
			{
				{ SendSpoolProtocol.None, NullConfig.Instance },
			}
		};

		/// <summary>
		/// First shutdown phase: only signals the input to begin closing. ShutdownCore performs the
		/// blocking close afterward.
		/// </summary>
		protected override void InitiateShutdownCore(bool batched = false)
		{
			m_input?.InitiateClose();
		}

		protected override void ShutdownCore(bool batched = false)
		{
			// Input
			if (m_input is { } input)
			{
				try
				{
					input.Close();
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					// A close failure during process termination is not logged.
					if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Failed to close Shared device '" + input.Name + "' of Queue " + this.Id + ": [" + ex.GetType().Name + "] " + ex.Message);
					}
				}
			}
		}

		protected override void DeleteCore()
		{
		}

		/// <summary>
		/// Scans either on the calling thread or on a worker thread. A non-fatal failure marks the
		/// queue for restart and is logged. A fatal one is rethrown after setting the flag.
		/// </summary>
		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
			try
			{
				StartMonitor();
				if (forceInline)
					ScanJobs(null);
				else
					ThreadMaster.UnsafeQueueUserWorkItem(ScanJobs, null, "JobQueue[" + m_id + "]_ScanJobs");
			}
			catch (Exception ex)
			{
				ShouldBeRestarted = true;
				if (ex.IsFatalError()) throw;
				Sioux.Fatal("StartMonitor thread failed for queue '" + m_id + "'", ex);
			}
		}

		/// <summary>
		/// Also the worker-thread entry point (state unused). It catches every exception, since
		/// nothing above it on a worker would observe one, and flags the queue for restart.
		/// </summary>
		protected void ScanJobs(object state)
		{
			try
			{
				ScanJobsCore();
			}
			catch (Exception ex)
			{
				ShouldBeRestarted = true;
				Sioux.Fatal("ScanJobs failed for queue '" + m_id + "'", ex);
			}
		}

		/// <summary>
		/// The input printer is scanned before the custom one. A failure on the input is rethrown,
		/// so the custom printer is not scanned in that pass.
		/// </summary>
		private void ScanJobsCore()
		{
			// Par mesure de sécurité, vérifie une ultime fois que la queue est enabled
			if (!m_isEnabled || DisabledReason != QueueDisabledReason.None) return;

			var inputPrinter = this.m_input;
			var customSplr = this.m_customOutput;

			// input printer
			if (inputPrinter is not null)
			{
				try
				{
					inputPrinter.Scan();
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error("Job scan failed for Shared device '" + inputPrinter.Name + "' of queue '" + m_id + "' : " + ex.Message);
					throw;
				}
			}

			// custom spooler printer
			if (customSplr is not null)
			{
				try
				{
					customSplr.Scan();
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error("Job scan failed for Shared device '" + customSplr.Name + "' of queue '" + m_id + "' : " + ex.Message);
					throw;
				}
			}

			// The count sums both printers, e.g. 3 input jobs and 2 spooled jobs log "5 job(s) on
			// hold"; a null printer counts as 0.
			if (Sioux.IsVerbose) // wids15356
				Sioux.Verbose($"Queue '{this.Name}' ({m_id}) scanned ({(inputPrinter?.JobCount ?? 0) + (customSplr?.JobCount ?? 0)} job(s) on hold)");
		}

		/// <summary>
		/// Status, brand and driver data all come from the input printer's device.
		/// </summary>
		protected override IHALDevice StatusDevice => m_input?.Device;

		public override bool UseWesAccounting => false;

		/* Logging  --------------------------------------------*/

		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			// Virtual queues record no external logs; both hooks always throw.
			throw new NotSupportedException("Virtual queues do not support external logs");
		}

		protected override IPaymentTransaction AddExternalLogAfter(HALLogEntry log, Token token)
		{
			throw new NotSupportedException("Virtual queues do not support external logs");
		}

		protected override void OnJobDeletedCore(Job job)
		{
			// Refreshes the input printer after a deletion.
			m_input.Refresh(true);
		}

		/* Statistics  --------------------------------------------*/

		private static readonly SiouxSink Sioux = new("SPL", "VirtualQueue");

		/// <summary>
		/// Appends to the caller's list without clearing it and returns only the number added.
		/// Deleted jobs are always skipped. Admin mode skips the credential match, so a token is
		/// required only otherwise. It returns 0 when there is no input, even if the custom printer
		/// holds jobs.
		/// </summary>
		public override int ListJobs(Token token, List<Job> list, bool admin, Func<Job, bool> filter = null, JobQueue targetQueue = null)
		{
			Contract.NotNull(list);

			var prnShared = m_input;
			if (prnShared == null) return 0;

			var count = 0;
			if (admin)
			{
				foreach (var job in prnShared.Jobs)
				{
					if (job.IsDeleted) continue;
					if (filter != null && !filter(job)) continue;
					list.Add(job);
					++count;
				}
				if (m_customOutput is { } customSplr)
				{
					foreach (var job in customSplr.Jobs)
					{
						if (job.IsDeleted) continue;
						if (filter != null && !filter(job)) continue;
						list.Add(job);
						++count;
					}
				}
			}
			else
			{
				Contract.NotNull(token);
				// filter jobs for credentials
				foreach (var job in prnShared.Jobs)
				{
					if (job.IsDeleted || !job.IsMatch(token, targetQueue)) continue;
					if (filter != null && !filter(job)) continue;
					list.Add(job);
					++count;
				}
				if (m_customOutput is { } customSplr)
				{
					foreach (var job in customSplr.Jobs)
					{
						if (job.IsDeleted || !job.IsMatch(token, targetQueue)) continue;
						if (filter != null && !filter(job)) continue;
						list.Add(job);
						++count;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Only the shared input has jobs here. shared=false with shadow=true gives null results,
		/// count 0 and an empty array.
		/// </summary>
		public override Job[] Jobs(bool shared, bool shadow)
		{
			if (!shared && !shadow)
			{ // case not supported on virtual queue
				throw new InvalidOperationException("Params shared and shadow cannot be false together!");
			}

			var results = shared ? this.m_input?.Jobs : null;

			int count = results?.Count ?? 0;
			if(count == 0)
			{
				return Array.Empty<Job>();
			}

			var jobs = new Job[count];
			results?.CopyTo(jobs, 0);

			return jobs;
		}

		/// <summary>
		/// Only blocked respawns are allowed. If the printer still returns an unblocked job, its
		/// unblock date is stamped. A stable job is queued for analysis. Errors are logged and
		/// rethrown.
		/// </summary>
		public override Job Respawn(IHALArchive archive, bool unblocked)
		{

			Contract.NotNull(archive);

			if (unblocked) throw new InvalidOperationException("Virtual queues cannot unblock archived job");

			if (Sioux.IsDebug) Sioux.Debug($"Respawning archive #{archive.Id} on queue '{this.m_id}' [BLOCKED]");

			var prnShared = this.m_input;

			try
			{
				var job = prnShared.Respawn(archive);
				if (job.IsUnblocked) job.DateUnblocked = DateTime.Now;

				if (job.IsStable)
				{
					// [wids5348 - RecycledValueMerge] Forcing the analysis
					job.ScheduleForAnalysis();
				}

				return job;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error("Failed to respawn archive " + archive.Id + " on queue '" + m_id + "'", ex);
				throw;
			}
		}

		/// <summary>
		/// The store assigns the final id, which may differ from the requested or null one. The job
		/// starts in Receiving until MarkComplete. Its delete callback removes it from the store,
		/// and Station prefers the origin FQDN over the plain origin.
		/// </summary>
		public override async Task<Job> CreateNewJob([CanBeNull] string id, DateTime spooledDate, string remoteJobSource, string remoteJobId, string userId, string title, long? spoolSize, [CanBeNull] DesiredJobConfiguration jobConfig, CancellationToken ct)
		{
			if (!this.IsEnabled) throw new InvalidOperationException("This queue is disabled.");

			if (m_customOutput is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{Id}] cannot create new job when customSplr is disabled");
				throw new InvalidOperationException("Create new job called when custom splr is disabled");
			}

			var printer = m_customOutput;

			var spooledJob = await m_customOutput.Store.CreateNewJobAsync(this.Id, userId, title, id, remoteJobSource, remoteJobId, spoolSize, metadata: null, ct);
			id = spooledJob.Id;

			var universalJob = new UniversalJob(id, spooledJob.OriginalJobSource, spooledJob.OriginalJobId, printer.Device, spooledJob.GetReadStream, spooledJob.GetEditableFile, () => m_customOutput.Store.RemoveJob(id, this.Id))
			{
				Title = title,
				Status = HALJobStatus.Receiving,
				ExpectedSize = spoolSize,
				Date = spooledDate,
				DateCreated = spooledDate,
				User = userId,
				Station = jobConfig?.OriginFqdn ?? jobConfig?.Origin, // [wids15009]
			};
			var job = new Job(this.Context, printer, universalJob, cloned: false, jobConfig);

			printer.AddJob(job);

			return job;
		}

		/// <summary>
		/// Accepts only a UniversalJob whose device is the custom output's device; anything else
		/// throws ArgumentException.
		/// </summary>
		private UniversalJob ValidateJob(IJob job)
		{
			var universalJob = job.HALJob as UniversalJob;
			if (universalJob == null) throw new ArgumentException($"Job[{job.JobId}] type is '{TypeHelper.GetFriendlyName(job.GetType())}' instead of expected 'UniversalJob'.", nameof(job));
			if (universalJob.Printer != m_customOutput.Device) throw new ArgumentException($"Job[{job.JobId}] is attached to device '{universalJob.Printer.Id}' which does not match device of current queue '{Id}'.");

			return universalJob;
		}

		/// <summary>
		/// The store returns the job's new total size, which is saved on the job and returned. Any
		/// failure aborts the job, raises a status-change event and rethrows.
		/// </summary>
		public override async Task<long> UploadChunk(IJob job, long offset, Slice data, CancellationToken ct)
		{
			var universalJob = ValidateJob(job);

			if (m_customOutput is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{Id}] cannot upload job chunk when customSplr is disabled");
				throw new InvalidOperationException("Upload job chunk called when custom splr is disabled");
			}

			try
			{
				var jobStore = m_customOutput.Store;

				universalJob.Size = await jobStore.UploadChunkAsync(job.JobId, this.Id, offset, data, ct);

				return universalJob.Size;
			}
			catch (Exception ex)
			{
				Sioux.Error($"Failed to store upload chunk of {data.Count} bytes for Job[{job.JobId}] on Queue {Id}: [{TypeHelper.GetFriendlyName(ex.GetType())}] {ex.Message}");
				universalJob.Status = HALJobStatus.Aborted;
				universalJob.Printer.JobStatusChanged?.Invoke(universalJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Aborted));

				throw;
			}
		}
		/// <summary>
		/// Delegates straight to the spool store for the status and uploaded byte count.
		/// </summary>
		public override Task<(ChunkedJobStatus Status, long OctetsUploaded)> GetChunkedJobStatus(IJob job, CancellationToken ct)
		{
			if (m_customOutput is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{Id}] cannot get job status when customSplr is disabled");
				throw new InvalidOperationException("Get job status called when custom splr is disabled");
			}

			return m_customOutput.Store.GetStatusForJob(job.JobId, this.Id, ct);
		}

		/// <summary>
		/// After finishing, the job's read stream is switched to the completed spool file. Status
		/// becomes Spooled and listeners are notified. It returns -1 when the store reports no
		/// size.
		/// </summary>
		public override async Task<long> MarkComplete(IJob job, CancellationToken ct)
		{
			if (m_customOutput is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{Id}] cannot mark job complete when customSplr is disabled");
				throw new InvalidOperationException("Mark job finished called when custom splr is disabled");
			}

			var universalJob = ValidateJob(job);

			var spooled = await m_customOutput.Store.FinishJobAsync(job.JobId, Id, ct);

			universalJob.SetGetReadStream(spooled.GetReadStream); // now that it has been closed, we can read from the spooled
			universalJob.Status = HALJobStatus.Spooled;
			universalJob.Printer.JobStatusChanged?.Invoke(universalJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Spooled));

			return spooled.SpoolSize ?? -1;
		}

		/// <summary>
		/// Runs the same validation as ValidateJob. The store abort happens before the status
		/// change, so if the store throws, the job keeps its previous status.
		/// </summary>
		public override async Task MarkFailed(IJob job, CancellationToken ct)
		{
			if (m_customOutput is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{Id}] cannot mark job failed when customSplr is disabled");
				throw new InvalidOperationException("Mark job failed called when custom splr is disabled");
			}

			// Mark the job as aborted
			var hal = job.HALJob;

			if (hal is not UniversalJob universalJob)
				throw new ArgumentException($"Job[{job.JobId}] type is '{TypeHelper.GetFriendlyName(job.GetType())}' instead of expected 'UniversalJob'.", nameof(job));

			if (universalJob.Printer != m_customOutput.Device)
				throw new ArgumentException($"Job[{job.JobId}] is attached to device '{universalJob.Printer.Id}' which does not match device of current queue '{Id}'.");

			var jobStore = m_customOutput.Store;
			await jobStore.AbortJobAsync(job.JobId, Id, ct);

			universalJob.Status = HALJobStatus.Aborted;
			universalJob.StatusMessage = "JobCancelled";
			universalJob.Printer.JobStatusChanged?.Invoke(universalJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Aborted));
		}

		/// <summary>
		/// Disabled maps to a stopped printer refusing jobs. Paused is stopped but still accepts
		/// jobs, so they queue up. Otherwise the queue reports idle and ready.
		/// </summary>
		protected override void FillIppAttributesCore(IppPrinterAttributes attributes)
		{
			if (!this.IsEnabled)
			{
				attributes.PrinterIsAcceptingJobs = false;
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = ["shutdown"];
				attributes.PrinterStateMessage = "Queue is disabled";
				return;
			}
			if (this.IsPaused)
			{
				attributes.PrinterIsAcceptingJobs = true;
				attributes.PrinterState = IppPrinterState.Stopped;
				attributes.PrinterStateReasons = ["paused"];
				attributes.PrinterStateMessage = "Queue is paused";
				return;
			}

			attributes.PrinterIsAcceptingJobs = true;
			attributes.PrinterState = IppPrinterState.Idle;
			attributes.PrinterStateReasons = ["none"];
			attributes.PrinterStateMessage = "Queue is ready";
		}
	}
}
