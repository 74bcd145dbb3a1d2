namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Globalization.Wml;
	using Renvolia.IO.Compression;
	using Renvolia.Ldap.Server;
	using Renvolia.Serialization.Json;
	using Renvolia.SpoolEditing;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Tools;
	using Renvolia.Serialization;
	using Renvolia.Web;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Text;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Archiving;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Monitoring;

	/// <summary>Printer queue that sends the documents directly to a physical device (printer or multifunction)</summary>
	public abstract class PhysicalQueue : JobQueue
	{

		#region Private Members...

		protected JobPrinter m_input;
		protected JobPrinter m_output;
		protected CustomSplrPrinter m_customOutput;
		private string m_cacheBrand;
		private string m_cacheDriver;
		private string m_cacheSpoolFormat;

		private bool? m_acctDisabled;

		protected string m_cfgUpdOldShared;
		protected string m_cfgUpdOldShadow;
		protected string m_cfgUpdOldEmfMode;
		protected string m_cfgUpdOldCsrMode;
		protected string m_cfgUpdOldDeviceInfos;
		protected string m_cfgUpdOldNetMon;
		protected string m_cfgUpdOldSnmp;
		protected string m_cfgUpdOldNetPod;
		protected string m_cfgUpdOldDescription;
		protected string m_cfgUpdOldLocation;
		private Renvolia.WES.WesDeviceSessionHandler m_deviceSessionHandler;
		private IPrinter[] m_devices = Array.Empty<IPrinter>();

		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "PhysicalQueue");

		#endregion

		#region Constructors...

		protected PhysicalQueue(WatchdocContext context) : base(context)
		{
		}

		#endregion

		#region Public Properties...

		public override IReadOnlyCollection<IPrinter> Printers => m_devices;

		public override JobPrinter Shared => m_input;

		public override JobPrinter Shadow => m_output;

		public override CustomSplrPrinter CustomOutput => m_customOutput;

		public override bool IsPhysicalQueue => true;

		/// <summary>
		/// The output device is preferred, with the input as fallback. Null when neither exists.
		/// </summary>
		protected override IHALDevice StatusDevice =>
			//NOTE: this contains the 'real' device, behind the filter driver, or in passive mode...
			(m_output ?? m_input)?.Device;

		/// <summary>
		/// Cached until ResetInternalCache clears it.
		/// </summary>
		public override string Driver => m_cacheDriver ?? (m_cacheDriver = ComputeDriver());

		private string ComputeDriver()
		{
			var sd = this.StatusDevice;
			// No device gives an empty string. A missing device falls back to the asset value in
			// config, or "Device Not Found".
			if (sd == null) return string.Empty;
			if (!sd.IsMissing) return sd.Driver;

			//NOTE: se we return something if the device does not exist (yet)
			return this.m_config.GetString("assets/driver", "Device Not Found");
		}

		public override string SpoolFormat => m_cacheSpoolFormat ?? (m_cacheSpoolFormat = ExtractSpoolFormatFromDriver(this.Driver));

		public override string Brand => m_cacheBrand ?? (m_cacheBrand = ComputeBrand());

		private string ComputeBrand()
		{
			var vd = this.VendorDetection;
			// An empty value or "auto" takes the brand from the status device; any other value is
			// returned as is.
			if (string.IsNullOrWhiteSpace(vd) || vd == "auto")
			{ // automatic

				//note: we will always prefer the brand/model from the Status Device because this is where we read snmp configuration!
				// it doesn't matter if we are in Native-with-filter mode when we use the clone.
				var sd = this.StatusDevice;
				// With no usable device, the last known asset brand is used, or "generic".
				if (sd == null || sd.IsMissing) return this.m_config.GetString("assets/brand", "generic");

				return sd.Brand;
			}

			//note: we also cache this value in the config node!
			return vd;
		}

		public override void ResetInternalCache(bool deep = false)
		{
			try
			{
				//remove deprecated values!
				m_configBackup.Update(deep);

				//we should reset whatever this class is caching..
				//.. we don't know:
				// - Enabled/Disabled / Pause / Offline / NoPaper / PaperJam / TonerLow / TonerOut / Magic?
				// - ColorCapable / DuplexCapable/ MfpCapable / HasJobs / HasStatus / HasCost / HasSupplies / HasHistory
				//.. the base is caching:
				// - Id / Name / Location / Description / soft disabled reason
				//.. we know as of 02-02-15 :
				m_cacheBrand = null;
				m_cacheDriver = null;
				m_cacheSpoolFormat = null;
				m_acctDisabled = null;
			}
			finally
			{
				// The base cache is reset even if the backup update throws.
				base.ResetInternalCache(deep);
			}
		}

		public override void OnGroupUpdated()
		{
			this.ResetInternalCache();

			//NOTE: this can affect ColorCapable / DuplexCapable / MfpCapable / IsPlotter!
			// => we need to force a
			this.ClaimWESLicense();
		}

		public override bool HasJobs => true;

		public override bool HasStatus => true;

		public override bool HasSupplies => true;

		public override bool HasHistory => true;

		public override bool IsColorCapable
		{
			get
			{
				var mode = GetColorCapableMode();
				if (StringComparer.OrdinalIgnoreCase.Equals("auto", mode))
				{ //automatic
					// In auto mode the input device decides, and unknown means no color.
					var haveColor = this.m_input?.Device?.IsColorCapable;
					return haveColor.GetValueOrDefault();
				}

				// Non-auto values are parsed, defaulting to false.
				return mode.ToBoolean(false);
			}
		}

		public override bool IsDuplexCapable
		{
			get
			{
				var mode = GetDuplexCapableMode();
				if (StringComparer.OrdinalIgnoreCase.Equals("auto", mode))
				{ //automatic
					var haveDuplex = this.m_input?.Device?.IsDuplexCapable;
					// Unknown means duplex is available.
					return haveDuplex ?? true; // if unknown, we assume duplex is available 
				}

				// Non-auto values are parsed, defaulting to true when unparsable.
				return mode.ToBoolean(true);
			}
		}

		public override bool IsLargeCapable
		{
			get
			{
				var mode = GetLargeCapableMode();
				if (StringComparer.OrdinalIgnoreCase.Equals("auto", mode))
				{ //automatic
					var haveLarge = this.m_input?.Device?.IsLargeCapable;
					return haveLarge ?? true; // if unknown, we assume a3 is available
				}

				return mode.ToBoolean(true);
			}
		}

		public override bool IsMfp => base.IsMfp || this.StatusDevice?.IsMfp == true;

		public override bool IsPlotter => base.IsPlotter || this.StatusDevice?.IsPlotter == true;

		public override bool IsPaperLow => this.StatusDevice?.IsPaperLow == true;

		public override bool IsPaperOut => this.StatusDevice?.IsPaperOut == true;

		public override bool IsPaperJam => this.StatusDevice?.IsPaperJam == true;

		public override bool IsTonerLow => this.StatusDevice?.IsTonerLow == true;

		public override bool IsTonerOut => this.StatusDevice?.IsTonerOut == true;

		#endregion

		#region Control Methods...

		protected override void OnPausing()
		{
			try
			{
				if (m_output != null) m_output.Pause();
				if (m_input != null) m_input.Pause();
				CustomOutput?.Pause();
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // should not happen!
				Sioux.Warning("Failed to pause queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
			}
		}

		protected override void OnResuming()
		{
			try
			{
				if (m_output != null) m_output.Resume();
				if (m_input != null) m_input.Pause();
				CustomOutput?.Resume();
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // should not happen!
				Sioux.Warning("Failed to resume queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
			}
		}

		protected override  void OnEnabling()
		{
			bool hasInput = m_input != null && !m_input.IsMissing;
			bool hasOutput = m_output != null && !m_output.IsMissing;

			// The output device is only configured when it exists and is not missing.
			if (m_output != null && hasOutput)
			{ // ShadowQueue device is available, we can enable it

				if (this.Context.IsSyncConfigOnEnable && hasInput)
				{ // aligner la configuration du périphérique (port, drivers, etc...)
					m_output.SyncConfig(m_input.Device);
				}

				//? devrait attendre que le job manager soit bien actif avant de changer le status (et donc le job status)
				// sinon il peut ne pas voir les jobs
				var lastStatus = m_output.Status;
				// From Unreachable, Error or Timeout, the output is forced to Paused until the
				// monitor decides the next state.
				if (lastStatus == HALDeviceStatus.Unreachable || lastStatus == HALDeviceStatus.Error || lastStatus == HALDeviceStatus.Timeout)
				{ // on force en pause pour l'instant, le MonitorDevice prendra la décision suivante !
					m_output.ForceStatus(HALDeviceStatus.Paused);
					m_output.Pause();
					CustomOutput?.ForceStatus(HALDeviceStatus.Paused);
				}

			}
			// The input takes the output's status only when both devices are present.
			if (m_input != null && hasInput && hasOutput)
			{ //this InputQueue device is available
				m_input.SyncStatus(m_output.Device, HALDeviceStatus.Ready);
			}

			if (m_output != null)
			{ // on synchronise le custom output sur le même status que le device original
				CustomOutput?.SyncStatus(m_output.Device, HALDeviceStatus.Ready);
			}

			//We need to reload the templates!
			this.LoadFinishingTemplates();
		}

		protected override void OnDisabling(QueueDisabledReason reason)
		{
			// Nothing is done when the queue was already disabled.
			if (!IsEnabled) return; // was already disabled, nothing to do

			try
			{
				#region cas input ...
				if(m_input != null)
				{ //pt1 input

					// The output device is released. It is resumed unless the queue is paused, in
					// which case it stays paused.
					if (m_output != null)
					{ // Le device de sortie est ok, on peut l'affecter !
						m_output.Close();
						if (!IsPaused)
						{ // la queue est start, on sera pas en pause
							m_output.ForceStatus(HALDeviceStatus.Ready);
							m_output.Resume();
						}
						else
						{ // queue en pause, on reste en pause, le device reste pause
							m_output.ForceStatus(HALDeviceStatus.Paused);
							m_output.Pause();
						}
					}

					m_input.Close();
					// Passthrough lets documents flow through the input device. A blocking queue
					// keeps them held.
					if (m_type == QueueType.PassThrough)
					{
						m_input.ForceStatus(HALDeviceStatus.Ready);
						m_input.Resume(); // on veut laisser passer les documents
						if (Sioux.IsInfo) Sioux.Info("Device '" + m_input.Name + "' has been resumed on queue '" + m_id + "'");
					}
					else
					{ // queue bloquante, on bloque !
						m_input.ForceStatus(HALDeviceStatus.Paused);
						m_input.Pause();
					}

					// With a missing licence, jobs held on the input device are resumed.
					if (reason == QueueDisabledReason.NoLicense)
					{ // on veut résauver les jobs en attente si jamais une licence revient

						try
						{
							var device = m_input?.Device;
							if (device != null)
							{
								// Open/Close around the enumeration; the device is closed again
								// before the jobs are resumed.
								device.Open();// pour résoudre les bugs au sein des devices (déconnections manquantes)
								var jobs = device.EnumJobs();
								device.Close();  // on ferme pour utiliser correctement les status
								if (jobs != null && jobs.Length > 0)
								{ // on resume !
									foreach (var job in jobs) job.Resume();
									if (Sioux.IsInfo) Sioux.Info(string.Format("Resumed {0:N0} job(s) on device '{1}' of queue '{2}'", jobs.Length, m_input.Name, m_id));
								}
							}
						}
						catch (Exception e)
						{
							// Non-fatal enumeration or resume errors are ignored.
							if (e.IsFatalError()) throw;
						}
					}
				}//pt1 fin input
				#endregion
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning("Failed to disable queue " + m_id + " (1) : " + e.Message);
			}

			try
			{
				// The licence and session handler are released in their own try block, so a
				// failure above does not skip them.
				WESLicenseRegistration?.Dispose();

				if (m_deviceSessionHandler != null)
				{ // reset the state machine
					TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
				}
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
				WESLicenseRegistration?.Dispose();

				if (m_deviceSessionHandler != null)
				{ // reset the state machine
					TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
				}

			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning("Failed to delete the sessionHandler of the queue " + m_id + " (2) : " + e.Message);
			}

			if (m_output is { } device)
			{
				try
				{
					if (Sioux.IsVerbose) Sioux.Verbose("Deleting shadow device '" + device.Name + "' of queue '" + m_id + "'...");
					//note: we don't delete the port, this would also lead to a modal dialog in the case of file ports...
					Context.PrintSystem.DeleteDevice(device.Name);
					if (Sioux.IsInfo) Sioux.Info("Device '" + device.Name + "' of queue '" + m_id + "' has been deleted");
				}
				catch (Exception e)
				{
					Sioux.Error("Failed to delete shadow device '" + device.Name + "' of queue '" + m_id + "' !", e);
					Sioux.EventLog("Failed to delete the Shadow device '" + device.Name + "' for queue '" + this.Name + "'. Please remove this device manualy using Windows configuration panel.", EventLogEntryType.Warning);
				}
			}
		}

		protected override void OnBeforeUpdateInfo(XmlElement root)
		{
			base.OnBeforeUpdateInfo(root);

			// save the current Input/Output Device names so as to detect device changes,
			// and avoid restarting filters and rebooting queues if not needed.
			// On sauve les nom des Devices de Sortie/Entrée Windows afin de voir si d'autres
			// Ports ont été affectés. Ainsi, cela permet d'éviter le redémare inutile des 
			// filtres et la réinitialisation des queues (await)
			m_cfgUpdOldShared = m_input == null ? string.Empty : m_input.Name;
			m_cfgUpdOldShadow = m_output == null ? string.Empty : m_output.Name;

			// On sauve aussi si le mode EMF a changé
			m_cfgUpdOldEmfMode = m_config.GetString("queue-config/win32/emf-enabled", string.Empty);
			m_cfgUpdOldCsrMode = m_config.GetString("queue-config/win32/csr-enabled", string.Empty);

			//on save si les configurations des devices change
			m_cfgUpdOldDeviceInfos = m_config.SelectSingleNode("device-infos") == null ? string.Empty : m_config.SelectSingleNode("device-infos").OuterXml;
			m_cfgUpdOldNetMon = m_config.SelectSingleNode("monitors")   == null ? string.Empty : m_config.SelectSingleNode("monitors").OuterXml;
			m_cfgUpdOldNetPod = m_config.SelectSingleNode("netpod")     == null ? string.Empty : m_config.SelectSingleNode("netpod").OuterXml;
			m_cfgUpdOldSnmp = m_config.SelectSingleNode("device-infos/snmp-config")?.OuterXml ?? string.Empty;

			//on save si les meta data de la queue changent (description et location)
			m_cfgUpdOldDescription = Description;
			m_cfgUpdOldLocation = Location;
		}

		protected override bool OnAfterUpdateInfo(bool mustReboot)
		{
			// save the current Input/Output Device names for the comparison
			string oldShared = m_cfgUpdOldShared; //input
			string oldShadow = m_cfgUpdOldShadow; //output
			string oldEmfMode = m_cfgUpdOldEmfMode; //csr
			string oldCsrMode = m_cfgUpdOldCsrMode; //emf
			string oldDeviceInfos = m_cfgUpdOldDeviceInfos; //device infos
			string oldNetMon = m_cfgUpdOldNetMon; // device infos
			string oldNetPod = m_cfgUpdOldNetPod; //device infos
			string oldDescription = m_cfgUpdOldDescription; //meta data
			string oldLocation = m_cfgUpdOldLocation; //meta data
			string oldSnmp = m_cfgUpdOldSnmp; // SNMP configuration in device-infos

			// Clear the temp variables
			m_cfgUpdOldShared = null;
			m_cfgUpdOldShadow = null;
			m_cfgUpdOldEmfMode = null;
			m_cfgUpdOldCsrMode = null;
			m_cfgUpdOldNetMon = null;
			m_cfgUpdOldNetPod = null;
			m_cfgUpdOldDeviceInfos = null;
			m_cfgUpdOldDescription = null;
			m_cfgUpdOldLocation = null;
			m_cfgUpdOldSnmp = null;

			// If Input or Output Device name have changed or EMF/CSR mode has changed,
			// we prepare a reboot ... m_blnMustReboot has precedent over the comparison result.
			if (!mustReboot)
			{
				string newInput = m_config.GetString("prn-shared", string.Empty);
				string newOutput = m_config.GetString("prn-shadow", string.Empty);
				string newEmf = m_config.GetString("queue-config/win32/emf-enabled", string.Empty);
				string newCsr = m_config.GetString("queue-config/win32/csr-enabled", string.Empty);

				// A change of device names or EMF/CSR mode forces a reboot. A reboot requested by
				// the caller is kept either way.
				if (newInput != oldShared || newOutput != oldShadow || newEmf != oldEmfMode || newCsr != oldCsrMode) mustReboot = true;
			}

			#region custom splr enabled/disabled check ...
			if (this.IsCustomSpoolerEnabled)
			{
				// custom spooler wasn't enabled before ? 
				if (m_customOutput == null && Context.Spooler != null)
				{ // yes, we have to instance and init the custom splr

					var m_cD = new UniversalDevice(this.Id, this.Name);
					m_customOutput = CustomSplrPrinter.GetPrinterAsync(Context, Context.Spooler, m_cD, this, CancellationToken.None).GetAwaiter().GetResult();
				}

				// else => custom spooler was enabled and !ShouldBeRestarted => no work to do
				else if (m_customOutput != null)
				{
					m_customOutput.ReloadConfig();

					var m_cCfg = ExtractSpoolingQueueConfig();
					if (m_cCfg != null)
					{ // config has updated in the Config property -> save Config
						Context.Spooler?.UpdateConfig(this.m_id, m_cCfg, CancellationToken.None).GetAwaiter().GetResult();
					}
				}
			}
			else
			{
				// Disabling the custom spooler in config drops it.
				m_customOutput = null;
			}
			#endregion

			// and now call the base 
			bool rebooted = base.OnAfterUpdateInfo(mustReboot);

			//Check the license
			ClaimWESLicense();

			//Update the location/description if device is not null
			string newLocation = this.Location;	//Unicode encoded
			string newDescription = this.Description;	//Unicode encoded


			if ((oldLocation != newLocation || oldDescription != newDescription))
			{
				JobPrinter inputDevice = this.m_input;
				JobPrinter outputDevice = this.m_output;

				if (inputDevice != null && !inputDevice.IsMissing)
				{
					// The input device gets both description and location; the output device gets
					// only the location.
					inputDevice.UpdateDescription(newDescription, newLocation);
				}
				if (outputDevice != null && !outputDevice.IsMissing)
				{
					outputDevice.UpdateDescription(null, newLocation);
				}
			}

			// Then test the asset database to see with the user changed something (important)
			SynchronizeAssets();

			#region when the device has changed that need a reboot ...
			// in that case, we must STOP, RESTART and reinit the Monitor thread

			if (rebooted)
			{ // networkMon has been stopped on the device side

				// config has changed or Input/Output Device change, DO restart
				// device queue monitor
				m_cfgUpdOldNetMon = null;
				m_output?.StartMonitor();
				Thread.Sleep(500);
			}
			else
			{
				var newNetPod = m_config.SelectSingleNode("netpod")?.OuterXml ?? string.Empty;
				// A NetPOD config change kills the session handler, which is rebuilt on next use.
				if (newNetPod != oldNetPod)
				{ // reset NetPod Session Handlers since the configuration has changed
					try
					{
						if (m_deviceSessionHandler != null)
						{ // restart the sessionHandler
							TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));
						}
					}
					catch { /*dump*/ }
				}


				var newDeviceInfos = m_config.SelectSingleNode("device-infos")?.OuterXml ?? string.Empty;
				var newNetMon = m_config.SelectSingleNode("monitors")?.OuterXml ?? string.Empty;
				var newSnmp = m_config.SelectSingleNode("device-infos/snmp-config")?.OuterXml ?? string.Empty;

				// Any change to device-infos, monitors or SNMP config invalidates the cached SNMP
				// connector and restarts monitors.
				if (newDeviceInfos != oldDeviceInfos || newNetMon != oldNetMon || newSnmp != oldSnmp)
				{
					//cached connectors are invalidated when configuration change
					m_snmpConfig = null;

					if (Sioux.IsDebug) Sioux.Debug("Restarting monitors for queue '" + m_id + "' ...");
					//note: we only do a "deep" restart of the monitor if some config options have actually changed
					m_output?.RebootMonitor(newDeviceInfos != oldDeviceInfos);

					// wait for 500 ms for the Physical Queue Monitor thread to start...
					Thread.Sleep(500);
				}
				else if (Sioux.IsDebug) Sioux.Debug("NetMon config did not change for queue '" + m_id + "'");
			}
			#endregion

			//re-evaluate finishing methods
			LoadFinishingTemplates();

			Context.Reindex(this.Id);

			//update capabilities
			var _ = Task.Run(async () =>
			{
				var queueCfg = this.ExtractSpoolingQueueConfig();
				var modes = new List<AlterFinishingMode>
				{
					//all output modes, need all finishing methods
					AlterFinishingMode.IppAttribute,
				};

				var isProtocolCsr = queueCfg.IsProtocolEnabled(SendSpoolProtocol.Csr);
				//emf output mode: need all finishing methods (finishing and scripting)
				if (queueCfg.IsProtocolEnabled(SendSpoolProtocol.Emf) | isProtocolCsr)
				{
					modes.Add(AlterFinishingMode.SpoolTransfo);
				}

				await this.FinishingEditor.Init(
					modes,
					this.Context.SpoolEditor,
					this.ConfigNode.GetString("spool-transformation/profile", this.Brand),
					isProtocolCsr,
					() => this.GetCacheVersion(CacheKeys.IppModelCacheKey),
					(version, model, capabilities) => SetCacheIppDeviceCapabilities(CacheKeys.IppModelCacheKey, version, model, capabilities), CancellationToken.None);
			});
			return rebooted;
		}

		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
			m_configBackup = m_config.WrapSubConfigNodeUnsafe("backup", true);
			JobPrinter dvcPrnInput = null;
			JobPrinter dvcPrnOutput = null;

			string dvcInput = KTL.GetTag(nodeQueue, "prn-shared", string.Empty);
			string dvcOutput = KTL.GetTag(nodeQueue, "prn-shadow", string.Empty);

			// prn-shared is required. A missing output device only switches the queue to
			// passthrough.
			if (string.IsNullOrEmpty(dvcInput))
			{
				throw new ArgumentException("Missing field 'prn-shared' for queue '" + m_id + "'", nameof(nodeQueue));
			}

			// At the time of 'loading', we must check if the queue is allowed due to license agreement
			// because it will affect the behaviour of the queue. Without this check, it would "borrow" while,
			// we have the bad habit to check for blocking queue only at "send to physical device"
			var license = Context.License;
			var now = DateTime.Now;

			// The licence is checked at load time, and only when a valid licence exists. A denied
			// mode disables the queue with MissingLicense.
			if (m_type == QueueType.Blocking && license?.IsValid == true && !license.IsBlockingEnabled)
			{
				Sioux.Error("Unable to activate the blocked mode for queue '" + m_id + "' because the user licence does not allow it.");
				m_disabledReason = QueueDisabledReason.NoLicense;
				m_disabledDate = now;
			}
			else if (m_type == QueueType.Remote && license?.IsValid == true && !license.IsRemoteEnabled)
			{
				Sioux.Error("Unable to activate the remote queue '" + m_id + "' because the user licence does not allow it.");
				m_disabledReason = QueueDisabledReason.NoLicense;
				m_disabledDate = now;
			}

			IHALDevice dvc;

			// Input ... nothing to do, we assume it exist


			// Output ...
			if (m_type != QueueType.PassthroughOut)
			{ // ignore prn-shadow
				if (string.IsNullOrEmpty(dvcOutput))
				{
					Sioux.Error("Field 'prn-shadow' is missing for queue '" + this.Name + "' (" + this.Id + "), will switch to PASSTHROUGH mode! Please check your configuration");
					m_type = QueueType.PassthroughOut;
				}
				else
				{
					dvc = Context.GetDeviceById(dvcOutput);
					dvcPrnOutput = new OutputPrinter(Context, dvc);

					if (!dvc.IsValid)
					{
						dvc.Close();
						// A missing device does not replace an earlier MissingLicense reason.
						if (m_disabledReason != QueueDisabledReason.NoLicense)
						{
							m_disabledReason = QueueDisabledReason.DeviceNotFound;
						}

						m_disabledDate = now;
						m_isEnabled = false;
					}
				}
			}

			if (dvcPrnOutput != null)
			{
				//note: this is true when we have PASSTHROUGH queues
				if (dvcPrnOutput.Name == dvcInput)
				{
					if (dvcInput == "$NULL")
					{
						m_type = QueueType.RawBlackHole;
					}
					else
					{
						Sioux.Error("The input and output device for queue '" + this.Name + "' (" + this.Id + ") cannot be the same!! Switching to PASSTHROUGH mode!");
						m_type = QueueType.PassthroughOut;
						dvcPrnInput = dvcPrnOutput;
						dvcPrnOutput = null;
					}
				}
			}

			// dvc now holds the input device. After the passthrough swap above, dvcPrnInput is
			// already set and is not rebuilt.
			dvc = Context.GetDeviceById(dvcInput);
			if (dvcPrnInput == null)
			{
				dvcPrnInput = new InputPrinter(Context, dvc);

				if (!dvc.IsValid)
				{
					dvc.Close();
					// Black-hole and remote queues stay enabled even when the input device is
					// missing.
					if (m_type == QueueType.RawBlackHole || m_type == QueueType.Remote)
					{ // we allow Blackhole and Remote queue to pass even if device is missing
						m_disabledReason = QueueDisabledReason.None;
						m_disabledDate = DateTime.MinValue;
						m_isEnabled = true;
					}
					else
					{
						if (m_disabledReason != QueueDisabledReason.NoLicense)
						{
							m_disabledReason = QueueDisabledReason.DeviceNotFound;
						}
						m_disabledDate = now;
						m_isEnabled = false;
					}
				}
			}

			m_input = dvcPrnInput;
			m_output = dvcPrnOutput;
			// The second slot is null when there is no output device.
			m_devices = [dvcPrnInput, dvcPrnOutput];
			dvcPrnInput.OutputPrinter = dvcPrnOutput;
			dvcPrnInput.Queue = this;
			// Suffixes keep the device ids of one queue distinct: _Q for input, _S for output, _CO
			// for the custom spooler.
			dvcPrnInput.Id = m_id + "_Q";
			if (dvcPrnOutput != null)
			{
				dvcPrnOutput.OutputPrinter = null;
				dvcPrnOutput.Queue = this;
				dvcPrnOutput.Id = m_id + "_S";
			}

			// Custom output...
			if (IsCustomSpoolerEnabled && Context.Spooler is not null && dvc is not null)
			{
				// Without an output device, the port is null and no address or URI is filled in.
				var port = dvcPrnOutput == null ? null : Context.PrintSystem.GetPortInfo(dvcPrnOutput.Device?.Port);

				//note: IPP / CSR requires an address in the configuration!
				if (string.IsNullOrEmpty(this.m_config.GetString("queue-config/spool-sending/printer-address", null)))
				{ // if there is no address, build a Printer URI from the Port name
					this.m_config.SetString("queue-config/spool-sending/printer-address", port?.PrinterIP);
				}
				if (string.IsNullOrEmpty(this.m_config.GetString("queue-config/spool-sending/printer-uri", null)))
				{ // if there is no Printer URI, use the one of the Port
					this.m_config.SetString("queue-config/spool-sending/printer-uri", port?.IppUri);
				}

				var m_cD = new UniversalDevice(this.Id, this.Name);

				//we have all the info needed to build the custom printer of the queue
				m_customOutput = CustomSplrPrinter.GetPrinterAsync(Context, Context.Spooler, m_cD, this, CancellationToken.None).GetAwaiter().GetResult();
				m_customOutput.Queue = this;
				m_customOutput.Id = m_id + "_CO";
			}

			ClaimWESLicense();
		}

		protected override void OnInitializing()
		{
			#region Case input ...
			if (m_input != null)
			{

				try
				{
					// A failure to open either device disables the queue. Both devices are then
					// closed below.
					m_input.Open();
				}
				catch (Exception e)
				{
					if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
					{
						Sioux.Error("Could not initialize Input Device '" + m_input.Name + "' on Queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
						Sioux.EventLog(Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/alert/cantopenshared", m_input.Name, this.Name) + " " + e.Message, EventLogEntryType.Warning);
					}
					else
					{
						Sioux.Warning("Could not initialize input printer '" + m_input.Name + "' on queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					}

					m_isEnabled = false;
				}

				// Mode
				if (m_isEnabled)
				{
					// The input is paused at startup so that incoming jobs are held.
					if (!m_input.IsPaused) m_input.Pause();
				}
			}
			#endregion

			#region Case Output ...

			if (m_output != null)
			{
				try
				{
					m_output.Open();
				}
				catch (Exception e)
				{
					if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
					{
						Sioux.Error("Could not initialize Output Device '" + m_output.Name + "' on Queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
						if (!m_isEnabled)
						{ // on verbalise proprement dans ce cas!
							Sioux.EventLog(Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/alert/cantopenshadow", m_output.Name, this.Name) + " " + e.Message, EventLogEntryType.Warning);
						}
					}
					else
					{
						Sioux.Warning("Could not initialize Output Device '" + m_output.Name + "' on Queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					}

					m_isEnabled = false;
				}

				// We force pause on startup, it's easier and more maintenable that way !
				if (m_isEnabled)
				{ // device is available
					// The output device and custom spooler follow the queue's paused state.
					if (m_isPaused)
					{
						if (!m_output.IsPaused)
						{
							m_output.Pause();
						}

						if (this.m_customOutput?.IsPaused == false)
						{
							this.m_customOutput?.Pause();
						}
					}
					else
					{
						if (m_output.IsPaused)
						{ // the echo does not work if NOT in PASSTHROUGH mode !
							m_output.Resume();
						}

						if (m_customOutput?.IsPaused ?? false)
						{
							m_customOutput?.Resume();
						}
					}
				}
			}

			#endregion

			if (!m_isEnabled)
			{
				#region Queue desactivée ...

				m_input?.Close();

				//on ferme le device aussi dans ce cas
				m_output?.Close();

				#endregion
			}
			else
			{
				#region Queue activée ...
				string typeInput = null;
				string typeOutput = null;

				if (m_input != null)
				{
					m_input.Init(m_xpath);
					if (Context.IsSyncConfigOnStart && IsAutoSyncMeta && m_input.CanUpdateDescription)
					{ 
						// Synchronize Windows spooler fields on Queue start with Whiteboard configuration
						if (String.IsNullOrEmpty(m_input.Description) && !String.IsNullOrEmpty(Description))
						{
							if (Sioux.IsInfo) Sioux.Info("Updating the description of Windows device '" + m_input.Name + "' of queue '" + this.m_id + "' to: '" + Description + "'");
							m_input.UpdateDescription(Description, null);
						}

						if (String.IsNullOrEmpty(m_input.Location) && !String.IsNullOrEmpty(Location))
						{
							if (Sioux.IsInfo) Sioux.Info("Updating the location of Windows device '" + m_input.Name + "' of queue '" + this.m_id + "' to: '" + Location + "'");
							m_input.UpdateDescription(null, Location);
						}
					}

					typeInput = m_input.Model;
				}
				if (m_output != null)
				{
					if (Context.IsSyncConfigOnStart && m_input != null)
					{
						// sync Windows configuration (port, driver and config) with the one on input device
						m_output.SyncConfig(m_input.Device);

						// sync location field with the one on input device
						if (IsAutoSyncMeta && m_output.Location != m_input.Location && !String.IsNullOrEmpty(m_input.Location) && m_output.CanUpdateDescription)
						{
							if (Sioux.IsInfo) Sioux.Info("Synchronizing the location of Windows device '" + m_output.Name + "' of queue '" + m_id + "' to: '" + m_input.Location + "'");
							m_output.UpdateDescription(null, m_input.Location);
						}
					}

					m_output.Init(m_xpath);

					typeOutput = m_output.Model;
				}

				// The install date comes from the current period and is only written once. The
				// admin defaults to "$MAINTENANCE/root" when unset.
				if (m_config.IsEmpty("assets/install-date"))
				{
					// add the install date (since this device did not have one
					m_config.SetString("assets/install-date", Context.ConfigQueues.GetString("periods/current-period", string.Empty));

					if (m_config.IsEmpty("assets/install-admin"))
					{ // hummm, default value
						m_config.SetString("assets/install-admin", "$MAINTENANCE/root");
					}

				}

				// then needs to to be synchronized by syncing with the OLD values
				bool changes = SynchronizeAssets();
				if (changes)
				{
					//send the message to centralizer ?
					// usefull for phase 2 of assets comparaision to be done in CodaMonitor.
					NotifyAssetsHaveChanged();
				}

				// We should now check if devices are of the same model/driver

				if (typeInput != null && typeOutput != null && typeInput != typeOutput
					&& Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					// A model mismatch is logged as Fatal when the assets just changed, and as an
					// Error otherwise.
					if (changes)
					{
						Sioux.Fatal("Driver mismatch detected between '" + m_input.Name + "' ('" + typeInput + "') and '" + m_output.Name + "' ('" + typeOutput + "') on queue '" + m_id + "'." +
							" This could cause the Printer Driver or the Windows Spooler Service to crash." +
							" Please change de driver of the Shadow device so that it match the Shared device!");
					}
					else
					{
						Sioux.Error("Driver mismatch between '" + m_input.Name + "' and '" + m_output.Name + "' on queue '" + m_id + "': '" + typeInput + "' != '" + typeOutput + "'");
					}
				}

				#endregion
			}

			this.LoadFinishingTemplates();

			//update capabilities
			if (IsEnabled)
			{ //only stuff device if the queue is not disabled!
				// Finishing capabilities are initialised in the background, and only for an
				// enabled queue. CSR or EMF output adds the finishing-and-scripting mode.
				var _ = Task.Run(async () =>
				{
					var queueCfg = this.ExtractSpoolingQueueConfig();
					var modes = new List<AlterFinishingMode>
					{
						//all output modes, need all finishing methods
						AlterFinishingMode.IppAttribute,
					};

					var isProtocolCsr = queueCfg.IsProtocolEnabled(SendSpoolProtocol.Csr);
					//emf output mode: need all finishing methods (finishing and scripting)
					if (queueCfg.IsProtocolEnabled(SendSpoolProtocol.Emf) | isProtocolCsr)
					{
						modes.Add(AlterFinishingMode.SpoolTransfo);
					}

					await this.FinishingEditor.Init(
						modes,
						this.Context.SpoolEditor,
						this.ConfigNode.GetString("spool-transformation/profile", this.Brand),
						isProtocolCsr,
						() => this.GetCacheVersion(CacheKeys.IppModelCacheKey),
						(cache, model, capabilities) => SetCacheIppDeviceCapabilities(CacheKeys.IppModelCacheKey, cache, model, capabilities), CancellationToken.None);

					//update autodetection
					await this.Context.FinishingTemplates.AutoDetectFinishingTemplate(this, CancellationToken.None);

				});
			}
		}

		protected virtual bool SynchronizeAssets()
		{
			// first, we get the new values

			var brand = this.Brand;
			var model = this.Model;
			var driver = this.Driver;
			var sd = this.StatusDevice;
			var driverVersion = sd?.DriverVersion?.ToString() ?? string.Empty;
			// Written as eight digits (year, month, day), or empty when the date is unknown.
			var driverDate = sd == null || sd.DriverDate == DateTime.MinValue ? string.Empty : sd.DriverDate.ToString("yyyyMMdd");
			var hardwareId = sd?.PnpHardwareId ?? string.Empty;
			var newColor = this.IsColorCapable ? "true" : "false";
			var newDuplex = this.IsDuplexCapable ? "true" : "false";
			var newLarge = this.IsLargeCapable ? "true" : "false";
			var newKind = this.Kind;
			// Note: newPath could be the empty string (for example if there is no OUTPUT device)
			var newPort = sd?.Port;
			var newPortType = (sd?.PortType ?? DevicePortType.UNKNOWN).ToString();

			// then we get the actual values

			var oldBrand = this.m_config.GetString("assets/brand", string.Empty);
			var oldModel = this.m_config.GetString("assets/model", string.Empty);
			var oldDriver = this.m_config.GetString("assets/driver", string.Empty);
			var oldDriverVersion = this.m_config.GetString("assets/driver-version", string.Empty);
			var oldDriverDate = this.m_config.GetString("assets/driver-date", string.Empty);
			var oldHardwareId = this.m_config.GetString("assets/hardware-id", string.Empty);
			var oldColor = this.m_config.GetString("assets/color", string.Empty);
			var oldDuplex = this.m_config.GetString("assets/duplex", string.Empty);
			var oldLarge = this.m_config.GetString("assets/large", string.Empty);
			var oldKind = this.m_config.GetString("assets/kind", string.Empty);
			var oldPort = this.m_config.GetString("assets/port", string.Empty);
			var oldPortType = this.m_config.GetString("assets/port-type", string.Empty);

			// then we apply the differences

			bool changed = false;

			// Only values that differ are written back, so an unchanged device leaves the config
			// untouched.
			if (brand != oldBrand)
			{
				this.m_config.SetString("assets/brand", brand);
				changed = true;
			}
			if (model != oldModel)
			{
				this.m_config.SetString("assets/model", model);
				changed = true;
			}
			if (driver != oldDriver)
			{
				this.m_config.SetString("assets/driver", driver);
				changed = true;
			}
			if (driverVersion != oldDriverVersion)
			{
				this.m_config.SetString("assets/driver-version", driverVersion);
				changed = true;
			}
			if (driverDate != oldDriverDate)
			{
				this.m_config.SetString("assets/driver-date", driverDate);
				changed = true;
			}
			if (hardwareId != oldHardwareId)
			{
				this.m_config.SetString("assets/hardware-id", hardwareId);
				changed = true;
			}
			if (newColor != oldColor)
			{
				this.m_config.SetString("assets/color", newColor);
				changed = true;
			}
			if (newDuplex != oldDuplex)
			{
				this.m_config.SetString("assets/duplex", newDuplex);
				changed = true;
			}
			if (newLarge != oldLarge)
			{
				this.m_config.SetString("assets/large", newLarge);
				changed = true;
			}
			if (newKind != oldKind)
			{
				this.m_config.SetString("assets/kind", newKind);
				changed = true;
			}
			if (newPort != oldPort)
			{
				this.m_config.SetString("assets/port", newPort);
				changed = true;
			}
			if (newPortType != oldPortType)
			{
				this.m_config.SetString("assets/port-type", newPortType);
				changed = true;
			}

			if (changed && Sioux.IsInfo)
			{ // add this to the log file
				var sb = StringBuilderCache.Acquire();
				// first find the list of modifications
				if (oldBrand != brand && oldBrand != string.Empty) sb.Append(", brand='").Append(oldBrand).Append("'->'").Append(brand).Append('\'');
				if (oldModel != model && oldModel != string.Empty) sb.Append(", model='").Append(oldModel).Append("'->'").Append(model).Append('\'');
				if (oldDriver != driver && oldDriver != string.Empty) sb.Append(", driver='").Append(oldDriver).Append("'->'").Append(driver).Append('\'');
				if (oldDriverVersion != driverVersion && oldDriverVersion != string.Empty) sb.Append(", driver-version=").Append(oldDriverVersion).Append(" (").Append(oldDriverDate ?? "?").Append(")->").Append(driverVersion).Append(" (").Append(driverDate ?? "?").Append(')');
				if (oldColor != newColor) sb.Append(", color=").Append(oldColor == "" ? "?" : oldColor == "true" ? "capable" : "mono-only").Append("->").Append(newColor == "true" ? "capable" : "mono-only");
				if (oldDuplex != newDuplex) sb.Append(", duplex=").Append(oldDuplex == "" ? "?" : oldDuplex == "true" ? "capable" : "unavailable").Append("->").Append(newDuplex == "true" ? "capable" : "unavailable");
				if (oldLarge != newLarge) sb.Append(", large=").Append(oldLarge == "" ? "?" : oldLarge == "true" ? "capable" : "unavailable").Append("->").Append(newLarge == "true" ? "capable" : "unavailable");
				if (oldKind != newKind && oldKind != string.Empty) sb.Append(", kind=").Append(oldKind).Append("->").Append(newKind);
				if (oldPortType != newPortType && oldPortType != string.Empty) sb.Append(", port-type=").Append(oldPortType).Append("->").Append(newPortType);
				if (oldPort != newPort && oldPort != string.Empty) sb.Append(", port=").Append(oldPort).Append("->").Append(newPort);
				if (oldHardwareId != hardwareId && oldHardwareId != string.Empty) sb.Append(", hardware-id=").Append(oldHardwareId).Append("->").Append(hardwareId);

				// next write them in the log file
				if (sb.Length > 0)
				{
					Sioux.Info("Device '" + m_id + "' has changed: PHYSICAL" + StringBuilderCache.GetStringAndRelease(sb));
				}
				else
				{
					StringBuilderCache.Release(sb);
					if (Sioux.IsVerbose) Sioux.Verbose("Device '" + m_id + "' metadata: PHYSICAL, brand='" + brand +
						"', model='" + model +"', kind=" + newKind + ", driver='" + driver + "'" +
						", color=" + (newColor == "true" ? "capable" : "mono-only") +
						", duplex=" + (newDuplex == "true" ? "capable" : "unavailable") +
						", large=" + (newLarge == "true" ? "capable" : "unavailable") +
						", port='" + newPort + "' (" + newPortType + "), hardware-id=" + hardwareId);
				}
			}

			// return true if they are differences
			return changed;
		}

		/// <summary>Warm boot (start dispatch thread)</summary>
		/// <param name="forceInline">If true, will force the immediate execution of the Scanning of Jobs via the JobManager, else will wait for the ThreadPool to schedule the scan</param>
		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
			try
			{
				//start the device monitors
				StartMonitor();

				// forceInline scans on the calling thread; otherwise the scan is queued.
				if (forceInline)
				{ // scan inline
					ScanJobs(null);
				}
				else
				{ // async ...
					ThreadMaster.UnsafeQueueUserWorkItem(ScanJobs, null, "JobQueue[" + m_id + "]_ScanJobs");
				}
			}
			catch (Exception e)
			{
				// Any failure flags the queue for restart, even a fatal one that is rethrown.
				this.ShouldBeRestarted = true;
				if (e.IsFatalError()) throw;
				Sioux.Fatal("StartMonitor thread failed for queue '" + m_id + "'", e);
			}
		}

		protected override void StartMonitorCore()
		{
			var dvcIn = m_input;
			var dvcOut = m_output;
			var dvcCst = CustomOutput;

			if (dvcIn != null)
			{
				dvcIn.StartMonitor();
				if (dvcOut != null)
				{
					// Input and output statuses are synced both ways before the output monitor
					// starts.
					dvcIn.SyncStatus(dvcOut.Device, HALDeviceStatus.Ready);
					dvcOut.SyncStatus(dvcIn.Device, HALDeviceStatus.Ready);
				}
			}
			if (dvcOut != null)
			{
				dvcOut.StartMonitor();
				dvcCst?.SyncStatus(dvcOut.Device, HALDeviceStatus.Ready);
			}
		}

		#endregion

		#region First-Stage shutdown

		protected override void InitiateShutdownCore(bool batched = false)
		{
			// First stage only starts closing; ShutdownCore finishes it.
			m_input?.InitiateClose();
			m_output?.InitiateClose();
		}

		#endregion

		protected override void ShutdownCore(bool batched = false)
		{
			WESLicenseRegistration?.Dispose();

			TaskHelpers.AwaitCompletion(InternalKillDeviceSessionHandler(CancellationToken.None));

			//close handles to the device
			try
			{
				// Each device is closed in its own try block, so a failure on one still closes the
				// other.
				m_input?.Close();
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating && Sioux.IsWarning)
					Sioux.Warning("Failed to close Shared device '" + m_input?.Name + "' of Queue " + this.Id + ": [" + e.GetType().Name + "] " + e.Message);
			}

			try
			{
				m_output?.Close();
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating && Sioux.IsWarning)
					Sioux.Warning("Failed to close Shadow device '" + m_output?.Name + "' of Queue " + this.Id + ": [" + e.GetType().Name + "] " + e.Message);
			}
		}

		protected void ScanJobs(object state)
		{
			try
			{
				ScanJobsCore();
			}
			catch (Exception ex)
			{
				this.ShouldBeRestarted = true;
				Sioux.Fatal("ScanJobs failed for queue '" + m_id + "'", ex);
			}
		}

		private void ScanJobsCore()
		{
			// Disabled queues are not scanned.
			if (!m_isEnabled) return;
			if (this.DisabledReason != QueueDisabledReason.None) return;

			var dvcOut = m_output;
			var dvcIn = m_input;
			var dvcCstSplr = CustomOutput;

			#region Shadow device ...

			// ShadowQueue Device output
			if (dvcOut != null)
			{
				try
				{
					// Scan order is output, input, then custom. A failure is logged and rethrown,
					// which stops the remaining scans; ScanJobs then flags a restart.
					dvcOut.Scan();
				}
				catch (Exception e)
				{
					if (!e.IsFatalError())
					{
						Sioux.Error("Job scan failed for Shadow device '" + dvcOut.Name + "' of queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					}
					throw;
				}
			}
			#endregion

			#region Shared device ...

			// InputQueue Device input
			if (dvcIn != null)
			{
				try
				{
					dvcIn.Scan();
				}
				catch (Exception e)
				{
					if (!e.IsFatalError())
					{
						Sioux.Error("Job scan failed for Shared device '" + dvcIn.Name + "' of queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					}
					throw;
				}
			}
			#endregion

			#region Custom device
			if (dvcCstSplr != null)
			{ // CustomSplr device
				try
				{
					dvcCstSplr.Scan();
				}
				catch (Exception e)
				{
					if (!e.IsFatalError())
					{
						Sioux.Error("Job scan failed for Shared device '" + dvcCstSplr.Name + "' of queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
					}
					throw;
				}
			}
			#endregion

			if (Sioux.IsVerbose) Sioux.Verbose(
				"Queue '" + this.Name + "' (" + m_id + ") scanned (" + (dvcIn?.JobCount ?? 0) + " job(s) on hold, " +
				(dvcCstSplr?.JobCount ?? 0) + " job(s) on store, " + (dvcOut == null ? "no" : dvcOut.JobCount.ToString()) + " job(s) to print)");

		}

		/// <summary>
		/// Return all the holded job of this queue
		/// </summary>
		/// <param name="token">The user token</param>
		/// <param name="list">The list of job to fill</param>
		/// <param name="admin"></param>
		/// <param name="filter"></param>
		/// <param name="targetQueue"></param>
		/// <returns></returns>
		public override int ListJobs(Token token, List<Job> list, bool admin, Func<Job, bool> filter = null, JobQueue targetQueue = null)
		{
			Contract.NotNull(list, nameof(list));

			var input = m_input;
			// Without an input device nothing is listed, not even output or custom jobs.
			if (input == null) return 0;

			int count = 0;

			// Admins see held, released and custom-spooler jobs. Other users (below) see only held
			// and custom-spooler jobs that match their token, never jobs already on the output
			// device.
			if (admin)
			{
				foreach (var job in input.Jobs)
				{
					if (job.IsDeleted) continue;
					if (filter == null || filter(job))
					{
						list.Add(job);
						count++;
					}
				}

				if (m_output != null)
				{
					foreach (var job in m_output.Jobs)
					{
						if (job.IsDeleted) continue;
						if (filter == null || filter(job))
						{
							list.Add(job);
							count++;
						}
					}
				}

				if (this.CustomOutput != null)
				{
					foreach (var job in this.CustomOutput.Jobs)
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
			{ // not admin

				// A token is required only on the non-admin path.
				Contract.NotNull(token, nameof(token));

				foreach (var job in input.Jobs)
				{
					if (!job.IsDeleted && job.IsMatch(token, targetQueue) && (filter == null || filter(job)))
					{
						list.Add(job);
						count++;
					}
				}

				if(this.CustomOutput != null)
				{
					foreach (var job in this.CustomOutput.Jobs)
					{
						if (!job.IsDeleted && job.IsMatch(token, targetQueue) && (filter == null || filter(job)))
						{
							list.Add(job);
							count++;
						}
					}
				}
			}

			return count;
		}

		public override Job[] Jobs(bool shared, bool shadow)
		{
			// At least one side must be requested; asking for neither throws.
			if (!shared && !shadow) throw new InvalidOperationException("Params shared and shadow cannot be false together!");

			//we need to grab first the local refs to the two devices, since another thread will try to switch them when pausing ... :(
			ReadOnlyCollection<Job> listIn = shared ? m_input?.Jobs : null;
			ReadOnlyCollection<Job> listOut = shadow ? m_output?.Jobs : null;

			int count = (listIn?.Count ?? 0) + (listOut?.Count ?? 0);
			if (count == 0) return [];

			var list = new Job[count];
			listIn?.CopyTo(list, 0);
			// The output jobs go right after the input jobs. For example, 3 held jobs and 2 to
			// print give slots 0-2 and 3-4.
			listOut?.CopyTo(list, listIn?.Count ?? 0);

			return list;
		}

		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			var inputDevice = m_input;
			var outputDevice = m_output;

			//by default, we are supposed to have printed on the 'final' device instead of preprinting
			log.Printer = outputDevice?.Name ?? inputDevice.Name;
			log.Driver = outputDevice?.Device?.Driver ?? inputDevice.Device?.Driver;

			// sanitize the log entry
			if (log.IsPrinted && log.IsColor && !this.IsColorCapable)
			{
				if (Sioux.IsWarning) Sioux.Warning("Ignoring color flag of " + log.Type + " log entry #" + log.JobId + " because queue '" + m_id + "' is monochrome only.");
				log.IsColor = false;
				log.ColorPages = 0;
			}
		}

		protected override IPaymentTransaction AddExternalLogAfter(HALLogEntry log, Token token)
		{
			IPaymentTransaction transaction = null;

			// we only care about 'printed' and 'scanned' entries
			if (!log.IsPrinted && !StringComparer.OrdinalIgnoreCase.Equals("scan", log.Type)) return null;

			//our job is not pertinent as long as there is no token
			if (token is null) return null;

			// we have to 'borrow' money for this job
			using (var job = new Job(Context, this, log, new Token(token), null))
			{
				// compute the cost of this job
				var cost = job.Cost(token, this);

				// borrow money if needed
				if (cost > 0 && !log.AlreadyPaid)
				{
					job.UnblockCost = log.Cost = cost;
					try
					{
						transaction = DoExternalAccounting(job.Token, job, cost);
					}
					catch (Exception e)
					{
						Sioux.Error($"Failed to pay log entry {log.JobId} ({log.Pages:N0} pages, {log.Cost} units) for queue '{this.m_id}'", e);
						Context.Statistics.FailureAddDocument(job, Statistics.FailureCode.JobError, FailureType.Accounting, "Failed to pay for a job", $"Failed to pay log entry {log.JobId} ({log.Pages:N0} pages, {log.Cost} units) for queue '{this.m_id}': [{e.GetType().Name}] {e.Message}");
					}
				}

			}

			return transaction;
		}

		public override Job Respawn(IHALArchive archive, bool unblocked)
		{
			Contract.NotNull(archive, nameof(archive));

			if (Sioux.IsDebug)
				Sioux.Debug("Respawning archive #" + archive.Id + " on queue '" + m_id + "' [" + (unblocked ? " UNBLOCKED" : " BLOCKED") + "]");

			var dvcPrn = m_input;
			// An archive that was already released goes back onto the output device when there is
			// one. Otherwise it goes on the input device, where it is held again.
			if (unblocked && m_output != null) dvcPrn = m_output;
			try
			{
				var job = dvcPrn.Respawn(archive);
				if (job.IsUnblocked)
				{
					job.DateUnblocked = DateTime.Now;
				}
				// Only stable jobs are analysed right away.
				if (job.IsStable)
				{
					job.ScheduleForAnalysis();
				}
				return job;
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Error("Failed to respawn archive " + archive.Id + " on queue '" + m_id + "'", e);
				throw;
			}

		}

		public override HALDeviceStatus Status
		{
			get
			{
				// A custom-spooler Error takes precedence. Otherwise the output status is used,
				// then the input status, and Crashed when neither device exists.
				var status = (CustomOutput?.Status == HALDeviceStatus.Error) ? HALDeviceStatus.Error : (m_output?.Status ?? m_input?.Status ?? HALDeviceStatus.Crashed);

				// When the queue is paused, Ready and Stopped are reported as Paused, because the
				// device is expected to follow the paused queue shortly.
				if (status == HALDeviceStatus.Ready || status == HALDeviceStatus.Stopped)
				{ // this queue is slave to the status of the AUX because if the queue is paused, the device will go offline shortly after
					if (!IsPaused) return status; // if queue is not paused, the status is ok

					// otherwise, 'prepare' the device to go offline  ...
					return HALDeviceStatus.Paused;
				}

				return status;
			}
		}

		public override string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			if (m_output != null) return m_output.GetStatusMessage(wmlPack);
			// "SYSTEM FAILURE" is returned only when neither device exists.
			if (m_input == null) return "SYSTEM FAILURE";
			return m_input.GetStatusMessage(wmlPack);
		}

		public override string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			if (m_output != null) return m_output.GetExtendedErrorMessage(wmlPack);
			if (m_input == null) return "SYSTEM FAILURE";
			return m_input.GetExtendedErrorMessage(wmlPack);
		}

		public override int PagesBlocked
		{
			get
			{
				// A disabled queue reports nothing held or waiting.
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				return m_input?.PagesCount ?? 0;
			}
		}

		public override int PagesBlockedColor
		{
			get
			{
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				return m_input?.PagesCountColor ?? 0;
			}
		}

		public override int JobsBlocked
		{
			get
			{
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				return m_input?.JobCount ?? 0;
			}
		}

		public override int PagesToPrint
		{
			get
			{
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				// Counts every page on the output device, including pages printing, printed or in
				// error.
				return m_output?.PagesCount ?? 0; // on veut les pages du Device de sortie <=> toutes les pages, même celles en cours d'impressions, déjà imprimées ou en erreur
			}
		}

		public override int PagesToPrintColor
		{
			get
			{
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				return m_output?.PagesCountColor ?? 0; // on veut les pages du Device de sortie <=> toutes les pages, même celles en cours d'impressions, déjà imprimées ou en erreur
			}
		}

		public override int JobsToPrint
		{
			get
			{
				if (DisabledReason != QueueDisabledReason.None) return 0;//queue desactivée, pas de job retenu
				//Si on retournait CountNotInError au lieu de CoutnAll on aurait que est en cours
				//d'impression ou en attente d'impression!
				return m_output?.JobCount ?? 0;
			}
		}

		public override bool HasMonitoredDevices => m_output?.Device != null;

		protected override HALQueuesCounters GetStatusCounters()
		{
			//NOTE: the Queues Counters will be computed from the MONITORED PRINTER, because this is were we will be able to detect toner/cover open/paper jam/... changes!
			// => we have to ignore the printer if:
			//  - there is no output device (ex: pass through)
			//  - there is no STATUS device (because otherwise we won't know when jobs are printed)

			if (m_output == null) return null;

			try
			{
				var counters = new HALQueuesCounters(this.ServerId, this.Id, this.GroupId)
				{
					JobsQueued = this.JobsBlocked + this.JobsToPrint,
					PagesQueued = this.PagesBlocked + this.PagesToPrint,
				};

				m_output.Device?.FillQueuesCounters(counters);

				return counters;
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (Sioux.IsProfile) Sioux.Warning("GetStatusCounters(" + m_id + ", " + this.IpAddress + ") failed", e);
				else if (Sioux.IsWarning) Sioux.Warning("GetStatusCounters(" + m_id + ", " + this.IpAddress + ") failed: [" + e.GetType().Name + "] " + e.Message);
				return null;
			}
		}

		protected override HALQueueMetaData GetMetaData()
		{
			//NOTE: Like in GetStatusCounters, we need a MONITORED device to be able to pick-up meta data!
			if (m_output == null) return null;

			try
			{
				var meta = new HALQueueMetaData(this.ServerId, this.Id, this.GroupId)
				{
					QueueName = this.Name,
					QueueLocation = this.Location,
					QueueDescription = this.Description,
				};

				m_output.Device?.FillQueueMetaData(meta);

				return meta;
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (Sioux.IsProfile) Sioux.Warning("GetMetaData(" + m_id + ", " + this.IpAddress + ") failed", e);
				else if (Sioux.IsWarning) Sioux.Warning("GetMetaData(" + m_id + ", " + this.IpAddress + ") failed: [" + e.GetType().Name + "] " + e.Message);
				return null;
			}
		}

		public int? PpmSimplexA4Mono => m_configProfile.GetInt("speed/@ppm-mono");

		public int? PpmSimplexA4Color
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-color");
				// A missing value (null) or 0 both fail "> 0", so either one counts as "not
				// configured" and the mono A4 speed is used instead.
				return ppm > 0 ? ppm : PpmSimplexA4Mono;
			}
		}

		public int? PpmSimplexA3Mono
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-a3-mono");
				return ppm > 0 ? ppm : PpmSimplexA4Mono;
			}
		}

		public int? PpmSimplexA3Color
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-a3-color");
				// A3 color falls back to KTL.LowestNotZero over the A4 color and A3 mono speeds.
				// Those speeds are themselves already resolved through their own fallbacks.
				return ppm > 0 ? ppm : KTL.LowestNotZero(PpmSimplexA4Color, PpmSimplexA3Mono);
			}
		}

		public int? PpmDuplexA4Mono
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-duplex-mono");
				return ppm > 0 ? ppm : PpmSimplexA4Mono;
			}
		}

		public int? PpmDuplexA4Color
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-duplex-color");
				return ppm > 0 ? ppm : KTL.LowestNotZero(PpmDuplexA4Mono, PpmSimplexA4Color);
			}
		}

		public int? PpmDuplexA3Mono
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-duplex-a3-mono");
				return ppm > 0 ? ppm : KTL.LowestNotZero(PpmDuplexA4Mono, PpmSimplexA3Mono);
			}
		}

		public int? PpmDuplexA3Color
		{
			get
			{
				var ppm = m_configProfile.GetInt("speed/@ppm-duplex-a3-color");
				return ppm > 0 ? ppm : KTL.LowestNotZero(PpmDuplexA3Mono, PpmDuplexA4Color);
			}
		}

		public PowerState ComputePowerState()
		{
			var state = new PowerState
			{
				Sleeping = this.PowerUsageSleeping,
				Idle = this.PowerUsageIdle,
				Processing = this.PowerUsageProcessing,
			};
			// The sum is null when any of the three profile values is missing, so the check fails.
			// Current, Typical and Class then stay unset. They also stay unset when all three
			// values are 0.
			if (state.Sleeping + state.Idle + state.Processing > 0)
			{ // we have some data to work with
				// Paused, Unreachable, Crashed and any other status leave Current unset. Stopped
				// is the power-save state (see OnPrinterPowerSaveCore).
				switch (Status)
				{
					case HALDeviceStatus.Stopped: state.Current = state.Sleeping; break;
					case HALDeviceStatus.WarmingUp:
					case HALDeviceStatus.Processing: state.Current = state.Processing; break;
					case HALDeviceStatus.Timeout:
					case HALDeviceStatus.Ready:
					case HALDeviceStatus.Error: state.Current = state.Idle; break;
				}

				// Weighted hourly figure: 80 parts sleeping, 18 idle and 2 processing, out of 100.
				// Example: sleeping 5, idle 50, processing 500 gives 400 + 900 + 1000 = 2300, and
				// 2300 / 100 = 23, which is class B.
				int? oneHourKwh = state.Sleeping * 80 + state.Idle * 18 + state.Processing * 2;
				// Integer division truncates, so 2399 / 100 is 23.
				state.Typical = oneHourKwh / 100;
				// The bounds are inclusive: Typical 10 is "A" and 11 is "B". Anything above 200 is
				// "Z".
				state.Class =
					state.Typical <= 10 ? "A" :
					state.Typical <= 30 ? "B" :
					state.Typical <= 60 ? "C" :
					state.Typical <= 100 ? "D" :
					state.Typical <= 150 ? "E" :
					state.Typical <= 200 ? "F" :
					"Z";
			}

			return state;
		}

		#region Estimations ...

		public int? PowerUsageSleeping => m_configProfile.GetInt("power/@sleeping");
		public int? PowerUsageIdle => m_configProfile.GetInt("power/@idle");
		public int? PowerUsageProcessing => m_configProfile.GetInt("power/@processing");

		public override TimeSpan EstimateDelay(IJob job)
		{
			Contract.NotNull(job, nameof(job));
			// A printed job has nothing left to wait for.
			if (job.State == JobState.Printed) return TimeSpan.Zero;

			// A copy count of 0 or less is treated as one copy. Example: 12 logical pages × 3
			// copies = 36 pages.
			var copies = Math.Max(job.Copies, 1); //should not be needed, but for safety!

			int pages = job.LogicalPages * copies;
			if (pages <= 0) return TimeSpan.Zero;

			int cpages = job.ColorPages * copies;
			return EstimateDelay(pages, cpages, job.IsLargeFormat, job.IsDuplex);
		}

		public TimeSpan EstimateDelay(int pages, int cpages, bool large, bool duplex)
		{
			if (pages <= 0) return TimeSpan.Zero;
			// Clamps the color count so that pages - cpages in the mono term never goes negative.
			if (cpages > pages) cpages = pages;

			// Chooses the mono speed from the duplex and large-format flags. Each of these
			// properties falls back to a less specific speed when its own value is missing.
			int? mono = duplex ? (large ? this.PpmDuplexA3Mono : PpmDuplexA4Mono) : (large ? PpmSimplexA3Mono : PpmSimplexA4Mono);
			int? color = mono <= 0 ? 0 : (cpages <= 0 ? 0 : (duplex ? (large ? this.PpmDuplexA3Color : PpmDuplexA4Color) : (large ? this.PpmSimplexA3Color : PpmSimplexA4Color)));

			//if no value found for this speed, then pick the vendor's average
			if (mono == null || mono <= 0)
			{
				mono = this.m_output?.PPM ?? 0;
				color = mono;
			}

			//no vendor value? Pick a generic value
			if (mono <= 0)
			{
				mono = IsMfp ? 30 : 10;
				color = IsMfp ? 20 : 8;
			}

			// Ticks are 100 ns, so 600,000,000 ticks is one minute and pages / ppm gives minutes.
			// Example: 40 pages with 10 in color, mono 20 ppm and color 10 ppm gives 30 ×
			// 600,000,000 / 20 = 900,000,000 ticks (90 s) for the mono part.
			long ticks = cpages < pages && mono > 0 ? (TimeSpan.TicksPerMinute * (pages - cpages)) / mono.Value : 0;
			// The color part is added separately. For the same example, 10 × 600,000,000 / 10 =
			// 600,000,000 ticks (60 s), for a total of 150 s. When every page is color, the mono
			// term is 0.
			ticks += cpages > 0 && color > 0 ? (TimeSpan.TicksPerMinute * cpages) / color.Value : 0;

			var ts = new TimeSpan(ticks);

			return ts;
		}


		/// <summary>Estimation of printing time</summary>
		public override TimeSpan Delay
		{
			get
			{
				int pages = PagesToPrint;
				if (pages <= 0) return TimeSpan.Zero;

				// The whole queue is estimated as A4 simplex, because the per-job format is not
				// known at this level.
				var ts = EstimateDelay(pages, PagesToPrintColor, false, false);

				// Adds 30 s when the device is Stopped (power save), to allow for wake-up.
				if (Status == HALDeviceStatus.Stopped) ts = ts.Add(TimeSpan.FromSeconds(30));

				return ts;
			}
		}

		#endregion

		#region HAL management

		protected override void OnPrinterErrorCore(IPrinter printer, HALDeviceStatus status)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			// Error propagation alone depends on the auto-sync-shadow setting. The other status
			// handlers below always propagate.
			if (!IsAutoSyncShadow) return;

			// Only events from the output or custom device are propagated. Events raised by the
			// input device itself are ignored here.
			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device error      
				if (dvcPrn != null) dvcPrn.SyncStatus(printer.Device, status);
				if (printer != dvcPrnOut) dvcPrnOut.SyncStatus(printer.Device, status);
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, status);
			}
		}

		protected override void OnPrinterOfflineCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device offline       
				// Offline is mirrored as Timeout on the other devices.
				if (dvcPrn != null) dvcPrn.SyncStatus(dvcPrnOut.Device, HALDeviceStatus.Timeout);
				if (printer != dvcPrnOut) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.Timeout);
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, HALDeviceStatus.Timeout);
			}
		}

		protected override void OnPrinterPausedCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device pause     
				if (dvcPrn != null)
				{
					// The input device takes the Ready status and is then explicitly paused, so
					// that its held jobs stay held.
					dvcPrn.SyncStatus(dvcPrnOut!.Device, HALDeviceStatus.Ready);
					dvcPrn.Pause(); //this stops processing (scan jobs) if this is a RawInQueue IPP
				}
				if (printer != dvcPrnOut) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.Paused);
				if (printer != dvcCstPrn && dvcCstPrn is not null)
				{
					dvcCstPrn.SyncStatus(printer.Device, HALDeviceStatus.Paused);
					dvcCstPrn.Pause();
				}
			}
		}

		protected override void OnPrinterReadyCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ //shadow device is ready   
				// After copying Ready from the real device, the input is re-paused so held jobs
				// are not released. The sync is skipped when the event came from the same
				// underlying device.
				if (dvcPrn != null && printer.Device != dvcPrn.Device)
				{
					dvcPrn.SyncStatus(printer.Device, HALDeviceStatus.Ready);
					dvcPrn.Pause();
				}
				if (printer != dvcPrnOut && printer.Device != dvcPrnOut.Device) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.Ready); //change uniquement si nécessaire
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, HALDeviceStatus.Ready);

				// On fait attention au cas Début du Spool / En Attente / Fin du Spool
				// Si le spool envoi son status pendant qu'il ne possède plus le jobs (à cause d'un changement de queue), le job
				// se met à ready !!
				if (m_previousStatus == HALDeviceStatus.Error || m_previousStatus == HALDeviceStatus.Unreachable)
				{ // on revient d'une erreur ou d'un device injoignable
					if (!IsPaused)
					{ // queue start -> resume
						printer.Resume();
						// After a resume, STFU is applied to the output device only.
						if (printer == dvcPrnOut) dvcPrnOut.STFU();
					}
					else
					{ // queue pause -> on reste en pause
						printer.Pause();
					}
				}

			}
		}

		protected override void OnPrinterWarmingUpCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device pause 
				// On garde le status précédent ...
				// mais on sync a Warming
				if (dvcPrn != null) dvcPrn.SyncStatus(dvcPrnOut.Device, HALDeviceStatus.WarmingUp);
				if (printer != dvcPrnOut) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.WarmingUp);
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, HALDeviceStatus.WarmingUp);
			}
		}

		protected override void OnPrinterPowerSaveCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device pause
				if (dvcPrn != null) dvcPrn.SyncStatus(dvcPrnOut.Device, HALDeviceStatus.Stopped);
				if (printer != dvcPrnOut) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.Stopped);
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, HALDeviceStatus.Stopped);
			}
		}

		protected override void OnPrinterProcessingCore(IPrinter printer)
		{
			var dvcPrn = m_input;
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;

			if (printer == dvcPrnOut || printer == dvcCstPrn)
			{ // Shadow device pause     
				if (dvcPrn != null) dvcPrn.SyncStatus(dvcPrnOut.Device, HALDeviceStatus.Processing);
				if (printer != dvcPrnOut && printer.Device != dvcPrnOut.Device) dvcPrnOut.SyncStatus(printer.Device, HALDeviceStatus.Processing);
				if (printer != dvcCstPrn) dvcCstPrn?.SyncStatus(printer.Device, HALDeviceStatus.Processing);
			}
		}

		protected override void OnPrinterUnreachableCore(IPrinter printer)
		{
			var dvcPrnOut = m_output;
			var dvcCstPrn = CustomOutput;
			// Unreachable is forwarded only from the output device to the custom spooler, and only
			// when one exists. The input status is not touched.
			if (printer == dvcPrnOut && dvcCstPrn is not null)
			{ // Shadow device pause
				dvcCstPrn.SyncStatus(printer.Device, HALDeviceStatus.Unreachable);
			}
		}

		protected bool IsAutoSyncShadow => this.Context.IsSyncConfigOnChange && m_config.GetBoolean("queue-config/win32/synch-auto-shadow", defaultValue: true);

		protected override void OnPrinterConfigurationChangedCore(IPrinter sender, PrinterConfigurationChangedItem changedItem, object newValue)
		{
			//NOTE: on ne peut pas faire un shadow printer du JobPrinter ? :(
			var inputPrinter = (JobPrinter)sender;
			Contract.NotNull(inputPrinter, nameof(sender), "sender is null or not a JobPrinter");

			switch (changedItem)
			{

				// Reboot is handled for any sender, and newValue must be the new uptime as a
				// TimeSpan.
				case PrinterConfigurationChangedItem.RebootedUptime:
					if (Sioux.IsInfo) Sioux.Info("Printer reboot detected on '" + this.Name + "' (" + m_id + ") with a new uptime of " + ((TimeSpan)newValue).FormatDuration());
					this.Context.Statistics.FailureSafeAddPrinter(this, Statistics.FailureCode.PrinterError, FailureType.PrintSystemRestarted, "The device has been restarted", "The device uptime has dropped to " + ((int)((TimeSpan)newValue).TotalSeconds).ToString() + " secondes");
					break;

				default:
					{
						// Every other change is acted on only when it comes from the input
						// (non-shadow) printer. Changes on the shadow are just logged at debug
						// level.
						if (!inputPrinter.IsShadow)
						{
							switch (changedItem)
							{
								case PrinterConfigurationChangedItem.DevMode:
									if (Sioux.IsInfo) Sioux.Info("The DEVMODE has been modified on '" + this.Name + "' (" + m_id + ")");

									// DEVMODE and parameter changes are copied to the output
									// device only when auto-sync-shadow and sync-on-enable are
									// both on.
									if (IsAutoSyncShadow && this.Context.IsSyncConfigOnEnable)
									{ // resynchronize the output device
										m_output.SyncConfig(m_input.Device);
									}

									break;

								case PrinterConfigurationChangedItem.Parameters:
									if (Sioux.IsInfo) Sioux.Info($"The Parameters have been modified to '{newValue}' on '{Name}' ({m_id})");

									if (IsAutoSyncShadow && this.Context.IsSyncConfigOnEnable)
									{ // resynchronize the output device
										m_output.SyncConfig(m_input.Device);
									}

									break;

								case PrinterConfigurationChangedItem.Port:
									if (Sioux.IsInfo) Sioux.Info("The Port has been changed to '" + inputPrinter.Device.Port + "' on '" + this.Name + "' (" + m_id + ")");
									Sioux.EventLog("The port of printer '" + this.Name + "' (" + m_id + ") has been changed to '" + inputPrinter.Device.Port + "'", EventLogEntryType.Information);
									// Port, driver and print processor changes are not copied. A
									// warning is logged when the output device no longer matches
									// the input.
									if (m_input.Device.Port != m_output.Device.Port && Sioux.IsWarning)
										Sioux.Warning("You should also change the port of '" + m_output.Name + "' to '" + m_input.Device.Port);
									break;

								case PrinterConfigurationChangedItem.Driver:
									if (Sioux.IsInfo) Sioux.Info("The Driver has been changed to '" + inputPrinter.Model + "' on '" + this.Name + "' (" + m_id + ")");
									Sioux.EventLog("The driver of printer '" + this.Name + "' (" + m_id + ") has been changed to '" + inputPrinter.Model + "'", EventLogEntryType.Information);
									if (m_input.Device.Driver != m_output.Device.Driver && Sioux.IsWarning)
										Sioux.Warning("You should also change the driver of '" + m_output.Name + "' to '" + m_input.Device.Driver);
									break;

								case PrinterConfigurationChangedItem.PrintProcessor:
									if (Sioux.IsInfo) Sioux.Info("The Print Processor has been changed to '" + inputPrinter.Device.PrintProcessor + "' on '" + this.Name + "' (" + m_id + ")");
									Sioux.EventLog("The Print Processor of printer '" + this.Name + "' (" + m_id + ") has been changed to '" + inputPrinter.Device.PrintProcessor + "'", EventLogEntryType.Information);
									if (m_input.Device.PrintProcessor != m_output.Device.PrintProcessor && Sioux.IsWarning)
										Sioux.Warning("You should also change the print processor of '" + m_output.Name + "' to '" + m_input.Device.PrintProcessor);
									break;

								case PrinterConfigurationChangedItem.Description:
									string newDescription = newValue as string;
									// An empty or unchanged description from Windows is ignored.
									// The local value is overwritten only when meta sync is
									// allowed, but the database sync runs either way.
									if (!String.IsNullOrEmpty(newDescription) && newDescription != Description)
									{ // From Windows to Whiteboard
										if (Sioux.IsInfo) Sioux.Info($"The Windows printer description has been changed to '{newValue}' on '{Name}' ({m_id})");
										if (IsAutoSyncMeta)
										{ // only if authorized
											Description = newDescription;
											BumpVersionAndNotify("DescriptionChanged");
										}
										SynchConfigWithDatabase();
									}
									break;

								case PrinterConfigurationChangedItem.Location:
									string newLocation = newValue as string;
									// Same rule as the description: an empty or unchanged location
									// is ignored.
									if (!String.IsNullOrEmpty(newLocation)
										&& newLocation != Location)
									{ // From Windows to Whiteboard
										if (Sioux.IsInfo) Sioux.Info($"The Windows printer location has been changed to '{newValue}' on '{Name}' ({m_id})");
										if (IsAutoSyncMeta)
										{ // only if authorized
											Location = newLocation;
											BumpVersionAndNotify("LocationChanged");
										}
										SynchConfigWithDatabase();
									}
									break;
							}
						}
						else if (Sioux.IsDebug) Sioux.Debug($"The {changedItem} has changed on '{Name}' ({m_id})");
					}
					break;
			}
		}

		protected override void OnJobDeletedCore(Job job)
		{
			//NOTE: no need to propagate the delete to the other device...
			// Since we are synching the config, the same job should have the same ID on both devices,
			// and we were notified of the delete only once, (either before, or after pausing)
			// => We can assume that the job was already deleted on the it's counter-device

			//On recharge les jobs juste après le supprimage s'il était dans la queue de l'autre device (ex: gonne from output to input)
			if (job.IsUnblocked)
				m_output?.Refresh(true);
			else
				m_input?.Refresh(true);
		}

		#endregion

		#region Status / Monitor

		/// <summary>Return the NetMon of the shadow device</summary>
		public override IHALMonitor StatusMonitor => StatusDevice?.AuxMonitor;

		#endregion

		#region Device Session Handler

		// REMARKS: this object will handle the NetPOD protocol over this port

		public override Renvolia.WES.WesDeviceSessionHandler DeviceSessionHandler => m_deviceSessionHandler ?? (TryGetDeviceSessionHandler(out var z, true) ? z : null);

		/// <summary>Queue supporte les clients WES</summary>
		public override bool SupportsDeviceSessionHandler => true;

		/// <summary>Prépare le WES Session Handler pour cette queue</summary>
		/// <param name="handler">Handler éxistante si elle existe, ou qui sera créé sinon (si nécessaire)</param>
		/// <param name="required">Si true, lève une exception si la configuration est manquante, ou null si cette méthode retourne false. Si false, retourne toujours true ou false</param>
		/// <returns>Stack WES prète à l'emploi si la queue est activée et correctement configurée. Seul cette méthode doit être utilisée pour s'assurer que les clients sont tous bien démarrés</returns>
		public override bool TryGetDeviceSessionHandler(out Renvolia.WES.WesDeviceSessionHandler handler, bool required)
		{
			handler = m_deviceSessionHandler;
			// Fast path without a lock. The slow path re-reads the field under the lock, so at
			// most one handler gets created.
			return handler != null || TryGetDeviceSessionHandlerSlow(out handler, required);
		}

		private bool TryGetDeviceSessionHandlerSlow(out Renvolia.WES.WesDeviceSessionHandler handler, bool required)
		{

			lock (this)
			{
				handler = m_deviceSessionHandler;
				if (handler == null)
				{
					// on prépare une nouvelle NetPOD WES configurée pour cette queue
					try
					{
						handler = this.InternalCreateDeviceSessionHandler(required);
						m_deviceSessionHandler = handler;
					}
					catch (Exception e)
					{
						if (e.IsFatalError()) throw;
						// With required set, creation errors propagate. Otherwise any non-fatal
						// failure just yields false.
						if (required) throw;
						if (Sioux.IsDebug)
						{
							Sioux.Warning("Failed to create WES Session Handler for queue " + this.Id + ": [" + e.GetType().Name + "] " + e.Message);
						}
						handler = null;
					}
				}
			}

			return handler != null;
		}

		private Renvolia.WES.WesDeviceSessionHandler InternalCreateDeviceSessionHandler(bool throwOnError)
		{
			// la queue étant partagé (HotFolders), on verifie supplementaires
			if (!this.IsEnabled)
			{
				if (throwOnError) throw new InvalidOperationException("Queue '" + this.Id + "' cannot have a WES Session Handler because it is disabled (" + this.DisabledReason + ")");
				else return null;
			}

			// A queue with NetPOD disabled gets no handler even when throwOnError is set; only a
			// warning is logged.
			if (!this.IsNetPodEnabled)
			{
				if (throwOnError) Sioux.Warning("Queue '" + this.Id + "' is not configured to have a WES Session Handler! Please update the configuration (box-enabled == false)");
				return null;
			}

			var profile = GetWesProfile();
			if (profile == null)
			{
				// No profile was found: the error depends on whether the id is unset, "$CUSTOM" or
				// points to a profile that does not exist.
				var wesProfileId = this.NetPodProfileId;
				if (wesProfileId == null)
				{ // toute les queues partagées ont un profil associé ! #RefonteInstance
					if (throwOnError) throw new InvalidOperationException("Queue '" + this.Id + "' has no WES profile defined! Please update the configuration (netpod-profile == null)");
					return null;
				}
				else if (wesProfileId == "$CUSTOM")
				{
					if (throwOnError) throw new InvalidOperationException("Custom NetPOD settings are not supported anymore! Please update the configuration of queue '" + this.Id + "' to use WES profiles (netpod-profile == '$CUSTOM')");
					return null;
				}
				else
				{
					if (throwOnError) throw new InvalidOperationException("Queue '" + this.Id + "' refers to missing WES profile '" + wesProfileId + "' ! Please check the configuration (netpod-profile != null)");
					return null;
				}
			}

			return profile.CreateSessionHandler(this);
		}

		private async Task InternalKillDeviceSessionHandler(CancellationToken ct)
		{
			Renvolia.WES.WesDeviceSessionHandler handler;
			// The field is cleared under the lock and the handler is killed outside it. The next
			// DeviceSessionHandler access then builds a new one.
			lock (this)
			{
				handler = m_deviceSessionHandler;
				m_deviceSessionHandler = null;
			}

			if (handler != null)
			{
				if (Sioux.IsVerbose && SiouxTrace.ShouldTraceExceptIfProcessIsTerminating) Sioux.Verbose("Killing " + handler.GetType().Name + " session state on queue '" + m_id + "'");
				try
				{
					await handler.Kill(ct);
				}
				catch (Exception e)
				{
					// Non-fatal kill failures are only logged, so disable, delete and shutdown
					// continue.
					if (e.IsFatalError()) throw;
					if (Sioux.IsWarning && SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
						Sioux.Warning("Failed to kill " + handler.GetType().Name + " session state on Queue '" + m_id + "': [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		internal void NukeDeviceSessionHandler()
		{
			m_deviceSessionHandler = null;
		}

		#endregion

		#region Assets...

		/// <summary>
		/// Read from config once, then cached until ResetInternalCache clears m_acctDisabled.
		/// </summary>
		public bool AccountingDisabled => m_acctDisabled ?? (m_acctDisabled = m_config.GetBoolean("queue-config/accounting/disabled", false)).Value;

		public override bool UseWesAccounting
		{
			get
			{
				try
				{
					// With no handler or no WES instance, the answer is whether accounting is
					// disabled. Otherwise the WES instance decides. Non-fatal errors give false.
					return !TryGetDeviceSessionHandler(out var handler, false) || handler.WesInstance == null
						? this.AccountingDisabled // WES instance manquante mais accounting OFF => OK
						: handler.WesInstance.WesAccounting; // Accounting WES via la NetPOD
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
				}

				return false;
			}
		}

		public LicenseUsageManager.Registration WESLicenseRegistration
		{
			get;
			protected set;
		}

		public void ClaimWESLicense()
		{
			//Context.License may be null during setup
			var licenseManager = Context.License?.UsageManager;

			//not managed
			if (licenseManager is null)
			{
				if (Sioux.IsWarning) Sioux.Info($"Queue[{Id}] could not grand WES license, LicenseManager is unavailable");
				return;
			}

			//release existing
			WESLicenseRegistration?.Dispose();

			if (this.IsNetPodEnabled)
			{
				var profile = this.GetWesProfile();
				// Without a profile the registration is cleared and no licence is held.
				if (profile == null)
				{
					if (Sioux.IsInfo) Sioux.Info($"Queue[{Id}] could not grand WES license, unable to retrieve associated WES Profile");
					WESLicenseRegistration = null;
					return;
				}

				var name = Renvolia.WES.WesDeviceSessionHandler.GetWESLicenseCategory(this.Type, profile.Type);
				// If the category for this queue type and profile type cannot be granted, a
				// "WesGeneric" licence is tried. The result is stored even when it was not
				// granted.
				var r = licenseManager.AllocateOne(name, Id);
				if (r is null || !r.Granted)
				{
					if (Sioux.IsDebug) Sioux.Debug($"License of type {name} cannot be allocated for queue {Id}");
					name = "WesGeneric";
					r = licenseManager.AllocateOne(name, Id);
					if (Sioux.IsDebug)
					{
						if (r == null || !r.Granted)
						{
							Sioux.Debug($"Could not allocate generic embedded license for queue {Id}.");
						}
					}
				}
				WESLicenseRegistration = r;
			}
		}

		public override bool TryGetDriverStoreProperties(out Watchdoc.Abstractions.PrintApi.V10.Win32PlatformProperties driverStoreProperties, out Watchdoc.Abstractions.PrintApi.V10.DeviceResources resources, bool forceRefresh = false)
		{
			return TryGetDriverStorePropertiesImpl(out driverStoreProperties, out resources, forceRefresh);
		}

		#endregion

		#region Printer to Server queues...

		public override async Task<Job> CreateNewJob(
			string id,
			DateTime spooledDate,
			string remoteJobSource,
			string remoteJobId,
			string userId,
			string title,
			long? spoolSize,
			DesiredJobConfiguration jobConfig,
			CancellationToken ct)
		{

			// Jobs can only be created on an enabled queue with the custom spooler active.
			if (!this.IsEnabled) throw new InvalidOperationException("This queue is disabled.");
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot create new job when customSplr is disabled");
				throw new InvalidOperationException("Create new job called when custom splr is disabled");
			}

			// Note: On demarre le job coté store pour être sur que son status n'est pas completé avant le Retain

			var printer = m_customOutput;

			//let the printer store duplicate the user config to create the stored job's config file
			var storedJob = await m_customOutput.Store.CreateNewJobAsync(Id, userId, title, id, remoteJobSource, remoteJobId, spoolSize,
				JsonObject.Create("JobConfiguration", JsonObject.FromObject(jobConfig)),
				ct);
			// The store may assign its own id. That id is used for the job and for the retain
			// callback below.
			id = storedJob.Id;

			//create the HALJob from underlying job
			var halJob = new UniversalJob(id, storedJob.OriginalJobSource, storedJob.OriginalJobId, printer.Device, storedJob.GetReadStream,
				storedJob.GetEditableFile,
				deleteJob: () => this.m_customOutput.Store.RemoveJob(id, this.Id))
			{
				Title = title,
				Status = HALJobStatus.Spooling,
				ExpectedSize = spoolSize,
				Date = spooledDate,
				DateCreated = spooledDate,
				User =  userId, // for now
				Station = jobConfig.OriginFqdn ?? jobConfig.Origin // for now
			};

			// create the job from the stored job and store in task
			var newJob = new Job(Context, printer, halJob, false, jobConfig);
			printer.AddJob(newJob);
			return newJob;
		}

		private UniversalJob ValidateJob(IJob job)
		{

			// Only UniversalJob instances on this queue's custom spooler device are accepted.
			if (job.HALJob is not UniversalJob halJob)
			{
				throw new ArgumentException("Job[" + job.JobId + "] type is '" + job.GetType().GetFriendlyName() + "' instead of expected 'UniversalJob'.", nameof(job));
			}

			//We're supposed to _never_ upload a chunk for a job which is not on our device!
			if (halJob.Printer != m_customOutput.Device)
				throw new ArgumentException("Job[" + job.JobId + "] is attached to device '" +
											halJob.Printer.Id + "' which does not match device of current queue '" + this.Id + "'.");

			return halJob;
		}

		public override async Task<long> UploadChunk(IJob job, long offset, Slice data, CancellationToken ct)
		{

			var halJob = ValidateJob(job);
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot upload job chunk when customSplr is disabled");
				throw new InvalidOperationException("Upload job chunk called when custom splr is disabled");
			}

			try
			{
				//received a chunk upload for our job
				var size = await m_customOutput.Store.UploadChunkAsync(job.JobId, this.Id, offset, data, ct);
				halJob.Size = size;
				return size;
			}
			catch (Exception e)
			{
				Sioux.Error($"Failed to store upload chunk of {data.Count} bytes for Job[{job.JobId}] on Queue {this.Id}: [{e.GetType().GetFriendlyName()}] {e.Message}");
				// On a store failure the job is marked Failed and listeners are told before the
				// exception is rethrown.
				halJob.Status = HALJobStatus.Failed;
				halJob.Printer.JobStatusChanged?.Invoke(halJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Failed));
				throw;
			}
		}

		public override Task<(ChunkedJobStatus Status, long OctetsUploaded)> GetChunkedJobStatus(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot get job status when customSplr is disabled");
				throw new InvalidOperationException("Get job status called when custom splr is disabled");
			}

			return m_customOutput.Store.GetStatusForJob(job.JobId, this.Id, ct);

		}

		public override async Task<long> MarkComplete(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot mark job complete when customSplr is disabled");
				throw new InvalidOperationException("Mark job finished called when custom splr is disabled");
			}

			var halJob = ValidateJob(job);

			//inform store: this is not pertinent to spooldb
			var newJob = await m_customOutput.Store.FinishJobAsync(job.JobId, this.Id, ct);
			// Reads now come from the finished stored job. The job is then reported as held
			// (AlreadyOnHold).
			halJob.SetGetReadStream(newJob.GetReadStream);
			halJob.Status = HALJobStatus.AlreadyOnHold;

			halJob.Printer.JobStatusChanged?.Invoke(halJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.AlreadyOnHold));

			//Note: api wants a physical size, but we have a logical size (for now)...
			return newJob.SpoolSize ?? -1L;

		}

		public override async Task MarkFailed(IJob job, CancellationToken ct)
		{
			if (m_customOutput == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot mark job failed when customSplr is disabled");
				throw new InvalidOperationException("Mark job failed called when custom splr is disabled");
			}
			if (job.HALJob is not UniversalJob halJob)
			{
				throw new ArgumentException("Job[" + job.JobId + "] type is '" + job.GetType().GetFriendlyName() + "' instead of expected 'UniversalJob'.", nameof(job));
			}

			//We're supposed to _never_ upload a chunk for a job which is not on our device!
			if (halJob.Printer != m_customOutput.Device)
				throw new ArgumentException("Job[" + job.JobId + "] is attached to device '" + halJob.Printer.Id + "' which does not match device of current queue '" + this.Id + "'.");

			// inform store
			var store = this.m_customOutput.Store;
			// The store job is aborted before the job is marked Failed and cancelled.
			await store.AbortJobAsync(job.JobId, this.Id, ct);

			halJob.Status = HALJobStatus.Failed;
			halJob.StatusMessage = "JobCancelled";
			halJob.Printer.JobStatusChanged?.Invoke(halJob.Printer, new JobEventArgs(job.JobId, HALJobStatus.Failed));

		}

		protected override void FillIppAttributesCore(Renvolia.Printing.Ipp.IppPrinterAttributes attributes)
		{
			attributes.PrinterMakeAndModel = this.Model;
			// While enabled, every non-fatal status still accepts jobs, and only the state and
			// reason differ. Crashed and unknown statuses refuse jobs.
			if (this.IsEnabled)
			{
				switch (Status)
				{
					//opérations normales
					case HALDeviceStatus.Processing:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Processing;
						attributes.PrinterStateReasons = new[] { "none" };
						break;

					case HALDeviceStatus.Ready:
					case HALDeviceStatus.WarmingUp:
					case HALDeviceStatus.Stopped:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Idle;
						attributes.PrinterStateReasons = new[] { "none" };
						break;

					//erreur temporaire / non fatales
					case HALDeviceStatus.Unreachable:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "connecting-to-device" };
						break;

					case HALDeviceStatus.Paused:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "paused" };
						break;

					case HALDeviceStatus.Timeout:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "timed-out" };
						break;

					case HALDeviceStatus.Error:
						attributes.PrinterIsAcceptingJobs = true;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "other" };
						break;

					//erreur fatales
					case HALDeviceStatus.Crashed:
						attributes.PrinterIsAcceptingJobs = false;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "other" };
						break;

					//unknown
					default:
						attributes.PrinterIsAcceptingJobs = false;
						attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
						attributes.PrinterStateReasons = new[] { "other" };
						break;
				}

				attributes.PrinterStateMessage = this.GetStatusMessage(Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack());
			}
			else
			{ //disabled queue
				//NOTE: on desactive l'api: PrinterState compris! Il faudrait peut-être aussi changer ça???
				attributes.PrinterState = Renvolia.Printing.Ipp.IppPrinterState.Stopped;
				attributes.PrinterIsAcceptingJobs = false;
				attributes.PrinterStateReasons = new[] { "shutdown" };
				attributes.PrinterStateMessage = "Device is disabled";
			}
		}

		#endregion


	}
}
