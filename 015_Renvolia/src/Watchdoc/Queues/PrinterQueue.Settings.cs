using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Networking.Snmp.Networking.SNMP.SnmpV3;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.WES;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.Watchdoc.HAL;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Renvolia.Watchdoc.Queues
{
	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
	{

		public (bool enabled, Renvolia.Serialization.Json.JsonObject options) ReadSpoolTransformationEnforceConfig()
		{
			// on this printer, query 'spool-transformation' and its value
			string customTransformationMode = m_config.GetString("spool-transformation/mode", "USEGROUP"); // cache this value
			var enforcementsOptions = new Renvolia.Serialization.Json.JsonObject(); // may be empty, to make the code easier to write

			// enforcements only matter when spool transformation is enabled
			if (customTransformationMode == "USEGROUP")
			{
				// spool transformation is managed by the group ...
				if (this.Group != null)
				{
					var groupConfig = this.Group.ConfigNode;

					// The setting is stored as "disabled", so a missing value means enforcement is
					// on.
					bool enabled = !groupConfig.GetBoolean("spool-transformation/enforcement/disabled", false);
					if (enabled)
					{
						foreach (XmlNode node in groupConfig.SelectNodes("spool-transformation/enforcement/rules"))
						{
							string key = node.GetTag("key", null);
							if (string.IsNullOrEmpty(key)) continue;
							// Keys that are missing or empty are ignored. A rule without a value
							// is recorded as false.
							enforcementsOptions.Add(key, node.GetTagBool("value", false));
						}
					}

					return (enabled, enforcementsOptions);
				}
			}
			else if (customTransformationMode == "ENABLED")
			{
				// spool transformation is enabled but managed by this printer ...
				bool enabled = !m_config.GetBoolean("spool-transformation/enforcement/disabled", false);
				if (enabled)
				{
					foreach (XmlNode node in m_config.SelectNodes("spool-transformation/enforcement/rules"))
					{
						string key = node.GetTag("key", null);
						if (string.IsNullOrEmpty(key)) continue;
						enforcementsOptions.Add(key, node.GetTagBool("value", false));
					}
				}
				return (enabled, enforcementsOptions);
			}

			// nothing!
			return (false, null);
		}

		public ISnmpConfig GetSnmpConfig()
		{
			// Built once and cached; later calls ignore config changes until m_snmpConfig is
			// reset. If the group is missing, the throw leaves the cache empty and the next call
			// tries again.
			if (this.m_snmpConfig == null)
			{
				// The device address always comes from this queue, even when every other SNMP
				// setting is read from the group.
				string address = this.IpAddress; // always override with th IP address (and nothing else).
				string prefix = "device-infos/";
				var node = this.ConfigNode;

				if (this.ConfigNode.GetBoolean("device-infos/snmp-config/use-group", false))
				{
					// bypass the printer's config and use the group's instead ...
					if (this.Group == null)
					{
						throw new InvalidOperationException("Cannot retreive SNMP config from group, group is null...");
					}
					node = this.Group.ConfigNode;
					// Group settings are read from the root of the group's config, without the
					// "device-infos/" prefix used on the queue.
					prefix = string.Empty;
				}

				var version = node.GetString(prefix + "snmp-config/snmp-version", "V2");
				// Any version other than exactly "V3", including a missing one, yields an SNMPv2
				// config.
				if (version == "V3")
				{
					m_snmpConfig = new SnmpV3Config()
					{
						Address = address,
						Port = 161,

						ReadCommunity = node.GetString(prefix + "snmp-config/device-snmp-read-community", "public"),
						WriteCommunity = node.GetString(prefix + "snmp-config/device-snmp-write-community", "private"),

						UserName = node.GetString(prefix + "snmp-config/snmpv3/userName", string.Empty),
						ContextName = node.GetString(prefix + "snmp-config/snmpv3/contextName", string.Empty),

						AuthenticationMode = node.GetString(prefix + "snmp-config/snmpv3/authentication", "SHA"),
						AuthenticationPassword = node.GetString(prefix + "snmp-config/snmpv3/auth-passphrase", string.Empty),

						PrivacyMode = node.GetString(prefix + "snmp-config/snmpv3/privacy", "AES"),
						PrivacyPassword = node.GetString(prefix + "snmp-config/snmpv3/privacy-passphrase", string.Empty),

						Retries = node.GetInt(prefix + "snmp-config/reties", 1),
						Timeout = TimeSpan.FromMilliseconds(node.GetInt(prefix + "snmp-config/timeout-ms", 1000)),
					};
				}
				else
				{
					m_snmpConfig = new SnmpV2Config()
					{
						Address = address,
						Port = 161,

						ReadCommunity = node.GetString(prefix + "snmp-config/device-snmp-read-community", "public"),
						WriteCommunity = node.GetString(prefix + "snmp-config/device-snmp-write-community", "private"),
						
						Retries = node.GetInt(prefix + "snmp-config/reties", 1),
						Timeout = TimeSpan.FromMilliseconds(node.GetInt(prefix + "snmp-config/timeout-ms", 1000)),
					};
				}

			}
			return m_snmpConfig!;
		}

		public bool IsMatch(Token token)
		{
			Contract.NotNull(token, nameof(token));

			// A token not bound to any queue matches every queue.
			return token.Queue == null || token.Queue == this.Id;
		}

		/// <summary>Check simple rules for a specific configuration node</summary>
		internal bool MatchSimpleSecurityRules(XmlNode node, Job job, Token user)
		{
			try
			{
				if (Sioux.IsDebug && this.Context.Filters.IsFilterDebug)
				{
					Sioux.Debug("Checking simple security " + node?.Name + (user == null ? "" : " for " + user.Account) + (job != null ? " on job " + job : ""));
				}

				if (node == null)
				{ // permission is not configured => default accept
					return true;
				}

				// Checked after the node test, so an unconfigured permission accepts even without
				// a user, while a configured one always denies it.
				if (user == null) return false;
				
				// Conditions are tried in document order and the first matching accept or reject
				// decides. Conditions with an empty user filter are skipped.
				foreach (XmlNode sub in node.SelectNodes("cond"))
				{
					string filter = sub.GetAttribute("user", string.Empty);
					string type = sub.GetAttribute("type", "accept").ToLowerInvariant();

					if (filter.Length > 0)
					{
						if (this.Context.Filters.Match(filter, user, job, this, null))
						{
							switch (type)
							{
								case "accept":
									return true;
								case "reject":
									return false;
							}
						}
						else if (type == "continue")
						{
							// A matching condition whose type is neither accept nor reject moves
							// on to the next condition, but a "continue" whose filter does not
							// match stops the scan and applies the default.
							break;
						}
					}
				}

				// apply default
				string def = node.GetAttribute("default", "accept").ToLowerInvariant();
				return def == "accept";
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Unexpected error while checking security rule " + (node != null ? node.Name : null) + " : [" + e.GetType().Name + "] " + e.Message);
				// assume deny ?
				return false;
			}
		}

		/// <summary>Check dual rules for a specific configuration node</summary>
		internal bool MatchDualSecurityRules(XmlNode node, Job job, Token user)
		{
			if (node == null || user == null || job == null)
			{ // missing information => deny
				return false;
			}

			// There is no catch here, so exceptions from the filters reach the caller, unlike the
			// simple variant.
			foreach (XmlNode sub in node.SelectNodes("cond"))
			{
				string userFilter = sub.GetAttribute("user", string.Empty);
				string jobFilter = sub.GetAttribute("job", string.Empty);
				string type = sub.GetAttribute("type", "accept").ToLowerInvariant();

				if (userFilter.Length > 0)
				{
					// The user filter is evaluated without job or queue context. Only once it
					// matches is the job filter tried against the job's own token.
					if (this.Context.Filters.Match(userFilter, user, null, null, null))
					{
						if (this.Context.Filters.Match(jobFilter, job.Token, job, this, null))
						{
							switch (type)
							{
								case "accept":
									return true;
								case "reject":
									return false;
							}
						}
						else if (type == "continue")
						{
							// A "continue" condition stops the scan as soon as either its user or
							// its job filter does not match, falling through to the default.
							break;
						}
					}
					else if (type == "continue")
					{
						break;
					}
				}
			}

			// apply default
			string def = node.GetAttribute("default", "accept");
			return string.Equals(def, "accept", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsVisible(Token token)
		{
			bool ret;

			// Maintenance tokens bypass the visibility rules entirely.
			if (token.Domain == "$MAINTENANCE")
			{
				ret = true;
			}
			else
			{
				ret = this.MatchSimpleSecurityRules(Config.SelectSingleNode(m_xpath + "/security/visibility"), null, token);
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity)
			{
				Sioux.Audit("Visibility " + (ret ? "GRANTED" : "DENIED") + " for " + token.Account + " on " + this.Id + " ('" + this.Name + "')", !ret);
			}
			return ret;
		}

		public bool IsVisibleByInstance(string instance)
		{
			// Checked before the queue type, so the admin instance also sees virtual and local
			// queues.
			if (instance == "$admin") return true;

			if (this.m_type == QueueType.Virtual || this.m_type == QueueType.LOCAL)
			{ // always hidden
				return false;
			}

			// ID must be a valid Xml id
			KTL.CheckIsValidXmlId(instance, null);

			var iNode = Config.SelectSingleNode("instances/instance[@id=\"" + instance + "\"]");
			if (iNode == null)
			{
				throw new ArgumentException("Instance '" + instance + "' was not found", "instance");
			}

			if (iNode.GetTagBool("restrict-queues/view-all", false))
			{ // allow any queue by default
				return true;
			}

			XmlNode qNode = iNode.SelectSingleNode("restrict-queues/queues/queue[@id=\"" + this.Id + "\"]");
			// A queue listed without a convertible value counts as visible. A queue that is not
			// listed is hidden.
			return qNode != null && StringConverters.ToBoolean(qNode.InnerText, true);
		}

		public ProfileChain GetSecurityProfileChain(string templateId)
		{
			var res = GetAclChain(templateId, null);
			return res.GetChain();
		}

		/// <summary>Returns the "effective" ACL node of this queue in the inheritance chain specific for this queue</summary>
		public ProfileAclChain GetAclChain(string templateId, ProfileAclChain chain)
		{

			Contract.NotNullOrEmpty(templateId, nameof(templateId));
			if (chain == null)
			{ // New chain
				chain = new ProfileAclChain(templateId);
			}
			else if (chain.TemplateId != templateId)
			{ // Incoherent
				throw new ArgumentException("The supplied chain does not match the specified template id", nameof(chain));
			}

			// This queue's node goes first, and the group then appends its own and its parents'.
			// If the group is unknown, the caller's chain has already received this queue's node
			// when the exception is thrown.
			chain.Add(GetAclNode(templateId));

			// chain
			if (this.Group == null)
			{
				throw new InvalidOperationException("Queue[" + this.Id + "] cannot compute ACL chain, group[" + this.GroupId + "] is unknown...");
			}
			return this.Group.GetAclChain(templateId, chain);
		}

		/// <summary>Returns the "effective" ACL node of this queue in the inheritance chain specific for this queue</summary>
		public ProfileAclNode GetAclNode(string templateId)
		{
			var aclNode = m_cacheAcls.Get(templateId);
			if (aclNode == null)
			{
					aclNode = new ProfileAclNode(this.Context.Profiles, ProfileScope.Queue, this.Id, m_config, templateId);
					m_cacheAcls.Set(aclNode);
			}
			return aclNode;
		}

		public void UpdateAclNode(string templateId, XmlNode node, bool dontSaveNow)
		{
			Contract.NotNull(templateId, nameof(templateId));
			Contract.NotNull(node, nameof(node));

			var aclNode = GetAclNode(templateId);
			aclNode.UpdateInfo(node);

			// must trigger version change
			this.BumpVersionAndClearCaches(dontSaveNow);
		}

		/// <summary>Returns the current security profile associated with this queue</summary>
		public Profile GetSecurityProfile(string templateId)
		{
			Contract.NotNull(templateId, nameof(templateId));

			var node = this.GetAclNode(templateId);
			return node.GetProfile();
		}

		/// <summary>Test if the queue is in an error state and shall not accept new jobs</summary>
		/// <returns>True if the queue is in an error state</returns>
		public bool IsError
		{
			get
			{
				var status = this.Status;
				return status == HALDeviceStatus.Error || status == HALDeviceStatus.Fatal;
			}
		}

		/// <summary>Test if the queue is in a warning state, but still able to accept new jobs</summary>
		/// <returns>True if the queue is in a warning state</returns>
		public bool IsWarning
		{
			get
			{
				return this.Status == HALDeviceStatus.Warning;
			}
		}

		/// <summary>Test if the queue is ready to print</summary>
		/// <returns>True if the queue is ready to accept new jobs</returns>
		public bool IsReady
		{
			get
			{
				var status = this.Status;
				// Waiting for wakeup and processing both still count as able to accept jobs.
				return status == HALDeviceStatus.Ready || status == HALDeviceStatus.WaitingForWakeup || status == HALDeviceStatus.Processing;
			}
		}

		protected virtual string GetVendorDetectionMode()
		{
			if (m_cache.QueueVendorDetection == null)
			{
				// Resolved as queue, then group, then server. "group" with no group attached
				// resolves to "auto". A group value of "server" falls through to the server
				// setting. A server value is used as is, with no further lookup.
				string detection = m_config.GetString("queue-vendor", "group");
				if (string.Equals(detection, "group", StringComparison.OrdinalIgnoreCase))
				{ // use the borough's settings
					detection = this.Group?.ConfigNode.GetString("queue-vendor", null) ?? "auto";
				}
				if (string.Equals(detection, "server", StringComparison.OrdinalIgnoreCase))
				{ // fallback to the server's settings
					detection = this.Server.Settings.ConfigNode.GetString("queue/vendor", "auto");
				}

				// Cached until the queue caches are cleared, for example by
				// BumpVersionAndClearCaches.
				m_cache.QueueVendorDetection = detection;
			}
			return m_cache.QueueVendorDetection!;
		}

		/// <summary>Vendor auto-detection mode</summary>
		/// <returns>Either "auto", "manual" or "off". If in "manual" mode, UniversalValues are used.</returns>
		public string VendorDetection
		{
			get
			{
				return GetVendorDetectionMode();
			}
		}

		protected virtual string GetColorCapableMode()
		{
			if (m_cache.QueueColor == null)
			{
				string color = m_config.GetString("queue-color", "group");
				if (string.Equals(color, "group", StringComparison.OrdinalIgnoreCase))
				{	// use the borough's settings
					color = this.Group?.ConfigNode.GetString("queue-color", null) ?? "auto";
				}
				if (string.Equals(color, "server", StringComparison.OrdinalIgnoreCase))
				{	// fallback to the server's settings
					color = this.Server.Settings.ConfigNode.GetString("queue/color", "auto"); // auto|true|false
				}

				m_cache.QueueColor = color;
			}
			return m_cache.QueueColor!;
		}

		/// <summary>Can this device produce color prints</summary>
		/// <returns>True if the device has a color printer</returns>
		public virtual bool IsColorCapable
		{
			get
			{
				// A mode that does not convert to a boolean counts as not color capable. Duplex
				// and large fall back to true instead.
				return StringConverters.ToBoolean(GetColorCapableMode(), false);
			}
		}

		protected virtual string GetDuplexCapableMode()
		{
			if (m_cache.QueueDuplex == null)
			{
				string duplex = m_config.GetString("queue-duplex", "group");
				if (string.Equals(duplex, "group", StringComparison.OrdinalIgnoreCase))
				{ // use the borough's settings
					// Unlike vendor and color, a group without this setting yields "auto"
					// directly. The result is the same.
					duplex = this.Group?.ConfigNode.GetString("queue-duplex", "auto") ?? "auto";
				}
				if (string.Equals(duplex, "server", StringComparison.OrdinalIgnoreCase))
				{ // fallback to the server's settings
					duplex = this.Server.Settings.ConfigNode.GetString("queue/duplex", "auto");
				}

				m_cache.QueueDuplex = duplex;
			}
			return m_cache.QueueDuplex!;
		}

		/// <summary>Does the device support automatic duplex printing</summary>
		/// <returns>True if the device supports automatic duplex printing</returns>
		public virtual bool IsDuplexCapable
		{
			get
			{
				return StringConverters.ToBoolean(GetDuplexCapableMode(), true);
			}
		}

		protected virtual string GetLargeCapableMode()
		{
			if (m_cache.QueueLarge == null)
			{
				string large = m_config.GetString("queue-large", "group");
				if (string.Equals(large, "group", StringComparison.OrdinalIgnoreCase))
				{ // use the borough's settings
					large = this.Group?.ConfigNode.GetString("queue-large", "auto") ?? "auto";
				}
				if (string.Equals(large, "server", StringComparison.OrdinalIgnoreCase))
				{ // fallback to the server's settings
					large = this.Server.Settings.ConfigNode.GetString("queue/large", "auto");
				}

				m_cache.QueueLarge = large;
			}
			return m_cache.QueueLarge!;
		}

		/// <summary>Does the device support large pages (A3)</summary>
		/// <returns>True if the device supports large pages</returns>
		public virtual bool IsLargeCapable
		{
			get
			{
				return StringConverters.ToBoolean(GetLargeCapableMode(), true);
			}
		}

		/// <summary>True if the device is a multifunction printer with copy capabilities</summary>
		public virtual bool IsMfp
		{
			get { return this.HasTag("mfp"); }
		}

		public virtual string Kind
		{
			get
			{
				switch (this.Type)
				{
					case QueueType.Remote:
						// ">0" requires ".REMOTE." after the first character. Otherwise MFP is
						// tested before plotter, so a device tagged with both reports "mfp".
						return this.Id.IndexOf(".REMOTE.", StringComparison.Ordinal) > 0 ? "remote" : IsMfp ? "mfp" : IsPlotter ? "plotter" : "printer";
					case QueueType.Virtual:
						return "remote";
					default:
						return IsMfp ? "mfp" : IsPlotter ? "plotter" : "printer";
				}
			}
		}

		/// <summary>True if the device is a plotter</summary>
		public virtual bool IsPlotter
		{
			get { return this.HasTag("plotter"); }
		}

		/// <summary>Returns true of the device is a virtual queue (backup)</summary>
		public virtual bool IsVirtualQueue
		{
			get { return false; }
		}

		/// <summary>Returns true if the device is a universal queue (represents multiple queues)</summary>
		public virtual bool IsUniversalQueue
		{
			get { return false; }
		}

		/// <summary>Returns true if the device is a physical print queue (printer or MFP with some sort of IPP or Spooler driver)</summary>
		public virtual bool IsPhysicalQueue
		{
			get { return false; }
		}

		/// <summary>Returns true if the device is a fake printer that doesn't produce physical documents</summary>
		public virtual bool IsGhost
		{
			get { return false; }
		}

		/// <summary>Returns true if the device is low on paper</summary>
		public virtual bool IsPaperLow
		{
			get { return false; }
		}

		/// <summary>Returns true if the device is out of paper</summary>
		public virtual bool IsPaperOut
		{
			get { return false; }
		}

		/// <summary>Returns true if the device has a paper jam</summary>
		public virtual bool IsPaperJam
		{
			get { return false; }
		}

		/// <summary>Returns true if one of the toners is low</summary>
		public virtual bool IsTonerLow
		{
			get { return false; }
		}

		/// <summary>Returns true is one of the toners is almost at 0%</summary>
		public virtual bool IsTonerOut
		{
			get { return false; }
		}

		/// <summary>Returns true if the device can print jobs</summary>
		public virtual bool CanPrint
		{
			get { return true; }
		}

		public bool IsFailSafe
		{
			// Not inherited from the group; defaults to true when unset.
			get { return m_configAnalysis.GetBoolean("allow-fail-safe", true); }
		}

		public bool IsIgnoreSpoolTitle
		{
			get
			{
				// A non-empty local value overrides the group. With no group the flag is false.
				// The same pattern applies to the properties below.
				return m_configAnalysis.IsNotEmpty("ignore-spool-title") ? m_configAnalysis.GetBoolean("ignore-spool-title", false) : (this.Group?.IsIgnoreSpoolTitle ?? false);
			}
		}

		public bool IsObfuscateTitle
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("obfuscate-title") ? m_configAnalysis.GetBoolean("obfuscate-title", false) : (this.Group?.IsObfuscateTitle ?? false);
			}
		}

		public bool IsEncryptSpoolTitle
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("encrypt-spool-title") ? m_configAnalysis.GetBoolean("encrypt-spool-title", false) : (this.Group?.IsEncryptSpoolTitle ?? false);
			}
		}

		public bool IsSsoAccountMappingEnabled
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("sso-account-mapping") ? m_configAnalysis.GetBoolean("sso-account-mapping", false) : (this.Group?.IsSsoAccountMappingEnabled ?? false);
			}
		}

		public bool IsIgnoreSpoolIdentity
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-identity") ? m_configAnalysis.GetBoolean("ignore-spool-identity", false) : (this.Group?.IsIgnoreSpoolIdentity ?? false);
			}
		}

		public bool IsIgnoreSpoolStation
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-station") ? m_configAnalysis.GetBoolean("ignore-spool-station", false) : (this.Group?.IsIgnoreSpoolStation ?? false);
			}
		}

		/// <summary>Gets the <c>DOMAIN</c> to use for every spool pulled from this queue.</summary>
		public string? UseSpoolDomain
		{
			get
			{
				// "IGNORE" is returned when neither the queue nor the group sets a domain, so this
				// never returns null.
				return (m_configAnalysis.IsNotEmpty("use-spool-domain") ? m_configAnalysis.GetString("use-spool-domain", null) : this.Group?.UseSpoolDomain) ?? "IGNORE";
			}
		}

		public string? ForceSpoolDomain
		{
			get
			{
				// May return null when neither the queue nor the group sets it.
				return m_configAnalysis.IsNotEmpty("force-spool-domain") ? m_configAnalysis.GetString("force-spool-domain", null) : this.Group?.ForceSpoolDomain;
			}
		}

		public bool IsIgnoreSpoolCode
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-code") ? m_configAnalysis.GetBoolean("ignore-spool-code", false) : (this.Group?.IsIgnoreSpoolCode ?? false);
			}
		}

		public bool IsIgnoreSpoolMedia
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-media") ? m_configAnalysis.GetBoolean("ignore-spool-media", false) : (this.Group?.IsIgnoreSpoolMedia ?? false);
			}
		}

		public bool IsIgnoreSpoolCopies
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-numcopies") ? m_configAnalysis.GetBoolean("ignore-spool-numcopies", false) : (this.Group?.IsIgnoreSpoolCopies ?? false);
			}
		}

		public bool IsAutoFixSquaredCopies
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("autofix-squared-numcopies") ? m_configAnalysis.GetBoolean("autofix-squared-numcopies", false) : (this.Group?.IsAutoFixSquaredCopies ?? false);
			}
		}

		public bool IsIgnoreSpoolDuplex
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-duplex") ? m_configAnalysis.GetBoolean("ignore-spool-duplex", false) : (this.Group?.IsIgnoreSpoolDuplex ?? false);
			}
		}

		public bool IsIgnoreSpoolNup
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("ignore-spool-nup") ? m_configAnalysis.GetBoolean("ignore-spool-nup", false) : (this.Group?.IsIgnoreSpoolNup ?? false);
			}
		}

		public bool IsAutoDeleteLastEmptyPage
		{
			get
			{
				return m_configAnalysis.IsNotEmpty("auto-delete-last-empty") ? m_configAnalysis.GetBoolean("auto-delete-last-empty", false) : (this.Group?.IsAutoDeleteLastEmptyPage ?? false);
			}
		}

		public bool IsUseStationAsLogin
		{
			get
			{
				return m_configAnalysis.GetBoolean("use-station-as-login", false);
			}
		}

		public bool IsColorAutoMeansBlack
		{
			get
			{
				// Defaults to true when unset.
				return m_configAnalysis.GetBoolean("ignore-color-auto", true);
			}
		}

		public bool IsExtractLoginFromTitle
		{
			get
			{
				return m_configAnalysis.GetBoolean("extract-login-from-title", false);
			}
		}

		/// <summary>Mask used to extract a login from the spool title</summary>
		public string ExtractLoginFromTitleMask
		{
			get
			{
				return m_configAnalysis.GetString("extract-login-from-title-mask", null);
			}
		}

		public bool IsUseLoginAsPassword
		{
			get
			{
				return m_configAnalysis.GetBoolean("use-login-as-password", false);
			}
		}


		#region NetPod...

		/// <summary>True if this printer is a NetPod, and can be localized using a BoxId</summary>
		public bool IsNetPodEnabled
		{
			get
			{ // queue/config/netpod/box-enabled (bool)
				return m_config.GetBoolean("netpod/box-enabled", false);
			}
		}

		/// <summary>Gets/sets the NetPod BoxId (as displayed on the front panel, or calculated from the MAC address)</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-id</remarks>
		public string NetPodBoxId
		{
			get
			{
				return m_config.GetString("netpod/box-id", null);
			}
			set
			{
				m_config.SetString("netpod/box-id", value);
				// Only this setter schedules a save. The other NetPod setters leave persisting the
				// config to the caller.
				Config.SaveLater();
			}
		}

		/// <summary>Gets the NetPod Profile Id</summary>
		/// <remarks>Retrieved from the group if this queue is configured to use the group's profile</remarks>
		public string? NetPodProfileId
		{
			get
			{
				string? profileId = this.m_config.GetString("netpod/netpod-profile", null);
				// "$USEGROUP" is a marker, not a profile id. The group resolves the real value.
				if (profileId == "$USEGROUP")
				{ // trigger parent to compute the true netpod profile
					profileId = this.Group.NetPodProfileId;
				}
				return profileId;
			}
		}

		/// <summary>Gets the NetPod profile</summary>
		/// <remarks>%queues/queue[]/config/netpod/netpod-profile</remarks>
		public WesInstance? GetWesProfile()
		{
			var profileId = this.NetPodProfileId;
			// "$CUSTOM" means no shared WES profile applies, so null is returned as for an unset
			// profile.
			return profileId != null && profileId != "$CUSTOM" ?
				this.Context.Instances.GetWesInstance(profileId)
				: null;
		}

		/// <summary>Cleanup and simplify the queue's display name</summary>
		/// <returns>Returns the short friendly name of the NetPod session, or null if not configured</returns>
		public string GetNetPodFriendlyName()
		{
			string text = m_config.GetString("netpod/display-name", null);
			if (!string.IsNullOrEmpty(text))
			{ // override
				return text;
			}

			text = this.Name;
			// Names of 16 characters or fewer are kept as they are, and the result can still
			// exceed 16. Example: "Xerox WorkCentre 7855 PS" becomes "XRX WC 7855".
			if (text.Length > 16)
			{ // shorten long queue names
				text = text.Replace("Xerox ", "XRX ");
				text = text.Replace("KONICA MINOLTA ", "KoMi ");
				text = text.Replace("Kyocera ", "Kyo ");
				text = text.Replace("Lexmark ", "LX ");
				text = text.Replace("WorkCentre", "WC");
				// Must run before the plain "LaserJet" replacement, or "Color LaserJet" would
				// become "Color LJ".
				text = text.Replace("Color LaserJet", "CLJ");
				text = text.Replace("LaserJet", "LJ");
				text = text.Replace("Laser Printer", "LP");
				text = text.Replace("Universal ", "");
				// At most one driver suffix is stripped.
				if (text.EndsWith(" PS", StringComparison.Ordinal))
				{ // Remove ' PS' at the end
					text = text.Substring(0, text.Length - 3);
				}
				else if (text.EndsWith(" PS3", StringComparison.Ordinal))
				{ // Remove ' PS3' at the end
					text = text.Substring(0, text.Length - 4);
				}
				else if (text.EndsWith(" PCL", StringComparison.Ordinal))
				{ // Remove ' PCL' at the end
					text = text.Substring(0, text.Length - 4);
				}
				else if (text.EndsWith(" PCL 5c", StringComparison.Ordinal))
				{ // Remove ' PCL 5c' at the end
					text = text.Substring(0, text.Length - 7);
				}
				else if (text.EndsWith(" PCL6", StringComparison.Ordinal))
				{ // Remove ' PCL6' at the end
					text = text.Substring(0, text.Length - 5);
				}
				else if (text.EndsWith(" PCL 6", StringComparison.Ordinal))
				{ // Remove ' PCL 6' at the end
					text = text.Substring(0, text.Length - 6);
				}
			}

			return text;
		}

		/// <summary>Gets/sets the last known IP Address of the box</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-ip</remarks>
		public string NetPodLastKnownIpAddress
		{
			get
			{ // queue/config/netpod/box-ip (string)
				return m_config.GetString("netpod/box-ip", null);
			}
			set
			{
				m_config.SetString("netpod/box-ip", value);
			}
		}

		/// <summary>Gets/sets the last known MAC Address of the box</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-macaddress</remarks>
		public string NetPodLastKnownMacAddress
		{
			get
			{ // queue/config/netpod/box-macaddress (string)
				return m_config.GetString("netpod/box-macaddress", null);
			}
			set
			{
				m_config.SetString("netpod/box-macaddress", value);
			}
		}

		/// <summary>Gets/sets the MAC Address in use during the previous session</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-previous-macaddress</remarks>
		public string NetPodPreviousMacAddress
		{
			get
			{ // queue/config/netpod/box-previous-macaddress  (string)
				return m_config.GetString("netpod/box-previous-macaddress", null);
			}
			set
			{
				m_config.SetString("netpod/box-previous-macaddress", value);
			}
		}

		/// <summary>Gets/sets the last known HTTP User-Agent signature of the box</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-version</remarks>
		public string NetPodLastKnownUserAgent
		{
			get
			{ // queue/config/netpod/box-version (string)
				return m_config.GetString("netpod/box-version", null);
			}
			set
			{
				m_config.SetString("netpod/box-version", value);
			}
		}

		/// <summary>Gets/sets the last known WES api version of the box</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-protocol</remarks>
		public string NetPodLastKnownProtocolVersion
		{
			get
			{ // queue/config/netpod/box-protocol (string)
				return m_config.GetString("netpod/box-protocol", null);
			}
			set
			{
				m_config.SetString("netpod/box-protocol", value);
			}
		}

		/// <summary>Gets/sets the last time the device has been seen</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-last-register</remarks>
		public DateTime NetPodLastKnownRegisterDate
		{
			get
			{ // queue/config/netpod/box-last-register (date)
				return m_config.GetDate("netpod/box-last-register", DateTime.MinValue);
			}
			set
			{
				m_config.SetDate("netpod/box-last-register", value);
			}
		}

		/// <summary>Gets/sets the last time the device has been with a valid request</summary>
		/// <remarks>%queues/queue[]/config/netpod/box-last-action</remarks>
		public DateTime NetPodLastKnownActionDate
		{
			get
			{ // queue/config/netpod/box-last-action (date)
				return m_config.GetDate("netpod/box-last-action", DateTime.MinValue);
			}
			set
			{
				m_config.SetDate("netpod/box-last-action", value);
			}
		}

		#endregion

		#region WES / WDTP Device Session Handler
		/// <summary>Returns true if this queue uses a Device Session Handler that allows two ways communications</summary>
		public virtual bool SupportsDeviceSessionHandler => false;

		/// <summary>Returns the Device Session Handler instance that manages the communications with a device that require extended two ways communications</summary>
		/// <remarks>This only works for some NetPod based devices (without a serial bridge)</remarks>
		public virtual Renvolia.WES.WesDeviceSessionHandler?	DeviceSessionHandler => null;

		/// <summary>Attempts to retrieve the Device Session Handler instance that manages the communications with a device that require extended two ways communications</summary>
		/// <param name="handler">Receives the handler if it can be used with this queue, null otherwise</param>
		/// <param name="required">If true, throws when no handler is available</param>
		/// <returns>True if the queue supports Device Session Handlers and one was attached, false otherwise.</returns>
		/// <exception cref="InvalidOperationException"><c>required</c> was true, but this queue does not have a Device Session Handler attached</exception>
		/// <remarks>This only works for some NetPod based devices (without a serial bridge)</remarks>
		public virtual bool TryGetDeviceSessionHandler(out Renvolia.WES.WesDeviceSessionHandler? handler, bool required)
		{
			handler = null;
			// The base queue never has a handler, so it either throws or returns false.
			if (required)
				throw new InvalidOperationException("This type of queue does not support Device Session handlers");
			return false;
		}
		#endregion

		/// <summary>Returns true if the queue is monitoring one or more physical devices</summary>
		public virtual bool HasMonitoredDevices
		{
			get { return false; }
		}

		protected virtual HALQueuesCounters? GetStatusCounters()
		{
			return null;
		}

		protected virtual HALQueueMetaData? GetMetaData()
		{
			return null;
		}

		public IEnumerable<SupplyModel> GetSuppliesInfo(string serverId, string queueId, string queueGroupId)
		{
			// This is an iterator, so counters are generated only when the result is enumerated,
			// and again on each enumeration.
			var hsc = this.Context.DataLogger.GenerateCounters(serverId, queueId, queueGroupId);

			// Nothing is yielded when there are no counters, no SNMP data, or a negative ping
			// time.
			if (hsc != null && hsc.HasSnmp && hsc.PingTime >= TimeSpan.FromTicks(0))
			{
				// Always ten entries in a fixed order: four toners, four drums, then fuser and
				// transfer. Names repeat between toner and drum, so name and type together
				// identify an entry.
				yield return new SupplyModel
				{
					Name = "Black",
					Level = hsc.SupplyTonerBlack,
					Type = SupplyType.TONER
				};
				yield return new SupplyModel
				{
					Name = "Cyan",
					Level = hsc.SupplyTonerCyan,
					Type = SupplyType.TONER
				};
				yield return new SupplyModel
				{
					Name = "Magenta",
					Level = hsc.SupplyTonerMagenta,
					Type = SupplyType.TONER
				};
				yield return new SupplyModel
				{
					Name = "Yellow",
					Level = hsc.SupplyTonerYellow,
					Type = SupplyType.TONER
				};

				yield return new SupplyModel
				{
					Name = "Black",
					Level = hsc.SupplyDrumBlack,
					Type = SupplyType.DRUM
				};
				yield return new SupplyModel
				{
					Name = "Cyan",
					Level = hsc.SupplyDrumCyan,
					Type = SupplyType.DRUM
				};
				yield return new SupplyModel
				{
					Name = "Magenta",
					Level = hsc.SupplyDrumMagenta,
					Type = SupplyType.DRUM
				};
				yield return new SupplyModel
				{
					Name = "Yellow",
					Level = hsc.SupplyDrumYellow,
					Type = SupplyType.DRUM
				};

				yield return new SupplyModel
				{
					Name = "Fuser",
					Level = hsc.SupplyFuser,
					Type = SupplyType.MAINT
				};
				yield return new SupplyModel
				{
					Name = "Transfer",
					Level = hsc.SupplyTransfer,
					Type = SupplyType.MAINT
				};
			}
		}

	}
}
