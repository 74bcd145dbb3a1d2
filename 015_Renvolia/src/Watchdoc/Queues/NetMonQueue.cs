/*
 * Models a print queue that has no spooled jobs or history and stands for one network device
 * watched by a NetMon monitor. LoadInfosCore reads capability and asset tags from the queue XML
 * and builds the single nested NetMonPrinter, which becomes both Output and the only entry of
 * Printers. OnInitializing opens and initializes that printer from configuration (IP address, SNMP
 * parameters). StartMonitorCore creates and starts its monitor only for an enabled queue. The
 * nested printer receives status, supplies and configuration notifications and forwards them to
 * the parent queue's handlers, while shutdown stops and disposes the monitor.
 */
namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using System.Xml;

	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Globalization.Wml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Monitoring.NetMon;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Statistics;

	/// <summary>Represents a Watchdoc print queue that is connected to a network device using the NetMon monitor</summary>
	public sealed class NetMonQueue : DeviceLessQueue
	{

		/// <summary>
		/// Static log sink shared by every instance of this queue type.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "NetMonQueue");

		/// <summary>
		/// The queue's only device; null until LoadInfosCore runs, which is why most members below
		/// guard with null checks.
		/// </summary>
		private NetMonPrinter m_printer;

		/// <summary>
		/// Tri-state capabilities read from XML: null means automatic detection, reported as "auto"
		/// by the Get*CapableMode methods and treated as capable by the Is*Capable properties.
		/// </summary>
		private bool? m_color;
		private bool? m_duplex;
		private bool? m_large;
		private string m_brand;
		private string m_model;
		private string m_kind;

		/// <summary>
		/// Starts as an empty array so Printers is never null before LoadInfosCore; afterwards it
		/// holds exactly m_printer.
		/// </summary>
		private IPrinter[] m_devices = Array.Empty<IPrinter>();


		public NetMonQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense)
			: base(context)
		{
			this.LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		public override bool HasJobs
		{
			get { return false; }
		}

		public override bool HasStatus
		{
			get { return m_printer != null; }
		}

		public override bool HasSupplies
		{
			get { return m_printer != null; }
		}

		public override bool HasHistory
		{
			get { return false; }
		}

		public override IReadOnlyCollection<IPrinter> Printers
		{
			get { return m_devices; }
		}

		public override IPrinter Output
		{
			get { return m_printer; }
		}

		/// <summary>Status Monitor (ou null si pas de monitoring)</summary>
		public override IHALMonitor StatusMonitor
		{
			// Null until the printer's StartMonitor creates a monitor, and again after StopMonitor
			// clears it.
			get { return m_printer.Monitor; }
		}

		/// <summary>La file a-t-elle au moins un observateur d'activité</summary>
		public override bool HasMonitoredDevices
		{
			get { return (m_printer?.Monitor) != null; }
		}

		/// <summary>Retourne un extrait des compteurs actuels</summary>
		protected override HALQueuesCounters GetStatusCounters()
		{
			// Both the printer and its monitor must exist, so no counters are reported before
			// monitoring starts, for a disabled queue, or after shutdown.
			if ((m_printer?.Monitor) == null)
				return null;

			// Non-fatal failures are logged as warnings and turned into a null result; the
			// exception filter lets fatal errors propagate.
			try
			{
				HALQueuesCounters res = new HALQueuesCounters(this.ServerId, this.Id, this.GroupId);

				m_printer.Monitor.FillQueuesCounters(res);

				return res;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning(
					"GetStatusCounters(" + m_id + ", " + this.IpAddress + ") failed: [" + ex.GetType().Name + "] " + ex.Message
				);
				return null;
			}
		}

		/// <summary>Retourne les métadonnées actuelles de la file</summary>
		protected override HALQueueMetaData GetMetaData()
		{
			if ((m_printer?.Monitor) == null)
				return null;

			try
			{
				// Seeds the metadata with queue-level name, location and description; the monitor
				// then fills in the device-side fields.
				var res = new HALQueueMetaData(this.ServerId, this.Id, this.GroupId)
				{
					QueueName = this.Name,
					QueueLocation = this.Location,
					QueueDescription = this.Description,
				};

				m_printer.Monitor.FillQueueMetaData(res);

				return res;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning(
					"GetMetaData(" + m_id + ", " + this.IpAddress + ") failed: [" + ex.GetType().Name + "] " + ex.Message
				);
				return null;
			}
		}

		/// <summary>Returns a short string that describes this spooling queue</summary>
		/// <returns>Short summary of the queue's settings</returns>
		public override string ToString()
		{
			// The ",paused" and ",locked:<reason>" parts are appended only when the queue is
			// paused or has a disabled reason other than None.
			return "NetMonQueue[" + m_id + "]\"" + this.Name + "\"(" + (m_isEnabled ? "enabled" : "disabled") + (m_isPaused ? ",paused" : "") + (this.DisabledReason != QueueDisabledReason.None ? ",locked:" + this.DisabledReason : "");
		}

		/// <summary>Mode de detection automatique des capacités couleurs de la file</summary>
		protected override string GetColorCapableMode()
		{
			// Maps the tri-state: null gives "auto", false gives "false", true gives "true"; the
			// duplex and large-format variants below follow the same pattern.
			if (!m_color.HasValue) return "auto";
			if (!m_color.Value) return "false";
			return "true";
		}

		/// <summary> La file gère-t-elle les impressions couleurs ?</summary>
		public override bool IsColorCapable
		{
			// An undetermined capability counts as supported.
			get { return m_color ?? true; }
		}

		/// <summary>Mode de detection automatique des capacités recto/verso de la file</summary>
		protected override string GetDuplexCapableMode()
		{
			if (!m_duplex.HasValue) return "auto";
			if (!m_duplex.Value) return "false";
			return "true";
		}

		/// <summary>La file gère-t-elle les impressions recto/verso ?</summary>
		public override bool IsDuplexCapable
		{
			get { return m_duplex ?? true; }
		}

		/// <summary>Mode de detection automatique des capacités grand-format de la file</summary>
		protected override string GetLargeCapableMode()
		{
			if (!m_large.HasValue) return "auto";
			if (!m_large.Value) return "false";
			return "true";
		}

		/// <summary>La file gère-t-elle les documents grand-format ?</summary>
		public override bool IsLargeCapable
		{
			get { return m_large ?? true; }
		}


		/// <summary>Constructeur du périphérique</summary>
		public override string Brand
		{
			// Falls back to "generic" when no assets/brand tag was loaded.
			get { return m_brand ?? "generic"; }
		}

		/// <summary>Modèle spécifique</summary>
		public override string Model
		{
			get { return m_model ?? string.Empty; }
		}

		/// <summary>Type de device associé à la queue</summary>
		/// <remarks>Doit être retourné par Queue.Kind</remarks>
		public override string Kind
		{
			// Both a missing and an empty kind tag fall back to the base class value.
			get { return string.IsNullOrEmpty(m_kind) ? base.Kind : m_kind; }
		}

		/// <summary>
		/// Exact, case-sensitive comparison against the raw tag, so a missing kind makes both IsMfp
		/// and IsPlotter false.
		/// </summary>
		public override bool IsMfp => m_kind == "mfp";

		public override bool IsPlotter => m_kind == "plotter";

		public string Firmware
		{
			// Read from the queue configuration on every access; null when the firmware-version
			// entry is absent.
			get { return m_config.GetString("assets/firmware-version", null); }
		}


		public override HALDeviceStatus Status
		{
			// Reports Unknown until the printer exists; after that it is the last status the
			// printer received.
			get { return m_printer?.Status ?? HALDeviceStatus.Unknown; }
		}

		public override string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return m_printer?.GetStatusMessage(wmlPack) ?? "Unknown";
		}

		public override string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return m_printer?.GetExtendedErrorMessage(wmlPack);
		}

		public PowerState ComputePowerState()
		{
			// Without a printer this returns a default PowerState.
			return m_printer?.ComputePowerState() ?? default;
		}

		/// <summary>Initialise les membre spécifiques à la classe dérivée</summary>
		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
			// CAPACITES
			m_color = KTL.GetTagBool(nodeQueue, "assets/color");
			// These tags fill the tri-state fields that drive the capability properties and modes
			// above.
			m_duplex = KTL.GetTagBool(nodeQueue, "assets/duplex");
			m_large = KTL.GetTagBool(nodeQueue, "assets/large");

			// INFORMATIONS
			m_brand = KTL.GetTag(nodeQueue, "assets/brand", null);
			m_model = KTL.GetTag(nodeQueue, "assets/model", null);
			m_kind = KTL.GetTag(nodeQueue, "assets/kind", null);

			// Each load builds a new printer and a fresh one-element array, so Printers and Output
			// always refer to the same object.
			m_printer = new NetMonPrinter(this);
			m_devices = new[] { m_printer };
		}

		protected override void OnInitializing()
		{
			// Open does nothing, and Init reads the IP address and SNMP parameters that the
			// printer's StartMonitor later needs, so Init must run before monitoring starts.
			if (m_printer != null)
			{
				m_printer.Open();
				m_printer.Init(m_xpath);
			}
		}

		/// <summary>Lance l'arrêt du moteur de spoolage</summary>
		protected override void InitiateShutdownCore(bool batched = false)
		{
			// Stops and disposes the monitor right away; ShutdownCore then finds nothing left to
			// stop.
			m_printer?.InitiateClose();
		}

		/// <summary>Arrête le moteur de spoolage</summary>
		protected override void ShutdownCore(bool batched = false)
		{
			m_printer?.Close();
		}

		/// <summary>Relance le moteur de spoolage</summary>
		/// <param name="init">True si premier démarrage, sinon False</param>
		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
			try
			{
				// Any exception, fatal ones included, is caught here: the queue is flagged for
				// restart and the error is logged as fatal.
				this.StartMonitor();
			}
			catch (Exception e)
			{
				this.ShouldBeRestarted = true;
				Sioux.Fatal("StartMonitor thread failed for " + m_id, e);
			}
		}

		/// <summary>Starts all monitors</summary>
		protected override void StartMonitorCore()
		{
			// For a disabled queue no monitor is created, so status counters and metadata stay
			// null.
			if (this.IsEnabled)
			{
				m_printer?.StartMonitor();
			}
		}

		/// <summary>Appelée lorsqu'un device signale un changement de propriétés</summary>
		protected override void OnPrinterConfigurationChangedCore(IPrinter printer, PrinterConfigurationChangedItem changedItem, object newValue)
		{
			// Only a detected reboot is handled. newValue is then the new uptime as a TimeSpan and
			// is recorded as a printer failure statistic in whole seconds, so 90.7 s becomes "90
			// secondes".
			if (changedItem == PrinterConfigurationChangedItem.RebootedUptime)
			{
				if (Sioux.IsInfo) Sioux.Info("Printer reboot detected on " + this.Name + " with a new uptime of " + ((TimeSpan)newValue).FormatDuration());
				this.Context.Statistics.FailureSafeAddPrinter(this, FailureCode.PrinterError, FailureType.ReadyNotDetected, "The device has been restarted", "The device uptime has dropped to " + (int) ((TimeSpan) (newValue)).TotalSeconds + " secondes");
			}
		}

		#region IPrinter ...

		/// <summary>Represents a printer that is connected to a queue</summary>
		[DebuggerDisplay("Id={" + nameof(IPrinter.Id) + "}, IpAddress={" + nameof(IpAddress) + "}")]
		private sealed class NetMonPrinter : IPrinter, IHALDeviceStatusNotifier
		{
			/// <summary>
			/// Set by StartMonitor and cleared atomically by StopMonitor.
			/// </summary>
			private NetMonitor m_auxMonitor;
			private readonly NetMonQueue m_parent;
			/// <summary>
			/// Last status received through NotifyStatusEvent; holds the enum's default value until
			/// the first notification.
			/// </summary>
			private HALDeviceStatus m_status;
			private string m_xpath;
			private ConfigNode m_config;
			private string m_ipAddress;
			private SnmpMonitoringParameters m_devParams;

			public NetMonPrinter(NetMonQueue parent)
			{
				Contract.NotNull(parent, nameof(parent));

				m_parent = parent;
			}

			public string Id
			{
				get { return m_parent.Id; }
				// The identity always comes from the parent queue and cannot be reassigned.
				set { throw new NotSupportedException(); }
			}

			public string Name
			{
				get { return m_parent.Name; }
			}

			public PrinterFlags Flags
			{
				get { return PrinterFlags.Status; }
			}

			public IPrinterQueue Queue
			{
				get { return m_parent; }
			}

			public IHALDevice Device
			{
				get { return null; }
			}

			IHALMonitor IPrinter.Monitor
			{
				get { return m_auxMonitor; }
			}

			public NetMonitor Monitor
			{
				get { return m_auxMonitor; }
			}

			public string Location
			{
				get { return m_parent.Location; }
			}

			public string Description
			{
				get { return m_parent.Description; }
			}

			public int? PPM
			{
				get { return default; }
			}

			public HALDeviceStatus Status
			{
				get { return m_status; }
			}

			public string GetStatusMessage(WmlLanguagePack wmlPack)
			{
				return m_auxMonitor?.GetStatusMessage(wmlPack) ?? "Unknown";
			}

			public string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
			{
				return m_auxMonitor?.GetExtendedErrorMessage(wmlPack);
			}

			public string Model
			{
				get { return m_parent.Model; }
			}

			public string Driver
			{
				get { return m_parent.Driver; }
			}

			public string IpAddress
			{
				get { return m_ipAddress; }
			}

			/// <summary>
			/// Power figures come from the profile configuration loaded in Init and are used by
			/// ComputePowerState.
			/// </summary>
			public int? PowerUsageSleeping => m_config.GetInt("profile/power/@sleeping");
			public int? PowerUsageIdle => m_config.GetInt("profile/power/@idle");
			public int? PowerUsageProcessing => m_config.GetInt("profile/power/@processing");

			/// <summary>Initialise l'imprimante</summary>
			public void Init(string xpath)
			{
				m_xpath = xpath;
				// Resolves the queue's configuration node; the IP address and power profile are
				// read from it.
				m_config = Config.GetConfigNode(m_xpath);

				// adresse IP
				string ip = m_config.GetString("device-infos/device-ip", String.Empty);
				var readCommunity = m_config.GetString("device-infos/device-snmp-read-community", "public");

				// The SNMP parameters are built from the owning queue's SNMP configuration and
				// kept for StartMonitor.
				var parameters = SnmpMonitoringParameters.Create(this.Queue.GetSnmpConfig());

				m_ipAddress = ip;
				m_devParams = parameters;
			}

			/// <summary>Démarre le monitoring de l'imprimante</summary>
			internal void StartMonitor()
			{
				var monitorInfos = m_config.WrapSubConfigNodeUnsafe("monitors/NETMON", false);

				// The monitor is identified by the queue id plus "#NETMON" (for example
				// "q1#NETMON") and receives this printer as owner, so its events come back through
				// the IHALDeviceStatusNotifier methods below.
				NetMonitor auxMonitor = new NetMonitor(this, this.Id + "#NETMON", monitorInfos, m_devParams);
				// Stored before Start so that a monitor that fails to start is still referenced
				// and later stopped and disposed by StopMonitor.
				m_auxMonitor = auxMonitor;
				try
				{
					if (Sioux.IsDebug) Sioux.Debug("Starting NetMon monitor " + auxMonitor.Name + " for " + this.Id + " ...");
					// A non-fatal start failure is only logged; the monitor stays assigned.
					auxMonitor.Start(false);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to start monitor " + auxMonitor.Id, e);
				}
			}

			/// <summary>Arrête le monitoring de l'imprimante</summary>
			private void StopMonitor()
			{
				// The atomic swap hands the monitor to exactly one caller, so concurrent
				// InitiateClose and Close calls stop and dispose it once.
				NetMonitor auxMonitor = Interlocked.Exchange(ref m_auxMonitor, null);
				if (auxMonitor != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("Stopping aux NetMon monitor for " + Id + " ...");
					try
					{
						// Dispose runs in the finally block even when Stop throws; the exception
						// still propagates afterwards.
						auxMonitor.Stop();
					}
					finally
					{
						auxMonitor.Dispose();
					}
				}
			}

			public void Open()
			{
			}

			public void InitiateClose()
			{
				StopMonitor();
			}

			public void Close()
			{
				// StopMonitor itself tolerates a null monitor, so a race between this check and
				// InitiateClose only skips a redundant call.
				if (m_auxMonitor != null)
				{ // stop the monitor if not already stopped
					StopMonitor();
				}
			}

			void IPrinter.Pause()
			{ // not supported
			}

			void IPrinter.Resume()
			{ // not supported
			}

			bool IPrinter.IsPaused
			{
				get
				{
					return false;
				}
			}

			bool IPrinter.IsMissing => false;

			void IPrinter.ForceStatus(HALDeviceStatus status)
			{
				throw new NotSupportedException();
			}

			void IPrinter.SyncStatus(IHALDevice device, HALDeviceStatus status)
			{
				throw new NotSupportedException();
			}

			void IPrinter.SyncConfig(IHALDevice device)
			{
				throw new NotSupportedException();
			}

			void IHALDeviceStatusNotifier.NotifyStatusEvent(object sender, PrinterEventArgs e)
			{
				// Repeated identical statuses are ignored, so only transitions reach the parent.
				// The new status is stored before the handler runs, so handlers that read Status
				// see it.
				if (m_status != e.Status)
				{

					m_status = e.Status;
					switch (e.Status)
					{
						case HALDeviceStatus.Ready: m_parent.OnPrinterReady(this); break;
						case HALDeviceStatus.Unreachable: m_parent.OnPrinterUnreachable(this, e); break;
						case HALDeviceStatus.Offline: m_parent.OnPrinterOffline(this); break;
						case HALDeviceStatus.Paused: m_parent.OnPrinterPaused(this); break;
						case HALDeviceStatus.WarmingUp: m_parent.OnPrinterWarmingUp(this); break;
						case HALDeviceStatus.PowerSave:
							m_parent.OnPrinterPowerSave(this); 
							break;
						case HALDeviceStatus.Processing:
							m_parent.OnPrinterProcessing(this); 
							break;
						case HALDeviceStatus.Error: m_parent.OnPrinterError(this, e.Status); break;
						// Statuses not listed, such as Unknown, are reported to the parent as
						// errors.
						default: m_parent.OnPrinterError(this, (e.Status)); break;
					}
				}
			}

			public PowerState ComputePowerState()
			{
				var state = new PowerState
				{
					Sleeping = this.PowerUsageSleeping,
					Idle = this.PowerUsageIdle,
					Processing = this.PowerUsageProcessing
				};

				// il faut connaître les trois consommations (Sleeping, Idle et Processing)
				if ((state.Sleeping + state.Idle + state.Processing) > 0)
				{
					// Unreachable and Unknown leave Current unset.
					switch(this.Status)
					{
						case HALDeviceStatus.PowerSave: state.Current = state.Sleeping; break;
						case HALDeviceStatus.Processing:
						case HALDeviceStatus.WarmingUp: state.Current = state.Processing; break;
						case HALDeviceStatus.Offline:
						case HALDeviceStatus.Ready:
						case HALDeviceStatus.Error: state.Current = state.Idle; break;
					}

					// on essaye d'estimer l'utilisation sur une moyenne de 100 jobs

					int? typical = ((80 * state.Sleeping) + (18 * state.Idle) + (2 * state.Processing)) / 100;
					state.Typical = typical;

					// Buckets run A (≤10), B (≤30), C (≤60), D (≤100), E (≤150) and F (≤200);
					// anything above 200 is "Z".
					state.Class =
						typical is null ? "Z" :
						typical <= 10 ? "A" :
						typical <= 30 ? "B" :
						typical <= 60 ? "C" :
						typical <= 100 ? "D" :
						typical <= 150 ? "E" :
						typical <= 200 ? "F" :
						"Z";
				}
				return state;
			}


			void IHALDeviceStatusNotifier.NotifySuppliesEvent(object sender, PrinterSuppliesEventArgs e)
			{
				// Supplies events are forwarded with the original sender, whereas configuration
				// events below pass this printer as the source.
				Contract.NotNull(e, nameof(e));
				m_parent.OnPrinterSuppliesChanged(sender, e);
			}

			void IHALDeviceStatusNotifier.NotifyConfigEvent(object sender, PrinterConfigurationEventArgs e)
			{
				Contract.NotNull(e, nameof(e));
				m_parent.OnPrinterConfigurationChanged(this, e);
			}

		}

		#endregion
	}

}
