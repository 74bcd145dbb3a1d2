/*
 * Loads profile templates and profiles from the "profiles" config subtree into two dictionaries
 * guarded by one reader-writer lock, and repairs that config as it goes. An incomplete
 * PT_QUEUE_USAGE template is dropped, missing built-in templates and profiles are rebuilt from
 * fixed XML, and PR_SRV_QUEUE_USAGE gets its rights migrated when its template was rebuilt; a save
 * is scheduled only if something changed. Init must succeed before GetTemplate, GetProfile, the
 * Remove and Enum methods or CreateProfile, which all throw while IsReady is false; Shutdown
 * clears everything again. On a domain slave, the replication methods insert, update or delete
 * profiles sent by a master, using item GUIDs to detect conflicting local entries.
 */
namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor;

	public class ProfileManager
	{
		/// <summary>
		/// Log sink for this manager; malformed config entries are logged as fatal but loading goes
		/// on with the next entry.
		/// </summary>
		private static readonly SiouxSink Sioux = new("PRFL", "ProfileManager");

		public WatchdocContext Context { get; }

		/// <summary>
		/// Assigned by Init and reset to ConfigNode.Empty by Shutdown; ProfileTemplate reads
		/// ConfigProfiles in its constructor, so templates can only be built once Init has set it.
		/// </summary>
		public Renvolia.Configuration.ConfigNode ConfigProfiles;
		public Renvolia.Configuration.ConfigNode ConfigGeneral;

		/// <summary>
		/// Profile template for Admins
		/// </summary>
		public const string TemplateWebAdmin = "PT_WEB_ADMIN";

		/// <summary>
		/// Profile templates for basic stats and management
		/// </summary>
		public const string TemplateQueueUsage = "PT_QUEUE_USAGE";

		/// <summary>
		/// Profile to administer the Server Web UI
		/// </summary>
		public const string ProfileServerWebAdmin = "PR_SRV_WEB_ADMIN";

		/// <summary>
		/// Profile for use of queues on the server
		/// </summary>
		public const string ProfileServerQueueUsage = "PR_SRV_QUEUE_USAGE";

		// ReSharper disable once InconsistentNaming

		/// <summary>
		/// Locks for theads
		/// </summary>
		private readonly ReaderWriterLockSlim m_lock = new();

		/// <summary>
		/// Modèles de profiles
		/// </summary>
		private readonly Dictionary<string, ProfileTemplate> m_templates = new(StringComparer.Ordinal);

		/// <summary>
		/// Profils
		/// </summary>
		private readonly Dictionary<string, Profile> m_profiles = new(StringComparer.Ordinal);

		/// <summary>
		/// Only stores the context; nothing is read from config until Init runs.
		/// </summary>
		public ProfileManager(WatchdocContext context)
		{
			Contract.NotNull(context);
			this.Context = context;
		}

		public void Init()
		{
			// A second call while ready is a no-op, so nothing is reloaded; after Shutdown has
			// cleared IsReady, a new call loads everything again.
			if (this.IsReady) return;

			// The write lock covers emptying both dictionaries and binding the two config nodes.
			using(ThreadMaster.GetWriteLock(m_lock))
			{
				m_profiles.Clear();
				m_templates.Clear();

				ConfigProfiles = Context.GetConfigNode("profiles", true);
				// A missing subtree aborts Init with IsReady still false, so every later lookup
				// keeps failing with "not initialized".
				if (!ConfigProfiles.Exists) throw new System.InvalidOperationException("Invalid configuration file: subtree '/config/profiles' is missing!");
				ConfigGeneral = Context.ConfigGeneral;
				if (!ConfigGeneral.Exists) throw new System.InvalidOperationException("Invalid configuration file: subtree '/config/general' is missing!");
			}

			// load existing templates
			bool deleteProfilesFromOldQueueUsageTemplate = false;
			foreach (XmlNode xnl in ConfigProfiles.SelectNodes("template"))
			{
				var id = xnl.GetAttribute("id");
				// A template without an id is logged and skipped, but its element stays in the
				// config.
				if (string.IsNullOrEmpty(id))
				{
					Sioux.Fatal("Attribute @id missing on profile template ! " + xnl.OuterXml);
					continue;
				}

				var template = new ProfileTemplate(this, id);
				// PT_QUEUE_USAGE must hold all seven rights tested below; if any is missing, its
				// element is removed from the config and it is not registered, so the recreation
				// step further down rebuilds it and triggers the migration of PR_SRV_QUEUE_USAGE.
				if (template.Id == ProfileManager.TemplateQueueUsage)
				{
					if (!template.HasRight("printfromusb")
						|| !template.HasRight("large")
						|| !template.HasRight("scan2usb")
						|| !template.HasRight("scan2email")
						|| !template.HasRight("scan2smb")
						|| !template.HasRight("scan2ftp")
						|| !template.HasRight("admin"))
					{ // we have an old profile ! replace it
						Sioux.Warning("Profile Template PT_QUEUE_USAGE is incomplete and must be recreated! (" + string.Join(", ", template.Rights.Keys) + ")");
						xnl.ParentNode!.RemoveChild(xnl);
						continue;
					}
				}

				// Indexer assignment: when two templates share an id, the later one replaces the
				// earlier.
				m_templates[template.Id] = template;
			}

			// verify if there are missing templates !
			bool updatedConfig = false;
			// Rebuilds the admin template with a fixed GUID, item-version 1 and a fixed list of
			// rights grouped by tag.
			if(!m_templates.ContainsKey(TemplateWebAdmin))
			{
				if(Sioux.IsWarning) Sioux.Warning("Profile template 'PT_WEB_ADMIN' is missing and will be recreated.");

				var xnw = ConfigProfiles.CreateNode("template")!;
				xnw.SetAttribute("id", TemplateWebAdmin);
				xnw.SetAttribute("item-guid", "57415443-4844-4f43-0002-000000000001");
				xnw.SetAttribute("item-version", 1L);
				xnw.InnerXml = """<is-global>true</is-global><rights><right id="access" custom="false" tag="global"/><right id="admin" custom="false" tag="global"/><right id="queue-view" custom="false" tag="queues"/><right id="queue-manage" custom="false" tag="queues"/><right id="queue-edit" custom="false" tag="queues"/><right id="queue-delete" custom="false" tag="queues"/><right id="jobs-view" custom="false" tag="jobs"/><right id="jobs-manage" custom="false" tag="jobs"/><right id="jobs-preview" custom="false" tag="jobs"/><right id="pmv-view" custom="false" tag="pmv"/><right id="pmv-manage" custom="false" tag="pmv"/><right id="pmv-edit" custom="false" tag="pmv"/><right id="filter-edit" custom="false" tag="config"/><right id="pricing-edit" custom="false" tag="config"/><right id="user-edit" custom="false" tag="config"/></rights>""";

				// The template object is created only after InnerXml is set, so its LoadInfos
				// finds the new element.
				m_templates.Add(TemplateWebAdmin, new ProfileTemplate(this, TemplateWebAdmin));
				updatedConfig = true;
			}
			// Reached both when the template was absent and when it was removed above for being
			// incomplete.
			if(!m_templates.ContainsKey(TemplateQueueUsage))
			{
				Sioux.Warning("Profile template 'PT_QUEUE_USAGE' is missing and will be recreated.");

				var xnw = ConfigProfiles.CreateNode("template")!;
				xnw.SetAttribute("id", TemplateQueueUsage);
				xnw.SetAttribute("item-guid", "57415443-4844-4f43-0002-000000000002");
				xnw.SetAttribute("item-version", 1L);
				xnw.InnerXml = """<is-global>true</is-global><rights><right id="access" custom="false" tag="generic"/><right id="color" custom="false" tag="generic"/><right id="print" custom="false" tag="generic"/><right id="printfromusb" custom="false" tag="generic"/><right id="large" custom="false" tag="generic"/><right id="copy" custom="false" tag="mfp"/><right id="scan" custom="false" tag="mfp"/><right id="scan2usb" custom="false" tag="generic"/><right id="scan2email" custom="false" tag="mfp"/><right id="scan2smb" custom="false" tag="mfp"/><right id="scan2ftp" custom="false" tag="mfp"/><right id="fax" custom="false" tag="mfp"/><right id="admin" custom="false" tag="mfp"/></rights>""";

				m_templates.Add(TemplateQueueUsage, new ProfileTemplate(this, TemplateQueueUsage));
				// Despite its name, this flag leads the profile loop to rewrite PR_SRV_QUEUE_USAGE
				// in place, not to delete it.
				deleteProfilesFromOldQueueUsageTemplate = true;
				updatedConfig = true;
			}

			// load existing profiles
			foreach (XmlNode xnl in ConfigProfiles.SelectNodes("profile"))
			{
				var id = xnl.GetAttribute("id");
				if (string.IsNullOrEmpty(id))
				{
					Sioux.Fatal("Attribute @id missing on profile! " + xnl.OuterXml);
					continue;
				}

				// remove all profiles named like dynamic profiles: they were generated temporarily by a previous version, and are now generated on the fly
				if (id.StartsWith("$PROFILE_", StringComparison.Ordinal))
				{
					if (Sioux.IsInfo) Sioux.Info($"Deleted obsolete profile '{id}' from previous version.");
					xnl.ParentNode?.RemoveChild(xnl);
					updatedConfig = true;
					continue;
				}

				// Copies old rights onto the new ones: a rights element with print="allow" and
				// scan="deny" gains printfromusb="allow" and scan2usb, scan2email, scan2smb and
				// scan2ftp all "deny"; only a condition whose filter is "$YES" also gets
				// large="allow". The old attributes are kept, and empty print or scan values are
				// not copied.
				if (deleteProfilesFromOldQueueUsageTemplate && id == ProfileManager.ProfileServerQueueUsage)
				{
					// in PR_SRV_QUEUE_USAGE, exchange print->printfromusb, and scan->scan2usb/email/smb/ftp
					// and allow "large" on the condition with the special filter "$YES"
					var nodes = xnl.SelectNodes("conditions/condition");
					if(nodes != null)
					{
						foreach (XmlElement xnlRule in nodes)
						{
							// Conditions without a rights child are left unchanged.
							var xnlRights = (XmlElement?) xnlRule.SelectSingleNode("rights");
							if (xnlRights != null)
							{
								var printRight = xnlRights.GetAttribute("print");
								var scanRights = xnlRights.GetAttribute("scan");

								if(!string.IsNullOrEmpty(printRight))
								{
									xnlRights.SetAttribute("printfromusb", printRight);
								}
								if(!string.IsNullOrEmpty(scanRights))
								{
									xnlRights.SetAttribute("scan2usb", scanRights);
									xnlRights.SetAttribute("scan2email", scanRights);
									xnlRights.SetAttribute("scan2smb", scanRights);
									xnlRights.SetAttribute("scan2ftp", scanRights);
								}

								if(xnlRule.GetAttribute("filter") == "$YES")
								{ // add large right
									xnlRights.SetAttribute("large", "allow");
								}
							}
						}
					}
				}

				// Any non-fatal failure while building a profile leaves it unregistered and is
				// only logged; if it is a built-in profile, the recreation step below treats it as
				// missing.
				try
				{
					var profile = new Profile(this, id);
					// A profile whose template is unknown is still registered; only a log entry
					// flags it.
					if(!m_templates.ContainsKey(profile.TemplateId))
					{
						Sioux.Fatal("Profile " + id + " is referencing a missing template " + profile.TemplateId + " ! Errors may occur at runtime");
					}
					// As for templates, a later profile with the same id replaces the earlier one.
					m_profiles[profile.Id] = profile;
				}
				catch(Exception e) when(!e.IsFatalError())
				{
					Sioux.Fatal($"Failed to load profile '{id}' from configuration! It will be ignored", e);
				}
			}

			// verify if there are missing profiles !
			if (!m_profiles.ContainsKey(ProfileManager.ProfileServerWebAdmin))
			{
				Sioux.Warning("Profile 'PR_SRV_WEB_ADMIN' is missing and will be recreated.");

				var xnl = ConfigProfiles.CreateNode("profile")!;
				xnl.SetAttribute("id", ProfileManager.ProfileServerWebAdmin);
				xnl.SetAttribute("item-guid", "57415443-4844-4f43-0003-000000000001");
				xnl.SetAttribute("item-version", 1L);
				var psb = new StringBuilder();
				psb.Append("<is-global>true</is-global>");
				psb.Append("<template-id>" + ProfileManager.TemplateWebAdmin + "</template-id><profile-name>Server Web Admin</profile-name>");
				psb.Append("<conditions><condition filter=\"$YES\"><rights ");
				// This lookup cannot fail, since the template steps above guarantee both built-in
				// templates are registered; Keys lists the right ids in document order.
				foreach (var s in m_templates[ProfileManager.TemplateWebAdmin].Keys)
				{
					// deny new rights by default
					psb.Append(s).Append("=\"deny\" ");
				}
				psb.Append("/></condition></conditions>");
				xnl.InnerXml = psb.ToString();
				m_profiles[ProfileManager.ProfileServerWebAdmin] = new Profile(this, ProfileManager.ProfileServerWebAdmin);
				updatedConfig = true;
			}
			// Same construction, but every right is "allow" except "admin" (compared
			// case-insensitively), which is "deny": print="allow" ... admin="deny".
			if (!m_profiles.ContainsKey(ProfileManager.ProfileServerQueueUsage))
			{
				Sioux.Warning("Profile 'PR_SRV_QUEUE_USAGE' is missing and will be recreated.");

				var xnl = ConfigProfiles.CreateNode("profile")!;
				xnl.SetAttribute("id", ProfileManager.ProfileServerQueueUsage);
				xnl.SetAttribute("item-guid", "57415443-4844-4f43-0003-000000000002");
				xnl.SetAttribute("item-version", 1L);
				var psb = new StringBuilder();
				psb.Append("<is-global>true</is-global>");
				psb.Append("<template-id>" + ProfileManager.TemplateQueueUsage + "</template-id><profile-name>Server Queue Usage</profile-name>");
				psb.Append("<conditions><condition filter=\"$YES\"><rights ");
				foreach (var s in m_templates[ProfileManager.TemplateQueueUsage].Keys)
				{
					// allow new rights by default
					psb.Append(s).Append("=\"" + (string.Equals(s, "admin", StringComparison.OrdinalIgnoreCase) ? "deny" : "allow") + "\" ");
				}
				psb.Append("/></condition></conditions>");
				xnl.InnerXml = psb.ToString();
				m_profiles[ProfileManager.ProfileServerQueueUsage] = new Profile(this, ProfileManager.ProfileServerQueueUsage);
				updatedConfig = true;
			}

			// save config if anything changed...
			if(updatedConfig)
			{
				// Persists the repaired config only when a template, profile or right was added,
				// migrated or removed above.
				Config.SaveLater();
			}

			// Set last, so getters keep throwing until the whole load has finished.
			IsReady = true;
		}

		/// <summary>
		/// Builds the exception that callers throw when not initialized; kept out of line so the
		/// checks stay small in every caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static System.InvalidOperationException FailNotInitialized()
		{
			return new System.InvalidOperationException("ProfileManager is not initialized.");
		}

		public void Shutdown()
		{
			// Unlocked check for the common already-stopped case; repeated inside the lock because
			// another thread may have finished a shutdown meanwhile.
			if(!this.IsReady) return;

			if(Sioux.IsVerbose) Sioux.Verbose("Stopping Profile Manager...");

			using(ThreadMaster.GetWriteLock(m_lock))
			{
				if(!this.IsReady) return;

				IsReady = false;
				m_profiles.Clear();
				m_templates.Clear();
				ConfigGeneral = ConfigNode.Empty;
				ConfigProfiles = ConfigNode.Empty;
			}
		}

		/// <summary>Indique si le gestionnaire est démarre</summary>
		public bool IsReady { get; private set; }

		/// <summary>Si <see langword="true"/>, les accès à l'interface Web sont soumis à des droits, comme les queues</summary>
		public bool UseWebAdminSecurity
		{
			// True when either the profiles node or the general node enables it, and false when
			// neither sets the flag.
			get => this.ConfigProfiles.GetBoolean("use-webadmin-security", false)
				|| this.ConfigGeneral.GetBoolean("use-webadmin-security", false);
		}

		/// <summary>Retourne la liste des roles qui sont considérés comme équivalent à un compte <b>système</b> lorsque <see cref="UseWebAdminSecurity"/> est activé</summary>
		public string[] RolesEquivalentToAdminSystemForWebAdminSecurity()
		{
			var nodes = this.ConfigProfiles.SelectNodes("webadmin-overrides-roles/role");

			// Returns an empty array when the config lists no roles.
			if (nodes.Count == 0) return [ ];

			var roles = new List<string>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				// Each role is trimmed; blank entries are skipped, and names unknown to
				// Context.Filters are skipped with a warning, e.g. " admins " yields "admins" only
				// if that filter exists.
				var role = node.InnerText.Trim();
				if (string.IsNullOrEmpty(role)) continue;
				if (!this.Context.Filters.Exists(role))
				{
					if (Sioux.IsProfile) Sioux.Warning($"Role '{role}' referenced under the config field 'webadmin-overrides-roles' does not exist on this server.");
					continue;
				}
				roles.Add(role);
			}

			return [.. roles];

		}

		/// <summary>
		/// Tester si un profil modèle existe déjà, en fonction de son Id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool IsValidTemplate(string id)
		{
			// Does not check IsReady: after Shutdown the dictionary is empty, so this simply
			// returns false.
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			using(ThreadMaster.GetReadLock(m_lock)) return m_templates.ContainsKey(id);
		}

		public ProfileTemplate? GetTemplate(string id, bool required = false)
		{
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();
				
				if (m_templates.TryGetValue(id, out ProfileTemplate? template))
				{
					return template;
				}

				// With required, an unknown id throws ArgumentException instead of returning null.
				if (required)
				{
					throw new ArgumentException($"The required Profile Template '{id}' was not found.");
				}

				return null;
			}
		}

		public Profile? GetProfile(string id, bool required = false)
		{
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				if (m_profiles.TryGetValue(id, out Profile? profil))
				{
					return profil;
				}

				// Same contract as GetTemplate: null for an unknown id unless required is set.
				if (required)
				{
					throw ThrowHelper.ArgumentException(nameof(id), $"The required Profile '{id}' was not found.");
				}

				return null;
			}
		}

		/// <summary>Accès à un profil par son ID</summary>
		public Profile? this[string profileId] => GetProfile(profileId, false);

		/// <summary>
		/// Tenter de supprimer un model de profile (provoque l'invalidation des profiles qui l'utilisent !)
		/// </summary>
		/// <param name="id"></param>
		/// <returns>true si le modèle a été trouvé et enlevé, false sinon</returns>
		public bool RemoveTemplate(string id)
		{
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// Only the in-memory entry goes; the template element stays in the config and
				// profiles that reference it are not changed here.
				return m_templates.Remove(id);
			}
		}

		/// <summary>
		/// Tenter de supprimer un profil
		/// </summary>
		/// <returns>true si le profil a été trouvé et enlevé, false sinon</returns>
		public bool RemoveProfile(string id)
		{
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// Removes the in-memory entry only; unlike RemoveReplicableItem, the profile
				// element remains in the config.
				return m_profiles.Remove(id);
			}
		}

		/// <summary>
		/// List the available profiles
		/// </summary>
		public List<Profile> EnumProfiles()
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// Returns a new list copied under the read lock, so callers may iterate it without
				// holding the lock.
				return [.. m_profiles.Values];
			}
		}

		/// <summary>
		/// List the available profiles templates
		/// </summary>
		public List<ProfileTemplate> EnumTemplates()
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				return [.. m_templates.Values];
			}
		}

		/// <summary>
		/// Create a new profile
		/// </summary>
		public Profile CreateProfile(string id, string guid, long version, string xml)
		{
			// LoadXml throws on malformed input before anything is written.
			Contract.NotNull(xml);

			XmlDocument xd = new();
			xd.LoadXml(xml);

			if (xd.DocumentElement is not { } xe) throw new ArgumentException("Invalid XML document: no root node", nameof(xml));

			// The document must have a root element named "profile" with a non-empty template-id
			// child that names a loaded template.
			if (xe.Name != "profile")
				throw new ArgumentException("Invalid root node '" + xe.Name + "', was expecting 'profile'", nameof(xml));

			var templateId = xd.GetTag("/profile/template-id");
			if (string.IsNullOrEmpty(templateId))
				throw new ArgumentException("Required field '/profile/template-id' is missing", nameof(xml));
			// GetTemplate takes its own read lock and throws if not initialized, so an
			// uninitialized manager fails before the config is touched.
			if (this.GetTemplate(templateId, false) == null)
				throw new ArgumentException($"The template '{templateId}' does not exist", nameof(xml));

			// Only the root's inner XML is copied under the new element; attributes on the
			// submitted root are not kept, and id and item-guid come from the parameters instead.
			var x = this.ConfigProfiles.CreateNode("profile")!;
			x.SetAttribute("id", id);
			x.SetAttribute("item-guid", guid);
			x.SetAttribute("item-version", 1L);
			x.InnerXml = xe.InnerXml;

			Profile profile = new(this, id);
			// update the list of loaded profiles
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// An existing profile with the same id is replaced in the dictionary.
				m_profiles[id] = profile;
			}

			return profile;
		}

		/// <summary>
		/// True si le débogage des profils est activé
		/// </summary>
		public bool IsProfileDebug => this.ConfigProfiles.GetBoolean("profile-debug", false);

		/// <summary>
		/// Signale que la configuration a changée
		/// </summary>
		/// <see cref="Profile.SaveConfig"/>
		internal void NotifyConfigChange()
		{
			// Tells the server that the "profiles" section changed.
			this.Context.Server.ConfigHasChanged("profiles", false);
		}

		#region Item replication...

		/// <summary>
		/// Enumerate all the items that can be replicated
		/// </summary>
		/// <returns></returns>
		public IEnumerable<Renvolia.Watchdoc.HAL.IReplicableItem> ListReplicableItems()
		{
			// EnumProfiles runs when enumeration starts, not when this method is called, so an
			// uninitialized manager throws on the first MoveNext; iterating a copy means no lock
			// is held across yields.
			foreach (Profile profile in this.EnumProfiles())
			{
				// Dynamic profiles and profiles whose scope is local are never offered for
				// replication.
				if (profile == null || profile.IsDynamic || profile.ItemScopeIsLocal) continue;
				yield return profile;
			}
		}

		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string? etag, string xml)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);
			// Only a domain member that is not the master accepts items, and never items owned by
			// this server itself.
			if (owner == this.Context.Server.Id) throw new ArgumentException("Cannot synch a profile coming from ourself!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using(ThreadMaster.GetWriteLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// For an id not yet loaded, a local profile element carrying the same GUID means
				// the master and this server disagree on the name, so the call fails instead of
				// creating a second profile.
				if (!m_profiles.TryGetValue(id, out Profile? profile) || profile == null)
				{ // this is a new profile

					// make sure the GUID is not already used on the local server!
					var xn = this.ConfigProfiles.SelectSingleNode("profile[@item-guid='" + guid + "']");
					if (xn != null) throw new InvalidOperationException("Profile configuration is out of synch: The profile with GUID '" + guid + "' is named '" + xn.GetAttribute("id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local profile and try again.");
				}

				if (profile == null)
				{
					// A new profile is built straight from the replicated data and registered
					// under the master's id.
					profile = new Profile(this, id, guid, version, owner, modified, modifiedUtc, etag, xml);
					m_profiles[id] = profile;
				}
				else
				{
					// already present
					if (profile.ItemOwner != owner)
					{ // ownership change !
						if (!string.IsNullOrEmpty(profile.ItemOwner))
						{
							Sioux.Warning($"The configuration of local Profile '{id}' (version {profile.ItemVersion}, modified {profile.ItemLastModified:O}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
						}
						else if (profile.ItemVersion != 1L || profile.ItemLastModified != DateTime.MinValue)
						{
							Sioux.Warning($"The configuration of local Profile '{id}' (version {profile.ItemVersion}, modified {profile.ItemLastModified:O}) has been taken over by a Profile with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
						}
					}

					// The new XML and replication metadata replace the profile's config in place.
					profile.SetConfig(xml, null, version, owner, modified, modifiedUtc, etag);
				}
			}
		}

		internal void RemoveReplicableItem(string owner, string id, string? guid)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			if (owner == Context.Server.Id) throw new ArgumentException("Cannot synch a profile coming from ourself!", nameof(owner));
			if (!Context.Server.IsMemberOfDomain || Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				if (!this.IsReady) throw ProfileManager.FailNotInitialized();

				// An unknown id with no GUID match is treated as already deleted and returns
				// quietly; a GUID used by another local id throws instead.
				if (!m_profiles.TryGetValue(id, out Profile? profile) || profile == null)
				{
					// hum, we don't even know this profile, but maybe another has the same GUID locally ?
					var xn = this.ConfigProfiles.SelectSingleNode("profile[@item-guid='" + guid + "']");
					if (xn == null) return; // already gone

					throw new InvalidOperationException("Cannot delete profile '" + id + "' with GUID '" + guid + "' because there is another profile '" + xn.GetAttribute("id", "?") + "' using the same GUID! You will need to update the config manually");
				}

				// A GUID mismatch for a known id also throws, so a profile created locally with
				// that name is never deleted by the master.
				if (profile.ItemGUID != guid)
				{ // the GUID are differents ???
					throw new InvalidOperationException("Cannot delete profile '" + id + "' because its GUID '" + profile.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config manually");
				}

				if (Sioux.IsDebug) Sioux.Debug($"Removing local copy of profile '{id}' ({profile.Name})");

				m_profiles.Remove(id);

				// remove node from config...
				var profileNode = profile.ConfigNode.Node;
				// The element is detached and a save scheduled only when it is still attached to a
				// parent; otherwise only the dictionary entry goes.
				if (profileNode?.ParentNode != null)
				{
					profileNode.ParentNode.RemoveChild(profileNode);
					// Force save
					Config.SaveLater();
				}

				if (Sioux.IsInfo) Sioux.Info($"Local copy of profile '{id}' ({profile.Name}) has been removed");
			}
		}

		#endregion

	}
}
