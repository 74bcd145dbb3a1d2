using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using Renvolia.HAL.FileAccess;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Tools.Crystal;
using Renvolia.Networking.Snmp.Networking.SNMP;
using System.Xml.Schema;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Watchdoc.Printing;
using System.Xml.Serialization;
using System.Threading.Tasks;
using Renvolia.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using Microsoft.Win32;

namespace Renvolia.Watchdoc.HAL
{
	#region Constant and enums
	//////////////////////////////////////////////////////////////////////////////

	[Flags]
	public enum PrinterFlags
	{
		/// <summary>
		/// Invalid is the empty set of bits. flags.HasFlag(PrinterFlags.Invalid) is true for every
		/// value, so test for it with == PrinterFlags.Invalid.
		/// </summary>
		Invalid = 0,

		/// <summary>
		/// Each member is a single bit, and members combine with |. For example, Input | Output |
		/// Status is 7. Test one bit with (flags &amp; PrinterFlags.Output) != 0 rather than ==.
		/// </summary>
		Input = 1,

		Output = 2,

		Status = 4,

		/// <summary>
		/// The bit worth 8 is not assigned, so Remote is 16.
		/// </summary>
		Remote = 16,

		/// <summary>
		/// Bits 32 and 64 are not assigned either. All defined bits together make 1 + 2 + 4 + 16 +
		/// 128 = 151.
		/// </summary>
		Simulated = 128
	}

	/// <remarks>Contraintes: premier = AUCUN, dernier = AUTRE</remarks>
	/// <summary>Types de document constantes utilisés dans la classe Job</summary>
	public enum JobType
	{
		/// <summary>
		/// Unknown is 0, the value of an unset JobType.
		/// </summary>
		Unknown = 0,

		Custom = 1,

		Email = 2,

		Web = 3,

		Text = 4,

		Documentation = 5,

		WordProcessor = 6,

		Presentation = 7,

		Reporting = 8,

		Spreadsheet = 9,

		Image = 10,

		Fax = 11,

		Copy = 12,

		Scan = 13,

		SeparationPage = 14,

		Special = 15,

		/// <summary>A print job (KmOpenApiAuthentication, PrinterQueueExternal)</summary>
		Print = 16,
		/// <summary>A job read from or written to a USB storage (KmOpenApiAuthentication)</summary>
		UsbStorage = 17,

		/// <summary>
		/// No members are defined for 18 to 20; the user-defined types start at 21. An int in that
		/// gap can still be cast to JobType, but the result matches no name.
		/// </summary>
		UserDefined1 = 21,

		UserDefined2 = 22,

		UserDefined3 = 23,

		UserDefined4 = 24,

		UserDefined5 = 25,

		/// <summary>
		/// Other is 26. The free numbers 18 to 20 lie below it, so new members can be added without
		/// moving Other.
		/// </summary>
		Other = 26
	}

	/// <summary>Etat du job</summary>
	public enum JobState
	{
		/// <summary>J'ai aucune idée</summary>
		Unknown = 0,

		/// <summary>
		/// Every state has an explicit number, so members can be reordered in source without
		/// changing their values.
		/// </summary>
		Spooling = 1,

		Spooled = 2,

		Parsing = 3,

		Processing = 4,

		Ready = 5,

		Waiting = 6,

		Blocked = 7,

		/// <summary>Parsing error, conversion error or missing driver.</summary>
		Failed = 8,

		/// <summary>Printing subsystem is sending the job to the printer device.</summary>
		Sending = 9,

		Deleting = 10,

		/// <summary>
		/// Numeric order is not a state order to rely on: Printed (11) sorts after Deleting (10)
		/// and Failed (8).
		/// </summary>
		Printed = 11,

		/// <summary>Shit happened ! Maybe I have 2 job objects pointing to the same Id ?</summary>
		Disposed = 12,

		/// <summary>Used by Job</summary>
		Analyzed = 13,
		/// <summary>Used by Job</summary>
		Analyzing = 14,
		/// <summary>Used by PrintApiController10.HelloJobList</summary>
		AuthorizationRequired = 15,
		/// <summary>Used by ExternalJob</summary>
		Deleted = 16,
		/// <summary>Used by JobPool</summary>
		Done = 17,
		/// <summary>Used by ExternalJob, JobQueue</summary>
		Error = 18,
		/// <summary>Used by Job</summary>
		Loaded = 19,
		/// <summary>Used by Job</summary>
		OldVersion = 20,
		/// <summary>Used by PrintApiController10.HelloJobList</summary>
		PendingServer = 21,
		/// <summary>Used by ExternalJob, Job, PrintApiController10.HelloJobList</summary>
		Printing = 22,
		/// <summary>Used by Job</summary>
		Processed = 23,
		/// <summary>Used by WatchdocContext.AutoConfig</summary>
		Received = 24,
		/// <summary>Used by JobPool</summary>
		Removed = 25,
		/// <summary>Used by Job</summary>
		Shadowed = 26,
		/// <summary>Used by Job</summary>
		Stable = 27,
		/// <summary>Used by RemoteJob</summary>
		Stopped = 28,
		/// <summary>Used by ExternalJob</summary>
		Undefined = 29,
		/// <summary>Used by ExternalJob</summary>
		Paused = 30,
	}

	/// <summary>Etat dans la file</summary>
	public enum QueueType
	{
		/// <summary>
		/// Invalid is -1, not 0. default(QueueType) and any QueueType field never assigned
		/// therefore read as UseServer. Code that needs to tell "not set" apart from UseServer must
		/// store Invalid explicitly.
		/// </summary>
		Invalid = -1,

		UseServer = 0,

		/// <summary>Groupe en lecture seulement</summary>
		UseGroup = 1,

		/// <summary>Imprimante bloquée</summary>
		Block = 2,

		/// <summary>Imprimante non connectée</summary>
		NetMon = 3,

		/// <summary>Compteur de pages</summary>
		Accounting = 4,

		/// <summary>Imprimante distante (via Watchdoc)</summary>
		Remote = 5,

		/// <summary>Externe</summary>
		External = 6,

		/// <summary>Used by the drag-n-drop archiver</summary>
		AutoArchive = 7,

		/// <summary>Virtual</summary>
		Virtual = 8,

		/// <summary>Proxy (i.e. front queue to a Main printer, plus relaying)</summary>
		Proxy = 9,

		/// <summary>Pass-through</summary>
		PassThrough = 10,

		/// <summary>Universal (works as VIP, Normal or E-Quota)</summary>
		Universal = 11,

		/// <summary>Queue of a printer equipped with a NetPod terminal</summary>
		Netpod = 12,

		/// <summary>Child queue of a universal queue</summary>
		UniversalChildren = 13,

		/// <summary>Used by WatchdocContext.StartStop</summary>
		Anonymous = 14,
		/// <summary>Used by JobQueue</summary>
		Auto = 15,
		/// <summary>Used by JobQueue</summary>
		Backup = 16,
		/// <summary>Used by JobQueue</summary>
		BlackHole = 17,
		/// <summary>Used by PhysicalQueue</summary>
		Blocking = 18,
		/// <summary>Used by ProxyQueueManager</summary>
		CLIENT = 19,
		/// <summary>Used by WesJavaDevice</summary>
		Cluster = 20,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		Copier = 21,
		/// <summary>Used by CrystalQueue</summary>
		Cups = 22,
		/// <summary>Used by JobQueue</summary>
		Default = 23,
		/// <summary>Used by ExternalQueue</summary>
		Device = 24,
		/// <summary>Used by DeclareQueueInWatchdocService</summary>
		DirectToSpooler = 25,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		Distributor = 26,
		/// <summary>Used by VirtualQueue</summary>
		DocuShare = 27,
		/// <summary>Used by VirtualQueue</summary>
		DocuShareLogical = 28,
		/// <summary>Used by MaintenanceService</summary>
		DspRemote = 29,
		/// <summary>Used by JobQueue</summary>
		Dynamic = 30,
		/// <summary>Used by MapQuery</summary>
		EXTERNAL_PROXY_QUEUE = 31,
		/// <summary>Used by CrystalAWD.WizardLicense</summary>
		Embedded = 32,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		ExternalCloud = 33,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		Fil = 34,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		Fir = 35,
		/// <summary>Used by CrystalQueue</summary>
		Global = 36,
		/// <summary>Used by CrystalQueue.Info</summary>
		GroupOutQueue = 37,
		/// <summary>Used by PrinterQueue.Capabilities</summary>
		HostSpooler = 38,
		/// <summary>Used by PrinterQueue.Identity</summary>
		Inherited = 39,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		Janus = 40,
		/// <summary>Used by RestApi10Controller</summary>
		Job = 41,
		/// <summary>Used by ProxyQueue</summary>
		Jobs = 42,
		/// <summary>Used by PrinterQueue.Settings</summary>
		LOCAL = 43,
		/// <summary>Used by CrystalQueue.Info</summary>
		LocalQueue = 44,
		/// <summary>Used by CrystalAWD.WizardLicense</summary>
		MonoUser = 45,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		NetPodTerminal = 46,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		NetworkedMfp = 47,
		/// <summary>Used by PrinterQueueGroup</summary>
		PRINTER = 48,
		/// <summary>Used by PhysicalQueue</summary>
		PassthroughOut = 49,
		/// <summary>Used by CrystalAWD, ExternalQueue, Job</summary>
		Physical = 50,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		Printer = 51,
		/// <summary>Used by CrystalQueue</summary>
		Provide = 52,
		/// <summary>Used by ExternalQueue</summary>
		Queue = 53,
		/// <summary>Used by PhysicalQueue</summary>
		RawBlackHole = 54,
		/// <summary>Used by MapQuery</summary>
		SURROGATE = 55,
		/// <summary>Used by ConfigUpdaterThread</summary>
		SelfHostedTerminal = 56,
		/// <summary>Used by WesJavaInstance</summary>
		Spool = 57,
		/// <summary>Used by CrystalAWD, PrinterQueue.Capabilities</summary>
		Spooler = 58,
		/// <summary>Used by WatchdocContext.LoadQueues</summary>
		Template = 59,
		/// <summary>Used by ProxyQueueManager</summary>
		UNDEFINED = 60,
		/// <summary>Used by CrystalQueue.Updates</summary>
		UniversalPrint = 61,
		/// <summary>Used by ProxyQueue</summary>
		Unknown = 62,
		/// <summary>Used by PrinterQueue.Capabilities</summary>
		VPrintToSpool = 63,
		/// <summary>Used by PrinterQueue.Capabilities</summary>
		VPrinter = 64,
		/// <summary>Used by Job</summary>
		VirtualSpool = 65,
		/// <summary>Used by PrinterQueue</summary>
		WatchdocGateway = 66,
		/// <summary>Used by CrystalQueue</summary>
		Win32 = 67,
		/// <summary>Used by CrystalQueue.Security</summary>
		WindowsRemoteSpooler = 68,
		/// <summary>Used by WatchdocContext.StartStop</summary>
		WorkerQueue = 69,
		/// <summary>Used by PrintApiController10</summary>
		cloudp___ = 70,
	}

	/// <summary>Etat d'une imprimante (retour des DS, NT ou WIN2K)</summary>
	/// <remarks>Statuts</remarks>
	[Flags]
	public enum PrinterSuppliesFlag
	{
		/// <remarks>rien ne s'est passé (impossible de déterminer le status supréme ?)</remarks>
		None = 0,

		/// <remarks>Encre faible</remarks>
		InkLow = 1,

		/// <remarks>Encre épuisé</remarks>
		InkOut = 2,

		/// <remarks>Tambour faible</remarks>
		InkDrumLow = 4,

		/// <remarks>T  ambour épuisé</remarks>
		InkDrumOut = 8,

		/// <remarks>Autre consommable faible</remarks>
		InkOtherLow = 16,

		/// <remarks>Autre consommable épuisé</remarks>
		InkOtherOut = 32,

		/// <remarks>Papier faible</remarks>
		PaperLow = 64,

		/// <remarks>Papier épuisé</remarks>
		PaperOut = 128,

		/// <remarks>Bac de sortie plein</remarks>
		OutBinFull = 256
	}

	/// <summary>
	/// This is the type passed to IPrinterQueue.Disable and read back through DisabledReason.
	/// </summary>
	public enum QueueDisabledReason
	{
		/// <summary>
		/// None is 0, which is also default(QueueDisabledReason).
		/// </summary>
		None = 0,
		ByAdmin = 1,
		NoLicense = 2,
		DeviceNotFound = 3,
		InternalError = 4,
		BySupervision = 5,

		/// <summary>Used by DeclareQueueInWatchdocService</summary>
		Disconnected = 6,
		/// <summary>Used by RestTelemetryController</summary>
		ExternalRequest = 7,
		/// <summary>Used by CrystalAWD</summary>
		MachineOff = 8,
		/// <summary>Used by MaintenanceService</summary>
		Other = 9,
		/// <summary>Used by CrystalQueue.ExportFim</summary>
		Reinstall = 10,
		/// <summary>Used by UniversalQueue</summary>
		Removed = 11,
		/// <summary>Used by PrinterQueue.Monitoring</summary>
		Unspecified = 12,
		/// <summary>Used by PrinterQueue</summary>
		Updated = 13,
	}

	/// <summary>
	/// Members have no explicit values. Unknown is 0 and is also the default, and NotCompatible is
	/// 3. Inserting a member anywhere but the end renumbers every member after it.
	/// </summary>
	public enum QueueRedirectionCompatibility
	{
		/// <summary>Cannot compute compatibility because driver, output mode or printer model is unknown</summary>
		Unknown,

		/// <summary>Devices are compatible because they have the same printer model</summary>
		CompatibleSameModel,

		/// <summary>Devices are compatible but a warning may appear about options</summary>
		CompatibleWarningFinishing,

		NotCompatible
	}

	/// <summary>Raison de l'effacement du job</summary>
	public enum JobDeletionReason
	{
		/// <summary>Aucune</summary>
		NoReason,

		/// <summary>Imprime</summary>
		Printed,

		/// <summary>Pureg, pipeline etc...</summary>
		ByService,

		/// <summary>Utilisateur</summary>
		ByUser,

		/// <summary>A travers l'admin</summary>
		ByAdmin,

		/// <summary>Job non fini a charger la caisse</summary>
		Unblocked,

		/// <summary>Mis en archive.</summary>
		Archived,

		/// <summary>Delete par le spooler</summary>
		Timeout,

		/// <summary>Quota utilisateur depasse</summary>
		OverQuota,

		/// <summary>Quota taille depasse</summary>
		OverSize,

		/// <summary>Erreur pendant le processing</summary>
		Error,

		/// <summary>Fichier encrypté (PDF etc)</summary>
		Encrypted,

		/// <summary>Used by JobQueue</summary>
		AbandonnedOvercost,
		/// <summary>Used by JobQueue</summary>
		AgedJob,
		/// <summary>Used by KmOpenApiPullPrint</summary>
		Cancelled,
		/// <summary>Used by RestApi21Controller.Jobs</summary>
		CancelledFromPeer,
		/// <summary>Used by Job</summary>
		Empty,
		/// <summary>Used by Job</summary>
		FileMissing,
		/// <summary>Used by Job</summary>
		Filtered,
		/// <summary>Used by Job</summary>
		PrintingCompleted,
		/// <summary>Used by JobQueue</summary>
		ResidualJob,
		/// <summary>Used by JobQueue</summary>
		SelfDeleted,
		/// <summary>Used by Job</summary>
		UnblockFailure,
		/// <summary>Used by Job</summary>
		UnblockSuccess,
		/// <summary>Used by PullPrintManager</summary>
		UserCancelled,
		/// <summary>Used by JobQueue</summary>
		WatchdocSecurity,
	}

	#endregion

	//////////////////////////////////////////////////////////////////////////////
	public delegate void JobStatusChangedEventHandler(object sender, JobEventArgs e);

	/// <summary>
	/// This delegate has the same signature as JobStatusChangedEventHandler, but the two are
	/// distinct delegate types. A delegate of one cannot be assigned to the other without wrapping
	/// it.
	/// </summary>
	public delegate void JobPropertyChangedEventHandler(object sender, JobEventArgs e);

	public delegate void PrinterStatusChangedEventHandler(object sender, PrinterEventArgs e);

	public delegate void PrinterConfigurationChangedEventHandler(object sender, PrinterConfigurationEventArgs args);

	public delegate void PrinterSuppliesChangedEventHandler(object sender, PrinterSuppliesEventArgs args);

	/// <summary>
	/// There is one method per device event kind. The methods match IHALDevice's
	/// PrinterStatusChanged, PrinterSuppliesChanged and PrinterConfigurationChanged and take the
	/// same argument types.
	/// </summary>
	public interface IHALDeviceStatusNotifier
	{
		void NotifyStatusEvent(object sender, PrinterEventArgs e);

		void NotifySuppliesEvent(object sender, PrinterSuppliesEventArgs e);

		void NotifyConfigEvent(object sender, PrinterConfigurationEventArgs e);
	}


	/// <summary>
	/// This enum is made to list all the way you could think of to change configuration of a printer in order to
	/// knwon which information should be re-download when a PrinterConfigurationChangedEvent is raised
	/// </summary>
	/// <remarks>
	/// This enum is made to list all the way you could think of to change configuration of a printer in order to
	/// knwon which information should be re-download when a PrinterConfigurationChangedEvent is raised
	/// </remarks>
	public enum PrinterConfigurationChangedItem
	{
		/// <summary>
		/// Values are implicit, running from None = 0 to SeparatorFile = 9. Adding a member
		/// anywhere but the end shifts the numbers of the members after it.
		/// </summary>
		None,

		RebootedUptime,

		Port,

		Driver,

		PrintProcessor,

		Parameters,

		DevMode,

		Description,

		Location,

		SeparatorFile
	}

	/// <summary>
	/// This is the contract for one printer as the spooler sees it. Its capability getters return
	/// bool?, while IPrinterQueue narrows them to bool.
	/// </summary>
	public interface IHALDevice
	{
		#region STATIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Type de spooler (WIN2K, SPOOLXP, MARGUERITE7..)</summary>
		string PrintingSystem { get; }

		bool IsValid { get; }

		/// <summary>
		/// This is the key passed to IHALSpool.GetDevice and DeleteDevice. The GetDevice doc
		/// describes it as never modified by the spooler.
		/// </summary>
		string Id { get; }

		string Name { get; }

		string Driver { get; }

		Version DriverVersion { get; }

		DateTime DriverDate { get; }

		string DriverOemUrl { get; }

		string PnpHardwareId { get; }

		string DriverMonitor { get; }

		string PrintProcessor { get; }

		string Brand { get; }

		string Port { get; }

		DevicePortType PortType { get; }

		PortInfo GetPortInfos();

		string Description { get; }

		string Location { get; }

		string ShareName { get; }

		string SharePath { get; }

		long Priority { get; }

		HALDeviceStatus Status { get; }

		HALDeviceStatus CurrentStatus { get; }

		int Jobs { get; }

		double AveragePPM { get; }

		/// <summary>Fichier page de separation utilise pour separer les documents. Vide ou null si aucune page.</summary>
		string SeparatorFile { get; }

		/// <summary>
		/// null is a third state, distinct from false. IsColorCapable == true treats null as no,
		/// while != false treats it as yes, so each caller must choose one of the two on purpose.
		/// </summary>
		bool? IsColorCapable { get; }

		bool? IsDuplexCapable { get; }

		bool? IsLargeCapable { get; }

		bool? IsMfp { get; }

		bool? IsPlotter { get; }

		bool IsShared { get; }

		/// <summary>Internal remote device</summary>
		bool IsRemote { get; }

		/// <summary>Printer masked by admin</summary>
		bool IsHidden { get; }

		/// <summary>Printer not present on the server</summary>
		bool IsMissing { get; }

		/// <summary>Retourne le statut textuel de l'imprimanté</summary>
		string GetStatusMessage(WmlLanguagePack wmlPack);

		string GetExtendedErrorMessage(WmlLanguagePack wmlPack);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Update device description</summary>
		bool UpdateDescription(string newDescription, string newLocation);

		/// <summary>
		/// Check this before calling UpdateDescription, which also reports its outcome through its
		/// bool return.
		/// </summary>
		bool CanUpdateDescription { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////
		string SpoolPath { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC METHODS
		//////////////////////////////////////////////////////////////////////////////
		void ReadConfig();

		/// <summary> Reload dynamic properties</summary>
		void Refresh();

		/// <summary> Reload dynamic properties + config</summary>
		void Update();

		void Pause();

		void Resume();

		void ForceStatus(HALDeviceStatus value);

		/// <summary>
		/// Unlike ForceStatus, this method also receives the device the status comes from.
		/// </summary>
		void SyncStatus(IHALDevice device, HALDeviceStatus value);

		void SyncConfig(IHALDevice device);

		/// <summary>
		/// Reflects the explicit Open and Close calls declared under job management.
		/// </summary>
		bool IsOpened { get; }

		bool IsPaused { get; }

		bool CanReprint { get; }

		/// <summary>
		/// null means the device cannot tell; the same three-state rule as the capability getters
		/// applies.
		/// </summary>
		bool? IsEMF { get; }

		bool? IsCSR { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATUS-SPECIFIC QUICK ESPELLERS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Check PRINTER_SUPPLIES_PAPER_FEED_LOW</summary>
		bool IsPaperLow { get; }

		/// <summary>Check PRINTER_SUPPLIES_PAPER_FEED_OUT</summary>
		bool IsPaperOut { get; }

		/// <summary>Check PRINTER_SUPPLIES_MEDIA_JAM</summary>
		bool IsPaperJam { get; }

		/// <summary>Check PRINTER_SUPPLIES_INK_LOW</summary>
		bool IsTonerLow { get; }

		/// <summary>Check PRINTER_SUPPLIES_INK_OUT</summary>
		bool IsTonerOut { get; }

		/// <summary>Check PRINTER_SUPPLIES_DOOR_OPEN</summary>
		bool IsDoorOpen { get; }

		/// <summary>Check PRINTER_SUPPLIES_BUSY + taking into consideration the spooler workspace</summary>
		bool IsBusy { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region JOB MANAGEMENT
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Explicit device initialization</summary>
		void Open();

		/// <summary>Explicit device de-initialization</summary>
		void Close();
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC JOB MANAGEMENT
		//////////////////////////////////////////////////////////////////////////////
		void Init(string xpath);

		/// <summary>
		/// Each returned IHALJob is IDisposable.
		/// </summary>
		IHALJob[] EnumJobs();

		void NukeAllJobs();

		IHALJob GetJob(string id);

		IHALJob CloneJob(IHALJob job);

		IHALJob MoveJob(IHALJob job);

		IHALJob RespawnJob(IHALArchive archive, string xml);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region MONITOR TASK
		//////////////////////////////////////////////////////////////////////////////
		IHALMonitor AuxMonitor { get; }

		/// <summary>Démareage du thread du moniteur, lecture et prise en charge du XPath config file passé en parametres</summary>
		/// <param name="xpath">Chemin d'accès à la configuration du monitor dans la configuration file du Spooler</param>
		void StartMonitor(string xpath, bool shadow, ISnmpConfig config);

		/// <summary>Arrêt du thread du monitor</summary>
		void StopMonitor(bool wait);

		/// <summary>Reboot du module auxillaire de monitoring</summary>
		void RebootAuxMonitor(bool razConfig, ISnmpConfig config);

		/// <summary>
		/// Tracks the monitor started by StartMonitor and stopped by StopMonitor.
		/// </summary>
		bool IsRunning { get; }

		/// <summary>delegate appelée lors de la modification du status du job</summary>
		JobStatusChangedEventHandler JobStatusChanged { get; set; }

		/// <summary>delegate appelée lors de la modification d'une priorité sur un job en attente</summary>
		JobPropertyChangedEventHandler JobPropertyChanged { get; set; }

		/// <summary>delegate appelée lors d'un changement de status sur l'imprimante</summary>
		PrinterStatusChangedEventHandler PrinterStatusChanged { get; set; }

		/// <summary>
		/// Handlers are exposed as read-write delegate properties, not events. Assigning with =
		/// replaces every handler already attached. On a property, += is a get followed by a set,
		/// so two threads adding handlers at the same moment can lose one of them.
		/// </summary>
		PrinterConfigurationChangedEventHandler PrinterConfigurationChanged { get; set; }

		/// <summary>
		/// The same delegate-property rule as PrinterConfigurationChanged applies here: use += to
		/// add a handler and -= to remove one.
		/// </summary>
		PrinterSuppliesChangedEventHandler PrinterSuppliesChanged { get; set; }

		/// <summary>delegate appelée lors d'un crash</summary>
		SpoolerCrashedEventHandler SpoolerCrashed { get; set; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region SNMP-based METRIC MANAGEMENT
		//////////////////////////////////////////////////////////////////////////////
		void FillQueuesCounters(HALQueuesCounters counters);

		/// <summary>
		/// Both Fill methods write into an object supplied by the caller instead of returning a new
		/// one. The caller allocates the object and can pass the same instance to several sources.
		/// </summary>
		void FillQueueMetaData(HALQueueMetaData metas);
		#endregion
	}

	//////////////////////////////////////////////////////////////////////////////
	public interface IHALMonitor : IHALStatusMonitor
	{
		/// <summary>
		/// get the monitor type
		/// </summary>
		string MonitorType { get; }

		/// <summary>
		/// Demarrage du thread du moniteur
		/// </summary>
		void Start(bool nothread);

		/// <summary>
		/// Arrêt du thread du monitor
		/// </summary>
		void Stop();

		/// <summary>
		/// Reboot du module auxillaire de monitoring
		/// </summary>
		void ResetConfig();

		/// <summary>
		/// Reflects Start and Stop.
		/// </summary>
		bool IsRunning { get; }

		bool IsStatusMonitor { get; }

		string IpAddress { get; }

		string CurrentIpAddress { get; }

		/// <summary>
		/// There are two OutputStatus overloads. This one writes into the builder and the
		/// StringBuilder, while the other returns the alerts as a list.
		/// </summary>
		void OutputStatus(CrystalXmlWriter builder, StringBuilder sb, WmlLanguagePack wmlPack);

		/// <summary>
		/// Returns the alerts as SnmpAlertModel items instead of writing them out.
		/// </summary>
		IList<SnmpAlertModel> OutputStatus(WmlLanguagePack wmlPack);
	}

	#region JOB
	//////////////////////////////////////////////////////////////////////////////

	public interface IHALJob : IDisposable
	{
		#region STATIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		string Id { get; }

		/// <summary>ID source sur le spooler</summary>
		string SpoolerSource { get; }

		/// <summary>Server ID</summary>
		string SpoolerId { get; }

		/// <summary>reference sur l'imprimante parente</summary>
		IHALDevice Printer { get; }

		/// <summary>Titre</summary>
		string Title { get; }

		/// <summary>Station sur laquelle a eu lieu l'impression</summary>
		string Station { get; }

		/// <summary>Utilisateur ayant imprime le document</summary>
		string User { get; }

		/// <summary>Taille du document</summary>
		long Size { get; }

		/// <summary>Etat du job, defini par @see{WDSPOOL_COMMANDNOTIFY}: WDSPOOL_NOTIFY_SPOOLED etc..</summary>
		HALJobStatus Status { get; }

		/// <summary>Retourne le statut du job au format textuel</summary>
		string StatusMessage { get; }

		/// <summary>Pages a imprime</summary>
		int Sheets { get; }

		/// <summary>Pages papier, ie. divise par deux en RECTO/VERSO</summary>
		int LogicalPages { get; }

		/// <summary>Pages couleurs a imprime</summary>
		int ColorPages { get; }

		/// <summary>Pages imprimées</summary>
		int PrintedPages { get; }

		/// <summary>Copies</summary>
		int NumCopies { get; }

		/// <summary>Date, update a l'impression</summary>
		DateTime Date { get; }

		/// <summary>
		/// Nullable, unlike Date, so code that needs a value has to handle null.
		/// </summary>
		DateTime? DateCreated { get; }

		/// <summary>Priorite courante</summary>
		int Priority { get; set; }

		/// <summary>position dans la queue</summary>
		int Position { get; set; }

		int XDPI { get; }

		int YDPI { get; }

		long PaperWidth { get; }

		long PaperHeight { get; }

		double SurfaceRatio { get; }

		string Media { get; }

		string Paper { get; }

		string Tray { get; }

		void Refresh();

		/// <summary>
		/// Update, Pause and Delete report their outcome as bool, whereas Refresh returns nothing.
		/// Check the result instead of assuming the change took place.
		/// </summary>
		bool Update();

		bool Pause();

		bool Delete();

		/// <summary>vrai si le format n'est pas gere par la caisse</summary>
		bool IsIntermediateSpoolFormat { get; }

		bool IsSpooling { get; }

		bool IsPrinting { get; }

		bool IsDeleting { get; }

		bool IsReady { get; }

		bool IsError { get; }

		bool IsPaused { get; }

		/// <summary>
		/// Job options are bool?, where null means neither yes nor no. IJob exposes the same
		/// options as plain bool.
		/// </summary>
		bool? IsColor { get; }

		bool? IsLandscape { get; }

		bool? IsDuplex { get; }

		bool? IsStapled { get; }

		bool? IsFolded { get; }

		bool? IsEconoMode { get; }

		bool? IsHighQuality { get; }

		/// <summary>
		/// NupMode is int? here but int on IJob, so a null must be resolved to a number when going
		/// from one to the other.
		/// </summary>
		int? NupMode { get; }

		/// <summary>True if job has a separator page</summary>
		bool? HasSeparatorPage { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATIC METHODS
		//////////////////////////////////////////////////////////////////////////////
		string SerializeMetas();

		void AssertPaused();

		void Resume();

		void Restart();

		void SetTitle(string newTitle);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Formule de lecture qui permet de passer outre le jobpool engine et lire directement le short archived document associe</summary>
		string RemoteServerId { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Obtenir un stream de lecture du job original (via l'archiver)</summary>
		Stream GetReadStream();

		/// <summary>Obtenir un fichier étendu (IEditableFile) de lecture-écriture pour le fichier physique</summary>
		NoWriteEditableFile GetEditableFile();

		/// <summary>
		/// Lets callers test for the job's file before calling GetReadStream or GetEditableFile.
		/// </summary>
		bool IsFileAvailable();
		#endregion
	}

	/// <summary>
	/// Adds JobPath for jobs that have a physical file; test with "is IHALJobWithPath" before
	/// relying on it. IHALJob already extends IDisposable, so listing it again here changes
	/// nothing.
	/// </summary>
	public interface IHALJobWithPath : IHALJob, IDisposable
	{
		/// <summary>Chemin physique vers le job</summary>
		string JobPath { get; }
	}
	#endregion

	/// <summary>
	/// Spooler-level contract: it enumerates, clones, shares and deletes devices, and reports spool
	/// disk space.
	/// </summary>
	public interface IHALSpool
	{
		#region STATIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		/// <summary> Server Identifier </summary>
		/// <value>file system friendly name</value>
		string Id { get; }

		/// <summary> Internal version of the pretty printing subsystem (WIN 2K, spoolxp, Marguerite 3.5.2 etc..)</summary>
		/// <value>Version number (4 bytes indentation)</value>
		Version Version { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Enum au niveau du spooler les imprimantes de sortie</summary>
		/// <returns>IDevice[]</returns>
		IHALDevice[] EnumDevices();

		/// <summary>Retourne une imprimante a partir de son ID sur le spooler</summary>
		/// <param name="id">ID de l'imprimante chez le spooler, jamais modifiee. Cf. Description du champ ID dans les commentaires en tetes de la classe BasePrinter</param>
		/// <returns>IDevice</returns>
		IHALDevice GetDevice(string id);

		IHALDevice CloneDevice(IHALDevice printer, string name, bool keepEmf);

		/// <summary>
		/// Permet de changer le partage d'une imprimante sur le spooler
		/// </summary>
		/// <param name="printer">Impirmante à modifier</param>
		/// <param name="name">Partage de l'imprimante</param>
		/// <remarks>
		/// pour les drivers Adobe il est nécessaire de redemarrer le spooleur
		/// suite au changement de partage pour avoir un logicady correct sur la machine
		/// </remarks>
		void ShareDevice(IHALDevice printer, string name);

		/// <summary>Suppression d'un printer</summary>
		/// <param name="id">Id de l'imprimante a supprimer</param>
		void DeleteDevice(string id);

		/// <summary> Perform any init actions as we are starting up the spooler.</summary>
		void Init();

		/// <summary>Prepare the spooler for shutdown</summary>
		void Shutdown();

		/// <summary>tell if the spooler is ready for shutdown.</summary>
		void PrepareForReboot();

		/// <summary> refresh spooler options after a removable has been plugged</summary>
		void RefreshOptions();

		/// <summary>Test if the spooler is responding</summary>
		bool Ping();

		/// <summary> Nom du dns du serveur</summary>
		string SpoolerDNS { get; }

		/// <summary> espace libre de la partition sur laquelle se trouve le spooldir interne</summary>
		long SpoolerDiskFree { get; }

		/// <summary> espace disque total de la partition sur laquelle se trouve le spooldir interne</summary>
		long SpoolerDiskTotal { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		PortInfo GetPortInfo(string port);

		/// <summary>retrun the given parameters (an out-version of spooler's public property values)</summary>
		bool GetMetrics(out int deviceCount, out int jobCount, out long spoolDiskFree, out long spoolDiskTotal, out string spoolPath, out string errorMessage);
		#endregion
	}

	/// <summary>Used by devices and queues to get their health status</summary>
	public interface IHALStatusMonitor
	{
		#region STATIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////
		string Id { get; }

		string Name { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////
		HALDeviceStatus Status { get; }

		/// <summary>Returns the real time status from the last SNMP response</summary>
		/// <remarks>Is always equal to 'Status' for simulated printers</remarks>
		HALDeviceStatus CurrentStatus { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		string GetStatusMessage(WmlLanguagePack wmlPack);

		string GetExtendedErrorMessage(WmlLanguagePack wmlPack);

		/// <summary>Returns true if the monitor is about ink levels</summary>
		bool IsInkLevelMonitor { get; }

		/// <summary>Returns true if the monitor is about paper trays</summary>
		bool IsPaperLevelMonitor { get; }

		/// <summary>Returns true if the monitor is a display monitor</summary>
		bool IsDisplayMonitor { get; }

		/// <summary>Returns true if the monitor is a health monitor</summary>
		bool IsHealthMonitor { get; }

		/// <summary>Returns true if the monitor is an alert monitor</summary>
		bool IsAlertMonitor { get; }

		/// <summary>Fill out the CrystalXmlWriteran outputStream with CrystalXmlCartridgeLevels</summary>
		void OutputCartridgeLevels(CrystalXmlWriter builder, StringBuilder sb);

		/// <summary>Fill out the CrystalXmlWriteran outputStream with CrystalXmlTrayLevels</summary>
		void OutputTrayLevels(CrystalXmlWriter builder, StringBuilder sb);

		void OutputStatusCounters(CrystalXmlWriter builder, StringBuilder sb);

		/// <summary>
		/// The same rule applies here: the counters object comes from the caller and is filled in
		/// place.
		/// </summary>
		void FillQueuesCounters(HALQueuesCounters counters);

		void FillQueueMetaData(HALQueueMetaData metas);

		/// <summary>
		/// Unlike GetStatusMessage, this method takes no language pack.
		/// </summary>
		string GetDisplayMessage();
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region QUICK STATUS HELPERS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Check PRINTER_SUPPLIES_PAPER_FEED_LOW</summary>
		bool IsPaperLow { get; }

		/// <summary>Check PRINTER_SUPPLIES_PAPER_FEED_OUT</summary>
		bool IsPaperOut { get; }

		/// <summary>Check PRINTER_SUPPLIES_MEDIA_JAM</summary>
		bool IsPaperJam { get; }

		/// <summary>Check PRINTER_SUPPLIES_INK_LOW</summary>
		bool IsTonerLow { get; }

		/// <summary>Check PRINTER_SUPPLIES_INK_OUT</summary>
		bool IsTonerOut { get; }

		/// <summary>Check PRINTER_SUPPLIES_DOOR_OPEN</summary>
		bool IsDoorOpen { get; }

		/// <summary>Check PRINTER_SUPPLIES_BUSY + taking into consideration the spooler workspace</summary>
		bool IsBusy { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATUS ESTIMATORS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Returns the time (duration in ticks) spent in each status</summary>
		TimeSpan[] GetStatusCounters();
		#endregion
	}

	/// <summary>
	/// Generic queue interface: could be a queue to a @see{HALDevice} or a @see{Accounting.AccountingQueue}
	/// or any kind of queue derived from it:
	/// <list type="bullet">
	/// <item>AccountingQueue: counts pages and apply typical accounting treatments </item>
	/// <item>NetMonQueue: just like a normal AccountingQueue, except printer is watched and when ready spool <br/>
	/// indicates that job must be unblocked</item>
	/// <item>VIPQueue: just like AccountingQueue, except that it bypass EquotaQueue if any is set</item>
	/// <item>EquotaQueue: a queue that caracterise everlasting quota, with internal alerting mechanism</item>
	/// </list>
	/// Job are either visible (HALJob) or virtual (VirtualJob). Virtual jobs are job that are spooling right <br/>
	/// now and will be visible.
	/// </summary>
	public interface IPrinterQueue
	{
		/// <summary>
		/// Identicode
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Nom lisible de la file
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Type de la file
		/// </summary>
		QueueType Type { get; }

		/// <summary>
		/// Si True, la file est une file usager, imputable à hauteur de Cost
		/// Si False, la file est une file non imputable, (Cost doit valoir 0)
		/// </summary>
		bool IsEnabled { get; }

		/// <summary>
		/// this flag is used to set pause by admin directly in the queue without changing the config
		/// </summary>
		bool IsPaused { get; }

		/// <summary>
		/// this flag is used to set lock get virtual printer interface by admin directly in the queue without changing the config
		/// </summary>
		bool IsLocked { get; }

		/// <summary>
		/// get the date where queu is disabled
		/// </summary>
		DateTime DisabledDate { get; }

		/// <summary>
		/// get the reason that make queu disabled
		/// </summary>
		QueueDisabledReason DisabledReason { get; }

		/// <summary>
		/// Configuration path
		/// </summary>
		string XPath { get; }

		/// <summary>
		/// The configuration node found at XPath.
		/// </summary>
		ConfigNode ConfigNode { get; }

		/// <summary>
		/// Spooler parent
		/// </summary>
		IWatchdocServer Server { get; }

		/// <summary>
		/// Groupe parent (ie categorie de file)
		/// </summary>
		IPrinterGroup Group { get; }

		/// <summary>
		/// The id of Group, available as a string without resolving the group object.
		/// </summary>
		string GroupId { get; }

		/// <summary>Indentifiant unique du serveur parent</summary>
		string ServerId { get; }

		/// <summary>
		/// if True, "tagged" print must not take account this queue even if queue instance is Global
		/// </summary>
		bool IsVirtualQueue { get; }

		/// <summary>
		/// Read this together with Identicode, whose doc describes a queue redirected into a ghost
		/// one to keep statistics history.
		/// </summary>
		bool IsGhost { get; }

		/// <summary>
		/// Internal usage. ie. redirected queue into a ghost one to keep statistic history
		/// </summary>
		long Identicode { get; }

		#region PRINTERS
		///////////////////////////////////////////////////////////////

		// en lecture seulement, attention!!!
		IReadOnlyCollection<IPrinter> Printers { get; }

		/// <summary>
		/// Port physique de l'imprimante
		/// </summary>
		/// <remarks>Asighned to the Master Device in multipolled configurations</remarks>
		[Obsolete]
		IPrinter Input { get; }

		/// <summary>
		/// Printer de sortie
		/// </summary>
		/// <remarks>Unsused.. we only use one device generally</remarks>
		[Obsolete]
		IPrinter Output { get; }
		#endregion

		#region PRINTER STATUS WRAPPERS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Statut de la file
		/// </summary>
		HALDeviceStatus Status { get; }

		/// <summary>
		/// Retourne le statut textuel de l'imprimanté
		/// </summary>
		string GetStatusMessage(WmlLanguagePack wmlPack);

		string GetExtendedErrorMessage(WmlLanguagePack wmlPack);
		#endregion

		#region HAL PRINTER WRAPPERS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Intitule imprimante description
		/// </summary>
		string Description { get; }

		string Location { get; }

		string GeoSiteId { get; }

		/// <summary>
		/// Model imprimante
		/// </summary>
		string Model { get; }

		/// <summary>
		/// NOM DE LA DLL DE GESTION
		/// </summary>
		string Driver { get; }

		/// <summary>
		/// Format spoule vers WD
		/// </summary>
		string SpoolFormat { get; }

		string SnmpModel { get; }

		string Brand { get; }

		string VendorDetection { get; }

		/// <summary>
		/// These capabilities are plain bool here, while IHALDevice exposes the same ones as bool?.
		/// A null from the device has to be mapped to true or false at this level.
		/// </summary>
		bool IsColorCapable { get; }

		bool IsDuplexCapable { get; }

		bool IsLargeCapable { get; }

		bool IsMfp { get; }

		bool IsPlotter { get; }

		/// <summary>Kind of printer</summary>
		/// <value>Could be 'Laser', 'Network', 'Syncro' etc..</value>
		string Kind { get; }

		/// <summary>Pour snmp principalement</summary>
		string IpAddress { get; }

		/// <summary>Pour snmp principalement</summary>
		string MacAddress { get; }

		string SerialNumber { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region QUEUE-SPECIFIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////
		IContactInfos ContactInfos { get; }

		/// <summary>a list of 'common knownledge' device TAG used by user as soon as no other choice was possible</summary>
		ISet<string> Tags { get; }

		/// <summary>
		/// Tags is an ISet, so a label appears in it at most once. TagsRaw, TagsDelta and
		/// TagsDeltaRaw are exposed as string or string[], where the type does not rule out
		/// duplicates.
		/// </summary>
		string TagsRaw { get; }

		string[] TagsDelta { get; }

		string TagsDeltaRaw { get; }

		/// <summary>
		/// Membership test on a single label; case rules for the label come from the
		/// implementation.
		/// </summary>
		bool HasTag(string label);

		DateTime InstallDate { get; }

		/// <summary>
		/// Renvoi TRUE si le driver reporte certains statuts comme notififations. Utilise seulement dans le cas ou
		/// le driver est accessible. EN cours de travaux. A utiliser avec circonspection.
		/// </summary>
		bool IsError { get; }

		/// <summary>
		/// Renvoi TRUE si le driver reporte certains statuts comme notififations. Utilise seulement dans le cas ou
		/// le driver est accessible. EN cours de travaux. A utiliser avec circonspection.
		/// </summary>
		bool IsWarning { get; }

		bool IsPaperOut { get; }

		bool IsPaperLow { get; }

		bool IsPaperJam { get; }

		bool IsTonerOut { get; }

		bool IsTonerLow { get; }

		TimeSpan Delay { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region JOB SPOOLER WRAPPERS
		//////////////////////////////////////////////////////////////////////////////

		bool HasJobs { get; }

		bool HasStatus { get; }

		bool HasSupplies { get; }

		bool HasHistory { get; }

		/// <summary>
		/// The counters come in threes (jobs, pages and colour pages), first for jobs to print and
		/// then for blocked jobs.
		/// </summary>
		int JobsToPrint { get; }

		int PagesToPrint { get; }

		int PagesToPrintColor { get; }

		int JobsBlocked { get; }

		int PagesBlocked { get; }

		int PagesBlockedColor { get; }

		/// <summary>average of hardware alert counters</summary>
		int SupplyWarningLevel { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region SETTINGS
		//////////////////////////////////////////////////////////////////////////////
		bool IsSpoolTransformationEnabled { get; }

		bool IsVip { get; }

		string MuteMode { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region string CONFIGURATION
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Extrait la configuration de la file d'impression</summary>
		SpoolingQueueConfig ExtractSpoolingQueueConfig();

		/// <summary>Retourne la configuration SNMP de l'imprimante ou null si pas de config SNMP</summary>
		ISnmpConfig GetSnmpConfig();
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATUS CONTROL METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Classic client enabling method</summary>
		void Enable();

		/// <summary>Classic client disabling method</summary>
		void Disable(QueueDisabledReason reason);

		/// <summary>Classic client pause method</summary>
		void Pause();

		/// <summary>Classic client resuming method</summary>
		void Resume();

		/// <summary>Safely reboot an IP hardware device </summary>
		void Reboot();
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region LOGS METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Journalise auprès de la file un message externe, opt. associé a un job</summary>
		void AddExternalLog(HALLogEntry entry);

		/// <summary>Journalise auprès de la file un message externe, opt. associé a un job</summary>
		void AddExternalLog(HALLogEntry entry, string[] roles);

		/// <summary>Journalise auprès de la file un message externe, opt. associé a un job</summary>
		long AddExternalLog(HALLogEntry entry, Token token);

		/// <summary>Journalise auprès de la file un message externe, opt. associé a un job</summary>
		Task<long> AddExternalLogAsync(HALLogEntry entry, Token token, CancellationToken ct);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region EVENT HANDLERS (SERVICE CALLBACKS)
		//////////////////////////////////////////////////////////////////////////////
		void OnPrinterError(IPrinter printer, HALDeviceStatus status);

		void OnPrinterOffline(IPrinter printer);

		void OnPrinterPaused(IPrinter printer);

		void OnPrinterReady(IPrinter printer);

		void OnPrinterWarmingUp(IPrinter printer);

		void OnPrinterPowerSave(IPrinter printer);

		void OnPrinterProcessing(IPrinter printer);

		void OnPrinterConfigurationChanged(IPrinter printer, PrinterConfigurationEventArgs args);

		/// <summary>
		/// This is the only callback that receives a plain sender object, so implementations cannot
		/// assume it is an IPrinter.
		/// </summary>
		void OnPrinterSuppliesChanged(object sender, PrinterSuppliesEventArgs args);

		/// <summary>
		/// Carries PrinterEventArgs, while most of the other printer callbacks receive only the
		/// printer.
		/// </summary>
		void OnPrinterUnreachable(IPrinter printer, PrinterEventArgs args);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region INTERFACE METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Reinitialise les derniers stats, pour permettre un forçage du taux de modification</summary>
		void ResetInternalCache(bool deep = false);

		/// <summary>Catched event used as fake-setter for alot of metering related properties</summary>
		void OnGroupUpdated();
		#endregion

		//////////////////////////////////////////////////////////////////////////////
	}

	/// <summary>Printer attached to a queue, wrapping a HAL device and its monitor</summary>
	public interface IPrinter
	{
		/// <summary>
		/// Id is the only settable member here; Name and the other identity properties are
		/// read-only.
		/// </summary>
		string Id { get; set; }

		string Name { get; }

		PrinterFlags Flags { get; }

		/// <summary>File parente</summary>
		IPrinterQueue Queue { get; }

		IHALDevice Device { get; }

		IHALMonitor Monitor { get; }

		string Location { get; }

		string Description { get; }

		/// <summary>
		/// Nullable int per printer, where IHALDevice.AveragePPM is a double.
		/// </summary>
		int? PPM { get; }

		HALDeviceStatus Status { get; }

		string GetStatusMessage(WmlLanguagePack wmlPack);

		string GetExtendedErrorMessage(WmlLanguagePack wmlPack);

		string Model { get; }

		string Driver { get; }

		string IpAddress { get; }

		/// <summary>
		/// Takes an XPath into the configuration, as IHALDevice.Init does and as
		/// IPrinterQueue.XPath exposes.
		/// </summary>
		void Init(string xpath);

		void Open();

		void InitiateClose();

		void Close();

		void Pause();

		void Resume();

		bool IsPaused { get; }

		bool IsMissing { get; }

		void ForceStatus(HALDeviceStatus status);

		void SyncStatus(IHALDevice device, HALDeviceStatus status);

		void SyncConfig(IHALDevice device);
	}

	/// <summary>Groupe de files (categorie de file)</summary>
	public interface IPrinterGroup : IReplicableItem
	{
		string Id { get; }

		string Name { get; }

		QueueType Type { get; }

		string XPath { get; }

		ConfigNode ConfigNode { get; }

		/// <summary>
		/// Returns a List&lt;IPrinterQueue&gt;, which is mutable; the type alone does not say
		/// whether changes to it reach the group.
		/// </summary>
		List<IPrinterQueue> GetMembers();

		string Description { get; }

		string GeoSite { get; }

		IContactInfos ContactInfos { get; }

		bool IsTemplateClone { get; }

		bool IsTemplateModel { get; }

		/// <summary>
		/// String form of the parent link; Parent returns the resolved group.
		/// </summary>
		string ParentGroupId { get; }

		IPrinterGroup Parent { get; }

		/// <summary>
		/// Together with Parent, this lets callers walk the group tree in both directions.
		/// </summary>
		IPrinterGroup[] SubGroups { get; }
	}

	/// <summary>
	/// A disposable payment transaction. After Commit or Abort, the outcome is read from Completed,
	/// Aborted and Failed.
	/// </summary>
	public interface IPaymentTransaction : IDisposable
	{
		/// <summary>Identifiant de la transaction</summary>
		long Id { get; }

		double Amount { get; }

		/// <summary>Confirme le processus de transaction financière</summary>
		void Commit();

		void Abort(string reason);

		bool IsEmpty { get; }

		bool Completed { get; }

		bool Aborted { get; }

		bool Failed { get; }

		bool HasParent { get; }

		/// <summary>
		/// Nullable; read it together with HasParent.
		/// </summary>
		long? ParentId { get; }

		/// <summary>
		/// Links this transaction under another one; the link is read back through HasParent and
		/// ParentId.
		/// </summary>
		void SetParent(IPaymentTransaction parent);
	}

	public interface IWatchdocServer
	{
		/// <summary>Slowly moving away from Id, to be replaced by GUID</summary>
		string Id { get; }

		/// <summary>
		/// A string, not System.Guid. The Id doc says identification is moving to this field.
		/// </summary>
		string Guid { get; }

		WatchdocServerType Type { get; }

		string Name { get; }

		string Description { get; }

		string Location { get; }

		string Version { get; }

		string GeoSite { get; }

		string AdminName { get; }

		string AdminMail { get; }

		string AdminPhone { get; }

		string ContactManager { get; }

		string ContactSupplies { get; }

		string ContactSupport { get; }

		string ContactQuota { get; }

		/// <summary>Est ce un DM</summary>
		bool IsDomainMaster { get; }

		/// <summary>Est ce un DM</summary>
		bool IsMemberOfDomain { get; }

		string DomainId { get; }

		string DomainPrimaryServer { get; }

		string RemotingHostName { get; }

		string RemotingIP { get; }

		int RemotingPort { get; }

		bool RemotingUseSSL { get; }

		string RemotedObjectName { get; }

		/// <summary>
		/// The MessageSigner and MessageVerifier below are bound to this certificate's private and
		/// public key, so replacing the certificate affects both.
		/// </summary>
		X509Certificate2 ServerCertificate { get; }

		/// <summary>A signer that is associated on the server certificate's private key</summary>
		MessageSigner MessageSigner { get; }

		/// <summary>A verifier that is associated on the server certificate's public key</summary>
		MessageVerifier MessageVerifier { get; }
	}

	/// <summary>
	/// Only plain EventArgs travel with this event, so handlers receive no detail about the crash
	/// beyond the sender.
	/// </summary>
	public delegate void SpoolerCrashedEventHandler(IHALDevice sender, string printer);

	/// <summary>Raised when HAL detects that a printer queue has been paused / resumed</summary>
	public delegate void SpoolerQueuePausedEventHandler(object sender, EventArgs e);

	/// <summary>Raised when HAL detects that a printer queue has been enabled / disabled</summary>
	public delegate void SpoolerQueueEnabledChangedEventHandler(object sender, EventArgs e);

	/// <summary>Raised when HAL detects that a printer queue has been locked / unlocked</summary>
	public delegate void SpoolerQueueLockedChangedEventHandler(object sender, EventArgs e);

	/// <summary>
	/// GetGroup and GetQueue take a required flag that defaults to false. C# copies a default value
	/// into each call site at compile time, so changing the default only affects callers that are
	/// recompiled. The GetGroup doc states that, when the group is not found, the root is returned.
	/// </summary>
	public interface IWatchdocContext
	{
		/// <summary>Retourne la référence sur le server</summary>
		string ServerId { get; }

		/// <summary>Retourne la référence sur le server</summary>
		IWatchdocServer Server { get; }

		/// <summary>Retourne le groupe associé à l'id envoyé par WD Center, ou la racine sinon</summary>
		IPrinterGroup GetGroup(string id, bool required = false);

		/// <summary>Retourne  la queue de datapath</summary>
		IPrinterQueue GetQueue(string id, bool required = false);

		/// <summary>Retourne la file associé au job passé en parametres</summary>
		IJob GetJob(string jobId);

		Uri GetMasterUri();

		/// <summary>
		/// SslProtocols is a flags enum, so a single value can allow several protocol versions at
		/// once.
		/// </summary>
		SslProtocols ServerSslProtocols { get; }
	}

	/// <summary>Element replicable entre serveurs</summary>
	public interface IReplicableItem
	{
		string ItemType { get; }

		string ItemGUID { get; }

		long ItemVersion { get; }

		bool ItemScopeIsLocal { get; }

		string ItemLocalId { get; }

		string ItemOwner { get; }

		/// <summary>
		/// DateTime carries no offset, so comparisons between servers should use
		/// ItemLastModifiedUtc.
		/// </summary>
		DateTime ItemLastModified { get; }

		DateTime ItemLastModifiedUtc { get; }

		string ItemEtag { get; }

		/// <summary>
		/// Returns the payload as a string and names its format through the out parameter; a reader
		/// needs both to interpret it.
		/// </summary>
		string ItemGetData(out string format);

		/// <summary>
		/// Dependencies are themselves IReplicableItem instances and may have dependencies of their
		/// own.
		/// </summary>
		List<IReplicableItem> ItemGetDependencies();
	}

	public interface IJobPool : IReplicableItem
	{
		string Name { get; }

		string Description { get; }

		string RemoteQueueMode { get; }
	}

	/// <summary>Station cliente ayant lancé l'impression</summary>
	public interface IStation : IDisposable
	{
		/// <summary>
		/// IP, DNS and Name are all plain strings, and IStation is IDisposable.
		/// </summary>
		string IP { get; }

		string DNS { get; }

		string Name { get; }
	}

	/// <summary>
	/// Standard Job Interface, gives access to most properties and also to functions making
	/// the link with the different states of the job to which the object is referred to.
	/// To give more informations whether the job is still spooling, the job is referred to
	/// using his custom type : SpoolJob
	/// </summary>
	public interface IJob : IDisposable
	{
		#region STATIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Identifiant unique du job dans la file, aucune relation avec le spooleur en particulier</summary>
		string JobId { get; }

		/// <summary>ID du job source sur le spooler. Vide si JobId == SpoolerSource de l'IHALJob mappe</summary>
		string SpoolerSource { get; }

		/// <summary>Server ID</summary>
		string SpoolerId { get; }

		string Key { get; }

		bool IsAnalyzed { get; }

		bool IsUnblocked { get; }

		/// <summary>Statut courant du job</summary>
		JobState State { get; }

		/// <summary>Titre du job affiche dans la queue</summary>
		string Title { get; }

		/// <summary>Titre natif du job</summary>
		string OriginalTitle { get; }

		/// <summary>
		/// A string here, not the JobType enum.
		/// </summary>
		string Type { get; }

		/// <summary>Code d'impression que la personne entre dans le terminal d'impression/écran de l'imprimante</summary>
		string Code { get; }

		/// <summary>Domaine NT de l'utilisateur</summary>
		string Domain { get; }

		/// <summary>Utilisateur ayant lancé l'impression</summary>
		string User { get; }

		/// <summary>Prénom concaténé au Nom</summary>
		string FullName { get; }

		/// <summary>Nom de la station ayant lancé l'impression</summary>
		string StationName { get; }

		/// <summary>posix name</summary>
		string StationDNS { get; }

		/// <summary>Address ipv4/ipv6 de la station cliente</summary>
		string StationIP { get; }

		/// <summary>Operating System + architecture</summary>
		string StationOS { get; }

		/// <summary>Date de la dernière modification du job</summary>
		DateTime Date { get; }

		/// <summary>
		/// Nullable, like IHALJob.DateCreated; only Date is guaranteed to hold a value.
		/// </summary>
		DateTime? DateCreated { get; }

		DateTime Expiration { get; }

		/// <summary>pages physiques du job telles que vues par l'archiver</summary>
		int Sheets { get; }

		/// <summary>pages logiques du job à imprimer N&B, i.e.: @see{Sheets} reduit de moitie si recto/verso</summary>
		int LogicalPages { get; }

		/// <summary>pages logiques du job couleur</summary>
		int ColorPages { get; }

		/// <summary>
		/// This is the per-queue form of ColorPages. The queue parameter defaults to null, and
		/// GetIsColor, GetIsDuplex, GetCouldBeInDuplex and GetDelay follow the same pattern. The
		/// compile-time default rule noted on IWatchdocContext applies to all of them.
		/// </summary>
		int GetColorPages(IPrinterQueue queue = null);

		/// <summary>copies</summary>
		int Copies { get; }

		int NupMode { get; }

		bool IsLandscape { get; }

		bool IsColor { get; }

		bool GetIsColor(IPrinterQueue queue = null);

		bool IsDuplex { get; }

		bool GetIsDuplex(IPrinterQueue queue = null);

		bool IsStapled { get; }

		bool IsFolded { get; }

		bool IsEconoMode { get; }

		bool IsHighQuality { get; }

		bool IsPreviewable { get; }

		bool HasSeparatorPage { get; }

		bool IsResidual { get; }

		/// <summary>Must the job be analyzed by the DuplexDispatch method to see if it could be in duplex ?</summary>
		bool CouldBeInDuplex { get; }

		bool GetCouldBeInDuplex(IPrinterQueue queue = null);

		/// <summary>Virtual job are job we where unable to open by FindFirstFile() on the physical spool folder i.e. spool is deleting the job simultaneously to For(Each) directory content listing</summary>
		bool IsVirtual { get; }

		/// <summary>
		/// An int here, while IHALDevice.Priority is a long and IHALJob.Priority is settable.
		/// </summary>
		int Priority { get; }

		/// <summary>taille de la surface d'impression en pixels</summary>
		int Surface { get; }

		double SurfaceRatio { get; }

		bool IsLargeFormat { get; }

		/// <summary>Taille physique du job, 0 si unknown ??</summary>
		long Size { get; }

		/// <summary>Densité d'impression N&B</summary>
		int ImageDensity { get; }

		/// <summary>Densité d'impression couleur</summary>
		int ColorDensity { get; }

		/// <summary>Résolution horizontale d'impression</summary>
		int XDPI { get; }

		/// <summary>Résolution verticale d'impression</summary>
		int YDPI { get; }

		/// <summary>Nom du papier</summary>
		string MediaName { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC PROPERTIES
		//////////////////////////////////////////////////////////////////////////////

		Token Token { get; }

		/// <summary>Job natif</summary>
		IHALJob HALJob { get; }

		/// <summary>Identifiant unique de la file</summary>
		string QueueId { get; }

		/// <summary>Nom lisible de la file</summary>
		string QueueName { get; }

		/// <summary>Driver utilisé par la file</summary>
		string QueueDriver { get; }

		string QueueBrand { get; }

		/// <summary>
		/// Kept separately from QueueId; nothing here guarantees the two are equal.
		/// </summary>
		string OriginalQueueId { get; }

		/// <summary>Montant du débit à prendre en compte lorsque le job sera débloqué (à charger)</summary>
		double UnblockCost { get; set; }

		/// <summary>Coût final de l'impression, ie après spoul. Si valeur nulle, la modification de la ligne dans la base n'est pas effectuée</summary>
		double RealCost { get; set; }

		/// <summary>Coût initiale de l'impression, ie avant spoul. Si valeur nulle, la modification de la ligne dans la base n'est pas effectuée</summary>
		double InitialCost { get; set; }

		/// <summary>Every job spooled into a simulated printer queue have to take one quarter of a second.. period..</summary>
		TimeSpan Delay { get; }

		/// <summary>
		/// This is the per-queue form of Delay. The Delay doc fixes a quarter of a second per job
		/// in a simulated queue, which is 250 ms, or 2.5 s for ten jobs.
		/// </summary>
		TimeSpan GetDelay(IPrinterQueue queue = null);

		/// <summary>Identifiant de la transaction, NB: la transaction debute de suite a l'insertion d'un job dans la base</summary>
		long? TransactionId { get; }

		/// <summary>Identifiant de la 1ere copie des statistiques (unicité de l'imputation statistique)</summary>
		long StatId { get; }

		/// <summary>the type of the last error at the time we are chekcing the availibility of spool formats</summary>
		FailureType LastFailureType { get; set; }

		string LastFilterId { get; set; }

		/// <summary>
		/// Kept apart from LastFilterId; the two are set independently.
		/// </summary>
		string LastEvaluatedFilterId { get; set; }

		/// <summary>page size in millimeters</summary>
		double PageWidth { get; }

		/// <summary>page size in millimeters</summary>
		double PageHeight { get; }

		/// <summary>Return the source queue specified in the constructor of the Job</summary>
		IPrinterQueue Parent { get; }

		/// <summary>OBSOLETE: Retourne la file associé au job passé en parametres</summary>
		IPrinter ParentPrinter { get; }

		/// <summary>OBSOLETE: Method of acces to the station that is associated with the AccessToken and  belongs to a certain person</summary>
		IStation Station { get; }

		/// <summary>Signal qu'un mail de spoule avait été envoyé pour le job</summary>
		bool IsNotifiedSpooled { get; set; }

		/// <summary>Signal qu'un mail d'impression avait été envoyé pour le job</summary>
		bool IsNotifiedPrinting { get; set; }

		/// <summary>Signal qu'un mail d'impression avait été envoyé pour le job</summary>
		bool IsNotifiedPrinted { get; set; }

		/// <summary>Signal qu'un mail d'impression avait été envoyé pour le job</summary>
		bool IsNotifiedDeleted { get; set; }

		string PreAuthorizationKey { get; }
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region STATIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>shortcut to HALJob.Cost</summary>
		double Cost(Token token, IPrinterQueue queue);
		#endregion

		//////////////////////////////////////////////////////////////////////////////
		#region DYNAMIC METHODS
		//////////////////////////////////////////////////////////////////////////////

		/// <summary>Obtenir un stream de lecture du job original (via l'archiver)</summary>
		Stream GetReadStream();
		#endregion
	}

	public struct ReleaseMarker
	{
		public bool PleaseCompile;
	}

	/// <summary>Enumération du type des instances Client existentes dans Watchdoc Admin</summary>
	public enum InstanceType
	{
		/// <summary>Type not known (written in lower case in the configuration)</summary>
		Unknown = -1,

		/// <summary>Watchdoc Admin instancié en local (en visio)</summary>
		Web = 0,

		/// <summary>Watchdoc Admin instancie depuis l''interface native de diagnostic d''une file (obsolete depuis version 5.1 - date indéfinie)</summary>
		NetPod = 1,

		/// <summary>Watchdoc Admin instancié depui un agent DSP (obsolete depuis version 5.1 - date indéfinie)</summary>
		[Obsolete("Use newer WesXeroxEIP instead!")]
		Dsp = 2,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (KM OpenAPI = remotely-controlled application by Konica-Minolta Bizhub & Develop MFP's)</summary>
		WesKMOpenAPI = 3,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (Ricoh NX SDK = embedded application on Ricoh MFP's)</summary>
		WesRicohNX = 4,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (odern Toshiba MFP's)</summary>
		WesLexmarkESF = 5,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Samsung MFP's)</summary>
		WesSamsungXOA = 6,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Xerox MFP's)</summary>
		WesXeroxEIP = 7,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Sharp MFP's)</summary>
		WesSharpOSA = 8,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Sharp MFP's)</summary>
		WesSharpESF = 9,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Copicode Client)</summary>
		WesCopicode = 10,

		/// <summary>Watchdoc Admin instancié depuis le service Watchdoc Cap (uniquement pour autorisation d'impression sur les boitiers DSP)</summary>
		WesCapService = 11,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Canon MEAP software)</summary>
		WesCanonMEAP = 12,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Oki XML Platform)</summary>
		WesOkisXP2 = 13,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Oki Open Platform)</summary>
		WesOkiOP = 14,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Toshiba Open Platform)</summary>
		WesToshibaOP = 15,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Toshiba MFP's)</summary>
		WesToshibaESF = 16,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on HP MFP's)</summary>
		WesHPOXPD = 17,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Brother MFP's)</summary>
		WesBrother = 18,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Elatec terminal)</summary>
		WesElatec = 19,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent</summary>
		dummy = 20,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (+ Kyocera HyPas terminal)</summary>
		WesKyoceraHyPAS = 21,

		/// <summary>Watchdoc Admin instancié depui un agent tiers de type Phone EoP</summary>
		[Obsolete("Not supported anymore")]
		WesPhone = 22,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on HP MFP's e-accessibility)</summary>
		WesEpsonHello = 23,

		/// <summary>Watchdoc Admin instancié depui un agent Watchdoc EoP Agent (embedded application on Ricoh MFP's)</summary>
		WesRicohSop = 24,

		/// <summary>A Watchdoc server can act as a proxy, relaying print and management requests to a background queue</summary>
		ProxyQueue = 25,

		/// <summary>Used by WatchdocContext.WebServers</summary>
		BASIC = 26,
		/// <summary>Used by WesHelper</summary>
		Brother = 27,
		/// <summary>Used by WesHelper</summary>
		Canon = 28,
		/// <summary>Used by WesHelper</summary>
		Epson = 29,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_AGFA = 30,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_AKROPRO = 31,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_BIJOU = 32,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_IRIS = 33,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_RIP = 34,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_XL = 35,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_XL_5018 = 36,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_XL_5074 = 37,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_XL_5144 = 38,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_BEN_XL_6144 = 39,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_CENTROID = 40,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KM = 41,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KM_ALPHA_PRO = 42,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KM_KM500 = 43,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KM_UNI_LINK = 44,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KONICA = 45,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_KONICA_C300 = 46,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_LEXMARK = 47,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_MCS = 48,
		/// <summary>Used by SimulatorIndexController</summary>
		Fake_WES4 = 49,
		/// <summary>Used by PodClient</summary>
		Favor6 = 50,
		/// <summary>Used by OkisXP2EventController</summary>
		HAL = 51,
		/// <summary>Used by WesDeploymentService</summary>
		HP = 52,
		/// <summary>Used by WesScanHandler</summary>
		HPOfficeSuite2014 = 53,
		/// <summary>Used by WesDeploymentService</summary>
		HPWES = 54,
		/// <summary>Used by WesDeploymentService</summary>
		HP_Roam = 55,
		/// <summary>Used by WesHelper</summary>
		Hp = 56,
		/// <summary>Used by WesHelper</summary>
		HpChai = 57,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		KonicaMinolta = 58,
		/// <summary>Used by WesScanHandler</summary>
		KonicaMinoltaOpenApi = 59,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		Kyocera = 60,
		/// <summary>Used by WesScanHandler</summary>
		Kyocera_Type1 = 61,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		Lexmark = 62,
		/// <summary>Used by WesScanHandler</summary>
		Lexmark_LoEipV2 = 63,
		/// <summary>Used by WesScanHandler</summary>
		Lexmark_Type1_V1 = 64,
		/// <summary>Used by WesScanHandler</summary>
		Lexmark_Type1_V2 = 65,
		/// <summary>Used by WesDeploymentService</summary>
		NRG = 66,
		/// <summary>Used by WesDeploymentService</summary>
		NRG_GN = 67,
		/// <summary>Used by WesHelper</summary>
		Oki = 68,
		/// <summary>Used by OpenPlatformSessionHandlerOki</summary>
		OkiOpen = 69,
		/// <summary>Used by OpenPlatformEventNotificationController</summary>
		OpenPlatform = 70,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Pdf = 71,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Pdf4U = 72,
		/// <summary>Used by RicohScanAndShareSessionHandler</summary>
		RICOH_SCAN_AND_SHARE = 73,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Remote = 74,
		/// <summary>Used by WesHelper</summary>
		Ricoh = 75,
		/// <summary>Used by RicohSopInstallController</summary>
		RicohSop = 76,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		Samsung = 77,
		/// <summary>Used by OpenPlatformEventNotificationControllerWithQueueId</summary>
		ServerApi = 78,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		Sharp = 79,
		/// <summary>Used by WesScanHandler</summary>
		Sharp_Osa = 80,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Smartphone = 81,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		StudentPoint = 82,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		StudentPointSHSB = 83,
		/// <summary>Used by WesHelper</summary>
		Toshiba = 84,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		VirtualQueue = 85,
		/// <summary>Used by SharpEsfSessionHandler</summary>
		WES_Lexmark_Sharp_ESF = 86,
		/// <summary>Used by ToshibaEsfSessionHandler</summary>
		WES_OpenPlatform_Toshiba = 87,
		/// <summary>Used by OpenPlatformWesInstance</summary>
		WatchdocOpenPlatformOki = 88,
		/// <summary>Used by OpenPlatformSessionHandlerToshiba</summary>
		WatchdocOpenPlatformToshiba = 89,
		/// <summary>Used by HPSessionHandler</summary>
		WesHP = 90,
		/// <summary>Used by WesDeploymentService</summary>
		XCS = 91,
		/// <summary>Used by WesDeploymentService, WesHelper</summary>
		Xerox = 92,
		/// <summary>Used by WesScanHandler</summary>
		Xerox_Eip = 93,
	}

	/// <summary>
	/// Member names keep their lower camel case, so ToString and Enum.Parse use exactly these
	/// spellings. The numbers run 0 to 38 for generic and subunit events, then continue in blocks
	/// by hundreds: 5xx printer, 8xx input, 9xx output, 10xx and 11xx marker, 13xx media path, 15xx
	/// interpreter and 18xx alert table.
	/// </summary>
	public enum SnmpAlertCode
	{
		/// <summary>
		/// none is 0, which is also the value of an unset SnmpAlertCode field.
		/// </summary>
		none = 0,
		other = 1,
		unknown = 2,
		coverOpened = 3,
		coverClosed = 4,
		interlockOpened = 5,
		interlockClosed = 6,
		configurationChanged = 7,
		jammed = 8,
		subunitMissing = 9,
		subunitLifeAlmostOver = 10,
		subunitLifeOver = 11,
		subunitAlmostEmpty = 12,
		subunitEmpty = 13,
		subunitAlmostFull = 14,
		subunitFull = 15,
		subunitNearLimit = 16,
		subunitAtLimit = 17,
		subunitOpened = 18,
		subunitClosed = 19,
		subunitTurnedOn = 20,
		subunitTurnedOff = 21,
		subunitOffline = 22,
		subunitPowerSaver = 23,
		subunitWarmingUp = 24,
		subunitAdded = 25,
		subunitRemoved = 26,
		subunitResourceAdded = 27,
		subunitResourceRemoved = 28,
		subunitRecoverableFailure = 29,
		subunitUnrecoverableFailure = 30,
		subunitRecoverableStorageError = 31,
		subunitUnrecoverableStorageError = 32,
		subunitMotorFailure = 33,
		subunitMemoryExhausted = 34,
		subunitUnderTemperature = 35,
		subunitOverTemperature = 36,
		subunitTimingFailure = 37,
		subunitThermistorFailure = 38,
		/// <summary>
		/// Numbers jump from 38 to 501; nothing in between is a named member.
		/// </summary>
		doorOpen = 501,
		doorClosed = 502,
		poweredUp = 503,
		poweredDown = 504,
		printerNMSReset = 505,
		printerManualReset = 506,
		printerReadyToPrint = 507,
		/// <summary>
		/// Codes inside a block are not contiguous: 810 is skipped here, and 1508 is skipped among
		/// the interpreter codes. Casting such a raw number still yields a SnmpAlertCode, but
		/// Enum.IsDefined returns false and ToString gives the digits. For example,
		/// (SnmpAlertCode)810 prints "810".
		/// </summary>
		inputMediaTrayMissing = 801,
		inputMediaSizeChanged = 802,
		inputMediaWeightChanged = 803,
		inputMediaTypeChanged = 804,
		inputMediaColorChanged = 805,
		inputMediaFormPartsChange = 806,
		inputMediaSupplyLow = 807,
		inputMediaSupplyEmpty = 808,
		inputMediaChangeRequest = 809,
		inputTrayPositionFailure = 811,
		inputTrayElevationFailure = 812,
		inputCannotFeedSizeSelected = 813,
		outputMediaTrayMissing = 901,
		outputMediaTrayAlmostFull = 902,
		outputMediaTrayFull = 903,
		outputMailboxSelectFailure = 904,
		markerFuserUnderTemperature = 1001,
		markerFuserOverTemperature = 1002,
		markerFuserTimingFailure = 1003,
		markerFuserThermistorFailure = 1004,
		markerAdjustingPrintQuality = 1005,
		markerTonerEmpty = 1101,
		markerInkEmpty = 1102,
		markerPrintRibbonEmpty = 1103,
		markerTonerAlmostEmpty = 1104,
		markerInkAlmostEmpty = 1105,
		markerPrintRibbonAlmostEmpty = 1106,
		markerWasteTonerReceptacleAlmostFull = 1107,
		markerWasteInkReceptacleAlmostFull = 1108,
		markerWasteTonerReceptacleFull = 1109,
		markerWasteInkReceptacleFull = 1110,
		markerOpcLifeAlmostOver = 1111,
		markerOpcLifeOver = 1112,
		markerDeveloperAlmostEmpty = 1113,
		markerDeveloperEmpty = 1114,
		markerTonerCartridgeMissing = 1115,
		mediaPathMediaTrayMissing = 1301,
		mediaPathMediaTrayAlmostFull = 1302,
		mediaPathMediaTrayFull = 1303,
		interpreterMemoryIncreased = 1501,
		interpreterMemoryDecreased = 1502,
		interpreterCartridgeAdded = 1503,
		interpreterCartridgeDeleted = 1504,
		interpreterResourceAdded = 1505,
		interpreterResourceDeleted = 1506,
		interpreterResourceUnavailable = 1507,
		interpreterComplexPageEncountered = 1509,
		alertRemovalOfBinaryChangeEntry = 1801,
	}
}
