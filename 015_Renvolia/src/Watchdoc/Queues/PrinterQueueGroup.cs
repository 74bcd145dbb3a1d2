using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using Renvolia;
	using Renvolia.Collections;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Tags;

	[DebuggerDisplay("Id={m_id}, Type={m_type}, Guid={m_guid}")]
	public partial class PrinterQueueGroup : IPrinterGroup, IReplicableItem
	{
		/// <summary>Id (or name) of this group</summary>
		private string m_id;

		/// <summary>Unique Id (GUID) of this group (when we are a slave)</summary>
		private string m_guid;

		private QueueType m_type;
		private ConfigNode m_config;
		private ConfigNode m_configNotif;
        private ConfigNode m_configBackup;
		private string m_geosite;

		private string m_cacheName;
		private string m_cacheDescription;
		private QueueContactInfos m_cacheContactInfos;
		private HashSet<string> m_cacheTags;
		private string m_cacheAllTags;
		private readonly ProfileAclCache m_cacheAcls = new ProfileAclCache();

		/// <summary>Watchdoc context</summary>
		public WatchdocContext Context { get; }

		/// <summary>Constructor</summary>
		/// <param name="context">Watchdoc Context</param>
		/// <param name="node"><group> config node</param>
		public PrinterQueueGroup(WatchdocContext context, XmlNode node)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(node, nameof(node));

			this.Context = context;

			this.Load(node);
		}

		/// <summary>
		/// Create a group from a replica with specified metadata
		/// </summary>
		/// <param name="context">Watchdoc Context</param>
		/// <param name="id">Group Id</param>
		/// <param name="guid">Group Guid</param>
		/// <param name="version">Item version on the master</param>
		/// <param name="owner">Master who owns the item</param>
		/// <param name="modified">Local Last Modified on the master</param>
		/// <param name="modifiedUtc">Global Last Modified on the master</param>
		/// <param name="etag">Etag on the master</param>
		/// <param name="node"><group> config node</param>
		public PrinterQueueGroup(WatchdocContext context, string id, string guid, long version, string owner, DateTime modified, DateTime modifiedUtc, string etag, XmlNode node)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(node, nameof(node));
			KTL.CheckIsValidXmlId(id, null);

			this.Context = context;

			this.m_id = id;
			this.m_guid = guid;

			if (!string.IsNullOrEmpty(guid))
			{
				KTL.SetAttribute(node, "item-guid", guid);
			}
			// Metadata is written only when it carries information: a positive version, dates
			// other than MinValue, a non-null etag (an empty etag is still written) and a
			// non-empty owner.
			if (version > 0) KTL.SetAttribute(node, "item-version", version);
			if (modified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", modified);
			if (modifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", modifiedUtc);
			if (etag != null) KTL.SetAttribute(node, "item-etag", etag);
			if (!string.IsNullOrEmpty(owner)) KTL.SetAttribute(node, "item-owner", owner);

			// Load re-reads the id from the node's @id attribute and overwrites m_id, so the
			// attribute wins over the id argument. Because the GUID was written on the node above,
			// Load finds it and does not generate a new one. It generates one only when guid is
			// empty.
			Load(node);
		}

		/// <summary>
		/// On return, m_id is non-empty and m_guid is set, either read from the config or generated
		/// below.
		/// </summary>
		[MemberNotNull(nameof(m_id), nameof(m_guid))]
		private void Load(XmlNode node)
		{
			m_id = KTL.GetAttribute(node, "id", string.Empty);
			if (string.IsNullOrEmpty(m_id)) throw new ArgumentException("XML node 'group' is missing and @id attribute", nameof(node));
			KTL.CheckIsValidXmlId(m_id, null);

			// The id is checked as a valid XML id just above, before it is put into this XPath
			// expression; keep that order.
			string path = "group[@id=\"" + m_id + "\"]";
			m_config = Context.ConfigQueueGroups.WrapConfigNodeUnsafe(path, node);
			m_configNotif = m_config.GetConfigNode("notifications/config");
            m_configBackup = m_config.GetConfigNode("backup");
			m_type = m_config.GetEnum("queue-type", QueueType.PRINTER);

			//=== UPGRADE from 4.2 => 4.3: Generate a GUID for each Queue Group ===
			m_guid = m_config.GetString("@item-guid", string.Empty);
			if (string.IsNullOrEmpty(m_guid))
			{
				switch (m_id)
				{
					case "default":
						// The system groups get fixed GUIDs, so the same group has the same GUID
						// on every server. This keeps the GUID comparison in
						// InsertOrUpdateReplicableItem from treating them as merged.
						m_guid = "57415443-4844-4f43-0004-000000000001";
						break;
					case "remote":
						m_guid = "57415443-4844-4f43-0004-000000000002";
						break;
					case "external":
						m_guid = "57415443-4844-4f43-0004-000000000003";
						break;
					case "virtual":
						m_guid = "57415443-4844-4f43-0004-000000000004";
						break;
					default:
						// The result depends only on the id, so the same id yields the same GUID
						// on every server and on every load.
						m_guid = CreateNewGuidFromGroupId(m_id);
						break;
				}
				m_config.SetString("@item-guid", m_guid);

				// Version 1 with no @item-modified is what InsertOrUpdateReplicableItem treats as
				// the untouched default item and overwrites without a warning.
				m_config.SetLong("@item-version", 1);

				if (Sioux.IsVerbose) Sioux.Verbose("Generated new GUID {" + m_guid + "} for group " + m_id);
			}
			else
			{ //config already has a GUID
				string fix = null;
				// An existing GUID on a system group is forced back to its fixed value, and the
				// config is saved at once.
				if (m_id == "default" && m_guid != "57415443-4844-4f43-0004-000000000001")
				{
					fix = "57415443-4844-4f43-0004-000000000001";
				}
				else if (m_id == "remote" && m_guid != "57415443-4844-4f43-0004-000000000002")
				{
					fix = "57415443-4844-4f43-0004-000000000002";
				}
				else if (m_id == "external" && m_guid != "57415443-4844-4f43-0004-000000000003")
				{
					fix = "57415443-4844-4f43-0004-000000000003";
				}
				else if (m_id == "virtual" && m_guid != "57415443-4844-4f43-0004-000000000004")
				{
					fix = "57415443-4844-4f43-0004-000000000004";
				}
				if (fix != null)
				{
					if (Sioux.IsWarning) Sioux.Warning("The system group '" + m_id + "' had an invalid GUID '" + m_guid + "'. It has been reset to '" + fix + "'");
					m_guid = fix;
					m_config.SetString("@item-guid", m_guid);
					Config.Save();
				}
			}

			SynchConfigWithDatabase();
		}

		/// <summary>Computes a unique GUID from a group id</summary>
		public static string CreateNewGuidFromGroupId(string id)
		{
			Contract.NotNull(id, nameof(id));

			// FNV-1 64-bit over the UTF-8 bytes of the id, after Swap64, is printed as exactly 16
			// lowercase hex digits. The first 4 digits form the fourth GUID group and the other 12
			// the fifth. For example, "0123456789abcdef" gives "...-0123-456789abcdef". The third
			// group here differs from the one in the fixed system GUIDs, so a generated GUID can
			// never equal one of them.
			ulong fnv = Fnv1Hash64.FromBytes(Encoding.UTF8.GetBytes(id));
			string hex = KTL.Swap64(fnv).ToString("x16");
			return "57415443-4844-4f47-" + hex.Substring(0, 4) + "-" + hex.Substring(4);
		}

		/// <summary>Id of the queue config</summary>
		public string Id => m_id;

		/// <summary>Friendly name of this queue</summary>
		public string Name => m_cacheName ??= m_config.GetString("group-name", m_id);

		public string Description => m_cacheDescription ??= m_config.GetString("group-description", string.Empty);

		public string GeoSite
		{
			get
			{
				if (string.IsNullOrEmpty(m_geosite))
				{
					string geosite = m_config.GetString("geosite-id", Context.Server.GeoSite);
					// A missing, empty or whitespace geosite becomes "$unknown"; the value is
					// cached on first read.
					geosite = string.IsNullOrWhiteSpace(geosite) ? "$unknown" : geosite;
					m_geosite = geosite;
				}
				return m_geosite;
			}
		}

		/// <summary>Email address for the queue's contact (to send notifications, reminders, ...)</summary>
		public string ContactMail => m_config.GetString("admin-mail", this.Context.Server.AdminMail);

		/// <summary>Name of the queue's contact (eg: for use by templates)</summary>
		public string ContactName => m_config.GetString("admin-name", this.Context.Server.AdminName);

		/// <summary>Phone of the queue's contact (eg: for use by templates)</summary>
		public string ContactPhone => m_config.GetString("admin-phone", this.Context.Server.AdminPhone);

		/// <summary>Additional message from the queue's contact (eg: for use by templates)</summary>
		public string ContactMessage => m_config.GetString("admin-message", null);

		/// <summary>
		/// Notification contacts come from notifications/config and fall back to the server-wide
		/// contacts.
		/// </summary>
		public string ContactManager => m_configNotif.GetString("mail-manager", this.Context.Server.ContactManager);

		public string ContactSupplies => m_configNotif.GetString("mail-supply-buyer", this.Context.Server.ContactSupplies);

		public string ContactSupport => m_configNotif.GetString("mail-support", this.Context.Server.ContactSupport);

		public string ContactQuota => m_configNotif.GetString("mail-payment", this.Context.Server.ContactQuota);

		public IContactInfos ContactInfos
		{
			get
			{
				// The cache is read without the lock. On a miss, concurrent callers may each build
				// and return their own instance; the last one written stays cached.
				var cache = m_cacheContactInfos;
				if (cache != null) return cache;

				// updated cached infos
				lock (this)
				{
					m_cacheContactInfos = new QueueContactInfos
					{
						AdminName = this.ContactName,
						AdminEmail = this.ContactMail,
						AdminPhone = this.ContactPhone,
						Message = this.ContactMessage,
						SuppliesEmail = this.ContactSupplies,
						SupportEmail = this.ContactSupport,
						QuotaEmail = this.ContactQuota,
						ManagerEmail = this.ContactManager,
					};
					return m_cacheContactInfos;
				}
			}
		}

		/// <summary>Returns true if this group is a template clone of an original group</summary>
		public bool IsTemplateClone => m_config.GetBoolean("is-clone", false);

		/// <summary>Returns true if this group is a template model of clone groups</summary>
		public bool IsTemplateModel => m_config.GetBoolean("is-model", false);

		public int NbUser => this.m_config.GetInt("nb-users", 50);

		public string ParentGroupId => this.m_config.GetString("parent-group", null);

		IPrinterGroup IPrinterGroup.Parent => this.Parent;

		public PrinterQueueGroup Parent
		{
			get
			{
				string parent = ParentGroupId;
				// No parent id means no parent; otherwise the group is looked up by id.
				return string.IsNullOrEmpty(parent) ? null : this.Context.GetGroup(parent, false);
			}
		}

		public int SupplyWarningLevel => this.m_config.GetInt("supply-warning-level", 10);

		/// <summary>
		/// Each analysis flag is tri-state: an unset group value falls back to the server setting,
		/// while an explicit false overrides a server true.
		/// </summary>
		public bool IsIgnoreSpoolTitle => m_config.GetBoolean("analysis/ignore-spool-title") ?? this.Context.Server.Settings.IsIgnoreSpoolTitle;
		public bool IsObfuscateTitle => m_config.GetBoolean("analysis/obfuscate-title") ?? this.Context.Server.Settings.IsObfuscateTitle;
		public bool IsEncryptSpoolTitle => m_config.GetBoolean("analysis/encrypt-spool-title") ?? this.Context.Server.Settings.IsEncryptSpoolTitle;
		public bool IsSsoAccountMappingEnabled => m_config.GetBoolean("analysis/sso-account-mapping") ?? this.Context.Server.Settings.IsSsoAccountMappingEnabled;
		public bool IsIgnoreSpoolIdentity => m_config.GetBoolean("analysis/ignore-spool-identity") ?? this.Context.Server.Settings.IsIgnoreSpoolIdentity;
		public bool IsIgnoreSpoolStation => m_config.GetBoolean("analysis/ignore-spool-station") ?? this.Context.Server.Settings.IsIgnoreSpoolStation;
		/// <summary>
		/// An empty group value falls back to the server setting, the same as a missing one.
		/// </summary>
		public string UseSpoolDomain => m_config.IsNotEmpty("analysis/use-spool-domain") ? m_config.GetString("analysis/use-spool-domain", "IGNORE") : this.Context.Server.Settings.UseSpoolDomain;
		public string ForceSpoolDomain => m_config.IsNotEmpty("analysis/force-spool-domain") ? m_config.GetString("analysis/force-spool-domain", string.Empty) : this.Context.Server.Settings.ForceSpoolDomain;
		public bool IsIgnoreSpoolCode => m_config.GetBoolean("analysis/ignore-spool-code") ?? this.Context.Server.Settings.IsIgnoreSpoolCode;
		public bool IsIgnoreSpoolMedia => m_config.GetBoolean("analysis/ignore-spool-media") ?? this.Context.Server.Settings.IsIgnoreSpoolMedia;
		public bool IsIgnoreSpoolCopies => m_config.GetBoolean("analysis/ignore-spool-numcopies") ?? this.Context.Server.Settings.IsIgnoreSpoolCopies;
		public bool IsAutoFixSquaredCopies => m_config.GetBoolean("analysis/autofix-squared-numcopies") ?? this.Context.Server.Settings.IsAutoFixSquaredCopies;
		public bool IsIgnoreSpoolDuplex => m_config.GetBoolean("analysis/ignore-spool-duplex") ?? this.Context.Server.Settings.IsIgnoreSpoolDuplex;
		public bool IsIgnoreSpoolNup => m_config.GetBoolean("analysis/ignore-spool-nup") ?? this.Context.Server.Settings.IsIgnoreSpoolNup;
		public bool IsAutoDeleteLastEmptyPage => m_config.GetBoolean("analysis/auto-delete-last-empty") ?? this.Context.Server.Settings.IsAutoDeleteLastEmptyPage;

        /// <summary>Returns true if group has backup printing enabled</summary>
        public bool IsBackupEnabled => m_config.GetBoolean("backup/backup-enabled", false);

        /// <summary>Returns true if group has backup printing tempo enabled</summary>
        public bool IsBackupTempoEnabled => m_configBackup.GetBoolean("temporary-enabled", false);

        /// <summary>Returns true if group has backup printing sticky enabled</summary>
        public bool IsBackupStickyEnabled => m_configBackup.GetBoolean("sticky-enabled", false);

        /// <summary>Returns true if group has backup printing fast-reprint enabled</summary>
        public bool IsBackupFastReprintEnabled => m_configBackup.GetBoolean("fastreprint-enabled", false);

        /// <summary>Returns true if group has backup printing audit enabled</summary>
        public bool IsBackupAuditEnabled => m_configBackup.GetBoolean("audit-enabled", false);

        /// <summary>Gets the default expiration duration for a backup job</summary> 
        public TimeSpan BackupTimeout => m_configBackup.GetDuration("backup-expiration", TimeSpan.Zero);

        /// <summary>Gets the default expiration duration for a sticky backup job</summary> 
        public TimeSpan BackupStickyTimeout => m_configBackup.GetDuration("backup-expiration-sticky", TimeSpan.Zero);

        public QueueType Type => m_type;
		
		/// <summary>
		/// Returns all members of this group
		/// </summary>
		public List<IPrinterQueue> GetMembers()
		{
			// The id is passed as state so the static lambda captures nothing; members match when
			// GroupId equals Id exactly.
			return this.Context.SelectPrinterQueues<IPrinterQueue, string>(Id, static (q, id) => q.GroupId == id, false);
		}

		/// <summary>Gets the default expiration duration for a regular job</summary>
		public TimeSpan DefaultJobExpirationDelay => m_config.GetDuration("timeout-delay", TimeSpan.FromHours(4));

		/// <summary>Gets the default expiration action for a regular job</summary>
		public JobExpirationAction DefaultJobExpirationAction => Job.ToExpirationAction(m_config.GetString("timeout-action", null), JobExpirationAction.Delete);

		public bool IsNetPodEnabled => m_config.GetBoolean("netpod/box-enabled", false);

		public string? NetPodProfileId => m_config.GetString("netpod/netpod-profile", null);

		/// <summary>Updates the internal group config</summary>
		/// <param name="xml">XML text blob defining the new config of this group</param>
		/// <param name="newGuid">Override GUID of the group</param>
		/// <param name="newVersion">Override Version of the group</param>
		/// <param name="newOwner">Override Owner of the group</param>
		/// <param name="dateModified">Override Modified Date of the group</param>
		/// <param name="dateModifiedUtc">Override Modified UTC Date of the group</param>
		/// <param name="etag">Override ETag of the group</param>
		/// <param name="dontSaveNow">If true, request the server to save the config later (once all pending updates are done), else force an immediate save.</param>
		public void SetConfig(string xml, string? newGuid, long newVersion, string? newOwner, DateTime dateModified, DateTime dateModifiedUtc, string? etag, bool dontSaveNow = false)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			if (doc.DocumentElement?.Name != "group")
				throw new ArgumentException("Root node 'group' expected!", nameof(xml));
			// A root without an id attribute yields an empty string, so it is rejected too.
			if (doc.DocumentElement.GetAttribute("id") != m_id)
				throw new ArgumentException("This XML data is referencing a different group than " + m_id + " (=" + doc.DocumentElement.GetAttribute("id") + ")");

			lock (this)
			{
				var oldNode = m_config.Node;
				if (oldNode == null) throw new ArgumentException("Queue Group node '" + m_id + "' not found in config", nameof(xml));

				// note : we don't remove the node, because other classes may hold reference to it
				// but we do a replacement of its content
				QueueType oldQueueType = this.Type;
				// Only the child content is replaced: the node's own attributes, including the
				// item-* metadata, stay as they were, and any attributes on the incoming root are
				// dropped. The same node object is kept, so existing references to it still see
				// the new content.
				oldNode.InnerXml = doc.DocumentElement.InnerXml;
				m_config.Update();

				// update with the new inner xml, so add metadata attributes back in place
				if (!string.IsNullOrEmpty(newGuid)) m_config.SetString("@item-guid", newGuid);
				if (newVersion > 0) m_config.SetLong("@item-version", newVersion);
				if (dateModified != DateTime.MinValue) m_config.SetDate("@item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) m_config.SetDate("@item-modified-utc", dateModifiedUtc);
				if (etag != null) m_config.SetString("@item-etag", etag);
				if (!string.IsNullOrEmpty(newOwner)) m_config.SetString("@item-owner", newOwner);

				// A local edit (no owner) is saved at once; a replicated update is batched with
				// SaveLater.
				if (string.IsNullOrEmpty(newOwner)) Config.Save();
				else Config.SaveLater();

				// Caches are cleared after the metadata is written so the next reads see the new
				// values.
				ResetInternalCache();

				// reset queue
				this.m_type = m_config.GetEnum("queue-type", QueueType.PRINTER);
				// A changed queue type reboots only members that inherit it. A member with no
				// queue-type counts as USEGROUP. Members with their own type, and every member
				// when the type is unchanged, just get OnGroupUpdated.
				if (oldQueueType != this.m_type)
				{ //queue protocol have been modified
					//=> updates all queues using 'USE-GROUP'
					foreach (var p in GetMembers())
					{
						if (p.ConfigNode.GetString("queue-type", "USEGROUP") == "USEGROUP")
						{
							if (Sioux.IsDebug) Sioux.Debug("Restarting queue '" + p.Id + "' of modified group '" + m_id + "' ...");
							p.Reboot();
						}
					}
				}
				else
				{
					// resend config commands to all members
					foreach (var p in GetMembers())
					{
						if (Sioux.IsProfile) Sioux.Profile("Calling OnGroupUpdated on '" + p.Id + "' of modified group '" + m_id + "' ...");
						p.OnGroupUpdated();
					}
				}
			}

			// This runs after the lock is released, so each clone's SetConfig takes its own lock
			// rather than nesting inside this one.
			if (IsTemplateModel)
			{
				SynchronizeClones(dontSaveNow, newOwner);
			}

			SynchConfigWithDatabase();
		}

		protected void SynchronizeClones(bool dontSaveNow, string? newOwner)
		{
			// Only clones of this model that are local or have no owner are rewritten. Clones
			// owned by a master server are left to replication.
			var clones = this.Context.EnumPrinterGroups().Where(group => group is { IsTemplateClone: true } && group.ParentGroupId == m_id && (group.ItemScopeIsLocal || String.IsNullOrEmpty(group.ItemOwner))).ToList();
			if (clones.Count > 0)
			{
				if (Sioux.IsInfo) Sioux.Info("Synchronizing all child groups of template model Group " + m_id);
				foreach (var clone in clones)
				{
					// Synchronizing a group with itself would overwrite the model with a copy
					// stripped of is-model.
					if (clone == this)
					{
						Sioux.Warning("Self reference detected! Model group cannot be its own parent!");
						continue;
					}
					clone.SynchronizeWithModelGroup(this);
				}
				if (!dontSaveNow && String.IsNullOrEmpty(newOwner)) Config.Save();
				else Config.SaveLater();

				if (Sioux.IsDebug) Sioux.Debug("Synchronized all child groups of template model Group " + m_id);
			}
		}

		internal void SynchronizeWithModelGroup(PrinterQueueGroup model)
		{
			Contract.NotNull(model, nameof(model));

			var clone = model.ConfigNode.Node.CloneNode(true);
			// The copy must not carry the model's item-* metadata or id. The id is set back to
			// this group's own because SetConfig rejects XML whose root id differs from m_id.
			clone.Attributes.RemoveAll();
			KTL.SetAttribute(clone, "id", m_id);
			KTL.CreateNodeIfMissing(clone, "group-name", Name);
			KTL.CreateNodeIfMissing(clone, "group-description", Description);
			KTL.CreateNodeIfMissing(clone, "parent-group", model.Id);
			KTL.CreateNodeIfMissing(clone, "is-clone", "true");
			// Without this, the clone would read IsTemplateModel as true and try to synchronize
			// clones of its own.
			KTL.RemoveNodeIfFound(clone, "is-model");

			// Passing a null GUID, version 0 and a null owner leaves those attributes of the clone
			// unchanged. Only the dates and the etag are renewed. With a null owner, SetConfig
			// saves at once; the true flag only reaches the nested SynchronizeClones call.
			this.SetConfig(clone.OuterXml, null, 0, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString(), true);
		}

		/// <summary>Resets all internal caches of this group</summary>
		/// <remarks>This forces the group to reload its data from the config file</remarks>
		public virtual void ResetInternalCache()
		{
			m_config.Update(true);

			m_cacheName = null;
			m_cacheDescription = null;
			m_cacheContactInfos = null;
			m_geosite = null;
			m_cacheAllTags = null;
			m_cacheTags = null;

			m_cacheAcls.Clear();
			m_cacheRedirectionSourceIds = null;
		}

		/// <summary>Updates the cost info of the group</summary>
		public void UpdateCostInfo(string xml, bool dontSaveNow = false)
		{
			var doc = new XmlDocument();
			string nodeName;
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException ex)
			{
				throw new ArgumentException("Invalid XML data! " + ex.Message, ex);
			}
			nodeName = doc.DocumentElement?.Name;
			// Only a 'checkout' or 'cost' root is accepted. Its content replaces the child node of
			// the same name, which is created if missing.
			if (nodeName != "checkout" && nodeName != "cost")
				throw new SiouxConfigurationException("Root node 'checkout' or 'cost' expected!", doc.DocumentElement);

			lock (this)
			{
				var oldNode = m_config.Node;
				if (oldNode == null) throw new SiouxConfigurationException("Queue Group node '" + m_id + "' not found in config");

				var node = m_config.GetOrCreateNode(nodeName);
				node.InnerXml = doc.DocumentElement.InnerXml;

				BumpVersionAndClearCaches(dontSaveNow);
			}
		}

		private void BumpVersionAndClearCaches(bool dontSaveNow)
		{
			m_config.Update();

			// update version
			if (Sioux.IsInfo) Sioux.Info($"Bumping version of group {Id} to v{ItemVersion + 1}");
			// The version is read back from the config and incremented, for example v3 becomes v4.
			// Every bump also gets new local and UTC dates and a fresh etag.
			m_config.SetLong("@item-version", ItemVersion + 1);
			m_config.SetDate("@item-modified", DateTime.Now);
			m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
			m_config.SetString("@item-etag", Guid.NewGuid().ToString());

			if (!dontSaveNow) Config.Save();
			else Config.SaveLater();

			ResetInternalCache();

			// Member queues are reset after the group's own caches, so they rebuild from the
			// updated group.
			foreach (IPrinterQueue p in GetMembers())
			{
				if (Sioux.IsProfile) Sioux.Profile("Resetting cache for queue '" + p.Id + "' of modified group '" + m_id + "' ...");
				p.ResetInternalCache(false);
			}

			if (IsTemplateModel)
			{
				// A null owner lets the clones follow dontSaveNow for saving.
				SynchronizeClones(dontSaveNow, null);
			}

			SynchConfigWithDatabase();
		}

		#region Legacy...

		[Obsolete("DO NOT USE!", false)]
		public string XPath => m_config.XPath;

		#endregion
	}

	public partial class PrinterQueueGroup
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "PrinterQueueGroup");

		public ConfigNode ConfigNode => m_config;
	}

	public partial class PrinterQueueGroup
	{ //Profiles
		internal void SynchConfigWithDatabase()
		{
		}

		/// <summary>Returns all the ACLs associated with the queue</summary>
		/// <param name="templateId">Id of the template to search</param>
		/// <param name="chain">Existing chain (or null)</param>
		public ProfileAclChain GetAclChain(string templateId, ProfileAclChain chain)
		{
			Contract.NotNullOrEmpty(templateId, nameof(templateId));

			if (chain == null)
			{
				chain = new ProfileAclChain(templateId);
			}
			else if (chain.TemplateId != templateId)
			{
				throw new ArgumentException("The supplied chain does not match the specified template id", nameof(chain));
			}

			// add this group
			chain.Add(GetAclNode(templateId));

			// also add its parent
			return Context.Server.GetAclChain(templateId, chain);
		}

		/// <summary>Return the ACL node associated with a template</summary>
		/// <param name="templateId">Id of the template</param>
		public ProfileAclNode GetAclNode(string templateId)
		{
			// ACL nodes are cached per template id and cleared by ResetInternalCache.
			var acl = m_cacheAcls.Get(templateId);
			if (acl != null) return acl;

			// no cached result
			acl = new ProfileAclNode(this.Context.Profiles, ProfileScope.Group, m_id, m_config, templateId);
			m_cacheAcls.Set(acl);
			return acl;
		}

		public void UpdateAclNode(string templateId, XmlNode node, bool dontSaveNow)
		{
			Contract.NotNull(templateId, nameof(templateId));
			Contract.NotNull(node, nameof(node));

			var acl = this.GetAclNode(templateId);
			acl.UpdateInfo(node);

			// Changing an ACL bumps the group version and etag like any other edit.
			BumpVersionAndClearCaches(dontSaveNow);
		}


		/// <summary>Returns all the security profile templates associated with the queue</summary>
		/// <param name="templateId">Id of the template to search</param>
		public ProfileChain GetSecurityProfileChain(string templateId)
		{
			ProfileAclChain chain = GetAclChain(templateId, null);
			return chain.GetChain();
		}
	}

	public partial class PrinterQueueGroup
	{ //<IReplicableItem>

		/// <summary>Gets all replicable items contained by this group (including children groups)</summary>
		/// <param name="context">Watchdoc context</param>
		public static IEnumerable<IReplicableItem> ListReplicableItems(WatchdocContext context)
		{
			foreach (var group in context.EnumPrinterGroups())
			{
				// Only global groups are replicated; null entries are skipped.
				if (group != null && !group.ItemScopeIsLocal)
				{
					yield return group;
				}
			}
		}

		internal static void NotifyConfigChange(WatchdocContext context)
		{
			context.Server.ConfigHasChanged("queue-groups", false);
			context.Reindex(null);
		}

		/// <summary>Create or Update a group</summary>
		/// <param name="context">Watchdoc Context</param>
		/// <param name="owner">Master who owns the item</param>
		/// <param name="id">Group Id</param>
		/// <param name="guid">Group Guid</param>
		/// <param name="version">Item version on the master</param>
		/// <param name="modified">Local Last Modified on the master</param>
		/// <param name="modifiedUtc">Global Last Modified on the master</param>
		/// <param name="etag">Etag on the master</param>
		/// <param name="xml">Xml containing the group definition</param>
		internal static void InsertOrUpdateReplicableItem(WatchdocContext context, string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(xml, nameof(xml));

			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a group coming from ourselves!", nameof(owner));
			// Replication is accepted only by a domain member that is not the master, and never
			// for items it owns itself.
			if (!context.Server.IsMemberOfDomain || context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			// The upgradable read lock is held for the whole lookup; the write lock is taken only
			// to add a new group.
			using (ThreadMaster.GetUpgradableReadLock(context.PrinterGroupsLock))
			{
				var group = context.GetGroup(id, false);
				if (group == null)
				{ //We may have an existing group with same GUID but *different* ID
					// A GUID already used under another local id is refused. Inserting it would
					// leave two groups with the same GUID.
					XmlNode existing = context.ConfigQueueGroups.SelectSingleNode("group[@item-guid='" + guid + "']");
					if (existing != null)
					{
						throw new InvalidOperationException("Queue groups configuration is out of synch: The group with GUID '" + guid + "' is named '" + KTL.GetAttribute(existing, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local group and try again.");
					}
				}

				if (group == null)
				{  //Never seen before
					// insert XML into the config file...
					var doc = new XmlDocument();
					doc.LoadXml(xml);
					if (doc.DocumentElement?.Name != "group") throw new ArgumentException("Invalid XML syntax: Expecting a 'group' root node but got: " + doc.DocumentElement?.Name, nameof(xml));
					// insert in config
					XmlNode node = context.ConfigQueueGroups.AppendChild(doc.DocumentElement);
					// parse..
					group = new PrinterQueueGroup(context, id, guid, version, owner, modified, modifiedUtc, etag, node);

					using (ThreadMaster.GetWriteLock(context.PrinterGroupsLock))
					{
						context.AddPrinterGroup_NeedsLocking(group);
					}
					Config.SaveLater();
				}
				else
				{
					if (group.ItemOwner != owner)
					{ //Someone else own this group
						// An empty owner means the group was local; it is now adopted by the
						// master.
						if (string.IsNullOrEmpty(group.ItemOwner))
						{ //group was protected from overwrites
							Sioux.Info($"The configuration of local Queue Group '{id}' (version {group.ItemVersion}, modified {group.ItemLastModified.ToDateTimeString()}) has been taken over by a Queue Group with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
						}
						else if (group.ItemVersion != 1 || group.ItemLastModified != DateTime.MinValue)
						{ //warning message if not the default item
							Sioux.Warning($"The configuration of local Queue Group '{id}' (version {group.ItemVersion}, modified {group.ItemLastModified.ToDateTimeString()}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
						}
					}

					// check guid: if the group has been merged, the local GUID could be different
					string newGuid = group.ItemGUID != guid ? guid : null;
					if (newGuid != null)
					{ //GUID changed => was merged on the master
						Sioux.Warning("The local queue group '" + id + "' was using a different GUID ('" + group.ItemGUID + "') than the same group on the Master server ('" + guid + "'). The local version has been overwritten !");
					}

					// update xml..
					group.SetConfig(xml, newGuid, version, owner, modified, modifiedUtc, etag, false);
				}
			}
		}

		/// <summary>Delete a printer queue</summary>
		/// <param name="context">Watchdoc Context</param>
		/// <param name="owner">Master who owns the item</param>
		/// <param name="id">Id</param>
		/// <param name="guid">Guid</param>
		internal static void RemoveReplicableItem(WatchdocContext context, string owner, string id, string guid)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));

			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a group coming from ourself!", nameof(owner));
			if (!context.Server.IsMemberOfDomain || context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetReadLock(context.PrinterGroupsLock))
			{
				// check if group by name
				var group = context.GetGroup(id, false);
				if (group == null)
				{
					XmlNode existing = context.ConfigQueueGroups.SelectSingleNode("group[@item-guid='" + guid + "']");
					// The group is unknown both by id and by GUID, so the delete is treated as
					// already done.
					if (existing == null) return; //Nothing to do!
					throw new InvalidOperationException("Cannot delete filter '" + id + "' with GUID '" + guid + "' because there is another filter '" + KTL.GetAttribute(existing, "id", "?") + "' using the same GUID! You will need to update the config manually");
				}

				if (group.ItemGUID != guid)
				{
					throw new InvalidOperationException("Cannot delete queue group '" + id + "' because its GUID '" + group.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config manually");
				}

				var list = group.GetMembers();

				// A group still used by local queues is never removed. If it was global, it is
				// demoted to a local group: owner cleared, is-global false, and version, dates and
				// etag renewed. The exception is thrown in both cases, so the caller always sees
				// the delete fail.
				if (list.Count > 0)
				{
					if (!group.ItemScopeIsLocal)
					{ //Demote the local copy to a local group
						group.ConfigNode.SetString("@item-owner", null);
						group.ConfigNode.SetBoolean("is-global", false);
						group.ConfigNode.SetLong("@item-version", group.ItemVersion + 1);
						group.ConfigNode.SetDate("@item-modified", DateTime.Now);
						group.ConfigNode.SetDate("@item-modified-utc", DateTime.UtcNow);
						group.ConfigNode.SetString("@item-etag", Guid.NewGuid().ToString());
						Config.SaveLater();
						group.ResetInternalCache();
					}

					throw new InvalidOperationException(
						$"Cannot delete queue group '{id}' because it is currently used by {list.Count} local queues");
				}

				if (Sioux.IsDebug) Sioux.Debug("Removing local copy of queue group '" + id + "' (" + group.Name + ")");

				// remove the group from the caches
				context.RemovePrinterGroup(group);

				// remove from config
				XmlNode node = group.ConfigNode.Node, parent = node?.ParentNode;
				// A node already detached from the config is only dropped from the caches; nothing
				// is saved.
				if (parent != null)
				{
					lock (parent)
					{
						_ = parent.RemoveChild(node);
					}
					Config.SaveLater();
				}
				if (Sioux.IsInfo) Sioux.Info("Local copy of queue group '" + id + "' (" + group.Name + ") has been removed");
			}
		}

		#region IReplicableItem...

		public string ItemType => "group";

		/// <summary>Unique identifier of this group</summary>
		public string ItemGUID => m_guid;

		/// <summary>Current level of the item in the config tree</summary>
		public long ItemVersion => m_config.GetLong("@item-version", 0);

		/// <summary>Name of the item</summary>
		public string ItemLocalId => m_id;

		/// <summary>True if this is a group for this server only, false if this is a group to be shared to the other servers</summary>
		public bool ItemScopeIsLocal => !m_config.GetBoolean("is-global", false);

		/// <summary>Date when the local version has been last modified</summary>
		public DateTime ItemLastModified => m_config.GetDate("@item-modified", DateTime.MinValue);

		/// <summary>Date when the global version has been last modified</summary>
		public DateTime ItemLastModifiedUtc => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		/// <summary>ETag of the config file on the master server</summary>
		public string ItemEtag => m_config.GetString("@item-etag", null);

		/// <summary>Current owner of this group</summary>
		public string ItemOwner => m_config.GetString("@item-owner", null);

		/// <summary>
		/// This returns the whole group node, including its item-* metadata attributes.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			return m_config.OuterXml;
		}

		/// <summary>Gets a list of all objects that depend on this item (will also be synchronized)</summary>
		/// <returns>List of dependencies, or null if there is none</returns>
		public List<IReplicableItem> ItemGetDependencies()
		{
			return null;
		}

		#endregion
	}

	public partial class PrinterQueueGroup // Backward compatibility
	{
		private List<string> m_cacheRedirectionSourceIds;

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual HashSet<string> GetTagsCore()
		{
			// This tells a debugger evaluating the property that it may wait on a lock held by
			// another thread.
			System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();

			lock (this)
			{
				var curTags = m_cacheTags;
				if (curTags != null)
				{
					return curTags;
				}

				// Tags compare case-insensitively, so HasTag("A") matches a tag "a".
				var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				XmlNode node = m_config.SelectSingleNode("tags");
				if (node != null)
				{
					XmlNodeList nodes = node.SelectNodes("tag");
					// A single legacy tag holding a space-separated list is split into one tag
					// element per word, for example "a b" becomes two tags, "a" and "b". Empty
					// pieces from repeated spaces are skipped. The 'upgraded' flag stops the split
					// from running twice. The change is made only in memory here.
					if (nodes.Count == 1 && !KTL.GetAttributeBool(node, "upgraded", false))
					{
						string s = nodes[0].InnerText;
						if (s.IndexOf(' ') >= 0)
						{
							string[] old = s.Split(' ');
							node.InnerXml = "";
							foreach (string tag in old)
							{
								if (!string.IsNullOrWhiteSpace(tag)) KTL.AddNode(node, "tag", tag);
							}
							KTL.SetAttribute(node, "upgraded", true);
							nodes = node.SelectNodes("tag");
						}
					}
					foreach (XmlNode t in nodes)
					{
						string tag = t.InnerText;
						if (string.IsNullOrWhiteSpace(tag)) continue;
						TagEvaluator.Overlay(tags, tag, null);
					}
				}

				m_cacheTags = tags;
				return tags;
			}
		}

		/// <summary>
		/// The cached set is read without a lock; GetTagsCore locks and checks again.
		/// </summary>
		public ISet<string> Tags => m_cacheTags ?? this.GetTagsCore();

		public bool HasTag(string tag)
		{
			Contract.NotNull(tag, nameof(tag));
			return this.Tags.Contains(tag);
		}

		public string AllTags => m_cacheAllTags ?? ComputeCachedAllTags();

		private string ComputeCachedAllTags()
		{
			System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();

			lock (this)
			{
				// This checks again under the lock, in case another thread filled the cache first.
				return m_cacheAllTags ?? (m_cacheAllTags = TagEvaluator.CombineTags(this.Tags, false));
			}
		}

		public IPrinterGroup[] SubGroups => null;

		internal List<string> GetRedirectionSourceIds()
		{
			return m_cacheRedirectionSourceIds ??= ComputeRedirectionSourceIds();
		}

		private List<string> ComputeRedirectionSourceIds()
		{
			return ConfigNode.SelectNodes("redirect/sources/source").Cast<XmlNode>().ToList(n => n.InnerText);
		}
    }
}
