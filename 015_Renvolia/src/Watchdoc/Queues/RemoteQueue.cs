/*
 * Represents a remote print agent as a queue whose whole state lives in its XML config node. The
 * agent pushes its profile (OS, CPU, printers) through UpdateProfile, and pings and per-printer
 * monitoring data through UpdateAgentStatus and UpdateDeviceStatus. The queue derives its Ready,
 * Offline or Disabled status from the disable reason and the last ping time. Printers listed in
 * the profile are exposed as RemoteQueueDevice objects, built on demand from the printer nodes,
 * which answer mostly fixed values and refuse spooler operations. Counters, supplies and metadata
 * come from a single monitored device whose name is stored under status/@default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Diagnostics.Logging;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.Watchdoc.Queues
{

	/// <summary>Gère un agent distant, et ses périphériques associés</summary>
	/// <remarks>Contrairement à une queue locale, ne gère pas directement un pipeline d'impression, mais sert de proxy vers un ou plusieurs périphériques réels. Il n'y a en effet aucune raison qu'ils soient répartis sur le même OS, et il est même fort possible que le serveur ne sache même pas ce qu'il en est, mis à part leur nom et leur driver.</remarks>
	public sealed class RemoteQueue : DeviceLessQueue
	{
		/// <summary>
		/// Logger shared by every instance; calls are guarded by the level checks so message
		/// strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "RemoteQueue");

		public static readonly TimeSpan OfflineTimeout = TimeSpan.FromDays(21); // after 3 weeks, the remote queue will be considered offline

		#region Private Members...

		/// <summary>
		/// DateTime.MinValue means "not cached", so when the config holds no ping the LastSeen
		/// getter rereads the config on every call.
		/// </summary>
		private DateTime m_cacheLastSeen;
		/// <summary>
		/// Null means not read yet; Model fills it lazily, and an empty string from the config is
		/// cached like any other value.
		/// </summary>
		private string m_cacheModel;
		/// <summary>
		/// Null means not read yet; Brand fills it lazily with the lowercased platform.
		/// </summary>
		private string m_cacheBrand;

		#endregion

		#region Constructor / Init...

		public RemoteQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense) : base(context)
		{
			LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		#endregion

		#region Internal stuff...

		/// <summary>Reset internal caches and compute new values asap</summary>
		public override void ResetInternalCache(bool deep = false)
		{
			// Clearing these forces LastSeen, Model and Brand to reread the config on next access;
			// the base reset then runs with the same depth flag.
			m_cacheLastSeen = DateTime.MinValue;
			m_cacheModel = null;
			m_cacheBrand = null;
			base.ResetInternalCache(deep);
		}

		#endregion

		#region HAL Queue members...

		/// <summary>Model of the printer</summary>
		public override string Model
		{
			// Returns the agent host's OS string from the profile, or empty when absent.
			get { return m_cacheModel ?? (m_cacheModel = m_config.GetString("profile/system/os", string.Empty)); }
		}

		/// <summary>Brand of the printer</summary>
		public override string Brand
		{
			// Returns the agent platform lowercased, with "win32" when the profile has none.
			get { return m_cacheBrand ?? (m_cacheBrand = m_config.GetString("profile/system/platform", "win32").ToLowerInvariant()); }
		}

		/// <summary>Config Kind of HAL Queue</summary>
		public override string Kind { get { return "remote"; } }

		/// <summary>Current status of queue</summary>
		public override HALDeviceStatus Status
		{
			get
			{
				// A disable reason wins over connectivity; otherwise the agent is Ready while its
				// last ping is under OfflineTimeout. An agent that never pinged has a zero
				// LastSeenDelay and therefore reports Ready.
				if (m_disabledReason != QueueDisabledReason.None)
					return HALDeviceStatus.Disabled;

				if (LastSeenDelay < OfflineTimeout)
					return HALDeviceStatus.Ready;

				return HALDeviceStatus.Offline;
			}
		}

		public override string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return StatusMessageInternal(wmlPack);
		}

		private string StatusMessageInternal(WmlLanguagePack wmlPack)
		{
			// Maps each of the three statuses this queue can produce to a localized message, with
			// an English default when the pack lacks the key.
			switch (this.Status)
			{
				case HALDeviceStatus.Offline: return wmlPack.GetMessage("status/printer-offline", "Offline");
				case HALDeviceStatus.Ready: return wmlPack.GetMessage("status/printer-ready", "Ready");
				case HALDeviceStatus.Disabled: return wmlPack.GetMessage("status/printer-locked", "Locked");
			}

			return null;
		}

		public override string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return ExtendedErrorMessageInternal(wmlPack);
		}

		private string ExtendedErrorMessageInternal(WmlLanguagePack wmlPack)
		{
			// Builds the detailed status line shown next to the short status, read from the same
			// Status value.
			HALDeviceStatus status = this.Status;
			switch (status)
			{
				case HALDeviceStatus.Offline:
				{
					var lastSeen = this.LastSeen;
					if (lastSeen == DateTime.MinValue)
					{
						return wmlPack.GetMessage("status/remote-offline", "Workstation has not been registered yet");
					}

					// A gap of one day or more is shown as the absolute ping timestamp, a shorter
					// gap as a formatted duration.
					var delay = DateTime.Now.Subtract(lastSeen);
					if (delay >= TimeSpan.FromDays(1))
					{
						return wmlPack.FormatMessage("status/remote-offline-since", lastSeen.ToString("yyyy-MM-dd HH:mm:ss"));
					}
					else
					{
						return wmlPack.FormatMessage("status/remote-offline-for", delay.FormatDuration());
					}
				}

				case HALDeviceStatus.Ready:
				{
					// For a Ready agent, reports how long ago the last ping arrived.
					return wmlPack.FormatMessage("status/remote-last-seen", LastSeenDelay.FormatDuration());
				}

				case HALDeviceStatus.Disabled:
				{
					return wmlPack.GetMessage("status/remote-license", "Please check your license");
				}
			}

			return null;
		}

		#endregion

		#region Points d'extension du PMV

		/// <summary>
		/// Adjusts a log reported by the agent before it is recorded: any color page marks the log
		/// as color, then a color log is forced to black (IsColor false, ColorPages 0) when the
		/// printer's driver is on the blacklist. The log stays color whenever the printer name is
		/// empty, the printer is not in the profile, or its driver is empty.
		/// </summary>
		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			// note: un log avec des pages couleur est forcé comme couleur
			if (log.ColorPages > 0)
				log.IsColor = true;
			// seuls les logs identifiés color sont concernés
			if (!log.IsColor) return;

			// si le driver utilisé pour le log est dans la liste des noirs, on force le log à noir
			string printerName = log.Printer;
			if (string.IsNullOrEmpty(printerName)) return;

			RemoteQueueDevice device = GetDevice(printerName);
			if (device == null) return;

			string driver = device.Driver;
			if (string.IsNullOrEmpty(driver)) return;

			if (ListManager.IsInBlackList(driver))
			{
				if (Sioux.IsWarning) Sioux.Warning("Remote log #" + log.JobId + " forced to black because driver '" + driver + "' is in the blacklist");
				log.IsColor = false;
				log.ColorPages = 0;
			}

		}

		#endregion

		#region Operators...

		public override string ToString()
		{
			// Produces a debug label such as the id, the quoted name, then enabled or disabled
			// with optional paused and locked reason flags.
			return "RemoteQueue[" + m_id + "]\"" + this.Name + "\"(" + (m_isEnabled ? "enabled" : "disabled") + (m_isPaused ? ",paused" : "") + (m_disabledReason != QueueDisabledReason.None ? ",locked:" + m_disabledReason.ToString() : "");
		}

		#endregion

		#region Local Properties...

		/// <summary>
		/// Every system property below reads one value from the last profile pushed by the agent,
		/// falling back to empty (or 1 for CpuCount) when absent.
		/// </summary>
		public string OsPlatform
		{
			get { return m_config.GetString("profile/system/platform", string.Empty); }
		}

		public string OsName
		{
			get { return m_config.GetString("profile/system/os", string.Empty); }
		}

		public string OsOwner
		{
			get { return m_config.GetString("profile/system/os-owner", string.Empty); }
		}

		public string OsOrganization
		{
			get { return m_config.GetString("profile/system/os-organization", string.Empty); }
		}

		public string CpuInfo
		{
			get { return m_config.GetString("profile/system/cpu-info", string.Empty); }
		}

		public string CpuArch
		{
			get { return m_config.GetString("profile/system/cpu-arch", string.Empty); }
		}

		public long CpuCount
		{
			get { return m_config.GetLong("profile/system/cpu-count", 1); }
		}

		public OsClass OsClass
		{
			get
			{
				// Only the exact, case-sensitive platform "WIN32" is classified. The NT version is
				// found by an ordinal substring search that must match past index 0, e.g. "Windows
				// NT 6.1" gives WinNT6; any other version gives Win32.
				if (this.OsPlatform == "WIN32")
				{ // c'est un win32

					string os = this.OsName;
					if (os.IndexOf("NT 5.", StringComparison.Ordinal) > 0)
						return OsClass.WinNT5;
					if (os.IndexOf("NT 6.", StringComparison.Ordinal) > 0)
						return OsClass.WinNT6;

					return OsClass.Win32;
				}
				else
				{ // Autre que win32

					return OsClass.Unknown;
				}
			}
		}

		/// <summary>
		/// Builds a fresh list on each call from the profile's printer nodes, converted by AsText.
		/// </summary>
		public List<string> DeviceNames
		{
			get { return m_config.SelectNodes("profile/spool/printers/printer").AsText().ToList(); }
		}

		#endregion

		#region Status...

		/// <summary>Returns true if the queue supports returning a device counters and supplies fill levels</summary>
		public override bool HasMonitoredDevices { get { return !string.IsNullOrEmpty(this.MonitoredDeviceId); } }

		/// <summary>
		/// Name of the printer whose monitoring data feeds the queue counters and metadata; null
		/// when not chosen yet. HasMonitoredDevices is true only once this is set, which
		/// UpdateDeviceStatus does.
		/// </summary>
		internal string MonitoredDeviceId
		{
			get { return m_config.GetString("status/@default", null); }
			private set { m_config.SetString("status/@default", value); }
		}

		/// <summary>Refresh the queue counters and supplies</summary>
		/// <returns></returns>
		protected override HALQueuesCounters GetStatusCounters()
		{
			// Returns null when no device is monitored, when the monitored name is no longer in
			// the profile, or when filling fails with a non-fatal exception, which is logged.
			// Queued jobs and pages are zero because the remote agent holds no local spool here.
			var device = GetDevice(this.MonitoredDeviceId);
			if (device == null) return null;

			try
			{
				var counters = new HALQueuesCounters(this.ServerId, m_id, this.GroupId)
				{
					JobsQueued = 0,
					PagesQueued = 0
				};

				device.FillQueuesCounters(counters);

				return counters;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("GetStatusCounters(" + m_id + ", " + this.IpAddress + ") failed: [" + e.GetType().Name + "] " + e.Message);
			}

			return null;
		}

		protected override HALQueueMetaData GetMetaData()
		{
			// Name, location and description are always filled; driver and SNMP fields are added
			// only when the device already has a status node.
			var device = GetDevice(this.MonitoredDeviceId);
			if (device == null) return null;
			try
			{
				var meta = new HALQueueMetaData(this.ServerId, m_id, this.GroupId)
				{
					QueueName = device.Name,
					QueueLocation = device.Location,
					QueueDescription = device.Description
				};

				if (device.IsMonitored)
				{
					device.FillQueueMetaData(meta);
				}
				return meta;
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("GetMetaData(" + m_id + ", " + this.IpAddress + ") failed: [" + e.GetType().Name + "] " + e.Message);
			}
			return null;
		}

		#endregion

		#region Update from remote agent...

		/// <summary>
		/// Key used to detect printer list changes, e.g. name "HP", driver "PCL6", port "USB001",
		/// porttype "USB" gives "HP|PCL6|USB001|USB". A same-named printer with a new driver or
		/// port therefore counts as one removed and one added.
		/// </summary>
		private string GetDeviceUniqueHash(XmlNode prn)
		{ // build a concatenation of the fields that make a device really unique
			return KTL.GetAttribute(prn, "name", string.Empty) + "|" + KTL.GetAttribute(prn, "driver", string.Empty) + "|" + KTL.GetAttribute(prn, "port", string.Empty) + "|" + KTL.GetAttribute(prn, "porttype", string.Empty);
		}

		/// <summary>
		/// Replaces the stored profile with the agent's new one, stamps the ping and update times,
		/// bumps the item version and saves when the content changed, then notifies when the
		/// printer list changed.
		/// </summary>
		public void UpdateProfile(string xml)
		{
			DateTime now = DateTime.Now;

			var docNew = new XmlDocument();
			// Malformed XML throws XmlException here, before anything in the config is touched.
			docNew.LoadXml(xml);
			if (docNew.DocumentElement?.Name != "profile")
			{
				throw new ArgumentException("Root node '" + docNew.DocumentElement?.Name + "' should be 'profile'!", nameof(xml));
			}

			// The first profile from an agent creates the profile node.
			var nodeProfile = m_config.SelectSingleNode("profile") ?? KTL.CreateNodePath(m_config.Node, "profile");

			// The previous content is kept as text for the change check below; the updated and
			// ping attributes live on the profile node itself, so they are not part of InnerXml
			// and never count as a change.
			string oldXml = nodeProfile.InnerXml;

			// Keys of the printers before replacement, compared case-insensitively, so the list
			// can be compared with the new one afterwards.
			var previousDeviceNames = new RollingList<string>(StringComparer.OrdinalIgnoreCase);

			foreach (XmlNode prn in nodeProfile.SelectNodes("spool/printers/printer"))
			{
				previousDeviceNames.Add(GetDeviceUniqueHash(prn));
			}

			// With 20 or more remote queues, the adapters and disks sections are dropped from the
			// incoming document before it is stored, which keeps the config smaller; dropping
			// happens before the comparison so it does not itself count as a change.
			if (this.Context.RemoteQueueCount >= 20)
			{ // too many remote agents -> don't keep adapters and disks

				var node = docNew.SelectSingleNode("/profile/adapters");
				if (node?.ParentNode != null)
				{
					lock (node.ParentNode)
					{
						node.ParentNode?.RemoveChild(node);
					}
				}

				node = docNew.SelectSingleNode("/profile/disks");
				if (node?.ParentNode != null)
				{
					lock (node.ParentNode)
					{
						node.ParentNode?.RemoveChild(node);
					}
				}
			}

			// The change check below is a plain string comparison, so any textual difference in
			// the XML counts as a change.
			string xmlNew = docNew.DocumentElement.InnerXml;

			// replace
			nodeProfile.InnerXml = xmlNew;
			// The ping is refreshed on every profile push, and the deep cache reset makes
			// LastSeen, Model and Brand reread the new values.
			KTL.SetAttribute(nodeProfile, "updated", now);
			KTL.SetAttribute(nodeProfile, "ping", now);
			ResetInternalCache(true);

			// check for changes...
			if (xmlNew != oldXml)
			{ // a change !

				if (Sioux.IsInfo) Sioux.Info("Profile of " + m_id + " has changed");

				// update item version
				m_config.SetLong("@item-version", this.ItemVersion + 1L);
				m_config.SetDate("@item-modified", now);
				Config.Save();
			}
			else
			{ // no real change
				if (Sioux.IsDebug) Sioux.Debug("No real change in " + m_id + " profile: will save later...");

				// to be saved for timestamp ...
				Config.SaveLater();
				return;
			}

			// Cycles the list, adds the keys of the new printers and diffs them against the
			// previous keys; on a difference the counts are logged and a change event carries the
			// list.
			previousDeviceNames.Cycle();

			foreach (XmlNode prn in nodeProfile.SelectNodes("spool/printers/printer"))
			{
				previousDeviceNames.Add(GetDeviceUniqueHash(prn));
			}

			previousDeviceNames.Diff();
			if (previousDeviceNames.IsDifferent)
			{
				Sioux.Info($"The list of printers has changed for '{this.Id}' : {previousDeviceNames.NewCount} new, {previousDeviceNames.LostCount} removed");
				Context.Notifications.SendRemoteQueueChangedEvent(this, previousDeviceNames);
			}

		}

		public void UpdateAgentStatus(string xml)
		{
			// Records a ping at the current time and clears the caches so Status and the messages
			// reflect it.
			this.LastSeen = DateTime.Now;
			this.ResetInternalCache();
		}

		public void UpdateDeviceStatus(string xml)
		{
			// The ping is recorded before any validation, so even a null or invalid status counts
			// as a sign of life.
			this.LastSeen = DateTime.Now;

			if (xml == null) return;

			// on vérifie que le xml est valide
			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				// Malformed XML is rethrown as ArgumentException carrying the parser error as
				// inner exception.
				throw new ArgumentException("Specified XML status is invalid: " + e.Message, nameof(xml), e);
			}
			if (doc.DocumentElement == null || doc.DocumentElement.Name != "status")
				throw new ArgumentException("Specified XML status is invalid: Invalid root node", nameof(xml));

			bool changed = false;

			// status de devices ?
			foreach (XmlNode devNode in doc.SelectNodes("/status/devices/device"))
			{
				string name = KTL.GetAttribute(devNode, "name", null);
				// A device without a name aborts the whole update, after any earlier devices in
				// the document have already been stored.
				if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("Missing @name on device node");

				// Status for printers that are not in the profile is ignored.
				var dev = GetDevice(name);
				if (dev != null)
				{
					changed |= dev.UpdateMonitoringStatus(devNode);
				}
			}

			// When no monitored device is chosen yet, the first stored status device that has a
			// monitoring child becomes the one, in document order.
			if (string.IsNullOrEmpty(this.MonitoredDeviceId))
			{ // le device pour le status du queue ne serait pas défini ?

				var devNode = m_config.SelectSingleNode("status/devices/device[monitoring]");
				if (devNode != null)
				{
					string name = KTL.GetAttribute(devNode, "name", null);
					this.MonitoredDeviceId = name;
					if (Sioux.IsVerbose) Sioux.Verbose("Will use monitoring data of device '" + name + "' for local agent '" + m_id + "'");
					changed = true;
				}
			}

			// Caches are reset and a deferred save is scheduled only when a device status changed
			// or a monitored device was just chosen.
			if (changed)
			{
				ResetInternalCache();
				// sauver dans la base
				Config.SaveLater();
			}
		}

		#endregion

		#region LastSeen ...

		/// <summary>Date and time when agent ping'ed the server for the last time</summary>
		public DateTime LastSeen
		{
			get
			{
				// Returns the cached ping when set, otherwise reads profile/@ping with MinValue
				// for an agent that never pinged.
				if (m_cacheLastSeen != DateTime.MinValue) return m_cacheLastSeen;

				m_cacheLastSeen = m_config.GetDate("profile/@ping", DateTime.MinValue);
				return m_cacheLastSeen;
			}
			set
			{
				// Writes both the config attribute and the cache so later reads skip the config
				// lookup.
				m_config.SetDate("profile/@ping", value);
				m_cacheLastSeen = value;
			}
		}

		/// <summary>Time elapsed since the last ping of this agent</summary>
		public TimeSpan LastSeenDelay
		{
			get
			{
				DateTime dt = LastSeen;
				// Never-seen agents yield TimeSpan.Zero rather than a huge delay.
				return dt == DateTime.MinValue ? TimeSpan.Zero : DateTime.Now.Subtract(dt);
			}
		}




		public RemoteQueueDevice DefaultDevice
		{
			get
			{
				// Null when the agent reports no default printer or that name is not among its
				// printers.
				string name = m_config.GetString("profile/spool/default-printer", null);

				if (string.IsNullOrEmpty(name)) return null;

				return GetDevice(name);
			}
		}

		public RemoteQueueDevice GetDevice(string name)
		{
			// Looks the printer up by exact @name and wraps it in a new RemoteQueueDevice on each
			// call, so wrappers are not shared.
			if (string.IsNullOrEmpty(name)) return null;

			XmlNode node = m_config.SelectSingleNode("profile/spool/printers/printer[@name=" + EscapePrinterName(name) + "]");
			if (node == null) return null;

			return new RemoteQueueDevice(this, node);
		}

		internal static string EscapePrinterName(string name)
		{
			// Builds an XPath 1.0 string literal, which has no escape character: without a double
			// quote the name is wrapped in double quotes, with a double quote but no single quote
			// in single quotes, and with both it is split with concat. Example: a"b'c gives
			// concat("a", '"', "b'c").
			if (string.IsNullOrEmpty(name) || name.IndexOf('"') < 0) return "\"" + name + "\"";
			if (name.IndexOf('\'') < 0) return "'" + name + "'";
			return "concat(\"" + name.Replace("\"", "\", '\"', \"") + "\")";
		}

		/// <summary>
		/// Builds one new wrapper per printer node on each call; an empty list when the profile has
		/// no printers.
		/// </summary>
		public IList<RemoteQueueDevice> Devices
		{
			get
			{
				XmlNodeList nodes = m_config.SelectNodes("profile/spool/printers/printer");

				var list = new List<RemoteQueueDevice>(nodes.Count);
				if (nodes.Count == 0) return list;

				foreach (XmlNode node in nodes)
				{
					list.Add(new RemoteQueueDevice(this, node));
				}

				return list;
			}
		}

		#endregion

		#region Spool Specialization...

		public override PricingScheme OnComputeRealCost(HALLogEntry log, Token token)
		{

			// Falls back to the base cost whenever the log names no printer or a printer missing
			// from the profile; otherwise the cost is computed for a RemoteJob bound to that
			// printer.
			if (string.IsNullOrEmpty(log.Printer)) return base.OnComputeRealCost(log, token);

			var dev = GetDevice(log.Printer);
			if (dev == null) return base.OnComputeRealCost(log, token);

			return GetRealCostScheme(new RemoteJob(this, dev, log, token));
		}

		#endregion

		/// <summary>
		/// One printer of the agent's profile seen through the IHALDevice contract. Its properties
		/// read attributes of the printer node at m_xpath, and monitoring data comes from the
		/// matching status/devices/device node. Lifecycle, job and event members do nothing, return
		/// null, or throw NotSupportedException, because no local spool exists for it.
		/// </summary>
		[DebuggerDisplay("Name={" + nameof(m_name) + "}, Agent={" + nameof (m_queue) + "." + nameof(Id) + "}, Uid={" + nameof (m_uid) + "}")]
		public sealed class RemoteQueueDevice : IHALDevice
		{

			readonly RemoteQueue/*!*/ m_queue;
			readonly string/*!*/ m_name;
			readonly string m_uid;

			/// <summary>
			/// Absolute config path of the printer node, built from the queue path and the escaped
			/// name.
			/// </summary>
			readonly string/*!*/ m_xpath;
			ConfigNode/*!*/ m_config;
			/// <summary>
			/// Status node of this printer; it may not exist yet, and IsMonitored reports whether
			/// it does.
			/// </summary>
			ConfigNode/*!*/ m_configStatus;

			/// <summary>
			/// Builds the device from a name only: Uid stays null and no status node is bound.
			/// </summary>
			public RemoteQueueDevice(RemoteQueue/*!*/ queue, string/*!*/ printer)
			{
				Contract.NotNull(queue, nameof(queue));
				Contract.NotNullOrEmpty(printer, nameof(printer));

				m_queue = queue;
				m_name = printer;
				m_xpath = queue.XPath + "/profile/spool/printers/printer[@name=" + EscapePrinterName(printer) + "]";
				m_config = Config.GetConfigNode(m_xpath);
			}

			public RemoteQueueDevice(RemoteQueue/*!*/ queue, XmlNode/*!*/ node)
			{
				Contract.NotNull(queue, nameof(queue));
				Contract.NotNull(node, nameof(node));

				m_queue = queue;
				// A printer node without @name yields an empty name, which EscapePrinterName turns
				// into "".
				m_name = KTL.GetAttribute(node, "name", string.Empty);
				m_uid = KTL.GetAttribute(node, "uid", null);
				m_xpath = queue.XPath + "/profile/spool/printers/printer[@name=" + EscapePrinterName(m_name) + "]";
				m_config = Config.GetConfigNode(m_xpath);

				// The status path is bound even when the node is absent, so UpdateMonitoringStatus
				// can create it later.
				var pathStatus = queue.XPath + "/status/devices/device[@name=" + EscapePrinterName(m_name) + "]";
				m_configStatus = Config.GetConfigNode(pathStatus);
			}


			public long Attributes { get { return m_config.GetLong("@att", 0L); } }

			public string XPath { get { return m_xpath; } }

			public XmlNode GetConfig()
			{
				return m_config.Node;
			}

			#region HAL - Device

			#region Initialization...

			/// <summary>
			/// Lifecycle calls are empty because there is no local device handle to open, refresh
			/// or pause.
			/// </summary>
			public void Init(string xpath)
			{ }

			public void Open()
			{ }

			public void Close()
			{ }

			public void Refresh()
			{ }

			public void Update()
			{ }

			public void Pause()
			{ }

			public void Resume()
			{ }

			#endregion

			public string Id { get { return m_name; } }

			public string Name { get { return m_name; } }

			public string Uid { get { return m_uid; } }

			public string Description { get { return m_config.GetString("@desc", string.Empty); } }

			public string Brand { get { return m_config.GetString("@brand", "win32"); } }

			public string Driver { get { return m_config.GetString("@driver", string.Empty); } }

			public Version DriverVersion
			{
				get
				{
					var ver = m_config.GetString("@version", null);
					// A missing version gives null; a malformed one makes the Version constructor
					// throw.
					return !string.IsNullOrEmpty(ver) ? new Version(ver) : null;
				}
			}

			public DateTime DriverDate { get { return m_config.GetDate("@date", DateTime.MinValue); } }

			/// <summary>ID du pilote sous forme de chaîne de caractères de type PnP qui doit correspondre au champ DeviceID d'un périphérique.</summary>
			public string PnpHardwareId { get { return m_config.GetString("@hardware-id", null); } }

			/// <summary>URL du fichier INF du pilote sur le support d'installation.</summary>
			public string DriverOemUrl { get { return null; } }

			public string Location { get { return m_config.GetString("@location", string.Empty); } }

			public double AveragePPM { get { return 0; } }

			/// <summary>
			/// Missing capability attributes default to not color, duplex capable and large-format
			/// capable.
			/// </summary>
			public bool? IsColorCapable { get { return m_config.GetBoolean("@color", false); } }

			public bool? IsDuplexCapable { get { return m_config.GetBoolean("@duplex", true); } }

			public bool? IsLargeCapable { get { return m_config.GetBoolean("@large", true); } }

			public bool? IsEMF { get { return null; } }

			public bool? IsCSR { get { return null; } }

			/// <summary>
			/// Reports true or null, never false, so an unmatched brand and driver leaves the
			/// capability unknown.
			/// </summary>
			public bool? IsMfp { get { return ListManager.IsMfpDevice(this.Brand, this.Driver) ? true : null; } }

			public bool? IsPlotter { get { return ListManager.IsPlotterDevice(this.Brand, this.Driver) ? true : null; } }

			/// <summary>Always null</summary>
			public string SpoolPath { get { return null; } }

			public bool IsShared { get { return !string.IsNullOrEmpty(ShareName); } }

			public string ShareName { get { return m_config.GetString("@sharename", null); } }

			public string SharePath
			{
				get
				{
					var share = this.ShareName;
					// Forms a UNC path from the queue name, e.g. queue "PC01" with share "Laser"
					// gives \\PC01\Laser; null when not shared.
					return string.IsNullOrEmpty(share) ? null : @"\\" + m_queue.Name + @"\" + share;
				}
			}

			public string DriverMonitor { get { return m_config.GetString("@drvmon", null); } }

			public string PrintProcessor { get { return m_config.GetString("@proc", null); } }

			public string Port { get { return m_config.GetString("@port", string.Empty); } }

			public DevicePortType PortType { get { return m_config.GetEnum("@porttype", DevicePortType.UNKNOWN); } }

			/// <summary>Always null</summary>
			public string SeparatorFile { get { return null; } }

			/// <summary>Always null (for now...)</summary>
			public PortInfo GetPortInfos()
			{
				return null;
			}

			public string PrintingSystem { get { return "REMOTE"; } }

			public int Jobs => 0;

			public long Priority => 0;

			/// <summary>Always false</summary>
			public bool IsRunning { get { return false; } }

			/// <summary>Always false</summary>
			public bool CanReprint { get { return false; } }

			/// <summary>Always true</summary>
			public bool IsRemote { get { return true; } }

			/// <summary>Always 'true'</summary>
			public bool IsOpened
			{
				get { return true; }
			}

			public bool IsValid { get { return true; } }

			public bool IsHidden { get { return false; } }

			public bool IsMissing { get { return false; } }

			/// <summary>
			/// The device itself always reports Disabled; the meaningful status is the queue-level
			/// one computed by RemoteQueue.
			/// </summary>
			public HALDeviceStatus Status { get { return HALDeviceStatus.Disabled; } }

			public HALDeviceStatus CurrentStatus
			{
				get { return HALDeviceStatus.Disabled; }
			}

			public string GetStatusMessage(WmlLanguagePack wmlPack)
			{
				return null;
			}

			public string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
			{
				return null;
			}

			public bool IsPaused { get { return false; } }

			public bool IsTonerOut { get { return false; } }

			public bool IsTonerLow { get { return false; } }

			public bool IsPaperOut { get { return false; } }

			public bool IsPaperLow { get { return false; } }

			public bool IsDoorOpen { get { return false; } }

			public bool IsPaperJam { get { return false; } }

			public bool IsBusy { get { return false; } }

			/// <summary>Not supported</summary>
			public void SyncStatus(IHALDevice device, HALDeviceStatus value)
			{
				throw new NotSupportedException();
			}

			/// <summary>Not supported</summary>
			public void ForceStatus(HALDeviceStatus value)
			{
				throw new NotSupportedException();
			}

			public bool CanUpdateDescription { get { return false; } }

			public bool UpdateDescription(string newDescription, string newLocation)
			{
				throw new NotSupportedException();
			}

			/// <summary>Does nothing</summary>
			public void ReadConfig()
			{
			}

			public void StartMonitor(string xpath, bool shadow, ISnmpConfig config)
			{
				throw new NotSupportedException();
			}

			public void StopMonitor(bool wait)
			{
				throw new NotSupportedException();
			}

			public IHALMonitor AuxMonitor { get { return null; } }

			public void RebootAuxMonitor(bool razConfig, ISnmpConfig config)
			{
			}

			#region Events

			/// <summary>
			/// Event properties return null and reject subscription with NotSupportedException,
			/// since no local spooler raises these events.
			/// </summary>
			public PrinterStatusChangedEventHandler PrinterStatusChanged
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public PrinterConfigurationChangedEventHandler PrinterConfigurationChanged
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public JobStatusChangedEventHandler JobStatusChanged
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public JobPropertyChangedEventHandler JobPropertyChanged
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public SpoolerCrashedEventHandler SpoolerCrashed
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public PrinterSuppliesChangedEventHandler PrinterSuppliesChanged
			{
				get { return null; }
				set { throw new NotSupportedException(); }
			}

			public void NotifyStatusEvent(object sender, PrinterEventArgs e)
			{
			}

			public void NotifySuppliesEvent(object sender, PrinterSuppliesEventArgs e)
			{
			}

			#endregion

			/// <summary>
			/// Job operations either throw NotSupportedException or return null or do nothing,
			/// since no jobs are held locally for a remote printer.
			/// </summary>
			IHALJob IHALDevice.RespawnJob(IHALArchive archive, string xml)
			{
				throw new NotSupportedException();
			}

			IHALJob IHALDevice.MoveJob(IHALJob job)
			{
				throw new NotSupportedException();
			}

			void IHALDevice.SyncConfig(IHALDevice device)
			{
				throw new NotSupportedException();
			}

			IHALJob[] IHALDevice.EnumJobs()
			{
				return null;
			}

			void IHALDevice.NukeAllJobs()
			{
			}

			IHALJob IHALDevice.CloneJob(IHALJob job)
			{
				throw new NotSupportedException();
			}

			IHALJob IHALDevice.GetJob(string id)
			{
				return null;
			}

			#endregion IHALDevice Members


			#region Monitoring Status...

			internal bool UpdateMonitoringStatus(XmlNode node)
			{
				if (node == null) return false;
				if (node.Name != "device") throw new ArgumentException("Invalid XML node (not a device)", nameof(node));
				if (KTL.GetAttribute(node, "name", null) != m_name) throw new ArgumentException("Invalid XML node (name mismatch)", nameof(node));

				if (m_configStatus.Exists)
				{
					var devNodeOld = m_configStatus.Node;
					if (devNodeOld.OuterXml != node.OuterXml)
					{ // remplace le node

						var pOld = devNodeOld.ParentNode;
						// ImportNode is needed because the incoming node belongs to another
						// XmlDocument; m_configStatus is then refreshed via Update.
						pOld.ReplaceChild(pOld.OwnerDocument.ImportNode(node, true), devNodeOld);
						m_configStatus.Update();
						return true;
					}
					else
					{ // inchangé

						return false;
					}
				}
				else
				{
					var pNew = Config.GetOrCreateNode(m_queue.XPath + "/status/devices");
					pNew.AppendChild(pNew.OwnerDocument.ImportNode(node, true));
					m_configStatus.Update();
					return true;
				}
			}

			public bool IsMonitored { get { return m_configStatus.Exists; } }

			/// <summary>
			/// Driver fields always come from the profile. The brand comes from the monitoring data
			/// when present, else from the profile, while model, serial and firmware only come from
			/// monitoring data.
			/// </summary>
			public void FillQueueMetaData(HALQueueMetaData meta)
			{
				meta.Driver = this.Driver;
				meta.DriverVersion = this.DriverVersion;
				meta.DriverDate = this.DriverDate;
				meta.PnpHardwareId = this.PnpHardwareId;

				// online meta
				var node = m_configStatus.SelectSingleNode("monitoring");
				if (node == null)
				{ // non monitoré
					meta.Brand = this.Brand;
					return;
				}

				meta.Brand = KTL.GetAttribute(node, "brand", null) ?? this.Brand;
				meta.Model = KTL.GetAttribute(node, "model", null);
				// ajouter ici les champs meta qui peuvent venir d'un agent remote avec SNMP ...
				meta.SerialNumber = KTL.GetAttribute(node, "serial", null);
				meta.Firmware = KTL.GetAttribute(node, "firmware", null);
			}

			public void FillQueuesCounters(HALQueuesCounters hsc)
			{
				// device non encore monitoré ?
				if (!this.IsMonitored)
					return;

				// online status
				var node = m_configStatus.SelectSingleNode("monitoring");
				if (node == null)
					return;

				hsc.HasSnmp = true;
				// Total sheets come from counters/@totalsheets, with -1 when absent.
				hsc.CounterTotal = KTL.GetTagInt(node, "counters/@totalsheets", -1);

				// Recupére les consommables depuis le XML
				foreach (XmlNode supply in node.SelectNodes("supplies/supply"))
				{
					// Supplies with a missing or negative index are skipped.
					int supplyIndex = KTL.GetAttributeInt(supply, "index", -1);
					if (supplyIndex >= 0)
					{

						short supplyValue = (short)KTL.GetAttributeInt(supply, "level", -1);
						// Levels are clamped to the -1..100 range: 150 becomes 100, -5 becomes -1,
						// and a missing level stays -1.
						if (supplyValue > 100)
						{
							supplyValue = 100;
						}
						else if (supplyValue < -1)
						{
							supplyValue = -1;
						}

						// The index is matched against SupplyLevel values; unmatched indexes are
						// ignored, and a repeated index overwrites the earlier value.
						switch (supplyIndex)
						{
							case (int)SupplyLevel.TonerBlack: hsc.SupplyTonerBlack = supplyValue; break;
							case (int)SupplyLevel.TonerCyan: hsc.SupplyTonerCyan = supplyValue; break;
							case (int)SupplyLevel.TonerMagenta: hsc.SupplyTonerMagenta = supplyValue; break;
							case (int)SupplyLevel.TonerYellow: hsc.SupplyTonerYellow = supplyValue; break;
							case (int)SupplyLevel.DrumBlack: hsc.SupplyDrumBlack = supplyValue; break;
							case (int)SupplyLevel.DrumCyan: hsc.SupplyDrumCyan = supplyValue; break;
							case (int)SupplyLevel.DrumMagenta: hsc.SupplyDrumMagenta = supplyValue; break;
							case (int)SupplyLevel.DrumYellow: hsc.SupplyDrumYellow = supplyValue; break;
							case (int)SupplyLevel.Fuser: hsc.SupplyFuser = supplyValue; break;
							case (int)SupplyLevel.Transfer: hsc.SupplyTransfer = supplyValue; break;
							case (int)SupplyLevel.Wasteuse: hsc.SupplyWaste = supplyValue; break;
							case (int)SupplyLevel.Staples: hsc.SupplyStaples = supplyValue; break;
						}
					}
				}
			}

			#endregion
		}

	}
}
