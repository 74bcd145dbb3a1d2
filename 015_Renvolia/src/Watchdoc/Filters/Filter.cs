namespace Renvolia.Watchdoc.Filters
{
	using System;
	using System.Xml;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Configuration;
	using Renvolia.Tools;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Security.Cryptography;
	using Renvolia.Tools.Crystal;
	using Renvolia.Authentication;
	using Renvolia.Globalization.Wml;
	using Spooling;
	using Renvolia.Watchdoc.HAL;
	using System.Net.Http;
	using System.Text;
	using Renvolia.Diagnostics;
	using Renvolia.Text;
	using Renvolia.Watchdoc.Printing;

	/// <summary>Represent a Watchdoc Filter.
	/// A filter is used to determine if a <see cref="IPrinterQueue">printer queue</see>, <see cref="IJob">printing job</see> or <see cref="Token">user</see> matches an arbitrary set of rules.
	/// Instances of <see cref="Filter"/> are created by a <see cref="FilterManager"/> and are read-only.
	/// To modify, create or delete a filter, use the method available in the <see cref="FilterManager"/> itself.
	/// </summary>
	[DebuggerDisplay("Id={m_id}, Type={m_type}")]
	public sealed class Filter : IReplicableItem
	{

		#region Private Fields ...

		private string m_id;
		private string m_guid;
		private FilterType m_type = FilterType.Invalid;
		private FilterRule[] m_rules;
		private string m_xpath;
		/// <summary>
		/// m_isUser to m_isGeneric are recomputed from the rule types on every Refresh. m_isRole
		/// and m_isSystem come from the id prefix.
		/// </summary>
		private bool m_isUser;
		private bool m_isStation;
		private bool m_isJob;
		private bool m_isQueue;
		private bool m_isGeneric;
		private bool m_isSystem;
		private bool m_isRole;

		private ConfigNode m_config;

		#endregion

		#region Static Utility Methods

		/// <summary>Gets the XPath expression necessary to select the node of this filter in the configuration file</summary>
		/// <param name="filterId">Identifier of the filter</param>
		/// <returns>"filters/filter[&#64;id='...']"</returns>
		public static string GetXPathFromId(string filterId)
		{
			Contract.NotNullOrEmpty(filterId);
			// The id is upper-cased, so "guests" selects filters/filter[@id='GUESTS']. Ids stored
			// in the configuration must be upper case to be found this way.
			return "filters/filter[@id='" + filterId.ToUpperInvariant() + "']";
		}

		#endregion

		#region Constructors ...

		/// <summary>Load the filter given a property bag</summary>
		/// <param name="manager">Parent filter manager</param>
		/// <param name="node">Xml node holding the filter properties</param>
		public Filter(FilterManager manager, XmlNode node)
		{
			Contract.NotNull(manager);
			Contract.NotNull(node);

			this.Manager = manager;
			this.Load(node);
		}

		/// <summary>Loads a partially-filled filter for unit tests</summary>
		/// <param name="manager">Parent filter manager</param>
		/// <param name="id">Id of the filter</param>
		/// <param name="guid">Guid of the filter</param>
		/// <param name="version">Version of the filter</param>
		/// <param name="owner">Owner of the filter</param>
		/// <param name="modified">Local modified date</param>
		/// <param name="modifiedUtc">UTC modified date</param>
		/// <param name="etag">Tag of the filter</param>
		/// <param name="xml">Fragment of xml as it would henser from the xml file, or from different server (ex: /filter/rules[@type='Accept']...</param>
		/// <exception cref="ArgumentNullException">if <paramref name="xml"/> is null</exception>
		/// <exception cref="XmlException">if the <paramref name="xml"/> contains invalid xml</exception>
		/// <remarks>This ctor does not save the new configuration to the xml file! DO NOT USE THIS DIRECTLY IN NORMAL CODE!</remarks>
		public Filter(
			FilterManager manager,
			string id,
			string guid,
			long version,
			string owner,
			DateTime modified,
			DateTime modifiedUtc,
			string etag,
			string xml
		)
		{
			Contract.NotNull(manager);
			Contract.NotNull(id);
			// The id is validated before it becomes part of the XPath below.
			KTL.CheckIsValidXmlId(id);

			this.Manager = manager;
			this.m_id = id;
			this.m_guid = guid;
			this.m_xpath = manager.GetXPathFromId(id);
			this.m_config = Config.GetConfigNode(m_xpath);
			// A system id such as "$ROLE_ADMIN" starts with '$', not "ROLE_", so it is flagged
			// system but not role.
			this.m_isRole = id.StartsWith("ROLE_", StringComparison.Ordinal);
			this.m_isSystem = id.StartsWith("$", StringComparison.Ordinal);
			// SetConfig creates the node when it is missing, and ends with Refresh, which loads
			// the type and rules.
			this.SetConfig(xml, guid, version, owner, modified, modifiedUtc, etag);
		}

		#endregion

		#region Privates Methods ...

		private void Load(XmlNode node)
		{
			m_id = KTL.GetAttribute(node, "id");
			// A missing or empty id attribute is rejected before any XPath is built from it.
			if (String.IsNullOrEmpty(m_id))
			{
				throw new ArgumentException("XML node does not contain a valid 'id' attribute!", "node");
			}
			KTL.CheckIsValidXmlId(m_id);
			m_xpath = Manager.GetXPathFromId(m_id);

			// The config node must be set before Refresh, which reads every attribute through it.
			m_config = Config.GetConfigNode(m_xpath);

			Refresh();
		}

		private void Refresh()
		{
			if (String.IsNullOrEmpty(m_id)) throw new InvalidOperationException("The filter has no valid Id!");

			// Re-read the node first so the attributes below reflect the current configuration.
			m_config.Update();

			m_isRole = m_id.StartsWith("ROLE_", StringComparison.Ordinal);
			m_isSystem = m_id.StartsWith("$", StringComparison.Ordinal);

			m_guid = m_config.GetString("@item-guid");
			// A filter seen without a GUID gets one now, persisted with version 1.
			if (String.IsNullOrEmpty(m_guid))
			{ // on doit l'initialiser !

				if (m_isSystem)
				{
					// System roles get fixed GUIDs so every server refers to the same role by the
					// same item. Any other '$' id keeps no GUID here.
					switch (m_id)
					{
						case "$ROLE_ADMIN": m_guid = "57415443-4844-4f43-0006-000000000012"; break;
						case "$ROLE_GUEST": m_guid = "57415443-4844-4f43-0006-000000000013"; break;
						case "$ROLE_ADMINSYSTEM": m_guid = "57415443-4844-4f43-0006-000000000014"; break;
						case "$ROLE_STATS": m_guid = "57415443-4844-4f43-0006-000000000015"; break;
						case "$ROLE_ADMINCOST": m_guid = "57415443-4844-4f43-0006-000000000016"; break;
						case "$ROLE_ADMINUSERS": m_guid = "57415443-4844-4f43-0006-000000000017"; break;

						case "$ROLE_MANAGEPMV": m_guid = "57415443-4844-4f43-0006-000000000018"; break;
						case "$ROLE_ADMINPMV": m_guid = "57415443-4844-4f43-0006-000000000019"; break;
						case "$ROLE_ADMINQUEUES": m_guid = "57415443-4844-4f43-0006-000000000020"; break;
						case "$ROLE_MANAGEQUEUES": m_guid = "57415443-4844-4f43-0006-000000000021"; break;
						case "$ROLE_ARCHIVES": m_guid = "57415443-4844-4f43-0006-000000000022"; break;
						case "$ROLE_PREVIEW": m_guid = "57415443-4844-4f43-0006-000000000023"; break;
						case "$ROLE_VIEW_USERPRIVACY": m_guid = "57415443-4844-4f43-0006-000000000024"; break;
						case "$ROLE_GALTARO": m_guid = "57415443-4844-4f43-0006-000000000025"; break;

						default: break;

					}

				}
				else
				{
					// Ordinary filters get a freshly generated identifier.
					m_guid = FilterManager.GetNewFilterId();
				}
				
				m_config.SetString("@item-guid", m_guid);
				m_config.SetLong("@item-version", 1L);
				if (Sioux.IsInfo) Sioux.Info("Generated GUID {" + m_guid + "} for " + (m_isRole ? "role" : "filter") + " " + m_id + " ('" + this.Name + "')");
				if (m_config.GetString("@enabled") != null)
				{ // do not keep the 'enabled' attribute !
					((XmlElement) m_config.Node).RemoveAttribute("enabled");
				}
			}

			var node = Config.SelectSingleNode(m_xpath);
			m_rules = null;

			// A missing rules/@type yields "Invalid", which the next line rejects. Parsing ignores
			// case, and an unknown name throws ArgumentException.
			var sType = node.GetTag("rules/@type", "Invalid");
			m_type = (FilterType) Enum.Parse(typeof(FilterType), sType, true);
			if (m_type == FilterType.Invalid) throw new SiouxConfigurationException("Invalid filter type in rules/@type!");
			// Flags are cleared and set again from the current rules, so a reload drops the types
			// of removed rules.
			m_isUser = m_isStation = m_isJob = m_isQueue = m_isGeneric = false;

			if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug($"Filter {m_id} loaded: name={this.Name}, description={this.Description} type={m_type}");

			var rules = node.SelectNodes("rules/rule");
			// Rules keep document order, and IsMatch evaluates them in that order, so reordering
			// the XML changes results.
			m_rules = new FilterRule[rules.Count];
			int count = 0;
			foreach (XmlNode rule in rules)
			{
				var fr = new FilterRule(rule);
				m_rules[count++] = fr;
				if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug(" - " + fr.ToString());
				switch (fr.Type)
				{
					case RuleType.User: m_isUser = true; break;
					case RuleType.Station: m_isStation = true; break;
					case RuleType.Job: m_isJob = true; break;
					case RuleType.Queue: m_isQueue = true; break;
					case RuleType.Generic: m_isGeneric = true; break;
				}
			}

		}

		#endregion

		#region Public Methods ...

		/// <summary>Match this filter against an user, printing job or printer queue</summary>
		/// <param name="token">User token (null if the user is not defined)</param>
		/// <param name="job">Optional Job</param>
		/// <param name="queue">Optional Queue. If <paramref name="queue"/> is null, the queue will be the parent of <paramref name="job"/> (if not null).</param>
		/// <param name="queueGroup">Optional queue group. If <paramref name="queueGroup"/> is null, the queue group will be the group of <paramref name="queue" /> (if not null)</param>
		/// <returns>True if the rules match, false if they did not</returns>
		/// <remarks><paramref name="token"/>, <paramref name="job"/> and <paramref name="queue"/> should not be all null</remarks>
		public bool IsMatch([AllowNull] Token token, IJob job = null, IPrinterQueue queue = null, IPrinterGroup queueGroup = null)
		{
			DateTime startDate = DateTime.UtcNow;

			if ((startDate.Ticks % 100L) == 50L && new StackTrace().FrameCount > 1000)
			{ // ALERT: on est surement dans une boucle infinie (default 1 frame sur 100)
				Sioux.EventLog("PERFORMANCE ALERT !!! The filter '" + m_id + "' is causing an infinite recursion loop in " + Oem.Watchdoc.Name + ", and is propably hammering the performances of the server. You *MUST* log in and change the configuration of filter '" + this.Name + "' (" + m_id + ") to stop calling itself (via rules userIsRole or filterMatch) ! " + Oem.Watchdoc.Name + " will continue to flood the event log until this problem is resolved.", EventLogEntryType.Error);
				throw new InvalidOperationException("StackOverFlow ERROR in filter '" + m_id + "' ! The execution of this filter has been stopped because it is causing an infinite loop! YOU *MUST* DO SOMETHING ABOUT IT !!!! Performances will be very poor until then.");
			}

			try
			{

				if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug($"Checking filter {m_id} with {token} and {job} and queue {queue}");

				// Shortcut for a role's own token (see GetToken): it matches itself without
				// running the rules, but only when no job is given.
				if (token != null && job == null && IsRole)
				{
					if (token.Domain == FilterManager.RoleDomain && token.Name == Id)
					{
						return true;
					}
				}

				// Derived before the rules so each rule sees a queue and group even when only a
				// job is given.
				if (queue == null && job != null) queue = job.Parent;
				if (queueGroup == null && queue != null) queueGroup = queue.Group;


				// The first Accept or Reject outcome, on either the matching or the non-matching
				// branch, decides. Any other outcome moves on. Example: with rule A (yes=Continue,
				// no=Reject) and rule B (yes=Accept), a failing A gives false, and passing A and B
				// gives true.
				foreach (var rule in m_rules)
				{
					if (rule.IsMatch(this.Manager.Context, token, job, queue, queueGroup))
					{
						if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug($"> {m_id}/{rule.Action}({rule.Param}) => YES [{rule.Yes}]");
						var yes = rule.Yes;
						if (yes == FilterType.Reject) return false;
						if (yes == FilterType.Accept) return true;
						continue;
					}

					if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug($"> {m_id}/{rule.Action}({rule.Param}) => NO [{rule.No}]");
					var no = rule.No;
					if (no == FilterType.Reject) return false;
					if (no == FilterType.Accept) return true;
					
				}

			}
			catch (StackOverflowException x)
			{
				Sioux.Fatal("ALERT ! StackOverflowException caught while matching filter '" + Name + "' (" + m_id + "). This can be caused by an infinite recursion from action 'userIsRole' or 'filterMatch'. Attempting to recover from exception...", x);
				throw new InvalidOperationException("Stack Overflow ERROR in filter '" + m_id + "' ! The execution of this filter has been stopped because it is causing an infinite loop! YOU *MUST* DO SOMETHING ABOUT IT !!!! Performances will be very poor until then.");
			}
			catch (Exception x)
			{
				// A failing rule is logged and swallowed, so the result falls through to the
				// filter's default action instead of propagating.
				Sioux.Error("Execution of filter '" + Name + "' (" + m_id + ") failed : " + x.Message);
			}

			if (Sioux.IsDebug && Manager.IsFilterDebug) Sioux.Debug($">> {m_id} => ELSE [{m_type}]");

			// The default action applies when no rule decides. A default of Continue is a
			// configuration error and throws.
			if (m_type == FilterType.Reject)
				return false;
			else if (m_type == FilterType.Accept)
				return true;
			else
				throw new InvalidOperationException($"Default action for rule {this} cannot be set to Continue!");
		}

		#endregion

		#region IReplicableItem Properties & Methods ...

		/// <summary>Return the <see cref="XmlNode">XML</see> fragment contained in the configuration file that describe this filter.
		/// </summary>
		/// <returns>Expected example:<code>&lt;filter id="ID_ROLE_ADMIN" item-guid="..." item-version="1" ...</code></returns>
		public XmlNode GetConfig()
		{
			// Locks the instance like SetConfig, so a read does not interleave with a replacement.
			lock (this)
			{
				return Config.SelectSingleNode(m_xpath);
			}
		}

		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			// Null or empty xml is rejected before the lock is taken.
			Contract.NotNullOrEmpty(xml);

			lock (this)
			{ // pour que personne ne touche au filter pendant la modif
				var xdoc = new XmlDocument();
				xdoc.LoadXml(xml);
				if (xdoc.DocumentElement == null) throw new ArgumentException("XML has not root element!", "xml");
				if (xdoc.DocumentElement.Name != "filter") throw new ArgumentException("The root node is not /filter (=" + xdoc.DocumentElement.Name + ")", "xml");
				var node = Config.SelectSingleNode(m_xpath);
				long ver;
				if (node == null)
				{
					node = Manager.ConfigFilters.CreateNode("filter");
					KTL.SetAttribute(node, "id", m_id);
					// A new node starts at the given version, or 1 when none is given.
					ver = newVersion > 0 ? newVersion : 1;
				}
				else
				{
					// Without an explicit version the stored one is incremented, so a stored 4
					// becomes 5.
					ver = newVersion > 0 ? newVersion : KTL.GetAttributeLong(node, "item-version", 0L) + 1;
				}

				// Only the children are replaced. Attributes of the stored node, including id,
				// stay unless overwritten below.
				node.InnerXml = xdoc.DocumentElement.InnerXml;

				// Optional values are written only when supplied. An empty guid, MinValue dates or
				// a null etag leave the existing attributes as they are.
				if (!String.IsNullOrEmpty(newGuid)) KTL.SetAttribute(node, "item-guid", newGuid);
				KTL.SetAttribute(node, "item-version", ver);
				if (dateModified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", dateModifiedUtc);
				if (etag != null) KTL.SetAttribute(node, "item-etag", etag);
				if (!String.IsNullOrEmpty(newOwner)) KTL.SetAttribute(node, "item-owner", newOwner);

				// With an owner given, the write is deferred through SaveLater instead of saved at
				// once.
				if (String.IsNullOrEmpty(newOwner))
				{ // le createur demande explicitement a sauver la conf !
					Config.Save(); // this will also update the filter collection (and rebuild the xpath index!)
				}
				else
				{
					Config.SaveLater(); // à sauvegarder
				}

				//Config - on rebuild tout
				Refresh();

			}
		}

		#endregion

		#region Public Properties ...

		/// <summary>Tag identifier of the filter, unique in the list of filters</summary>
		public string Id
		{
			get { return m_id; }
		}

		/// <summary>Parent filter manager</summary>
		public FilterManager Manager
		{
			get;
		}

		/// <summary>Localized display name of the filter</summary>
		public string Name
		{
			get { return this.GetLocalizedName(null); }
		}

		/// <summary>Localized description of the filter</summary>
		public string Description
		{
			get { return this.GetLocalizedDescription(null); }
		}

		/// <summary>Return the localized name of the filter, in the specified language (or already loaded language if null)</summary>
		public string GetLocalizedName(WmlLanguagePack wmlPack)
		{
			if (wmlPack == null) wmlPack = WmlMessages.CurrentApplication.GetLanguagePack();
			if (String.IsNullOrEmpty(m_id)) throw new InvalidOperationException("Filter not loaded!");
			// For '$' ids, a configured name is returned untranslated, else the language-pack
			// message. Other ids pass the configured name, or the id itself, through Translate.
			if (m_id[0] != '$')
			{ // nom configurable
				return wmlPack.Translate(m_config.GetString("filter-name", m_id));
			}
			else
			{

				return m_config.GetString("filter-name") ?? wmlPack.GetMessage("filters/default-filters/filter/" + m_id + "/name");
			}
		}

		/// <summary>Return the localized description of the filter, in the specified language (or already loaded language if null)</summary>
		public string GetLocalizedDescription(WmlLanguagePack wmlPack)
		{
			if (wmlPack == null) wmlPack = WmlMessages.CurrentApplication.GetLanguagePack();
			if (String.IsNullOrEmpty(m_id)) throw new InvalidOperationException("Filter not loaded!");
			if (m_id[0] != '$')
			{ // nom configurable
				return wmlPack.Translate(m_config.GetString("filter-description"));
			}
			else
			{
				return m_config.GetString("filter-description") ?? wmlPack.GetMessage("filters/default-filters/filter/" + m_id + "/description");
			}
		}

		/// <summary>Display message of the filter</summary>
		public string Message
		{
			get
			{
				// The description is preferred, and the name is used only when the description is
				// empty.
				var desc = this.GetLocalizedDescription(null);
				if (!String.IsNullOrEmpty(desc)) return desc;
				return this.GetLocalizedName(null);
			}
		}

		/// <summary>TAG del'entité du filtre, c'est à dire un paramètre du type rule/action="setTag" param="<i>tag</i>"</summary>
		public string Tag
		{
			get { return m_config.GetString("filter-tag"); }
		}

		/// <summary>Type du filtre : action par défaut (Accept ou Reject) lorsqu'aucune règle ne décide</summary>
		public FilterType Type
		{
			get { return m_type; }
		}

		/// <summary>Renvoi les conditions de tests de ce filtre</summary>
		public FilterRule[] Rules
		{
			get { return m_rules; }
		}

		/// <summary>Renvoi true si le filtre peut être utilisé sur un utilisateur (important pour l'administration)</summary>
		public bool IsUserType
		{
			get { return m_isUser; }
		}

		/// <summary>Renvoi true si le filtre peut être utilisé sur une station (important pour l'administration)</summary>
		public bool IsStationType
		{
			get { return m_isStation; }
		}

		/// <summary>Renvoi true si le filtre peut être utilisé sur un job (important pour l'administration)</summary>
		public bool IsJobType
		{
			get { return m_isJob; }
		}

		/// <summary>Renvoi true si le filtre peut être utilisé sur une queue (important pour l'administration)</summary>
		public bool IsQueueType
		{
			get { return m_isQueue; }
		}

		/// <summary>Renvoi true si le filtre peut être utilisé sur une queue ou une station (important pour l'administration)</summary>
		public bool IsGenericType
		{
			get { return m_isGeneric; }
		}

		/// <summary>Return true if the filter is a role (ie begin with "ROLE_")</summary>
		public bool IsRole
		{
			get { return m_isRole; }
		}

		/// <summary>Return true if the filter is a System role (ie begin with $)</summary>
		public bool IsSystem
		{
			get { return m_isSystem; }
		}

		public bool IsUsed
		{
			get { return Manager.IsCurrentlyUsed(m_id); }
		}

		public int Weight
		{
			get { return m_config.GetInt("weight", 0); }
		}

		public string ContactEmail
		{
			get { return m_config.GetString("contact-mail"); }
		}

		public bool HiddenFromStatistics
		{
			get { return m_config.GetBoolean("stats-hidden", false); }
		}

		#endregion

		public Token GetToken()
		{
			// Builds a group token in the role domain whose Name is the filter id, the form
			// IsMatch recognises as the role itself.
			var t = Token.Create(null);
			t.IsGroup = true;
			t.IsAnonymous = false;
			t.Name = m_id;
			t.Domain = FilterManager.RoleDomain;
			t.FullName = Name;
			t.Account = FilterManager.RoleDomain + @"\" + m_id;
			var email = this.ContactEmail;
			// Falls back to the server's admin address when the filter has no contact mail.
			if (String.IsNullOrEmpty(email)) email = Manager.Context.Server.AdminMail;
			t.EMail = email;
			return t;
		}

		#region IReplicableItem Members

		public ConfigNode ConfigNode
		{
			get { return m_config; }
		}

		public override string ToString()
		{
			// Flag letters: $ system, R role, U user, J job, Q queue, S station, G generic.
			return $"Filter[{m_id}]\"{Name}\"(type={m_type},{(m_isSystem ? "$" : "")}{(m_isRole ? "R" : "")}{(m_isUser ? "U" : "")}{(m_isJob ? "J" : "")}{(m_isQueue ? "Q" : "")}{(m_isStation ? "S" : "")}{(m_isGeneric ? "G" : "")})";
		}

		#region IReplicableItem Members

		public string ItemType
		{
			get { return "filter"; }
		}

		public string ItemGUID
		{
			get { return m_guid; }
		}

		public long ItemVersion
		{
			// Reads 0 when the attribute is absent.
			get { return m_config.GetLong("@item-version", 0L); }
		}

		public string ItemLocalId
		{
			get { return m_id; }
		}

		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag"); }
		}

		public bool ItemScopeIsLocal
		{
			// Local unless is-global is set to true.
			get { return !m_config.GetBoolean("is-global", false); }
		}

		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner"); }
		}

		public string ItemGetData(out string format)
		{
			format = "xml";
			// The whole node, including its item-* attributes.
			return m_config.OuterXml;
		}

		/// <summary>
		/// Lists only direct dependencies. Returns null, not an empty list, when no rule references
		/// another filter.
		/// </summary>
		public List<IReplicableItem> ItemGetDependencies()
		{
			// ATTENTION : source de recursion infinie !

			List<IReplicableItem> deps = null;

			foreach (FilterRule fr in this.Rules)
			{
				switch (fr.Action)
				{
					case RuleAction.userIsRole:
					case RuleAction.userIsNotRole:
						{
							// User and role actions accept a filter id or a role name, while
							// filter actions accept an id only. Unresolved parameters are skipped
							// without error.
							var filter = Manager.GetFilter(fr.Param) ?? Manager.GetRoleByName(fr.Param);
							if (filter != null)
							{
								if (deps == null) deps = new List<IReplicableItem>();
								deps.Add(filter);
							}
							break;
						}
					case RuleAction.filterMatch:
					case RuleAction.filterDoesNotMatch:
						{
							var filter = Manager.GetFilter(fr.Param);
							if (filter != null)
							{
								if (deps == null) deps = new List<IReplicableItem>();
								deps.Add(filter);
							}
							break;
						}
				}
			}

			return deps;
		}

		#endregion

		#endregion

		#region Logging...

		private static readonly SiouxSink Sioux = new SiouxSink("FLT", "Filter");

		#endregion

	}

}
