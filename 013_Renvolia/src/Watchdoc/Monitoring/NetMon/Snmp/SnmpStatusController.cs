/*
 * Polls one printer over SNMP and turns the standard host-resources and Printer MIB answers into a
 * single HALDeviceStatus plus paper, toner, door, busy and power-saving flags. Refresh is the
 * entry point. It fetches the status varbinds in one GetNext and detects reboots from sysUpTime.
 * While no system description is stored, it re-probes whether the alert counter exists. Then,
 * under a lock, it calls RefreshAlertList and, only when the alert table changed,
 * UpdatePrintMIBAlerts, and scans the cached alerts for hints. The fields these steps set feed the
 * status mapping stored in the finally block, and OutputAlerts renders the cached alerts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renvolia;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Watchdoc.Monitoring.NetMon.Snmp
{
	/// <summary>
	/// Keeps per-device state between polls: every field below carries over from one Refresh to the
	/// next, so a new instance starts from Unknown values and an unset uptime.
	/// </summary>
	public sealed class SnmpStatusController
	{
		private readonly NetMonitor m_monitor;
		/// <summary>
		/// Starts true, so the first poll asks for the five-varbind V2 set. Refresh clears it when
		/// the device rejects the fifth varbind or the counter probe fails. RefreshAlertList only
		/// takes its unchanged-counter shortcut while it is true.
		/// </summary>
		private bool m_hasPrtAlertCounter = true;

		/// <summary>
		/// Set by the alert scan in Refresh; they are ORed into IsTonerOut and IsTonerLow, so
		/// alert-table findings count even when the detected-error-state bits are clear.
		/// </summary>
		private bool m_inkProblem;
		private bool m_inkAlert;

		/// <summary>
		/// MinValue marks "no uptime yet": the reboot test in Refresh needs a new uptime smaller
		/// than this value, which can't happen on the first poll.
		/// </summary>
		private TimeSpan m_currentUptime = TimeSpan.MinValue;

		/// <summary>
		/// Collects the alert-table indexes found by each walk in RefreshAlertList. Its lost,
		/// recurrent and new item sets drive UpdatePrintMIBAlerts. Refresh also locks on this
		/// object around the alert update.
		/// </summary>
		private readonly RollingList<int> m_currentAlertList = new RollingList<int>();
		/// <summary>
		/// Cached alerts keyed by the last OID arc of the alert table row; only
		/// UpdatePrintMIBAlerts adds or removes entries.
		/// </summary>
		private readonly Dictionary<int, PrintMIBAlert> m_currentAlerts = new Dictionary<int, PrintMIBAlert>();
		/// <summary>
		/// Starts at -1; each call to RefreshAlertList stores the counter clamped to zero or more,
		/// so the first real counter value never matches it.
		/// </summary>
		private int m_currentAlertAllEvents = -1;

		/// <summary>
		/// Raised by InvalidCacheFromAlertGroup when an alert of the matching group is added or
		/// removed; this class only ever sets them to true.
		/// </summary>
		internal bool FlagInvalidCacheInput { get; set; }
		internal bool FlagInvalidCacheOutput { get; set; }
		internal bool FlagInvalidCacheMarker { get; set; }
		internal bool FlagInvalidCacheGeneralPrinter { get; set; }

		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", "SnmpStatusController");
		/// <summary>
		/// Order matters: Refresh reads index 0 as printer status, 1 as detected error state, 2 as
		/// device status, 3 as uptime and 4 as the alert counter. GetNext on each column prefix
		/// returns that column's first row.
		/// </summary>
		private static readonly Oid[] OIDS_PRINTER_STATUS_V2 = Oid.ToArray(
			// - Printer status (HrPrinterStatus)
			// - Printer errors/warnings status (HrPrinterDetectedErrorState)
			// - Device status (HrDeviceStatus)
			"1.3.6.1.2.1.25.3.5.1.1",
			"1.3.6.1.2.1.25.3.5.1.2",
			"1.3.6.1.2.1.25.3.2.1.5",
			// sysUpTime (centiseconds)
			"1.3.6.1.2.1.1.3",
			// # connection errors in Printer MIB
			"1.3.6.1.2.1.43.5.1.1.19"
		);

		/// <summary>
		/// Same first four varbinds without the alert counter, so pkt[4] must not be read when this
		/// set was used; Refresh guards that read with m_hasPrtAlertCounter.
		/// </summary>
		private static readonly Oid[] OIDS_PRINTER_STATUS_V1 = Oid.ToArray(
			// - Printer status (HrPrinterStatus)
			// - Printer errors/warnings status (HrPrinterDetectedErrorState)
			// - Device status (HrDeviceStatus)
			"1.3.6.1.2.1.25.3.5.1.1",
			"1.3.6.1.2.1.25.3.5.1.2",
			"1.3.6.1.2.1.25.3.2.1.5",
			// sysUpTime (centiseconds)
			"1.3.6.1.2.1.1.3"
		);

		/// <summary>
		/// RefreshAlertList walks the children of this prefix and takes the last arc of each
		/// returned OID as an alert index.
		/// </summary>
		private static readonly Oid s_oidPrintMibAlertSecurityLevel = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.2.1");
		private static readonly Oid s_oidSystemDescription0 = Oid.FromOid("1.3.6.1.2.1.1.1.0"); // MIB-II
		private static readonly Oid s_oidPrinterMibAlertAllEvents = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.19"); // Printer MIB

		/// <summary>
		/// Only sets the initial Unknown values; no SNMP traffic happens until Refresh is called.
		/// </summary>
		public SnmpStatusController(NetMonitor monitor)
		{
			m_monitor = monitor;
			this.Status = HALDeviceStatus.Unknown;
			this.CurrentPrinterDetectedErrorState = HrPrinterDetectedErrorState.Unknown;
			this.CurrentPrinterDetectedErrorState2 = HrPrinterDetectedErrorState2.Unknown;
			this.CurrentPrinterStatus = HrPrinterStatus.Unknown;
		}

		public HALDeviceStatus Status { get; internal set; }

		private HrPrinterStatus CurrentPrinterStatus { get; set; }

		private HrPrinterDetectedErrorState CurrentPrinterDetectedErrorState { get; set; }

		private HrPrinterDetectedErrorState2 CurrentPrinterDetectedErrorState2 { get; set; }

		private bool HasKMVendorKey { get; set; }

		/// <summary>
		/// MinValue before the first successful poll; Zero when the device reported a negative
		/// uptime.
		/// </summary>
		public TimeSpan GetUptime()
		{
			return m_currentUptime;
		}

		public TimeSpan RoundTrip { get; private set; }

		public bool IsPowerSaving { get; private set; }

		/// <summary>
		/// Like the other Is* flags below, this reads the state stored by the last Refresh, which
		/// already has the second error-state byte folded in.
		/// </summary>
		public bool IsPaperLow => (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.LowPaper) != 0;

		public bool IsPaperOut => (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.NoPaper) != 0;

		public bool IsPaperJam => (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.PaperJam) != 0;

		public bool IsTonerLow => m_inkAlert || (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.LowToner) != 0;

		public bool IsTonerOut => m_inkProblem || (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.NoToner) != 0;

		public bool IsDoorOpen => (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.DoorOpen) != 0;

		public bool IsWarmingUp => this.Status == HALDeviceStatus.WarmingUp;

		/// <summary>
		/// Busy only counts when no blocking condition is set alongside it; for example
		/// Busy|PaperJam yields false.
		/// </summary>
		public bool IsBusy
		{
			get
			{
				var state = this.CurrentPrinterDetectedErrorState;
				return (state & HrPrinterDetectedErrorState.Busy) != 0
					&& (state & HrPrinterDetectedErrorState.NoToner) == 0
					&& (state & HrPrinterDetectedErrorState.NoPaper) == 0
					&& (state & HrPrinterDetectedErrorState.ServiceRequested) == 0
					&& (state & HrPrinterDetectedErrorState.PaperJam) == 0
					&& (state & HrPrinterDetectedErrorState.DoorOpen) == 0;
			}
		}

		/// <summary>
		/// When the vendor-key alert was seen and no critical alert is held, ServiceRequested is
		/// ignored and this reports false.
		/// </summary>
		public bool IsMaintenanceRequired
		{
			get
			{
				if (this.HasKMVendorKey && this.MostCriticalAlert == null)
				{ // Des Bizhub (Actons?) remontent n'importe quoi !!!! :(
					return false;
				}
				return (this.CurrentPrinterDetectedErrorState & HrPrinterDetectedErrorState.ServiceRequested) != 0;
			}
		}

		/// <summary>
		/// Reset to false at the start of every Refresh, so it is true only for the single poll
		/// that detected the uptime drop.
		/// </summary>
		public bool HasRebooted { get; private set; }

		/// <summary>
		/// When null or empty, Refresh re-reads it and re-probes the alert counter; Refresh also
		/// clears it on reboot to force that probe.
		/// </summary>
		public string SystemDescription { get; private set; }

		/// <summary>
		/// Picked by the alert scan in Refresh; null when no cached alert is critical after the
		/// severity rewrites.
		/// </summary>
		private PrintMIBAlert MostCriticalAlert { get; set; }

		/// <summary>
		/// Returns true when the caller should run UpdatePrintMIBAlerts. It skips the walk only
		/// when the counter is supported, unchanged and nothing is cached, so cached alerts are
		/// rechecked on every call. Otherwise it cycles the rolling list, adds each index found by
		/// a GetNext walk, and diffs.
		/// </summary>
		public bool RefreshAlertList(int nbAlertAllEvents, CancellationToken ct = default(CancellationToken))
		{
			ct.ThrowIfCancellationRequested();

			//note: pour les HP avec communication via AML (et uniquement dans ce cas) on recoit pas l'alerte SHUTDOWN sur Windows XP et 7.
			// De ce fait, l'imprimante n'est jamais notée comme offline, malgré la perte complète de connectivité.

			// Freeze Layer de maintenance :
			// 1- query 3 fois => tjrs 6 alertes 200x2xx
			// 2- requery, puis attente => SC 541-30 au bout de 12s environ.

			if (m_hasPrtAlertCounter && nbAlertAllEvents == m_currentAlertAllEvents && m_currentAlerts.Count == 0) return false;
			// Clamp so that a missing counter, read as a negative value, is stored as 0.
			if (nbAlertAllEvents < 0)
				nbAlertAllEvents = 0;

			if (Sioux.IsDebug && m_currentAlertAllEvents > 0 && nbAlertAllEvents != m_currentAlertAllEvents)
			{
				Sioux.Debug(string.Format("Total number of alerts changed from {0} to {1}", m_currentAlertAllEvents, nbAlertAllEvents));
			}

			// Stored before the walk, so the next call compares against this value whether or not
			// the walk succeeds.
			m_currentAlertAllEvents = nbAlertAllEvents;
			// Cycle must come before the Adds so this walk's indexes are compared with the
			// previous walk's.
			m_currentAlertList.Cycle();

			Oid lastOid;
			var connection = m_monitor.SnmpConnection;
			try
			{
				ct.ThrowIfCancellationRequested();
				// est-ce que le support de Alert all Events est une bonne idée ?
				// => permet de skipp l'analyse en cas d'absence de changement, ce qui réduit très fortement le traffic SNMP nécessaire pour certaines machines !
				// => peut manquer une alerte si ça n'a pas d'impact sur nbAlertAllEvents

				ISnmpPacket pkt = connection.GetNext(s_oidPrintMibAlertSecurityLevel);
				// The walk ends on an invalid packet or on the first OID outside the alert column,
				// which is where GetNext steps past the table.
				while (pkt.IsValid)
				{
					lastOid = pkt.GetOid();
					if (!lastOid.IsChildOf(s_oidPrintMibAlertSecurityLevel)) break;

					// Rows whose last arc reads -1 are not recorded.
					int idx = lastOid.Last;
					if (idx != -1) m_currentAlertList.Add(idx);

					ct.ThrowIfCancellationRequested();
					pkt = connection.GetNext(lastOid);
				}

			}
			catch (Exception e)
			{
				// Fatal errors and cancellation propagate. Any other failure still diffs whatever
				// was collected and returns true, so UpdatePrintMIBAlerts runs on a partial list.
				if (e.IsFatalError()) throw;
				if (e is OperationCanceledException) throw;

				if (Sioux.IsProfile) Sioux.Warning(string.Format("SNMP RefreshAlertList({0}) failure for {1} : {2}", nbAlertAllEvents, connection.Host, e.Message));
				m_currentAlertList.Diff();

				return true; //note: do not break, we can forget one alert per one alert all events ;0)
			}

			// Diff after the walk; IsDifferent then tells whether any index appeared or vanished.
			m_currentAlertList.Diff();

			return m_currentAlertList.IsDifferent;
		}

		/// <summary>
		/// Must run after RefreshAlertList's Diff, since it consumes the three item sets. Lost ids
		/// are dropped first. Recurrent ids are read again only if the cache lacks them, for
		/// example after an earlier read failure. New ids are always read fresh. Each read failure
		/// is logged per id, so one bad row does not stop the rest.
		/// </summary>
		public void UpdatePrintMIBAlerts(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			// remove old alerts
			foreach (int id in m_currentAlertList.LostItems)
			{
				if (m_currentAlerts.ContainsKey(id))
				{
					//QUICKFIX patch for KonicaMinolta Alert input source ready
					this.InvalidCacheFromAlertGroup(id);
					m_currentAlerts.Remove(id);
				}
			}

			// refresh recurrent alerts
			foreach (int id in m_currentAlertList.RecurrentItems)
			{
				// Cached recurrent alerts are not re-read, so their content stays as first read.
				if (!m_currentAlerts.ContainsKey(id))
				{ // somehow we dont have a valid alert for this id

					try
					{
						// A null result is not cached, so the id is retried on later updates while
						// it stays recurrent.
						PrintMIBAlert newAlert = PrintMIBAlert.ReadFromDevice(m_monitor.SnmpConnection, id, m_monitor.Encodings, ct);
						if (newAlert != null)
						{
							m_currentAlerts.Add(id, newAlert);
							//QUICKFIX patch for KonicaMinolta Alert input source ready
							this.InvalidCacheFromAlertGroup(id);
						}
					}
					catch (Exception e)
					{
						if (e.IsFatalError()) throw;
						if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to grab recurrent SNMP alert #{0} : {1}", id, e.Message));
					}
				}
			}

			// add new alerts
			foreach (int id in m_currentAlertList.NewItems)
			{
				try
				{
					PrintMIBAlert newAlert = PrintMIBAlert.ReadFromDevice(m_monitor.SnmpConnection, id, m_monitor.Encodings, ct);

					// Any stale entry is removed first because Dictionary.Add throws on a
					// duplicate key.
					if (m_currentAlerts.ContainsKey(id))
					{
						m_currentAlerts.Remove(id);
					}

					if (newAlert != null)
					{
						m_currentAlerts.Add(id, newAlert);
						// QUICKFIX patch for KonicaMinolta Alert input source ready
						this.InvalidCacheFromAlertGroup(id);
					}
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to grab new SNMP alert #{0} : {1}", id, e.Message));
				}
			}
		}

		/// <summary>
		/// Maps an alert's group to one cache flag. A missing or null entry, or a group not listed,
		/// raises nothing. Input, Output, the three marker groups, and GeneralPrinter or Cover each
		/// raise their own flag.
		/// </summary>
		private void InvalidCacheFromAlertGroup(int id)
		{
			PrintMIBAlert alert;
			if (!m_currentAlerts.TryGetValue(id, out alert) || alert == null)
			{
				return;
			}

			switch (alert.Group)
			{
				default:
					return;
				case PrtAlertGroupTC.Input: // Input
					this.FlagInvalidCacheInput = true;
					return;
				case PrtAlertGroupTC.Output: // Output
					this.FlagInvalidCacheOutput = true;
					return;
				case PrtAlertGroupTC.Marker:
				case PrtAlertGroupTC.MarkerSupplies:
				case PrtAlertGroupTC.MarkerColorant:
					this.FlagInvalidCacheMarker = true;
					return;

				// add other alerts for more selective resets!!! just to be safe now.
				case PrtAlertGroupTC.GeneralPrinter:
				case PrtAlertGroupTC.Cover:
					this.FlagInvalidCacheGeneralPrinter = true;
					return;
			}
		}

		/// <summary>
		/// Returns a copy, so callers can enumerate it while the alert dictionary keeps changing.
		/// </summary>
		internal List<PrintMIBAlert> ListActivePrintMIBAlerts()
		{
			return new List<PrintMIBAlert>(m_currentAlerts.Values);
		}

		public int NumberOfAlerts => m_currentAlerts.Count;

		/// <summary>
		/// Writes the cached alerts as XML, leaving out PowerUp alerts. Duration is whole seconds
		/// since StartDate, truncated by the long cast; an alert started 90.7 s ago gives 90.
		/// </summary>
		public void OutputAlerts(CrystalXmlWriter builder, StringBuilder sb, WmlLanguagePack wmlPack)
		{
			builder.WriteLine(sb, "<awd:alerts>", 2);

			DateTimeOffset now = DateTimeOffset.Now;

			var alerts = ListActivePrintMIBAlerts();
			foreach (PrintMIBAlert alert in alerts)
			{
				bool skip = alert.Code == PrtAlertCodeTC.PowerUp;

				if (!skip)
				{
					builder.Write(sb, "<awd:alert ", 3);
					builder.WriteAttribute(sb, "id", alert.Id);
					builder.WriteAttribute(sb, "code", alert.Code.ToString());
					builder.WriteAttribute(sb, "level", alert.SeverityLevel.ToString());
					builder.WriteAttribute(sb, "training", alert.TrainingLevel.ToString());
					builder.WriteAttribute(sb, "location", alert.Location);
					builder.WriteAttribute(sb, "group", alert.Group.ToString());
					builder.WriteAttribute(sb, "groupidx", alert.GroupIndex);
					builder.WriteAttribute(sb, "duration", (long)now.Subtract(alert.StartDate).TotalSeconds);
					builder.WriteAttribute(sb, "code-desc", alert.GetCode(wmlPack));
					builder.Write(sb, ">", 0);
					builder.WriteText(sb, alert.Description);
					builder.WriteLine(sb, "</awd:alert>", 0);
				}
			}

			builder.WriteLine(sb, "</awd:alerts>", 2);
		}

		/// <summary>
		/// Unlike the XML writer, this keeps PowerUp alerts. Codes are cast straight to
		/// SnmpAlertCode, and Date is the start date rather than a duration.
		/// </summary>
		public List<SnmpAlertModel> OutputAlerts(WmlLanguagePack wmlPack)
		{
			var alerts = ListActivePrintMIBAlerts();
			return alerts.Select(alert => new SnmpAlertModel
			{
				Id = alert.Id,
				Code = (SnmpAlertCode) alert.Code,
				Description = alert.Description,
				Message = alert.GetCode(wmlPack),
				Date = alert.StartDate,
				ErrorSeverity = alert.SeverityLevel,
				Group = alert.Group,
				GroupIndex = alert.GroupIndex,
				Location = alert.Location,
				TrainingLevel = alert.TrainingLevel
			}).ToList();
		}

		/// <summary>
		/// Prefers the device's description and falls back to the localized code text; returns null
		/// when no critical alert is held.
		/// </summary>
		public string GetMostCriticalAlert(WmlLanguagePack wmlPack)
		{
			var alert = this.MostCriticalAlert;
			if (alert == null) return null;

			if (string.IsNullOrEmpty(alert.Description)) return alert.GetCode(wmlPack);
			return alert.Description;
		}

		/// <summary>
		/// All work sits in one try whose finally stores the local status, so every path through
		/// the body sets Status. Socket errors give Offline, cancellation gives Unknown, and other
		/// exceptions give Critical or Unknown.
		/// </summary>
		public void Refresh(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			// Without a connection it returns before the try, leaving Status unchanged; it breaks
			// into the debugger only when one is attached.
			if (m_monitor.SnmpConnection == null)
			{
				if (Debugger.IsAttached) Debugger.Break();
				return;
			}

			// Stays Unknown unless a branch below sets it; the finally block publishes whatever it
			// holds.
			HALDeviceStatus status = HALDeviceStatus.Unknown;
			HrPrinterDetectedErrorState2 alternateDetectedError = HrPrinterDetectedErrorState2.Unknown;

			try
			{
				// Cleared first, so a poll that fails before the uptime check never reports a
				// reboot.
				this.HasRebooted = false;

				ISnmpPacket pkt;
				try
				{
					if (m_hasPrtAlertCounter)
					{
						pkt = m_monitor.SnmpConnection.GetNext(OIDS_PRINTER_STATUS_V2);
						// SNMP error indexes are 1-based, so index 5 with noSuchName means only
						// the alert-counter varbind is missing. Support is dropped only when the
						// V1 retry succeeds; otherwise the failed V2 packet is kept.
						if (!pkt.IsValid && pkt.ErrorIndex == 5 && pkt.ErrorStatus == SnmpError.noSuchName)
						{
							// KonicaMinolta C1060 (Bizhub) ne retourne pas full PrintMIB v2
							if (Sioux.IsDebug) Sioux.Debug("KonicaMinolta SNMP error: retrying in 'PrintMIB v1' for " + m_monitor.IpAddress);
							var retry = m_monitor.SnmpConnection.GetNext(OIDS_PRINTER_STATUS_V1);
							if (retry.IsValid)
							{
								pkt = retry;
								m_hasPrtAlertCounter = false;
							}
						}
					}
					else
					{
						pkt = m_monitor.SnmpConnection.GetNext(OIDS_PRINTER_STATUS_V1);
					}
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					if (e is OperationCanceledException) throw;
					// Any other failure gets one retry with the same set. A second exception
					// leaves this inner catch and reaches the outer handlers, where a
					// SocketException means Offline.
					pkt = m_monitor.SnmpConnection.GetNext(m_hasPrtAlertCounter ? OIDS_PRINTER_STATUS_V2 : OIDS_PRINTER_STATUS_V1);
					if (Sioux.IsProfile) Sioux.Profile("SNMP retried for " + m_monitor.IpAddress);
				}

				this.RoundTrip = pkt.Roundtrip;

				int statusRaw = pkt[0].IntData;
				// int.MinValue marks a missing value and is mapped to Unknown before the enum
				// cast.
				var printerStatus = (HrPrinterStatus)(statusRaw == int.MinValue ? (int)HrPrinterStatus.Unknown : statusRaw);

				long uptimeCentiseconds = pkt[3].IntData;
				// Centiseconds times 10 gives milliseconds: 360000 cs becomes 3600000 ms, one
				// hour. A negative value becomes zero, which the reboot test below ignores.
				var uptime = uptimeCentiseconds >= 0 ? TimeSpan.FromMilliseconds(uptimeCentiseconds * 10) : TimeSpan.Zero; //note: SysUpTime is in hundreth of a second (0.01s)

				if (uptime > TimeSpan.Zero && uptime < m_currentUptime)
				{ // la nouvelle valeur est suspecte ...
					// A smaller uptime counts as a reboot when the new uptime is under 5 minutes
					// or the drop exceeds 5 minutes. From 2 h to 3 min is a reboot; from 10 min to
					// 7 min is not, since the new uptime is at least 5 and the drop is 3.
					if (uptime.TotalMinutes < 5 || m_currentUptime.Subtract(uptime).TotalMinutes > 5)
					{
						// Requires a known description, so a poll that follows a cleared
						// description never flags a reboot.
						if (!string.IsNullOrEmpty(this.SystemDescription))
						{
							this.HasRebooted = true;
							if (Sioux.IsInfo) Sioux.Info($"Device '{this.SystemDescription}' at '{m_monitor.IpAddress}' has rebooted. Uptime went from {m_currentUptime} to {uptime}");
							// Clearing it makes the block below re-read the description and
							// re-probe the counter within this same call.
							this.SystemDescription = null; //Note: reset it now to minimize the time between refreshes
						}
					}
				}
				m_currentUptime = uptime;

				if (string.IsNullOrEmpty(this.SystemDescription))
				{
					// Get system description for logging purposes
					ct.ThrowIfCancellationRequested();

					var pktDescr = m_monitor.SnmpConnection.Get(s_oidSystemDescription0);
					this.SystemDescription = pktDescr.DataBlocks[0].GetStringValue(m_monitor.Encodings.Default);

					// Check MIB level (v1 or v2)
					ct.ThrowIfCancellationRequested();

					var pktAlerts = m_monitor.SnmpConnection.GetNext(s_oidPrinterMibAlertAllEvents);
					// The counter counts as supported only if the reply is valid, lies under the
					// counter column and holds a non-negative value; this result overrides the
					// earlier fallback.
					if (pktAlerts.IsValid && pktAlerts.GetOid().IsChildOf(s_oidPrinterMibAlertAllEvents) && pktAlerts[0].IntData >= 0)
					{
						m_hasPrtAlertCounter = true;
						if (Sioux.IsInfo) Sioux.Info($"Device '{this.SystemDescription}' at {m_monitor.IpAddress} ({m_monitor.CurrentIpAddress}) supports PrintMIB v2");
					}
					else
					{
						m_hasPrtAlertCounter = false;
						if (Sioux.IsInfo) Sioux.Info($"Device '{this.SystemDescription}' at {m_monitor.IpAddress} ({m_monitor.CurrentIpAddress}) supports only PrintMIB v1");
					}
				}

				// The error state is an octet string. Byte 0 gives the first state and byte 1 the
				// second. Bytes after the second are ignored, and an empty string gives Unknown.
				var rawData = pkt[1].RawData;
				HrPrinterDetectedErrorState printerDetectedError;
				switch (rawData.Count)
				{
					case 0:
						printerDetectedError = HrPrinterDetectedErrorState.Unknown;
						break;
					case 1:
						printerDetectedError = (HrPrinterDetectedErrorState) rawData[0];
						break;
					case 2:
						printerDetectedError = (HrPrinterDetectedErrorState) rawData[0];
						alternateDetectedError = (HrPrinterDetectedErrorState2) rawData[1];
						break;
					default:
						printerDetectedError = (HrPrinterDetectedErrorState) rawData[0];
						break;
				}

				// Without the counter, 0 is passed; the early return in RefreshAlertList needs
				// counter support, so those devices are walked on every poll.
				int alertAllEvents = m_hasPrtAlertCounter ? pkt[4].IntData : 0;
				lock (m_currentAlertList)
				{
					// Alert-derived fields are recomputed only when the table changed; otherwise
					// the previous scan's values stand.
					if (this.RefreshAlertList(alertAllEvents, ct))
					{
						this.UpdatePrintMIBAlerts(ct);

						//note: maybe I should detect when an event replaces another one at the same "location" (Id)

						bool powerSavingMode = false;
						// Gathered into locals and assigned together after the loop, so the fields
						// never hold a half-finished scan.
						bool problemToner = false;
						bool alertToner = false;
						bool KMVendorKey = false;

						PrintMIBAlert newMostCriticalAlert = null;
						// Besides reading each cached alert, this loop can rewrite an alert's
						// SeverityLevel, Code or TrainingLevel. The rewrites persist in the cached
						// objects, so later checks in the same pass and all outputs see the new
						// values. The power-saving chain, the warm-up and toner chain, the
						// severity downgrade and the critical pick run in that order.
						foreach (var alert in m_currentAlerts.Values)
						{
							if (alert.Code == PrtAlertCodeTC.SubunitPowerSaver)
							{ //note: sur machines Millenium Progress 5000SE, le code est mal remonté!
								// in some Konica Minolta, the PowerSave/Sleep Mode is in Info Alerts
								powerSavingMode = true;
							} 
							else if (alert.Code == PrtAlertCodeTC.MarkerFuserUnderTemperature) 
							{ // Some Xerox
								powerSavingMode = true;
							} 
							else if (alert.Code == PrtAlertCodeTC.Other && alert.Location == 122748928U && alert.Description == "Low Power") 
							{ 
								powerSavingMode = true;
							} 
							else if (alert.Code == PrtAlertCodeTC.PowerDown && alert.Location == 122748928U && alert.Description == "Low Power") 
							{ // Toshiba
								powerSavingMode = true;
							} 
							else if (alert.Code == PrtAlertCodeTC.PowerDown && alert.Location == 122814464U && alert.Description == "Sleep") 
							{ // Toshiba
								powerSavingMode = true;
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
							} 
							else if (alert.Code == PrtAlertCodeTC.Other && alert.Location == 10033U && alert.Group == PrtAlertGroupTC.GeneralPrinter && alert.SeverityLevel == PrtAlertSeverityLevelTC.Other) 
							{ // Konica Minolta 5020, 65029e
								powerSavingMode = true;
							}

							else if (alert.Code == PrtAlertCodeTC.Other && alert.Location == 40000U && alert.Group == PrtAlertGroupTC.Other && alert.SeverityLevel == PrtAlertSeverityLevelTC.Other && (alert.Description == "Veille" || alert.Description == "Sleep" || alert.Description == "Slaapstand"))
							{ // Konica Minolta C6501, C6000, C3110
								powerSavingMode = true;
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
								// Recoding to SubunitPowerSaver makes the first branch match
								// directly on later scans.
								alert.Code = PrtAlertCodeTC.SubunitPowerSaver;
							}

							if (alert.Code == PrtAlertCodeTC.Other && alert.Location == 123731968U && alert.Description == "Warming up")
							{
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
								alert.Code = PrtAlertCodeTC.SubunitWarmingUp;
							}
							else if (alert.Code == PrtAlertCodeTC.Other && alert.Location == 124846080U && alert.Description == "Calibrating")
							{
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
							}

							else if (alert.Code == PrtAlertCodeTC.MarkerTonerCartridgeMissing ||
								alert.Code == PrtAlertCodeTC.MarkerTonerEmpty || alert.Code == PrtAlertCodeTC.MarkerInkEmpty || alert.Code == PrtAlertCodeTC.MarkerWasteTonerReceptacleFull || alert.Code == PrtAlertCodeTC.MarkerWasteInkReceptacleFull ||
								alert.Code == PrtAlertCodeTC.MarkerOpcLifeOver)
							{
								problemToner = true;
							}
							else if (alert.Code == PrtAlertCodeTC.MarkerTonerAlmostEmpty ||
								alert.Code == PrtAlertCodeTC.MarkerInkAlmostEmpty ||
								alert.Code == PrtAlertCodeTC.MarkerWasteTonerReceptacleAlmostFull || alert.Code == PrtAlertCodeTC.MarkerWasteInkReceptacleAlmostFull ||
								alert.Code == PrtAlertCodeTC.MarkerOpcLifeAlmostOver)
							{
								alertToner = true;
							}
							else if (alert.Code == PrtAlertCodeTC.SubunitMissing)
							{
								// SubunitMissing only counts as a toner problem for the
								// marker-supplies group; other groups fall through unchanged.
								if (alert.Group == PrtAlertGroupTC.MarkerSupplies)
								{ //note: en remplacement des alertes plus précises de la SC 91
									problemToner = true;
								}
							}
							else if (alert.Code == PrtAlertCodeTC.SubunitAlmostEmpty && alert.Group == PrtAlertGroupTC.MarkerSupplies)
							{ //note: en remplacement des alertes plus précises de la SC 91
								alertToner = true;
							}

							// These alerts are downgraded before the critical pick below, so they
							// can never become MostCriticalAlert; only the exact location and text
							// pair marks the vendor key.
							if (alert.SeverityLevel == PrtAlertSeverityLevelTC.Critical && alert.TrainingLevel == PrtAlertTrainingLevelTC.Untrained && alert.Group == PrtAlertGroupTC.Other)
							{
								// Found generic "Counter Key Unset"
								if (alert.Location == 35656960U && alert.Description == "Counter Key Unset")
								{
									KMVendorKey = true;
								}
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
							}
							else if (alert.Location == 134217728U && alert.Code == PrtAlertCodeTC.Other && alert.Group == PrtAlertGroupTC.Other && alert.Description == "SetUp Warning")
							{ //note: Konica Minolta C6500
								KMVendorKey = true;
								alert.SeverityLevel = PrtAlertSeverityLevelTC.WarningBinaryChangeEvent;
								alert.TrainingLevel = PrtAlertTrainingLevelTC.Untrained;
							}

							// The first critical alert wins unless a later one needs field
							// service; the last such alert wins. Which one is first follows the
							// dictionary's enumeration order.
							if (alert.SeverityLevel == PrtAlertSeverityLevelTC.Critical)
							{
								if (newMostCriticalAlert == null)
								{
									newMostCriticalAlert = alert;
								}
								else
								{ // si le nouveau requiert un technicien, on le privilegie comme afficheur
									if (alert.TrainingLevel == PrtAlertTrainingLevelTC.FieldService)
									{
										newMostCriticalAlert = alert;
									}
								}
							}
						}

						this.MostCriticalAlert = newMostCriticalAlert;
						this.IsPowerSaving = powerSavingMode;
						m_inkProblem = problemToner;
						m_inkAlert = alertToner;
						this.HasKMVendorKey = KMVendorKey;
					}
				}

				// Folds the second error byte into the first-state flags, so the Is* properties
				// and the Down branch see them. InputTrayEmpty adds NoPaper. OutputTrayMissing
				// adds ServiceRequested|Busy, which IsBusy then rejects because ServiceRequested
				// is set.
				if (alternateDetectedError != HrPrinterDetectedErrorState2.Unknown)
				{
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.MarkerSupplyMissing) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.NoToner;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.InputTrayMissing) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.NoPaper;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.InputTrayEmpty) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.NoPaper;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.OutputTrayMissing) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.ServiceRequested | HrPrinterDetectedErrorState.Busy;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.OutputFull) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.PaperJam;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.OutputNearFull) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.LowPaper;
					}
					if ((alternateDetectedError & HrPrinterDetectedErrorState2.OverduePreventMaint) != 0)
					{
						printerDetectedError |= HrPrinterDetectedErrorState.ServiceRequested;
					}
				}

				this.CurrentPrinterStatus = printerStatus;
				this.CurrentPrinterDetectedErrorState = printerDetectedError;
				this.CurrentPrinterDetectedErrorState2 = alternateDetectedError;

				// Printer statuses not listed keep Unknown. Other and Unknown defer to the device
				// status varbind.
				switch (printerStatus)
				{
					default:
						status = HALDeviceStatus.Unknown;
						break;

					case HrPrinterStatus.WarmUp:
						status = HALDeviceStatus.WarmingUp;
						break;

					case HrPrinterStatus.Printing:
						status = HALDeviceStatus.Processing;
						break;

					case HrPrinterStatus.Idle:
					{
						// Idle while power saving is checked against a further OID. An invalid
						// reply, or text containing Sleeping or Ready, gives PowerSave. Any other
						// non-empty text gives WarmingUp. An empty string leaves status Unknown.
						if (this.IsPowerSaving)
						{ // Certaines imprimantes indiquent Idle alors quelle est en PowerSave :(. Le cas échéant on le corrige
							ct.ThrowIfCancellationRequested();

							//note: on vérifie avec le numof printer alert dans Printer/CollectionPersonalityStatus
							var pktPsm = m_monitor.SnmpConnection.Get(new Oid("1.3.6.1.4.1.1536.1.3.2.1.11.1"));
							if (!pktPsm.IsValid)
							{
								status = HALDeviceStatus.PowerSave;
							}
							else
							{
								string psmValue = pktPsm[0].StringData;
								if (!string.IsNullOrEmpty(psmValue))
								{
									if (psmValue.IndexOf("Sleeping", StringComparison.OrdinalIgnoreCase) >= 0)
									{
										status = HALDeviceStatus.PowerSave;
									}
									else if (psmValue.IndexOf("Ready", StringComparison.OrdinalIgnoreCase) >= 0)
									{
										status = HALDeviceStatus.PowerSave;
									}
									else
									{
										status = HALDeviceStatus.WarmingUp;
									}
								}
							}
						}
						else
						{
							status = HALDeviceStatus.Ready;
						}
						break;
					}

					case HrPrinterStatus.Other:
					case HrPrinterStatus.Unknown:
					{
						// check HrDeviceStatus

						var deviceRawStatus = pkt[2].IntData;
						// Same int.MinValue handling as the printer status above.
						var deviceStatus = (HrDeviceStatus)(deviceRawStatus == int.MinValue ? (int)HrDeviceStatus.Unknown : deviceRawStatus);

						switch (deviceStatus)
						{
							// Checked in priority order: a paper jam, no toner or a toner problem
							// gives Critical. Door open or no paper gives Warning. The vendor key
							// without a critical alert gives Ready or PowerSave. Next come power
							// saving, then a held critical alert, then Warning.
							case HrDeviceStatus.Down:
							{ // Tous ces codes vendors sont remplis d'erreurs, on fait pas trop de check
								if ((printerDetectedError & HrPrinterDetectedErrorState.PaperJam) != 0
								|| (printerDetectedError & HrPrinterDetectedErrorState.NoToner) != 0
								|| m_inkProblem)   //note: arrive par exemple quand on met une feuille de calque dans le feeder (Ok sur SHARP MX501, pas testé sur autre machine)
								{
									status = HALDeviceStatus.Critical;
								}
								else if ((printerDetectedError & HrPrinterDetectedErrorState.DoorOpen) != 0
									|| (printerDetectedError & HrPrinterDetectedErrorState.NoPaper) != 0)
								{ // vendor knows best ...
									status = HALDeviceStatus.Warning;
								}
								else if (this.HasKMVendorKey && this.MostCriticalAlert == null)
								{ // Des Bizhub (Actons?) remontent tous les codes possible.... 
									status = this.IsPowerSaving ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready;
								}
								else if (this.IsPowerSaving)
								{
									status = HALDeviceStatus.PowerSave;
								}
								else if (this.MostCriticalAlert != null)
								{ //note: la contrainte sur MostCriticalAlert AVANT la contrainte sur SetUp
									status = HALDeviceStatus.Critical;
								}
								else
								{
									status = HALDeviceStatus.Warning;
								}
								break;
							}

							case HrDeviceStatus.Running:
								status = this.IsPowerSaving ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready;
								break;

							case HrDeviceStatus.Warning:
								status = this.IsPowerSaving ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready;
								break;

							case HrDeviceStatus.Testing:
								status = HALDeviceStatus.WarmingUp;
								break;

							case HrDeviceStatus.Unknown:
							{
								// pfff, grmbl, trouve pas d'autre moyen de detecter gramehr de xerox
								ct.ThrowIfCancellationRequested();

								// Only an 8-character string reply is used; its third character
								// selects WarmingUp, PowerSave or Ready. Anything else falls back
								// to the power-saving flag.
								var gaspr = m_monitor.SnmpConnection.Get(new Oid("1.3.6.1.4.1.236.11.5.1.1.9.15.0"));
								if (gaspr.IsValid && gaspr[0].Type == SnmpType.str)
								{ // pas besoin de tester plus avant, HP est seul à remplir les conditions f l'octet string présent
									// => c'est une image PJL donc un buffer qui est passé
									string gas = gaspr[0].StringData;
									if (gas != null && gas.Length == 8)
									{
										status = gas[2] == '\x5' ? HALDeviceStatus.WarmingUp : (gas[2] == '\x3' || gas[2] == '\x9' ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready);
										break;
									}
								}
								status = this.IsPowerSaving ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready; // assume Ready par défaut
								break;
							}

							default:
								status = HALDeviceStatus.Unknown;
								break;
						}
						break;
					}
				}
			}
			catch (SocketException e)
			{
				// Logged only when the device was not already Offline, so a device that stays
				// unreachable is logged once.
				if (this.Status != HALDeviceStatus.Offline && Sioux.IsVerbose)
				{ // NoRoute: En cas de perte du VPN, l'OS n'est pas foutu de clore les sockets. Erreur NoRoute est typiquement remonté.
					Sioux.Verbose($"SNMP request failure for {m_monitor.IpAddress} : {e.Message}");
				}
				status = HALDeviceStatus.Offline;
			}
			catch (OperationCanceledException)
			{
				// Cancellation publishes Unknown; the alert cache and stored error state are left
				// as the aborted body last set them.
				status = HALDeviceStatus.Unknown; // pas d'update de la cache
				if (Sioux.IsProfile) Sioux.Profile("Status resfresh aborted for " + m_monitor.IpAddress);
			}
			catch (Exception e)
			{
				// Set before the fatal check, so even a rethrown fatal error leaves Status as
				// Critical through the finally block.
				status = HALDeviceStatus.Critical;
				if (e.IsFatalError()) throw;

				if (e is FormatException)
				{
					// A format failure publishes Unknown and warns only when the previous status
					// was not Unknown already, so repeated failures log once.
					if (this.Status != HALDeviceStatus.Unknown)
					{
						Sioux.Warning($"Status refresh failed for {m_monitor.IpAddress}: {e.Message.Replace(Environment.NewLine, "|")}");
					}
					status = HALDeviceStatus.Unknown; // pas d'update de la cache
				}
				else if (e.IsLikelyBug())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Status refresh failed for {m_monitor.IpAddress}", e);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Status refresh failed for {m_monitor.IpAddress}: [{e.GetType().Name}] {e.Message}");
				}
			}
			finally
			{
				// Runs on every exit from the try, including rethrown exceptions, so Status always
				// reflects this attempt.
				this.Status = status;
			}
		}

	}

}
