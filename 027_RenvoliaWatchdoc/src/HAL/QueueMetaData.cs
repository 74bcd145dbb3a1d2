using System;
using Renvolia.Networking.Snmp;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>Static Information about a printer</summary>
	public sealed class PortInfo
	{
		/// <summary>Address IP de l'imprimante (si on en a une)</summary>
		public string PrinterIP { get; set; }

		/// <summary>Clé SNMPv1 à utiliser pour accéder à cette imprimante (si on en a une)</summary>
		public string SnmpKey { get; set; }

		/// <summary>URI pour accéder à cette imprimante via massage IPP (si applicable)</summary>
		public string IppUri { get; set; }

		/// <summary>Type de port associé à la file</summary>
		public DevicePortType PortType { get; set; }
	}

	/// <summary>Compteurs de l'activité de l'imprimante</summary>
	public sealed class HALQueuesCounters
	{

		/// <summary>
		/// Ids are set first, then Reset gives most collected values a "not collected" sentinel
		/// instead of 0.
		/// </summary>
		public HALQueuesCounters(string serverId, string queueId, string queueGroupId)
		{
			this.ServerId = serverId;
			this.QueueId = queueId;
			this.QueueGroupId = queueGroupId;
			this.Reset();
		}

		/// <summary>Server qui a collecté les infos</summary>
		public string ServerId { get; set; }

		/// <summary>Id de la queue windows concernée</summary>
		public string QueueId { get; set; }

		/// <summary>Id Group de la queue windows concernée</summary>
		public string QueueGroupId { get; set; }

		/// <summary>True if SNMP queries are allowed for this queue</summary>
		public bool HasSnmp { get; set; }

		/// <summary>Dernière @IP connue du device</summary>
		public string IpAddress { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante ne repond pas</summary>
		public TimeSpan StatusUnreachable { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante est en erreur</summary>
		public TimeSpan StatusError { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante est arrêtée</summary>
		public TimeSpan StatusOffline { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante est en pause</summary>
		public TimeSpan StatusPaused { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante ets en mode veille</summary>
		public TimeSpan StatusPowerSave { get; set; }

		/// <summary>La durée depuis laquelle elle est Ready</summary>
		public TimeSpan StatusReady { get; set; }

		/// <summary>La durée depuis laquelle elle se prépare</summary>
		public TimeSpan StatusWarmingUp { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante imprime</summary>
		public TimeSpan StatusProcessing { get; set; }

		/// <summary>Durée depuis laquelle l'imprimante n'a pas rebooté</summary>
		public TimeSpan Uptime { get; set; }

		/// <summary>Durée du dernier ping</summary>
		public TimeSpan PingTime { get; set; }

		/// <summary>Volume de données entrante</summary>
		public long NetworkInbound { get; set; }

		/// <summary>Volume de données sortantes</summary>
		public long NetworkOutbound { get; set; }

		/// <summary>Espace de stockage disponible</summary>
		public long StorageFree { get; set; }

		/// <summary>Nombre de travaux en attente</summary>
		public int JobsQueued { get; set; }

		/// <summary>Nombre de pages en attente</summary>
		public int PagesQueued { get; set; }

		/// <summary>Compteurs généraux (pages imprimées ou dupliquées)</summary>
		public int CounterTotal { get; set; }

		/// <summary>
		/// As with the other counters, -1 after construction means no value was collected.
		/// </summary>
		public int CounterMono { get; set; }

		public int CounterColor { get; set; }

		public int CounterDuplexSheets { get; set; }

		public int CounterA4 { get; set; }

		public int CounterA3 { get; set; }

		public int CounterPrint { get; set; }

		public int CounterCopy { get; set; }

		public int CounterScan { get; set; }

		public int CounterFax { get; set; }

		public int CounterPrintMono { get; set; }

		public int CounterPrintColor { get; set; }

		public int CounterCopyMono { get; set; }

		public int CounterCopyColor { get; set; }

		/// <summary>Nombre de sessions de bureautique</summary>
		public int CounterSession { get; set; }

		/// <summary>
		/// CounterColorLow, CounterColorMedium and CounterColorHigh are not reset, so they start at
		/// 0 rather than -1. A 0 here does not show that a value was read. CounterExtra1 and
		/// CounterExtra2 start as null.
		/// </summary>
		public int CounterColorLow { get; set; }

		public int CounterColorMedium { get; set; }

		public int CounterColorHigh { get; set; }

		/// <summary>Compteur supplémentaire (machine spécifique)</summary>
		public int? CounterExtra1 { get; set; }

		/// <summary>Compteur supplémentaire (machine spécifique)</summary>
		public int? CounterExtra2 { get; set; }

		public string Serial { get; set; }

		public string MacAddress { get; set; }

		/// <summary>
		/// These are nullable, yet Reset sets every cnt value to -1. Null therefore appears only
		/// when a caller assigns it, and -1 means not collected.
		/// </summary>
		public int? cntSHEETSSMALLTOTAL { get; set; }

		public int? cntSHEETSSMALLTOTALBLACK { get; set; }

		public int? cntSHEETSSMALLTOTALCOLOR { get; set; }

		public int? cntSHEETSSMALLIMPRESSIONBLACK { get; set; }

		public int? cntSHEETSSMALLIMPRESSIONCOLOR { get; set; }

		public int? cntSHEETSSMALLCOPYBLACK { get; set; }

		public int? cntSHEETSSMALLCOPYCOLOR { get; set; }

		public int? cntSHEETSSMALLFAXINBLACK { get; set; }

		public int? cntSHEETSSMALLFAXINCOLOR { get; set; }

		public int? cntSHEETSLARGETOTAL { get; set; }

		public int? cntSHEETSLARGETOTALBLACK { get; set; }

		public int? cntSHEETSLARGETOTALCOLOR { get; set; }

		public int? cntSHEETSLARGEIMPRESSIONBLACK { get; set; }

		public int? cntSHEETSLARGEIMPRESSIONCOLOR { get; set; }

		public int? cntSHEETSLARGECOPYBLACK { get; set; }

		public int? cntSHEETSLARGECOPYCOLOR { get; set; }

		public int? cntSHEETSLARGEFAXINBLACK { get; set; }

		public int? cntSHEETSLARGEFAXINCOLOR { get; set; }

		/// <summary>
		/// Supply, tray, bin and coverage levels share the -1 "not collected" sentinel set by
		/// Reset.
		/// </summary>
		public short SupplyTonerBlack { get; set; }

		public short SupplyTonerCyan { get; set; }

		public short SupplyTonerMagenta { get; set; }

		public short SupplyTonerYellow { get; set; }

		public short SupplyDrumBlack { get; set; }

		public short SupplyDrumCyan { get; set; }

		public short SupplyDrumMagenta { get; set; }

		public short SupplyDrumYellow { get; set; }

		public short SupplyFuser { get; set; }

		public short SupplyTransfer { get; set; }

		public short SupplyWaste { get; set; }

		public short SupplyStaples { get; set; }

		public short InputTray1 { get; set; }

		public short InputTray2 { get; set; }

		public short InputTray3 { get; set; }

		public short InputTray4 { get; set; }

		public short InputManual { get; set; }

		public short InputOther { get; set; }

		public short OutputBin1 { get; set; }

		public short OutputBin2 { get; set; }

		public short OutputOther { get; set; }

		public short CoverageAvg { get; set; }

		public short CoverageBlack { get; set; }

		public short CoverageCyan { get; set; }

		public short CoverageMagenta { get; set; }

		public short CoverageYellow { get; set; }
		/// <summary>
		/// PacketLoss also starts at -1 through Reset.
		/// </summary>
		public short PacketLoss { get; set; }

		/// <summary>
		/// Durations start at TimeSpan.MinValue and numbers at -1. Arithmetic on the MinValue
		/// sentinel throws OverflowException, for example subtracting a positive span, so test for
		/// the sentinel first. Ids, IpAddress, Serial, MacAddress and the CounterExtra values are
		/// left untouched.
		/// </summary>
		private void Reset()
		{
			this.HasSnmp = false;
			this.StatusUnreachable = TimeSpan.MinValue;
			this.StatusError = TimeSpan.MinValue;
			this.StatusOffline = TimeSpan.MinValue;
			this.StatusPaused = TimeSpan.MinValue;
			this.StatusPowerSave = TimeSpan.MinValue;
			this.StatusReady = TimeSpan.MinValue;
			this.StatusWarmingUp = TimeSpan.MinValue;
			this.StatusProcessing = TimeSpan.MinValue;
			this.Uptime = TimeSpan.MinValue;
			this.PingTime = TimeSpan.MinValue;
			this.NetworkInbound = -1;
			this.NetworkOutbound = -1;
			this.StorageFree = -1;
			this.JobsQueued = -1;
			this.PagesQueued = -1;
			this.PacketLoss = -1;
			this.CounterA3 = -1;
			this.CounterA4 = -1;
			this.CounterMono = -1;
			this.CounterCopyMono = -1;
			this.CounterPrintMono = -1;
			this.CounterColor = -1;
			this.CounterCopyColor = -1;
			this.CounterPrintColor = -1;
			this.CounterCopy = -1;
			this.CounterDuplexSheets = -1;
			this.CounterFax = -1;
			this.CounterPrint = -1;
			this.CounterScan = -1;
			this.CounterSession = -1;
			this.CounterTotal = -1;
			this.SupplyTonerBlack = -1;
			this.SupplyTonerCyan = -1;
			this.SupplyTonerMagenta = -1;
			this.SupplyTonerYellow = -1;
			this.SupplyDrumBlack = -1;
			this.SupplyDrumCyan = -1;
			this.SupplyDrumMagenta = -1;
			this.SupplyDrumYellow = -1;
			this.SupplyFuser = -1;
			this.SupplyTransfer = -1;
			this.SupplyWaste = -1;
			this.SupplyStaples = -1;
			this.InputTray1 = -1;
			this.InputTray2 = -1;
			this.InputTray3 = -1;
			this.InputTray4 = -1;
			this.InputManual = -1;
			this.InputOther = -1;
			this.OutputBin1 = -1;
			this.OutputBin2 = -1;
			this.OutputOther = -1;
			this.CoverageAvg = -1;
			this.CoverageBlack = -1;
			this.CoverageCyan = -1;
			this.CoverageMagenta = -1;
			this.CoverageYellow = -1;
			this.cntSHEETSSMALLTOTAL = -1;
			this.cntSHEETSSMALLTOTALBLACK = -1;
			this.cntSHEETSSMALLTOTALCOLOR = -1;
			this.cntSHEETSSMALLIMPRESSIONBLACK = -1;
			this.cntSHEETSSMALLIMPRESSIONCOLOR = -1;
			this.cntSHEETSSMALLCOPYBLACK = -1;
			this.cntSHEETSSMALLCOPYCOLOR = -1;
			this.cntSHEETSSMALLFAXINBLACK = -1;
			this.cntSHEETSSMALLFAXINCOLOR = -1;
			this.cntSHEETSLARGETOTAL = -1;
			this.cntSHEETSLARGETOTALBLACK = -1;
			this.cntSHEETSLARGETOTALCOLOR = -1;
			this.cntSHEETSLARGEIMPRESSIONBLACK = -1;
			this.cntSHEETSLARGEIMPRESSIONCOLOR = -1;
			this.cntSHEETSLARGECOPYBLACK = -1;
			this.cntSHEETSLARGECOPYCOLOR = -1;
			this.cntSHEETSLARGEFAXINBLACK = -1;
			this.cntSHEETSLARGEFAXINCOLOR = -1;
		}
	}

	/// <summary>
	/// Queue metadata with change tracking. IsDirty turns true when a property is set to a
	/// different value, and stays true until Cycle.
	/// </summary>
	public sealed class HALQueueMetaData
	{
		private bool m_dirty;

		private string m_serverId;
		private string m_queueId;
		private string m_groupId;
		private string m_queueName;
		private string m_queueDescription;
		private string m_queueLocation;
		private string m_queueContact;
		private string m_macAddress;
		private string m_ipAddress;
		private string m_brand;
		private string m_model;
		private string m_printerName;
		private string m_serialNumber;
		private string m_firmware;
		private string m_driver;
		private Version m_driverVersion;
		private DateTime m_driverDate;
		private string m_pnpHardwareId;

		/// <summary>
		/// Ids go through the tracked setters, so any non-null id makes a new instance dirty. With
		/// all three ids null, the instance starts clean.
		/// </summary>
		public HALQueueMetaData(string serverId, string queueId, string queueGroupId)
		{
			this.ServerId = serverId;
			this.QueueId = queueId;
			this.GroupId = queueGroupId;
		}

		/// <summary>
		/// The field is passed by ref, so the setter updates its own backing field in place.
		/// AggressiveInlining is only a hint to the JIT.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private void TrackChange(ref string field, string value)
		{
			// String != compares values ordinally, so reassigning an equal string leaves the
			// instance clean, while null and "" count as different. DriverVersion uses Version
			// value comparison. DriverDate compares ticks only, so a change of DateTimeKind alone
			// is not tracked.
			if (field != value)
			{
				m_dirty = true;
				field = value;
			}
		}

		/// <summary>Id du serveur qui a collecté ces infos</summary>
		public string ServerId { get { return m_serverId; } set { TrackChange(ref m_serverId, value); } }

		/// <summary>Id de la queue windows concernée</summary>
		public string QueueId { get { return m_queueId; } set { TrackChange(ref m_queueId, value); } }

		/// <summary>Id du groupe de la file d'impression</summary>
		public string GroupId { get { return m_groupId; } set { TrackChange(ref m_groupId, value); } }

		/// <summary>Name of the queue</summary>
		public string QueueName { get { return m_queueName; } set { TrackChange(ref m_queueName, value); } }

		/// <summary>Description of the queue (if any)</summary>
		public string QueueDescription { get { return m_queueDescription; } set { TrackChange(ref m_queueDescription, value); } }

		/// <summary>Location of the printing device (if set in SNMP)</summary>
		public string QueueLocation { get { return m_queueLocation; } set { TrackChange(ref m_queueLocation, value); } }

		/// <summary>Contact / owner of the printing device (if set in SNMP)</summary>
		public string QueueContact { get { return m_queueContact; } set { TrackChange(ref m_queueContact, value); } }

		/// <summary>MAC @ du device</summary>
		public string MacAddress { get { return m_macAddress; } set { TrackChange(ref m_macAddress, value); } }

		/// <summary>Dernière @IP connue du device</summary>
		public string IpAddress { get { return m_ipAddress; } set { TrackChange(ref m_ipAddress, value); } }

		/// <summary>Device Brand/Vendor</summary>
		public string Brand { get { return m_brand; } set { TrackChange(ref m_brand, value); } }

		/// <summary>Device Model</summary>
		public string Model { get { return m_model; } set { TrackChange(ref m_model, value); } }

		/// <summary>Printer name (if set in SNMP)</summary>
		public string PrinterName { get { return m_printerName; } set { TrackChange(ref m_printerName, value); } }

		/// <summary>Printer Serial Number</summary>
		public string SerialNumber { get { return m_serialNumber; } set { TrackChange(ref m_serialNumber, value); } }

		/// <summary>Engine driver firmware</summary>
		public string Firmware { get { return m_firmware; } set { TrackChange(ref m_firmware, value); } }

		/// <summary>Driver models</summary>
		public string Driver { get { return m_driver; } set { TrackChange(ref m_driver, value); } }

		/// <summary>Driver version</summary>
		public Version DriverVersion { get { return m_driverVersion; } set { if (m_driverVersion != value) { m_dirty = true; m_driverVersion = value; } } }

		/// <summary>Driver Date</summary>
		public DateTime DriverDate { get { return m_driverDate; } set { if (m_driverDate != value) { m_dirty = true; m_driverDate = value; } } }

		public string PnpHardwareId { get { return m_pnpHardwareId; } set { TrackChange(ref m_pnpHardwareId, value); } }

		/// <summary>
		/// This reflects changes since construction or the last Cycle. Reading it does not clear
		/// it.
		/// </summary>
		public bool IsDirty { get { return m_dirty; } }

		/// <summary>
		/// Only the flag is cleared and the values are kept, so the next change is measured against
		/// the current values.
		/// </summary>
		public void Cycle()
		{
			m_dirty = false;

		}
	}
}
