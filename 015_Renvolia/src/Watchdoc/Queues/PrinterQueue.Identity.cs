/*
 * Holds a print queue's identity, its config migrations, its lifecycle and its replication
 * metadata. Most read-only properties compute once from the queue's config node (m_config) and
 * keep the result in m_cache; only the setters of Location, GeoSiteId and Description update
 * config and cache together. The migration helpers rewrite old XML layouts in place: netpod
 * settings move into a separate instance profile, and redirect targets become sources or
 * fallbacks. Startup runs Init (which runs the OnInitializing hook and syncs config to the
 * cluster) and then WarmBootCore, while StartMonitor and Shutdown use ShouldBeRestarted to mark a
 * queue for restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Xml;
using Renvolia.SpoolEditing;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;

using ConfigNode = Renvolia.Configuration.ConfigNode;

namespace Renvolia.Watchdoc.Queues
{
	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
	{
		/// <summary>
		/// Moves the netpod settings stored on this queue into a separate "WesCopicode" instance
		/// and points the queue at it through "netpod/netpod-profile".
		/// </summary>
		private void MigrateCustomNetpodConfig()
		{
			// Derives the candidate profile id from a hash of the lowercased queue id, written as
			// 8 hex digits after "netpod_".
			string profileId = "netpod_" + Id.ToLowerInvariant().GetHashCode().ToString("X8");
			if (Context.Instances.GetInstanceNode(profileId) != null)
			{ // try with another id...
				// When the base id is already taken, tries the suffixes "_1" through "_19" and
				// keeps the first free one; if all are taken, profileId stays the base id.
				for (int i = 1; i < 20; i++)
				{
					string tryid = profileId + "_" + i;
					if (Context.Instances.GetInstanceNode(tryid) == null)
					{
						profileId = tryid;
						break;
					}
				}
			}

			var profile = Context.Instances.GetNetPodInstance(profileId);

			// A new instance is built only when no netpod instance exists under the chosen id, so
			// the old netpod keys are removed only on that path.
			if (profile == null)
			{ // create the instance !

				var sb = new StringBuilder();
				sb.Append("<instance id=\"").Append(profileId).Append("\" type=\"WesCopicode\">\r\n");
				sb.Append("\t<instance-name>").Append("Migrated profile (" + Id + ")").Append("</instance-name>\r\n");
				// The box-proxy flag picks the device type: CAPSERVICE when set, COPICODEIP
				// otherwise.
				string value = m_config.GetBoolean("netpod/box-proxy", false) ? "CAPSERVICE" : "COPICODEIP";
				sb.Append("\t<device-type>" + value + "</device-type>\r\n");
				sb.Append("\t<printer-type>MFP_GENERIC</printer-type>\r\n");
				sb.Append("\t<auth-mode>KEY</auth-mode>\r\n");
				sb.Append("\t<auth-type>LOGINPWD</auth-type>\r\n");
				sb.Append("\t<session-mode>UNBLOCKALL_THEN_COPY</session-mode>\r\n");
				sb.Append("\t<card-stop>true</card-stop>\r\n");
				sb.Append("\t<timeout><session>60</session><key>30</key><page>3</page></timeout>\r\n");

				value = m_config.GetString("netpod/domain", null);
				// Optional string settings are written only when non-empty, and are XML-encoded so
				// that markup characters in config values cannot break the generated instance
				// document.
				if (!string.IsNullOrEmpty(value)) XmlEncoder.AppendXmlEncoded(sb.Append("\t<domain>"), value).Append("</domain>\r\n");

				sb.Append("\t<checkout>\r\n");

				value = m_config.GetString("netpod/copy-default-pricing", null);
				if (!string.IsNullOrEmpty(value)) XmlEncoder.AppendXmlEncoded(sb.Append("\t\t<copy-default-pricing>"), value).Append("</copy-default-pricing>\r\n");

				value = m_config.GetString("netpod/pmv-code", null);
				if (!string.IsNullOrEmpty(value)) XmlEncoder.AppendXmlEncoded(sb.Append("\t\t<pmv-code>"), value).Append("</pmv-code>\r\n");

				value = m_config.GetString("netpod/pmv-print-code", null);
				if (!string.IsNullOrEmpty(value)) XmlEncoder.AppendXmlEncoded(sb.Append("\t\t<pmv-print-code>"), value).Append("</pmv-print-code>\r\n");

				sb.Append("\t</checkout>\r\n");

				sb.Append("</instance>\r\n");

				Context.Instances.CreateNewInstance(sb.ToString());
				// The instance is read back after creation so that the profile id stored below
				// comes from the created instance.
				profile = Context.Instances.GetNetPodInstance(profileId);

				//remove old configs
				m_config.RemoveNode("netpod/box-proxy");
				m_config.RemoveNode("netpod/allow-copy");
				m_config.RemoveNode("netpod/allow-print");
				m_config.RemoveNode("netpod/domain");
				m_config.RemoveNode("netpod/copy-default-pricing");
				m_config.RemoveNode("netpod/pmv-code");
				m_config.RemoveNode("netpod/pmv-print-code");
			}

			//update queueconfig
			m_config.SetString("netpod/netpod-profile", profile.Id);
			// The logged name is the chosen profileId.
			Sioux.Warning("The custom NetPOD configuration on queue '" + Id + "' has been migrated to a new custom profile '" + profileId + "'");
		}

		/// <summary>
		/// Turns the old boolean "force-spool-domain-enabled" into the value "FORCE" of
		/// "use-spool-domain"; the old flag is removed in every case, so a false flag leaves
		/// "use-spool-domain" untouched.
		/// </summary>
		private void MigrateForceSpoolDomain()
		{
			if (m_configAnalysis.GetBoolean("force-spool-domain-enabled", false)) m_configAnalysis.SetString("use-spool-domain", "FORCE");
			m_configAnalysis.RemoveNode("force-spool-domain-enabled");
		}

		/// <summary>
		/// Rewrites the redirect sources of one queue XML node: the queue id moves from an
		/// attribute into the element text, and donotusegroup becomes an attribute of
		/// &lt;sources&gt;.
		/// </summary>
		private void MigrateRedirectSourcesToNewFormat(XmlNode nodeQueue)
		{
			Sioux.Info("Migrating redirection sources to new format for " + Id);

			// /groups/group/redirect/sources/source : queue and enabled attributes removed, and <queue>abc</queue> converted to a content on the same node instead
			foreach (XmlElement nodeSource in nodeQueue.SelectNodes("redirect/sources/source[@queue]").Cast<XmlElement>().ToList())
			{
				// The nodes are copied into a list before the loop because the loop removes some
				// of them; a source whose queue attribute is empty is dropped.
				var queueSource = KTL.GetAttribute(nodeSource, "queue", "");
				if (!string.IsNullOrEmpty(queueSource))
				{
					nodeSource.RemoveAttribute("queue");
					nodeSource.RemoveAttribute("enabled");
					nodeSource.InnerText = queueSource;
				}
				else
				{
					nodeSource.ParentNode.RemoveChild(nodeSource);
				}
			}

			// /groups/group/redirect/sources/donotusegroup moved as attribute of <sources do-not-use-group="abc" />
			var nodeDonotUseGroup = nodeQueue.SelectSingleNode("redirect/sources/donotusegroup");
			if (nodeDonotUseGroup != null)
			{
				// The do-not-use-group attribute takes the old element's text, after which the old
				// element is removed so the migration does not run a second time.
				KTL.SetAttribute(nodeQueue.SelectSingleNode("redirect/sources"), "do-not-use-group", nodeDonotUseGroup.InnerText);
				nodeDonotUseGroup.ParentNode.RemoveChild(nodeDonotUseGroup);
			}
		}

		/// <summary>
		/// Reverses each enabled redirect target into the new model: the target queue lists this
		/// queue as a source, or this queue gets a fallback entry; the old targets section is
		/// removed afterwards.
		/// </summary>
		private void MigrateRedirectTargetsToSources(XmlNode nodeQueue)
		{
			foreach (XmlNode nodeTarget in nodeQueue.SelectNodes("redirect/targets/target"))
			{
				var enabled = KTL.GetAttributeBool(nodeTarget, "enabled", true);
				// Targets that are disabled or have no queue attribute are skipped and are lost
				// when the targets section is removed.
				if (!enabled) continue;

				var queueTarget = KTL.GetAttribute(nodeTarget, "queue", null);
				if (string.IsNullOrEmpty(queueTarget)) continue;

				// The id is checked before it is placed into XPath strings below.
				KTL.CheckIsValidXmlId(queueTarget);

				// The first character chooses the target kind: '#' is a job pool (never remapped),
				// '@' is a group, and anything else is a queue id.
				switch (queueTarget[0])
				{
					case '#':
					{
						Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because job pools are not valid as targets! You may need to reconfigure the device manually!");
						break;
					}
					case '@':
					{
						var group = Context.GetGroup(queueTarget.Substring(1), false);
						if (group == null)
						{
							// Only virtual queues are added as sources of a group. A universal
							// queue is left unchanged, and a physical queue logs an error.
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because this group was not found on this server! You may need to reconfigure '" + Id + "' as a source of group '" + (queueTarget.Substring(1)) + "' manually!");
						}
						else if (IsVirtualQueue)
						{
							var nodeConfig = group.ConfigNode;
							// Checks for an existing source with this id so that repeated
							// migration does not add the queue twice.
							if (nodeConfig.SelectSingleNode("redirect/sources/source[.=\"" + Id + "\"]") != null)
							{
								Sioux.Warning("Ignoring remapping of redirection target '" + queueTarget + "' of queue '" + Id + "', because it is already registered as a source of this group!");
							}
							else
							{
								nodeConfig = group.ConfigNode;
								// The source element is created under redirect/sources in the
								// group config.
								var nodeSource = nodeConfig.CreateNode("redirect/sources", "source");
								nodeSource.InnerText = this.Id;
							}
						}
						else if (IsUniversalQueue)
						{
							// a Universal Queue CAN target groups
						}
						else
						{
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because the source '" + Id + "' is a Physical Queue, and only Virtual Queues can target groups! Either convert this source into a Virtual Queue, or update the configuration manually!");
						}
						break;
					}
					default:
					{
						// Looks up the target queue's raw config, because the target queue object
						// may not exist yet at migration time.
						var nodeTargetQueue = Context.ConfigQueues.GetConfigNode("queue[@id=\"" + queueTarget + "\"]");
						if (!nodeTargetQueue.Exists)
						{
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because this queue was not found on this server! You may need to reconfigure '" + Id + "' as a source of '" + queueTarget + "' manually!");
						}
						else if (!Enum.TryParse(nodeTargetQueue.GetString("queue-type"), true, out HAL.QueueType type))
						{
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because its type could not be figured out! Please that the 'queue-type' field is present and valid!");
						}
						else if (type == HAL.QueueType.Virtual)
						{
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because it is a Virtual Queue and it cannot use '" + Id + "' as a source!");
						}
						else if (type == HAL.QueueType.Universal)
						{
							Sioux.Error("Cannot remap redirection target '" + queueTarget + "' because it is a Universal Queue and it cannot use '" + Id + "' as a source!");
						}
						else if (IsVirtualQueue)
						{
							if (nodeTargetQueue.SelectSingleNode("redirect/sources/source[.=\"" + Id + "\"]") != null)
							{
								Sioux.Warning("Ignoring remapping of redirection target '" + queueTarget + "' of queue '" + Id + "', because it is already registered as a source of this queue!");
							}
							else
							{
								var nodeSources = nodeTargetQueue.GetOrCreateConfigNode("redirect/sources");
								var nodeSource = nodeSources.CreateNode("source");
								nodeSource.InnerText = this.Id;
								var queue = Context.GetQueue(queueTarget, false);
								// The target queue's cached state is cleared so that the new
								// source is picked up; the null-conditional allows the queue to be
								// missing.
								queue?.ResetInternalCache();
							}
						}
						else if (IsUniversalQueue)
						{ // a Universal Queue .. can only use fallback redir ?
						}
						else
						{
							// A physical source pointing at a physical queue becomes a fallback
							// entry in this queue's own config.
							var nodeFallbacks = m_config.GetOrCreateConfigNode("redirect/fallbacks");
							var nodeFallback = nodeFallbacks.CreateNode("fallback");
							nodeFallback.InnerText = queueTarget;
						}

						break;
					}
				}
			}

			// finally remove the old section
			var nodeTargets = nodeQueue.SelectSingleNode("redirect/targets");
			// Removed after the loop so that the loop walks the full list of targets.
			nodeTargets?.ParentNode?.RemoveChild(nodeTargets);
		}

		/// <summary>Called once to initiate following cold boot</summary>
		public void Init()
		{
			// A non-None DisabledReason forces the queue off before the initialization hook runs.
			if (DisabledReason != QueueDisabledReason.None) m_isEnabled = false;

			OnInitializing();

			SynchConfigWithDatabase();

			// Logs only in profile mode, only for enabled queues, and never for UseGroup queues.
			if (Sioux.IsProfile && IsEnabled && Type != HAL.QueueType.UseGroup)
			{
				Sioux.Verbose("Queue '" + Name + "' enabled");
			}
		}

		internal void SynchConfigWithDatabase()
		{
			// Reports the local config to the cluster config updater, if one exists, so that the
			// database copy follows the local one.
			Context.ClusterManager.ConfigUpdater?.LocalConfigChanged(this);
		}

		/// <summary>
		/// Starts the monitors only for enabled queues. A failure does not propagate: it sets
		/// ShouldBeRestarted so a later access can retry.
		/// </summary>
		protected void StartMonitor()
		{
			if (!IsEnabled) return;

			try
			{
				ShouldBeRestarted = false;
				StartMonitorCore();
			}
			catch (Exception e)
			{
				ShouldBeRestarted = true;
				// While the process is terminating, a failure is logged only as a warning and the
				// queue is not locked.
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					Sioux.Fatal("Failed to Start Monitors for queue " + Id + " ('" + Name + "')", e);
					OnPrinterError(this.Input, HAL.HALDeviceStatus.Locked);
				}
				else
				{
					Sioux.Warning("Failed to Start Monitors for queue " + Id + " ('" + Name + "'): [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		/// <summary>Performs a full cache warmup, or only the configuration part</summary>
		/// <param name="init">If true, do a full warmup, if false, only do the config part</param>
		/// <param name="forceInline">If the warmup cannot complete in a timely fashion (less than ~5s), don't do it in the background and block the current thread</param>
		public void WarmBoot(bool init, bool forceInline = false)
		{
			// A full warmup first clears the pending job tickets of physical, virtual and
			// universal queues and then re-runs Init; a config-only warmup skips both and goes
			// straight to WarmBootCore.
			if (init)
			{
				if (this.IsPhysicalQueue || this.IsVirtualQueue || this.IsUniversalQueue)
				   Context.ClusterManager.JobTicketManager?.ClearQueueJobs(Id, "warmboot");
				Init();
			}

			WarmBootCore(init, forceInline);
		}

		public void InitiateShutdown(bool batched = false)
		{
			try
			{
				// Non-fatal errors are swallowed. They are logged only when the computer is not
				// shutting down and the error is not ObjectDisposedException, since disposal is
				// expected while stopping.
				InitiateShutdownCore(batched);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (!HardwareInfo.ComputerShutdownStarted && !(e is ObjectDisposedException))
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to initiate shutdown for queue " + Id + " ('" + Name + "'): [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		public void Shutdown(bool batched = false)
		{
			try
			{
				// The flag is cleared before stopping so that a deliberate shutdown is not treated
				// as a failed queue needing restart.
				ShouldBeRestarted = false;
				ShutdownCore(batched);
				// Clears cached values after the core shutdown so a later restart reads fresh
				// config.
				ResetInternalCache();
				// Batched shutdowns skip the per-queue debug line.
				if (!batched && Sioux.IsDebug) Sioux.Debug("Queue '" + Name + "' (" + Id + ") has been stopped.");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (!HardwareInfo.ComputerShutdownStarted && !(e is ObjectDisposedException))
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to initiate shutdown for queue " + Id + " ('" + Name + "')");
				}
			}
		}

		/// <summary>Should be restarted at next access ?</summary>
		public bool ShouldBeRestarted
		{
			get { return m_shouldBeRestarted; }
			internal set { m_shouldBeRestarted = value; }
		}

		#region IReplicableItem Members

		public string ItemType => "queue";

		public string ItemGUID => m_guid;

		public long ItemVersion
		{
			// Read from the "@item-version" attribute on first access and kept in m_cache; 0 when
			// the attribute is absent.
			get => m_cache.ItemVersion ?? (m_cache.ItemVersion = ComputeItemVersion()).Value;
		}

		protected virtual long ComputeItemVersion() => m_config.GetLong("@item-version", 0L);

		public string ItemLocalId => m_id;

		public DateTime ItemLastModified
		{
			// DateTime.MinValue stands for a missing "@item-modified" attribute.
			get => m_cache.ItemLastModified ?? (m_cache.ItemLastModified = ComputeItemLastModified()).Value;
		}

		protected virtual DateTime ComputeItemLastModified() => m_config.GetDate("@item-modified", DateTime.MinValue);

		public DateTime ItemLastModifiedUtc
		{
			get => m_cache.ItemLastModifiedUtc ?? (m_cache.ItemLastModifiedUtc = ComputeItemLastModifiedUtc()).Value;
		}

		protected virtual DateTime ComputeItemLastModifiedUtc() => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		public string ItemEtag
		{
			// An absent etag is cached as the empty string, which the null check treats as already
			// computed.
			get => m_cache.ItemEtag ?? (m_cache.ItemEtag = ComputeItemEtag());
		}

		protected virtual string ComputeItemEtag() => m_config.GetString("@item-etag", string.Empty);

		public virtual bool ItemScopeIsLocal => false;

		public virtual string ItemOwner => m_config.GetString("@item-owner", null);

		/// <summary>
		/// Replicates the whole queue config node as XML text.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			return m_config.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			return null;
		}

		#endregion

		public string Id => m_id;

		public string XPath => m_xpath;

		public ConfigNode ConfigNode => m_config;

		/// <summary>
		/// Falls back to the queue id when "queue-name" is not set.
		/// </summary>
		public string Name => m_cache.Name ?? (m_cache.Name = m_config.GetString("queue-name", Id));

		/// <summary>
		/// Queues without "queue-group" belong to the group "default".
		/// </summary>
		public string GroupId => m_cache.GroupId ?? (m_cache.GroupId = m_config.GetString("queue-group", "default"));

		IPrinterGroup IPrinterQueue.Group => Group;
	 
		/// <summary>
		/// Not cached: the group is looked up by id on every access and may be null.
		/// </summary>
		public PrinterQueueGroup Group => Context.GetGroup(GroupId, false);

		/// <summary>
		/// The queue's own "nb-users-config/nb-users" wins; otherwise the group's value is used.
		/// </summary>
		public int NbUser => m_config.GetInt("nb-users-config/nb-users") ?? Group.NbUser;

		public virtual string ServerId => Context.Server?.Id;

		IWatchdocServer IPrinterQueue.Server => Context.Server;

		public WatchdocServer Server => Context.Server;

		public FinishingEditor FinishingEditor { get; private set; }

		public ConcurrentDictionary<FinishingType, FinishingTemplateBase> FinishingTemplates { get; private set; }

		#region Identicode

		/// <summary>
		/// The value is computed once under a lock on the queue and then cached.
		/// </summary>
		public long Identicode => m_cache.Identicode ?? (m_cache.Identicode = ComputeIdenticode()).Value;

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual long ComputeIdenticode()
		{
			lock (this)
			{
				var val = m_config.GetString("assets/identicode", null);

				long id;

				if (string.IsNullOrWhiteSpace(val))
				{ // not initialized, with need to initialize it
					// A generated value is stored as "h:<number>" and saved later, so the next
					// call takes the parse branch and returns the same id.
					id = Fnv1Hash32.FromString("queue:" + m_guid);
					m_config.SetString("assets/identicode", "h:" + id.ToString(CultureInfo.InvariantCulture));
					Config.SaveLater();
					return id;
				}

				if (val == "$RND")
				{ // random identicode
					id = Fnv1Hash32.FromString(Guid.NewGuid().ToString(), false);
					m_config.SetString("assets/identicode", "h:" + id.ToString(CultureInfo.InvariantCulture));
					Config.SaveLater();
					return id;
				}

				// The prefix is stripped ignoring case. For example, "h:12345" parses to 12345.
				if (val.StartsWith("h:", StringComparison.OrdinalIgnoreCase)) val = val.Substring(2);

				if (long.TryParse(val, out id)) return id;

				// Non-numeric text is hashed with the FNV-1a variant, so a chosen label maps to a
				// stable number.
				id = Fnv1aHash32.FromString(val, false);
				return id;
			}
		}

		#endregion

		/// <summary>Does this queue contains jobs ?</summary>
		/// <returns>True if the queue exposes a job table to clients</returns>
		public virtual bool HasJobs => false;

		/// <summary>Does this queue contains a status table ?</summary>
		/// <returns>True if the queue exposes a status table to clients</returns>
		public virtual bool HasStatus => false;

		/// <summary>Does this queue contains a supply table ?</summary>
		public virtual bool HasSupplies => false;

		/// <summary>Does this queue contains an history table ?</summary>
		public virtual bool HasHistory => false;

		/// <summary>Gets the current status of this printer queue</summary>
		public virtual HALDeviceStatus Status
		{
			// Locked takes precedence over Paused; neither means Ready.
			get
			{
				if (IsLocked) return HALDeviceStatus.Locked;
				if (IsPaused) return HALDeviceStatus.Paused;
				return HALDeviceStatus.Ready;
			}
		}

		/// <summary>Returns the status in message format</summary>
		/// <returns>string describing a wml URI that contains the queue message</returns>
		public virtual string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return null;
		}

		/// <summary>Returns the extended error message</summary>
		public virtual string GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return null;
		}

		/// <summary>Returns the type of the queue</summary>
		public QueueType Type => m_type;

		/// <summary>Returns the type of the queue WITHOUT inheriting the group's type</summary>
		/// <remarks>If the type is "default" it will return the queue's real type, not the group's</remarks>
		public QueueType OriginalQueueType
		{
			// Unlike Type, this never reports the group's type unless the config itself says
			// Inherited.
			get => m_cache.OriginalQueueType ?? (m_cache.OriginalQueueType = ComputeOriginalQueueType()).Value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual QueueType ComputeOriginalQueueType()
		{
			lock (this)
			{
				// Defaults to m_type when "original-queue-type" is missing.
				var val = m_config.GetEnum("original-queue-type", m_type);
				if (val == QueueType.Inherited)
				{
					// An inherited type with no group resolves to Invalid.
					return (Group?.Type).GetValueOrDefault(QueueType.Invalid);
				}

				return val;
			}
		}

		#region Queue Location...

		/// <summary>Nom de l'emplacement</summary>
		public string Location
		{
			// Cached once; the internal setter keeps the cache and "queue-location" in step.
			get => m_cache.Location ?? (m_cache.Location = ComputeCachedLocation());
			internal set
			{
				// A blank value removes the stored location instead of saving whitespace.
				if (!string.IsNullOrWhiteSpace(value))
				{
					value = value.Trim();
					// set the config value
					m_config.SetString("queue-location", value);
					// updates the cache
					m_cache.Location = value;
				}
				else
				{
					m_config.SetString("queue-location", null);
					m_cache.Location = null;
				}
			}
		}

		public string Locations
		{
			// Lists the names of the geosite and its parents, joined with "/", stopping at the
			// root, whose name is left out. For example, site C under B under A under the root
			// gives "A/B/C". A queue whose geosite is the root itself gets null.
			get
			{
				// no geosite, then use the location
				var geosite = GeoSite;
				if (geosite == null) return Location;

				// we are inside a geosite tree
				string locations = null;
				while (geosite != null && !geosite.IsRoot)
				{
					locations = (locations == null) ? geosite.Name : geosite.Name + "/" + locations;
					geosite = geosite.Parent;
				}
				return locations;
			}
		}

		/// <summary>Computes the queue location</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string ComputeCachedLocation()
		{
			// Combines the stored location with the geosite path according to
			// "queue-location-mode".
			string location = m_config.GetString("queue-location", string.Empty);

			const string UNDEFINED = "";

			string locationMode = m_config.GetString("queue-location-mode", string.Empty);
			// A missing mode is saved as "group", so later reads see an explicit value.
			if (locationMode == string.Empty)
			{
				locationMode = "group";
				m_config.SetString("queue-location-mode", "group");
			}

			// "group" takes the group's mode, falling back to "server"; "server" then becomes the
			// undefined case, which returns the raw location.
			if (locationMode == "group") locationMode = Group?.ConfigNode.GetString("queue-location-mode", null) ?? "server";
			if (locationMode == "server") locationMode = UNDEFINED;

			switch (locationMode)
			{
				case UNDEFINED:
				{
					return location;
				}

				// In geosite mode the site path comes first. For example, site path "France /
				// Paris" and location "Floor 2" give "France / Paris / Floor 2"; with no geosite
				// the result is empty.
				case "geosite":
				{
					var site = GeoSite;
					if (site == null) return string.Empty;

					string siteName = ComputeRecursiveSiteName(site);
					if (string.IsNullOrWhiteSpace(siteName)) return location;

					if (string.IsNullOrWhiteSpace(location)) return siteName;

					return siteName + " / " + location;
				}

				//"override":
				default:
				{
					return location;
				}
			}

			// Builds the label path from the last entry of PathToRoot backwards, stopping after a
			// Company, Country or system site. The list is then reversed so the broadest site
			// comes first. A site without a parent gives just its own label or name.
			string ComputeRecursiveSiteName(GeoSite site)
			{
				if (site.ParentSite == null) return site.Label ?? site.Name;

				var names = new List<string>();
				for (int i = site.PathToRoot.Length - 1; i >= 0; i--)
				{
					var current = site.PathToRoot[i];
					names.Add(current.Label ?? current.Name);
					if (current.Type == GeoSiteType.Company || current.Type == GeoSiteType.Country || current.IsSystem) break;
				}
				names.Reverse();
				return string.Join(" / ", names);
			}
		}

		#endregion

		#region Sites...

		/// <summary>GeoSite identifier owning this queue.</summary>
		/// <remarks>If this is a virtual queue, it will return the geosite of its first physical target</remarks>
		public string GeoSiteId
		{
			// Cached after the first resolution; the setter writes the config and the cache
			// together.
			get => m_cache.Geosite ?? (m_cache.Geosite = ComputeGeoSite());
			internal set
			{
				m_config.SetString("geosite-id", value);
				m_cache.Geosite = value;
			}
		}

		/// <summary>Contained GeoSite object.</summary>
		public GeoSite GeoSite => Context.GeoSitesManager.IsReady ? Context.GeoSitesManager.GetGeoSite(this.GeoSiteId, false) : null;

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual string ComputeGeoSite()
		{
			// Resolves "geosite-id". "$auto" is chosen automatically: universal queues get "/",
			// and other queues get a unique IP-range match or else the group's geosite. Unknown
			// ids go through the manager's migration map, and anything still unresolved gives
			// "$unknown".
			string geoSiteId = m_config.GetString("geosite-id", "$auto");

			if (geoSiteId == "$auto")
			{
				// At least for the very first time, ask for an automatic choice.
				bool canFlush = false;

				if (IsUniversalQueue)
				{
					geoSiteId = "/";
					canFlush = true; // allow the writing of the automatic choice in the config.
				}
				else
				{
					geoSiteId = "$unknown";

					// anyway, the IP address matching is priority with every other kind of devices than softpod and printplayer queues.
					if (IPAddress.TryParse(this.IpAddress, out var ip)
					    && Context.GeoSitesManager.TryGetMatchesForIp(ip, out var start, out var end, out var matches)
					    && matches.Count == 1)
					{
						geoSiteId = matches[0].Id;
						if (geoSiteId != "$unknown")
						{
							canFlush = true; // allow the writing of the automatic choice in the config.
							if (Sioux.IsInfo)
							{
								Sioux.Info($"Found matching Geosite '{matches[0].Id}' ('{matches[0].Label}') for Queue {this.Id} ('{this.Name}')  at IP address {ip} (from range {start} ... {end})");
							}
						}
					}

					// did we find a fixed geosite ? in this case, the group identifier is ignored.
					if (geoSiteId == "$unknown")
					{
						var group = this.Group;
						if (group != null && !string.IsNullOrWhiteSpace(group.GeoSite))
							geoSiteId = group.GeoSite;
					}
				}

				// Only an actual automatic choice (universal "/" or an IP match) is written back;
				// the group fallback stays "$auto" so it can change with the group.
				if (canFlush)
				{
					m_config.SetString("geosite-id", geoSiteId);
				}
			}
			else if (geoSiteId == "/" && this.Type != QueueType.Universal)
			{
				// client set "/" by accident
				geoSiteId = "$world";
				m_config.SetString("geosite-id", geoSiteId);
			}

			// check if it exists.
			var gs = Context.GeoSitesManager.GetGeoSite(geoSiteId, false);
			// An id with no geosite is tried against the migrated-id map. The config is rewritten
			// with the mapped id even if that id also fails to resolve.
			if (gs == null)
			{
				// try to map ?
				if (Context.GeoSitesManager.TryMapMigratedId(geoSiteId, out var migratedGeoSiteId))
				{
					m_config.SetString("geosite-id", migratedGeoSiteId);
					gs = Context.GeoSitesManager.GetGeoSite(migratedGeoSiteId, false);
					if (gs != null) return migratedGeoSiteId;
				}

				return "$unknown";
			}

			return gs.Id;
		}

		#endregion

		public string Description
		{
			// A missing description is cached as empty text rather than null.
			get => m_cache.Description ?? (m_cache.Description = m_config.GetString("queue-description", string.Empty));
			internal set
			{
				m_config.SetString("queue-description", value);
				m_cache.Description = value;
			}
		}

		public virtual string Model => m_cache.QueueModel ?? (m_cache.QueueModel = ComputeQueueModel());

		/// <summary>
		/// Uses the configured SNMP model first, then the model taken from the status device's
		/// driver name, and "Device Not Found" otherwise.
		/// </summary>
		protected virtual string ComputeQueueModel()
		{
			// if there is an override in config, use that one
			var model = SnmpModel;
			if (model != null) return model;

			// take it from the status device...
			var dev = StatusDevice;
			if (dev != null && !dev.IsMissing)
			{
				// The driver name can be "Microsoft IPP Class Driver" in case of XPS spooler o.O
				var driver = dev.Driver;
				// A driver literally named "Device Not Found" is treated like a missing one.
				if (!string.IsNullOrEmpty(driver) && driver != "Device Not Found")
				{
					return ExtractModelFromDriver(driver);
				}
			}

			return "Device Not Found";
		}

		internal static string ExtractModelFromDriver(string driver)
		{
			// Strips language and version tokens from a driver name. The trailing space lets
			// tokens at the end match their space-bounded form; for example, "HP LaserJet PCL6"
			// becomes "HP LaserJet PCL6 " and then "HP LaserJet". Longer tokens such as " PCL6 "
			// and " Class Driver 2" are replaced before their shorter forms.
			return (driver + " ")
				.Replace(" PCL6 ", "")
				.Replace(" PCL 6 ", "")
				.Replace(" PCLXL ", "")
				.Replace(" PCL-XL ", "")
				.Replace(" PCL5 ", "")
				.Replace(" PCL 5 ", "")
				.Replace(" PCL ", "")
				.Replace(" PostScript ", "")
				.Replace(" PS ", "")
				.Replace(" EMF ", "")
				.Replace(" XPS", "")
				.Replace(" ESC/P-R", "")
				.Replace(" ESC/P2", "")
				.Replace(" ESC/Page", "")
				.Replace(" v2 XL ", "")
				.Replace(" V4 ", "")
				.Replace(" V3 ", "")
				.Replace(" v3 ", "")
				.Replace(" v4 ", "")
				.Replace(" v2 ", "")
				.Replace(" Class Driver 2", "")
				.Replace(" Class Driver", "")
				.Replace(" Driver ", "")
				.Trim();
		}

		public virtual string Driver => string.Empty;

		internal static string ExtractSpoolFormatFromDriver(string driver)
		{
			if (string.IsNullOrEmpty(driver)) return null;
			// Padding with spaces lets tokens at the start or end of the name match. For example,
			// "Xerox PCL6" becomes " Xerox PCL6 " and returns "PCL6".
			driver = " " + driver + " ";

			if (driver.IndexOf(" PCL", StringComparison.Ordinal) >= 0)
			{
				// The specific PCL6 forms are tested before the bare " PCL " token, which means
				// PCL5.
				if (driver.IndexOf(" PCL6 ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" PCL 6 ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" PCLXL ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" PCL-XL ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" v2 XL ", StringComparison.OrdinalIgnoreCase) >= 0
				   )
				{
					return "PCL6";
				}

				if (driver.IndexOf(" PCL5 ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" PCL 5 ", StringComparison.Ordinal) >= 0
				    || driver.IndexOf(" PCL ", StringComparison.Ordinal) >= 0
				   )
				{
					return "PCL5";
				}
			}

			if (driver.IndexOf(" PS ", StringComparison.Ordinal) >= 0
			    || driver.IndexOf(" PostScript ", StringComparison.OrdinalIgnoreCase) >= 0
			   )
			{
				return "PS";
			}

			// ESC/P-R and ESC/PAGE are tested before the generic " ESC/P", which is a prefix of
			// both and would otherwise hide them.
			if (driver.IndexOf(" ESC/P-R", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "ESC/P-R";
			}

			if (driver.IndexOf(" ESC/PAGE", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "ESC/PAGE";
			}

			if (driver.IndexOf(" ESC/P", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "ESC/P2";
			}

			if (driver.IndexOf(" XPS ", StringComparison.Ordinal) >= 0)
			{
				return "XPS";
			}

			if (driver.IndexOf(" PDF ", StringComparison.Ordinal) >= 0)
			{
				return "PDF";
			}

			// Null means no known page description language was found in the name.
			return null;
		}

		/// <summary>
		/// The base queue has no driver store data, so both outputs are null and the result is
		/// false.
		/// </summary>
		public virtual bool TryGetDriverStoreProperties(out Win32PlatformProperties win32Properties, out DeviceResources resources, bool forceRefresh = false)
		{
			win32Properties = null;
			resources = null;
			return false;
		}
	}
}
