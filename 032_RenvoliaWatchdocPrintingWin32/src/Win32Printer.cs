/*
 * Wraps one Windows print queue for the hardware abstraction layer. It reads and caches the
 * spooler's printer and driver descriptions, answers capability and status questions, changes
 * status, EMF and CSR settings, and copies, moves or recreates spool jobs. Most operations open a
 * short-lived printer handle with OpenHandle, make one spooler call and close the handle in a
 * finally block. Open loads the printer and driver data and must run before EnumJobs, GetJob or
 * Update; StartMonitor then opens a change-notification handle and runs the Monitor loop on its
 * own thread, which turns spooler notifications into printer and job events for the dispatcher.
 * Capability answers are cached per instance in CachedProperty fields and across instances in
 * static dictionaries keyed by driver and DEVMODE settings, and Refresh, ReadConfig and
 * ClearLocalCache reset them. A NetMon monitor, started from StartMonitor for shadow queues or
 * from RebootAuxMonitor, can take over status reporting as the status master.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Logging;
using Renvolia.Memory;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Serialization;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Monitoring.NetMon;
using Renvolia.Watchdoc.Printing.Win32.API;
using static Renvolia.Watchdoc.Printing.Win32.API.Spool32API;
using Renvolia.Win32;

namespace Renvolia.Watchdoc.Printing.Win32
{
	/// <summary>
	/// Each instance stands for one spooler queue named by m_name; a dummy instance has no spooler
	/// queue behind it, gets zero handles from OpenHandle and turns most commands into no-ops.
	/// </summary>
	[DebuggerDisplay("Name={m_name}, Opened={m_opened}, Driver={m_di6.pName}")]
	public sealed class Win32Printer : IHALDevice, IHALDeviceStatusNotifier, IDisposable
	{

		#region Private Members...

		/// <summary>
		/// Spooler queue name; it serves as both Id and Name, keys the CSR cache and names the
		/// sniff log file.
		/// </summary>
		private readonly string m_name;
		/// <summary>
		/// True when no spooler queue is used; set by the first constructor and also switched on by
		/// IsValid when a refresh fails and no printer data was ever loaded.
		/// </summary>
		private bool m_dummy;

		/// <summary>
		/// Log sink shared by all printers; verbose messages are guarded by their Is* level checks
		/// so message strings are only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WINSPL", "Win32Printer");

		/// <summary>
		/// Last PRINTER_INFO_2 snapshot read from the spooler; null until Refresh or ReadConfig
		/// succeeds, and most properties treat null as a missing printer.
		/// </summary>
		private PRINTER_DESC_2 m_pd2;
		/// <summary>
		/// Driver description filled by Open or SetPrinterDriver; the driver getters check IsEmpty
		/// before reading it.
		/// </summary>
		private DRIVER_INFO_6 m_di6;
		/// <summary>
		/// Printer handle dedicated to change notifications, opened by MonitorUp and closed by
		/// MonitorDown, separate from the short-lived handles other calls use.
		/// </summary>
		private IntPtr m_hMonHandle;

		/// <summary>
		/// Color, duplex and large-media answers shared by all instances and keyed by
		/// GetPrinterCapsKey, so queues with the same driver and DEVMODE settings ask the spooler
		/// only once.
		/// </summary>
		internal readonly static ConcurrentDictionary<string, bool> s_deviceCapsColor = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
		internal readonly static ConcurrentDictionary<string, bool> s_deviceCapsDuplex = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
		internal readonly static ConcurrentDictionary<string, bool> s_deviceCapsLarge = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

		/// <summary>
		/// CSR state per printer name; a stored null marks a state that is neither client- nor
		/// server-side rendering, so it is not asked again.
		/// </summary>
		internal readonly static ConcurrentDictionary<string, bool?> s_deviceCsrEnabled = new ConcurrentDictionary<string, bool?>(StringComparer.Ordinal);

		/// <summary>
		/// Shared empty result returned by EnumJobs when the queue has no jobs.
		/// </summary>
		private static readonly IHALJob[] s_noJobs = new IHALJob[0];
		private static object s_threadLock = new object();

		/// <summary>
		/// Spool directory, resolved on the first read of SpoolPath and kept for the life of the
		/// instance.
		/// </summary>
		private string m_spoolPath;
		private bool m_dirty;

		/// <summary>
		/// Per-instance capability caches; default(CachedProperty) means not yet computed, and
		/// ClearCachedComputedProperties resets them together with m_brand and m_portType.
		/// </summary>
		private CachedProperty m_color;
		private CachedProperty m_duplex;
		private CachedProperty m_large;
		private CachedProperty m_csr;
		private string m_brand;
		private DevicePortType? m_portType;

		private bool m_opened;
		private readonly bool m_shadow;
		private readonly Win32Spool m_spooler;

		/// <summary>
		/// Optional event sniff log, created lazily by SniffInit and dropped by Close.
		/// </summary>
		private LogWriter m_sniffLogWriter;
		private DateTime m_sniffLast;

		/// <summary>
		/// Set once GetPortInfos has run, so a null port info is cached as well as a found one.
		/// </summary>
		private bool m_cachedPortInfosFlag;
		private PortInfo m_cachedPortInfos;
		#endregion
		/// <summary>
		/// Timeout in milliseconds for each WaitForSingleObject call in Monitor; when no events
		/// arrive it also sets the pace of the handle renewal countdown.
		/// </summary>
		private int m_waitQuanta = 1000;
		
		#region NotificationThread Members...

		/// <summary>
		/// Monitor thread state: m_running is true while the thread is expected to run, m_mustStop
		/// asks the loop to exit, and m_monitorFailed marks a crash that makes Status report Error.
		/// </summary>
		private bool m_running;
		private bool m_monitorFailed;
		private bool m_mustStop;
		private Thread m_thread;

		/// <summary>
		/// Change-notification handle returned by FindFirstPrinterChangeNotification; Monitor waits
		/// on it.
		/// </summary>
		private IntPtr m_hMonitor;
		/// <summary>
		/// Event sink taken from Win32Spool in StartMonitor; the notification handlers copy it into
		/// a local first, so a concurrent StopMonitor that clears it does not affect a call already
		/// running.
		/// </summary>
		private Win32EventDispatcher m_dispatcher;
		#endregion

		#region Supervision...

		/// <summary>
		/// Configuration path given to StartMonitor, used later to read the NetMon settings.
		/// </summary>
		private string m_xpath;
		private ISnmpConfig m_snmpConfig;

		/// <summary>
		/// m_auxMonitor is the running NetMon monitor; m_statusMaster points to it only when it may
		/// override the spooler status, and the status properties prefer it when set.
		/// </summary>
		private IHALMonitor m_auxMonitor;
		private IHALMonitor m_statusMaster;

		#endregion

		#region Constructor & Destructor...

		/// <summary>
		/// Builds an instance from a queue name without printer data; m_pd2 stays null until Open
		/// or Refresh loads it. A name ending in " Shadow" (any case) marks a shadow queue, which
		/// changes the monitored job fields and CSR handling.
		/// </summary>
		internal Win32Printer(Win32Spool spooler, string id, bool dummy)
		{
			m_dummy = dummy;
			m_name = id;

			m_spooler = spooler;
			m_shadow = m_name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase);

			// Only this constructor starts sniffing right away; for the other, SniffLog creates
			// the writer lazily on first use.
			if (Win32Spool.IsDebugSniffEvents)
			{
				SniffInit();
			}
		}

		/// <summary>
		/// Builds an instance from a printer description that has already been read, so properties
		/// work before Open; the driver info stays empty until Open or SetPrinterDriver.
		/// </summary>
		internal Win32Printer(Win32Spool spooler, PRINTER_DESC_2 pd2)
		{
			m_pd2 = pd2;
			m_name = pd2.PI2.pPrinterName;

			m_spooler = spooler;
			
			m_shadow = m_name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Finalizer path: Dispose(false) only clears fields and flags; it does not close handles
		/// or stop the thread.
		/// </summary>
		~Win32Printer()
		{
			Dispose(false);
		}

		#endregion

		#region Internal Methods...

		/// <summary>
		/// Creates the per-printer sniff log; an IOException is logged and leaves the writer null,
		/// so SniffLog falls back to the profile log.
		/// </summary>
		private void SniffInit()
		{
			if (!Win32Spool.IsDebugSniffEvents || Win32Spool.SniffEventsPath == null) return;

			try
			{
				m_sniffLast = DateTime.Now;

				if (Sioux.IsProfile) Sioux.Profile("Will sniff events to " + Win32Spool.SniffEventsPath);
				// Slashes and backslashes in the queue name become underscores, e.g. a queue named
				// \\srv\q gives the log name winspool___srv_q.
				m_sniffLogWriter = new LogWriter(
					new LogWriterOptions(
						"winspool_" + m_name.Replace('/', '_').Replace('\\', '_'),
						Win32Spool.SniffEventsPath,
						20*1024*1024,
						5, 
						true,
						@"./Logs/Archive/",
						100
					),
					null, null, null, null
				);

				m_sniffLogWriter.WriteLine("# -------------------------------------------");
				m_sniffLogWriter.WriteLine("# New session at " + m_sniffLast.ToString());
			}
			catch (IOException e)
			{
				Sioux.Fatal("Cannot start sniffing on printer '" + m_name + "' because: " + e.Message);
				m_sniffLogWriter = null;
			}
		}

		/// <summary>
		/// The formatting overloads return before string.Format when sniffing is off, so callers
		/// pay only for the argument array.
		/// </summary>
		internal void SniffLog(bool cmd, string msg, params object[] args)
		{
			if (!Win32Spool.IsDebugSniffEvents || Win32Spool.SniffEventsPath == null) return;
			SniffLog(cmd, string.Format(CultureInfo.InvariantCulture, msg, args));
		}

		internal void SniffLog(bool cmd, string msg, object arg0)
		{
			if (!Win32Spool.IsDebugSniffEvents || Win32Spool.SniffEventsPath == null) return;
			SniffLog(cmd, string.Format(msg, arg0));
		}

		/// <summary>
		/// Writes one line tagged CMD for calls this code makes or evt for spooler events, with a
		/// time stamp and the current thread name, or #id when the thread has no name.
		/// </summary>
		internal void SniffLog(bool cmd, string msg)
		{
			if (!Win32Spool.IsDebugSniffEvents || Win32Spool.SniffEventsPath == null) return;

			try
			{
				// SniffInit is retried on each call while the writer is missing, so a log path
				// that becomes usable later is picked up.
				if (m_sniffLogWriter == null) SniffInit();
				if (m_sniffLogWriter == null)
				{ // ne sait pas logger ? peut-etre qu'on est en mode console ?
					if (Sioux.IsProfile) Sioux.Profile("SNIFF: " + msg);
					return;
				}

				var now = DateTime.Now;
				// Separator lines: a date marker when the day has changed since the last message,
				// otherwise a gap marker when more than 2 seconds have passed, e.g. messages at
				// 10:00:00 and 10:00:05 get a line showing the 5-second gap.
				if (now.Date != m_sniffLast.Date)
				{ // insérer une marque pour changement de date
					m_sniffLogWriter.WriteLine($"=== {now.Date} ================================================");
				}
				else
				{ // évaluer l'écart de temps entre 2 messages:
					var gap = now.Subtract(m_sniffLast);
					if (gap.TotalSeconds > 2)
					{ // insérer une marque pour les trous de plus de 2 secondes
						m_sniffLogWriter.WriteLine("------ " + LogProviders.FormatDuration(gap) + " ------");
					}
				}

				msg = LogProviders.FastFormatTime(now) + " [" + (cmd ? "CMD" : "evt") + "] " + msg + " [" + (Thread.CurrentThread.Name ?? "#" + Thread.CurrentThread.ManagedThreadId) + "]";
				// Locks the writer because several threads, such as the monitor thread and callers
				// of job commands, log to the same printer.
				lock (m_sniffLogWriter)
				{
					m_sniffLogWriter.WriteLine(msg);
				}
				m_sniffLast = now;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Write failures never propagate; the message goes to the profile log instead.
				if (Sioux.IsProfile) Sioux.Profile("SNIFF_ERROR: " + msg);
			}
		}
		#endregion

		#region IHALPrinter Members...

		#region Properties...

		/// <summary>Nom du système gérant les files d'impression (WIN32, CUPS, TCP)</summary>
		public string PrintingSystem => "WIN32";

		/// <summary>Nom de l'imprimante (Identifiant logique interne)</summary>
		public string Id => m_name;

		/// <summary>Nom de l'imprimante (Identifiant logique interne)</summary>
		public string Name => m_name;

		/// <summary>Nom du pilote (nom du fichier .DRV moins l'extension)</summary>
		public string Driver => m_pd2 != null ? m_pd2.PI2.pDriverName : (m_di6.IsEmpty ? "Device Not Found" : m_di6.pName);

		/// <summary>Monitor du pilote (habituellement le nom d'un monitor inclus dans le pilote, mais peut être un nom mystérieux qui n'indique pas qu'il y a un monitoring actif...)</summary>
		public string DriverMonitor
		{
			get
			{
				return m_di6.IsEmpty ? null : m_di6.pMonitorName;
			}
		}

		/// <summary>Version du pilote</summary>
		public Version DriverVersion
		{
			get
			{
				return m_di6.IsEmpty ? null : m_di6.DriverVersion;
			}
		}

		/// <summary>Date de version du pilote</summary>
		public DateTime DriverDate
		{
			get
			{
				return m_di6.IsEmpty ? DateTime.MinValue : m_di6.DriverDate;
			}
		}

		/// <summary>Url d'infos OEM sur le pilote</summary>
		public string DriverOemUrl
		{
			get
			{
				return m_di6.IsEmpty ? null : m_di6.pszOEMUrl; 
			}
		}

		/// <summary>Hardware ID PnP du device</summary>
		public string PnpHardwareId
		{
			get
			{
				return m_di6.IsEmpty ? null : m_di6.pszHardwareID; 
			}
		}

		/// <summary>Nom de l'imprimante (nom Windows)</summary>
		public string PrintProcessor => m_pd2?.PI2.pPrintProcessor;

		/// <summary>Vrai si l'imprimante n'existe pas</summary>
		public bool IsMissing
		{
			get
			{
				return (m_pd2 == null);
			}
		}

		/// <summary>Marque de l'imprimante (déduite du driver)</summary>
		public string Brand
		{
			get
			{
				if (m_dummy) return "renvolia";
				// The brand is guessed once from the driver name and cached in m_brand until the
				// cached properties are cleared; a missing printer reports a generic brand without
				// caching it, and dummy printers report a fixed brand.
				return (m_pd2 == null) ? "generic" : m_brand ?? (m_brand = Win32Spool.GuessPrinterBrand(this.Driver));
			}
		}

		/// <summary>Type du port (driver ?, monitor ?, process ?, FtpPortmonitor ?)</summary>
		public string Port => m_pd2 != null ? m_pd2.PI2.pPortName : "DUMMY:";

		/// <summary>Type du porte sur lequel est attaché cette imprimante</summary>
		public DevicePortType PortType => m_portType ?? (DevicePortType) (m_portType = ComputePortType());

		/// <summary>
		/// Computed once per cache period from the port name; UNKNOWN when no printer data is
		/// loaded.
		/// </summary>
		private DevicePortType ComputePortType()
		{
			if (m_pd2 == null) return DevicePortType.UNKNOWN;
			return Spool32API.GetPortType(m_pd2.PI2.pPortName);
		}

		/// <summary>Infos sur le port de l'imprimante (si applicable)</summary>
		public PortInfo GetPortInfos()
		{
			// Dummy printers have no port; for the others, the flag set below makes even a null
			// lookup result stick until Refresh clears it.
			if (m_dummy) return null;
			if (m_cachedPortInfosFlag) return m_cachedPortInfos;
			m_cachedPortInfosFlag = true;
			return m_cachedPortInfos ?? (m_cachedPortInfos = Win32Spool.GetPortInfosInternal(this.Port));
		}

		/// <summary>Description donnée à l'imprimante (Commentaire)</summary>
		public string Description => m_pd2?.PI2.pComment;

		/// <summary>Emplacement associé a l'imprimante (Location)</summary>
		public string Location => m_pd2?.PI2.pLocation;

		/// <summary>Nom de partage</summary>
		public string ShareName => m_pd2?.PI2.pShareName;

		/// <summary>Chemin UNC du partage</summary>
		public string SharePath
		{
			get
			{
				if (m_dummy) return null;
				string shareName = this.ShareName;
				if (shareName == null) return null;
				if (shareName.Length == 0) return null;
				// Builds a UNC path from the configured server DNS name, falling back to the
				// machine name, e.g. share Office on host PRT01 gives \\PRT01\Office.
				return @"\\" + Config.GetString("general/server-dns", HardwareInfo.MachineName) + @"\" + shareName;
			}
		}

		/// <summary>Fichier de séparation</summary>
		public string SeparatorFile => m_pd2?.PI2.pSepFile;

		/// <summary>Priorité</summary>
		public long Priority => m_pd2?.PI2.Priority ?? 0L;

		/// <summary>Nombre d'impressions en cours</summary>
		public int Jobs => (int) unchecked((uint) (m_pd2?.PI2.cJobs ?? 0L));

		/// <summary>Performances moyennes (PPM)</summary>
		public double AveragePPM => m_pd2?.PI2.AveragePPM ?? 0;

		/// <summary>Indique si l'imprimante est partagée</summary>
		public bool IsShared => (m_pd2 != null) && ((m_pd2.PI2.Attributes & (uint) PRINTER_ATTRIBUTE.SHARED) != 0);

		/// <summary>Indique si l'imprimante est distante</summary>
		public bool IsRemote => (m_pd2 != null) && ((m_pd2.PI2.Attributes & (uint) PRINTER_ATTRIBUTE.NETWORK) != 0);

		/// <summary>Indique si l'imprimante est cachée</summary>
		public bool IsHidden => (m_pd2 != null) && ((m_pd2.PI2.Attributes & (uint) PRINTER_ATTRIBUTE.HIDDEN) != 0);

		/// <summary>Chemin du répertoire de spool</summary>
		public string SpoolPath => m_spoolPath ?? (m_spoolPath = Spool32API.GetPrinterSpoolPath(m_name));

		/// <summary>Indique si les jobs sur cette imprimante peuvent être rejoués</summary>
		public bool CanReprint => !m_dummy;

		#region HAL Printer Status...

		/// <summary>Indique si l'imprimante manque de papier</summary>
		public bool IsPaperLow => (m_statusMaster != null) ? m_statusMaster.IsPaperLow : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.PAPER_OUT) != 0);
		/// <summary>Indique si l'imprimante est en rupture de papier</summary>
		public bool IsPaperOut => (m_statusMaster != null) ? m_statusMaster.IsPaperOut : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.PAPER_OUT) != 0);
		/// <summary>Indique si l'imprimante signale une bourrage</summary>
		public bool IsPaperJam => (m_statusMaster != null) ? m_statusMaster.IsPaperJam : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.PAPER_JAM) != 0);
		/// <summary>Indique si l'imprimante manque de toner</summary>
		public bool IsTonerLow => (m_statusMaster != null) ? m_statusMaster.IsTonerLow : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.TONER_LOW) != 0);
		/// <summary>Indique si l'imprimante est en rupture de toner</summary>
		public bool IsTonerOut => (m_statusMaster != null) ? m_statusMaster.IsTonerOut : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.NO_TONER) != 0);
		/// <summary>Indique si l'imprimante a une porte ouverte</summary>
		public bool IsDoorOpen => (m_statusMaster != null) ? m_statusMaster.IsDoorOpen : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.DOOR_OPEN) != 0);
		/// <summary>Indique si l'imprimante est occupée à un tâche spécifique</summary>
		public bool IsBusy => (m_statusMaster != null) ? m_statusMaster.IsBusy : (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.BUSY) != 0);

		/// <summary>Indique si l'imprimante est une imprimante gérée valide</summary>
		public bool IsValid
		{
			get
			{
				// Dummy printers are never valid; a printer that is not opened is refreshed first
				// so the answer reflects the spooler.
				if (m_dummy) return false;
				if (!this.IsOpened)
				{ // si l'imprimante n'est pas ouverte, il y a peu de chances que l'on puisse lire son status...
					// Takes the same instance lock as Open, so this refresh does not run alongside
					// Open's refresh.
					lock (this)
					{
						try
						{
							this.Refresh();
						}
						catch (Exception)
						{ // imprimante HS ?
							// A failed refresh turns the instance into a dummy only when no
							// printer data was ever loaded; an earlier snapshot keeps it valid.
							m_dummy = (m_pd2 == null);
						}
					}
				}
				return !m_dummy;
			}
		}

		/// <summary>Status de l'imprimante</summary>
		public HALDeviceStatus Status
		{
			get
			{
				// m_pd2 is read once into a local so a concurrent Refresh cannot swap it between
				// the checks.
				var pd2 = m_pd2;
				if (pd2 == null)
				{
					return HALDeviceStatus.Error;
				}
				// A monitor thread that crashed and is no longer running makes the status Error,
				// whatever the spooler says.
				if (!m_running && m_monitorFailed)
				{ // le thread de monitoring est mort et on a pas pu le relancer...
					return HALDeviceStatus.Error;
				}

				// A status master such as NetMon takes precedence; Unknown from it, or no master
				// at all, falls back to mapping the spooler bits with MapStatus.
				var status = ((IHALStatusMonitor) this.StatusOverride)?.Status ?? HALDeviceStatus.Unknown;
				if (status != HALDeviceStatus.Unknown) return status;

				return MapStatus(pd2.PI2.Status);
			}
		}

		/// <summary>Status actuel de l'imprimante (état vécu par l'utilisateur)</summary>
		/// <remarks>Contrairement à la propriété 'Status', lit la valeur actuelle dans le status de l'imprimante</remarks>
		public HALDeviceStatus CurrentStatus
		{
			get
			{
				var pd2 = m_pd2;
				if (pd2 == null)
				{
					return HALDeviceStatus.Error;
				}
				if (!m_running && m_monitorFailed)
				{ // le thread de monitoring est mort et on a pas pu le relancer...
					return HALDeviceStatus.Error;
				}

				// Same precedence as Status, but asks the master for CurrentStatus instead of
				// Status.
				var status = ((IHALStatusMonitor) this.StatusOverride)?.CurrentStatus ?? HALDeviceStatus.Unknown;
				if (status != HALDeviceStatus.Unknown) return status;
				return MapStatus(m_pd2.PI2.Status);
			}
		}

		/// <summary>Change le status de l'imprimante</summary>
		public void ForceStatus(HALDeviceStatus value)
		{
			// Unlike SetStatus, this replaces the whole status word with a single bit, e.g. Paused
			// sends only PAUSED and Ready sends 0; Unknown and unlisted values return without
			// calling the spooler.
			if (m_dummy) return;

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"ForceStatus({value}) on printer '{m_name}'");

			PRINTER_STATUS spoolStatus;
			switch (value)
			{
				case HALDeviceStatus.Ready: spoolStatus = 0; break;
				case HALDeviceStatus.Paused: spoolStatus = PRINTER_STATUS.PAUSED; break;
				case HALDeviceStatus.Processing: spoolStatus = PRINTER_STATUS.PRINTING; break;
				case HALDeviceStatus.Unreachable: spoolStatus = PRINTER_STATUS.OFFLINE; break;
				case HALDeviceStatus.Offline: spoolStatus = PRINTER_STATUS.NOT_AVAILABLE; break;
				case HALDeviceStatus.Error: spoolStatus = PRINTER_STATUS.ERROR; break;
				case HALDeviceStatus.WarmingUp: spoolStatus = PRINTER_STATUS.INITIALIZING; break;
				case HALDeviceStatus.PowerSave: spoolStatus = PRINTER_STATUS.POWER_SAVE; break;
				case HALDeviceStatus.Unknown:
				default: return;
			}

			IntPtr hDevice = IntPtr.Zero;

			try
			{
				// A dummy printer or a failed open yields a zero handle, which becomes an
				// InvalidOperationException before any spooler call.
				hDevice = this.OpenHandle();
				if (hDevice == IntPtr.Zero)
					throw new InvalidOperationException("Failed to open printer '" + m_name + "': NULL handle");

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "PRINTER_CONTROL.FORCE_STATUS({0})", spoolStatus.ToString());
				// SET_STATUS writes the given word as the printer status; on failure the Win32
				// error code is read at once, before the sniff log call, and carried in the
				// Win32Exception.
				if (!Spool32API.SetPrinter(hDevice, (uint)spoolStatus, PRINTER_CONTROL.SET_STATUS))
				{
					int err = Marshal.GetLastWin32Error();
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "# failed {0}", err);
					throw new Win32Exception(err, "ForceStatus/SetPrinter failed on " + m_name + ": " + KTL32.GetErrorMessage(err));
				}
			}
			finally
			{
				// Each status call closes its own handle, so no spooler handle outlives the call.
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>Change le status de l'imprimante</summary>
		public void SetStatus(HALDeviceStatus value)
		{
			// Unlike ForceStatus, this starts from the last snapshot's status and replaces only
			// the state bits listed below, keeping the others, such as paper and toner flags.
			if (m_dummy) return;

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile(string.Format("SetStatus({0}) on printer '{1}'", value, m_name));

			// La task bar remet le status a disabled quand l'imprimante n'existe pas sain il y a un problemme au driver ou le fichier inf  n'est pas bon...

			//HACKHACK: SETPRINTER n'accepte pas les status UI et NO_POWER et surment d'autres...
			
			// utiliser "ForceStatus" dans ce cas ! :)

			var status = m_pd2.PI2.Status;

			// effacer les erreurs change status
			status &= ~(
				PRINTER_STATUS.SERVER_UNKNOWN |
				PRINTER_STATUS.OFFLINE |
				PRINTER_STATUS.NOT_AVAILABLE |
				PRINTER_STATUS.ERROR |
				PRINTER_STATUS.INITIALIZING |
				PRINTER_STATUS.WARMING_UP |
				PRINTER_STATUS.PRINTING |
				PRINTER_STATUS.POWER_SAVE
			);
			// Example: a snapshot with PAPER_OUT and OFFLINE set, asked for Processing, drops
			// OFFLINE, keeps PAPER_OUT and gains PRINTING. Ready and Paused add no bit, so both
			// leave only the kept flags; Unknown and other values return without calling the
			// spooler.
			switch (value)
			{
				case HALDeviceStatus.Ready: status |= 0; break;
				case HALDeviceStatus.Paused: status |= 0; break;
				case HALDeviceStatus.Processing: status |= PRINTER_STATUS.PRINTING; break;
				case HALDeviceStatus.Unreachable: status |= PRINTER_STATUS.OFFLINE; break;
				case HALDeviceStatus.Offline: status |= PRINTER_STATUS.NOT_AVAILABLE; break;
				case HALDeviceStatus.Error: status |= PRINTER_STATUS.ERROR; break;
				case HALDeviceStatus.WarmingUp: status |= PRINTER_STATUS.INITIALIZING; break;
				case HALDeviceStatus.PowerSave: status |= PRINTER_STATUS.POWER_SAVE; break;
				default: return;
			}
			IntPtr hDevice = IntPtr.Zero;

			try
			{
				hDevice = this.OpenHandle();
				if (hDevice == IntPtr.Zero)
					throw new InvalidOperationException("Failed to open printer '" + m_name + "': NULL handle");

				if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("PRINTER_CONTROL.SET_STATUS(" + m_name + "," + status.ToString() + ")");

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetPrinter(..., {0}, PRINTER_CONTROL.SET_STATUS)", status.ToString());
				if (!Spool32API.SetPrinter(hDevice, (uint)status, PRINTER_CONTROL.SET_STATUS))
				{
					int err = Marshal.GetLastWin32Error();
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "# failed {0}", err);
					throw new Win32Exception(err, "SetStatus/SetPrinter failed on printer '" + m_name + "': " + KTL32.GetErrorMessage(err));
				}
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>Synchronise le status de l'imprimante avec un device WML</summary>
		public void SyncStatus(IHALDevice device, HALDeviceStatus value)
		{
			// Null, self and dummy targets are ignored, so a printer never syncs with itself.
			if (device == null) return;
			if (device == this) return;
			if (m_dummy) return;

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"SyncStatus({device.Name}, {value}) on printer '{m_name}' > {device.GetStatusMessage(WmlMessages.CurrentApplication.GetLanguagePack(null, false))}");

			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SyncStatus(..., {0})", value.ToString());

			// Only another Win32Printer can supply paper and toner flags; any other device is
			// logged as an internal error and skipped without throwing.
			if (!(device is Win32Printer pcDevice))
			{
				Sioux.Fatal("Internal Error: cannot sync status with incompatible printer '" + device.Name + "' (" + device.GetType().Name + ") !");
				return;
			}

			PRINTER_STATUS spoolStatus;

			switch (value)
			{
				case HALDeviceStatus.Ready: spoolStatus = 0; break;
				case HALDeviceStatus.Paused: spoolStatus = PRINTER_STATUS.PAUSED; break;
				case HALDeviceStatus.Processing: spoolStatus = PRINTER_STATUS.PRINTING; break;
				case HALDeviceStatus.Unreachable: spoolStatus = PRINTER_STATUS.OFFLINE; break;
				case HALDeviceStatus.Offline: spoolStatus = PRINTER_STATUS.NOT_AVAILABLE; break;
				case HALDeviceStatus.Error: spoolStatus = PRINTER_STATUS.ERROR; break;
				case HALDeviceStatus.WarmingUp: spoolStatus = PRINTER_STATUS.INITIALIZING; break;
				case HALDeviceStatus.PowerSave: spoolStatus = PRINTER_STATUS.POWER_SAVE; break;
				case HALDeviceStatus.Unknown:
				default: return;
			}

			// The source printer's paper, toner and door flags are added on top of the state bit,
			// e.g. Ready with a source that is out of toner sends NO_TONER alone.
			if (pcDevice.IsPaperOut) spoolStatus |= PRINTER_STATUS.PAPER_OUT;
			if (pcDevice.IsTonerLow) spoolStatus |= PRINTER_STATUS.TONER_LOW;
			if (pcDevice.IsTonerOut) spoolStatus |= PRINTER_STATUS.NO_TONER;
			if (pcDevice.IsPaperJam) spoolStatus |= PRINTER_STATUS.PAPER_JAM;
			if (pcDevice.IsDoorOpen) spoolStatus |= PRINTER_STATUS.DOOR_OPEN;

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = OpenHandle();
				if (hDevice == IntPtr.Zero) throw new InvalidOperationException("Failed to open printer '" + m_name + "': NULL handle");

				if (Sioux.IsProfile) Sioux.Profile($"PRINTER_CONTROL.SYNCH_STATUS({m_name},{spoolStatus})");

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetPrinter(..., {0}, PRINTER_CONTROL.SET_STATUS)", spoolStatus.ToString());
				if (!Spool32API.SetPrinter(hDevice, (uint)spoolStatus, PRINTER_CONTROL.SET_STATUS))
				{
					int err = Marshal.GetLastWin32Error();
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "# failed {0}", err);
					throw new Win32Exception(err, "SyncStatus/SetPrinter failed on printer '" + m_name + "': " + KTL32.GetErrorMessage(err));
				}
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>Synchronise la configuration de l'imprimante sur un autre device</summary>
		public void SyncConfig(IHALDevice withDevice)
		{
			// Copies the EMF mode and the spooler configuration of withDevice onto this printer,
			// then reloads this printer's data if anything changed.
			if (withDevice == null) return;
			if (withDevice == this) return;
			if (m_dummy) return;

			if (!(withDevice is Win32Printer pcDevice)) throw new ArgumentException("Can only synchronize config with another Win32Printer object", nameof(withDevice));

			if (Sioux.IsProfile) Sioux.Profile($"Synchronizing config from printer '{pcDevice.Name}' to '{m_name}' ...");

			bool refresh = false;

			// The EMF mode is aligned only when both printers report a known mode and the two
			// differ.
			bool? emf = withDevice.IsEMF;
			bool? shadowEmf = this.IsEMF;
			if (emf.HasValue && shadowEmf.HasValue && emf.Value != shadowEmf.Value)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Synchronizing Shadow EMF state with printer '{withDevice.Name}': {shadowEmf} => {emf}");
				}
				ChangeEmfMode(emf.Value);
				refresh = true;
			}

			// SyncPrinterData returns a negative count on failure, zero when nothing differed and
			// the number of updated keys otherwise; only a positive count or an EMF change
			// triggers Refresh.
			int count = Spool32API.SyncPrinterData(pcDevice.Name, m_name);
			if (count < 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Spooler configuration synchronization failed for printer '{m_name}' using '{pcDevice.Name}' as a template.");
			}
			else if (count > 0)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Spooler configuration has been synchronized for printer '{m_name}' ({count} key(s) updated)");
				}
				refresh = true;
			}
			else if (SiouxLog.IsProfile)
			{
				Sioux.Profile($"Spooler configuration up to date for printer '{m_name}'");
			}

			if (refresh)
			{
				this.Refresh();
			}
		}

		/// <summary>Indique s'il est possible de changer la description de l'imprimante</summary>
		public bool CanUpdateDescription
		{
			get { return !m_dummy;  }
		}

		/// <summary>Change la description (et le nom d'emplacement) de l'imprimante</summary>
		public bool UpdateDescription(string newDescription, string newLocation)
		{
			if (m_dummy) return false;

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("UpdateDescription('" + newDescription + "', '" + newLocation + "') on printer '" + m_name + "'");

			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "UpdateDescription(..., desc='{0}', loc='{1}')", newDescription, newLocation);


			bool success;
			IntPtr hDevice = IntPtr.Zero;
			try
			{
				// Preparer la structure PRINTER_INFO_2 pour accueillir la description
				hDevice = OpenHandle();
				// Works on a PRINTER_INFO_2 freshly read through this handle, not on the cached
				// snapshot, so other settings changed since the last refresh are written back as
				// the spooler has them.
				if (hDevice == IntPtr.Zero) throw new InvalidOperationException("Failed to open handle on printer '" + m_name + "' (NULL received)");

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "PRINTER_CONTROL.GET_PRINTER(0x{0})", hDevice.ToString("x"));
				PRINTER_DESC_2 pd2 = Spool32API.GetPrinter(hDevice);

				// A null argument keeps the current value, so callers can change only the
				// description or only the location.
				if (newDescription != null) pd2.PI2.pComment = newDescription;
				if (newLocation != null) pd2.PI2.pLocation = newLocation;

				pd2.PI2.pDevMode = IntPtr.Zero; //HACKHACK: on met le pointeur a NULL pour qu'il ne soit pas free() par SetPrinter !!!

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "PRINTER_CONTROL.SET_PRINTER(0x{0})", hDevice.ToString("x"));

				success = Spool32API.SetPrinter(hDevice, ref pd2.PI2);
			}
			finally
			{
				if (hDevice != IntPtr.Zero) CloseHandle(hDevice);
			}

			// Reloads the snapshot whether or not SetPrinter succeeded, so Description and
			// Location match the spooler afterwards.
			Refresh();
			return success;
		}

		/// <summary>Retourne une description humanisée de l'état de l'imprimante</summary>
		public string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			// Builds a localized message; the checks run in the order missing printer, crashed
			// monitor, the status master's own message, and only then the spooler bits.
			if (m_pd2 == null) return "Device Not Found";
			if (!m_running && m_monitorFailed)
			{ // le thread de monitoring est mort et on a pas pu le relancer...
				return "Internal Spooler Error";
			}

			IHALMonitor statusOverride = this.StatusOverride;
			string msg = null;
			if (statusOverride != null) msg = statusOverride.GetStatusMessage(wmlPack);
			if (msg != null) return msg;

			string status;

			// offline?
			string offline = null;
			string reason = null;
			string consumable = null;

			// Main state: the first matching test wins, e.g. ERROR or OFFLINE beats POWER_SAVE,
			// and when no listed bit is set the online message is used.
			if (IsStatus(PRINTER_STATUS.ERROR) || IsStatus(PRINTER_STATUS.OFFLINE))
				status = wmlPack.GetMessage("status/printer-not-available");
			else if (IsStatus(PRINTER_STATUS.POWER_SAVE))
				status = wmlPack.GetMessage("netmon.status.status-powersave");
			else if (IsStatus(PRINTER_STATUS.INITIALIZING) || IsStatus(PRINTER_STATUS.WARMING_UP))
				status = wmlPack.GetMessage("status/printer-warming-up");
			else if (IsStatus(PRINTER_STATUS.NOT_AVAILABLE))
				status = wmlPack.GetMessage("status/printer-offline");
			else if (IsStatus(PRINTER_STATUS.PAUSED))
				status = wmlPack.GetMessage("status/printer-paused");
			else if (IsStatus(PRINTER_STATUS.BUSY))
				status = wmlPack.GetMessage("status/printer-busy");
			else
				status = wmlPack.GetMessage("status/printer-online");

			// messages bloquants (paper related)
			if (IsStatus(PRINTER_STATUS.PAPER_JAM))
				offline = wmlPack.GetMessage("status/paper-jam");
			else if (IsStatus(PRINTER_STATUS.PAPER_OUT))
				offline = wmlPack.GetMessage("status/paper-out");
			else if (IsStatus(PRINTER_STATUS.MANUAL_FEED))
				offline = wmlPack.GetMessage("status/paper-manual-feed");
			else if (IsStatus(PRINTER_STATUS.PAPER_PROBLEM))
				offline = wmlPack.GetMessage("status/paper-problem");
			else if (IsStatus(PRINTER_STATUS.OUTPUT_BIN_FULL))
				offline = wmlPack.GetMessage("status/paper-bin-full");
			else if (IsStatus(PRINTER_STATUS.PAGE_PUNT))
				offline = wmlPack.GetMessage("status/paper-punt");

			// messages précisant la raison du blocage
			if (IsStatus(PRINTER_STATUS.OUT_OF_MEMORY))
				reason = wmlPack.GetMessage("status/printer-out-of-memory");
			else if (IsStatus(PRINTER_STATUS.DOOR_OPEN))
				reason = wmlPack.GetMessage("status/printer-door-open");
			else if (IsStatus(PRINTER_STATUS.USER_INTERVENTION))
				reason = wmlPack.GetMessage("status/printer-user-intervention");

			// a additionner au reste:
			if (IsStatus(PRINTER_STATUS.TONER_LOW))
				consumable = wmlPack.GetMessage("status/toner-low");
			// Tested after TONER_LOW, so a printer with both bits reports toner out.
			if (IsStatus(PRINTER_STATUS.NO_TONER))
				consumable = wmlPack.GetMessage("status/toner-out");

			// Prefixes are added reason first, then paper, then consumable, so the final order is
			// consumable, paper, reason, state; e.g. TONER_LOW and PAPER_JAM on an online printer
			// read as toner-low, paper-jam, online.
			if (reason != null) status = reason + ", " + status;
			if (offline != null) status = offline + ", " + status;
			if (consumable != null) status = consumable + ", " + status;

			return status;
		}

		/// <summary>Retourne une description humanisée detaillée de l'état de l'imprimante</summary>
		public string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			// A missing printer gets a message key ending in shadow or shared depending on the
			// queue name; otherwise only a status master can give extended text, and null means
			// there is none.
			if (m_pd2 == null) return wmlPack.FormatMessage("whiteboard/alert/cantopen" + (m_shadow ? "shadow" : "shared"), m_name, String.Empty);

			IHALMonitor statusMonitor = this.StatusOverride;
			if (statusMonitor != null) return statusMonitor.GetExtendedErrorMessage(wmlPack);

			return null;
		}

		/// <summary>Indique si l'imprimante est défini en tant qu'imprimante par défaut</summary>
		internal bool IsDefault
		{
			get { return (m_pd2 != null) && ((m_pd2.PI2.Attributes & 0x00000004u /* PRINTER_ATTRIBUTE_DEFAULT */) != 0); }
		}

		/// <summary>Indique si l'imprimante est paussée</summary>
		public bool IsPaused
		{
			get { return (m_pd2 != null) && ((m_pd2.PI2.Status & PRINTER_STATUS.PAUSED) != 0); }
		}

		/// <summary>Indique si le driver est un driver "universel"</summary>
		static bool IsUniversalDriver(string driverName)
		{
			// The tests ignore case; "generi" counts only at index 2 or later, so a driver named
			// Generic Text Only is not universal while XY Generic PCL is.
			return !String.IsNullOrEmpty(driverName) &&
				(
				driverName.IndexOf("univers", StringComparison.OrdinalIgnoreCase) >= 0
				||
				driverName.IndexOf("global", StringComparison.OrdinalIgnoreCase) >= 0
				||
				(driverName.IndexOf("generi", StringComparison.OrdinalIgnoreCase) >= 2)
				||
				(driverName.IndexOf("family", StringComparison.OrdinalIgnoreCase) >= 0));
		}

		/// <summary>Retourne la clé unique de cache utilisé pour les infos sur cette imprimante</summary>
		private string GetPrinterCapsKey()
		{
			// Reads m_pd2 without a null check, so callers need printer data already loaded.
			var pd2 = m_pd2;
			string driverName = pd2.PI2.pDriverName;
			
			// Regular drivers share cache entries across queues that use the same driver with the
			// same key DEVMODE settings.
			if (!IsUniversalDriver(driverName))
			{ // driver "normal"
				// la clé = nomDriver "+" [yRes] ["-" COLOR ["-" DEPTH ["-" DUPLEX ] ] ] 
				string key = driverName;
				// Example: driver Model PCL6 with a DEVMODE of 600 dpi, color 2, 0 bits per pixel
				// and duplex 1 gives Model PCL6-600-2-0-1; a missing DEVMODE value counts as 0,
				// and without a DEVMODE the key is the driver name alone.
				if (pd2.HasDevMode)
				{
					var dm = pd2.DevMode;
					key += "-" + (dm.YResolution ?? 0).ToString(NumberFormatInfo.InvariantInfo) + "-" + (dm.Color ?? 0).ToString() + "-" + (dm.BitsPerPixel ?? 0).ToString() + "-" + (dm.Duplex ?? 0).ToString();
				}
				return key;
			}

			// driver "universel"
			string name = m_name;
			// Universal driver keys are per queue; the " Shadow" suffix is dropped so a queue and
			// its shadow share entries, e.g. Office Shadow with driver Model Universal gives
			// Office|Model Universal.
			if (name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - " Shadow".Length);
			name += "|" + driverName;
			return name;
		}

		/// <summary>Indique si l'imprimante peut imprimer des documents couleur</summary>
		public bool? IsColorCapable
		{
			get
			{
				// Null when the printer is missing; otherwise computed once per cache period and
				// then read from m_color.
				if (m_pd2 == null) return null;
				if (!m_color.HasValue)
				{
					m_color.SetValue(ComputeColorCapableFeature());
				}
				return m_color.GetValueOrDefault();
			}
		}

		private bool ComputeColorCapableFeature()
		{
			// The spooler is only asked when no queue with the same caps key has answered before.
			string key = GetPrinterCapsKey();
			if (!s_deviceCapsColor.TryGetValue(key, out bool color))
			{
				var pd2 = m_pd2;
				color = GetDeviceHasCapability(m_name, pd2.PI2.pPortName, DeviceCapability.COLORDEVICE);

				// The driver lists override the driver's own answer: a black-listed driver is
				// forced to mono and a color-listed one to color.
				if (color)
				{ // verifier que ce n'est pas un driver noir et blanc
					if (ListManager.IsInBlackList(pd2.PI2.pDriverName)) color = false;
				}
				else
				{ // verifier si ce n'est pas un driver couleur
					if (ListManager.IsInColorList(pd2.PI2.pDriverName)) color = true;
				}

				// Stored with the indexer, so when two threads compute the same key at once, the
				// last write wins.
				s_deviceCapsColor[key] = color;
				if (Sioux.IsProfile) Sioux.Profile("Driver seems to be " + (color ? "color capable" : "mono only") + " for printer '" + m_name + "'");
			}
			return color;
		}

		/// <summary>Indique si l'imprimante peut imprimer en recto-verso</summary>
		public bool? IsDuplexCapable
		{
			get
			{
				if (m_pd2 == null) return null;
				if (!m_duplex.HasValue)
				{
					m_duplex.SetValue(ComputeDuplexCapableFeature());
				}
				return m_duplex.GetValueOrDefault();
			}
		}

		private bool ComputeDuplexCapableFeature()
		{
			// Same two-level caching as the color answer, without the driver-list corrections.
			string key = GetPrinterCapsKey();
			if (!s_deviceCapsDuplex.TryGetValue(key, out bool duplex))
			{
				duplex = GetDeviceHasCapability(m_name, m_pd2.PI2.pPortName, DeviceCapability.DUPLEX);
				s_deviceCapsDuplex[key] = duplex;
				if (Sioux.IsProfile) Sioux.Profile("Driver seems to be " + (duplex ? "duplex capable" : "simplex only") + " for printer '" + m_name + "'");
			}
			return duplex;
		}

		private static bool GetDeviceHasCapability(string name, string portName, DeviceCapability capability)
		{
			// Times the spooler query and warns when it takes more than one second, since these
			// lookups can block on the spooler.
			var sw = Stopwatch.StartNew();
			try
			{
				return Spool32API.GetDeviceHasCapability(name, portName, capability);
			}
			finally
			{
				sw.Stop();
				if (sw.Elapsed.TotalSeconds > 1.0 && Sioux.IsWarning)
				{
					Sioux.Warning($"Spooler Freeze: Windows Spooler took more than {sw.Elapsed.TotalSeconds:N1} seconds to lookup capability {capability} of device '{name}' on port '{portName}' !");
				}
			}
		}

		/// <summary>Indique si l'imprimante peut imprimer jusqu'aux format A0, A1 et A2</summary>
		public bool? IsLargeCapable
		{
			get
			{
				if (m_pd2 == null) return null;

				if (!m_large.HasValue)
				{
					m_large.SetValue(ComputeLargeCapableFeature());
				}
				return m_large.Value;
			}
		}

		private bool ComputeLargeCapableFeature()
		{
			string key = GetPrinterCapsKey();
			if (!s_deviceCapsLarge.TryGetValue(key, out bool large))
			{
				// MAXEXTENT packs the largest media size into one value: the low 16 bits and the
				// high 16 bits are each scaled by 0.01 into the two dimensions that are logged in
				// cm.
				var dwMaxExtent = GetDeviceCapabilityValue(m_name, m_pd2.PI2.pPortName, DeviceCapability.MAXEXTENT);
				float maxX = 1e-2f * (dwMaxExtent & ushort.MaxValue);
				float maxY = 1e-2f * ((dwMaxExtent >> 16) & ushort.MaxValue);
				// Worked example: 29.7 x 42 cm gives 1247.4 / 623.7 = 2.0, which passes the 1.92
				// threshold; 21 x 29.7 cm gives 1.0, which does not.
				float area = maxX * maxY / 623.7f; // A3 surface

				// A zero area, when either dimension is reported as zero, also counts as large.
				large = (area == 0) || area >= 1.920f;

				s_deviceCapsLarge[key] = large;
				if (Sioux.IsProfile) Sioux.Profile($"Maximum advertized media size for printer '{m_name}' seems to be {maxX} x {maxY} cm");
			}
			return large;
		}

		private static uint GetDeviceCapabilityValue(string name, string portName, DeviceCapability capability)
		{
			// Same one-second spooler freeze warning as GetDeviceHasCapability, for capabilities
			// that return a number.
			var sw = Stopwatch.StartNew();
			try
			{
                return Spool32API.GetDeviceCapabilityValue(name, portName, capability);
            }
			finally
            {
				sw.Stop();
				if (sw.Elapsed.TotalSeconds > 1.0 && Sioux.IsWarning)
                {
					Sioux.Warning($"Spooler Freeze: Windows Spooler took more than {sw.Elapsed.TotalSeconds:N1} seconds to lookup capability {capability} of device '{name}' on port '{portName}' !");
				}
			}
		}

		/// <summary>Indique si l'imprimante est une plotter</summary>
		public bool? IsPlotter
		{
			get
			{
				// Answers true or null, never false, so a driver missing from the plotter list
				// leaves the question open.
				return (ListManager.IsPlotterDevice(this.Brand, this.Driver)) ? true : null;
			}
		}

		/// <summary>Indique si l'imprimante est une imprimante multifonction</summary>
		public bool? IsMfp
		{
			get
			{
				// Same true-or-null answer as IsPlotter, from the MFP list.
				return (ListManager.IsMfpDevice(this.Brand, this.Driver)) ? true : null;
			}
		}

		#endregion

		#endregion

		#endregion

		#region Private Helpers...

		/// <summary>
		/// Loads PRINTER_INFO_2 for Refresh with full access and probe set, so a printer that is
		/// not found is reported at info level rather than as a warning before the exception
		/// propagates.
		/// </summary>
		private PRINTER_DESC_2 GetPrinter()
		{
			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle(IntPtr.Zero, 0x000F000C /* PRINTER_ALL_ACCESS */, true);
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "GetPrinter(0x{0}, PRINTER_INFO_2)", hDevice.ToString("x"));
				return Spool32API.GetPrinter(hDevice);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Fixed driver description for dummy printers, so the driver getters return values instead
		/// of null.
		/// </summary>
		private static DRIVER_INFO_6 GetDummyPrinterDriver()
		{
			return new DRIVER_INFO_6
			{
				pName = "DUMMY",
				cVersion = 3,
				pEnvironment = "Windows x64",
				pMonitorName = "DUMMY",
				pszMfgName = "Renvolia",
				pszProvider = "Renvolia",
				dwlDriverVersion = 0x100000000002AUL
			};
		}

		/// <summary>
		/// Writes straight into the caller's field, so m_di6 is already emptied when a failing
		/// OpenHandle or GetDriver throws.
		/// </summary>
		private void GetPrinterDriver(out DRIVER_INFO_6 di6)
		{
			di6 = new DRIVER_INFO_6();

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle();
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "GetDriver(0x{0}, DRIVER_INFO_6)", hDevice.ToString("x"));

				Spool32API.GetDriver(hDevice, out di6);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// DRIVER_INFO_8 variant of the same open, read and close sequence.
		/// </summary>
		private void GetPrinterDriver(out DRIVER_INFO_8 di8)
		{
			di8 = new DRIVER_INFO_8();

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle();
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "GetDriver(0x{0}, DRIVER_INFO_8)", hDevice.ToString("x"));

				Spool32API.GetDriver(hDevice, out di8);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}


		#endregion

		#region Private Helpers...

		/// <summary>
		/// Reloads PRINTER_INFO_2 for a non-dummy printer; the port info cache is dropped on every
		/// call, but the capability caches only when the driver name, driver version, port or print
		/// processor changed.
		/// </summary>
		public void Refresh()
		{
			m_dirty = false;
			if (!m_dummy)
			{
				// Captured before the reload so the comparison below can detect a driver or port
				// swap.
				var oldName = Driver;
				var oldVersion = DriverVersion;
				var oldPort = Port;
				var printProcess = PrintProcessor;
				// GetPrinter throws when the printer cannot be opened, leaving the previous
				// snapshot and caches untouched.
				m_pd2 = GetPrinter();
				m_cachedPortInfos = null;
				m_cachedPortInfosFlag = false;
				if (Driver != oldName || Port != oldPort || DriverVersion != oldVersion || PrintProcessor != printProcess)
				{
					ClearCachedComputedProperties();
				}
			}
		}

		/// <summary>
		/// Reads PRINTER_INFO_2 with only PRINTER_ACCESS_USE and clears all computed caches
		/// unconditionally, unlike Refresh, which clears them only on a driver or port change.
		/// </summary>
		public void ReadConfig()
		{
			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle(IntPtr.Zero, 0x00000008 /* PRINTER_ACCESS_USE: minimum requis pour lire les données de configuration*/, false);
				// Dummy printers get a zero handle here and so fail with ArgumentException.
				if (hDevice == IntPtr.Zero) throw new ArgumentException("Failed to read config for " + m_name);
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "ReadConfig(0x{0}, PRINTER_INFO_2)", hDevice.ToString("x"));

				m_pd2 = Spool32API.GetPrinter(hDevice);

				ClearCachedComputedProperties();
				m_dirty = false;
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}

		}

		/// <summary>
		/// Requires an opened printer; beyond that it only clears the dirty flag.
		/// </summary>
		public void Update()
		{
			if (!this.IsOpened)
				throw new InvalidOperationException("Win32Printer must be opened");
			if (!m_dirty)
				return;

			m_dirty = false;
		}

		/// <summary>
		/// Loads printer data and driver info under the instance lock and then marks the printer
		/// opened; a failing Refresh throws before m_opened is set.
		/// </summary>
		public void Open()
		{
			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "Opening printer");

			lock (this)
			{
				this.Refresh();

				if (m_dummy)
				{
					m_di6 = GetDummyPrinterDriver();
				}
				else
				{
					GetPrinterDriver(out m_di6);
				}
				m_opened = true;
			}
		}

		/// <summary>
		/// Lets the owner supply driver info it already has, without a spooler call.
		/// </summary>
		internal void SetPrinterDriver(ref DRIVER_INFO_6 di6)
		{
			m_di6 = di6;
		}

		#endregion

		#region Event Notification...

		/// <summary>
		/// Can be called again to renew the registration: the old handles are closed first, then a
		/// new printer handle is opened and registered for all change kinds with explicit job and
		/// printer field lists.
		/// </summary>
		private void MonitorUp(bool quiet)
		{
			lock (this)
			{
				if (!quiet && Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
					Sioux.Debug("Monitor UP for printer '" + m_name + "'");

				if (m_hMonitor != IntPtr.Zero)
					MonitorDown(quiet);

				// il faut ouvrir un nouveau handle pour avoir les droits requis...
				m_hMonHandle = OpenHandle();

				if (!quiet && Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
				{ // done...
					Sioux.Debug("Monitoring printer '" + m_name + "' with handle 0x" + m_hMonHandle.ToString("x"));
				}

				// The option structures live on the stack and are only handed to
				// FindFirstPrinterChangeNotification inside this block.
				unsafe
				{

					#region PRINTER_NOTIFY_OPTIONS & PRINTER_NOTIFY_OPTIONS_TYPE...

					// PRINTER_NOTIFY_OPTIONS
					PRINTER_NOTIFY_OPTIONS_TYPE* pOptionType = stackalloc PRINTER_NOTIFY_OPTIONS_TYPE[2];

					// JOB_NOTIFY_FIELD
					ushort* pJobFields = stackalloc ushort[4];
					pJobFields[0] = (ushort) JOB_NOTIFY_FIELD.PRINTER_NAME;    // MANDATORY
					pJobFields[1] = (ushort) JOB_NOTIFY_FIELD.STATUS;          // MANDATORY
					// Shadow queues watch BYTES_PRINTED and other queues TOTAL_BYTES, together
					// with the printer name, status and document fields.
					pJobFields[2] = (ushort) (m_shadow ? JOB_NOTIFY_FIELD.BYTES_PRINTED : JOB_NOTIFY_FIELD.TOTAL_BYTES);
					pJobFields[3] = (ushort) JOB_NOTIFY_FIELD.DOCUMENT;        // MANDATORY
					pOptionType[0] = new PRINTER_NOTIFY_OPTIONS_TYPE
					{
						Type = 1, // JOB_NOTIFY_TYPE
						Count = 4,
						pFields = pJobFields
					};

					// PRINTER_NOTIFY_FIELD
					ushort* pPrinterFields = stackalloc ushort[7];
					// Printer fields requested: status plus driver, port, comment, location,
					// DEVMODE and parameters, which ProcessPrinterNotification turns into status
					// and configuration events.
					pPrinterFields[0] = (ushort) PRINTER_NOTIFY_FIELD.STATUS;
					pPrinterFields[1] = (ushort) PRINTER_NOTIFY_FIELD.DRIVER_NAME;    // MANDATORY
					pPrinterFields[2] = (ushort) PRINTER_NOTIFY_FIELD.PORT_NAME;      // MANDATORY
					pPrinterFields[3] = (ushort) PRINTER_NOTIFY_FIELD.COMMENT;
					pPrinterFields[4] = (ushort) PRINTER_NOTIFY_FIELD.LOCATION;
					pPrinterFields[5] = (ushort) PRINTER_NOTIFY_FIELD.DEVMODE;
					pPrinterFields[6] = (ushort) PRINTER_NOTIFY_FIELD.PARAMETERS;
					pOptionType[1] = new PRINTER_NOTIFY_OPTIONS_TYPE
					{
						Type = 0, // PRINTER_NOTIFY_TYPE
						Count = 7,
						pFields = pPrinterFields
					};

					var optType = new PRINTER_NOTIFY_OPTIONS()
					{
						Version = 2,
						Count = 2,
						pTypes = pOptionType
					};

					#endregion

					// When passing JOB_NOTIFY_TYPE or PRINTER_NOTIFY_TYPE, make also sure to set the PRINTER_CHANGE_ADD_JOB 
					// and PRINTER_CHANGE_DELETE_JOB flags in the Flags member.
					var flags = PRINTER_CHANGE.ALL; // notifier tout ca simplifie beaucoup les choses!

					// The returned handle is signaled when a change occurs; Monitor waits on it
					// and reads the details with FindNextPrinterChangeNotification.
					m_hMonitor = Spool32API.SafeNativeMethods.FindFirstPrinterChangeNotification(m_hMonHandle, flags, 0, &optType);
					//WARN: un resultat=0 peut indiquer un probleme de serveur Spool32 qui crash, mais pas qu'il n'y aite pas le droit de faire le call!
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "FindFirstPrinterChangeNotification(0x{0}) => 0x{1}", m_hMonHandle.ToString("x"), m_hMonitor.ToString("x"));
				}

				if (!quiet && Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
				{
					Sioux.Debug("Monitoring printer '" + m_name + "' with event handle 0x" + m_hMonitor.ToString("x"));
				}

			}
		}

		/// <summary>
		/// Closes the notification handle, then the printer handle it was created from, and zeroes
		/// both, so repeated calls do nothing more.
		/// </summary>
		private void MonitorDown(bool quiet)
		{
			lock (this)
			{

				if (m_hMonitor != IntPtr.Zero)
				{
					if (!quiet && Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
						Sioux.Debug("Monitor DOWN m_hMonitor 0x" + m_hMonitor.ToString("x") + " for printer '" + m_name + "'");

					// liberer le changehandle
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "FindClosePrinterChangeNotification(0x{0})", m_hMonitor.ToString("x"));
					// A rejected close outside a machine shutdown is treated as a spooler crash
					// and raised through SpoolerCrashed.
					if (!Spool32API.SafeNativeMethods.FindClosePrinterChangeNotification(m_hMonitor))
					{
						if (!HardwareInfo.ComputerShutdownStarted)
						{
							int err = Marshal.GetLastWin32Error();
							if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "# failed {0}", err);
							Sioux.Warning("The previous handle 0x" + m_hMonitor.ToString("x") + " on printer '" + m_name + "' was rejected by the spooler... This is certainly due to an undetected spooler crash!!!!");

							m_spoolerCrashedHandler?.Invoke(this, m_name);
						}
					}

					m_hMonitor = IntPtr.Zero;
				}

				if (m_hMonHandle != IntPtr.Zero)
				{
					if (!quiet && Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
						Sioux.Debug("Monitor DOWN m_hMonHandle 0x" + m_hMonHandle.ToString("x") + " for printer '" + m_name + "'");
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "CloseHandle(0x{0})", m_hMonHandle.ToString("x"));
					CloseHandle(m_hMonHandle);
					m_hMonHandle = IntPtr.Zero;
				}


			}
		}
		#endregion

		#region HALPrinter methods...

		/// <summary>
		/// Stops the monitor thread and the notification handles and marks the printer closed; the
		/// static capability caches are left as they are.
		/// </summary>
		public void Close()
		{
			// Logs a closing line, then drops the sniff writer reference.
			if (m_sniffLogWriter != null)
			{
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "Closing device");
				m_sniffLogWriter = null;
			}

			lock (this)
			{
				var thread = m_thread;
				// Only a thread that is still alive is aborted; Join waits up to 10 seconds, and a
				// timeout is logged, not thrown.
				if (thread != null && thread.ThreadState != System.Threading.ThreadState.Stopped)
				{ // tenter de fermer proprement
					if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents) Sioux.Debug("Waiting for the monitor thread " + m_name + " to shut down...");

					m_mustStop = true;
					try
					{
						thread.Abort();
						if (!thread.Join(TimeSpan.FromSeconds(10)))
						{
							Sioux.Error("Failed to kill monitoring thread after 10 sec while closing printer '" + m_name + "' !");
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{ }
					m_thread = null;
					m_running = false;
				}

				// Runs after the thread has stopped or the wait has given up, and closes both
				// monitoring handles.
				MonitorDown(false);
				
				if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents) Sioux.Debug("Printer '" + m_name + "' closed");
			}
			m_dirty = false;
			m_opened = false;
		}

		/// <summary>
		/// Reads the emf-enabled setting below the queue path and passes it, with the spooler-wide
		/// default, to GetAutoPropertyValue; a null result makes Init leave the EMF mode alone.
		/// </summary>
		private static bool? GetEmfDesiredMode(string xpath)
		{
			string val = Config.GetString(xpath + "/queue-config/win32/emf-enabled", null);
			return Win32Spool.GetAutoPropertyValue(val, Win32Spool.DefaultEmfDesiredMode());
		}

		/// <summary>
		/// Same lookup for the csr-enabled setting and its spooler-wide default.
		/// </summary>
		private static bool? GetCsrDesiredMode(string xpath)
		{
			string val = Config.GetString(xpath + "/queue-config/win32/csr-enabled", null);
			return Win32Spool.GetAutoPropertyValue(val, Win32Spool.DefaultCsrDesiredMode());
		}

		/// <summary>
		/// Applies configuration to the queue: drops this printer's cached capabilities, aligns the
		/// EMF and CSR modes with the settings, warns about kernel-mode drivers and registers the
		/// spool directory with SHDManager when enabled. ClearLocalCache reads m_pd2, so printer
		/// data must be loaded first.
		/// </summary>
		public void Init(string xpath)
		{
			if (m_dummy) return;

			ClearLocalCache();

			#region -- EMF Mode --

			// Nothing changes unless both the desired and the current EMF mode are known.
			bool? emf = GetEmfDesiredMode(xpath);
			bool? isEmf = this.IsEMF;
			if (isEmf != null && emf != null)
			{
				if (emf.Value)
				{
					if (!isEmf.Value)
					{ // activer l'EMF (file d'attente vide requise)
						try
						{
							ChangeEmfMode(true);
							// The refresh gives the current job count, which decides between an
							// info message and a warning about pending jobs.
							Refresh();
							if (Jobs == 0)
							{
								if (Sioux.IsInfo) Sioux.Info($"The EMF mode has been ENABLED on printer '{m_name}'");
							}
							else
							{ // file d'attente non vide!!!
								if (Sioux.IsWarning) Sioux.Warning(string.Format("The EMF mode has been ENABLED on printer '{0}' with {1:N0} pending job(s). Existing documents MAY become corrupted!", m_name, Jobs));
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (Sioux.IsWarning) Sioux.Warning($"Failed to enable EMF mode on printer '{m_name}'", e);
						}
					}
				}
				else
				{ // disable EMF
					if (isEmf.Value)
					{ // desactiver l'EMF (file d'attente vide requise)
						try
						{
							if (Sioux.IsInfo) Sioux.Info($"Disabling EMF on printer '{m_name}'");
							ChangeEmfMode(false);
							Refresh();
							if (Jobs == 0)
							{
								if (Sioux.IsInfo) Sioux.Info($"The EMF mode has been DISABLED on printer '{m_name}'");
							}
							else
							{ // file d'attente non vide!!!
								if (Sioux.IsWarning) Sioux.Warning(string.Format("The EMF mode has been DISABLED on printer '{0}' with {1:N0} pending job(s). Existing documents MAY become corrupted!", m_name, Jobs));
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							Sioux.Warning($"Failed to disable EMF mode on printer '{m_name}'", e);
						}
					}
				}
			}
			#endregion

			#region -- CSR Mode --

			// CSR is only managed on shared, non-shadow queues and when Win32Spool reports it as
			// supported.
			if (Win32Spool.IsCSRSupported && this.IsShared && !m_shadow)
			{
				bool? csr = GetCsrDesiredMode(xpath);
				bool? isCsr = this.IsCSR;
				if (isCsr != null && csr != null)
				{
					if (csr.Value)
					{
						if (isCsr.Value == false)
						{ // activer le CSR
							try
							{
								// ChangeCsrMode clears the CSR caches even when it throws, so the
								// next IsCSR read asks the spooler again.
								ChangeCsrMode(EMFDespoolingSetting.ClientSideRendering);
								if (Sioux.IsInfo) Sioux.Info($"Client Side Rendering has been selected on printer '{m_name}' (CSR on)");
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning($"Failed to enable CSR mode on printer '{m_name}'", e);
							}
						}
					}
					else
					{ // désactiver le CSR
						if (isCsr.Value)
						{
							try
							{
								ChangeCsrMode(EMFDespoolingSetting.ServerSideRendering);
								if (Sioux.IsInfo) Sioux.Info($"Server Side Rendering has been selected on printer '{m_name}' (CSR off)");
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning($"Failed to disable CSR mode on printer '{m_name}'", e);
							}
						}
					}
				}
			}

			#endregion

			#region -- KernelMode --

			// vérifier si l'imprimante utilise un driver kernel
			if (IsKernelMode)
			{
				// écrire un warning pour ne pas oublier de changer le driver !!!
				string warn = $"The printer '{m_name}' is using a kernel mode driver '{this.Driver}' (v{this.DriverVersion}, {this.DriverDate:yyyy-MM-dd})! You should update to a user mode driver, or one compatible with Windows 2003 Server";

				// Sent to both the log and the event log, so the warning also shows outside the
				// service logs.
				Sioux.Warning(warn);
				Sioux.EventLog(warn, EventLogEntryType.Warning);

			}
			#endregion

			if (Win32Spool.IsSHDManagerEnabled && Win32Spool.SHDManager != null)
            {
				Win32Spool.SHDManager.AddPath(Spool32API.GetPrinterSpoolPath(m_name));
			}
		}

		public bool IsOpened
		{
			get { return m_opened; }
		}

		/// <summary>
		/// Requires Open; a dummy printer returns null, and a failed enumeration also returns null
		/// rather than an empty array.
		/// </summary>
		public IHALJob[] EnumJobs()
		{
			if (!this.IsOpened)
				throw new InvalidOperationException("Win32Printer must be opened");

			if (m_dummy) return null;

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle();

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "EnumJobs(0x{0})", hDevice.ToString("x"));
				var fullJobDescs = Spool32API.EnumJobs(hDevice, 0, int.MaxValue);
				if (fullJobDescs == null)
				{
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "# job enumeration failed");
					return null;
				}

				// updater le counter cJobs
				if (m_pd2 != null) m_pd2.PI2.cJobs = (uint) fullJobDescs.Length;

				// The cached cJobs count has just been set from the enumeration. With no jobs the
				// shared empty array is returned; a null entry from the spooler leaves a null slot
				// in the result, so callers must check each element.
				IHALJob[] jobs = s_noJobs;
				if (fullJobDescs.Length > 0)
				{
					jobs = new IHALJob[fullJobDescs.Length];
					for (int i = 0; i < fullJobDescs.Length; i++)
					{
						JOB_DESC_2 jd2 = fullJobDescs[i];
						if (jd2 != null)
							jobs[i] = new Win32Job(this, jd2);
						else
							Sioux.Warning($"Failed to get job #{i} / {fullJobDescs.Length}... skipping!");
					}
				}

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "> found {0} jobs", jobs.Length);
				return jobs;
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		public IHALJob GetJob(string id)
		{
			if (!this.IsOpened)
				throw new InvalidOperationException("Win32Printer must be opened");

			// A non-numeric id converts to -1 and is rejected along with zero and negatives, e.g.
			// "12" reads job 12 while "abc" throws.
			int jobId = StringConverters.ToInt32(id, -1);
			if (jobId <= 0)
				throw new InvalidOperationException("Printer[" + Id + "] Cannot retrieve job[" + id + "], invalid Id format (expecting int)");

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = this.OpenHandle();

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "GetJob(0x{0}, {1}, JOB_INFO_2)", hDevice.ToString("x"), jobId);

				// A job that no longer exists returns null instead of throwing.
				var jd2 = Spool32API.GetJob(hDevice, jobId);
				if (jd2 == null)
				{
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "> not_found");
					return null;
				}

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "> found; Status: {0}", jd2.JI2.Status);
				return new Win32Job(this, jd2);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Explicit no-op: this printer does not purge its queue through the HAL interface.
		/// </summary>
		void IHALDevice.NukeAllJobs()
		{
		}

		public IHALJob MoveJob(IHALJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (!(job is Win32Job win32Job))
				throw new ArgumentException("Object type 'Win32Job' expected!", nameof(job));

			// refresher le job pour etre sur qu'il est à jour...
			win32Job.Refresh();

			// The source job was just refreshed so CopyJob sees its current spool file; delete set
			// to true moves the file, and a null title keeps the original one.
			return CopyJob(win32Job, null, true);
		}
		
		/// <summary>
		/// Same as MoveJob, but with delete false, so the spool file is copied and the source job
		/// stays in place.
		/// </summary>
		public IHALJob CloneJob(IHALJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (!(job is Win32Job win32Job))
				throw new ArgumentException("Object type 'Win32Job' expected!", nameof(job));

			win32Job.Refresh();

			return CopyJob(win32Job, null, false);
		}

		/// <summary>Ressucite un objet job à partir d'un état serialisé</summary>
		public IHALJob RespawnJob(IHALArchive archive, string xml)
		{
			// Locks the archive, so two respawns from the same archive do not interleave.
			lock (archive)
			{
				return InternalRespawnJob(archive, xml);
			}
		}

		/// <summary>
		/// Recreates a job in this queue from an archive: deserializes the saved JOB_INFO_2,
		/// DEVMODE and driver private data, opens the queue with that DEVMODE, adds a paused job,
		/// writes the archived spool data into its file, restores the saved job info and schedules
		/// the job.
		/// </summary>
		private IHALJob InternalRespawnJob(IHALArchive archive, string xml)
		{

			IntPtr hDevice = IntPtr.Zero;
			IntPtr pDevMode = IntPtr.Zero;
			IntPtr pNewJobDesc = IntPtr.Zero;

			try
			{

				#region Charger les metas (JOB_INFO_2, DEVMODE) depuis la chaine serialisée..

				Win32JobMetas metas;
				XmlSerializer ser = Win32Job.Serializer;
				using (StringReader sr = new StringReader(xml))
				{
					metas = (Win32JobMetas) ser.Deserialize(sr);
				}

				var ji2 = metas.JOB_INFO_2;

				var devMode = metas.DEVMODE;
				// Missing private data is treated as an empty array, so the copy below writes
				// nothing.
				byte[] privData = metas.PRIVDATA ?? Array.Empty<byte>();

				// The archive's title and page count replace the saved values, and the printed
				// page count restarts at zero.
				ji2.pDocument = archive.Title;
				ji2.pPrinterName = m_name;
				ji2.PagesPrinted = 0; // 100% pages non imprimées
				ji2.TotalPages = (int) archive.Pages;

				#endregion

				#region Copie en mémoire non initialisée le DEVMODE non + PRIVDATA non + SecurityDescriptor...

				// One buffer holds the DEVMODE followed by the private data, sized from dmSize
				// plus the data length and aligned on 4096.
				int extraBytes = Renvolia.Memory.BitHelpers.Align(devMode.dmSize + privData.Length, /* PageSize */ 4096);   // note: dmDriverExtra intégré dans DEVMODE::dmSize !!!

				pDevMode = Marshal.AllocHGlobal(extraBytes);

				Marshal.StructureToPtr(devMode, pDevMode, false/*ne pas free l'objet original*/);
				// The private data is copied right after the dmSize bytes of the marshaled
				// DEVMODE.
				Marshal.Copy(privData, 0, new IntPtr(pDevMode.ToInt64() + devMode.dmSize), privData.Length);

				#endregion

				#region Ouvrir le handle du device destination...

				// The archived DEVMODE is passed as the default DEVMODE of the handle used to add
				// the job.
				PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS();
				pd.DesiredAccess = 0x000F000C; // PRINTER_ALL_ACCESS
				pd.pDatatype = "RAW";
				pd.pDevMode = pDevMode;

				if (!Spool32API.SafeNativeMethods.OpenPrinter(m_name, ref hDevice, ref pd))
				{
					int err = Marshal.GetLastWin32Error();
					throw new InvalidOperationException("Failed to open destination printer '" + m_name + "': " + KTL32.GetErrorMessage(err));
				}

				#endregion

				#region Creer un nouveau fichier...

				// AddJob + copie + set Info + SetJob:
				// https://help.waterfieldtech.com/doc?id=knowledgebase-faq-zebra_drivers-recreate_zebra_job_windows
				// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145253(v=vs.85).aspx

				var addJobInfo = Spool32API.AddJob(hDevice);
				// "recreate_job: Sending PRINTER_CONTROL_PAUSE"
				if (!Spool32API.SetJob(hDevice, addJobInfo.JobId, JOB_CONTROL.PAUSE))
				{ // HACKHACK: probablement sans impact en mode non pausé...
					// Pausing keeps the spooler from starting the job while its file is still
					// being written; a failure is only logged.
					Sioux.Warning($"Failed to pause new Job[{addJobInfo.JobId}] on printer '{m_name}' : {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
				}

				// Copies the archive stream into the spool file path returned by AddJob, creating
				// or overwriting that file.
				using (Stream src = archive.GetInputStream())
				{
					using (FileStream dst = new FileStream(addJobInfo.Path, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024))
					{
						src.CopyTo(dst);
					}
				}

				#endregion

				#region Remplacer les infos du JobInfo2 par défaut de l'imprimante...

				int cbNeededJobInfo;
				// Two-call pattern: the first GetJob, with no buffer, only reports the size needed
				// for JOB_INFO_2.
				Spool32API.SafeNativeMethods.GetJob(hDevice, addJobInfo.JobId, 2 /* JOB_INFO_2 */, IntPtr.Zero, 0, out cbNeededJobInfo);
				extraBytes = BitHelpers.Align(cbNeededJobInfo, /* PageSize */ 4096);
				pNewJobDesc = Marshal.AllocHGlobal(extraBytes);
				if (!Spool32API.SafeNativeMethods.GetJob(hDevice, addJobInfo.JobId, 2 /* JOB_INFO_2 */, pNewJobDesc, cbNeededJobInfo, out cbNeededJobInfo))
				{
					int err = Marshal.GetLastWin32Error();
					// The written spool file is deleted before throwing.
					File.Delete(addJobInfo.Path);
					throw new InvalidOperationException($"Failed to get new Job[{addJobInfo.JobId}]'s info on printer '{m_name}': {KTL32.GetErrorMessage(err)}");
				}

				// Starts from the new job's own info and copies over the saved identity fields, so
				// status, times and DEVMODE stay those of the new job.
				var ji2New = (JOB_INFO_2) Marshal.PtrToStructure(pNewJobDesc, typeof(JOB_INFO_2));
				ji2New.pDocument = ji2.pDocument;
				// An empty saved title is replaced by a name built from the OEM name and the new
				// job id.
				if (ji2New.pDocument.Length == 0)
				{
					ji2New.pDocument = Oem.Norrinia.Name + " Job #" + addJobInfo.JobId;
				}
				ji2New.pMachineName = ji2.pMachineName;
				ji2New.pUserName = ji2.pUserName;
				ji2New.pNotifyName = ji2.pNotifyName;
				ji2New.Submitted = ji2.Submitted;
				ji2New.pDatatype = ji2.pDatatype;
				ji2New.pPrintProcessor = ji2.pPrintProcessor;
				ji2New.pDriverName = ji2.pDriverName;
				ji2New.pParameters = ji2.pParameters;
				ji2New.TotalPages = ji2.TotalPages;
				ji2New.PagesPrinted = 0;
				ji2New.Priority = ji2.Priority;
				/* ignore:
				 * 
				 *  UINT Status; Printing status of job.
				 *  UINT StartTime; Earliest time when job can be printed.
				 *  UINT UntilTime; Latest time when job can be printed.
				 *  
				 * important mais ignoré car corrompu dans le nouveau job:
				 * 
				 *  PDEVMODE pDevMode; Device-specific data.
				 *  
				 */

				// SetJob avec les infos du job d'origine
				if (!Spool32API.SetJob(hDevice, addJobInfo.JobId, ref ji2New))
				{ // metajob corrompu dans la nouvelle file!!! annuler tout!
					Sioux.Warning($"Failed to set new Job[{addJobInfo.JobId}]'s info on printer '{m_name}': {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
				}

				#endregion

				#region Resume le job spoolé (et files...) en lui envoyant un "SetJob(..., PRINTER_CONTROL_RESUME)"...

				// ScheduleJob tells the spooler that the file added with AddJob is complete and
				// may be printed; a failure deletes the file and throws.
				if (!Spool32API.ScheduleJob(hDevice, addJobInfo.JobId))
				{
					int err = Marshal.GetLastWin32Error();
					File.Delete(addJobInfo.Path);
					throw new InvalidOperationException($"Failed to set new Job[{addJobInfo.JobId}]'s info on printer '{m_name}' : {KTL32.GetErrorMessage(err)}");
				}
				#endregion

				#region Retourner un nouveau Win32Job...

				// Refresh loads the new job's spooler data; unlike in CopyJob, a failure here
				// propagates to the caller.
				Win32Job jobCopy = new Win32Job(this, addJobInfo);

				jobCopy.Refresh();

				return jobCopy;

				#endregion
			}
			finally
			{
				// Frees both unmanaged buffers and closes the queue handle on every path, success
				// or exception.
				if (pDevMode != IntPtr.Zero) Marshal.FreeHGlobal(pDevMode);
				if (pNewJobDesc != IntPtr.Zero) Marshal.FreeHGlobal(pNewJobDesc);

				if (hDevice != IntPtr.Zero) Spool32API.ClosePrinterHandle(hDevice);
			}
		}

		/// <summary>
		/// Copies or moves the spool file of job into a new job on this queue: reads the source
		/// JOB_INFO_2, opens this queue with the source DEVMODE, adds and pauses a new job, moves
		/// or copies the file, restores the title and identity fields and schedules the job. Later
		/// failures move the file back on a move or delete the copy, then throw.
		/// </summary>
		internal IHALJob CopyJob(Win32Job job, string title, bool delete)
		{
			Contract.NotNull(job, nameof(job));
			IntPtr hSrcDevice = IntPtr.Zero;
			IntPtr hDstDevice = IntPtr.Zero;
			IntPtr pNewJobDesc = IntPtr.Zero;

			if (job.Printer == null)
				throw new ArgumentException("job.Printer == NULL !", nameof(job));

			try
			{

				#region -- Lire les metadata des jobs depuis l'original

				// The source queue is opened with only PRINTER_ACCESS_USE, since it is only read.
				PRINTER_DEFAULTS pdSrc = new PRINTER_DEFAULTS();
				pdSrc.DesiredAccess = 0x00000008; // PRINTER_ACCESS_USE
				pdSrc.pDatatype = "RAW";
				pdSrc.pDevMode = IntPtr.Zero; /* device par defaut */

				if (!Spool32API.SafeNativeMethods.OpenPrinter(job.Printer.Name, ref hSrcDevice, ref pdSrc))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, $"Failed to open handle of source printer '{job.Printer.Name}' : {KTL32.GetErrorMessage(err)}");
				}

				int cbNeeded;
				// The first call only reports the JOB_INFO_2 size; the buffer stays allocated
				// until the outer finally because jobInfo2.pDevMode points into it when the
				// destination is opened.
				Spool32API.SafeNativeMethods.GetJob(hSrcDevice, job.JobId, 2 /* JOB_INFO_2 */, IntPtr.Zero, 0, out cbNeeded);
				int extraBytes = BitHelpers.Align(cbNeeded, /* PageSize */ 4096);
				pNewJobDesc = Marshal.AllocHGlobal(extraBytes);

				if (!Spool32API.SafeNativeMethods.GetJob(hSrcDevice, job.JobId, 2 /* JOB_INFO_2 */, pNewJobDesc, cbNeeded, out cbNeeded))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, $"Failed to get source Job[{job.Id}]'s info: {KTL32.GetErrorMessage(err)}");
				}

				// cast pour acceder aux champs...
				var jobInfo2 = (JOB_INFO_2) Marshal.PtrToStructure(pNewJobDesc, typeof(JOB_INFO_2));
				#endregion

				#region -- Ouvrir le handle du device destination

				PRINTER_DEFAULTS pdDest = new PRINTER_DEFAULTS();
				pdDest.DesiredAccess = 0x000F000C; // PRINTER_ALL_ACCESS
				pdDest.pDatatype = "RAW";
				// The destination is opened with the source job's DEVMODE as its default.
				pdDest.pDevMode = jobInfo2.pDevMode;

				if (!Spool32API.SafeNativeMethods.OpenPrinter(m_name, ref hDstDevice, ref pdDest))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, $"Failed to open handle of destination printer '{m_name}' : {KTL32.GetErrorMessage(err)}");
				}

				#endregion

				#region -- Créer un nouveau job dans la file destination

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "AddJob(0x{0})", hDstDevice.ToString("x"));
				var addJobInfo = Spool32API.AddJob(hDstDevice);
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "> new job {0} with path {1}", addJobInfo.JobId, addJobInfo.Path);

				// Rejects paths shorter than 5 characters or without a colon at index 1, e.g.
				// C:\Windows\... passes while :\Windows\... throws before any file is touched.
				if (addJobInfo.Path == null || addJobInfo.Path.Length < 5 || addJobInfo.Path[1] != ':')
				{ // Correction empirique pour les drivers HP universaux qui renvoient des paths foireux du genre ":\Windows........" !
					throw new InvalidOperationException("The call to AddJob() on printer '" + m_name + "' returned a corrupted path '" + addJobInfo.Path + "' !!! It may be caused by corrupted drivers or faulty hardware.");
				}
				if (addJobInfo.JobId <= 0)
				{ // Même si le code ci dessus empêche le crash, l'état du job peut etre corrompu, et provoquer un crash du spooler au prochain appel à AddJob()!!!
					throw new InvalidOperationException($"The call to AddJob() on printer '{m_name}' returned an invalid JobId #{addJobInfo.JobId}' !!! It may be caused by corrupted drivers or faulty hardware.");
				}

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "PauseNewJob({0})", addJobInfo.JobId);
				// Pauses the new job so it cannot print before its spool file and info are in
				// place; a failure is only logged.
				if (!Spool32API.SetJob(hDstDevice, addJobInfo.JobId, JOB_CONTROL.PAUSE))
				{ // HACKHACK: probablement sans impact en mode non pausé...
					Sioux.Warning($"Failed to pause new Job[{addJobInfo.JobId}] on printer '{m_name}': {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
				}
				#endregion

				#region -- Copier le fichier spool...

				// A missing source file is only logged here; the Move or Copy below then fails and
				// takes its error path.
				if (!File.Exists(job.JobPath))
				{
					Sioux.Warning("Source file '" + job.JobPath + "' for Job[" + job.Id + "] on printer '" + m_name + "' has disappeared? Check spooler or driver!!!");
				}

				if (delete)
				{ // déplacer le fichier spool...
					try
					{
						// An existing destination file is deleted first so that File.Move does not
						// fail on it.
						if (File.Exists(addJobInfo.Path))
						{ // this is not supposed to happen, but it happend sometimes (race condition between printers?)
							Sioux.Warning($"Destination file '{addJobInfo.Path}' for new Job[{addJobInfo.JobId}] on printer '{m_name}' already exists! Trying to delete spool file...");
							File.Delete(addJobInfo.Path); // tue!
						}
						if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "MoveSpoolFile({0}, {1}, {2})", addJobInfo.JobId, job.JobPath, addJobInfo.Path);
						File.Move(job.JobPath, addJobInfo.Path);
					}
					catch (ThreadAbortException)
					{
						// Thread aborts pass through untouched so StopMonitor and Close can end
						// the thread.
						throw;
					}
					catch (Exception e)
					{ // échec (mauvais DACL ? disque plein??? driver qui file des marrons???) ==> déplacer à la main
						// Fallback when Move fails: copy, then delete the source; if that also
						// fails, the new job is scheduled and then cancelled so it does not stay
						// paused in the queue, and the error is rethrown.
						try
						{
							Sioux.Warning("File.Move(" + job.JobPath + ") for Job[" + job.Id + "] on printer '" + m_name + "' failed, will try File.Copy/File.Delete: " + e.Message);
							if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "CopyAndDeleteSpoolFile({0}, {1}, {2})", addJobInfo.JobId, job.JobPath, addJobInfo.Path);
							File.Copy(job.JobPath, addJobInfo.Path);
							File.Delete(job.JobPath);
						}
						catch (Exception inner)
						{ // non, en fait... ca plante aussi! la fichier doit etre vérolé de partout...
							Sioux.Error("Could not move or copy the spool file '" + job.JobPath + "' to '" + addJobInfo.Path + "' : " + inner.Message);
							// annuler le nouveau job
							if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "ScheduleFailedJob({0})", addJobInfo.JobId);
							Spool32API.ScheduleJob(hDstDevice, addJobInfo.JobId);
							if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "CancelFailedJob({0})", addJobInfo.JobId);
							Spool32API.SetJob(hDstDevice, addJobInfo.JobId, JOB_CONTROL.CANCEL);
							throw;
						}
					}
				}
				else
				{ // copie du fichier ..
					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "CopySpoolFile({0}, {1}, {2})", addJobInfo.JobId, job.JobPath, addJobInfo.Path);
					// Clone path: the source file stays where it is and the new job gets its own
					// copy.
					File.Copy(job.JobPath, addJobInfo.Path);
				}
				#endregion

				#region -- Corriger le titre

				// Check JobInfo1 et JobInfo2...
				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "GetNewJob({0}, JOB_INFO_2)", addJobInfo.JobId);
				// Reads the new job's info with the same two-call pattern, into a separate buffer
				// freed in the inner finally.
				Spool32API.SafeNativeMethods.GetJob(hDstDevice, addJobInfo.JobId, 2 /* JOB_INFO_2 */, IntPtr.Zero, 0, out cbNeeded);
				extraBytes = BitHelpers.Align(cbNeeded, /* PageSize */ 4096);
				IntPtr pJobDesc = IntPtr.Zero;
				try
				{
					pJobDesc = Marshal.AllocHGlobal(extraBytes);
					if (!Spool32API.SafeNativeMethods.GetJob(hDstDevice, addJobInfo.JobId, 2 /* JOB_INFO_2 */, pJobDesc, cbNeeded, out cbNeeded))
					{
						int err = Marshal.GetLastWin32Error();
						// On failure the file transfer is undone: a moved file goes back to the
						// source path, a copied one is deleted.
						if (delete)
						{
							if (Sioux.IsWarning) Sioux.Warning("Rolling back spool '" + addJobInfo.Path + "' to '" + job.JobPath + "' !!! [1]");
							File.Move(addJobInfo.Path, job.JobPath);
						}
						else
						{
							File.Delete(addJobInfo.Path);
						}
						throw new Win32Exception(err, $"Failed to get new Job[{addJobInfo.JobId}]'s info on printer '{m_name}': {KTL32.GetErrorMessage(err)}");
					}

					var newJobInfo2 = (JOB_INFO_2) Marshal.PtrToStructure(pJobDesc, typeof(JOB_INFO_2));

					// Remplacer le titre de la nouvelle copie par celui de l'original

					// on preserve la date et l'heure à laquelle a été généré le job...
					newJobInfo2.pDocument = (title ?? jobInfo2.pDocument);
					// A non-null title replaces the source title; an empty result falls back to a
					// name with the new job id.
					if (newJobInfo2.pDocument.Length == 0)
					{ // le job original n'avait pas de titre !
						newJobInfo2.pDocument = $"{Oem.Norrinia.Name} Job #{addJobInfo.JobId}";
					}
					newJobInfo2.pMachineName = jobInfo2.pMachineName;
					newJobInfo2.pUserName = jobInfo2.pUserName;
					newJobInfo2.pNotifyName = jobInfo2.pNotifyName;
					newJobInfo2.Submitted = jobInfo2.Submitted;
					newJobInfo2.pDatatype = jobInfo2.pDatatype;
					newJobInfo2.pPrintProcessor = jobInfo2.pPrintProcessor;
					newJobInfo2.pDriverName = jobInfo2.pDriverName;
					newJobInfo2.pParameters = jobInfo2.pParameters;
					newJobInfo2.TotalPages = jobInfo2.TotalPages;
					newJobInfo2.PagesPrinted = 0; // on va laisser le job se reprindre, donc on remiz à zéro!
					newJobInfo2.Priority = jobInfo2.Priority;

					if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetNewJob({0}, JOB_INFO_2)", addJobInfo.JobId);
					// A failed SetJob is only logged, and the job is still scheduled with the info
					// the spooler gave it.
					if (!Spool32API.SetJob(hDstDevice, addJobInfo.JobId, ref newJobInfo2))
					{ // metajob corrompu dans la nouvelle file!!! tenter de faire continuer le job via la machine principale...
						Sioux.Warning($"Failed to set new Job[{addJobInfo.JobId}]'s info on printer '{m_name}': {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
					}
				}
				finally
				{
					if (pJobDesc != IntPtr.Zero) Marshal.FreeHGlobal(pJobDesc);
				}

				#endregion

				#region -- Resume le job spoolé (et files...) en lui envoyant un "SetJob(..., PRINTER_CONTROL_RESUME)"...

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "ScheduleNewJob({0})", addJobInfo.JobId);
				// Same rollback as above when scheduling fails: the file returns to the source job
				// or the copy is deleted.
				if (!Spool32API.ScheduleJob(hDstDevice, addJobInfo.JobId))
				{
					int err = Marshal.GetLastWin32Error();
					if (delete)
					{
						if (Sioux.IsWarning) Sioux.Warning("Rolling back spool '" + addJobInfo.Path + "' to '" + job.JobPath + "' !!! [2]");
						File.Move(addJobInfo.Path, job.JobPath); // ca peut continuer?? (mauvais port?)
					}
					else
					{
						File.Delete(addJobInfo.Path);
					}
					throw new Win32Exception(err, $"Failed to set new Job[{addJobInfo.JobId}] info on printer '{m_name}': {KTL32.GetErrorMessage(err)}");
				}

				#endregion

				#region -- Retourner un nouveau Win32Job...

				// Refresh failures are swallowed, so the copied or moved job is still returned
				// even when its details cannot be read yet.
				Win32Job jobCopy = new Win32Job(this, addJobInfo);
				// le refresh est particulierement important pour MOVE_JOB, plus pour CLONE_JOB, afin d'indiquer le statut correct
				try
				{
					jobCopy.Refresh();
				}
				catch (Exception e) when (!e.IsFatalError())
				{ // crash? (par exemple lorsque impossible d'acceder au fichier de spool pour lire le nombre total de pages)
				}
				return jobCopy;
				#endregion
			}
			finally
			{
				if (pNewJobDesc != IntPtr.Zero) Marshal.FreeHGlobal(pNewJobDesc);

				if (hSrcDevice != IntPtr.Zero) Spool32API.ClosePrinterHandle(hSrcDevice);
				if (hDstDevice != IntPtr.Zero) Spool32API.ClosePrinterHandle(hDstDevice);
			}

		}

		/// <summary>
		/// Pause and Resume open a handle, send one PRINTER_CONTROL command and throw
		/// Win32Exception with the spooler error on failure; dummy printers do nothing.
		/// </summary>
		public void Pause()
		{
			if (m_dummy) return;
			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
				Sioux.Profile("Pause() on printer '" + m_name + "'");

			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "Pause()");

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				// Ouvrir un handle sur l'imprimante!
				hDevice = this.OpenHandle();

				// Addendum: cette ligne crash le service si l'imprimante est Off-Line!!!
				if (!Spool32API.SetPrinter(hDevice, 0, PRINTER_CONTROL.PAUSE))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, $"Pause/SetPrinter failed on printer '{m_name}': {KTL32.GetErrorMessage(err)}");
				}
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Mirror of Pause with PRINTER_CONTROL.RESUME.
		/// </summary>
		public void Resume()
		{
			if (m_dummy) return;

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
				Sioux.Profile("Resume() on printer '" + m_name + "'");

			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "Resume()");

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				// Ouvrir un handle sur l'imprimante!
				hDevice = this.OpenHandle();
				// Addendum: Pause now crashs the Service if the printer is turned Off-Line

				if (!Spool32API.SetPrinter(hDevice, 0, PRINTER_CONTROL.RESUME))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, $"Resume/SetPrinter failed on printer '{m_name}' : {KTL32.GetErrorMessage(err)}");
				}
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		#endregion

		#region Caching & Convenience Methods...

		/// <summary>
		/// Resets every per-instance computed value so the next read recomputes it; the static
		/// caches keep their entries.
		/// </summary>
		private void ClearCachedComputedProperties()
		{
			m_color.Reset();
			m_duplex.Reset();
			m_large.Reset();
			m_csr.Reset();
			m_brand = null;
			m_portType = null;
		}

		#endregion

		#region Monitoring Handle Utility Methods

		/// <summary>
		/// Empties the shared capability and CSR caches of every printer, so each one recomputes on
		/// its next read.
		/// </summary>
		internal static void ClearCaches()
		{
			s_deviceCapsColor.Clear();
			s_deviceCapsDuplex.Clear();
			s_deviceCapsLarge.Clear();

			s_deviceCsrEnabled.Clear();

			// Effacer les caches de caps?
			// - utilisé quand Driver a changé on device pour assurer le recalcul des "caps"
			// - contourner le bug UPD=GPD qui cache les caps pendant les installations pour ne pas les recacher!

		}

		/// <summary>
		/// Removes only this printer's entries: the capability entries under its caps key, which
		/// other queues sharing that key also lose, and its CSR entry by name.
		/// </summary>
		internal void ClearLocalCache()
		{
			string key = GetPrinterCapsKey();
			s_deviceCapsColor.TryRemove(key, out _);
			s_deviceCapsDuplex.TryRemove(key, out _);
			s_deviceCapsLarge.TryRemove(key, out _);
			s_deviceCsrEnabled.TryRemove(m_name, out _);
		}

		/// <summary>
		/// Default handle: full access, no DEVMODE and non-probe logging, so a printer that is not
		/// found is logged as a warning.
		/// </summary>
		internal IntPtr OpenHandle()
		{
			return OpenHandle(IntPtr.Zero, 0x000F000C /* PRINTER_ALL_ACCESS */, false);
		}

		/// <summary>
		/// Returns a zero handle for dummy printers without calling the spooler; exceptions thrown
		/// by the open are logged and rethrown.
		/// </summary>
		internal IntPtr OpenHandle(IntPtr pDevMode, uint dwAccess, bool probe = false)
		{
			if (m_dummy)
				return IntPtr.Zero;
			// 2010-06-04: ** IMPORTANT ** Rajout de PRINTER_ACCESS_ADMINISTER nécessaire pour lier les events!

			try
			{
				var handle = Spool32API.OpenPrinterHandle(m_name, pDevMode, dwAccess);

				return handle;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// During machine shutdown the exception is rethrown without logging.
				if (HardwareInfo.ComputerShutdownStarted)
					throw;

				if (Sioux.ShouldTraceExceptIfProcessIsTerminating && e is Win32Exception err)
				{
					// Printer-not-found, as a plain Win32 code or in its HRESULT form, is logged
					// at info level when probing and as a warning otherwise; other Win32 errors
					// are logged as errors with their hex code.
					if (err.NativeErrorCode == 1801 || err.NativeErrorCode == -2147023095) // ERROR_INVALID_PRINTER_NAME
					{
						if (probe)
							Sioux.Info("Could not open handle on printer '" + m_name + "' because it does not exist on this server.");
						else
							Sioux.Warning("Could not open handle on printer '" + m_name + "' because it was not found on this server.");
					}
					else
					{
						Sioux.Error($"Could not open an handle on printer '{m_name}' : [0x{err.NativeErrorCode:X08}] {err.Message}");
					}
				}
				else
				{
					Sioux.Error("Failed to open an handle on printer '" + m_name + "' : [" + e.GetType().Name + "] " + e.Message);
				}
				throw;
			}
		}

		internal static void CloseHandle(IntPtr handle)
		{
			Spool32API.ClosePrinterHandle(handle);
		}

		/// <summary>
		/// Reads one job's JOB_DESC_2 with a handle of its own; a zero handle, as for dummy
		/// printers, throws.
		/// </summary>
		internal JOB_DESC_2 GetJD2(int jobid)
		{
			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = OpenHandle();
				if (hDevice == IntPtr.Zero)
					throw new ArgumentException($"Null handle Job[{jobid}] on printer '{m_name}'", nameof(jobid));
				return Spool32API.GetJob(hDevice, jobid);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Writes JOB_INFO_2 back for jobid and returns the spooler's result instead of throwing on
		/// refusal.
		/// </summary>
		internal bool SetJob(int jobid, JOB_DESC_2 jd2)
		{
			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetJob({0}, JOB_INFO_2)", jobid.ToString());

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = OpenHandle();
				return Spool32API.SetJob(hDevice, jobid, ref jd2.JI2);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Sends one JOB_CONTROL command, such as pause or cancel, and returns whether the spooler
		/// accepted it.
		/// </summary>
		internal bool SendJobCommand(int jobid, JOB_CONTROL command)
		{
			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SendJobCommand({0}, {1})", jobid, command);
			
			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = OpenHandle();
				return Spool32API.SetJob(hDevice, jobid, command);
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}

		/// <summary>
		/// Reads the job's current info, replaces only the title and writes it back; a zero handle,
		/// a vanished job or a refused update return false.
		/// </summary>
		internal bool SetJobTitle(int jobid, string newTitle)
		{
			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetJobTitle({0}, '{1}')", jobid, newTitle);

			IntPtr hDevice = IntPtr.Zero;
			try
			{
				hDevice = OpenHandle(); // changer le titre d'un job ne requiert pas les droits MANAGE_DOCUMENTS
				if (hDevice == IntPtr.Zero)
				{ // bizarre, mais déjà vu...
					return false;
				}

				JOB_DESC_2 jd2 = Spool32API.GetJob(hDevice, jobid);
				if (jd2 == null)
				{ // uh??
					return false;
				}

				jd2.JI2.pDocument = newTitle;
				if (!Spool32API.SetJob(hDevice, jobid, ref jd2.JI2))
				{ // erreur!!!
					Sioux.Warning($"Failed to change Job[{jobid}]'s title on printer '{m_name}': {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
					return false;
				}
				return true;
			}
			finally
			{
				if (hDevice != IntPtr.Zero)
				{
					CloseHandle(hDevice);
				}
			}
		}
		#endregion

		#region Printer Features...

		/// <summary>Indique si un driver en mode kernel (<= W2K) est utilisé pour cette imprimante</summary>
		internal bool IsKernelMode
		{
			// voir http://msdn.microsoft.com/en-us/library/cc244770.aspx pour plus d'infos
			get { return m_di6.cVersion == 2 /* Windows NT V4.0 */; }
		}

		/// <summary>
		/// EMF is on when the RAW_ONLY attribute is clear; null when no printer data is loaded. It
		/// is read from the snapshot, so it reflects a ChangeEmfMode only after the next Refresh.
		/// </summary>
		public bool? IsEMF
		{
			get
			{
				var pd2 = m_pd2;
				if (pd2 == null) return null;
				return (pd2.PI2.Attributes & (uint) PRINTER_ATTRIBUTE.RAW_ONLY) == 0;
			}
		}

		/// <summary>Activer ou désactiver le mode "EMF"</summary>
		/// <para>Attention, cette valeur ne peut être fiable que si la file d'attente de l'imprimante est vide au moment ou le changement est fait</para>
		internal void ChangeEmfMode(bool enabled)
		{
			// Does nothing when the snapshot already shows the wanted mode; an unknown mode is
			// written anyway.
			bool? isEmf = this.IsEMF;
			if (isEmf == null || isEmf.Value != enabled)
			{
				if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"SetEMF({enabled}) on printer '{m_name}'");

				if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "SetEMF({0})", enabled ? "ENABLED" : "DISABLED");

				IntPtr hDevice = IntPtr.Zero;
				try
				{
					hDevice = OpenHandle();
					if (hDevice == IntPtr.Zero)
					{
						Sioux.Error($"Failed to {(enabled ? "set " : "clear ")} EMF mode for printer '{m_name}' : could not open the device");
						return;
					}
					try
					{
						// The first attempt passes false as the last SetEMF argument; on failure a
						// second attempt passes true, and only if that also fails is the first
						// error logged. Nothing is rethrown except thread aborts.
						Spool32API.SetEMF(hDevice, enabled, m_name, false);
						return;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{ // failed... retry sans monitoring
						try
						{
							Spool32API.SetEMF(hDevice, enabled, m_name, true);
						}
						catch (Exception)
						{
							Sioux.Error($"Failed to {(enabled ? "set " : "clear ")} EMF mode for printer '{m_name}' : {e.Message}");
						}
					}
				}
				finally
				{
					if (hDevice != IntPtr.Zero)
					{
						CloseHandle(hDevice);
					}
				}
			}
		}

		public bool? IsCSR
		{
			get
			{
				// Null for missing printers and shadow queues; otherwise cached in m_csr, which
				// can also hold a null answer.
				if (m_pd2 == null || m_shadow) return null;
				if (!m_csr.HasValue)
				{
					m_csr.SetValue(ComputeCsrEnabled());
				}
				return m_csr.Value;
			}
		}

		private bool? ComputeCsrEnabled()
		{
			// This Method is not Safe for QUEUE_VIRTUAL
			if (!s_deviceCsrEnabled.TryGetValue(m_name, out bool? csrEnabled))
			{
				// The shared per-name cache was missed; any despooling setting other than client-
				// or server-side rendering leaves csrEnabled null, and that null is cached too.
				switch (Spool32API.GetDeviceCSRStatus(Name))
				{
					case EMFDespoolingSetting.ClientSideRendering: csrEnabled = true; break;
					case EMFDespoolingSetting.ServerSideRendering: csrEnabled = false; break;
				}
				// mettre en cache (meme null)
				s_deviceCsrEnabled[m_name] = csrEnabled;
			}
			return csrEnabled;
		}

		private void ChangeCsrMode(EMFDespoolingSetting mode)
		{
			// Only the two rendering modes are accepted; a non-shared printer is refused with a
			// warning and left unchanged.
			if (mode != EMFDespoolingSetting.ClientSideRendering && mode != EMFDespoolingSetting.ServerSideRendering) throw new ArgumentOutOfRangeException(nameof(mode));

			if (!this.IsShared)
			{ // comportement indeterminé
				if (Sioux.IsWarning) Sioux.Warning("Cannot change CSR on a non-shared printer '" + m_name + "'");
				return;
			}

			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"ChangeCSRMode({mode}) on printer '{m_name}'");

			if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "ChangeCSRMode({0})", mode);


			#region ** Alerte utilisateur pour VOID **
			if (mode == EMFDespoolingSetting.ClientSideRendering)
			{
				if (Sioux.IsInfo) Sioux.Info($"Enabling CSR on printer '{m_name}'");
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info($"Disabling CSR on printer '{m_name}'");
			}
			#endregion

			try
			{
				Spool32API.SetDeviceCSRStatus(m_name, mode);
			}
			finally
			{
				// clear local cache
				s_deviceCsrEnabled.TryRemove(m_name, out _);
				// Both CSR caches are cleared in finally, so the next IsCSR read asks the spooler
				// even when the change threw.
				m_csr.Reset();
			}
		}
		
		#endregion

		#region Private Properties & Methods

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal bool IsStatus(PRINTER_STATUS status)
		{
			// Reads m_pd2 without a null check; GetStatusMessage, its caller here, tests for null
			// first.
			return (m_pd2.PI2.Status & status) != 0;
		}

		/// <summary>
		/// The tests run from most to least severe and the first match wins; e.g. a status that
		/// passes both the error and pause tests maps to Error, and one that passes none maps to
		/// Ready.
		/// </summary>
		internal static HALDeviceStatus MapStatus(PRINTER_STATUS status)
		{
			// voir http://msdn.microsoft.com/en-us/library/cc244789(v=prot.10).aspx pour le mapping Status => enum PrinterStatus

			if (Spool32API.PrinterIsUnreachable(status)) return HALDeviceStatus.Unreachable;
			if (Spool32API.PrinterIsError(status)) return HALDeviceStatus.Error;
			if (Spool32API.PrinterIsOffline(status)) return HALDeviceStatus.Offline;
			if (Spool32API.PrinterIsPause(status)) return HALDeviceStatus.Paused;
			if (Spool32API.PrinterIsPowerSave(status)) return HALDeviceStatus.PowerSave;
			if (Spool32API.PrinterIsWarmingUp(status)) return HALDeviceStatus.WarmingUp;
			if (Spool32API.PrinterIsProcessing(status)) return HALDeviceStatus.Processing;

			return HALDeviceStatus.Ready;
		}
		#endregion

		#region HALPrinter events

		/// <summary>
		/// Handler fields behind the public handler properties below; Dispose clears them all.
		/// </summary>
		private event JobStatusChangedEventHandler m_jobStatusChangedHandler;

		private event JobPropertyChangedEventHandler m_jobPropertyChangedHandler;

		private event PrinterStatusChangedEventHandler m_printerStatusChangedHandler;

		private event PrinterConfigurationChangedEventHandler m_printerConfigurationChangedHandler;

		private event PrinterSuppliesChangedEventHandler m_printerSuppliesChangedHandler;

		private event SpoolerCrashedEventHandler m_spoolerCrashedHandler;

		#endregion

		#region Monitoring Loop...

		/// <summary>
		/// Alias for m_statusMaster, the monitor whose status wins over the spooler's.
		/// </summary>
		private IHALMonitor StatusOverride => m_statusMaster;

		/// <summary>
		/// Starts spooler monitoring once; a second call while running returns at once. Non-dummy
		/// printers get a dispatcher, a notification handle and a highest-priority monitor thread;
		/// the NetMon monitor is queued separately for enabled shadow queues that are not virtual.
		/// </summary>
		public void StartMonitor(string xpath, bool shadow, ISnmpConfig config)
		{
			lock (this)
			{
				if (m_running)
				{ // déja en marche
					return;
				}

				m_xpath = xpath;
				m_snmpConfig = config;
				m_mustStop = false;

				// Spool32 monitor
				if (!m_dummy)
				{ 
					var dispatcher = Win32Spool.GetDispatcher(m_name);
					m_dispatcher = dispatcher;

					// ouvrir le handle de monitoring principal
					MonitorUp(false);

					// démarrer le thread principal
					m_mustStop = false;
					m_running = true;

					// Thread stack size: 96 KB in a 32-bit process, 256 KB in a 64-bit one.
					int defaultSize = (IntPtr.Size == 4) ? (96 * 1024) : (256 * 1024);

					// The thread name drops the 7-character " Shadow" suffix and adds _S, with
					// spaces turned into underscores, e.g. Front Desk Shadow gives M_Front_Desk_S
					// and Front Desk gives M_Front_Desk.
					ThreadMaster.Launch(out m_thread, new ThreadStart(Monitor), "M_" + (m_shadow ? m_name.Substring(0, m_name.Length - 7) + "_S" : m_name).Replace(" ", "_"), ThreadPriority.Highest, true, defaultSize);
				}
			}

			// The status master is cleared outside the lock, before the NetMon monitor is started
			// on a worker thread that may set it again.
			m_statusMaster = null;
			// netmon monitor
			if (shadow && Config.GetBoolean(m_xpath + "/@enabled", false))
			{
				if (!Config.GetBoolean(m_xpath + "/queue-virtual", false))
				{
					ThreadMaster.UnsafeQueueUserWorkItem(StartAuxMonitorCallback, null, "Win32Printer[" + m_name + "]_StartAuxMonitorCallback");
				}
			}


		}

		/// <summary>
		/// Sets m_mustStop and aborts the thread, stops the NetMon monitor, optionally waits up to
		/// 10 seconds for the thread, then drops the dispatcher and closes the notification
		/// handles; m_running is cleared by the thread itself when it exits.
		/// </summary>
		public void StopMonitor(bool wait)
		{
			lock (this)
			{
				if (!m_running)
				{
					return;
				}

				m_mustStop = true;
				var thread = m_thread;
				if (thread != null)
				{
					m_thread.Abort();
				}

				m_mustStop = true;

				StopAuxMonitor();

				if (thread != null)
				{
					if (wait)
					{ // attendre la mort du thread de monitoring
						if (!thread.Join(TimeSpan.FromSeconds(10)))
						{
							Sioux.Error("Failed to kill monitoring thread after 10 sec for printer '" + m_name + "'");
						}
					}
				}

				m_dispatcher = null;
				MonitorDown(false);
			}
		}

		public void UpdateSnmpConfig(ISnmpConfig config)
		{
			m_snmpConfig = config;
		}

		/// <summary>
		/// Stops the NetMon monitor and clears status mastering if that monitor held it.
		/// </summary>
		private void StopAuxMonitor()
		{
			if (m_auxMonitor != null)
			{
				m_auxMonitor.Stop();
				if (m_statusMaster == m_auxMonitor) m_statusMaster = null;
				m_auxMonitor = null;
			}
		}

		private void StartAuxMonitorCallback(object state)
		{
			StartAuxMonitor();
		}

		/// <summary>
		/// Rebuilds the NetMon monitor from configuration: nothing starts when the printer or the
		/// NETMON node is disabled or absent, and a start failure is logged but leaves the monitor
		/// in m_auxMonitor.
		/// </summary>
		private void StartAuxMonitor()
		{
			m_auxMonitor = null;
			m_statusMaster = null;

			if (!Config.GetBoolean(m_xpath + "/@enabled", false))
			{ // imprimante disabled => n'essaye pas du tout de monitorer ?
				if (Sioux.IsVerbose) Sioux.Verbose("Skipping monitors for disabled printer '" + m_name + "'");
				return;
			}

			var netMon = Config.SelectSingleNode(m_xpath + "/monitors/NETMON");
			if (netMon != null)
			{ // configurer un monitor NetMon

				var config = m_spooler.m_configRoot.WrapConfigNodeUnsafe(m_xpath + "/monitors/NETMON", netMon);
				bool enabled = KTL.GetAttributeBool(netMon, "enabled", false);
				if (!enabled)
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping disabled NetMon monitor for " + m_name);
				}
				else
				{
					string ip = Config.GetString(m_xpath + "/device-infos/device-ip", String.Empty);
					string communityRO = Config.GetString(m_xpath + "/device-infos/device-snmp-read-community", "public");
					var snmpParameters = SnmpMonitoringParameters.Create(m_snmpConfig);

					// The monitor name is the queue name without " Shadow", followed by #NETMON,
					// e.g. Front Desk Shadow gives Front Desk#NETMON.
					var netMonitor = new NetMonitor(this, (m_shadow ? m_name.Substring(0, m_name.Length - 7) : m_name) + "#NETMON", config, snmpParameters);
					m_auxMonitor = netMonitor;

					try
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Starting NetMon monitor " + netMonitor.Name + " for printer '" + m_name + "' ...");
						netMonitor.Start(false);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (!m_dummy && Sioux.IsWarning) Sioux.Warning("Failed to start monitor " + netMonitor.Id + ": " + e.Message, e);
					}

					// peut overrider le status?
					if (netMonitor.IsStatusMonitor && m_statusMaster == null && KTL.GetAttributeBool(netMon, "overrides-status", false))
					{
						// Becomes status master only if it is a status monitor and its
						// overrides-status attribute is set; the paper, toner, door, busy and
						// status properties then read from it.
						m_statusMaster = netMonitor;
					}
				}
			}
		}

		/// <summary>
		/// Stops the current NetMon monitor, optionally takes a new SNMP config and resets the old
		/// monitor's config, then starts a new monitor on a worker thread.
		/// </summary>
		public void RebootAuxMonitor(bool razConfig, ISnmpConfig config)
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Rebooting aux NetMon monitor for printer '" + m_name + "'");

			// Captured before StopAuxMonitor clears the field, so ResetConfig can still reach the
			// old monitor.
			var auxMonitor = m_auxMonitor;
			StopAuxMonitor();
			if (config != null) UpdateSnmpConfig(config);
			if (razConfig && auxMonitor != null)
			{
				auxMonitor.ResetConfig();
			}
			ThreadMaster.UnsafeQueueUserWorkItem(StartAuxMonitorCallback, null, "Win32Printer[" + m_name + "]_StartAuxMonitorCallback_Reboot");
		}

		public bool IsRunning
		{
			get { lock (this) return m_running; }
		}

		/// <summary>Notifications lorsque le job change d'état</summary>
		public JobStatusChangedEventHandler JobStatusChanged
		{
			get => m_jobStatusChangedHandler;
			// These setters replace the whole handler list rather than adding to it.
			set => m_jobStatusChangedHandler = value;
		}

		/// <summary>Notifications lorsque le job change de propriété</summary>
		public JobPropertyChangedEventHandler JobPropertyChanged
		{
			get => m_jobPropertyChangedHandler;
			set => m_jobPropertyChangedHandler = value;
		}

		/// <summary>Notifications lorsque l'imprimante change d'état</summary>
		public PrinterStatusChangedEventHandler PrinterStatusChanged
		{
			get => m_printerStatusChangedHandler;
			set => m_printerStatusChangedHandler = value;
		}

		/// <summary>Notifications lorsque l'imprimante change de configuration</summary>
		public PrinterConfigurationChangedEventHandler PrinterConfigurationChanged
		{
			get => m_printerConfigurationChangedHandler;
			set => m_printerConfigurationChangedHandler = value;
		}

		/// <summary>Notifications lorsque l'imprimante change d'état de consommables</summary>
		public PrinterSuppliesChangedEventHandler PrinterSuppliesChanged
		{
			get => m_printerSuppliesChangedHandler;
			set => m_printerSuppliesChangedHandler = value;
		}

		/// <summary>Notifications lorsque le spooler plante</summary>
		public SpoolerCrashedEventHandler SpoolerCrashed
		{
			get => m_spoolerCrashedHandler;
			set => m_spoolerCrashedHandler = value;
		}

		/// <summary>
		/// Monitor thread body: waits on the notification handle in m_waitQuanta slices until
		/// m_mustStop, reads each batch of changes, asks for a full snapshot after an overflow and
		/// hands each entry to the printer or job handler. It renews the registration periodically,
		/// and on exit clears m_thread and m_running.
		/// </summary>
		private unsafe void Monitor()
		{
			m_monitorFailed = false;
			try
			{
				if (Sioux.IsVerbose && Win32Spool.IsDebugSpoolerEvents)
					Sioux.Verbose("Waiting for spooler events on printer '" + m_name + "'");

				// Registers here if StartMonitor's MonitorUp left no handle.
				if (m_hMonitor == IntPtr.Zero) MonitorUp(false);

				// aider à étaler les refresh des handles...
				int refreshPeriod = 180 - (m_name.GetHashCode() & 127);
				// Renewal period in loop iterations, spread by name hash from 53 to 180, e.g. a
				// hash whose low 7 bits are 100 gives 80; with 1000 ms timeouts that is about 80
				// seconds when the queue is idle.
				int countdown = refreshPeriod;
				while (!m_mustStop)
				{
					// à intervalle régulier, il faut refresher le handle sur l'imprimante pour le maintenir à jour 
					if (--countdown <= 0)
					{ // pour ne pas fermer l'ancien handle avant d'avoir récupéré les changements restants ???
						// Renewal closes the old handles and opens new ones under the instance
						// lock, without debug messages.
						lock (this)
						{
							MonitorUp(true);
						}
						countdown = refreshPeriod;
					}

					//WARN: return code: OXC0000000D = STATUS_INVALID_PARAMETER ("MonitorUp" manquant)
					int err = Spool32API.SafeNativeMethods.WaitForSingleObject(m_hMonitor, m_waitQuanta);
					switch (err)
					{
						case 0x80: // WAIT_ABANDONED
							{ // uh?
								if (Sioux.IsWarning) Sioux.Warning("WAIT_ABANDONED event received for printer '" + m_name + "'");
								if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "WAIT_ABANDONED on 0x{0}", m_hMonitor.ToString("x"));
								m_monitorFailed = true;
								m_mustStop = true;
								throw new InvalidOperationException("The internal notification handle for printer '" + m_name + "' has been abadonned by the system. Events on the printer will not be monitored until it is restarted");
							}
						case 0: // WAIT_OBJECT_0
							{ // sniff les événements...

								IntPtr options = IntPtr.Zero;
								//WARN: la struct retournée par le dernier appel doit etre free par FreePrinterNotifyInfo!
								try
								{
									// Reads the pending change and resets the handle; options
									// receives a spooler-allocated buffer that the finally block
									// releases.
									if (!Spool32API.SafeNativeMethods.FindNextPrinterChangeNotification(m_hMonitor, out PRINTER_CHANGE status, null, out options))
									{ // err?
										Sioux.Warning("FindNextPrinterChangeNotification(...) error on " + m_name);
										break;
									}

									// Activity close to a renewal pushes it back to half a period,
									// e.g. a period of 80 with the countdown at 5 restarts at 40.
									if (countdown < 10) countdown = refreshPeriod >> 1;

									if (status != 0)
									{
										if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
											Sioux.Profile($"Change Notify on printer '{m_name}': {status}");
										if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "Change Notify: {0}", status.ToString());
									}

									if (options != IntPtr.Zero)
									{
										var info = (PRINTER_NOTIFY_INFO) Marshal.PtrToStructure(options, typeof(PRINTER_NOTIFY_INFO));

										// verifier nous pas atteind le max ????
										var refreshed = false;
										// When the spooler dropped notifications, the partial
										// buffer is freed and a REFRESH request asks for the
										// current values of all registered fields; refreshed then
										// suppresses configuration events, because a refresh
										// replays current values rather than changes.
										if ((info.Flags & Spool32API.PRINTER_NOTIFY_INFO_DISCARDED) != 0)
										{ // uh? il faut refresher!
											if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
												Sioux.Profile("Spooler notification overflow for printer '" + m_name + "'. Will refresh events with PRINTER_NOTIFY_OPTIONS_REFRESH");
											if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "NOTIFICATION OVERFLOW! Count={0}; Change={1}; Flags=0x{2:x}; Version={3}", info.Count, status, info.Flags, info.Version);

											try
											{ // free de l'ancien buffer...
											}
											finally
											{
												if (!Spool32API.SafeNativeMethods.FreePrinterNotifyInfo(options))
												{ // FAILED!
													if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "# FreePrinterNotifyInfo(0x{0}) failed!", options.ToString("x"));
												}
												options = IntPtr.Zero;
											}
											//https://msdn.microsoft.com/en-us/library/windows/desktop/dd162482(v=vs.85).aspx
											var popt = new PRINTER_NOTIFY_OPTIONS()
											{
												Flags = Spool32API.PRINTER_NOTIFY_OPTIONS_REFRESH
											};
											refreshed = true;

											if (Win32Spool.IsDebugSniffEvents) SniffLog(true, "FindNextPrinterChangeNotification(0x{0}, PRINTER_NOTIFY_OPTIONS_REFRESH)", m_hMonitor.ToString("x"));
											if (!Spool32API.SafeNativeMethods.FindNextPrinterChangeNotification(m_hMonitor, out status, &popt, out options))
											{
												Sioux.Warning("FindNextPrinterChangeNotification(...) REFRESH error on " + m_name);
												break;
											}

											// A refresh that returns no buffer ends this batch.
											if (options == IntPtr.Zero) break;
											
											info = (PRINTER_NOTIFY_INFO)Marshal.PtrToStructure(options, typeof(PRINTER_NOTIFY_INFO));
											if ((info.Flags & Spool32API.PRINTER_NOTIFY_INFO_DISCARDED) != 0)
											{ // WTF?
												if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
													Sioux.Profile("Spooler notification double-overflow for printer '" + m_name + "'. Server may be lagging!");
												if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "PNI: *DOUBLE* PRINTER_NOTIFY_INFO_DISCARDED! Count=" + info.Count + "; Change=" + status + "; Flags=0x" + info.Flags.ToString("X") + "; Version=" + info.Version);
											}
										}

										if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "PNI: {0}; Count={1}; Change={2}; Flags=0x{3:x}; Version={4}", refreshed ? "REFRESHED" : "(cont.)", info.Count, status, info.Flags, info.Version);

										// deballer les infos
										for (int i = 0; i < info.Count; i++)
										{
											// Each entry carries a type, 0 for printer fields and
											// 1 for job fields as registered in MonitorUp; other
											// types are only sniffed.
											PRINTER_NOTIFY_INFO_DATA data;
											PRINTER_NOTIFY_INFO_DATA.FromNotifyInfo(options, i, out data);

											switch (data.Type)
											{
												case 0:
													{ // PRINTER_NOTIFY_TYPE = ALL_PRINTER
														if (Win32Spool.IsDebugSniffEvents) SniffLog(false, " - PNID {0}/{1}: Id={2}; Type=PRINTER; Field={3}; Data={4}/0x{5} ({6})", i + 1, info.Count, data.Id, (PRINTER_NOTIFY_FIELD) data.Field, data.Data.Buffer.Size, data.Data.Buffer.Pointer.ToString("x"), data.DataType);
														ProcessPrinterNotification(ref data, refreshed);
														continue;
													}
												case 1:
													{ // PRINTER_NOTIFY_TYPE = ALL_JOB
														if (Win32Spool.IsDebugSniffEvents) SniffLog(false, " - PNID {0}/{1}: Id={2}; Type=JOB; Field={3}; Data={4}/0x{5} ({6})", i + 1, info.Count, data.Id, (JOB_NOTIFY_FIELD) data.Field, data.Data.Buffer.Size, data.Data.Buffer.Pointer.ToString("x"), data.DataType);
														ProcessJobNotification(ref data, refreshed);
														continue;
													}
												default:
													{
														if (Win32Spool.IsDebugSniffEvents) SniffLog(false, " - PNID {0}/{1}: UNKNOWN TYPE 0x{2:x}; Id={3}; Field=0x{4:x}; Data={5}/0x{6} ({7})", i + 1, info.Count, data.Type, data.Id, data.Field, data.Data.Buffer.Size, data.Data.Buffer.Pointer.ToString("x"), data.DataType);
														continue;
													}
											}
										}
									}
								}
								catch (Exception e) when (!e.IsFatalError())
								{
									// Errors while handling one batch are logged, and the loop
									// continues after a 100 ms pause.
									Sioux.Fatal("UNCAUGHT EXCEPTION IN MAIN SPOOLER MONITOR !!!", e);
									if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "# crash {0}: {1}", e.GetType().Name, e.Message);
									// Sleep pour éviter de spinner comme un fou
									Thread.Sleep(TimeSpan.FromMilliseconds(100));
								}
								finally
								{
									// Frees whatever buffer is still held, including after errors,
									// so each batch's spooler memory is returned.
									if (options != IntPtr.Zero)
									{ // aie! quelqu'un à oublié de liberer la memoire? **IMPORTANT**
										if (!Spool32API.SafeNativeMethods.FreePrinterNotifyInfo(options))
										{
											if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "# FreePrinterNotifyInfo(0x{0}) failed!", options.ToString("x"));
										}
									}
								}
								break;
							}
						case 0x102: // WAIT_TIMEOUT
							break;
						default:
							{
								if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
									Sioux.Profile($"Received unknown spooler notification 0x{err:x} on printer '{m_name}'");
								if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "# Unknown message type: 0x{0:x}", err);
								break;
							}
					}
				}
			}
			catch (ThreadAbortException)
			{
				if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
					Sioux.Debug("$$$ Thread aborted on printer '" + m_name + "'");
				// ResetAbort lets the thread end normally after StopMonitor or Close aborted it.
				Thread.ResetAbort();
			}
			catch (Exception e)
			{
				// Any other exception ends monitoring: Status then reports Error and
				// SpoolerCrashed is raised, even during a shutdown when the logging is skipped.
				m_monitorFailed = true;
				try
				{
					if (!HardwareInfo.ComputerShutdownStarted)
					{
						Sioux.Error("Spooler Handler Crashed on printer '" + m_name + "' : " + e.Message);
						Sioux.EventLog("CAUTION! A fatal error occured in the print spooler monitoring thread of printer '" + m_name + "' : " + e.Message + ". All print jobs made on this printing queue will be ignored until the next restart of the service!", EventLogEntryType.Warning);
					}
				}
				catch
				{ }
				m_spoolerCrashedHandler?.Invoke(this, m_name);
			}
			finally
			{
				m_thread = null;
				m_running = false;
			}
		}

		/// <summary>
		/// Turns one printer field into a dispatcher event: status changes are sent even after a
		/// refresh, while configuration fields are sent only when they were not replayed by a
		/// REFRESH.
		/// </summary>
		private void ProcessPrinterNotification(ref PRINTER_NOTIFY_INFO_DATA notifyData, bool refreshed)
		{
			var now = DateTimeOffset.Now;
			var field = (PRINTER_NOTIFY_FIELD)notifyData.Field;
			var dispatcher = m_dispatcher;

			switch (field)
			{
				case PRINTER_NOTIFY_FIELD.STATUS:
					{
						// The status arrives as a 32-bit value and is mapped with MapStatus before
						// dispatch.
						var spoolStatus = (PRINTER_STATUS)(uint)notifyData.ReadAsInt32();
						var newStatus = MapStatus(spoolStatus);
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"PRINTER_NOTIFY_FIELD_STATUS 0x{spoolStatus:x} (~{newStatus}) on printer '{m_name}'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD_STATUS(0x{0:x} = {0}) ~{1}", spoolStatus, newStatus);

						dispatcher?.Notify(this, new PrinterEventArgs(this.Id, newStatus, false, now, 0));
						return;
					}
				case PRINTER_NOTIFY_FIELD.DRIVER_NAME:
					{
						var driverName = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Driver for printer '" + m_name + "' is '" + driverName + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.DRIVER_NAME('{0}')", driverName);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.Driver, driverName, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.PORT_NAME:
					{
						var port = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Port for printer '" + m_name + "' is '" + port + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.PORT_NAME('{0}')", port);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.Port, port, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.PRINT_PROCESSOR:
					{
						var printProcessor = notifyData.ReadDataAsString();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Print Processor for printer '" + m_name + "' is '" + printProcessor + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.PRINT_PROCESSOR('{0}')", printProcessor);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.PrintProcessor, printProcessor, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.DEVMODE:
					{ // Modification de devmode + DATA PRIVEE DU DRIVER!!!

						// Only the DEVMODE size is read; the event carries no value, so listeners
						// must reload the configuration themselves.
						uint cbDevMode = notifyData.Data.Buffer.Size;

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile($"DEVMODE for printer '{m_name}' takes {cbDevMode} bytes");

						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.DEVMODE({0} bytes)", cbDevMode);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.DevMode, null, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.PARAMETERS:
					{
						var parameters = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Parameters for printer '" + m_name + "' are '" + parameters + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.PARAMETERS('{0}')", parameters);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.Parameters, parameters, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.COMMENT:
					{
						var comment = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Comment for printer '" + m_name + "' is '" + comment + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.COMMENT('{0}')", comment);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.Description, comment, false));
						}
						break;
					}
				case PRINTER_NOTIFY_FIELD.LOCATION:
					{
						var location = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Location for printer '" + m_name + "' is '" + location + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.LOCATION('{0}')", location);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.Location, location, false));
						}
						break;
					}

				case PRINTER_NOTIFY_FIELD.SEPFILE:
					{
						var sepFile = notifyData.ReadDataAsString();

						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents) Sioux.Profile("Separator File for printer '" + m_name + "' is '" + sepFile + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > PRINTER_NOTIFY_FIELD.SEPFILE('{0}')", sepFile);

						if (!refreshed && dispatcher != null)
						{
							dispatcher.Notify(this, new PrinterConfigurationEventArgs(this, PrinterConfigurationChangedItem.SeparatorFile, sepFile, false));
						}
						break;
					}
				default:
					if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
						Sioux.Profile("Printer '" + m_name + "' sent unknown configuration event: " + field);
					// Unknown fields are sniffed according to their data type, as two numbers, as
					// a string, or as size and pointer.
					if (Win32Spool.IsDebugSniffEvents)
					{
						switch (notifyData.DataType)
						{
							case PRINTER_NOTIFY_INFO_DATATYPE.TABLE_DWORD:
								SniffLog(false, "   > PRINTER_NOTIFY_FIELD.{0}({1}, {2}: {3}, {4})", field, notifyData.Id, notifyData.DataType, notifyData.Data.Array.Item0, notifyData.Data.Array.Item1);
								break;
							case PRINTER_NOTIFY_INFO_DATATYPE.TABLE_STRING:
								SniffLog(false, "   > PRINTER_NOTIFY_FIELD.{0}({1}, {2}: '{3}')", field, notifyData.Id, notifyData.DataType, notifyData.Data.AsString());
								break;
							default:
								SniffLog(false, "   > PRINTER_NOTIFY_FIELD.{0}({1}, {2}: {3}/0x{4})", field, notifyData.Id, notifyData.DataType, notifyData.Data.Buffer.Size, notifyData.Data.Buffer.Pointer.ToString("x"));
								break;
						}
					}

					break;
			}
		}

		/// <summary>
		/// Turns one job field into a dispatcher event keyed by the job id as a string; only
		/// creation, status and title are dispatched, while page, byte and position counts are just
		/// logged.
		/// </summary>
		private void ProcessJobNotification(ref PRINTER_NOTIFY_INFO_DATA notifyData, bool refreshed)
		{
			var dispatcher = m_dispatcher;

			var field = (JOB_NOTIFY_FIELD)notifyData.Field;
			var jobId = notifyData.Id.ToString();

			switch (field)
			{
				// The printer name field is taken as the sign that a new job was added.
				case JOB_NOTIFY_FIELD.PRINTER_NAME:
					{ // Ajout d'un job dans la file
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("NewJob notification for Job[" + jobId + "]");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > NEW_JOB({0})", jobId);

						dispatcher?.Notify(this, new JobEventArgs(jobId, HALJobStatus.Created));
						break;
					}
				case JOB_NOTIFY_FIELD.STATUS:
					{  // Notification de changement de status du job
						// The status bits are mapped by Win32Job.MapStatus to a HAL job status.
						var jobStatus = (JOB_STATUS)(uint)notifyData.ReadAsInt32();
						var halStatus = Win32Job.MapStatus(jobStatus);
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
						{
							Sioux.Debug($"Status notification for Job[{jobId}]: {halStatus} (0x{(uint) jobStatus:x} = {jobStatus})");
						}
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_STATUS({0}, 0x{1:x} ~ {1}, {2})", jobId, jobStatus, halStatus);

						dispatcher?.Notify(this, new JobEventArgs(jobId, halStatus));
						break;
					}
				case JOB_NOTIFY_FIELD.PAGES_PRINTED:
					{ // Notification de page imprimée courante pendant l'impression
						int pagesPrinted = notifyData.ReadAsInt32();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Page Printed of Job[" + jobId + "] set to #" + pagesPrinted + " (printing)");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_PAGES_PRINTED({0}, {1})", jobId, pagesPrinted);
						break;
					}
				case JOB_NOTIFY_FIELD.TOTAL_PAGES:
					{ // Notification du nombre de page total généré pendant une impression
						int totalPages = notifyData.ReadAsInt32();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Page Spooled of Job[" + jobId + "] set to #" + totalPages + " (spooling)");

						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_TOTAL_PAGES({0}, {1} pages)", jobId, totalPages);
						break;
					}
				case JOB_NOTIFY_FIELD.BYTES_PRINTED:
					{ // Notification du nombre d'octets courant imprimés pendant l'impression (n'arrive qu'avec des printers, pas des fax)
						long bytesPrinted = notifyData.Data.AsInt64();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Bytes Printed of Job[" + jobId + "] set to " + bytesPrinted + " (printing)");

						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_BYTES_PRINTED({0}, {1} bytes)", jobId, bytesPrinted);
						break;
					}
				case JOB_NOTIFY_FIELD.TOTAL_BYTES:
					{ // Notification du nombre d'octets total imprimable pendant une impression
						long bytesSpooled = notifyData.Data.AsInt64();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Bytes Spooled of Job[" + jobId + "] set to " + bytesSpooled + " (spooling)");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_TOTAL_BYTES({0}, {1} bytes)", jobId, bytesSpooled);
						break;
					}
				case JOB_NOTIFY_FIELD.DOCUMENT:
					{ // // Changement de titre du job
						string title = notifyData.ReadDataAsString();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Title of Job[" + jobId + "] set to '" + title + "'");
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_DOCUMENT({0}, '{1}')", jobId, title);
						// Sent as a Title property change carrying the new text.
						dispatcher?.Notify(this, new JobEventArgs(jobId, "Title", title));
						break;
					}
				case JOB_NOTIFY_FIELD.POSITION:
					{ // Changement de poistion du job dans la file d'attente
						int position = notifyData.ReadAsInt32();
						if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
							Sioux.Profile("Position of Job[" + jobId + "] set to #" + position);
						if (Win32Spool.IsDebugSniffEvents) SniffLog(false, "   > JOB_NOTIFY_FIELD_POSITION({0}, #{1})", jobId, position);
						break;
					}
				default:
					if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
						Sioux.Profile("Job[" + jobId + "] received unknown notification of type " + field);
					if (Win32Spool.IsDebugSniffEvents)
					{
						switch (notifyData.DataType)
						{
							case PRINTER_NOTIFY_INFO_DATATYPE.TABLE_DWORD:
								SniffLog(false, "   > JOB_NOTIFY_FIELD.{0}({1}, {2}: {3}, {4})", field, notifyData.Id, notifyData.DataType, notifyData.Data.Array.Item0, notifyData.Data.Array.Item1);
								break;
							case PRINTER_NOTIFY_INFO_DATATYPE.TABLE_STRING:
								SniffLog(false, "   > JOB_NOTIFY_FIELD.{0}({1}, {2}: '{3}')", field, notifyData.Id, notifyData.DataType, notifyData.Data.AsString());
								break;
							default:
								SniffLog(false, "   > JOB_NOTIFY_FIELD.{0}({1}, {2}: {3}/0x{4})", field, notifyData.Id, notifyData.DataType, notifyData.Data.Buffer.Size, notifyData.Data.Buffer.Pointer.ToString("x"));
								break;
						}
					}
					break;
			};
		}
		#endregion

		#region HALPrinterDeviceStatusNotifier Members...

		/// <summary>
		/// Receives status from a monitor: a status that differs from the current one is pushed
		/// into the spooler with SetStatus, with failures logged but not rethrown, and the event is
		/// then forwarded.
		/// </summary>
		public void NotifyStatusEvent(object sender, PrinterEventArgs e)
		{
			// peut overrider le status de l'imprimante!
			if (Status != e.Status)
			{
				try
				{
					SetStatus(e.Status);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning($"Failed to set status of printer '{m_name}' to {e.Status} : {ex.Message}");
				}
			}
			m_dispatcher?.Notify(this, e);
		}

		/// <summary>
		/// Supply and configuration events from monitors are forwarded unchanged to the dispatcher.
		/// </summary>
		public void NotifySuppliesEvent(object sender, PrinterSuppliesEventArgs e)
		{
			m_dispatcher?.Notify(this, e);
		}

		public void NotifyConfigEvent(object sender, PrinterConfigurationEventArgs e)
		{
			m_dispatcher?.Notify(this, e);
		}

		#endregion

		public IHALMonitor AuxMonitor
		{
			get { return m_auxMonitor; }
		}

		/// <summary>
		/// Queue counters come only from a status master; otherwise the counters are left as they
		/// are.
		/// </summary>
		public void FillQueuesCounters(HALQueuesCounters counters)
		{
			if (m_statusMaster != null)
			{
                m_statusMaster.FillQueuesCounters(counters);
			}
		}

		/// <summary>
		/// Fills the driver fields from this printer, then lets the status master overwrite them.
		/// </summary>
		public void FillQueueMetaData(HALQueueMetaData metas)
		{
			Contract.NotNull(metas, nameof(metas));

			metas.Driver = Driver;
			metas.DriverVersion = DriverVersion;
			metas.DriverDate = DriverDate;
			metas.PnpHardwareId = PnpHardwareId;
			metas.Brand = Brand;
			
			// surcharger avec les info du monitor?
			((IHALStatusMonitor) m_statusMaster)?.FillQueueMetaData(metas);
		}

		#region IDisposable Members...

		/// <summary>
		/// Explicit disposal closes the printer if it is opened and suppresses finalization.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Close runs only on explicit disposal; both paths then set the stop flag and drop the
		/// monitors, handlers, dispatcher and configuration path.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_opened)
				{
					try { Close(); }
					catch (Exception e) when (!e.IsFatalError()) { }
				}
			}
			m_mustStop = true;

			m_auxMonitor = null;
			m_statusMaster = null;
			m_spoolerCrashedHandler = null;
			m_jobStatusChangedHandler = null;
			m_jobPropertyChangedHandler = null;
			m_printerStatusChangedHandler = null;
			m_printerConfigurationChangedHandler = null;
			m_printerSuppliesChangedHandler = null;
			m_dispatcher = null;

			m_xpath = null;
			m_opened = false;
		}

		#endregion


		#region Helpers...

		/// <summary>
		/// Tri-state cache cell for a bool? answer stored in one int: 0 not computed, 1 null, 2
		/// false, 3 true, so default(CachedProperty) reads as not computed.
		/// </summary>
		[DebuggerDisplay("{ToString(),nq}")]
		internal struct CachedProperty : IEquatable<CachedProperty>, IEquatable<bool?>, IEquatable<bool>
		{
			private const int UNINITIALIZED = 0;
			private const int IS_NULL = 1;
			private const int IS_FALSE = 2;
			private const int IS_TRUE = 3;

			private int m_value;

			public CachedProperty(bool? value)
			{
				m_value = value == null ? IS_NULL : value.Value ? IS_TRUE : IS_FALSE;
			}

			public CachedProperty(bool value)
			{
				m_value = value ? IS_TRUE : IS_FALSE;
			}

			public bool HasValue => m_value != UNINITIALIZED;

			/// <summary>
			/// Throws while not computed, so callers set the value first.
			/// </summary>
			public bool? Value => m_value switch
			{
				IS_FALSE => false,
				IS_TRUE => true,
				IS_NULL => null,
				_ => throw new InvalidOperationException("The value is not known at this time.")
			};

			/// <summary>
			/// Returns null both when nothing is computed and when null was cached.
			/// </summary>
			public bool? GetValueOrDefault()
			{
				return m_value switch
				{
					IS_FALSE => false,
					IS_TRUE => true,
					_ => null
				};
			}

			public bool? GetValueOrDefault(bool? defaultValue)
			{
				switch (m_value)
				{
					case IS_FALSE: return false;
					case IS_TRUE: return true;
					case IS_NULL: return null;
					default: return defaultValue;
				}
			}

			/// <summary>
			/// Falls back to defaultValue both when nothing is computed and when null was cached.
			/// </summary>
			public bool GetValueOrDefault(bool defaultValue)
			{
				switch (m_value)
				{
					case IS_FALSE: return false;
					case IS_TRUE: return true;
					default: return defaultValue;
				}
			}

			public void SetValue(bool? value)
			{
				m_value = value == null ? IS_NULL : value.Value ? IS_TRUE : IS_FALSE;
			}

			public void SetValue(bool value)
			{
				m_value = value ? IS_TRUE : IS_FALSE;
			}

			public void Reset()
			{
				m_value = UNINITIALIZED;
			}

			public override string ToString()
			{
				switch (m_value)
				{
					case IS_TRUE: return "True";
					case IS_FALSE: return "False";
					case IS_NULL: return "Null";
					default: return "Unknown";
				}
			}


			public override int GetHashCode() => m_value;

			/// <summary>
			/// A null object equals a cached null, a bool compares as true or false, and any other
			/// type is unequal.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null) return m_value == IS_NULL;
				if (obj is bool b) return this.Equals(b);
				return obj is CachedProperty p && this.Equals(p);
			}
			public bool Equals(CachedProperty other) => other.m_value == this.m_value;
			/// <summary>
			/// A cell that is not computed never equals a bool?; otherwise both the value and the
			/// null-ness must match, e.g. a cached null equals null but not false.
			/// </summary>
			public bool Equals(bool? other) => this.HasValue && this.Value.GetValueOrDefault() == other.GetValueOrDefault() && this.Value.HasValue == other.HasValue;
			/// <summary>
			/// Parsed as (m_value == IS_TRUE) == other, so a cached null or an uncomputed cell
			/// equals false.
			/// </summary>
			public bool Equals(bool other) => m_value == IS_TRUE == other;
		}

		#endregion
	}
}
