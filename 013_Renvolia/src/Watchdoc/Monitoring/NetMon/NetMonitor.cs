/*
 * Polls one network printer over SNMP and keeps its status, condition flags, supply levels and
 * page counters, which it serves as XML, JSON, localized messages and counter objects. Start
 * checks the stored profiles and device signature and may run autoconf; it then builds the status
 * controller and a timer whose callback runs LoopStatus, then Tick, then ControlStatus, and
 * finally PaceMaker to refresh expired cache entries. All values are read through GetInts,
 * GetStrings and GetULongs, which use GetFromCacheOrCreate to either run a registered
 * SnmpMonitorRequest or compute a rule in IntMathOp, storing each result in a DynamicCache with
 * its own expiry. Profile XPaths are resolved through GetPathOfProfile and memoised per instance.
 * Status fields are shared between the polling thread and callers under a lock on the status
 * controller, and changes are pushed to the IHALDeviceStatusNotifier.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Time.Testing;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Monitoring.NetMon.Snmp;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{
	/// <summary>
	/// Monitors a single device id: it owns the SNMP connection, the value cache, the lazily built
	/// request table and the last known status flags. The timer thread writes these and the Output
	/// and Get methods read them.
	/// </summary>
	public sealed class NetMonitor : IHALMonitor, IHALStatusMonitor, IDisposable
	{
		/// <summary>
		/// Lower-case keywords matched as substrings. ColorPresent ignores case, but
		/// GetColorantIndexes only matches because it lower-cases labels and descriptions before
		/// testing them.
		/// </summary>
		private const string KEYWORD_BLACK = "black";
		private const string KEYWORD_CYAN = "cyan";
		private const string KEYWORD_MAGENTA = "magenta";
		private const string KEYWORD_YELLOW = "yellow";

		/// <summary>
		/// Identifies the queue in log lines, event arguments and the id attribute of the status
		/// XML.
		/// </summary>
		private readonly string m_id;
		/// <summary>
		/// Copied from config.XPath at construction; Start builds the device profile selection from
		/// it and DoAutoconf passes it to Autoconf.
		/// </summary>
		private readonly string m_xpath;
		/// <summary>
		/// Holds requests registered by AddRequest, keyed by item id with ordinal comparison. Every
		/// access takes a lock on this dictionary because the timer thread and output callers look
		/// items up concurrently. AddRequest calls Add, so callers look the id up with GetRequest
		/// first, since Add throws on an id that is already present.
		/// </summary>
		private readonly Dictionary<string, SnmpMonitorRequest> m_requests = new Dictionary<string, SnmpMonitorRequest>(StringComparer.Ordinal);

		/// <summary>
		/// Long-lived connection used by every cached request. It is created by
		/// InitStatusController or SwitchSnmpConnection and disposed by ResetConfig,
		/// SwitchSnmpConnection and Dispose; requests pass it with a null-forgiving operator.
		/// </summary>
		private ISnmpConnection? m_snmpCnx;
		/// <summary>
		/// Item id to last fetched array (int[], string[] or ulong[]). Each Set call passes its own
		/// expiry; PaceMaker reads the expired keys to decide what to re-poll.
		/// </summary>
		private DynamicCache<object?> m_cache;
		/// <summary>
		/// Created once in Start under lock(this) and taken atomically by Stop; IsRunning reports
		/// whether it is set.
		/// </summary>
		private Timer? m_controlStatusTimer;
		/// <summary>
		/// Null means this instance is not a status monitor: every Is*Monitor property,
		/// ControlStatus and Tick test it before doing any SNMP work.
		/// </summary>
		private SnmpStatusController? m_statusController;
		/// <summary>
		/// Time spent in each HALDeviceStatus, with one column per enum value, kept in 60 rolling
		/// slots. Tick adds elapsed time to the current slot and FillStatusCounters reads it and
		/// advances to the next slot.
		/// </summary>
		private RollingStatusCounters m_statusCounters = new(STATUS_COUNTERS_COUNT, 60);
		/// <summary>
		/// Zero means never measured, so ControlStatus sends an initial ping. MaxValue means the
		/// last ping failed, which suppresses cache refreshes and hides the ping in the XML. Any
		/// other value is the last round trip.
		/// </summary>
		private TimeSpan m_pingTime;
		/// <summary>
		/// Last status applied by ControlStatus; GetFromCacheOrCreate refuses blocking SNMP calls
		/// while it is Unknown or Unreachable.
		/// </summary>
		private HALDeviceStatus m_status = HALDeviceStatus.Unknown;
		/// <summary>
		/// Starts true so that the Status getter is allowed to poll before the first ControlStatus
		/// pass has run.
		/// </summary>
		private bool m_snmpReachable = true;
		/// <summary>
		/// Reset to zero on each status change, then incremented by every On* notification and
		/// carried in PrinterEventArgs.
		/// </summary>
		private int m_statusNotifiedCount;
		/// <summary>
		/// Time of the last notified change, used by StatusSince and by the "for N minutes"
		/// suffixes in GetExtendedErrorMessage.
		/// </summary>
		private DateTimeOffset m_statusSince = DateTimeOffset.Now;
		/// <summary>
		/// Start of the interval that Tick charges to the current status column; ControlStatus also
		/// moves it to the previous m_lastCheck.
		/// </summary>
		private DateTimeOffset m_previousCheck = DateTime.UtcNow;
		/// <summary>
		/// Makes the first non-forced Tick fill the cache synchronously through a fake GetXML pass;
		/// later ticks only refresh expired keys.
		/// </summary>
		private bool m_first = true;

		/// <summary>
		/// Set true only at the end of Start. LoopStatus, ControlStatus and the cartridge/tray
		/// outputs do nothing useful while it is false.
		/// </summary>
		private bool m_isStarted;
		/// <summary>
		/// True while Start decides on and runs autoconf; OutputCartridgeLevels and
		/// OutputTrayLevels return nothing during that time.
		/// </summary>
		private bool m_isAutodetecting;
		/// <summary>
		/// Condition flags. ControlStatus snapshots them, recomputes them, then writes them back
		/// together under the controller lock, and compares them with the snapshot to decide
		/// notifications and cache resets.
		/// </summary>
		private bool m_isPaperLow;
		private bool m_isPaperOut;
		private bool m_isPaperJam;
		private bool m_isInkLow;
		private bool m_isInkOut;
		private bool m_isDoorOpen;
		private bool m_isWarmingUp;
		private bool m_isMaintenanceRequired;
		private bool m_isBusy;
		/// <summary>
		/// Last action and error texts with their timestamps, shown in the status XML. Use the
		/// LastAction and LastError properties so that the dates are kept in step.
		/// </summary>
		private string? m_lastAction;
		private DateTimeOffset m_lastActionDate;
		private string? m_lastError;
		private DateTimeOffset m_lastErrorDate;
		/// <summary>
		/// Null until the first poll. IsOkToCheckStatus uses it to limit the synchronous polls made
		/// from getters to one every 5 seconds.
		/// </summary>
		private DateTimeOffset? m_lastCheck;
		private bool m_disposed;

		private HALDeviceStatus m_previousStatus;
		/// <summary>
		/// Starts from CreateAlreadyCancelledSource. Start calls GetOrCreateCancellationSource on
		/// it before any polling, Stop cancels it and Dispose deletes it; Token reads from it.
		/// </summary>
		private CancellationTokenSource m_cts = CancellationTokenSourceExtensions.CreateAlreadyCancelledSource();
		/// <summary>
		/// Host name and SNMP settings of the device, replaced as a whole by SwitchSnmpConnection.
		/// </summary>
		private SnmpMonitoringParameters m_deviceParams;
		/// <summary>
		/// Passed by ref to PathOf in GetPathOfProfile, so those calls may replace the node this
		/// field refers to.
		/// </summary>
		private ConfigNode m_config;
		/// <summary>
		/// Snapshot from the previous FillSuppliesCounters call. Supply flags are only raised for
		/// values that differ from it, so the first call, when it is null, never raises a supplies
		/// event.
		/// </summary>
		private HALQueuesCounters? m_countersBefore;
		/// <summary>
		/// -1 means not resolved yet. SuppliesWarningLevel reads the configuration once and keeps
		/// the result for the life of the instance.
		/// </summary>
		private int m_supplyWarningLevel = -1;
		/// <summary>
		/// Ids that GetInts found to have no SNMP request, so they are treated as computed rules.
		/// Only whether a key is present matters; the stored value is always true.
		/// </summary>
		private readonly Dictionary<string, bool> m_cacheIsInthMathOp = new(StringComparer.Ordinal);
		/// <summary>
		/// Memo from profile sub-path to resolved XPath, where a leading '#' marks a path taken
		/// from the default config and PROFILE_NOT_FOUND marks a miss. DoAutoconf and ResetConfig
		/// clear it because profiles change.
		/// </summary>
		private Dictionary<string, string?> m_cachePathOfProfile = [ ];
		/// <summary>
		/// Receives status, configuration and supplies events; Dispose nulls it so that later
		/// notifications go nowhere.
		/// </summary>
		private IHALDeviceStatusNotifier? m_device;

		/// <summary>Mono-thread token to ensure that only one loop at a time is running</summary>
		private int m_loopStatusProcessing;
		/// <summary>
		/// Profiling totals updated in the finally block of LoopStatus and written into the status
		/// XML once at least one loop has run.
		/// </summary>
		private long m_loopStatusTotalCount;
		private TimeSpan m_loopStatusTotalDuration;
		private TimeSpan m_loopStatusLastDuration;
		/// <summary>
		/// Counts LoopStatus runs across all instances; it is updated with Interlocked because many
		/// timers run at once.
		/// </summary>
		private static long s_globalLoopStatusCount;

		/// <summary>
		/// LoopStatus moves IDLE to PROCESSING by compare-exchange and only moves PROCESSING back
		/// to IDLE. Stop writes ABORTED, so a loop still running cannot reset the state and any
		/// later callback is skipped until Start writes IDLE again.
		/// </summary>
		private const int LOOP_STATE_IDLE = 0;
		private const int LOOP_STATE_PROCESSING = 1;
		private const int LOOP_STATE_ABORTED = 2;

		/// <summary>
		/// Logger for this component; most calls first test a level property such as IsInfo or
		/// IsDebug so that messages are only built when they will be logged.
		/// </summary>
		private readonly static SiouxSink Sioux = new("NETMON", nameof(NetMonitor));
		public readonly static Version Version = KTL.GetAssemblyVersion(typeof(NetMonitor));

		/// <summary>
		/// Sizes the status columns. Code indexes them with (int) status, so the HALDeviceStatus
		/// values must run from 0 to count-1.
		/// </summary>
		private readonly static int STATUS_COUNTERS_COUNT = Enum.GetValues(typeof(HALDeviceStatus)).Length;

		/// <summary>
		/// Cached for sub-paths that no profile defines, so repeated lookups of a missing path skip
		/// the XPath search; it cannot be confused with a '#'-prefixed path.
		/// </summary>
		private const string PROFILE_NOT_FOUND = "$";

		/// <summary>
		/// Shared by every instance and locked in Start, because System.Random is not safe for
		/// concurrent use.
		/// </summary>
		private readonly static Random s_rnd = new ();

		/// <summary>
		/// Start sets it after running Autoconf.DetectHostEncoding, so encoding detection happens
		/// at most once per instance.
		/// </summary>
		public bool HasEncodingBeenComputed { get; set; }

		/// <summary>
		/// Builds the monitoring parameters from an SNMP configuration, then runs the main
		/// constructor.
		/// </summary>
		public NetMonitor(IHALDeviceStatusNotifier device, string id, ConfigNode config, ISnmpConfig snmpConfig)
			: this(device, id, config, SnmpMonitoringParameters.Create(snmpConfig))
		{ }

		/// <summary>
		/// Filled by Autoconf.DetectHostEncoding and passed to every string request and to the
		/// signature computation, so that device strings decode the same way throughout.
		/// </summary>
		public EncodingTable Encodings { get; } = new ();

		/// <summary>
		/// Checks its arguments, loads the shared netmon config and profile documents, and stores
		/// the references. No network activity happens until Start or ControlStatus.
		/// </summary>
		public NetMonitor(IHALDeviceStatusNotifier device, string id, ConfigNode config, SnmpMonitoringParameters parameters)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(config.XPath, nameof(config));
			Contract.NotNull(parameters, nameof(parameters));

			// Both documents are static and shared by all monitors; they are used by the profile
			// and enum lookups throughout the class.
			SnmpNetmonConfig.Load();
			SnmpNetmonProfiles.Load();

			m_device = device;
			m_id = id;
			m_config = config;
			m_xpath = config.XPath;
			m_deviceParams = parameters;
			// Default expiry of five minutes for the cache; most entries are set with their own
			// request or rule expiry instead.
			m_cache = new (TimeSpan.FromMinutes(5));
		}

		/// <summary>
		/// The finalizer runs Dispose(false), which only drops references and leaves the timer,
		/// connection and cache to their own finalization.
		/// </summary>
		~NetMonitor()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Standard dispose pattern. m_disposed makes a second call a no-op. Managed objects are
		/// only disposed when disposing is true, but references are nulled in both paths.
		/// ControlStatus rechecks m_disposed under the controller lock because it can be running on
		/// the timer thread at that moment.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (m_disposed) return;
			m_disposed = true;

			if (disposing)
			{
				// Cancels before disposing the timer and connection so that in-flight requests
				// observe cancellation rather than a disposed connection.
				CancellationTokenSourceExtensions.CancelAndDeleteCancellationSource(ref m_cts);
				m_controlStatusTimer?.Dispose();
				m_snmpCnx?.Dispose();
				m_cache?.Dispose();

				m_lastAction = m_lastError = "Disposed";
				m_lastActionDate = m_lastErrorDate = DateTimeOffset.Now;
			}

			m_device = null;
			m_controlStatusTimer = null;
			m_cache = null!;
			m_snmpCnx = null;
			m_statusController = null;
			// A default struct leaves Slots null; Current, Clear and ComputeTotal test for that,
			// so later status reads return nothing instead of failing.
			m_statusCounters = default;
			m_cachePathOfProfile = null!;
		}

		/// <summary>
		/// Guards the public output and getter methods; its message includes the monitor id.
		/// </summary>
		private void ThrowIfDisposed()
		{
			if (m_disposed)
			{
				throw new ObjectDisposedException(null, $"NetMonitor({m_id}) is already disposed");
			}
		}

		/// <summary>
		/// The date is only stamped for a non-null value, so clearing the error keeps the time of
		/// the last real error.
		/// </summary>
		public string? LastError
		{
			get => m_lastError;
			set
			{
				m_lastError = value;
				if (value != null) m_lastErrorDate = DateTimeOffset.Now;
			}
		}

		/// <summary>
		/// Every assignment, null included, stamps the action date.
		/// </summary>
		public string? LastAction
		{
			get => m_lastAction;
			set
			{
				m_lastAction = value;
				m_lastActionDate = DateTimeOffset.Now;
			}
		}

		/// <summary>
		/// Zero until Start creates the timer; it then holds the refresh period, which is also
		/// reported as "frequency" in the status XML.
		/// </summary>
		public TimeSpan StatusFrequency { get; private set; } = TimeSpan.Zero;

		/// <summary>Temps d'attente entre chaque ping lorsque le status du pri original est bon</summary>
		internal TimeSpan PingDelay => TimeSpan.FromMilliseconds(m_config.GetLong("ping-timeout-ms", 300));

		/// <summary>Temps d'attente entre chaque ping lorsque le status du pri original est mauvais</summary>
		internal TimeSpan OfflinePingDelay => TimeSpan.FromSeconds(2);

		/// <summary>
		/// Replaces the cache's time provider with a WarpTimeProvider (factor 1000, starting now)
		/// when enabled and passes null otherwise, which changes how the cache measures expiry.
		/// </summary>
		internal void SetWarpSpeed(bool enabled)
		{
			m_cache.SetTimeProvider(enabled ? new WarpTimeProvider(1000d, DateTime.Now) : null);
		}

		/// <summary>
		/// Exposes the live cache; after Dispose this returns null.
		/// </summary>
		public DynamicCache<object?> Cache => m_cache;

		/// <summary>
		/// Runs autoconf with the current parameters and encodings. The message goes to LastError,
		/// where null clears it without touching the date. The path memo is cleared because
		/// autoconf rewrites the profiles it points to.
		/// </summary>
		public bool DoAutoconf(bool forceAutoconf)
		{
			var (success, message) = Autoconf.DoAutoconf(m_xpath, forceAutoconf, m_deviceParams, this.Encodings);
			this.LastError = message;

			// Vider le cache des path!
			m_cachePathOfProfile?.Clear();

			return success;
		}

		public string MonitorType => "NETMON";

		public string Id => m_id;

		public string Name => "Network Printer Monitor";

		public string XPath => m_xpath;

		/// <summary>
		/// Writes one awd:monitor element. Each risky part (status message, cached summary XML,
		/// alerts) has its own try/catch so that a failure writes an error node or nothing and the
		/// element is still closed.
		/// </summary>
		public void OutputStatus(CrystalXmlWriter builder, StringBuilder sb, WmlLanguagePack wmlPack)
		{
			builder.Write(sb, "<awd:monitor", 4);
			builder.WriteAttribute(sb, "id", Id);
			builder.WriteAttribute(sb, "type", MonitorType);
			builder.WriteAttribute(sb, "name", Name);
			builder.WriteAttribute(sb, "enabled", IsRunning);
			builder.WriteLine(sb, ">", 0);

			// The started node uses m_isStarted, while the enabled attribute above uses IsRunning,
			// meaning the timer exists; the two differ for nothread starts and for starts with no
			// status profile.
			builder.WriteLine(sb, "<status>", 4)
				.WriteTextNode(sb, "started", m_isStarted, 1)
				.WriteTextNode(sb, "type", "SnmpStatus", 5)
				.WriteTextNode(sb, "frequency", Math.Ceiling(this.StatusFrequency.TotalSeconds), 5);

			if (m_isAutodetecting)
			{
				builder.WriteTextNode(sb, "detecting", true, 1);
			}
			if (!string.IsNullOrEmpty(m_lastAction))
			{
				builder
					.WriteTextNode(sb, "last-action", m_lastAction, 1)
					.WriteTextNode(sb, "last-action-date", m_lastActionDate.LocalDateTime, 1);
			}
			if (!string.IsNullOrEmpty(m_lastError))
			{
				builder
					.WriteTextNode(sb, "last-error", m_lastError, 1)
					.WriteTextNode(sb, "last-error-date", m_lastErrorDate.LocalDateTime, 1);
			}

			try
			{
				string? message = GetStatusMessage(wmlPack);
				if (!string.IsNullOrEmpty(message))
				{
					builder.WriteTextNode(sb, "status", message, 1);
				}
			}
			catch (Exception e)
			{
				builder.WriteTextNode(sb, "error", e.ToString(), 1);
			}

			// Seconds since the last notified change, truncated to an integer.
			builder.WriteTextNode(sb, "status-since", (int) this.StatusSince.TotalSeconds, 1);
			builder.WriteTextNode(sb, "ip-address", this.CurrentIpAddress, 1);
			builder.WriteTextNode(sb, "host-address", this.IpAddress, 1);

			// MaxValue marks a failed ping, so the node is left out rather than written as a huge
			// number.
			if (m_pingTime != TimeSpan.MaxValue)
			{
				builder.WriteTextNode(sb, "ping", Math.Round(m_pingTime.TotalMilliseconds, 1, MidpointRounding.AwayFromZero), 1);
			}

			builder.WriteTextNode(sb, "snmp", m_snmpReachable, 1);
			// PacketLoss is already a percent; it is rounded to one decimal, for example 2.345
			// becomes 2.3 and 2.35 becomes 2.4 with away-from-zero rounding.
			builder.WriteTextNode(sb, "packetloss", Math.Round(this.PacketLoss, 1, MidpointRounding.AwayFromZero), 1);

			if (m_statusController != null)
			{
				TimeSpan uptime = m_statusController.GetUptime();
				// MinValue and MaxValue are treated as "uptime unknown" and produce no node.
				if (uptime != TimeSpan.MinValue && uptime != TimeSpan.MaxValue)
				{
					builder.WriteTextNode(sb, "uptime", (long) uptime.TotalSeconds, 1);
				}
			}

			// profiling
			if (0 < m_loopStatusTotalCount)
			{
				// Durations are written in seconds as doubles; "last" is the most recent
				// LoopStatus run.
				builder
					.WriteTextNode(sb, "profiling-status-count", m_loopStatusTotalCount, 1)
					.WriteTextNode(sb, "profiling-status-total", m_loopStatusTotalDuration.TotalSeconds, 1)
					.WriteTextNode(sb, "profiling-status-last", m_loopStatusLastDuration.TotalSeconds, 1);
			}

			try
			{
				// doNotBlock makes GetXML read only cached values, so rendering never waits on the
				// network.
				builder.WriteLine(sb, this.GetXML("summary", doNotBlock: true), 1);
			}
			catch (Exception e)
			{
				builder.WriteTextNode(sb, "error", e.ToString(), 1);
			}

			builder.WriteLine(sb, "</status>", 4);

			try
			{
				this.OutputAlerts(builder, sb, wmlPack);
			}
			catch
			{
				// on swallow si il y a une erreur. Ce n'est pas bloquant pour l'affichage des status
			}

			builder.WriteLine(sb, "</awd:monitor>", 4);
		}

		/// <summary>
		/// Returns the alert models from the controller, or an empty list when there is no
		/// controller.
		/// </summary>
		public IList<Renvolia.Watchdoc.HAL.SnmpAlertModel> OutputStatus(WmlLanguagePack wmlPack)
		{
			return this.OutputAlerts(wmlPack);
		}

		/// <summary>
		/// Drops every device profile and sets force-autoconf so that the next Start reruns
		/// autoconf in forced mode. It also disposes the connection and discards the controller,
		/// cache, requests, path memo and status counters. The timer is left running, but Tick
		/// skips ControlStatus while the controller is null.
		/// </summary>
		public void ResetConfig()
		{
			if (Sioux.IsInfo) Sioux.Info("Resetting Netmon profiles for " + m_id + " (" + this.IpAddress + ")");

			// Nettoie tous les Profiles NetMon
			foreach (XmlNode node in m_config.SelectNodes("profiles/*"))
			{
				var parent = node?.ParentNode;
				if (parent != null)
				{
					// Each removal locks the parent node of the profile being removed.
					lock (parent)
					{
						parent.RemoveChild(node!);
					}
				}
			}

			// Start reads and then removes this flag, so it forces exactly one autoconf run.
			m_config.SetBoolean("force-autoconf", true);

			m_snmpCnx?.Dispose();
			m_snmpCnx = null;
			// Start builds a new controller and connection for the reset profiles.
			m_statusController = null;
			m_cache?.Clear();
			m_requests?.Clear();
			m_cachePathOfProfile?.Clear();
			m_statusCounters.Clear();
		}

		public void Start(bool nothread = false)
		{
			this.LastAction = "Starting NETMON";

			m_isStarted = false;   // to prevent a firing the timer callback before the scan is complete
			m_isAutodetecting = true;

			// A live token must exist before any SNMP call below, since requests take it from
			// Token.
			CancellationTokenSourceExtensions.GetOrCreateCancellationSource(ref m_cts);

			// Le bloc en dessous détermine si il faut faire un autoconf ou pas
			var targetedProfiles = SnmpNetmonConfig.SelectNodes("/netmon/profiles/profile/@id").AsText().ToHashSet(StringComparer.Ordinal);
			// doAutoconf becomes true when profiles are missing, unknown, outdated or the device
			// signature changed; forceAutoconf additionally asks Autoconf to rewrite them.
			// targetedProfiles lists built-in profile ids, which are never checked against the
			// profile document.
			bool doAutoconf = false;
			bool forceAutoconf = false;
			var newProfiles = new List<string>();

			// get device's profiles
			var path = m_xpath + "/profiles/*";
			// Device profile nodes under this queue's configuration; their inner text is the
			// profile id.
			var nodes = Config.SelectNodes(path);

			// A device with no profiles always goes through autoconf.
			if (nodes.Count == 0)
			{ // no profiles are selected in config
				doAutoconf = true;
			}
			else
			{ // at least one profile is defined in config
				// Keep only the profiles that are not built-in
				foreach (XmlNode node in nodes)
				{
					string name = node.InnerText;
					// "snmp-status" and the built-in ids are skipped; only custom profiles must
					// exist in the profile document.
					if (!targetedProfiles.Contains(name) && name != "snmp-status")
					{
						newProfiles.Add(name);
					}
				}

				// Check if at least one profile is missing
				foreach (string profileName in newProfiles)
				{
					// Runs before the name is interpolated into the XPath on the next lines.
					KTL.CheckIsValidXmlId(profileName, null);

					XmlNode? appliance = SnmpNetmonProfiles.GetNode($"/netmon/profiles/profile[@id='{profileName}']");
					// The first missing profile stops the scan, since autoconf is needed anyway.
					if (appliance == null)
					{ //profile does not exists on Netmon engine so we cant use this profile
						doAutoconf = true;
						break;
					}

					// Check if profile is up to date
					int build = KTL.GetAttributeInt(appliance, "build", 0);
					// A profile without a build attribute reads as 0, so it counts as outdated
					// whenever SnmpNetmonConfig.Build is positive. An outdated profile sets both
					// flags but the scan continues, so a later missing profile still stops the
					// loop.
					if (build < SnmpNetmonConfig.Build)
					{ // if the given profile label is not updated
						doAutoconf = true;  // The given profile is not uptodate so we need to do autoconf again
						forceAutoconf = true; // The Profile should be rewrited with new configuration
					}
				}

				// The stored signature is compared with a fresh one to detect that a different
				// device now answers at this address.
				var previousSignature = m_config.GetString("profiles/@snmp-signature", null);
				string? computedSignature;
				// A signature is computed only when autoconf is not already decided or none is
				// stored; otherwise the stored one is reused and the network is not touched.
				if (!doAutoconf || string.IsNullOrEmpty(previousSignature))
				{
					// Is profile ok for the status part?
					this.LastAction = "Checking Device SNMP Signature...";

					try
					{
						// This is a short-lived connection with a two-second timeout, used only
						// for encoding detection and the signature, and disposed before the status
						// connection is created.
						using (var snmp = m_deviceParams.Snmp.GetNewConnection(TimeSpan.FromSeconds(2), 2))
						{
							// A per-device debug-snmp-requests value takes priority; the
							// plugin-wide value, default false, applies only when the device has
							// none.
							if (m_config.GetBoolean("debug-snmp-requests") ?? Config.GetBoolean("plugins/NETMON/debug-snmp-requests", false))
							{
								snmp.IsSnifferEnabled = true;
								snmp.SnifferName = "HardId";
							}

							if (!this.HasEncodingBeenComputed)
							{
								Autoconf.DetectHostEncoding(snmp, this.Encodings);
								this.HasEncodingBeenComputed = true;
							}

							computedSignature = SnmpAutoconf.ComputeSnmpSignature(snmp, this.Encodings);
						}
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						// On failure the stored signature stands in, so a device that does not
						// answer cannot by itself trigger autoconf unless no signature was stored.
						Sioux.Warning($"ComputeSnmpSignature({ this.IpAddress }) failed: { e.Message }");
						computedSignature = previousSignature;
					}
				}
				else
				{
					computedSignature = previousSignature;
				}

				// With no stored signature autoconf always runs. For example, stored "" and
				// computed "X" saves "X" and runs autoconf, and the next Start, if "X" is computed
				// again, skips it.
				if (string.IsNullOrEmpty(previousSignature) || computedSignature != previousSignature)
				{
					// An empty computed signature is never saved, so a stored signature is not
					// erased by a device that did not answer.
					if (!string.IsNullOrEmpty(computedSignature))
					{
						m_config.SetString("profiles/@snmp-signature", computedSignature);
						Config.SaveLater();
					}
					doAutoconf = true;
				}
			}

			if (doAutoconf)
			{
				// Proceed to Autoconf
				this.LastAction = "SNMP scan...";

				// user autoconf flag has been reset?
				if (m_config.GetBoolean("force-autoconf", false))
				{
					// Removing the node consumes the user's request, so autoconf is forced once
					// only.
					m_config.RemoveNode("force-autoconf");
					forceAutoconf = true;
				}

				// call to the Autoconf() function...
				if (!DoAutoconf(forceAutoconf))
				{
					// if autoconf() fails
					Sioux.Warning("NETMON autoconf on queue " + m_id + " has failed!");
					// Start returns with m_isStarted still false, so no timer is created and the
					// cartridge and tray outputs stay empty until a later successful Start.
					this.LastError = "Unable to autoconfigure NETMON";

					m_isAutodetecting = false;
					return;
				}
			}

			// Autodetection is over whether or not autoconf ran.
			m_isAutodetecting = false;

			this.LastAction = "Starting status monitors...";

			// Every Start begins the health statistics from zero.
			m_statusCounters.Clear();

			// An existing controller is kept across Stop and Start; only ResetConfig or a new
			// instance rebuilds it.
			if (m_statusController == null)
			{
				InitStatusController();
			}
			// No status profile means no controller; the monitor reports as started but never
			// polls.
			if (m_statusController == null)
			{
				this.LastAction = "NETMON will not run";
				m_isStarted = true;
				return;
			}

			// With nothread the caller drives Tick itself and no timer is created.
			if (nothread)
			{
				this.LastAction = "NETMON initialized";
				m_isStarted = true;
				return;
			}

			// The lock and the null check make Start idempotent with respect to the timer; a
			// second Start never creates a second timer. SwitchSnmpConnection takes the same lock.
			lock (this)
			{
				if (m_statusController != null && m_controlStatusTimer == null)
				{
					// The period in seconds comes from the device setting, then the plugin
					// setting, then 10.
					this.StatusFrequency = TimeSpan.FromSeconds(m_config.GetLong("refresh-time", Config.GetLong("plugins/NETMON/refresh-time", 10L)));
					m_loopStatusProcessing = LOOP_STATE_IDLE;

					TimeSpan delay;
					lock (s_rnd)
					{
						// Next(750) yields 0 to 749, so the first callback fires between 250 and
						// 999 ms after Start and monitors started together do not all poll at the
						// same instant.
						delay = TimeSpan.FromMilliseconds(s_rnd.Next(750) + 250);
					}
					// The timer calls LoopStatus every StatusFrequency; LoopStatus itself drops
					// overlapping callbacks.
					m_controlStatusTimer = ThreadMaster.CreateSafeTimer(this.LoopStatus, delay, this.StatusFrequency, $"NetMonitor[{m_id}]_LoopStatus");
				}
			}

			this.LastAction = "NETMON started";
			// Set last so that LoopStatus ignores any callback firing before everything above is
			// in place.
			m_isStarted = true;
		}

		/// <summary>
		/// Stops polling without discarding the controller, cache or connection, so Start can
		/// resume.
		/// </summary>
		public void Stop()
		{
			m_isStarted = false;   // to prevent a firing the timer callback before the scan is complete
			// Cancelling first makes in-flight requests that use Token abort before the timer is
			// torn down.
			m_cts.SafeCancel();

			// Exchange makes only one concurrent Stop handle the timer; the others see null.
			var timer = Interlocked.Exchange(ref m_controlStatusTimer, null);
			if (timer != null)
			{
				// Leaves the loop state as ABORTED so that a running LoopStatus cannot return it
				// to IDLE; Start writes IDLE when it creates a new timer.
				m_loopStatusProcessing = LOOP_STATE_ABORTED;

				try
				{
					// attempt to abort any pending timer callback
					timer.Change(-1, -1);
					// dispose the timer
					timer.Dispose();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A failure to stop the timer is only logged; the field is already null, so
					// IsRunning reports false.
					Sioux.Warning("Failed to abort NETMON status " + m_id + " : " + e.Message);
				}
			}
			LastAction = "NETMON polling thread stopped";
		}

		/// <summary>
		/// True only while a timer exists, so it is false for nothread starts.
		/// </summary>
		public bool IsRunning => m_controlStatusTimer != null;

		/// <summary>
		/// Resolved once and memoised. A supply-warning-level on the queue two levels up wins.
		/// Otherwise the value comes from the queue's queue-group (default "default") under
		/// queue-groups, defaulting to 10. For example, with no override and no group setting the
		/// level is 10.
		/// </summary>
		public int SuppliesWarningLevel
		{
			get
			{
				// The memo is never reset, so configuration changes only take effect in a new
				// instance.
				if (m_supplyWarningLevel != -1) return m_supplyWarningLevel;
				//This value can be added to the plugin's options (total override)
				m_supplyWarningLevel = m_config.GetInt("../../supply-warning-level", -1);
				// -1 is the "not set" marker, so a queue value of -1 falls through to the group
				// lookup.
				if (m_supplyWarningLevel != -1) return m_supplyWarningLevel;

				string queueGroup = m_config.GetString("../../queue-group", "default")!;
				m_supplyWarningLevel = Config.GetInt("queue-groups/queue-group[@id=\"" + queueGroup + "\"]/supply-warning-level", 10);
				return m_supplyWarningLevel;
			}
		}

		/// <summary>
		/// True before any check or when at least 5 seconds have passed since the last one; getters
		/// use it to avoid polling on every call.
		/// </summary>
		private bool IsOkToCheckStatus => m_lastCheck == null || DateTimeOffset.Now.Subtract(m_lastCheck.Value).TotalSeconds >= 5;

		public SnmpMonitoringParameters DeviceParameters => m_deviceParams;

		public string IpAddress => m_deviceParams.HostName;

		/// <summary>
		/// Prefers the address the connection actually uses and falls back to the configured host
		/// name.
		/// </summary>
		public string CurrentIpAddress => m_snmpCnx?.Address.ToString() ?? this.IpAddress;

		internal string SnmpCommunity => m_deviceParams.Snmp.SnmpConfig.ReadCommunity;

		internal ISnmpConnection? SnmpConnection => m_snmpCnx;

		/// <summary>
		/// The connection reports a ratio, for example 0.025 becomes 2.5; the value is 0 without a
		/// connection.
		/// </summary>
		internal double PacketLoss => m_snmpCnx == null ? 0 : m_snmpCnx.PacketLoss * 100;

		/// <summary>
		/// A zero ping time (never measured) is reported as MinValue.
		/// </summary>
		internal TimeSpan PingTime => m_pingTime != TimeSpan.Zero ? m_pingTime : TimeSpan.MinValue;

		internal bool IsSnmpReachable => m_snmpReachable;

		/// <summary>
		/// Sends one ping with the timeout chosen by mode and returns the round trip, or MaxValue
		/// when no answer came.
		/// </summary>
		private TimeSpan DoPing(bool quick)
		{
			// Quick mode uses the configurable ping-timeout-ms (default 300 ms); otherwise the
			// fixed 2-second timeout applies.
			var delay = quick ? PingDelay : OfflinePingDelay;

			var pingu = new Ping(delay);
			if (pingu.Send(IpAddress))
			{
				return pingu.Roundtrip;
			}
			return TimeSpan.MaxValue;
		}

		/// <summary>
		/// One status poll. It snapshots the flags, refreshes the controller over SNMP, and falls
		/// back to a ping when SNMP fails. It then recomputes paper and ink flags from cached
		/// levels, writes everything under the controller lock, expires the affected cache groups
		/// and raises events on change. Errors from the SNMP refresh set LastError and return
		/// without notifying.
		/// </summary>
		public void ControlStatus(CancellationToken ct = default)
		{
			// Without a controller there is nothing to poll; cancellation is checked before any
			// work.
			if (!this.IsStatusMonitor) return;
			ct.ThrowIfCancellationRequested();

			this.LastAction = "Polling for status...";   //"Interrogation de l'imprimante..."
			// Clearing LastError keeps its date, as the property only stamps non-null values.
			this.LastError = null;

			// Set only when the status or a notified flag changed; it drives the status event at
			// the end.
			bool notify = false;   //On informe les clients de la -<classe>HALMonitor via des events
			HALDeviceStatus oldStatus;
			bool oldIsPaperLow, oldIsPaperOut, oldIsPaperJam, oldIsInkLow, oldIsInkOut, oldIsDoorOpen, oldIsBusy, oldIsWarmingUp, oldIsMaintenance;

			// A local copy keeps this pass on one controller even if ResetConfig nulls the field
			// meanwhile. The controller object is also the lock shared with GetStatusMessage.
			var ssc = m_statusController;
			if (ssc == null) return;
			lock (ssc)
			{
				// On conserve l'état courant pour detecter les changements plus loin
				oldStatus = m_status;
				// The old values are compared at the end to decide notification and which cache
				// groups to expire.
				oldIsPaperLow = m_isPaperLow;
				oldIsPaperOut = m_isPaperOut;
				oldIsPaperJam = m_isPaperJam;
				oldIsInkLow = m_isInkLow;
				oldIsInkOut = m_isInkOut;
				oldIsDoorOpen = m_isDoorOpen;
				oldIsBusy = m_isBusy;
				oldIsWarmingUp = m_isWarmingUp;
				oldIsMaintenance = m_isMaintenanceRequired;
			}

			// With monitor-status false the device is not queried and every flag is reset to its
			// neutral value; the cache section below still runs.
			if (!m_config.GetBoolean("monitor-status", true))
			{
				// on met les status a 0
				lock (ssc)
				{
					m_status = HALDeviceStatus.Unknown;
					m_isPaperLow = false;
					m_isPaperOut = false;
					m_isPaperJam = false;
					m_isInkLow = false;
					m_isInkOut = false;
					m_isDoorOpen = false;
					m_isBusy = false;
					m_isWarmingUp = false;
					m_isMaintenanceRequired = false;
				}
			}
			else
			{
				// The first pass pings with the long 2-second timeout so that m_pingTime leaves
				// its "never measured" zero value.
				if (m_pingTime == TimeSpan.Zero)
				{
					// Test de message d'erreur si le ping n'existe pas
					m_pingTime = DoPing(false);
					// MaxValue means no answer; it is only logged here, and the SNMP refresh below
					// is still attempted.
					if (m_pingTime == TimeSpan.MaxValue && Sioux.IsWarning)
					{
						Sioux.Warning($"SNMP device { this.IpAddress } did not respond to initial ping! Please check the network connection");
					}
				}

				HALDeviceStatus snmpStatus;
				try
				{
					// Dispose may have run since the snapshot; returning avoids using a disposed
					// connection.
					if (m_disposed) return;

					// The controller performs the SNMP exchange and updates its own status and
					// flags.
					ssc.Refresh(ct);
					// A zero round trip means the controller measured nothing, so the previous
					// ping time is kept.
					if (ssc.RoundTrip != TimeSpan.Zero)
					{
						m_pingTime = ssc.RoundTrip;
						// 0.4 ms becomes 1 ms, so that GetExtendedErrorMessage, which treats
						// values of 0 or less as "no ping", still shows a real round trip.
						if (m_pingTime.TotalMilliseconds < 1.0) // We want to notice actual very fast RTT
						{
							m_pingTime = TimeSpan.FromMilliseconds(1.0);
						}
					}
				}
				catch (SocketException)
				{
					// A socket failure marks the device Unreachable and pushes that into the
					// controller. The method returns before the comparison block, so no event is
					// raised on this pass.
					LastError  = "Connection failed while polling for status";

					if (Sioux.IsVerbose) Sioux.Verbose("Connection failed while polling for status for " + this.m_id);
					m_status = HALDeviceStatus.Unreachable;
					// Mise a jour du cache status
					m_snmpReachable = false;
					// Keeps the controller's own status in step with the monitor.
					ssc.Status = m_status;

					m_lastCheck = DateTimeOffset.Now;
					// Recording the check time keeps IsOkToCheckStatus from retrying for 5
					// seconds.
					return;
				}
				catch (OperationCanceledException)
				{
					// interruption
					this.LastError = "Operation was canceled";
					// Cancellation leaves every status field as it was.
					if (Sioux.IsProfile) Sioux.Profile("Abort received while trying to read printer status for " + this.m_id);
					m_lastCheck = DateTimeOffset.Now;
					return;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Any other non-fatal error also leaves the status unchanged; the exception
					// itself is logged only at verbose level.
					this.LastError = "Error encountered while polling for status";

					if (Sioux.IsVerbose) Sioux.Warning("Internal exception while trying to read printer status for " + this.m_id, e);
					m_lastCheck = DateTimeOffset.Now;
					return;
				}

				// Read after the refresh; it may still be replaced by the ping fallback below.
				snmpStatus = ssc.Status;

				// A getter can reach this before Start has finished; the refresh has happened but
				// nothing is applied until the monitor is started.
				if (!m_isStarted) return;
				// SNMP failed. If the device still answers a quick ping, the previous status is
				// kept instead of Unreachable. For example, a Ready printer whose SNMP agent times
				// out but answers a ping in 3 ms stays Ready with a ping time of 3 ms.
				if (snmpStatus == HALDeviceStatus.Unreachable)
				{
					// SNMP error, BUT, maybe the device is reachable on it's low level port (9100) or it's "print gate" (1024)
					// lets make sure it's not ready by sending a ping to the device

					m_snmpReachable = false;

					// MaxValue by default, so an unanswered or skipped ping stores "ping failed"
					// into m_pingTime below.
					var discoTravail = TimeSpan.MaxValue;
					// monitor-discon, default true, enables the ping fallback; when false the
					// previous status from the snapshot is kept instead.
					if (m_config.GetBoolean("monitor-discon", true))
					{
						try
						{
							// The loopback address is never pinged, so a failing local device
							// stays Unreachable with a failed ping time.
							if (IpAddress != "127.0.0.1")
							{
								discoTravail = DoPing(true);   // ping quick mode!
							}
							else
							{
								discoTravail = TimeSpan.MaxValue; // disable PING for dummies
							}

							// Only a real round trip (positive and not MaxValue) overrides the
							// Unreachable status from SNMP.
							if (discoTravail > TimeSpan.Zero && discoTravail != TimeSpan.MaxValue)
							{
								// This printer is reachable by ping
								if (m_status != HALDeviceStatus.Unreachable && m_status != HALDeviceStatus.Unknown && Sioux.IsDebug)
								{
									Sioux.Warning(string.Format("SNMP error for '{0}' but responding to ping! ({1:N1} ms)", m_id, discoTravail.TotalMilliseconds));
								}
								// Keeps the current status, which may itself be Unknown or
								// Unreachable from an earlier pass.
								snmpStatus = m_status;
							}
						}
						catch (ThreadAbortException)
						{
							// Thread aborts are rethrown; every other ping error counts as no
							// answer.
							throw;
						}
						catch
						{
							discoTravail = TimeSpan.MaxValue;
						}
					}
					else
					{
						// If the monitor-discon is false, don't overwrite last printer-status
						snmpStatus = oldStatus;
					}

					// The ping result and the chosen status are written together under the lock
					// that readers use.
					lock (ssc)
					{
						if (m_disposed) return;
						// MaxValue here stops Tick from refreshing the cache and hides the ping in
						// the XML.
						m_pingTime = discoTravail;
						m_status = snmpStatus;
					}
				}
				else
				{
					// ok, no error!
					m_snmpReachable = true;
					// After a failed ping, a quick ping refreshes the value so that the cache
					// refresh in Tick can resume.
					if (m_pingTime == TimeSpan.MaxValue)
					{
						// quick ping
						m_pingTime = DoPing(true);
					}

					// Check Warnings and Errors
					bool isPaperLow = ssc.IsPaperLow;
					// The controller's flags are the baseline; the overrides below can replace or
					// add to them from the cached level arrays.
					bool isPaperOut = ssc.IsPaperOut;

					// Applying the first known status now matters because GetFromCacheOrCreate
					// refuses blocking fetches while m_status is Unknown, and the level reads
					// below are blocking.
					if (m_status == HALDeviceStatus.Unknown)
					{
						m_status = snmpStatus;
					}

					// overrides-paper, default true, recomputes both paper flags from the tray
					// levels and replaces the controller's values when at least one tray reports.
					if (m_config.GetBoolean("overrides-paper", true))
					{
						try
						{
							// After a status change the current paper level entry is re-polled at
							// once instead of waiting for its expiry.
							if (snmpStatus != oldStatus)
							{
								RefreshCachedValue("paper-curlevel", ct);
							}

							// Blocking read; for a computed rule this may trigger further SNMP
							// fetches through IntMathOp.
							int[]? paperLevels = GetInts("paper-level", doNotBlock: false);
							int numberOfInputTrays = paperLevels?.Length ?? 0;

							// With no tray data the controller's flags are kept.
							if (numberOfInputTrays > 0)
							{
								// A single tray reporting int.MinValue carries no level, so the
								// controller's flags are kept.
								if (paperLevels![0] != int.MinValue || numberOfInputTrays != 1)
								{
									// A zero-filled array stands in when tray types are
									// unavailable, so every tray is then judged by the same
									// non-manual rule.
									var paperTypes = GetInts("paper-type", doNotBlock: false) ?? new int[numberOfInputTrays];

									// Both flags start true and any tray can clear them. For
									// example, with levels [0, 5], non-manual trays and a warning
									// level of 10, Out is cleared by 5 but Low stays true; with
									// [0, 50] both are cleared.
									isPaperLow = true;
									isPaperOut = true;

									// on verifie si au moins un des bacs est suceptible d'etre vide
									int supplyWarningLevel = this.SuppliesWarningLevel;
									// Every tray is visited, because only one non-zero tray is
									// needed to clear Out.
									for (int i = 0; i < numberOfInputTrays; i++)
									{
										int n = paperLevels[i];
										// Any non-zero value, negative codes included, means the
										// tray is not reported as empty.
										if (n != 0) isPaperOut = false;

										if (isPaperLow)
										{
											// Once one tray has cleared Low the type is not read
											// for the remaining trays.
											var paperTypesSup = (PrtInputTypeTC) paperTypes[i];

											// A manual feeder only clears Low with a positive
											// count above the warning level; a negative code
											// leaves it set.
											if (paperTypesSup == PrtInputTypeTC.sheetFeedManual)
											{
												if (n > supplyWarningLevel)
												{ // if at least one tray has more than N sheets 
													isPaperLow = false;
												}
											}
											else if (n < 0 || n > supplyWarningLevel)
											{
												// For other trays, a negative code (level not known
												// as a count) also clears Low.
												isPaperLow = false;
											}
										}
									}
								}
							}
						}
						catch (Exception e) when(!e.IsFatalError())
						{
							// Errors keep whatever flags were computed so far; only cancellation
							// propagates.
							if (e is OperationCanceledException) throw;
						}
					}

					// Unlike paper, the ink override can only add to the controller's flags, never
					// clear them.
					bool isInkLow = ssc.IsTonerLow;
					bool isInkOut = ssc.IsTonerOut;

					// Proceed to over-ride
					if (m_config.GetBoolean("overrides-ink", true))
					{
						// After a status change the current ink level entry is re-polled before
						// the levels are read.
						try
						{
							if (snmpStatus != oldStatus)
							{
								RefreshCachedValue("ink-curlevel", ct);
							}

							// Blocking reads of levels and classes; the class array may be shorter
							// than the levels or missing.
							var inkLevels = GetInts("ink-level", doNotBlock: false);
							var inkClasses = GetInts("ink-class", doNotBlock: false);
							var numberOfInks = inkLevels?.Length ?? 0;
							if (numberOfInks != 0)
							{
								//on vérifie si au moins un des inks est susceptible d'etre vide
								bool inkLow = false, inkOut = false;

								int supplyWarningLevel = this.SuppliesWarningLevel;
								// Supplies whose class is receptacleThatIsFilled or other are
								// skipped; a missing class counts as a regular supply.
								for (int i = 0; i < inkLevels!.Length; i++)
								{
									var n = inkLevels[i];
									// drums need special treatment
									if (inkClasses == null || i >= inkClasses.Length || (inkClasses[i] != (int) PrtMarkerSuppliesClassTC.receptacleThatIsFilled && inkClasses[i] != (int) PrtMarkerSuppliesClassTC.other))
									{
										// Example with warning level 10: levels [0, 8, 60] set
										// both inkOut and inkLow; negative levels set neither.
										if (n == 0) inkOut = true;
										if (n > 0 && n <= supplyWarningLevel) inkLow = true;
									}
								}

								// OR keeps a low or out reported by the controller even when the
								// levels look fine.
								isInkLow |= inkLow;
								isInkOut |= inkOut;
							}
						}
						catch (Exception e) when(!e.IsFatalError())
						{
							// Errors keep the controller's ink flags; only cancellation
							// propagates.
							if (e is OperationCanceledException) throw;
						}
					}

					// check again for new errors
					lock (ssc)
					{
						// Dispose may have run during the SNMP reads; nothing is written after
						// that.
						if (m_disposed) return;
						// All flags and the status are written under one lock so that readers such
						// as GetStatusMessage never see a mix of old and new values.
						m_isPaperLow = isPaperLow;
						m_isPaperOut = isPaperOut;
						m_isInkLow = isInkLow;
						m_isInkOut = isInkOut;
						m_status = snmpStatus;
						// Jam, door, busy, warm-up and maintenance come straight from the
						// controller with no override.
						m_isPaperJam = ssc.IsPaperJam;
						m_isDoorOpen = ssc.IsDoorOpen;
						m_isBusy = ssc.IsBusy;
						m_isWarmingUp = ssc.IsWarmingUp;
						m_isMaintenanceRequired = ssc.IsMaintenanceRequired;
					}
				}

				lock (ssc)
				{
					// Dispose may have run while the ping or flag work was in progress.
					if (m_disposed) return;

					// Paper-low and ink-low are left out, so those changes alone raise no event
					// but still expire their cache groups below.
					if (oldStatus != m_status || oldIsPaperOut != m_isPaperOut || oldIsPaperJam != m_isPaperJam || oldIsInkOut != m_isInkOut || oldIsDoorOpen != m_isDoorOpen || oldIsBusy != m_isBusy || oldIsWarmingUp != m_isWarmingUp || oldIsMaintenance != m_isMaintenanceRequired)
					{
						// The status event itself is raised after the lock is released, at the end
						// of the method.
						notify = true;   // tell the clients about the status change
						this.LastAction = "Updating changed status";
					}
				}
			}

			// we must not clear the cache if the printer is off, otherwise the logic that restore it will be broken
			if (m_pingTime < TimeSpan.MaxValue && m_status != HALDeviceStatus.Unreachable)
			{
				// Cache groups are expired rather than cleared, so the old values stay readable
				// until PaceMaker replaces them.
				try
				{
					// The controller raises these flags to signal that a group of values is out of
					// date; each flag is lowered once its group has been expired.
					if (ssc.FlagInvalidCacheOutput)
					{
						ResetCachedGroup("summary", "bins");
						ssc.FlagInvalidCacheOutput = false;
					}
					// A change in any paper-related flag, or the controller's input flag, expires
					// the paper group.
					if (m_isPaperLow != oldIsPaperLow || m_isPaperJam != oldIsPaperJam || m_isPaperOut != oldIsPaperOut || m_isDoorOpen != oldIsDoorOpen || ssc.FlagInvalidCacheInput)
					{
						ResetCachedGroup("summary", "paper");
						ssc.FlagInvalidCacheInput = false;
					}
					// A change in an ink flag, or the controller's marker flag, expires the ink
					// group.
					if (m_isInkLow != oldIsInkLow || m_isInkOut != oldIsInkOut || ssc.FlagInvalidCacheMarker)
					{
						ResetCachedGroup("summary", "ink");
						ssc.FlagInvalidCacheMarker = false;
					}

					// Any notified change, or the controller's general flag, expires the lights
					// and display groups.
					if (notify || ssc.FlagInvalidCacheGeneralPrinter)
					{
						// misc...
						ResetCachedGroup("summary", "lights");
						ResetCachedGroup("summary", "display");
						ssc.FlagInvalidCacheGeneralPrinter = false;
					}
				}
				catch (SocketException)
				{
					// A socket failure while expiring the cache turns the device Unreachable and
					// forces a notification.
					LastError = "Connection failed while clearing cache";

					if (Sioux.IsVerbose) Sioux.Verbose("Connection failed while clearing cache for " + this.m_id);
					m_status = HALDeviceStatus.Unreachable;
					ssc.Status = m_status;
					notify = true;   // tell the clients about the status change
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					// Other errors here only set LastError; the status stays as computed.
					this.LastError = "Error encountered while clearing the cache";

					if (Sioux.IsVerbose) Sioux.Warning("Internal exception while trying to read printer status for " + this.m_id, e);
				}
			}

			// Nothing is recorded or notified after disposal.
			if (m_disposed) return;

			// update the rate check (used for detecting recent 'ink' events)
			if (m_lastCheck != null) m_previousCheck = m_lastCheck.Value;
			// The previous check time shifts back before the new one is stamped.
			m_lastCheck = DateTimeOffset.Now;

			// The change time is this check's time; the counter is reset so that OnStatusChanged
			// sends 1 for the first event of the new status.
			if (notify)
			{
				//Fire status changed
				m_statusSince = m_lastCheck.Value;
				m_statusNotifiedCount = 0;
				// PrinterEventArgs is built from the field m_status, which at this point holds the
				// same value as the argument.
				OnStatusChanged(m_status);
			}

			// A reboot detected by the controller is sent as a configuration event carrying the
			// current uptime.
			if (ssc.HasRebooted)
			{
				OnConfigurationChanged(new PrinterConfigurationEventArgs(null, PrinterConfigurationChangedItem.RebootedUptime, ssc.GetUptime(), true));
			}

			// Null marks the monitor as idle between polls.
			this.LastAction = null; // "En attente..."
		}

		/// <summary>
		/// Each notifier increments the shared counter and reads m_device once, so a concurrent
		/// Dispose yields either the notifier or nothing.
		/// </summary>
		private void OnStatusChanged(HALDeviceStatus status)
		{
			m_statusNotifiedCount++;
			var notifier = m_device;
			notifier?.NotifyStatusEvent(this, new PrinterEventArgs(m_id, m_status, true, m_statusSince, m_statusNotifiedCount));
		}

		private void OnConfigurationChanged(PrinterConfigurationEventArgs args)
		{
			m_statusNotifiedCount++;
			var notifier = m_device;
			notifier?.NotifyConfigEvent(this, args);
		}

		/// <summary>
		/// Supplies events come only from FillSuppliesCounters, when a compared value crossed a
		/// threshold.
		/// </summary>
		private void OnSuppliesChanged(PrinterSuppliesEventArgs args)
		{
			m_statusNotifiedCount++;
			var notifier = m_device;
			notifier?.NotifySuppliesEvent(this, args);
		}

		/// <summary>
		/// CancellationToken.None stands in when the source has been deleted by Dispose.
		/// </summary>
		public CancellationToken Token => m_cts?.Token ?? CancellationToken.None;

		/// <summary>
		/// Runs one non-forced pass with the monitor's own token.
		/// </summary>
		public void Tick()
		{
			Tick(false, this.Token);
		}

		/// <summary>
		/// One polling step: the status poll, then charging the elapsed time to the current status,
		/// then cache maintenance. The time is charged to the status that results from the poll.
		/// For example, a check at 10:00:00 followed by a Ready result at 10:00:10 adds 10 seconds
		/// to the Ready column.
		/// </summary>
		public void Tick(bool forceUpdate, CancellationToken ct)
		{
			// Records the status before this pass.
			m_previousStatus = m_status;

			//Mise a jour en temps réel des status
			try
			{
				// ControlStatus errors are swallowed so that statistics and cache upkeep still
				// run.
				if (m_statusController != null)
				{
					ControlStatus(ct);
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				// don't interrupt the worker/child process
			}

			// Mise a jour des stats (du compteur collector de metrics)
			var cumul = m_statusCounters.Current;
			// Null after Dispose, when the counter struct has been reset.
			if (cumul != null)
			{
				var now = DateTimeOffset.Now;
				var elapsed = now.Subtract(m_previousCheck);
				// A negative interval, such as after a clock change, is discarded, but the start
				// point still moves to now.
				if (elapsed >= TimeSpan.Zero)
				{
					// Indexes by the enum value, which must be below STATUS_COUNTERS_COUNT.
					cumul[(int) m_status] += elapsed;
				}
				m_previousCheck = now;
			}

			try
			{
				// Cache work is skipped while the ping failed or the device is Unreachable,
				// because each request would wait for its timeout.
				if (m_pingTime < TimeSpan.MaxValue && m_status != HALDeviceStatus.Unreachable)
				{
					// this is very slow on unreachable devices... (miss ~3s for 4 timeout calls, when device is offline = 4 * 800ms)
					if (forceUpdate == false)
					{
						// les threads gerent le update du cache, ne pas exécuter la fonction en synchrone
						if (m_first)
						{
							// Regénération du cache 'en temps réel' et synchrone.
							GetXML("summary", doNotBlock: false, fake: true);
							// The first pass ran a fake GetXML, which walks every summary subgroup
							// with blocking reads and produces no output, so that the cache and
							// request table are filled; later passes only refresh expired keys.
							m_first = false;
						}
						else
						{
							// PaceMaker re-polls only keys whose entries have expired.
							PaceMaker(forceUpdate, ct);
						}
					}
					else
					{
						// A forced pass rebuilds the summary synchronously, then re-polls every
						// cached key.
						ct.ThrowIfCancellationRequested();

						// Regénération du cache 'en temps réel' et synchrone.
						GetXML("summary", doNotBlock: false, fake: true);

						PaceMaker(forceUpdate, ct);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// don't interrupt the worker/child process
				if (e is OperationCanceledException) throw;
			}
		}

		/// <summary>
		/// Timer callback. It skips when the monitor is stopped or another run is still active,
		/// runs Tick with the monitor token, and records timings. Exceptions are logged only at
		/// debug level so that the timer keeps running.
		/// </summary>
		private void LoopStatus()
		{
			// Also covers callbacks already queued when Stop nulled the timer.
			if (!m_isStarted || m_controlStatusTimer == null)
			{
				// we should not be running ?
				return;
			}

			// only one thread at a time!
			if (Interlocked.CompareExchange(ref m_loopStatusProcessing, LOOP_STATE_PROCESSING, LOOP_STATE_IDLE) != LOOP_STATE_IDLE)
			{
				// A slow poll makes the next callbacks skip rather than pile up on the thread
				// pool.
				if (Sioux.IsProfile) Sioux.Profile("Skipping a beat for " + this.Id + " because previous status loop is still running...");
				return;
			}

			// Counted only for runs that actually proceed past the guard.
			Interlocked.Increment(ref s_globalLoopStatusCount);

			// High-resolution start time for the profiling counters and freeze warnings.
			long t0 = HiPerfTimer.Ticks;
			try
			{
				// Uses the non-forced path, so the cache is only refreshed where entries have
				// expired.
				Tick(forceUpdate: false, m_cts.Token);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsDebug) Sioux.Warning("LoopStatus(" + m_id + ") failed: [" + e.GetType().Name + "] " + e.Message);
			}
			finally
			{
				t0 = HiPerfTimer.Ticks - t0;
				this.LastAction = "Idle";
				// Returns to IDLE only from PROCESSING, so an ABORTED state written by Stop is
				// preserved.
				Interlocked.CompareExchange(ref m_loopStatusProcessing, LOOP_STATE_IDLE, LOOP_STATE_PROCESSING);

				// Converts the tick difference into a duration for the profiling fields and
				// thresholds.
				var diff = HiPerfTimer.GetDuration(t0);
				m_loopStatusLastDuration = diff;
				m_loopStatusTotalDuration += diff;
				Interlocked.Increment(ref m_loopStatusTotalCount);

				//logging
				if (Sioux.IsInfo && 20d <= diff.TotalSeconds)
				{
					// A run of 20 seconds or more is logged as a warning when Info is enabled; a
					// run of 10 seconds or more is logged at Debug.
					Sioux.Warning($"LoopStatus Freeze ({ HiPerfTimer.FormatDurationSec(t0) }) for { this.IpAddress } ({ this.CurrentIpAddress })");
				}
				else if (Sioux.IsDebug && 10d <= diff.TotalSeconds)
				{
					Sioux.Debug($"LoopStatus Freeze ({ HiPerfTimer.FormatDurationSec(t0) }) for { this.IpAddress } ({ this.CurrentIpAddress })");
				}
			}
		}

		/// <summary>
		/// Builds the status machinery only when a status profile exists. It opens the long-lived
		/// connection and creates the controller, which receives this monitor. A failed first
		/// refresh is logged, and the controller is kept so that polling can recover later.
		/// </summary>
		private void InitStatusController()
		{
			// on recupère le status profile
			var profile = GetPathOfProfile("status", out _);
			// Without a status profile the controller stays null and the instance is neither a
			// status nor an alert monitor.
			if (string.IsNullOrEmpty(profile)) return;

			// On a un status profile (ready, warmup, jam, ...)
			m_snmpCnx = m_deviceParams.Snmp.GetNewConnection();

			// Same precedence as in Start: the device setting first, then the plugin default.
			if (m_config.GetBoolean("debug-snmp-requests") ?? Config.GetBoolean("plugins/NETMON/debug-snmp-requests", false))
			{
				m_snmpCnx.IsSnifferEnabled = true;
				m_snmpCnx.SnifferName = "NetMon";
			}

			// The controller is assigned before the first refresh, so the field is set even when
			// that refresh throws.
			m_statusController = new SnmpStatusController(this);
			try
			{
				m_statusController.Refresh();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("First status refresh failed for " + m_id + ": [" + e.GetType().Name + "] " + e.Message);
			}
			if (Sioux.IsProfile) Sioux.Profile("Status monitor initialized for monitor " + m_id);
		}

		#region Helpers

		/// <summary>
		/// Fills a counters object for the queue: network quality, page counters, status durations
		/// and supply levels, in that order.
		/// </summary>
		public void FillQueuesCounters(HALQueuesCounters counters)
		{
			// HasSnmp is set unconditionally for this monitor type.
			counters.HasSnmp = true; // this must always be true!
			// Stored in tenths of a percent, for example 2.35 % becomes 23.
			counters.PacketLoss = (short) (this.PacketLoss * 10);
			var pingTime = this.PingTime;
			// Unknown or failed ping times, zero included since PingTime maps it to MinValue, are
			// all written as MinValue.
			counters.PingTime = pingTime == TimeSpan.MaxValue || pingTime < TimeSpan.Zero ? TimeSpan.MinValue : pingTime;
			// FillStatusCounters advances the rolling status slot, so each call reports the time
			// spent since the previous call.
			FillStatusCounters(counters);
			FillSuppliesCounters(counters);
		}

		#region Filling supplies

		/// <summary>
		/// Maps a computed ink level to a counter value: 0 or more is kept, -1 becomes 100, and
		/// other negative codes fall back to the flags (0 when out, 10 when low, otherwise 100).
		/// For example, -2 with ink low gives 10.
		/// </summary>
		private short GetInkLevel(int level)
		{
			return (short) (level >= 0 ? level : level == -1 ? 100 : m_isInkOut ? 0 : m_isInkLow ? 10 : 100);
		}

		/// <summary>
		/// Same mapping as GetInkLevel, including the fallback to the ink flags for negative codes
		/// other than -1.
		/// </summary>
		private short GetInputLevel(int level)
		{
			return (short) (level >= 0 ? level : level == -1 ? 100 : m_isInkOut ? 0 : m_isInkLow ? 10 : 100);
		}

		/// <summary>
		/// Maps a computed bin level: 0 or more is kept, -1 becomes 0, -2 becomes -1, and any other
		/// negative value becomes 0.
		/// </summary>
		private short GetOutputLevel(int level)
		{
			return (short) (level >= 0 ? level : level == -1 ? 0 : level == -2 ? -1 : 0);
		}

		/// <summary>
		/// Fills the toner, drum, fuser, staple, transfer and waste counters from cached supply
		/// data and raises supply flags for values that changed since the previous snapshot. It
		/// returns without change as soon as any input list is missing or empty.
		/// </summary>
		private void FillInkSuppliesCounters(HALQueuesCounters? countersBefore, HALQueuesCounters countersNow, ref PrinterSuppliesFlag suppliesFlags)
		{
			Contract.NotNull(countersNow, nameof(countersNow));

			//Filling the levels
			var inkTypes = GetFromCacheOrCreate("ink-type", GetRequest("ink-type"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			// Types, descriptions and labels are blocking reads, usually long-lived in the cache.
			if (inkTypes == null || inkTypes.Length == 0) return;

			var inkDescriptions = GetFromCacheOrCreate("ink-description", GetRequest("ink-description"), SnmpResultType.StringArray, doNotBlock: false) as string[];
			if (inkDescriptions == null || inkDescriptions.Length == 0) return;

			var inkLabels = GetFromCacheOrCreate("ink-label", GetRequest("ink-label"), SnmpResultType.StringArray, doNotBlock: false) as string[];
			if (inkLabels == null || inkLabels.Length == 0) return;

			// Maps each supply position to a ColorantIndex using the label, description and type.
			var inkIndexes = GetColorantIndexes(inkDescriptions, inkTypes, inkLabels);
			if (inkIndexes == null || inkIndexes.Length == 0) return;

			// Removing the entry forces the next read to fetch fresh levels rather than reuse a
			// cached array.
			m_cache.Remove("ink-level");
			var inkLevels = GetFromCacheOrCreate("ink-level", GetRequest("ink-level"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			if (inkLevels == null || inkLevels.Length == 0) return;

			//Checking for ink warning level
			bool inkLow = false, inkOut = false, devLow = false, devOut =  false, supplyLow = false, supplyOut = false;
			// Only positions present in both arrays are used; extra entries are ignored.
			int n = Math.Min(inkIndexes.Length, inkLevels.Length);
			for (int i = 0; i < n; i++)
			{
				int cIndex = inkIndexes[i];
				// Negative indexes (no supply recognised) are skipped.
				if (cIndex < 0) continue;

				// Positions that map to the same index overwrite each other, so the last one wins.
				var colorant = (ColorantIndex) cIndex;
				switch (colorant)
				{ //Senseless order
					case ColorantIndex.INKTONERBLACK:
						countersNow.SupplyTonerBlack = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKTONERCYAN:
						countersNow.SupplyTonerCyan = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKTONERMAGENTA:
						countersNow.SupplyTonerMagenta = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKTONERYELLOW:
						countersNow.SupplyTonerYellow = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKDRUMBLACK:
						countersNow.SupplyDrumBlack = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKDRUMCYAN:
						countersNow.SupplyDrumCyan = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKDRUMMAGENTA:
						countersNow.SupplyDrumMagenta = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKDRUMYELLOW:
						countersNow.SupplyDrumYellow = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKFUSER:
						countersNow.SupplyFuser = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKSTAPLES:
						countersNow.SupplyStaples = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKTRANSFER:
						countersNow.SupplyTransfer = GetInkLevel(inkLevels[i]);
						break;
					case ColorantIndex.INKWASTE:
						countersNow.SupplyWaste = GetInkLevel(inkLevels[i]);
						break;
					default:
						break;
				}
				// Thresholds are only evaluated against a previous snapshot, so the first call
				// fills levels but raises no flag.
				if (countersBefore != null)
				{
					switch ((ColorantIndex) inkIndexes[i])
					{
						case ColorantIndex.INKTONERBLACK:
						{
							// continue moves to the next supply when the level is unknown (-1) or
							// unchanged. For example, black going from 12 to 8 with a warning
							// level of 10 raises InkLow, and going to 0 raises InkOut as well.
							if (countersNow.SupplyTonerBlack == -1 || countersNow.SupplyTonerBlack == countersBefore.SupplyTonerBlack) continue;
							if (countersNow.SupplyTonerBlack == 0)
							{
								inkLow = true;
								inkOut = true;
							}
							else if (countersNow.SupplyTonerBlack < SuppliesWarningLevel)
							{
								inkLow = true;
							}
						}
							break;
						case ColorantIndex.INKTONERCYAN:
						{
							if (countersNow.SupplyTonerCyan == -1 || countersNow.SupplyTonerCyan == countersBefore.SupplyTonerCyan) continue;
							if (countersNow.SupplyTonerCyan == 0)
							{
								inkLow = true;
								inkOut = true;
							}
							else if (countersNow.SupplyTonerCyan < SuppliesWarningLevel)
							{
								inkLow = true;
							}
						}
							break;
						case ColorantIndex.INKTONERMAGENTA:
						{
							if (countersNow.SupplyTonerMagenta == -1 || countersNow.SupplyTonerMagenta == countersBefore.SupplyTonerMagenta) continue;
							if (countersNow.SupplyTonerMagenta == 0)
							{
								inkLow = true;
								inkOut = true;
							}
							else if (countersNow.SupplyTonerMagenta < SuppliesWarningLevel)
							{
								inkLow = true;
							}
						}
							break;
						case ColorantIndex.INKTONERYELLOW:
						{
							if (countersNow.SupplyTonerYellow == -1 || countersBefore.SupplyTonerYellow == countersNow.SupplyTonerYellow) continue;
							if (countersNow.SupplyTonerYellow == 0)
							{
								inkLow = true;
								inkOut = true;
							}
							else if (countersNow.SupplyTonerYellow < SuppliesWarningLevel)
							{
								inkLow = true;
							}
						}
							break;
						// Drum changes feed the separate drum flags.
						case ColorantIndex.INKDRUMBLACK:
						{
							if (countersBefore.SupplyDrumBlack == -1 || countersBefore.SupplyDrumBlack == countersNow.SupplyDrumBlack) continue;
							if (countersNow.SupplyDrumBlack == 0)
							{
								devLow = true;
								devOut = true;
							}
							else if (countersNow.SupplyDrumBlack < SuppliesWarningLevel)
							{
								devLow = true;
							}
						}
							break;
						case ColorantIndex.INKDRUMCYAN:
						{
							if (countersBefore.SupplyDrumCyan == -1 || countersBefore.SupplyDrumCyan == countersNow.SupplyDrumCyan) continue;
							if (countersNow.SupplyDrumCyan == 0)
							{
								devLow = true;
								devOut = true;
							}
							else if (countersNow.SupplyDrumCyan < SuppliesWarningLevel)
							{
								devLow = true;
							}
						}
							break;
						case ColorantIndex.INKDRUMMAGENTA:
						{
							if (countersBefore.SupplyDrumMagenta == -1 || countersBefore.SupplyDrumMagenta == countersNow.SupplyDrumMagenta) continue;
							if (countersNow.SupplyDrumMagenta == 0)
							{
								devLow = true;
								devOut = true;
							}
							else if (countersNow.SupplyDrumMagenta < SuppliesWarningLevel)
							{
								devLow = true;
							}
						}
							break;
						case ColorantIndex.INKDRUMYELLOW:
						{
							if (countersBefore.SupplyDrumYellow == -1 || countersBefore.SupplyDrumYellow == countersNow.SupplyDrumYellow) continue;
							if (countersNow.SupplyDrumYellow == 0)
							{
								devLow = true;
								devOut = true;
							}
							else if (countersNow.SupplyDrumYellow < SuppliesWarningLevel)
							{
								devLow = true;
							}
						}
							break;
						// Fuser, staples, transfer and waste changes all feed the "other supply"
						// flags.
						case ColorantIndex.INKFUSER:
						{
							if (countersBefore.SupplyFuser == -1 || countersBefore.SupplyFuser == countersNow.SupplyFuser) continue;
							if (countersNow.SupplyFuser == 0)
							{
								supplyLow = true;
								supplyOut = true;
							}
							else if (countersNow.SupplyFuser < SuppliesWarningLevel)
							{
								supplyLow = true;
							}
						}
							break;
						case ColorantIndex.INKSTAPLES:
						{
							if (countersBefore.SupplyStaples == -1 || countersBefore.SupplyStaples == countersNow.SupplyStaples) continue;
							if (countersNow.SupplyStaples == 0)
							{
								supplyLow = true;
								supplyOut = true;
							}
							else if (countersNow.SupplyStaples < SuppliesWarningLevel)
							{
								supplyLow = true;
							}
						}
							break;
						case ColorantIndex.INKTRANSFER:
						{
							if (countersBefore.SupplyTransfer == -1 || countersBefore.SupplyTransfer == countersNow.SupplyTransfer) continue;
							if (countersNow.SupplyTransfer == 0)
							{
								supplyLow = true;
								supplyOut = true;
							}
							else if (countersNow.SupplyTransfer < SuppliesWarningLevel)
							{
								supplyLow = true;
							}
						}
							break;
						case ColorantIndex.INKWASTE:
						{
							if (countersBefore.SupplyWaste == -1 || countersBefore.SupplyWaste == countersNow.SupplyWaste) continue;
							if (countersNow.SupplyWaste == 0)
							{
								supplyLow = true;
								supplyOut = true;
							}
							else if (countersNow.SupplyWaste < SuppliesWarningLevel)
							{
								supplyLow = true;
							}
						}
							break;
						default:
							break;
					}
				}
			}

			// Flags are ORed into the caller's value, so ink, input and output results combine.
			if (inkOut)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkOut;
			}
			if (inkLow)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkLow;
			}
			if (devLow)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkDrumLow;
			}
			if (devOut)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkDrumOut;
			}
			if (supplyLow)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkOtherLow;
			}
			if (supplyOut)
			{
				suppliesFlags |= PrinterSuppliesFlag.InkOtherOut;
			}
		}

		/// <summary>
		/// Fills the manual, other and tray 1 to 4 counters from cached tray data and derives paper
		/// flags from trays whose level changed since the previous snapshot. Description, type and
		/// level arrays must line up, otherwise nothing is filled.
		/// </summary>
		private void FillInputSuppliesCounters(HALQueuesCounters? countersBefore, HALQueuesCounters countersNow, ref PrinterSuppliesFlag suppliesFlags)
		{
			Contract.NotNull(countersNow, nameof(countersNow));

			//Handling DESCRIPTION
			var inputDescriptions = GetFromCacheOrCreate("paper-description", GetRequest("paper-description"), SnmpResultType.StringArray, doNotBlock: false) as string[];
			if (inputDescriptions == null || inputDescriptions.Length == 0) return;

			var inputTypes = GetFromCacheOrCreate("paper-type", GetRequest("paper-type"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			if (inputTypes == null || inputTypes.Length == 0) return;

			// Descriptions and types are paired by position, so arrays of different lengths stop
			// the method.
			if (inputDescriptions.Length != inputTypes.Length) return;

			// Each position maps to an InputIndex from its type and description.
			var inputIndexes = GetInputIndexes(inputDescriptions, inputTypes);
			if (inputIndexes == null || inputIndexes.Length == 0) return;

			//Handling LEVEL
			var inputLevels = GetFromCacheOrCreate("paper-level", GetRequest("paper-level"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			if (inputLevels == null || inputLevels.Length == 0) return;
			// Levels must match the index count one to one.
			if (inputLevels.Length != inputIndexes.Length) return;

			//Checking for ink warning level
			int manualInputSheets = 0;
			// Each changed tray at 0 increments both counts; a changed tray below the warning
			// level increments only the second.
			int normalInputSheets = 0;
			for (int i = 0; i < inputIndexes.Length; i++)
			{
				// Negative indexes (no tray recognised) are skipped.
				if (inputIndexes[i] < 0) continue;
				int cIndex = inputIndexes[i];

				var inputIndex = (InputIndex) cIndex;
				switch (inputIndex)
				{
					case InputIndex.INPUTMANUAL:
						countersNow.InputManual = GetInputLevel(inputLevels[i]);
						break;
					case InputIndex.INPUTOTHER:
						countersNow.InputOther = GetInputLevel(inputLevels[i]);
						break;
					case InputIndex.INPUTTRAY1:
						countersNow.InputTray1 = GetInputLevel(inputLevels[i]);
						break;
					case InputIndex.INPUTTRAY2:
						countersNow.InputTray2 = GetInputLevel(inputLevels[i]);
						break;
					case InputIndex.INPUTTRAY3:
						countersNow.InputTray3 = GetInputLevel(inputLevels[i]);
						break;
					case InputIndex.INPUTTRAY4:
						countersNow.InputTray4 = GetInputLevel(inputLevels[i]);
						break;
				}
				// The manual tray has no case in this switch, so it never adds to the counts.
				if (countersBefore != null)
				{
					switch ((InputIndex) inputIndexes[i])
					{
						case InputIndex.INPUTOTHER:
						{
							// break here only leaves the switch, so the summary check below still
							// runs for an unchanged tray.
							if (countersBefore.InputOther == countersNow.InputOther) break;
							if (countersNow.InputOther == 0)
							{
								manualInputSheets++;
								normalInputSheets++;
							}
							else if (countersNow.InputOther < SuppliesWarningLevel)
							{
								normalInputSheets++;
							}
						}
							break;
						case InputIndex.INPUTTRAY1:
						{
							if (countersBefore.InputTray1 == countersNow.InputTray1) break;
							if (countersNow.InputTray1 == 0)
							{
								manualInputSheets++;
								normalInputSheets++;
							}
							else if (countersNow.InputTray1 < SuppliesWarningLevel)
							{
								normalInputSheets++;
							}
						}
							break;
						case InputIndex.INPUTTRAY2:
						{
							if (countersBefore.InputTray2 == countersNow.InputTray2) break;
							if (countersNow.InputTray2 == 0)
							{
								manualInputSheets++;
								normalInputSheets++;
							}
							else if (countersNow.InputTray2 < SuppliesWarningLevel)
							{
								normalInputSheets++;
							}
						}
							break;
						case InputIndex.INPUTTRAY3:
						{
							if (countersBefore.InputTray3 == countersNow.InputTray3) break;
							if (countersNow.InputTray3 == 0)
							{
								manualInputSheets++;
								normalInputSheets++;
							}
							else if (countersNow.InputTray3 < SuppliesWarningLevel)
							{
								normalInputSheets++;
							}
						}
							break;
						case InputIndex.INPUTTRAY4:
						{
							if (countersBefore.InputTray4 == countersNow.InputTray4) break;
							if (countersNow.InputTray4 == 0)
							{
								manualInputSheets++;
								normalInputSheets++;
							}
							else if (countersNow.InputTray4 < SuppliesWarningLevel)
							{
								normalInputSheets++;
							}
						}
							break;
					}
				}

				//Computing summary
				if (manualInputSheets == inputIndexes.Length)
				{
					// Evaluated after every tray; PaperOut needs every position counted as empty.
					// For example, three trays all changing to 0 give 3 out of 3, so PaperOut is
					// raised; a manual or unchanged tray keeps the count below the total.
					suppliesFlags |= PrinterSuppliesFlag.PaperOut;
				}
				else if (normalInputSheets == inputIndexes.Length)
				{
					// PaperLow needs every position counted as low or empty.
					suppliesFlags |= PrinterSuppliesFlag.PaperLow;
				}
			}
		}

		/// <summary>
		/// Fills the output bin counters from cached bin data and raises OutBinFull when a bin that
		/// changed since the previous snapshot now reads 100.
		/// </summary>
		private void FillOutbinSuppliesCounters(HALQueuesCounters? countersBefore, HALQueuesCounters countersNow, ref PrinterSuppliesFlag suppliesFlags)
		{
			Contract.NotNull(countersNow, nameof(countersNow));

			//Handling DESCRIPTION
			var outbinDescriptions = GetFromCacheOrCreate("outbin-description", GetRequest("outbin-description"), SnmpResultType.StringArray, doNotBlock: false) as string[];
			if (outbinDescriptions == null || outbinDescriptions.Length == 0) return;

			var outbinLabels = GetFromCacheOrCreate("outbin-label", GetRequest("outbin-label"), SnmpResultType.StringArray, doNotBlock: false) as string[];
			if (outbinLabels == null || outbinLabels.Length == 0) return;

			var outbinTypes = GetFromCacheOrCreate("outbin-type", GetRequest("outbin-type"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			if (outbinTypes == null || outbinTypes.Length == 0) return;

			if (outbinDescriptions.Length != outbinDescriptions.Length ||
				outbinDescriptions.Length != outbinTypes.Length) return;

			// Unknown bins are given positional indexes, so every position maps somewhere.
			var outbinIndexes = GetOutbinIndexes(outbinDescriptions, outbinLabels, outbinTypes);
			if (outbinIndexes == null || outbinIndexes.Length == 0) return;

			//Handling LEVEL
			var outbinLevels = GetFromCacheOrCreate("outbin-level", GetRequest("outbin-level"), SnmpResultType.IntegerArray, doNotBlock: false) as int[];
			if (outbinLevels == null || outbinLevels.Length == 0) return;
			// Levels must line up with the indexes one to one.
			if (outbinLevels.Length != outbinIndexes.Length) return;

			bool wastebasketIsFull = false;
			for (int i = 0; i < outbinIndexes.Length; i++)
			{
				int cIndex = outbinIndexes[i];
				if (cIndex < 0) continue;
				// The raw level goes through GetOutputLevel before it is stored.
				int inkLevel = outbinLevels[i];

				var outbinIndex = (OutbinIndex) cIndex;
				switch (outbinIndex)
				{ 
					case OutbinIndex.OUTPUTBIN1:
						countersNow.OutputBin1 = this.GetOutputLevel(inkLevel);
						break;
					case OutbinIndex.OUTPUTBIN2:
						countersNow.OutputBin2 = this.GetOutputLevel(inkLevel);
						break;
					case OutbinIndex.OUTPUTOTHER:
						countersNow.OutputOther = this.GetOutputLevel(inkLevel);
						break;
					// Any index other than the two numbered bins and "other" is counted in
					// OutputOther.
					default:
						countersNow.OutputOther = this.GetOutputLevel(inkLevel);
						break;
				}
				// As with the other supplies, only changes compared with the previous snapshot
				// count; a previous value of -1 is skipped.
				if (countersBefore != null)
				{
					switch ((OutbinIndex) cIndex)
					{
						case OutbinIndex.OUTPUTBIN1:
						{
							if (countersBefore.OutputBin1 == -1 || countersBefore.OutputBin1 == countersNow.OutputBin1) continue;
							// For example, a bin going from 60 to 100 sets the full flag; staying
							// at 100 does not.
							wastebasketIsFull |= countersNow.OutputBin1 == 100;
						}
							break;
						case OutbinIndex.OUTPUTBIN2:
						{
							if (countersBefore.OutputBin2 == -1 || countersBefore.OutputBin2 == countersNow.OutputBin2) continue;
							wastebasketIsFull |= countersNow.OutputBin2 == 100;
						}
							break;
						case OutbinIndex.OUTPUTOTHER:
						{
							if (countersBefore.OutputOther == -1 || countersBefore.OutputOther == countersNow.OutputOther) continue;
							wastebasketIsFull |= countersNow.OutputOther == 100;
						}
							break;
						default:
						{
							if (countersBefore.OutputOther == -1 || countersBefore.OutputOther == countersNow.OutputOther) continue;
							wastebasketIsFull |= countersNow.OutputOther == 100;
						}
							break;
					}
				}
			}
			// One flag covers all bins.
			if (wastebasketIsFull)
			{
				suppliesFlags |= PrinterSuppliesFlag.OutBinFull;
			}
		}

		/// <summary>
		/// Runs the three fillers in a fixed order into one flag set. It raises a supplies event
		/// only when a flag is set and a previous snapshot exists, then keeps the caller's counters
		/// object itself as the next snapshot.
		/// </summary>
		private void FillSuppliesCounters(HALQueuesCounters countersNow)
		{
			Contract.NotNull(countersNow, nameof(countersNow));
			PrinterSuppliesFlag suppliesFlags = PrinterSuppliesFlag.None;

			FillInkSuppliesCounters(m_countersBefore, countersNow, ref suppliesFlags);
			FillInputSuppliesCounters(m_countersBefore, countersNow, ref suppliesFlags);
			FillOutbinSuppliesCounters(m_countersBefore, countersNow, ref suppliesFlags);

			// The event carries both snapshots, the extended error message in the application's
			// default language pack, and the warning level.
			if (suppliesFlags != PrinterSuppliesFlag.None && m_countersBefore != null)
			{
				OnSuppliesChanged(new PrinterSuppliesEventArgs(this.Id, this.Id, m_status, suppliesFlags, m_countersBefore, countersNow, DateTime.Now, this.GetExtendedErrorMessage(WmlMessages.CurrentApplication.GetLanguagePack(null, false)), SuppliesWarningLevel));
			}
			// The caller's object is stored by reference, so later changes to it affect the next
			// comparison.
			m_countersBefore = countersNow;
		}

		#endregion

		#region "FillStatusCounters"

		/// <summary>
		/// Reads the device page counters (each -1 when unavailable) and derives the missing ones
		/// from totals. It then adds uptime, network octets, the large-sheet counters and the time
		/// per status from the current rolling slot, and finally advances that slot.
		/// </summary>
		public void FillStatusCounters(HALQueuesCounters counters)
		{
			Contract.NotNull(counters, nameof(counters));

			// Fill the counters
			int cntSheetsTotal, cntDuplexSheets, cntSessionSheets, cntPrintSheets, cntCopySheets, cntFaxInSheets, cntScanSheets, cntBlackSheets, cntColorSheets, cntCopyBlackSheets, cntCopyColorSheets, cntPrintBlackSheets, cntPrintColorSheets, cntA4Sheets, cntA3Sheets;
			try
			{
				// GetInt swallows fetch errors and returns -1, so one missing counter does not
				// stop the others.
				cntSheetsTotal = GetInt("counter-totalsheets", doNotBlock: false, defaultValue: -1);
				cntSessionSheets = GetInt("counter-sessionsheets", doNotBlock: false, defaultValue: -1);
				cntDuplexSheets = GetInt("counter-totalsheetsduplex", doNotBlock: false, defaultValue: -1);

				cntPrintSheets = GetInt("counter-printsheets", doNotBlock: false, defaultValue: -1);
				cntCopySheets = GetInt("counter-copysheets", doNotBlock: false, defaultValue: -1);
				cntFaxInSheets = GetInt("counter-faxsheets", doNotBlock: false, defaultValue: -1);
				cntScanSheets = GetInt("counter-scansheets", doNotBlock: false, defaultValue: -1);

				cntBlackSheets = GetInt("counter-blacksheets", doNotBlock: false, defaultValue: -1);
				cntColorSheets = GetInt("counter-colorsheets", doNotBlock: false, defaultValue: -1);
				cntCopyBlackSheets = GetInt("counter-copyblacksheets", doNotBlock: false, defaultValue: -1);
				cntCopyColorSheets = GetInt("counter-copycolorsheets", doNotBlock: false, defaultValue: -1);
				cntPrintBlackSheets = GetInt("counter-printblacksheets", doNotBlock: false, defaultValue: -1);
				cntPrintColorSheets = GetInt("counter-printcolorsheets", doNotBlock: false, defaultValue: -1);

				cntA4Sheets = GetInt("counter-totalsheetsa4", doNotBlock: false, -1);
				cntA3Sheets = GetInt("counter-totalsheetsa3", doNotBlock: false, -1);
			}
			catch
			{
				throw;
			}

			// Derivations only run when the device reports at least one breakdown counter beyond
			// the total.
			if (cntPrintSheets >= 0 || cntDuplexSheets >= 0 || cntCopySheets >= 0 || cntFaxInSheets >= 0 || cntScanSheets >= 0 || cntBlackSheets >= 0 || cntColorSheets >= 0 || cntCopyBlackSheets >= 0 || cntCopyColorSheets >= 0 || cntPrintBlackSheets >= 0 || cntPrintColorSheets >= 0)
			{
				// pour les compteurs d'impressions, on suppose
				// - que copies + fax + scan + (un report sur impr non credite) = copies + fax + scan
				// - que noir + couleur = impressions + copies + fax + (un report sur impr non credite) = cpt d'impr

				bool bHasPrtPrintCounters = (cntCopySheets >= 0 || cntCopyBlackSheets >= 0 || cntCopyColorSheets >= 0 || cntScanSheets >= 0 || cntFaxInSheets >= 0);
				// Color is assumed when any color counter exists or when supply labels or
				// descriptions name cyan, magenta or yellow.
				bool bHasPrtColorCounters = (cntColorSheets >= 0 || cntPrintColorSheets >= 0 || cntCopyColorSheets >= 0 || (GetStrings("ink-label", false) is string[] inkLabels && ColorPresent(inkLabels)) || (GetStrings("ink-description", false) is string[] inkDesc && ColorPresent(inkDesc)));

				// With no overall copy or print counter, black-only counters and no color present,
				// the black copy and print counters stand in for the overall ones.
				if (bHasPrtPrintCounters)
				{
					// Fill print counters 
					if (cntCopySheets < 0 && cntPrintSheets < 0 && cntCopyBlackSheets >= 0 && cntPrintBlackSheets >= 0 && !bHasPrtColorCounters)
					{
						// => colors cannot be deduced from sheet count 
						cntCopySheets = cntCopyBlackSheets;
						cntPrintSheets = cntPrintBlackSheets;
					}
					// A missing copy counter is what remains of the total. For example, total
					// 1000, scan 100, fax 50 and print 700 give copy 150; missing terms count as
					// 0.
					if (cntCopySheets < 0)
					{
						cntCopySheets = cntSheetsTotal - ((cntScanSheets >= 0 ? cntScanSheets : 0) + (cntFaxInSheets >= 0 ? cntFaxInSheets : 0) + (cntPrintSheets >= 0 ? cntPrintSheets : 0));
					}
					// A missing print counter is derived the same way from the copy counter.
					if (cntPrintSheets < 0)
					{
						cntPrintSheets = cntSheetsTotal - ((cntScanSheets >= 0 ? cntScanSheets : 0) + (cntFaxInSheets >= 0 ? cntFaxInSheets : 0) + (cntCopySheets >= 0 ? cntCopySheets : 0));
					}
					// A copy counter of exactly 0 is recomputed as total minus print.
					if (cntCopySheets == 0 && cntPrintSheets >= 0)
					{
						cntCopySheets = cntSheetsTotal - cntPrintSheets;
					}
					// When print equals the total yet copies are reported, print is recomputed as
					// total minus copies. For example, total 1000, print 1000 and copy 200 give
					// print 800; the color and black print counters are then split the same way
					// when all four source counters are positive.
					if (cntSheetsTotal > 0 && cntPrintSheets > 0 && cntCopySheets > 0 && cntSheetsTotal == cntPrintSheets && cntCopySheets <= cntSheetsTotal)
					{
						// fuji, prefere la répartition impr/cpy uniquement. 
						cntPrintSheets = cntSheetsTotal - cntCopySheets;

						if (cntBlackSheets > 0 && cntColorSheets > 0 && cntCopyBlackSheets > 0 && cntCopyColorSheets > 0)
						{
							cntPrintColorSheets = cntColorSheets - cntCopyColorSheets;
							cntPrintBlackSheets = cntBlackSheets - cntCopyBlackSheets;
						}
					}
				}

				// When color is present, a missing black or color counter is the total minus the
				// other; for example, total 1000 and color 300 give black 700.
				if (bHasPrtColorCounters)
				{
					// Fill color counters 
					if (cntBlackSheets < 0 && cntColorSheets >= 0)
					{
						cntBlackSheets = cntSheetsTotal - cntColorSheets;
					}
					if (cntColorSheets < 0 && cntBlackSheets >= 0)
					{
						cntColorSheets = cntSheetsTotal - cntBlackSheets;
					}
					// Without print/copy breakdowns, all sheets count as printed, so the print
					// black and color counters take the black and color totals.
					if (!bHasPrtPrintCounters)
					{
						if (cntColorSheets >= 0 || cntBlackSheets >= 0)
						{
							cntPrintBlackSheets = cntBlackSheets;
							cntPrintColorSheets = cntColorSheets;
						}
					}
					// The remaining print and copy color splits are derived from their totals when
					// exactly one side is missing.
					if (cntPrintBlackSheets < 0 && cntPrintSheets >= 0 && cntPrintColorSheets >= 0)
					{
						cntPrintBlackSheets = cntPrintSheets - cntPrintColorSheets;
					}
					if (cntPrintColorSheets < 0 && cntPrintSheets >= 0 && cntPrintBlackSheets >= 0)
					{
						cntPrintColorSheets = cntPrintSheets - cntPrintBlackSheets;
					}
					if (cntCopyBlackSheets < 0 && cntCopySheets >= 0 && cntCopyColorSheets >= 0)
					{
						cntCopyBlackSheets = cntCopySheets - cntCopyColorSheets;
					}
					if (cntCopyColorSheets < 0 && cntCopySheets >= 0 && cntCopyBlackSheets >= 0)
					{
						cntCopyColorSheets = cntCopySheets - cntCopyBlackSheets;
					}
				}

				// Fill AxD counters
				if (cntSheetsTotal >= 0 && cntA3Sheets >= 0 && cntA3Sheets <= cntSheetsTotal && cntA4Sheets < 0)
				{
					// For example, total 1000 and A3 120 give A4 880; this only happens when A4 is
					// missing and A3 does not exceed the total.
					cntA4Sheets = cntSheetsTotal - cntA3Sheets;
				}
			}

			// Uptime reported as negative or MaxValue is stored as MinValue, meaning unknown.
			var uptime = m_statusController == null ? TimeSpan.MinValue : m_statusController.GetUptime();
			if (uptime != TimeSpan.MinValue && uptime < TimeSpan.Zero) uptime = TimeSpan.MinValue;
			counters.Uptime = uptime == TimeSpan.MaxValue || uptime < TimeSpan.Zero ? TimeSpan.MinValue : uptime;

			try
			{
				// Blocking reads of the interface octet counters; only the first element is used.
				var inboundCounters = GetULongs("device-inbound", doNotBlock: false);
				var outboundCounters = GetULongs("device-outbound", doNotBlock: false);
				// Zero or missing counters become -1, and the unsigned value is cast to long.
				counters.NetworkInbound = inboundCounters != null && inboundCounters.Length > 0 && inboundCounters[0] > 0 ? (long) inboundCounters[0] : -1;
				counters.NetworkOutbound = outboundCounters != null && outboundCounters.Length > 0 && outboundCounters[0] > 0 ? (long) outboundCounters[0] : -1;
				counters.IpAddress = this.CurrentIpAddress;
			}
			catch (Exception e)  when(!e.IsFatalError())
			{
				counters.NetworkInbound = -1;
				counters.NetworkOutbound = -1;
			}

			// Every derived counter that is still negative is normalized to -1.
			counters.CounterTotal = cntSheetsTotal < 0 ? -1 : cntSheetsTotal;
			counters.CounterDuplexSheets = cntDuplexSheets < 0 ? -1 : cntDuplexSheets;
			counters.CounterSession = cntSessionSheets < 0 ? -1 : cntSessionSheets;
			counters.CounterPrint = cntPrintSheets < 0 ? -1 : cntPrintSheets;
			counters.CounterCopy = cntCopySheets < 0 ? -1 : cntCopySheets;
			counters.CounterScan = cntScanSheets < 0 ? -1 : cntScanSheets;
			counters.CounterFax = cntFaxInSheets < 0 ? -1 : cntFaxInSheets;
			counters.CounterMono = cntBlackSheets < 0 ? -1 : cntBlackSheets;
			counters.CounterColor = cntColorSheets < 0 ? -1 : cntColorSheets;
			counters.CounterPrintMono = cntPrintBlackSheets < 0 ? -1 : cntPrintBlackSheets;
			counters.CounterPrintColor = cntPrintColorSheets < 0 ? -1 : cntPrintColorSheets;
			counters.CounterCopyMono = cntCopyBlackSheets < 0 ? -1 : cntCopyBlackSheets;
			counters.CounterCopyColor = cntCopyColorSheets < 0 ? -1 : cntCopyColorSheets;
			counters.CounterA4 = cntA4Sheets < 0 ? -1 : cntA4Sheets;
			counters.CounterA3 = cntA3Sheets < 0 ? -1 : cntA3Sheets;
			// These fields are not provided by this monitor and are always reset to zero or null.
			counters.CounterColorLow = 0;
			counters.CounterColorMedium = 0;
			counters.CounterColorHigh = 0;
			counters.CounterExtra1 = null;
			counters.CounterExtra2 = null;
			counters.Serial = null;
			counters.MacAddress = null;

			counters.cntSHEETSSMALLTOTAL = null;
			counters.cntSHEETSSMALLTOTALBLACK = null;
			counters.cntSHEETSSMALLTOTALCOLOR = null;
			counters.cntSHEETSSMALLIMPRESSIONBLACK = null;
			counters.cntSHEETSSMALLIMPRESSIONCOLOR = null;
			counters.cntSHEETSSMALLCOPYBLACK = null;
			counters.cntSHEETSSMALLCOPYCOLOR = null;
			counters.cntSHEETSSMALLFAXINBLACK = null;
			counters.cntSHEETSSMALLFAXINCOLOR = null;
			counters.cntSHEETSLARGETOTAL = null;
			counters.cntSHEETSLARGETOTALBLACK = null;
			counters.cntSHEETSLARGETOTALCOLOR = null;
			// Large-sheet print counters are the only large/small fields this monitor reads; -1
			// marks them unavailable.
			counters.cntSHEETSLARGEIMPRESSIONBLACK = GetInt("counter-printblacklargesheets", doNotBlock: false, defaultValue: -1);
			counters.cntSHEETSLARGEIMPRESSIONCOLOR = GetInt("counter-printcolorlargesheets", doNotBlock: false, defaultValue: -1);
			counters.cntSHEETSLARGECOPYBLACK = null;
			counters.cntSHEETSLARGECOPYCOLOR = null;
			counters.cntSHEETSLARGEFAXINBLACK = null;
			counters.cntSHEETSLARGEFAXINCOLOR = null;

			// Null only after Dispose.
			var current = m_statusCounters.Current;
			if (current != null)
			{
				// Each status field takes its column from the current slot.
				counters.StatusUnreachable = current[(int) HALDeviceStatus.Unreachable];
				counters.StatusError = current[(int) HALDeviceStatus.Error];
				counters.StatusOffline = current[(int) HALDeviceStatus.Offline];
				counters.StatusPaused = current[(int) HALDeviceStatus.Paused];
				counters.StatusPowerSave = current[(int) HALDeviceStatus.PowerSave];
				counters.StatusReady = current[(int) HALDeviceStatus.Ready];
				counters.StatusWarmingUp = current[(int) HALDeviceStatus.WarmingUp];
				counters.StatusProcessing = current[(int) HALDeviceStatus.Processing];

				// Moves to a new slot, cleared or newly allocated, so the next call reports only
				// the time accumulated after this one.
				m_statusCounters.Tick();
			}
		}

		/// <summary>
		/// Copies identity data from the cache only, never waiting on the network; each field is
		/// set only when a value is cached.
		/// </summary>
		public void FillQueueMetaData(HALQueueMetaData metas)
		{
			Contract.NotNull(metas, nameof(metas));

			// The configured host name is always set, even when nothing is cached.
			metas.IpAddress = this.IpAddress;

			var result = GetStrings("device-serial", doNotBlock: true);
			if (result is { Length: > 0 } && result[0] != null)
			{
				metas.SerialNumber = CleanupSnmpString(result[0]);
			}

			result = GetStrings("device-macaddress", doNotBlock: true);
			if (result is { Length: > 0 })
			{
				// The first non-empty string is used, since some entries may be empty.
				var macaddress = result.FirstOrDefault(x => !string.IsNullOrEmpty(x));
				if (macaddress != null) metas.MacAddress = CleanupSnmpString(macaddress);
			}

			result = GetStrings("device-firmware", doNotBlock: true);
			if (result is { Length: > 0 } && result[0] != null)
			{
				metas.Firmware = CleanupSnmpString(result[0]);
			}

			result = GetStrings("device-name", doNotBlock: true);
			if (result is { Length: > 0 } && result[0] != null)
			{
				metas.PrinterName = CleanupSnmpString(result[0]);
			}

			result = GetStrings("device-description", doNotBlock: true);
			if (result is { Length: > 0 } && result[0] != null)
			{
				metas.Model = CleanupSnmpString(result[0]);
			}
		}

		/// <summary>
		/// Null becomes empty before KTL.Sanitize with a space replacement, then the result is
		/// trimmed.
		/// </summary>
		private static string CleanupSnmpString(string s)
		{
			return KTL.Sanitize(s ?? String.Empty, ' ').Trim();
		}
		#endregion

		#region Get Colorant/Input/Outbin indexes

		/// <summary>
		/// True when any entry contains cyan, magenta or yellow in any case; black alone does not
		/// indicate a color device.
		/// </summary>
		private static bool ColorPresent(string?[]? array)
		{
			if (array != null && array.Length > 0)
			{
				foreach (var val in array)
				{
					if (!string.IsNullOrEmpty(val))
					{
						if (0 <= val.IndexOf(KEYWORD_CYAN, StringComparison.OrdinalIgnoreCase)) return true;
						if (0 <= val.IndexOf(KEYWORD_MAGENTA, StringComparison.OrdinalIgnoreCase)) return true;
						if (0 <= val.IndexOf(KEYWORD_YELLOW, StringComparison.OrdinalIgnoreCase)) return true;
					}
				}
			}
			return false;
		}

		/// <summary>Retourne une liste des encres connues à partir d'une liste de prtMarkerSupplyTypeTC, des descriptions de chaque encre, et éventuellement, des colorants.</summary>
		/// <returns>Array comportant le même nombre d'éléments que la longueur du plus grand des trois paramètres spécifiés. La disposition des index respecte l'énumération ColorantIndex.</returns>
		private int[]? GetColorantIndexes(string?[]? inkDescriptions, int[]? inkTypes, string?[]? inkLabels)
		{
			int inkDescriptionsLength = inkDescriptions == null ? 0 : inkDescriptions.Length;
			int inkLabelsLength = inkLabels == null ? 0 : inkLabels.Length;
			int inkTypesLength = inkTypes == null ? 0 : inkTypes.Length;
			// Missing arrays count as length 0; if all three are missing the method returns null.
			int length = Math.Max(Math.Max(inkDescriptionsLength, inkLabelsLength), inkTypesLength);
			if (length == 0) return null;

			// Make sure we have a valid inkTypes list to work with
			bool usingCustomInkList = false;
			// The result length is the longest input, so shorter arrays are padded with empty
			// text.
			var indexes = new int[length];
			// Device types are only trusted when they cover every position; otherwise a zero array
			// is rebuilt from the descriptions below.
			if (inkTypes == null || inkTypes.Length != length)
			{
				usingCustomInkList = true;  // No ink type has been specified, therefore always recognize the basic inks without trying to figure out via graphical properties of the ink...
				inkTypes = new int[length];
				inkTypesLength = length;
			}

			// process each ink and figure out its color
			for (int i = 0; i < length; i++)
			{
				// The description is trimmed and lower-cased so that the lower-case keywords below
				// match.
				string? localizedDescription;
				if (inkDescriptionsLength <= i)
				{
					localizedDescription = string.Empty;
				}
				else
				{
					localizedDescription = inkDescriptions?[i] ?? string.Empty;
				}
				// The description for position i is used in lower-case form from here on.
				string descr = localizedDescription;
				if (!string.IsNullOrEmpty(descr))
				{
					descr = descr.Trim().ToLowerInvariant();
				}

				string? unlocalizedDescription;
				if (inkLabelsLength <= i)
				{
					unlocalizedDescription = string.Empty;
				}
				else
				{
					unlocalizedDescription = inkLabels?[i] ?? string.Empty;
				}
				string label = unlocalizedDescription;
				if (!string.IsNullOrEmpty(label))
				{
					label = label.Trim().ToLowerInvariant();
				}

				// The label is lowered the same way and used for the color lookup.
				int type;
				if (inkTypesLength > i)
				{
					// Keywords are tried from specific to generic, for example "wastetoner" before
					// "waste" and "fuseroil" before "fuser", because the first match wins.
					if (usingCustomInkList && !string.IsNullOrEmpty(descr))
					{
						// Determine the ink based on the hard-coded text of the ink type
						if (descr.Contains("tonercartridge")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.tonerCartridge;
						else if (descr.Contains("inkcartridge")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.inkCartridge;
						else if (descr.Contains("inkribbon")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.inkRibbon;
						else if (descr.Contains("wasteink")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wasteInk;
						else if (descr.Contains("wastetoner")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wasteToner;
						else if (descr.Contains("wastepaper")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wastePaper;
						else if (descr.Contains("wastewater")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wasteWater;
						else if (descr.Contains("wastewax")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wasteWax;
						else if (descr.Contains("waste")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.wasteToner;
						else if (descr.Contains("gluewateradditive")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.glueWaterAdditive;
						else if (descr.Contains("fusercleaningpad")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuserCleaningPad;
						else if (descr.Contains("fuseroiler")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuserOiler;
						else if (descr.Contains("fuseroilwick")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuserOilWick;
						else if (descr.Contains("fuseroil")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuserOil;
						else if (descr.Contains("fuser")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuser;
						else if (descr.Contains("solidwax")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.solidWax;
						else if (descr.Contains("staples")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.staples;
						else if (descr.Contains("cleanerunit")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.cleanerUnit;
						else if (descr.Contains("coronawire")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.coronaWire;
						else if (descr.Contains("developer")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.developer;
						else if (descr.Contains("ribbonwax")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.ribbonWax;
						else if (descr.Contains("transferunit")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.transferUnit;
						else if (descr.Contains("water")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.water;
						else if (descr.Contains("ink")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.ink;
						else if (descr.Contains("toner")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.toner;
						// French translations for description
						else if (descr.Contains("maintenance kit")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuser;
						// Dutch translations
						else if (descr.Contains("onderhoudskit")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuser;
						else if (descr.Contains("verhittingsstation")) inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.fuser;
						else inkTypes[i] = (int) PrtMarkerSuppliesTypeTC.unknown;
					}
					// With device-provided types the type is used unchanged.
					type = inkTypes[i];
				}
				else
				{
					type = (int) PrtMarkerSuppliesTypeTC.unknown;
				}

				// Translate the colorant to something meaningful
				var color = InkColor.UNKNOWN;

				// First, check the label
				if (!string.IsNullOrEmpty(label))
				{
					// The label is checked before the description, and the first keyword found
					// wins; for example, a label containing both "black" and "cyan" gives BLACK.
					if (label.Contains(KEYWORD_BLACK)) color = InkColor.BLACK;
					else if (label.Contains(KEYWORD_CYAN)) color = InkColor.CYAN;
					else if (label.Contains(KEYWORD_MAGENTA)) color = InkColor.MAGENTA;
					else if (label.Contains(KEYWORD_YELLOW)) color = InkColor.YELLOW;
					else if (label.Contains("noir")) color = InkColor.BLACK; // French support
					else if (label.Contains("jaune")) color = InkColor.YELLOW; // French support
					else if (label.Contains("zwarte")) color = InkColor.BLACK; // Dutch support
					else if (label.Contains("cyaan")) color = InkColor.CYAN; // Dutch support
					else if (label.Contains("gele")) color = InkColor.YELLOW; // Dutch support
					else if (label.Contains("negro")) color = InkColor.BLACK; // Spanish support
					else if (label.Contains("cian")) color = InkColor.CYAN; // Spanish support
					else if (label.Contains("amarillo")) color = InkColor.YELLOW; // Spanish support
					else if (label.Contains("черный")) color = InkColor.BLACK; // Russian support (Black)
					else if (label.Contains("голубой")) color = InkColor.CYAN; // Russian support (Cyan)
					else if (label.Contains("пурпурный")) color = InkColor.MAGENTA; // Russian support (Magenta)
					else if (label.Contains("желтый")) color = InkColor.YELLOW; // Russian support (Yellow)
					else if (label.Contains("черного")) color = InkColor.BLACK; // Russian support (Черный)
					else if (label.Contains("голубого")) color = InkColor.CYAN; // Russian support (Голубой)
					else if (label.Contains("пурпурного")) color = InkColor.MAGENTA; // Russian support (Пурпурный)
					else if (label.Contains("желтого")) color = InkColor.YELLOW; // Russian support (Желтый)
				}
				// The description is used only when the label gave no color.
				if (color == InkColor.UNKNOWN && !string.IsNullOrEmpty(descr)) // Fallback on the description
				{
					if (descr.Contains(KEYWORD_BLACK)) color = InkColor.BLACK;
					else if (descr.Contains(KEYWORD_CYAN)) color = InkColor.CYAN;
					else if (descr.Contains(KEYWORD_MAGENTA)) color = InkColor.MAGENTA;
					else if (descr.Contains(KEYWORD_YELLOW)) color = InkColor.YELLOW;
					else if (descr.Contains("noir")) color = InkColor.BLACK; // French support
					else if (descr.Contains("jaune")) color = InkColor.YELLOW; // French support
					else if (descr.Contains("zwarte")) color = InkColor.BLACK; // Dutch support
					else if (descr.Contains("cyaan")) color = InkColor.CYAN; // Dutch support
					else if (descr.Contains("gele")) color = InkColor.YELLOW; // Dutch support
					else if (descr.Contains("negro")) color = InkColor.BLACK; // Spanish support
					else if (descr.Contains("cian")) color = InkColor.CYAN; // Spanish support
					else if (descr.Contains("amarillo")) color = InkColor.YELLOW; // Spanish support
					else if (descr.Contains("черный")) color = InkColor.BLACK; // Russian support (Black)
					else if (descr.Contains("голубой")) color = InkColor.CYAN; // Russian support (Cyan)
					else if (descr.Contains("пурпурный")) color = InkColor.MAGENTA; // Russian support (Magenta)
					else if (descr.Contains("желтый")) color = InkColor.YELLOW; // Russian support (Yellow)
					else if (descr.Contains("черного")) color = InkColor.BLACK; // Russian support (Черный)
					else if (descr.Contains("голубого")) color = InkColor.CYAN; // Russian support (Голубой)
					else if (descr.Contains("пурпурного")) color = InkColor.MAGENTA; // Russian support (Пурпурный)
					else if (descr.Contains("желтого")) color = InkColor.YELLOW; // Russian support (Желтый)
				}

				// The lowered description, the type and the color together decide the final index.
				indexes[i] = (int) ExtractRealColorantIndex(descr, type, color);
			}
			return indexes;
		}

		/// <summary>
		/// Chooses a ColorantIndex from the supply type first and falls back to description
		/// keywords for other types, including unknown. Colored types map by color with black as
		/// the default, drum types likewise, and fuser, waste, staples and cleaner types map to
		/// fixed indexes. Anything unmatched gives UNKNOWN.
		/// </summary>
		private static ColorantIndex ExtractRealColorantIndex(string? desc, int type, InkColor color)
		{
			// A transfer unit whose description mentions "roller" leaves the switch and goes
			// through the keyword checks below.
			switch ((PrtMarkerSuppliesTypeTC) type)
			{
				case PrtMarkerSuppliesTypeTC.toner:
				case PrtMarkerSuppliesTypeTC.ink:
				case PrtMarkerSuppliesTypeTC.inkCartridge:
				case PrtMarkerSuppliesTypeTC.inkRibbon:
				case PrtMarkerSuppliesTypeTC.solidWax:
				case PrtMarkerSuppliesTypeTC.ribbonWax:
				case PrtMarkerSuppliesTypeTC.tonerCartridge:
				{
					// colored supplies
					switch (color)
					{
						case InkColor.BLACK: return ColorantIndex.INKTONERBLACK;
						case InkColor.CYAN: return ColorantIndex.INKTONERCYAN;
						case InkColor.MAGENTA: return ColorantIndex.INKTONERMAGENTA;
						case InkColor.YELLOW: return ColorantIndex.INKTONERYELLOW;
						default: return ColorantIndex.INKTONERBLACK;
					}
				}
				// Drum-type supplies use the same color mapping as toner.
				case PrtMarkerSuppliesTypeTC.opc:
				case PrtMarkerSuppliesTypeTC.developer:
				{
					switch (color)
					{
						case InkColor.BLACK: return ColorantIndex.INKDRUMBLACK;
						case InkColor.CYAN: return ColorantIndex.INKDRUMCYAN;
						case InkColor.MAGENTA: return ColorantIndex.INKDRUMMAGENTA;
						case InkColor.YELLOW: return ColorantIndex.INKDRUMYELLOW;
						default: return ColorantIndex.INKDRUMBLACK;
					}
				}
				// All four fuser variants share one counter.
				case PrtMarkerSuppliesTypeTC.fuserOil:
				case PrtMarkerSuppliesTypeTC.fuser:
				case PrtMarkerSuppliesTypeTC.fuserOilWick:
				case PrtMarkerSuppliesTypeTC.fuserOiler:
				{
					return ColorantIndex.INKFUSER;
				}
				// For example, "transfer roller" skips this return and, through the "transfer"
				// keyword below, still ends up as INKTRANSFER.
				case PrtMarkerSuppliesTypeTC.transferUnit:
				{
					if (string.IsNullOrEmpty(desc) || !desc.Contains("roller"))
					{
						return ColorantIndex.INKTRANSFER;
					}
					break;
				}
				// Every waste variant and the cleaner unit share the waste counter.
				case PrtMarkerSuppliesTypeTC.wasteToner:
				case PrtMarkerSuppliesTypeTC.wasteInk:
				case PrtMarkerSuppliesTypeTC.wasteWax:
				case PrtMarkerSuppliesTypeTC.wasteWater:
				case PrtMarkerSuppliesTypeTC.wastePaper:
				{
					return ColorantIndex.INKWASTE;
				}
				case PrtMarkerSuppliesTypeTC.staples:
				{
					return ColorantIndex.INKSTAPLES;
				}
				case PrtMarkerSuppliesTypeTC.cleanerUnit:
				{
					return ColorantIndex.INKWASTE;
				}
			}

			// Find the real supply thanks to the description (emulate the feature of HardId with some colored supplies)
			if (!string.IsNullOrEmpty(desc))
			{
				// Example: "toner collection unit" contains "collect", so it is not counted as
				// toner and only matches later keywords if it names one.
				if (desc.Contains("toner"))
				{
					bool collector = desc.Contains("collect") || desc.Contains("récupération");
					if (!collector)
					{
						switch (color)
						{
							case InkColor.BLACK: return ColorantIndex.INKTONERBLACK;
							case InkColor.CYAN: return ColorantIndex.INKTONERCYAN;
							case InkColor.MAGENTA: return ColorantIndex.INKTONERMAGENTA;
							case InkColor.YELLOW: return ColorantIndex.INKTONERYELLOW;
							default: return ColorantIndex.INKTONERBLACK;
						}
					}
				}

				if (desc.Contains("drum"))
				{
					switch (color)
					{
						case InkColor.BLACK: return ColorantIndex.INKDRUMBLACK;
						case InkColor.CYAN: return ColorantIndex.INKDRUMCYAN;
						case InkColor.MAGENTA: return ColorantIndex.INKDRUMMAGENTA;
						case InkColor.YELLOW: return ColorantIndex.INKDRUMYELLOW;
						default: return ColorantIndex.INKDRUMBLACK;
					}
				}

				if (desc.Contains("fuser") || desc.Contains("verhittingsstation") || desc.Contains("maintenance") || desc.Contains("onderhoudskit"))
				{
					return ColorantIndex.INKFUSER;
				}

				// "itu" must be the whole description, not a substring.
				if (desc.Contains("transfer") || desc == "itu")
				{
					return ColorantIndex.INKTRANSFER;
				}

				if (desc.Contains("waste"))
				{
					return ColorantIndex.INKWASTE;
				}

				if (desc.Contains("staple") || desc.Contains("agrafe") || desc.Contains("agraffe"))
				{
					return ColorantIndex.INKSTAPLES;
				}
			}
			// UNKNOWN is what the callers skip as a negative index.
			return ColorantIndex.UNKNOWN;
		}

		/// <summary>Retourne une liste des input bays connues à partir d'une liste de prtInputTypeTC et des descriptions de chaque input bay.</summary>
		/// <returns>Array comportant le même nombre d'éléments que la longueur du plus grand des deux paramètres spécifiés. La disposition des index respecte l'énumération InputIndex.</returns>
		private static int[]? GetInputIndexes(string?[]? inputDescription, int[]? inputTypes)
		{
			int inputDescriptionLength = inputDescription == null ? 0 : inputDescription.Length;
			int inputTypesLength = inputTypes == null ? 0 : inputTypes.Length;
			int length = Math.Max(inputDescriptionLength, inputTypesLength);
			if (length == 0) return null;

			// Descriptions alone are not enough; at least one type is required.
			if (inputTypes is { Length: > 0 })
			{
				var indexes = new int[length];
				for (int i = 0; i < length; i++)
				{
					// Missing descriptions become empty and present ones are lowered.
					string desc = inputDescriptionLength <= i ? string.Empty : (inputDescription![i] ?? string.Empty).ToLowerInvariant();
					// Positions beyond the type array are treated as unknown, which maps to
					// UNKNOWN.
					int type = inputTypesLength <= i ? (int) PrtInputTypeTC.unknown : inputTypes[i];
					indexes[i] = (int) ExtractRealInputIndex(desc, type);
				}
				return indexes;
			}

			return null;
		}

		/// <summary>
		/// Manual and "other" feeders map directly. Automatic trays take the first of the digits 1
		/// to 4 found in the description, tested in that order; for example, "tray 2" gives TRAY2
		/// and "tray 12" gives TRAY1 because '1' is tested first. Every other type gives UNKNOWN.
		/// </summary>
		private static InputIndex ExtractRealInputIndex(string desc, int type)
		{
			switch ((PrtInputTypeTC) type)
			{
				case PrtInputTypeTC.sheetFeedManual:
				{
					return InputIndex.INPUTMANUAL;
				}
				case PrtInputTypeTC.other:
				{
					return InputIndex.INPUTOTHER;
				}
				case PrtInputTypeTC.sheetFeedAutoRemovableTray:
				case PrtInputTypeTC.sheetFeedAutoNonRemovableTray:
				{
					if (!string.IsNullOrEmpty(desc))
					{
						int i = desc.IndexOf('1');
						if (0 <= i) return InputIndex.INPUTTRAY1;

						i = desc.IndexOf('2');
						if (0 <= i) return InputIndex.INPUTTRAY2;

						i = desc.IndexOf('3');
						if (0 <= i) return InputIndex.INPUTTRAY3;

						i = desc.IndexOf('4');
						if (0 <= i) return InputIndex.INPUTTRAY4;
					}
					break;
				}
				default:
				{ // for any other PrtInputTypeTC, NONE (yet)
					break;
				}
			}

			// Also reached by automatic trays whose description holds none of the digits.
			return InputIndex.UNKNOWN;
		}

		/// <summary>Retourne une liste des output bays connues à partir d'une liste de prtOutputTypeTC et des descriptions de chaque output bay.</summary>
		/// <returns>Array comportant le même nombre d'éléments que la longueur du plus grand des deux paramètres spécifiés. La disposition des index respecte l'énumération OutbinIndex.</returns>
		public static int[]? GetOutbinIndexes(string?[]? outbinDescriptions, string?[]? outbinLabels, int[]? outbinTypes)
		{
			int outbinDescriptionsLength = outbinDescriptions == null ? 0 : outbinDescriptions.Length;
			int outbinLabelsLength = outbinLabels == null ? 0 : outbinLabels.Length;
			int outbinTypesLength = outbinTypes == null ? 0 : outbinTypes.Length;
			// The type array does not count toward the length; positions beyond it use the unknown
			// type.
			int length = Math.Max(outbinDescriptionsLength, outbinLabelsLength);
			if (length == 0) return null;

			int[]? indexes;
			// Without types no index is produced at all.
			if (outbinTypes != null && outbinTypes.Length > 0)
			{
				indexes = new int[length];
				for (int i = 0; i < length; i++)
				{
					string desc;
					if (outbinDescriptionsLength > i)
					{
						desc = (outbinDescriptions![i] ?? "").ToLowerInvariant();
					}
					else
					{
						desc = string.Empty;
					}

					string label;
					if (outbinLabelsLength > i)
					{
						label = (outbinLabels![i] ?? "").ToLowerInvariant();
					}
					else
					{
						label = string.Empty;
					}

					int type;
					if (outbinTypesLength > i)
					{
						type = outbinTypes[i];
					}
					else
					{
						type = (int) PrtOutputTypeTC.unknown;
					}

					var realOutbinIndex = ExtractRealOutbinIndex(desc, label, type);
					if (realOutbinIndex == OutbinIndex.UNKNOWN)
					{
						// Positional fallback values cast directly to OutbinIndex, so unidentified
						// bins still get distinct slots by position.
						if (i == 0) indexes[i] = 0;
						else if (i == 1) indexes[i] = 1;
						else indexes[i] = 2;
					}
					else
					{
						indexes[i] = (int) realOutbinIndex;
					}
				}
			}
			else
			{
				return null;
			}

			return indexes;
		}

		/// <summary>
		/// Unknown types give UNKNOWN (the caller then uses the position) and "other" gives
		/// OUTPUTOTHER. Otherwise the label is tried before the description: a digit 1 or 2,
		/// "center" for bin 1, "stacker" for bin 2. For example, "lower stacker" in the label gives
		/// OUTPUTOTHER, while a description "lower stacker" gives bin 2.
		/// </summary>
		private static OutbinIndex ExtractRealOutbinIndex(string desc, string label, int type)
		{
			if (type == (int) PrtOutputTypeTC.unknown) return OutbinIndex.UNKNOWN;
			if (type == (int) PrtOutputTypeTC.other) return OutbinIndex.OUTPUTOTHER;

			// kyocera uses LABEL with number and DESCRIPTION without
			if (!string.IsNullOrEmpty(label))
			{
				int i;

				// Digits are tested in order, so a label such as "tray 12" gives bin 1.
				i = label.IndexOf('1');
				if (0 <= i) return OutbinIndex.OUTPUTBIN1;

				i = label.IndexOf('2');
				if (0 <= i) return OutbinIndex.OUTPUTBIN2;

				i = label.IndexOf("center", StringComparison.OrdinalIgnoreCase);
				if (0 <= i) return OutbinIndex.OUTPUTBIN1;

				i = label.IndexOf("stacker", StringComparison.OrdinalIgnoreCase);
				if (0 <= i)
				{
					if (label.IndexOf("lower", StringComparison.OrdinalIgnoreCase) < 0) return OutbinIndex.OUTPUTBIN2; else return OutbinIndex.OUTPUTOTHER;
				}
			}

			// The description checks mirror the label checks but have no "lower" exception.
			if (!string.IsNullOrEmpty(desc))
			{
				int i = desc.IndexOf('1');
				if (0 <= i) return OutbinIndex.OUTPUTBIN1;

				i = desc.IndexOf('2');
				if (0 <= i) return OutbinIndex.OUTPUTBIN2;

				i = desc.IndexOf("center", StringComparison.OrdinalIgnoreCase);
				if (0 <= i) return OutbinIndex.OUTPUTBIN1;

				i = desc.IndexOf("stacker", StringComparison.OrdinalIgnoreCase);
				if (0 <= i) return OutbinIndex.OUTPUTBIN2;
			}

			return OutbinIndex.UNKNOWN;
		}

		#endregion

		#endregion

		/// <summary>
		/// Every capability except display is tied to whether a status controller exists.
		/// </summary>
		public bool IsStatusMonitor => m_statusController != null;
		public bool IsAlertMonitor => m_statusController != null;

		/// <summary>
		/// Sums every allocated slot into a new array indexed by status value.
		/// </summary>
		public TimeSpan[]? GetStatusCounters()
		{
			var buf = new TimeSpan[m_statusCounters.Length];
			m_statusCounters.ComputeTotal(buf, out _);
			return buf;
		}

		public bool IsInkLevelMonitor => m_statusController != null;
		public bool IsPaperLevelMonitor => m_statusController != null;
		public bool IsHealthMonitor => m_statusController != null;
		public bool IsDisplayMonitor => false;

		/// <summary>
		/// Writes the cached ink subgroup only; before start or during autodetection, and on any
		/// non-fatal error, it writes nothing.
		/// </summary>
		public void OutputCartridgeLevels(CrystalXmlWriter builder, StringBuilder sb)
		{
			ThrowIfDisposed();
			if (!m_isStarted || m_isAutodetecting) return;

			try
			{
				GetSubGroupXml(builder, sb, "summary", "ink", doNotBlock: true);
			}
			catch (Exception e) when(!e.IsFatalError())
			{
			}
		}

		public void OutputTrayLevels(CrystalXmlWriter builder, StringBuilder sb)
		{
			ThrowIfDisposed();
			if (!m_isStarted || m_isAutodetecting) return;

			try
			{
				GetSubGroupXml(builder, sb, "summary", "paper", doNotBlock: true);
			}
			catch (Exception e) when(!e.IsFatalError())
			{
			}
		}

		/// <summary>
		/// Writes a health element with the seconds spent in each status over all allocated slots.
		/// span is the number of allocated slots, at most 60, and the element is omitted when there
		/// are none.
		/// </summary>
		public void OutputStatusCounters(CrystalXmlWriter builder, StringBuilder sb)
		{
			ThrowIfDisposed();

			TimeSpan[]? rawBuf = null;
			try
			{
				int length = m_statusCounters.Length;
				// Rent may return a longer array, so only the first length entries are passed and
				// read.
				rawBuf = ArrayPool<TimeSpan>.Shared.Rent(length);

				m_statusCounters.ComputeTotal(rawBuf.AsSpan(0, length), out int span);
				if (span > 0)
				{
					builder.Write(sb, "<health", 0);
					builder.WriteAttribute(sb, "span", span);
					builder.WriteLine(sb, ">", 0);
					for (int k = 0; k < length; k++)
					{
						// The node name is the enum name of each index, for example "Ready".
						builder.WriteTextNode(sb, ((HALDeviceStatus) k).ToString(), rawBuf[k].TotalSeconds, 0);
					}
					builder.Write(sb, "</health>", 0);
				}
			}
			finally
			{
				if (rawBuf != null)
				{
					ArrayPool<TimeSpan>.Shared.Return(rawBuf, clearArray: false);
				}
			}
		}

		/// <summary>
		/// Returns the same instance when there is no leading or trailing whitespace, avoiding a
		/// new string.
		/// </summary>
		private static string? TrimIfNeeded(string? value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			if (!char.IsWhiteSpace(value![0]) && !char.IsWhiteSpace(value[value.Length - 1])) return value;
			return value.Trim();
		}

		/// <summary>
		/// Builds the front-panel text from cached display lines only: null when none are cached,
		/// one trimmed line, or the trimmed lines joined by spaces, with the encoding corrected by
		/// CorrectStringEncoding.
		/// </summary>
		public string? GetDisplayMessage()
		{
			ThrowIfDisposed();

			// si la valeur n'est pas connue, il doit pas y avoir de texte pour la journal des évènements
			var values = GetStrings("display-line", doNotBlock: true);
			if (values == null || values.Length == 0)
			{
				return null;
			}
			// A single null line gives null.
			if (values.Length == 1)
			{
				return values[0]?.Trim().CorrectStringEncoding();
			}
			// Null lines stay null; string.Join writes them as empty text.
			for (int i = 0; i < values.Length; ++i)
			{
				if (values[i] != null) values[i] = TrimIfNeeded(values[i])!;
			}
			return TrimIfNeeded(string.Join(" ", values).CorrectStringEncoding());
		}

		/// <summary>
		/// Can poll synchronously on the caller's thread when SNMP was reachable, the ping did not
		/// fail and 5 seconds have passed since the last check; otherwise it returns the last known
		/// status. Once the device is marked unreachable this getter stops polling and relies on
		/// the timer.
		/// </summary>
		public HALDeviceStatus Status
		{
			get
			{
				ThrowIfDisposed();

				if (!IsStatusMonitor) return HALDeviceStatus.Unknown;
				if (m_snmpReachable && m_pingTime != TimeSpan.MaxValue && IsOkToCheckStatus)
				{
					// this call is async and timeouts while the device is not reachable :(
					ControlStatus();
				}

				return m_status;
			}
		}

		public HALDeviceStatus CurrentStatus => m_status;

		/// <summary>
		/// Time elapsed since the last notified change.
		/// </summary>
		public TimeSpan StatusSince => DateTimeOffset.Now.Subtract(m_statusSince);

		public DateTimeOffset StatusLastChanged => m_statusSince;

		/// <summary>
		/// Builds "&lt;status&gt;, &lt;sub-status&gt;, ... ." from the language pack. For example,
		/// Ready with paper out gives the ready text, then ", " and the no-paper text, then ".".
		/// Unreachable returns its text alone without the period, and statuses with no case
		/// (Unknown, Paused and others) return null.
		/// </summary>
		public string? GetStatusMessage(WmlLanguagePack wmlPack)
		{
			ThrowIfDisposed();

			if (!IsStatusMonitor) return null;

			var sb = StringBuilderCache.Acquire();

			var ssc = m_statusController;
			// The same lock ControlStatus uses, so status and flags are read as one consistent
			// set.
			lock (ssc)
			{
				switch (m_status)
				{
					case HALDeviceStatus.Error:
						sb.Append(wmlPack.GetMessage("netmon/status/status-error"));
						break;
					case HALDeviceStatus.Offline:
						sb.Append(wmlPack.GetMessage("netmon/status/status-offline"));
						break;
					case HALDeviceStatus.Processing:
						sb.Append(wmlPack.GetMessage("netmon/status/status-processing"));
						break;
					case HALDeviceStatus.Ready:
						sb.Append(wmlPack.GetMessage("netmon/status/status-ready"));
						break;
					case HALDeviceStatus.Unreachable:
						return wmlPack.GetMessage("netmon/status/status-unreachable");
					case HALDeviceStatus.WarmingUp:
						sb.Append(wmlPack.GetMessage("netmon/status/substatus-warmingup"));
						break;
					case HALDeviceStatus.PowerSave:
						sb.Append(wmlPack.GetMessage("netmon/status/status-powersave"));
						break;
					default:
						return null;
				}

				//add sub-status
				if (IsTonerOut) sb.Append(", ").Append(wmlPack.GetMessage("netmon/status/substatus-noink"));
				// Sub-statuses are appended in a fixed order: ink, paper, jam, door, maintenance.
				if (IsPaperOut) sb.Append(", ").Append(wmlPack.GetMessage("netmon/status/substatus-nopaper"));
				if (IsPaperJam) sb.Append(", ").Append(wmlPack.GetMessage("netmon/status/substatus-jammed"));
				if (IsDoorOpen) sb.Append(", ").Append(wmlPack.GetMessage("netmon/status/substatus-open"));
				if (IsMaintenanceRequired) sb.Append(", ").Append(wmlPack.GetMessage("netmon/status/substatus-maintenance"));
			}

			sb.Append('.');

			return StringBuilderCache.GetStringAndRelease(sb);
		}

		/// <summary>
		/// False without a controller; otherwise delegates to the controller's alert count.
		/// </summary>
		public bool HasAlerts()
		{
			ThrowIfDisposed();

			if (m_statusController == null) return false;
			return m_statusController.NumberOfAlerts > 0;
		}

		public void OutputAlerts(CrystalXmlWriter builder, StringBuilder sb, WmlLanguagePack wmlPack)
		{
			ThrowIfDisposed();

			if (m_statusController == null) return;
			m_statusController.OutputAlerts(builder, sb, wmlPack);
		}

		public List<SnmpAlertModel> OutputAlerts(WmlLanguagePack wmlPack)
		{
			return m_statusController?.OutputAlerts(wmlPack) ?? new List<SnmpAlertModel>(0);
		}

		/// <summary>
		/// Builds a longer, localized explanation for the current status. When no timer runs, it
		/// first polls synchronously (at most once per 5 seconds) and returns null if that poll
		/// throws. When no status-specific text is produced, it falls back to the quoted display
		/// message or null.
		/// </summary>
		public string? GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			ThrowIfDisposed();

			var result = new StringBuilder();
			// jobname is a local that stays empty in this method, so the texts that name a job are
			// never chosen.
			string jobname = "";

			if (!IsStatusMonitor) return null;

			// ensure that the poller is active!
			if (m_controlStatusTimer == null)
			{
				// Without the timer the status would otherwise never refresh for callers that only
				// use this method.
				try
				{
					if (this.IsStatusMonitor && this.IsOkToCheckStatus)
					{
						ControlStatus();   // Call status to be up to date
					}
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					return null;
				}
			}

			string? sDisplayMessage = GetDisplayMessage();
			var statusHint = m_status;
			switch (statusHint)
			{
				case HALDeviceStatus.Unreachable:
					// The host name is formatted into the unreachable text when it is not empty.
					string ip = this.IpAddress;
					if (ip.Length != 0)
					{
						result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-unreachable"), ip));
					}

					// The ping text depends on m_pingTime: MaxValue means the ping failed, 0 or
					// less means no ping, under 15 ms is written as "<15", and otherwise whole
					// milliseconds are written, for example 42.7 ms as 42.
					if (m_pingTime == TimeSpan.MaxValue)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-pingfailed"));
					}
					else if (m_pingTime.TotalMilliseconds <= 0)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-noping"));
					}
					else if (m_pingTime.TotalMilliseconds < 15)
					{
						result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-ping"), "<15"));
					}
					else
					{
						result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-ping"), (int) m_pingTime.TotalMilliseconds));
					}

					var timex = this.StatusSince;
					// The elapsed duration is appended only after 5 minutes in the same status.
					if (timex.TotalMinutes >= 5)
					{
						result.Append(" (").Append(timex.FormatDuration()).Append(')');
					}
					break;
				case HALDeviceStatus.Processing:
					if (!string.IsNullOrEmpty(jobname))
					{
						result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-printing"), jobname));
					}
					else
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-processing"));
					}

					if (IsWarmingUp)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-warminup"));
					}

					var timexx = this.StatusSince;
					if (timexx.TotalMinutes >= 5)
					{
						result.Append(" (").Append(timexx.FormatDuration()).Append(')');
					}
					break;
				case HALDeviceStatus.WarmingUp:
					result.Append(string.IsNullOrEmpty(sDisplayMessage) ? wmlPack.GetMessage("netmon/status/longstatus-warminup") : sDisplayMessage);
					break;
				case HALDeviceStatus.Error:
					if (IsPaperJam)
					{
						if (!string.IsNullOrEmpty(jobname))
						{
							result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-jammedjob"), jobname)).Append(". ");
						}
						else
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-jammed")).Append(". ");
						}
					}
					if (IsTonerOut)
					{
						// With threshold 0, PrettifyLowLevel returns text only when there is a
						// single supply with a positive level.
						string inkname = PrettifyLowLevel("ink-level", "ink-label", "ink-description", 0, 0);

						// Drum and waste supplies are worded as "supply" rather than "ink".
						if (inkname.IndexOf("drum", StringComparison.OrdinalIgnoreCase) >= 0 || inkname.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							if (!string.IsNullOrEmpty(jobname) && !IsPaperJam)
							{
								result.Append(wmlPack.FormatMessage("netmon/status/longstatus-nosupplyjob", jobname));
							}
							else
							{
								result.Append(wmlPack.GetMessage("netmon/status/longstatus-nosupply"));
							}
						}
						else
						{
							if (!string.IsNullOrEmpty(jobname) && !IsPaperJam)
							{
								result.Append(wmlPack.FormatMessage("netmon/status/longstatus-noinkjob", jobname));
							}
							else
							{
								result.Append(wmlPack.GetMessage("netmon/status/longstatus-noink"));
							}
						}

						if (!string.IsNullOrEmpty(inkname))
						{
							result.Append(" (").Append(inkname).Append("). ");
						}
						else
						{
							result.Append(". ");
						}
					}
					if (IsPaperOut)
					{
						// Current paper levels are read from the cache only.
						int[]? inPaperLevels = GetInts("paper-curlevel", doNotBlock: true);//Desire paper sheets
						// The extra "no correct paper" note is appended unless every cached level
						// is 0; it is also appended when nothing is cached.
						bool isCorrectPaper = inPaperLevels != null && inPaperLevels.All(x => x == 0);
						if (!string.IsNullOrEmpty(jobname) && !IsPaperJam && !IsTonerOut)
						{
							result.Append(string.Format(wmlPack.GetMessage("netmon/status/longstatus-nopaperjob"), jobname));
						}
						else
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-nopaper"));
						}
						if (!isCorrectPaper)
						{
							result.Append(", ").Append(wmlPack.GetMessage("netmon/status/longstatus-nocorrectpaper"));
						}
						result.Append(". ");
					}
					if (IsMaintenanceRequired)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-maintenance")).Append(". ");
					}

					// display only the most important alert
					var alert = m_statusController.GetMostCriticalAlert(wmlPack);
					// Only the controller's most critical alert is included.
					if (!string.IsNullOrEmpty(alert))
					{
						result.Append(alert).Append(". ");
					}

					// In error states the display text is always quoted at the end.
					if (!string.IsNullOrEmpty(sDisplayMessage))
					{
						result.Append('"').Append(sDisplayMessage).Append("\". ");
					}

					var time = this.StatusSince;
					if (time.TotalMinutes >= 5)
					{
						result.Append(" (").Append(time.FormatDuration()).Append(')');
					}
					break;
				default:
					if (IsDoorOpen)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-open"));
					}
					if (IsBusy)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-busy"));
					}
					if (IsWarmingUp)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-warminup"));
					}
					if (IsMaintenanceRequired)
					{
						result.Append(wmlPack.GetMessage("netmon/status/longstatus-maintenance"));
					}
					if (IsTonerLow)
					{
						string inkname = PrettifyLowLevel("ink-level", "ink-label", "ink-description", 15, 0);
						if (inkname.IndexOf("drum", StringComparison.OrdinalIgnoreCase) >= 0 || inkname.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0 || inkname.IndexOf("belt", StringComparison.OrdinalIgnoreCase) >= 0 || inkname.IndexOf("fuser", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-lowsupply"));
						}
						else
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-lowink"));
						}

						if (!string.IsNullOrEmpty(inkname))
						{
							result.Append(" (").Append(inkname).Append("). ");
						}
						else
						{
							result.Append(". ");
						}
					}
					if (IsPaperLow)
					{
						if (IsPaperOut)
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-nopaper"));
						}
						else
						{
							result.Append(wmlPack.GetMessage("netmon/status/longstatus-lowpaper"));
						}

						string trayname = PrettifyLowLevel("paper-level", "paper-label", "paper-description", (IsPaperOut ? 0 : 10), 10);
						if (!string.IsNullOrEmpty(trayname))
						{
							result.Append(" (").Append(trayname).Append("). ");
						}
						else
						{
							result.Append(". ");
						}
					}
					// In other states the display text is added only when both it and the message
					// so far are under 60 characters, keeping the result short.
					if (result.Length < 60 && !string.IsNullOrEmpty(sDisplayMessage) && sDisplayMessage.Length < 60)
					{
						result.Append('"').Append(sDisplayMessage).Append('"');
					}
					break;
			}

			// An empty result falls back to the quoted display message, or null when there is
			// none.
			if (result.Length == 0)
			{
				if (string.IsNullOrEmpty(sDisplayMessage)) return null;
				return "\"" + sDisplayMessage + "\"";

			}
			return result.ToString();
		}

		/// <summary>
		/// Describes the low supplies from cached data. A single supply gives "n%" (or "&lt;fuzzy%"
		/// below fuzzyUnder). Several supplies list those with a level between 1 and
		/// thresholdLevel, naming each by label, then fallback text, then "#index". For example,
		/// levels [5, 40, 12], threshold 15 and labels A, B, C give "A : 5%;  C : 12%". Errors give
		/// empty text.
		/// </summary>
		private string PrettifyLowLevel(string levelsRequest, string labelsRequest, string fallbackRequest, int thresholdLevel, int fuzzyUnder)
		{
			// Missing request names give empty text rather than an exception.
			if (levelsRequest == null || labelsRequest == null)
			{
				return string.Empty;
			}

			try
			{
				// Non-blocking: only levels already in the cache are used.
				int[]? levels = GetInts(levelsRequest, doNotBlock: true);
				if (levels == null || levels.Length == 0)
				{
					return string.Empty;
				}

				int nlevels = levels.Length;
				int n = levels[0];
				// int.MinValue in the first entry means no usable level.
				if (n == int.MinValue)
				{
					return string.Empty;
				}
				// The single-supply case ignores thresholdLevel and shows any positive level.
				if (nlevels == 1)
				{
					if (n > 0)
					{
						// For example, with fuzzyUnder 10, a level of 4 shows as "<10%".
						if (n < fuzzyUnder)
						{
							return "<" + fuzzyUnder + "%";
						}
						else
						{
							return n + "%";
						}
					}
					else
					{
						return string.Empty;
					}
				}

				// Labels are optional; when a label is missing the fallback list is read once, on
				// first need.
				string?[]? labels = GetStrings(labelsRequest, doNotBlock: true);

				string?[]? backups = null;
				int nlabels = labels == null ? 0 : labels.Length;
				var buf = StringBuilderCache.Acquire();
				for (int p = 0; p < nlevels; ++p)
				{
					n = levels[p];
					// Levels of 0 and negative codes are never listed.
					if (n <= thresholdLevel && n > 0)
					{
						if (buf.Length != 0)
						{
							buf.Append(";  ");
						}

						if (nlabels > p && labels![p] != null)
						{
							buf.Append(labels[p]);
						}
						else
						{
							// The fallback list is fetched lazily and reused for later positions.
							if (backups == null) backups = GetStrings(fallbackRequest, true);
							if (backups != null && backups.Length > p)
							{
								buf.Append(backups[p]);
							}
							else
							{
								// With neither a label nor a fallback, the position number is
								// written, for example "#2".
								buf.Append('#').Append(p);
							}
						}

						// Levels under fuzzyUnder are shown as a bound rather than the exact
						// value.
						if (levels[p] < fuzzyUnder && levels[p] > 0)
						{
							buf.Append(" : <").Append(fuzzyUnder).Append('%');
						}
						else
						{
							buf.Append(" : ").Append(n).Append('%');
						}
					}
				}
				// Empty when no level fell within the range.
				return StringBuilderCache.GetStringAndRelease(buf);
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				return string.Empty;
			}
		}

		public bool IsPaperLow => m_isPaperLow;
		public bool IsPaperOut => m_isPaperOut;
		public bool IsPaperJam => m_isPaperJam;
		public bool IsTonerLow => m_isInkLow;
		public bool IsTonerOut => m_isInkOut;
		public bool IsDoorOpen => m_isDoorOpen;
		public bool IsWarmingUp => m_isWarmingUp;
		public bool IsMaintenanceRequired => m_isMaintenanceRequired;
		public bool IsBusy => m_isBusy;

		/// <summary>
		/// Renders one subgroup of a profile as one XML element per row, where row i takes element
		/// i of each child value as an attribute. With builder and sb both null it runs in fake
		/// mode, which only fetches values to fill the cache. A non-fatal error writes the
		/// container tag with error="true" when there is one.
		/// </summary>
		private void GetSubGroupXml(CrystalXmlWriter? builder, StringBuilder? sb, string reqGrp, string subGroupId, bool doNotBlock)
		{
			// builder and sb must be both set or both null; fake mode depends on that.
			if (builder == null && sb != null) throw new ArgumentNullException(nameof(builder));
			if (sb == null && builder != null) throw new ArgumentNullException(nameof(sb));
			// In fake mode every fetch still happens but no output is built.
			bool fake = sb == null;

			bool _;
			// The subgroup's profile path is memoised by GetPathOfProfile.
			var profile = GetPathOfProfile("groups/group[@id=\"" + reqGrp + "\"]/subgroup[@id=\"" + subGroupId + "\"]", out _);
			if (string.IsNullOrEmpty(profile)) return;

			var subGroupNode = SnmpNetmonProfiles.GetNode(profile);
			if (subGroupNode == null) return;

			// Each child node describes one column: its id names the attribute and the cache item
			// is "subgroupId-id".
			var nodes = subGroupNode.ChildNodes;
			int maxSubItems = nodes.Count;
			// Columns may have different lengths; the row count is the longest column.
			var valuesPerNode = new string?[maxSubItems][];
			var valueIDsPerNode = new string[maxSubItems];
			// The container tag is optional; entry defaults to the subgroup id.
			var containerTag = KTL.GetAttribute(subGroupNode, "container", string.Empty);
			var entryTag = KTL.GetAttribute(subGroupNode, "entry", subGroupId);
			int maxArrayLength = 0;

			try
			{
				for (int i = 0; i < maxSubItems; ++i)
				{
					var n = nodes[i];
					string id = KTL.GetAttribute(n, "id", string.Empty);
					string type = KTL.GetAttribute(n, "type", string.Empty);

					// On vérifie si ce n'est pas un doublon
					bool duplicate = false;
					int j;
					// Linear check for an id already seen among earlier columns.
					for (j = 0; j < i; j++)
					{
						if (valueIDsPerNode[j] == id)
						{
							duplicate = true;
							break;
						}
					}
					// The first duplicate stops the loop, so later child nodes are not read at
					// all.
					if (duplicate)
					{
						if (Sioux.IsDebug)
						{
							Sioux.Debug("Bypassing duplicate status attribute " + reqGrp + "-" + subGroupId + "-" + id + " on " + this.IpAddress);
						}
						break;
					}
					// The attribute name is recorded before the switch, so a fallback id used for
					// fetching does not rename the attribute.
					valueIDsPerNode[i] = id;

					switch (type)
					{
						case "int":
						{
							// Fetched before the fake check, so fake mode still fills the cache.
							var values = GetInts(subGroupId + '-' + id, doNotBlock);
							if (fake) continue;
							int length = values == null ? 0 : values.Length;
							var strings = new string?[length];
							valuesPerNode[i] = strings;
							string[]? enums = null;
							if (length > 0)
							{
								var enumName = KTL.GetAttribute(n, "enum", string.Empty);
								if (enumName.Length > 0)
								{
									// The enum token cache is static and shared by every monitor,
									// hence the lock.
									lock (s_cacheEnumTokens)
									{
										if (!s_cacheEnumTokens.TryGetValue(enumName, out enums) || enums == null)
										{
											var enumValue = SnmpNetmonConfig.GetString("/netmon/enums/enum[@id=\"" + enumName + "\"]", "other|unknown");
											enums = enumValue.Split('|');
											s_cacheEnumTokens[enumName] = enums;
										}
									}

									var nEnums = enums.Length;
									for (int k = 0; k < strings.Length; k++)
									{
										var val = values![k];
										// Enum values are 1-based. For example, with tokens
										// "a|b|c", 2 gives "b", 0 or less gives "unknown" and 5
										// gives "other".
										strings[k] = val < 1 ? "unknown" : val > nEnums ? "other" : enums[val - 1];
									}
								}
								else
								{
									for (int k = 0; k < strings.Length; k++)
									{
										// Without an enum, numbers are written in their default
										// string form.
										strings[k] = values![k].ToString();
									}
								}
							}

							if (length > maxArrayLength) maxArrayLength = length;
						}
							break;
						case "ulong":
						{
							// Unsigned values are written as decimal strings.
							var uvalues = GetULongs(subGroupId + '-' + id, doNotBlock);
							if (fake) continue;
							
							int length = uvalues == null ? 0 : uvalues.Length;
							var values = new string[length];
							for (int k = 0; k < values.Length; k++)
							{
								values[k] = uvalues![k].ToString();
							}

							valuesPerNode[i] = values;
							if (length > maxArrayLength) maxArrayLength = length;
						}
							break;
						case "string":
						{
							// ne pas utiliser le 1er attribut pour requéter la valeur ! (common case)
							var fallbackID = KTL.GetAttribute(n, "fallback", string.Empty);
							// The value is fetched under the fallback id while the attribute keeps
							// the original name.
							if (fallbackID.Length != 0)
								id = fallbackID;
							var values = GetStrings(subGroupId + '-' + id, doNotBlock);

							if (fake) continue;
							int length = values == null ? 0 : values.Length;
							if (length > 0)
							{
								// traitement spécifique pour kyocera
								var desiredCharset = KTL.GetAttribute(n, "charset", string.Empty); // "utf-8", "shift-jis"
								// Only the "auto" charset triggers re-decoding through
								// CorrectStringEncoding; any other charset value leaves the
								// strings as fetched.
								if (desiredCharset.Length != 0)
								{
									if (desiredCharset == "auto")
									{
										for (int idx = 0; idx < values!.Length; idx++)
										{
											string str = values[idx]!;
											if (str != null) values[idx] = str.CorrectStringEncoding();
										}
									}
								}
							}
							valuesPerNode[i] = values;
							if (length > maxArrayLength) maxArrayLength = length;
						}
							break;
						case "oid":
						case "oid:name":
						case "oid:hybrid":
						{
							// generic algorithm to convert oid into human friendly name
							var strings = GetStrings(subGroupId + '-' + id, doNotBlock);
							// Plain "oid" columns are passed through unchanged.
							if (fake) continue;
							int length = strings == null ? 0 : strings.Length;
							if (type != "oid")
							{
								for (int idx = 0; idx < (strings?.Length ?? 0); idx++)
								{
									string? fullyQualified = strings![idx];
									// Only values starting with '1' are treated as dotted OIDs and
									// converted to names; "oid:hybrid" passes true to Oid2Name.
									if (!string.IsNullOrEmpty(fullyQualified) && fullyQualified![0] == '1')
									{
										strings[idx] = SnmpOids.Oid2Name(fullyQualified, type == "oid:hybrid");
									}
								}
							}
							valuesPerNode[i] = strings;
							if (length > maxArrayLength) maxArrayLength = length;
						}
							break;
					}
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				// The error marker is only written when a container tag exists.
				if (sb != null && containerTag.Length > 0)
				{
					sb.Append('<').Append(containerTag).Append(" error=\"true\"/>");
				}

				return;
			}

			if (fake)
			{
				return;
			}

			// The XML is written directly into sb with one line per row; attribute values go
			// through builder.WriteAttribute.
			if (containerTag.Length > 0)
			{
				sb!.Append('<').Append(containerTag).Append('>').Append(Environment.NewLine);
			}

			// On génère le xml ici plutot que dans CrystalXmlWriter pour de la ne passer que 1 CRLF par cluster
			for (int i = 0; i < maxArrayLength; ++i)
			{
				sb!.Append("\t<").Append(entryTag);
				// Each row holds every column that has an element at that position.
				for (int j = 0; j < maxSubItems; ++j)
				{
					var theArray = valuesPerNode[j];
					if (theArray != null && i < theArray.Length)
					{
						string? temp = theArray[i];
						// Null and empty values produce no attribute.
						if (!string.IsNullOrEmpty(temp))
						{
							builder!.WriteAttribute(sb, valueIDsPerNode[j], temp);
						}
					}
				}
				sb.Append("/>").Append(Environment.NewLine);
			}

			if (containerTag.Length > 0)
			{
				sb!.Append("</").Append(containerTag).Append('>').Append(Environment.NewLine);
			}
		}

		// cached version of GetXML()
		public string GetXML(string reqGrp, bool doNotBlock, bool fake = false)
		{
			ThrowIfDisposed();

			bool _;
			// The path selects all subgroup nodes of the group.
			var profile = GetPathOfProfile("groups/group[@id=\"" + reqGrp + "\"]/subgroup", out _);
			if (string.IsNullOrEmpty(profile)) return null!;
			// Fake mode passes null builder and sb so that GetSubGroupXml only fetches.
			var builder = fake ? null : new CrystalXmlWriter(reqGrp);
			var sb = fake ? null : builder?.OpenResponse();
			var subGroups = SnmpNetmonProfiles.SelectNodes(profile);

			foreach (XmlNode subGroup in subGroups)
			{
				GetSubGroupXml(builder, sb, reqGrp, KTL.GetAttribute(subGroup, "id", string.Empty), doNotBlock);
			}
			if (!fake)
			{
				return builder!.CloseResponse(sb);
			}
			return null!;
		}

		/// <summary>
		/// JSON counterpart of GetSubGroupXml: numbers stay numeric and enum values become strings.
		/// OID column types have no case here, so they are skipped. A duplicate id stops the loop,
		/// and any non-fatal error sets "error": true on the result instead.
		/// </summary>
		private void GetSubGroupJson(JsonObject result, string reqGrp, string subGroupId, bool doNotBlock)
		{
			Contract.NotNull(result, nameof(result));

			bool _;
			var profile = GetPathOfProfile("groups/group[@id=\"" + reqGrp + "\"]/subgroup[@id=\"" + subGroupId + "\"]", out _);
			if (string.IsNullOrEmpty(profile)) return;

			var subGroupNode = SnmpNetmonProfiles.GetNode(profile);
			if (subGroupNode == null) return;

			var nodes = subGroupNode.ChildNodes;
			int maxSubItems = nodes.Count;
			var valuesPerNode = new object?[maxSubItems][];
			var valueIDsPerNode = new string[maxSubItems];
			var containerTag = KTL.GetAttribute(subGroupNode, "container", string.Empty);
			var entryTag = KTL.GetAttribute(subGroupNode, "entry", subGroupId);
			int maxArrayLength = 0;

			try
			{
				for (int i = 0; i < maxSubItems; ++i)
				{
					var n = nodes[i];
					string id = KTL.GetAttribute(n, "id", string.Empty);
					string type = KTL.GetAttribute(n, "type", string.Empty);

					// On vérifie si ce n'est pas un doublon
					bool duplicate = false;
					int j;
					for (j = 0; j < i; j++)
					{
						if (valueIDsPerNode[j] == id)
						{
							duplicate = true;
							break;
						}
					}
					if (duplicate)
					{
						if (Sioux.IsDebug)
						{
							Sioux.Debug("Bypassing duplicate status attribute " + reqGrp + "-" + subGroupId + "-" + id + " on " + this.IpAddress);
						}
						break;
					}
					valueIDsPerNode[i] = id;

					switch (type)
					{
						case "int":
						{
							var values = GetInts(subGroupId + '-' + id, doNotBlock);

							int length = values == null ? 0 : values.Length;
							var jsonValues = new object?[length];
							string[]? enums = null;
							if (length > 0)
							{
								var enumName = KTL.GetAttribute(n, "enum", string.Empty);
								if (enumName.Length > 0)
								{

									lock (s_cacheEnumTokens)
									{
										if (!s_cacheEnumTokens.TryGetValue(enumName, out enums) || enums == null)
										{
											var enumValue = SnmpNetmonConfig.GetString("/netmon/enums/enum[@id=\"" + enumName + "\"]", "other|unknown");
											enums = enumValue.Split('|');
											s_cacheEnumTokens[enumName] = enums;
										}
									}

									var nEnums = enums.Length;
									for (int k = 0; k < values!.Length; k++)
									{
										var val = values[k];
										// Same 1-based enum mapping as the XML version.
										jsonValues[k] = val < 1 ? "unknown" : val > nEnums ? "other" : enums[val - 1];
									}
								}
								else
								{
									for (int k = 0; k < values!.Length; k++)
									{
										// Without an enum the integers are boxed and stored as
										// numbers.
										jsonValues[k] = values[k];
									}
								}
							}

							valuesPerNode[i] = jsonValues;
							if (length > maxArrayLength) maxArrayLength = length; 
						}
							break;
						case "ulong":
						{
							var uvalues = GetULongs(subGroupId + '-' + id, doNotBlock);

							int length = uvalues == null ? 0 : uvalues.Length;
							var jsonValues = new object?[length];
							for (int k = 0; k < jsonValues.Length; k++)
							{
								jsonValues[k] = uvalues![k];
							}

							valuesPerNode[i] = jsonValues;
							if (length > maxArrayLength) maxArrayLength = length; 
						}
							break;
						case "string":
						{
							// ne pas utiliser le 1er attribut pour requéter la valeur ! (common case)
							var fallbackID = KTL.GetAttribute(n, "fallback", string.Empty);
							if (fallbackID.Length != 0)
								id = fallbackID;
							var values = GetStrings(subGroupId + '-' + id, doNotBlock);

							int length = values == null ? 0 : values.Length;
							if (length > 0)
							{
								// traitement spécifique pour kyocera
								var desiredCharset = KTL.GetAttribute(n, "charset", string.Empty); // "utf-8", "shift-jis"
								if (desiredCharset.Length != 0)
								{ 
									if (desiredCharset == "auto")
									{
										for (int idx = 0; idx < values!.Length; idx++)
										{
											string str = values[idx]!;
											if (str != null) values[idx] = str.CorrectStringEncoding();
										}
									}
								}
							}
							valuesPerNode[i] = values;
							if (length > maxArrayLength) maxArrayLength = length; 
						}
							break;
					}
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				// Values gathered before the error are discarded.
				result.Set("error", true);
				return;
			}

			var items = JsonArray.Empty;
			// The array is keyed by the container tag when present, otherwise by the entry tag, so
			// two subgroups with the same key replace each other.
			result.Set(!string.IsNullOrEmpty(containerTag) ? containerTag : entryTag, items);

			for (int i = 0; i < maxArrayLength; ++i)
			{
				var record = JsonObject.Empty;

				for (int j = 0; j < maxSubItems; ++j)
				{
					var theArray = valuesPerNode[j];
					if (theArray != null && i < theArray.Length)
					{
						object? temp = theArray[i];
						if (temp != null)
						{
							// Empty strings are skipped as in the XML version; other values go
							// through JsonValue.FromValue.
							if (temp is string str)
							{
								if (str.Length > 0)
								{
									record.Set(valueIDsPerNode[j], str);
								}
							}
							else
							{
								record.Set(valueIDsPerNode[j], JsonValue.FromValue(temp));
							}
						}
					}
				}

				items.Add(record);
			}
		}

		/// <summary>
		/// Builds a JSON object from every subgroup of the group, or an empty object when no
		/// profile defines it.
		/// </summary>
		public JsonObject GetJson(string reqGrp, bool doNotBlock)
		{
			ThrowIfDisposed();

			bool _;
			var profile = GetPathOfProfile("groups/group[@id=\"" + reqGrp + "\"]/subgroup", out _);

			var result = JsonObject.Empty;
			if (string.IsNullOrEmpty(profile)) return result;
			var subGroups = SnmpNetmonProfiles.SelectNodes(profile);

			foreach (XmlNode subGroup in subGroups)
			{
				GetSubGroupJson(result, reqGrp, KTL.GetAttribute(subGroup, "id", string.Empty), doNotBlock);
			}
			return result;
		}

		/// <summary>
		/// Stores a value in the cache with its own expiry.
		/// </summary>
		private void AddResultToCache(string key, object value, TimeSpan expire)
		{
			m_cache.Set(key, value, expire);
		}

		/// <summary>
		/// Central read path. Non-blocking callers get any cached value, even an expired one, or
		/// null. Blocking callers get a valid cached value, otherwise a new fetch, falling back to
		/// the stale value on failure or while the device is Unknown or Unreachable. Items with no
		/// SNMP request are computed by IntMathOp with a guessed expiry. Results are stored in the
		/// cache.
		/// </summary>
		private object? GetFromCacheOrCreate(string item, SnmpMonitorRequest? request, SnmpResultType resultType, bool doNotBlock)
		{
			object? oldValue = null;
			// Peek returns the stored value whether or not it has expired; validity is checked
			// separately.
			object? value = m_cache.Peek(item);

			// interroge le poste PRI et stocke la valeur dans le cache si nécessaire
			if (doNotBlock)
			{
				// mode rapide, jamais de blocage, renvoi l'info ou rien
				if (value != null)
				{
					// The non-blocking path never touches the network.
					return value;
				}
			}
			else
			{
				if (value != null)
				{
					// valeur HS!
					if (!m_cache.IsValid(item))
					{
						// The expired value is remembered as a fallback while a new fetch is
						// attempted.
						oldValue = value;
						value = null;
					}
					else
					{
						return value;
					}
				}
			}

			// A request defined in the profiles is registered on first use.
			if (request == null)
			{
				// on cherche a retrouver si il s'agit d'un item créé artificiellement
				request = AddRequest(item);
			}

			TimeSpan expire;
			if (request != null)
			{
				// Recording the type lets RefreshCachedValue and PaceMaker re-issue the same kind
				// of request later.
				request.Type = resultType;

				if (!doNotBlock)
				{
					// No SNMP traffic goes to a device that is not known to be up; the stale
					// value, or null, is returned.
					if (m_status == HALDeviceStatus.Unreachable || m_status == HALDeviceStatus.Unknown)
					{
						return oldValue;
					}

					// thread de polling non bloquant, on attend la réponse : c'est un peu lent, mais c'est mieux ainsi:)
					try
					{
						// Each array type uses its own request method; string requests also need
						// the host encodings.
						switch (resultType)
						{
							case SnmpResultType.IntegerArray:
								value = request.DoIntRequest(m_snmpCnx!, this.Token);
								break;
							case SnmpResultType.StringArray:
								value = request.DoStringRequest(m_snmpCnx!, this.Encodings, this.Token);
								break;
							case SnmpResultType.ULongArray:
								value = request.DoULongRequest(m_snmpCnx!, this.Token);
								break;
							default:
								value = oldValue;
								break;
						}
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						// A failure is only thrown when there is no earlier value to fall back on.
						if (oldValue == null)
						{
							throw;
						}
						value = oldValue;
					}
					// The request's own expiry is used for the new entry.
					expire = request.Expire;
				}
				else
				{
					// on est cool, on ne dit rien.
					return oldValue;
				}
			}
			else
			{
				// Strings cannot be computed by a rule, so an unknown string item gives null.
				if (resultType == SnmpResultType.StringArray)
				{
					return null!;
				}

				// result is an integer array that is generated through an OP
				value = IntMathOp(item, doNotBlock);
				// Rule results expire according to GuessMathOpExpiration.
				expire = GuessMathOpExpiration(item);
			}

			// Null results are never cached, so the next blocking read tries again.
			if (value != null)
			{
				AddResultToCache(item, value, expire);
			}

			if (value != null)
			{
				return value;
			}

			// The request has failed, re-send the old value to avoid messing with the downstream chain of events
			if (oldValue != null)
			{
				// A failed fetch keeps serving the previous value.
				return oldValue;
			}
			return null;
		}

		/// <summary>
		/// Re-polls cached items: every key when forced, otherwise only expired ones. Each failing
		/// item is retried once, and the loop gives up after repeated failures; cancellation always
		/// propagates.
		/// </summary>
		public void PaceMaker(bool forceUpdate, CancellationToken ct)
		{
			// trigger automatique du PriPacemaker()
			ct.ThrowIfCancellationRequested();

			// The list is taken once at the start; items added during the loop are not visited.
			var items = forceUpdate ? m_cache.Keys : m_cache.GetExpiredKeys();

			// update les items dont le cache est expiré : on doit forcément utiliser un naked foreach pour pouvoir break en cas de pb
			int errs = 0;
			// Each failed attempt adds one error and each success resets the count. For example,
			// item A failing twice gives 2, item B failing twice gives 4, and the loop then stops
			// before the next item.
			foreach (var item in items)
			{
				if (errs >= 4)
				{
					// en cas d'erreur récurrentes, on arrête!
					return;
				}
				try
				{
					// Stamping the check time here also delays the synchronous polls that
					// IsOkToCheckStatus allows from getters.
					m_lastCheck = DateTimeOffset.Now;
					RefreshCachedValue(item, ct);
					errs = 0;
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					if (e is OperationCanceledException) throw;

					errs++;
					try
					{
						// The single retry for the same item.
						RefreshCachedValue(item, ct);
						errs = 0;
					}
					catch (Exception e2) when(!e2.IsFatalError())
					{
						if (e2 is OperationCanceledException) throw;

						if (Sioux.IsProfile) Sioux.Warning("Cache reset for '" + item + "' failed 2 times in a row! Device may be down.");
						errs++;
					}
				}
			}
		}

		/// <summary>
		/// Re-issues the registered request for an item and stores a non-null result. Items without
		/// a request, such as rule results, are left for their next read to recompute.
		/// </summary>
		private void RefreshCachedValue(string? item, CancellationToken ct)
		{
			// Only requests already in m_requests are refreshed; nothing is registered here.
			var request = GetRequest(item!);
			if (request != null)
			{
				switch (request.Type)
				{
					case SnmpResultType.IntegerArray:
						var valuesI = request.DoIntRequest(m_snmpCnx!, ct);
						// A null result leaves the existing entry untouched.
						if (valuesI != null)
						{
							AddResultToCache(item!, valuesI, request.Expire);
						}
						break;
					case SnmpResultType.StringArray:
						var valuesS = request.DoStringRequest(m_snmpCnx!, this.Encodings, ct);
						if (valuesS != null)
						{
							AddResultToCache(item!, valuesS, request.Expire);
						}
						break;
					case SnmpResultType.ULongArray:
						var valuesU = request.DoULongRequest(m_snmpCnx!, ct);
						if (valuesU != null)
						{
							AddResultToCache(item!, valuesU, request.Expire);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Expires every item of a subgroup, built as "subgroup-id" to match the keys used by
		/// GetSubGroupXml, so that the next PaceMaker pass re-polls them.
		/// </summary>
		public void ResetCachedGroup(string group, string subgroup)
		{
			bool _;
			var profile = GetPathOfProfile("groups/group[@id=\"" + group + "\"]", out _);
			// A missing group path means there is nothing to expire.
			if (profile == null) return;

			var groupNode = SnmpNetmonProfiles.GetNode(profile);
			if (groupNode == null) return;

			// Selects the id of every child of the subgroup.
			var nodes = groupNode.SelectNodes("subgroup[@id=\"" + subgroup + "\"]/*/@id");
			if (nodes.Count == 0) return;

			for (int j = 0; j < nodes.Count; j++)
			{
				// Expiring keeps the old value readable until it is replaced.
				ResetCachedValue(subgroup + "-" + nodes[j].InnerText);
			}
		}

		public void ResetCachedValue(string item)
		{
			// peut générer une erreur si l'id a changé suite a un autoconf, car l'ancien id est bien present dans le cache...
			m_cache.Expire(item);
		}

		/// <summary>Calcul les valeurs des operations mathematiques (rules) a partir des info qui vienne du polling SNMP.</summary>
		/// <example>ink-level = ink-curlevel/ink-maxcapacity ==> ink-level = OP(ink-curlevel/ink-maxcapacity)</example>
		/// <param name="id">id du calcul a résoudre (LAST calculé)</param>
		/// <returns>Un tableau d'entiers représentant les résultats du calcul</returns>
		public unsafe int[]? IntMathOp(string id, bool doNotBlock)
		{
			// cf NetMonitor:GetFromCacheOrCreate()
			int[]? values = null;
			// Evaluates a rule (add, sub, div2, percent, paperlevel, mask, paper-scale,
			// paper-rfc1759, index and vendor tables) over other items, fetched recursively
			// through GetInt, GetInts, GetStrings and GetULongs with the same blocking mode. An
			// unknown op or too few sub-requests returns null, or an empty array where a length
			// was already computed.
			bool _;
			// The out flag says whether the rule path came from the default netmon config rather
			// than the device profiles.
			string? profile = GetPathOfProfile("math-ops/math-op[@id=\"" + id + "\"]", out _);
			if (profile == null) return null;

			// The flag selects the document in which the rule node is looked up.
			var rule = (_ ? SnmpNetmonConfig.GetNode(profile) : SnmpNetmonProfiles.GetNode(profile));
			if (rule == null) return null;

			// The op tag selects the computation; the request children list the input items in
			// order.
			string op = KTL.GetTag(rule, "op", string.Empty);

			// requests array must be accessed by index
			var requestsLocalIDs = KTL.XmlNodeListToArray(rule.SelectNodes("request"), string.Empty);

			// An op without a case leaves values null.
			switch (op)
			{
				case "add":
				{
					if (requestsLocalIDs.Length < 1)
					{
						if (Sioux.IsVerbose) { Sioux.Verbose(this.m_id + ": The add operation " + id + " requires at least one sub-request"); }
						break;
					}
					// One stack slot per sub-request, holding its first value or -1.
					int* nbrs = stackalloc int[requestsLocalIDs.Length];
					for (int i = 0; i < requestsLocalIDs.Length; i++)
					{
						var s = requestsLocalIDs[i];
						nbrs[i] = GetInt(s, doNotBlock, -1);
					}
					// Negative values are skipped, for example [10, -1, 5] sums to 15.
					int lastStep = 0;
					for (int idx = 0, l = requestsLocalIDs.Length; idx < l; idx++)
					{
						int d = nbrs[idx];
						if (d >= 0) lastStep += d;
					}
					values = new int[1] { lastStep };
				}
					break;
				case "sub":
				{
					if (requestsLocalIDs.Length < 1)
					{
						if (Sioux.IsVerbose) { Sioux.Verbose(this.m_id + ": The sub operation " + id + " requires at least one sub-request"); }
						break;
					}
					int* nbrs = stackalloc int[requestsLocalIDs.Length];
					for (int i = 0; i < requestsLocalIDs.Length; i++)
					{
						var s = requestsLocalIDs[i];
						nbrs[i] = GetInt(s, doNotBlock, -1);
					}
					// The first value is used even when negative; only the later ones are
					// filtered. For example, [100, 30, -1] gives 70.
					int lastStep = nbrs[0]; // on ne teste pas si >= 0 volontairement (il y aura une erreur, pas de valeur substituée)
					for (int idx = 1, l = requestsLocalIDs.Length; idx < l; idx++)
					{
						int d = nbrs[idx];
						if (d >= 0) lastStep -= d;
					}
					values = new int[1] { lastStep };
				}
					break;
				case "div2":
				{
					// add all sub-requests
					if (requestsLocalIDs.Length < 1)
					{
						if (Sioux.IsVerbose) { Sioux.Verbose(this.m_id + ": the div2 operation " + id + " doesn't have any sub-requests!"); }
						break;
					}
					// One output per sub-request.
					values = new int[requestsLocalIDs.Length];
					for (int idx = 0, l = requestsLocalIDs.Length; idx < l; idx++)
					{
						string s = requestsLocalIDs[idx];
						var d = GetInt(s, doNotBlock, -1);
						// Positive values are halved, rounding up: 7 gives 4 and 8 gives 4. Zero
						// and negative values give 0.
						values[idx] = d > 0 ? ((d + 1) / 2) : 0; // si -1, car le status n'est pas encore connu, on garde la valeur
					}
				}
					break;
				case "percent":
				{
					if (requestsLocalIDs.Length < 2)
					{
						break;
					}
					// The first request is the maximum and the second the current level, compared
					// element by element over the shorter array.
					int[]? max = GetInts(requestsLocalIDs[0], doNotBlock);
					int[]? cur = GetInts(requestsLocalIDs[1], doNotBlock);
					// Either array missing gives an empty result.
					int l = max == null ? 0 : cur == null ? 0 : (max.Length > cur.Length ? cur.Length : max.Length);
					values = new int[l];
					for (int idx = 0; idx < values.Length; idx++)
					{
						int _cur = cur![idx], _max = max![idx]; // (1) can't be null otherwise length == 0
						// Values of 0 or below are kept as they are, except that values below -3
						// become -2.
						if (_cur <= 0)
						{
							// bac vide, lorsque _cur == -3, bac in, on garde la valeur
							values[idx] = _cur < -3 ? -2/*-1*/ : _cur;
						}
						// with a printer like HP snmp printmib v1 _max is undefined for toner
						else if (_max <= 0)
						{
							// For ink levels, a current value of 1 to 100 with no usable maximum
							// is taken as a percent; anything else becomes -2.
							if (_cur > 0 && id == "ink-level")
							{
								// for cartridges : we assume that if the curlvl can not be retrieved, we can go with 100%
								// for other entities on the device, we consider it is untrackable
								values[idx] = _cur > 100 ? -2/*-1*/ : _cur;
							}
							else
							{
								values[idx] = -2/*-1*/;
							}
						}
						else if (_max > 1000000 && _cur <= 100)
						{
							// Special case (cur % between 0-100, and max = 2e9)
							values[idx] = _cur;
						}
						else
						{
							// For example, max 8000 and cur 2000 give 25. For outbin-level the
							// value is inverted to 75, and above 100 it becomes 0.
							int val = (100 * _cur) / (_max);
							if (id == "outbin-level")
							{
								val = val > 100 ? 0 : 100 - val;
							}
							// Above 100, the value falls back to 1 when ink is out, 15 when ink is
							// low, and 100 otherwise.
							if (val > 100)
							{
								val = (m_isInkOut ? 1 : (m_isInkLow ? 15 : 100)); //cur > max
							}
							else if (val == 0 && _cur != 0 && id != "outbin-level")
							{
								val = 1; //cur != 0 and max > 0
							}
							values[idx] = val;
						}
					}
				}
					break;
				// Like percent, but checked against the paper flags, with a third request
				// supplying tray descriptions.
				case "paperlevel":
				{
					if (requestsLocalIDs.Length < 2)
					{
						break;
					}
					int[]? paperMaxCapacity = GetInts(requestsLocalIDs[0], doNotBlock);
					int[]? paperCurLevel = GetInts(requestsLocalIDs[1], doNotBlock);
					// The third request is read whenever at least two are listed.
					string?[]? paperDescriptions = GetStrings(requestsLocalIDs[2], doNotBlock);
					// For example, max 500 and cur 250 give 50.
					int l = paperMaxCapacity == null ? 0 : paperCurLevel == null ? 0 : (paperMaxCapacity.Length > paperCurLevel.Length ? paperCurLevel.Length : paperMaxCapacity.Length);
					values = new int[l];
					for (int idx = 0; idx < values.Length; idx++)
					{
						int _max = paperMaxCapacity![idx];
						int _cur = paperCurLevel![idx];
						string? desc = paperDescriptions != null && idx < paperDescriptions.Length ? paperDescriptions[idx] : null;

						// TOSHIBA FIX
						// => if paper info is completely missing (CurLevel > 0 and MaxCapacity is not defined), we override the value to 100 if CurLevel is between [0..100], otherwise -1
						if (desc != null && desc.StartsWith("TOSHIBA", StringComparison.OrdinalIgnoreCase) && _cur >= 0 && _cur <= 100 && _max > 100)
						{
							// For descriptions that start with the prefix tested above, a current
							// value of 0 to 100 with a maximum above 100 is treated as a percent
							// by setting the maximum to 100.
							_max = 100;
						}

						// Values of 0 or below are kept, except that those below -3 become -2.
						if (_cur <= 0)
						{
							// bac vide, lorsque _cur == -3, bac in, on garde la valeur
							values[idx] = _cur < -3 ? -2/*-1*/ : _cur;
						}
						else if (_max <= 0)
						{
							values[idx] = -2/*-1*/;
						}
						else
						{
							// Above 100, the value falls back to the paper flags: 1 when out, 15
							// when low, 100 otherwise.
							int val = (100 * _cur) / (_max);
							if (val > 100)
							{
								val = (m_isPaperOut ? 1 : (m_isPaperLow ? 15 : 100)); //cur > max
							}
							else if (val == 0 && _cur != 0 && id != "outbin-level")
							{
								val = 1; //cur != 0 and max > 0
							}
							values[idx] = val;
						}
					}
				}
					break;
				// Tests each value of one request against one constant mask.
				case "mask":
				{
					// Exactly one request and one constant are required; the constant is parsed by
					// Convert.ToUInt64.
					var __nbrs = KTL.XmlNodeListToArray(rule.SelectNodes("constant"), string.Empty);
					if (requestsLocalIDs.Length != 1 || __nbrs.Length != 1)
					{
						if (Sioux.IsVerbose == true)
						{
							Sioux.Verbose(this.m_id + ": Rule [one request->one mask] not respected for mask operation " + id);
						}
						break;
					}

					ulong[]? nbrs = GetULongs(requestsLocalIDs[0], doNotBlock);
					values = new int[nbrs == null ? 0 : nbrs.Length];
					// For example, value 0x14 with mask 0x04 gives 1, and with mask 0x08 gives 0.
					ulong mask = System.Convert.ToUInt64(__nbrs[0]);
					for (int idx = 0; idx < values.Length; idx++)
					{
						if ((nbrs![idx] & mask) != 0)
						{
							values[idx] = 1;
						}
						else
						{
							values[idx] = 0;
						}
					}
				}
					break;
				// Produces one width per paper entry in thousandths of a millimetre. Values above
				// 1000 are scaled down by 1000 first, and small sheets have their width multiplied
				// by 2.54.
				case "paper-scale":
				{// Converti le nombre de mm en pouce.
					if (requestsLocalIDs.Length < 2)
					{
						if (Sioux.IsVerbose == true)
						{
							Sioux.Verbose(this.m_id + ": The paper-scale operation " + id + " doesn't have enough sub-requests (2 requests required for computing!)");
						}
						break;
					}

					int[]? paperWidths = GetInts(requestsLocalIDs[0], doNotBlock);
					int[]? paperHeights = GetInts(requestsLocalIDs[1], doNotBlock);
					int l = paperWidths == null ? 0 : paperHeights == null ? 0 : (paperWidths.Length > paperHeights.Length ? paperHeights.Length : paperWidths.Length);
					values = new int[l];
					for (int idx = 0; idx < values.Length; idx++)
					{
						// Width and height arrays are paired over the shorter length.
						double width = paperWidths![idx];
						double height = paperHeights![idx];

						// A negative input copies the raw width unchanged.
						if (width < 0 || height < 0)
						{
							values[idx] = paperWidths[idx];
							continue;
						}

						// For example, 210000 by 297000 becomes 210 by 297.
						if (width > 1000 || height > 1000)
						{
							// convert from um into mm
							width /= 1000;
							height /= 1000;
						}

						// largest / smallest page from an aspect ratio point of view
						double aspRatio = (width > height) ? (width / height) : (height / width);
						// 210 by 297 has a ratio of 1.414 and an area of 62370, so it is kept and
						// stored as 210000. 85 by 110 has a ratio of 1.294 and an area of 9350, so
						// the width becomes 215.9 and is stored as 216000.
						double area = width * height;
						// A ratio between 1.25 and 1.66 uses a 25000 area limit; any other ratio
						// uses 15000.
						if (aspRatio < 1.66 && aspRatio > 1.25)
						{
							// something close to a standard paper aspect ratio
							if (area < 25000)
							{
								width *= 2.54;
							}
						}
						else if (area < 15000)
						{
							width *= 2.54;
						}

						// result unit : 1/1000th mm
						values[idx] = ((int) (width + 0.5)) * 1000;
					}
				}
					break;
				// Converts sizes whose unit code is tenThousandthsOfInches to thousandths of a
				// millimetre and leaves all other sizes as they are.
				case "paper-rfc1759":
				{
					if (requestsLocalIDs.Length < 2)
					{
						if (Sioux.IsVerbose == true)
						{
							Sioux.Verbose(this.m_id + ": The paper-rfc1759 operation " + id + " doesn't have enough sub-requests (2 requests required for computing!)");
						}
						break;
					}

					// The first request gives sizes and the second their unit codes; a missing
					// unit counts as "not converted".
					int[]? paperSizes = GetInts(requestsLocalIDs[0], doNotBlock);
					int[]? paperSizesSpecies = GetInts(requestsLocalIDs[1], doNotBlock);
					int l = paperSizes == null ? 0 : paperSizes.Length;
					values = new int[l];
					int lb = paperSizesSpecies == null ? 0 : paperSizesSpecies.Length;
					for (int idx = 0; idx < l; idx++)
					{
						// For example, 82500 becomes 0.00254 × 82500 = 209.55, rounded to 210,
						// then 210000.
						if (idx < lb && paperSizesSpecies![idx] == (int) PrtMediaUnitTC.tenThousandthsOfInches)
						{
							// round to int, then to .1mm and finally to .001mm
							values[idx] = ((int) (0.00254f * paperSizes![idx] + 0.5f)) * 1000;
						}
						else
						{
							// else, don't alter anything (with a normal printer, if the value is in .1mm or .001mm, the conversion will be the same)
							values[idx] = paperSizes![idx];
						}
					}
				}
					break;
				// Ignores the rule's request list and always reads the fixed ink description, type
				// and label items.
				case "colorant-index":
				{
					// profileStep records how many reads succeeded, so the warning shows which
					// read failed.
					int profileStep = 0;
					try
					{
						string?[]? inkDescriptions = GetStrings("ink-description", doNotBlock);
						profileStep++;
						int[]? inkTypes = GetInts("ink-type", doNotBlock);
						profileStep++;
						string?[]? inkLabels = GetStrings("ink-label", doNotBlock);
						// Colorant indexes follow the same logic that FillInkSuppliesCounters
						// uses.
						values = GetColorantIndexes(inkDescriptions, inkTypes, inkLabels);
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						if (Sioux.IsProfile)
						{
							Sioux.Warning(string.Format("Unable to compute *colorant-index* ({0})", profileStep), e);
						}
						// Any failure returns null, so nothing is cached and the next read tries
						// again.
						return null;
					}
				}
					break;
				// Uses the rule's first two requests as descriptions and types.
				case "input-index":
				{
					int profileStep = 0;
					try
					{
						string?[]? paperDescriptions = GetStrings(requestsLocalIDs[0], doNotBlock);
						profileStep++;
						int[]? paperTypes = GetInts(requestsLocalIDs[1], doNotBlock);
						values = GetInputIndexes(paperDescriptions, paperTypes);
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						if (Sioux.IsProfile)
						{
							Sioux.Warning(string.Format("Unable to compute *input-index* ({0})", profileStep), e);
						}
						return null;
					}
				}
					break;
				// Like colorant-index, uses fixed outbin item names rather than the rule's
				// requests.
				case "output-index":
				{
					int profileStep = 0;
					try
					{
						string?[]? outputBinDescriptions = GetStrings("outbin-description", doNotBlock);
						profileStep++;
						string?[]? outputBinLabels = GetStrings("outbin-label", doNotBlock);
						profileStep++;
						int[]? outputBinTypes = GetInts("outbin-type", doNotBlock);
						values = GetOutbinIndexes(outputBinDescriptions, outputBinLabels, outputBinTypes);
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						if (Sioux.IsProfile)
						{
							Sioux.Warning(string.Format("Unable to compute *outbin-index* ({0})", profileStep), e);
						}
						return null;
					}
				}
					break;
				// Maps raw levels: -100 becomes 1, -3 is kept, 0 or more is capped at 100, and
				// every other negative value becomes -2.
				case "ricoh-ink-level":
				{
					if (requestsLocalIDs.Length < 1)
					{
						break;
					}

					int[]? cur = GetInts(requestsLocalIDs[0], doNotBlock);
					values = new int[cur == null ? 0 : cur.Length];
					for (int idx = 0; idx < values.Length; idx++)
					{
						int _cur = cur![idx];
						if (_cur == -100) values[idx] = 1;
						else if (_cur == -3) values[idx] = -3;
						else if (_cur >= 0) values[idx] = _cur > 100 ? 100 : _cur;
						else values[idx] = -2 /*-1*/;
					}
				}
					break;
				// Maps each raw code through the fixed table in the cases below; any code not
				// listed gives 0. At least two requests are required, although only the first is
				// read.
				case "ricoh-ink-index":
				{
					if (requestsLocalIDs.Length < 2)
					{
						break;
					}

					int[]? cur = GetInts(requestsLocalIDs[0], doNotBlock);
					values = new int[cur == null ? 0 : cur.Length];

					// Depending on the printer, the drum is associated only to black, only to color, or to all four inks
					for (int idx = 0; idx < values.Length; idx++)
					{
						int _cur = cur![idx];
						// The trailing comments name each raw code as they stand in the table.
						switch (_cur)
						{
							case 3: values[idx] = 0; break; // DRUM
							case 4: values[idx] = 0; break; // TONER
							case 10: values[idx] = 1; break; // CYAN CARTRIDGE
							case 11: values[idx] = 2; break; // MAGENTA
							case 12: values[idx] = 3; break; // YELLOW
							case 13: values[idx] = 0; break; // BLACK
							default: values[idx] = 0; break;
						}
					}
				}
					break;
				// Maps each raw code through the fixed table below; unlisted codes give 1. The
				// first request is read without checking the request count.
				case "lexmark-ink-type":
				{
					int[]? cur = GetInts(requestsLocalIDs[0], doNotBlock);
					values = new int[cur == null ? 0 : cur.Length];

					for (int idx = 0; idx < values.Length; idx++)
					{
						int _cur = cur![idx];
						switch (_cur)
						{ // Constants: toner, 
							case 3: values[idx] = 6 /* OTHER CARTRIDGE */; break; // attach kit, 
							case 4: values[idx] = 5 /* WASTE WATER */; break; // bag asy,
							case 5: values[idx] = 6 /* OTHER CARTRIDGE */; break; // coating agent of toner,
							case 6: values[idx] = 3 /* TONER */; break; // cylinder,
							case 7: values[idx] = 9 /* DRUM */; break; // developer,
							case 8: values[idx] = 20 /* TRANSFER UNIT */; break; // fuser oil,
							case 9: values[idx] = 15 /* FUSER */; break; // oil abs,
							case 10: values[idx] = 4 /* WASTE TONNER */; break; // pc drum,
							case 11: values[idx] = 32 /* STAPLES */; break; // pharge
							case 12: values[idx] = 26 /* WASTE PAPER */; break; // transfer, 
							// Other unhandled lexmark types
							default: values[idx] = 1 /* OTHER */; break;
						}
					}
				}
					break;
				// Codes 3, 4 and 10 to 13 become 3. Other entries are classified by keywords in
				// their label, and those with no matching keyword stay 0.
				case "ricoh-ink-type":
				{
					if (requestsLocalIDs.Length < 2)
					{
						break;
					}

					int[]? cur = GetInts(requestsLocalIDs[0], doNotBlock);
					string?[]? labels = GetStrings(requestsLocalIDs[1], doNotBlock);

					values = new int[cur == null ? 0 : cur.Length];

					for (int idx = 0; idx < values.Length; idx++)
					{
						int _cur = cur![idx];
						// These listed codes take the same value whatever their label says.
						if (_cur is 3 or 4 or 10 or 11 or 12 or 13)
						{
							values[idx] = 3 /*TONER*/;
						}
						else
						{
							// Labels may be shorter than the codes; a missing label leaves the
							// value at 0.
							var label = labels != null && idx < labels.Length ? labels[idx] : null;
							if (!string.IsNullOrEmpty(label))
							{
								if (label!.IndexOf("toner", StringComparison.OrdinalIgnoreCase) >= 0)
									values[idx] = 3 /*TONER*/;
								else if (label.IndexOf("fuser", StringComparison.OrdinalIgnoreCase) >= 0)
									values[idx] = 15 /*FUSER*/;
								else if (label.IndexOf("drum", StringComparison.OrdinalIgnoreCase) >= 0)
									values[idx] = 9 /*DRUM*/;
								else if (label.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0)
									values[idx] = 4 /*WASTE*/;
							}
						}
					}
				}
					break;
			}

			// Null for unknown ops or failed index computations, which keeps the result out of the
			// cache.
			return values;
		}

		/// <summary>Tente de prédire le temps d'expiration associé a un calcul OP.</summary>
		/// <param name="item">Nom du calcul OP en cours de résolution</param>
		private TimeSpan GuessMathOpExpiration(string item)
		{
			// Chooses a lifetime for a rule result from its name alone. Prefixes are tested before
			// suffixes, so "paper-type" gets 55 seconds rather than one hour.
			if (!string.IsNullOrEmpty(item))
			{
				// devrait être fait via un flag dans request-profiles.xml
				if (item.StartsWith("paper-", StringComparison.Ordinal) || item.StartsWith("outbin-", StringComparison.Ordinal) || item.EndsWith("-level", StringComparison.Ordinal) || item.StartsWith("counter-", StringComparison.Ordinal))
				{
					// Math.Max(5, 55) is 55 seconds.
					return TimeSpan.FromSeconds(Math.Max(5, 55));
				}
				// ne pas histeriser les autres calculs, des fois qu'ils contiendrait une partie de status...
				if (item.EndsWith("-label", StringComparison.Ordinal) || item.EndsWith("-type", StringComparison.Ordinal) || item.EndsWith("-index", StringComparison.Ordinal))
				{
					// Labels, types and indexes change rarely, so they are kept for an hour.
					return TimeSpan.FromSeconds(3600);
				}
			}

			// Any other rule result lives 10 seconds.
			return TimeSpan.FromSeconds(10);
		}

		/// <summary>
		/// Reads an integer array. Items already known to be rules skip the request lookup.
		/// Otherwise the item is registered from the profiles if possible; an item with no request
		/// is marked as a rule and served from the cache or computed by IntMathOp. Errors set
		/// LastError and are rethrown.
		/// </summary>
		private int[]? GetInts(string item, bool doNotBlock)
		{
			int[]? value;
			// Known rule items skip the request table entirely.
			var request = !m_cacheIsInthMathOp.ContainsKey(item) ? GetRequest(item) : null;
			if (request == null && !m_cacheIsInthMathOp.ContainsKey(item))
			{// protéger des demandes réseau non souhaités;
				// An unregistered item is looked up in the profiles and registered when a request
				// exists for it.
				request = AddRequest(item);
			}
			if (request != null)
			{
				// select the item from cache or create then add it
				try
				{
					// Blocking mode may go to the device; non-blocking mode returns only what is
					// cached.
					value = GetFromCacheOrCreate(item, request, SnmpResultType.IntegerArray, doNotBlock) as int[];
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					this.LastError = e.Message;
					throw;
				}
			}
			else
			{
				// Marking the item means later reads skip the request lookup.
				if (!m_cacheIsInthMathOp.ContainsKey(item))
				{
					m_cacheIsInthMathOp[item] = true;
				}

				try
				{
					// Non-blocking reads accept any cached value through Peek; blocking reads use
					// GetAndCheck.
					value = (doNotBlock ? m_cache.Peek(item) : m_cache.GetAndCheck(item)) as int[];
					if (value == null)
					{
						// Rule results are cached with the expiry guessed from the item name.
						value = IntMathOp(item, doNotBlock);
						if (value != null)
						{
							AddResultToCache(item, value, GuessMathOpExpiration(item));
						}
					}
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					this.LastError = e.Message;
					throw;
				}
			}
			return value;
		}

		/// <summary>
		/// Returns the first element of GetInts. A missing or empty array, or any non-fatal error,
		/// gives defaultValue; for example, an unavailable counter with default -1 returns -1.
		/// </summary>
		private int GetInt(string item, bool doNotBlock, int defaultValue)
		{
			try
			{
				var values = this.GetInts(item, doNotBlock);
				if (values != null && values.Length > 0)
				{
					return values[0];
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
			}

			// Reached when the array is missing or empty and when the read threw.
			return defaultValue;
		}


		/// <summary>
		/// Reads an unsigned array. There is no rule fallback, so an item without a request gives
		/// null.
		/// </summary>
		private ulong[]? GetULongs(string item, bool doNotBlock)
		{
			var request = GetRequest(item);
			// The item is registered on first use when the profiles define a request for it.
			if (request == null)
			{
				request = AddRequest(item);
			}

			ulong[]? value = null;
			if (request != null)
			{
				try
				{
					// Values of another array type in the cache make this cast throw.
					value = (ulong[]?) GetFromCacheOrCreate(item, request, SnmpResultType.ULongArray, doNotBlock);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					this.LastError = e.Message;
					throw;
				}
			}
			return value;
		}

		/// <summary>
		/// Reads a string array; GetFromCacheOrCreate registers the request when the item is not
		/// known yet. Errors set LastError and are rethrown.
		/// </summary>
		private string?[]? GetStrings(string item, bool doNotBlock)
		{
			try
			{
				// Non-string cached values become null through the as cast.
				return GetFromCacheOrCreate(item, GetRequest(item), SnmpResultType.StringArray, doNotBlock) as string[];
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				this.LastError = e.Message;
				throw;
			}
		}

		/// <summary>
		/// Enum token lists keyed by enum id, shared by all monitors and guarded by a lock on the
		/// dictionary.
		/// </summary>
		private readonly static Dictionary<string, string[]?> s_cacheEnumTokens = [ ];

		/// <summary>
		/// Resolves a sub-path first against the device profiles, then against the default netmon
		/// config, and memoises the answer with a '#' prefix for default-config hits or
		/// PROFILE_NOT_FOUND for misses. defaultConfig reports which document holds the node.
		/// </summary>
		private string? GetPathOfProfile(string subPath, out bool defaultConfig)
		{
			// cache the profile used to prevent performance issue
			if (m_cachePathOfProfile.TryGetValue(subPath, out var profile) && !string.IsNullOrEmpty(profile))
			{
				// A cached miss returns null without searching again.
				if (profile == PROFILE_NOT_FOUND)
				{
					defaultConfig = false;
					return null;
				}
				else if (profile![0] == '#')
				{
					// The '#' marker is stripped before the path is returned.
					defaultConfig = true;
					return profile.Substring(1);
				}
				else
				{
					defaultConfig = false;
					return profile;
				}
			}

			// we need to find the path
			defaultConfig = false;
			// Device profiles win over the default configuration.
			profile = SnmpNetmonProfiles.PathOf(ref m_config, subPath);
			// A default-config hit is flagged so that callers read the node from SnmpNetmonConfig.
			if (string.IsNullOrEmpty(profile))
			{
				defaultConfig = true;
				profile = SnmpNetmonConfig.PathOf(ref m_config, subPath);
			}

			if (string.IsNullOrEmpty(profile))
			{
				// Misses are cached too; DoAutoconf and ResetConfig clear them.
				m_cachePathOfProfile[subPath] = PROFILE_NOT_FOUND; //add null value to cache
				return null;
			}

			// For example, a default-config path "/x" is stored as "#/x" and returned as "/x".
			m_cachePathOfProfile[subPath] = defaultConfig ? '#' + profile : profile;
			return profile;
		}

		/// <summary>
		/// Creates and registers a request when the profiles define one for the item; otherwise
		/// returns null, and callers then treat the item as a rule.
		/// </summary>
		private SnmpMonitorRequest? AddRequest(string item)
		{
			// Request ids are interpolated into the XPath as they are.
			string? profile = GetPathOfProfile("requests/request[@id=\"" + item + "\"]", out bool defaultConfig);
			if (string.IsNullOrEmpty(profile)) return null;

			// The request remembers whether its definition came from the default config.
			var request = new SnmpMonitorRequest(item, profile, defaultConfig);

			lock (m_requests)
			{
				// Add throws if another thread registered the same id first.
				m_requests.Add(item, request);
			}
			return request;
		}

		/// <summary>
		/// Lookup under the same lock as AddRequest.
		/// </summary>
		private SnmpMonitorRequest? GetRequest(string item)
		{
			lock (m_requests)
			{
				return m_requests.TryGetValue(item, out var request) ? request : null;
			}
		}

		/// <summary>Switch SNMP Connection.</summary>
		/// <param name="config">Device SNMP configuration</param>
		public void SwitchSnmpConnection(ISnmpConfig config)
		{
			// any call in progress in the monitoring loop will be discarded or throw a connection error?
			lock (this)
			{
				// Takes the same lock as timer creation in Start, disposes the old connection,
				// rebuilds the parameters from the new config and opens a new connection. Only the
				// per-device debug setting is consulted, and the status controller is kept.
				m_snmpCnx?.Dispose();

				// The host address and SNMP settings change together with the parameters.
				m_deviceParams = SnmpMonitoringParameters.Create(config);
				m_snmpCnx = m_deviceParams.Snmp.GetNewConnection();
				if (m_config.GetBoolean("debug-snmp-requests", false))
				{
					m_snmpCnx.IsSnifferEnabled = true;
					m_snmpCnx.SnifferName = "NetMon";
				}
			}
		}

		/// <summary>
		/// Ring of period slots, each with one duration per status. The struct is mutable and held
		/// in a field; its methods are called on that field directly, because calling them on a
		/// copy would change only the copy.
		/// </summary>
		private struct RollingStatusCounters
		{
			/// <summary>
			/// Grows by one per Tick; the active slot is Offset modulo Period.
			/// </summary>
			public int Offset;
			public readonly int Period;
			public readonly int Length;
			/// <summary>
			/// Slots are allocated on first use, so unallocated entries stay null and are skipped
			/// when totalling.
			/// </summary>
			public readonly TimeSpan[][] Slots;

			/// <summary>
			/// Only the first slot is allocated up front.
			/// </summary>
			public RollingStatusCounters(int length, int period)
			{
				this.Offset = 0;
				this.Period = period;
				this.Length = length;
				this.Slots = new TimeSpan[period][];
				this.Slots[0] = new TimeSpan[length];
			}

			/// <summary>
			/// Null when Slots is null, which is the case for a default struct after Dispose.
			/// </summary>
			public TimeSpan[]? Current => this.Slots?[this.Offset % this.Period];

			/// <summary>
			/// Zeroes every allocated slot and keeps Offset and the allocations.
			/// </summary>
			public void Clear()
			{
				var slots = this.Slots;
				if (slots != null)
				{
					foreach (var slot in slots)
					{
						if (slot != null)
						{
							Array.Clear(slot, 0, slot.Length);
						}
					}
				}
			}

			/// <summary>
			/// Sums every allocated slot into scratch and reports in span how many slots
			/// contributed. For example, after three Tick calls four slots exist, so span is 4, up
			/// to 60. scratch must hold at least Length entries.
			/// </summary>
			public void ComputeTotal(Span<TimeSpan> scratch, out int span)
			{
				var slots = this.Slots;
				span = 0;
				if (slots != null)
				{
					// Scratch shorter than Length throws; longer scratch is allowed, and only the
					// first entries are filled.
					if (scratch.Length < this.Length) throw new ArgumentException("Scratch buffer is too small", nameof(scratch));

					scratch.Clear();
					foreach (var slot in slots)
					{
						if (slot != null)
						{
							for (int i = 0; i < slot.Length; i++)
							{
								scratch[i] += slot[i];
							}
							++span;
						}
					}
				}
			}

			/// <summary>
			/// Advances to the next slot, allocating it the first time and clearing it afterwards.
			/// Once all 60 exist, the oldest is overwritten; for example, Offset 59 moves to index
			/// 0, which is cleared.
			/// </summary>
			public void Tick()
			{
				int nextOffset = this.Offset + 1;
				int nextIndex = nextOffset % this.Period;
				var nextSlot = this.Slots[nextIndex];
				if (nextSlot == null)
				{
					nextSlot = new TimeSpan[this.Length];
					this.Slots[nextIndex] = nextSlot;
				}
				else
				{
					Array.Clear(this.Slots[nextIndex], 0, this.Length);
				}
				// Offset only grows.
				this.Offset = nextOffset;
			}
		}
	}
}
