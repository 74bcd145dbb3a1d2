namespace Renvolia.Watchdoc.Filters
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;

	/// <summary>
	/// Gère les filtres et les rôles utilisateur
	/// </summary>

	public class FilterManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("FLT", "FilterManager");

		#region System filters...

		public static string RoleDomain = "$" + Oem.Watchdoc.Name.ToUpperInvariant();

		/// <summary>Array contenant les filtres systèmes qui commence par un $</summary>
		public static readonly string[] SystemFilters = new string[]
		{
			"$YES",
			"$ISCOLOR",
			"$ISBLACKWHITE",
			"$ISDUPLEX",
			"$COULDBEDUPLEX",
			"$ISLARGE",
			"$ISCOLORMAIL",
			"$ISPRINT",
			"$ISCOPY",
			"$ISSCAN",
			"$ISFAX",
			"$ISANONYMOUS",
			"$ISUSER",
			"$USERHASCARD",
			"$USERHASNOCARD",

			"$ISWEEKDAY",
			"$ISWEEKEND",
			"$ISDAY",
			"$ISNIGHT"
		};

		#endregion

		internal ConfigNode ConfigFilters;	// Section configuration du XML

		/// <summary>Context auquel est rattaché ce filter manageur</summary>
		public WatchdocContext Context { get; }

		/// <summary>Liste des filtres</summary>
		private Dictionary<string, Filter> Filters { get; } = new Dictionary<string, Filter>(StringComparer.Ordinal);

		private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();

		/// <summary>Initialise une nouvelle instance du filter manageur</summary>
		public FilterManager(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Context = context;
		}

		/// <summary>Initialise le filter manageur</summary>
		public void Init()
		{
			this.IsReady = false;
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.IsReady) return;

				this.ConfigFilters = this.Context.GetConfigNode("filters", true);
				if (!this.ConfigFilters.Exists) throw new InvalidOperationException("Invalid configuration file: subtree '/config/filters' is missing!");

				// When the attribute is absent, the current value is kept.
				this.IsFilterDebug = this.ConfigFilters.GetBoolean("filter-debug", this.IsFilterDebug);

				// Init rebuilds the whole dictionary, so calling it again drops filters that are
				// no longer in the file.
				this.Filters.Clear();
				foreach (XmlNode filterNode in this.ConfigFilters.SelectNodes("filter"))
				{
					// The id is read before the Filter is built so the error message can name a
					// filter whose constructor throws.
					string filterId = KTL.GetAttribute(filterNode, "id", string.Empty);
					try
					{
						Filter filter = new Filter(this, filterNode);
						// When ids repeat, the first definition in file order wins and later ones
						// are only logged.
						if (!this.Filters.ContainsKey(filter.Id))
						{
							this.Filters.Add(filter.Id, filter);
						}
						else
						{ // already exists
							Sioux.Warning(String.Concat("Skipping duplicate filter ", filter.Id, " ('", filter.Name, "')"));
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Error("The filter '" + filterId + "' is invalid and will not be loaded ! Please check the configuration file manually and correct the error.", ex);
					}
				}

				// Set by any default-role creation below, so the new nodes are saved and peers
				// notified once, at the end.
				bool configChanges = false;

				// le filtre des administrateurs
				// - 3.0->3.1
				if (this.GetFilter_NeedsLocking("$ROLE_ADMIN") == null)
				{
					Sioux.Warning(
						"The configuration file is outdated! Could not find the $ROLE_ADMIN filter, it will be created with only super user access."
					);
					this.CreateDefaultFilter_NeedsLocking(
						"$ROLE_ADMIN", "reject", true,
						"SysAdmin",
						null
					);

					if (this.GetFilter_NeedsLocking("$ROLE_PREVIEW") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_PREVIEW", "accept", true,
							"Preview",
							null
						);
					}

					// par défaut, LE LOCAL ADMIN a accès à Watchdoc (mais ne peut pas créer de comptes de niveau supérieur
					if (this.GetFilter_NeedsLocking("$ROLE_ADMINSYSTEM") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ADMINSYSTEM", "accept", true,
							"SysAdmin",
							null
						);
					}

					// par défaut, les financiers ont accès aux couts
					if (this.GetFilter_NeedsLocking("$ROLE_ADMINCOST") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ADMINCOST", "accept", true,
							"CostAdmin",
							null
						);
					}

					if (this.GetFilter_NeedsLocking("$ROLE_ADMINUSERS") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ADMINUSERS", "accept",
							true,
							"UserAdmin",
							null
						);
					}

					// par défaut, les managers PMV :
					if (this.GetFilter_NeedsLocking("$ROLE_MANAGEPMV") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_MANAGEPMV", "accept",
							true,
							"PMVManager",
							null
						);
					}

					// administrateurs PMV
					if (this.GetFilter_NeedsLocking("$ROLE_ADMINPMV") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ADMINPMV", "accept",
							true,
							"PMVAdmin",
							null
						);
					}

					// administrateur des queues
					if (this.GetFilter_NeedsLocking("$ROLE_ADMINQUEUES") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ADMINQUEUES", "accept",
							true,
							"QueuesAdmin",
							null
						);
					}

					if (this.GetFilter_NeedsLocking("$ROLE_MANAGEQUEUES") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_MANAGEQUEUES", "accept",
							true,
							"QueuesManager",
							null
						);
					}

					if (this.GetFilter_NeedsLocking("$ROLE_ARCHIVES") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_ARCHIVES", "accept",
							true,
							"Archives",
							null
						);
					}

					if (this.GetFilter_NeedsLocking("$ROLE_STATS") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_STATS", "accept",
							true,
							"Stats",
							null
						);
					}

					// les non authentifiés
					if (this.GetFilter_NeedsLocking("$ROLE_GUEST") == null)
					{
						this.CreateDefaultFilter_NeedsLocking(
							"$ROLE_GUEST", "reject",
							true,
							"Guest",
							null
						);
					}

					configChanges = true;
				}
				else if (this.GetFilter_NeedsLocking("$ROLE_ARCHIVES") == null)
				{
					// 3.0 -> 3.1
					Sioux.Warning("[3.0->3.1] The configuration file is outdated! Could not find the $ROLE_ARCHIVES filter, it will be created with access to everyone.");
					this.CreateDefaultFilter_NeedsLocking(
						"$ROLE_ARCHIVES", "accept",
						true,
						"Gestion des archives",
						"Utilisateurs autorisés à gèrer les archives des utilisateurs"
					);
					configChanges = true;
				}

				// 3.2
				if (this.GetFilter_NeedsLocking("$ROLE_VIEW_USERPRIVACY") == null)
				{
					Sioux.Warning("The configuration file is outdated! Could not find the $ROLE_VIEW_USERPRIVACY role, it will be created with access to everyone.");
					this.CreateDefaultFilter_NeedsLocking(
						"$ROLE_VIEW_USERPRIVACY", "accept",
						true,
						null,
						null
					);
					configChanges = true;
				}

				this.IsReady = true;
				Sioux.Info(String.Format("System filters loaded ({0:N0} filters)", this.Filters.Count));

				// Saving and notification happen after IsReady is true and still under the write
				// lock, so no caller sees the new roles before they are registered.
				if (configChanges)
				{
					NotifyConfigChange();
					Config.SaveLater();
				}
			}
		}

		private XmlNode CreateDefaultFilter_NeedsLocking(string id, string type, bool register, string name, string desc)
		{
			var filter = (XmlElement) this.ConfigFilters.CreateNode("filter");
			filter.SetAttribute("id", id);

			var rules = KTL.AddNode(filter, "rules");
			rules.SetAttribute("type", type);

			if (!string.IsNullOrEmpty(name))
			{
				KTL.AddNode(filter, "filter-name", name);
			}

			if (!string.IsNullOrEmpty(desc))
			{
				KTL.AddNode(filter, "filter-description", desc);
			}

			// Registration replaces any in-memory filter with the same id, and nothing is saved
			// here. Init saves the file once, through configChanges.
			if (register)
			{ // add to memory
				var f = new Filter(this, filter);
				this.Filters[f.Id] = f;
			}

			//note: don't save anymore!
			if (Sioux.IsVerbose) Sioux.Verbose("Default filter " + id + " has been created. It will " + type + " everyone.");
			return filter;
		}

		/// <summary>
		/// The exception is built out of line so the many ready checks stay small. Callers throw
		/// the returned instance.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailNotInitialized() => new("FilterManager not initialized.");

		/// <summary>Arrête le filter manageur</summary>
		public void Shutdown()
		{
			// This is a quick exit without the lock. The check is repeated under the write lock
			// because another thread may shut down first.
			if (!IsReady) return;

			// qqun a démandé l'arrêt du manageur. On se connecte en écriture
			if (Sioux.IsVerbose) Sioux.Verbose("Stopping Filter Manager...");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) return;

				this.Filters.Clear();
				// An empty node replaces the old section so nothing keeps working on the discarded
				// configuration.
				this.ConfigFilters = ConfigNode.Empty;
				this.IsReady = false;
			}
		}

		internal string GetXPathFromId(string filterId)
		{
			Contract.NotNullOrEmpty(filterId);
			return this.ConfigFilters.CombinePath("filter[@id='" + filterId.ToUpperInvariant() + "']");
		}

		internal string GetXPathFromGuid(string guid)
		{
			Contract.NotNullOrEmpty(guid);
			return this.ConfigFilters.CombinePath("filter[@item-guid='" + guid.ToLowerInvariant() + "']");
		}

		/// <summary>Retourne s'il existe un filtre avec un certain identifiant</summary>
		public bool Exists(string id)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				return this.Filters.ContainsKey(id);
			}
		}

		/// <summary>Retourne	le filtre spécifié par son identifiant</summary>
		public Filter GetFilter(string id, bool required = false)
		{
			Contract.NotNull(id, nameof(id));

			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				var filter = this.GetFilter_NeedsLocking(id);
				if (filter != null) return filter;
				if (required) throw ThrowHelper.ArgumentException(nameof(id), "The required Filter '" + id + "' was not found.");
				return null;
			}
		}

		/// <summary>Retourne le filtre spécifié par son identifiant</summary>
		public Filter this[string id] => GetFilter(id, false);

		internal Filter GetFilter_NeedsLocking(string id)
		{
			return this.Filters.TryGetValue(id, out var filter) ? filter : null;
		}

		/// <summary>Retourne le rôle utilisateur (qui est un filtre) spécifié par son nom</summary>
		[Obsolete("Ne pas utiliser car le nom peut changer suivant la langue! Utiliser l'identifiant si possible")]
		public Filter GetRoleByName(string name)
		{
			Contract.NotNullOrEmpty(name);

			// enumerate roles
			foreach (var flt in EnumFilters())
			{
				if (flt.IsRole && String.Equals(flt.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					return flt;
				}
			}
			// try using the name as id
			return name.IndexOf("ROLE_", StringComparison.Ordinal) < 2 ? GetFilter(name, false) : null;
		}

		/// <summary>Vérifie si un token est membre d'un rôle spécifié par son identifiant</summary>
		public bool CheckRole(Token token, string role)
		{
			Contract.NotNull(token);

			var filter = GetFilter(role, false);
			if (filter == null) throw new ArgumentException("The user role '" + role + "' does not exist!", nameof(role));

			// No job, queue or group is given, so only token-dependent rules can match.
			return filter.IsMatch(token, null, null, null);
		}

		/// <summary>Liste des rôles utilisateur auquel appartient un token spécifié</summary>
		public List<Filter> ListUserRoles(Token token, bool excludeHiddenRoles)
		{
			Contract.NotNull(token);

			var results = new List<Filter>(4);
			foreach (var filter in EnumFilters())
			{
				if (filter.IsRole
				    && filter.IsMatch(token, null, null, null)
				    && (!excludeHiddenRoles || !filter.HiddenFromStatistics))
				{
					results.Add(filter);
				}
			}
			return results;
		}

		/// <summary>
		/// Rôle global appliqué dans Watchdoc.
		/// </summary>
		public bool RolesCheck(Token token, string role, bool allowCache = true)
		{
			Contract.NotNull(token);
			Contract.NotNullOrEmpty(role);

			bool permission;

			//Essai d'utilisation du Cache.
			if (allowCache && token.TryGetPermission(role, out permission)) return permission;

			try
			{
				permission = this.Match(role, token);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// Any non-fatal matching error denies the permission. It is not cached, so the
				// next call tries again.
				Sioux.Error("Failed to match " + token.Account + " with role " + role + " : " + ex.Message);
				//un peu bourrin...
				return false;
			}

			//Mise à jour du/des cache(s).
			token.SetPermission(role, permission);

			return permission;
		}

		/// <summary>
		/// Retourne un nouveau guid.
		/// </summary>
		public static string GetNewFilterId()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>Retourne la liste des filtres fonctionnels</summary>
		public List<Filter> EnumFilters()
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				// A copy is returned so callers can iterate and call IsMatch without holding the
				// lock.
				return this.Filters.Values.ToList();
			}
		}

		/// <summary>Vérifie si un filtre est un filtre système</summary>
		public static bool IsSystemFilter(string id)
		{
			// Only ids starting with '$' can be system filters. The comparison is ordinal and
			// case-sensitive.
			if (string.IsNullOrEmpty(id)) return false;
			if (id[0] != '$') return false;

			foreach (string t in FilterManager.SystemFilters)
			{
				if (t == id) return true;
			}
			// "$NO" is accepted here although it is not in SystemFilters.
			return id == "$NO";
		}

		/// <summary>Créer un nouveau <strong>role</strong></summary>
		/// <param name="id">identifiant du filtre</param>
		/// <param name="guid">GUID du filtre</param>
		/// <param name="version">Numréo de version</param>
		/// <param name="xml">Définition XML du filtre</param>
		public Filter CreateFilter(string id, string guid, long version, string xml)
		{
			Contract.NotNull(id, nameof(id));

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// check existence
				var existing = GetFilter_NeedsLocking(id);
				// Creating an existing id is an error. UpdateInfo is the path for changing one.
				if (existing != null) throw new ArgumentException("The filter '" + id + "' already exists", nameof(id));

				var filter = new Filter(this, id, guid, version, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString(), xml);
				this.Filters[filter.Id] = filter;

				return filter;
			}
		}

		/// <summary>Supprimer un filtre</summary>
		public void RemoveFilter(string id)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				// Removing an unknown id does nothing. Only the in-memory entry is removed here.
				this.Filters.Remove(id);
			}
		}

		/// <summary>Détermine si un job correspond à un filtre spécifié</summary>
		/// <param name="filter">Identifiant du filtre à tester</param>
		/// <param name="token">Identité de l'utilisateur (peut être null si le job est en cours d'analyse)</param>
		/// <param name="job">Job à tester (peut être null pour faire des tests globaux)</param>
		/// <param name="queue">File d'attente sur laquelle le job a été récupéré</param>
		/// <param name="queueGroup">Groupe de files d'attentes sur lesquels le job a été récupéré</param>
		/// <returns></returns>
		public bool Match(string filter, Token token, IJob job = null, IPrinterQueue queue = null, IPrinterGroup queueGroup = null)
		{
			Contract.NotNullOrEmpty(filter);

			// The job's token is used only once the job is analyzed. Before that, token stays
			// null, and $ISANONYMOUS matches while $ISUSER does not.
			if (token == null && job != null)
			{ // get from job...
				if (job.IsAnalyzed) token = job.Token;
			}

			bool result;

			// system filter?
			if (FilterManager.IsSystemFilter(filter))
			{
				if (Sioux.IsDebug && this.IsFilterDebug) Sioux.Debug("Checking system filter " + filter);

				// type du filtre
				filter = filter.ToUpper();
				switch (filter)
				{
					// toujours vrai
					case "$YES":
						result = true;
						break;

						// toujours faux
					case "$NO":
						result = false;
						break;

						// job est en couleur?
					case "$ISCOLOR":
						result = (job != null && job.IsColor);
						break;

						// job est en noir et blanc?
					case "$ISBLACKWHITE":
						result = (job != null && !job.IsColor);
						break;

						// utilisateur est anonyme?
					case "$ISANONYMOUS":
						result = (token == null || token.IsAnonymous);
						break;

						// utilisateur est un vrai user?
					case "$ISUSER":
						result = (token != null && !token.IsAnonymous);
						break;

						// utilisateur est admin?
					case "$ISADMIN":
						result = (token != null && token.IsAdmin);
						break;

						// utilisateur a une carte?
					case "$USERHASCARD":
						// A token with null Groups matches neither card filter.
						result = token != null && token.Groups?.Contains("$HAS_CARD", StringComparer.Ordinal) == true;
						break;

						// utilisateur n'a pas de carte?
					case "$USERHASNOCARD":
						result = token != null && token.Groups?.Contains("$HAS_NO_CARD", StringComparer.Ordinal) == true;
						break;

						// job est en recto-verso?
					case "$ISDUPLEX":
						result = (job != null && job.IsDuplex);
						break;

						// job peut être en recto-verso?
					case "$COULDBEDUPLEX":
						result = (job != null && job.CouldBeInDuplex);
						break;

						// job est en couleur et et un message
					case "$ISCOLORMAIL":
						result = (job != null && job.IsColor && job.Type == "email");
						break;

						// job est un travail d'impression (PDL)
					case "$ISPRINT":
						// Any job type other than copy, scan or fax counts as a print, including
						// "email".
						result = (job != null && job.Type != "copy" && job.Type != "scan" && job.Type != "fax");
						break;

						// job est un travail de copie
					case "$ISCOPY":
						result = (job != null && job.Type == "copy");
						break;

						// job est un travail de copie concernant un scan
					case "$ISSCAN":
						result = (job != null && job.Type == "scan");
						break;

						// job est un travail de copie concernant un fax
					case "$ISFAX":
						result = (job != null && job.Type == "fax");
						break;

						// job possède un format grand (A3/A2 etc)
					case "$ISLARGE":
						result = (job != null && job.IsLargeFormat);
						break;

						// jour de la semaine (lundi - vendredi)
					case "$ISWEEKDAY":
						// These four filters use the server's local clock, not UTC.
						result = this.Context.IsWorkingDay(DateTime.Now);
						break;

						// jour du weekend (samedi-dimanche)
					case "$ISWEEKEND":
						result = !Context.IsWorkingDay(DateTime.Now);
						break;

						// heures de la journée
					case "$ISDAY":
						result = Context.IsWorkingHours(DateTime.Now);
						break;

						// heures de nuit
					case "$ISNIGHT":
						result = !Context.IsWorkingHours(DateTime.Now);
						break;

					default:
						throw new ArgumentException("The system filter '" + filter + "' is unknown", nameof(filter));
				}

				if (Sioux.IsAudit && this.IsFilterDebug)
					Sioux.Audit((result ? "accepted" : "rejected") + " system filter '" + filter + "' " + (job != null ? " on Job[" + job.JobId + "]" : "") + (token != null ? " for " + token.Account : ""), !result);
			}
			else
			{
				// custom filter
				var flt = GetFilter(filter, false);
				if (flt == null) throw new ArgumentException("The filter '" + filter + "' is unknown", nameof(filter));

				result = flt.IsMatch(token, job, queue, queueGroup);
				if (Sioux.IsAudit && this.IsFilterDebug) Sioux.Audit(
					(result ? "accepted" : "rejected") + " system filter '" + filter + "' " + (job != null ? " on Job[" + job.JobId + "]" : "") + (token != null ? " for " + token.Account : ""),
					!result
				);
			}

			return result;
		}

		public bool IsCurrentlyUsed(string filterId)
		{
			return IsCurrentlyUsed(filterId, false, out _, out _, out _, out _, out _, out _);
		}

		public bool IsCurrentlyUsed(string filterId, out IReadOnlyCollection<string> queues, out IReadOnlyCollection<string> groups, out IReadOnlyCollection<string> instances, out IReadOnlyCollection<string> pmvCodes, out IReadOnlyCollection<string> profiles, out IReadOnlyCollection<string> filters)
		{
			return IsCurrentlyUsed(filterId, true, out queues, out groups, out instances, out pmvCodes, out profiles, out filters);
		}

		private bool IsCurrentlyUsed(string filterId, bool computeIds, out IReadOnlyCollection<string> queues, out IReadOnlyCollection<string> groups, out IReadOnlyCollection<string> instances, out IReadOnlyCollection<string> pmvCodes, out IReadOnlyCollection<string> profiles, out IReadOnlyCollection<string> filters)
		{
			if (!this.IsReady) throw FailNotInitialized();

			// Check used places
			queues = Array.Empty<string>();
			groups = Array.Empty<string>();
			pmvCodes = Array.Empty<string>();
			instances = Array.Empty<string>();
			profiles = Array.Empty<string>();
			filters = Array.Empty<string>();
			bool isUsed = false;

			var nodes = this.Context.ConfigCheckout.SelectNodes("pmv-codes/pmv-code[.//@filter=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				// With computeIds false the method stops at the first place that references the
				// filter. With true it scans every place and fills each list.
				if (!computeIds) return true;

				pmvCodes = nodes.Cast<XmlElement>()
								.Select(x => KTL.GetAttribute(x, "id", null))
								.ToList();
				isUsed = true;
			}

			nodes = this.Context.ConfigInstances.SelectNodes("conditions/condition[@filter=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				if (!computeIds) return true;

				// Instance conditions are reported as the single marker "$GLOBAL$", not as
				// individual ids.
				instances = new[] { "$GLOBAL$" };
				isUsed = true;
			}

			nodes = this.Context.GetConfigNode("profiles", true).SelectNodes("profile[conditions/condition/@filter=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				if (!computeIds) return true;

				profiles = nodes.Cast<XmlElement>()
								.Select(x => KTL.GetAttribute(x, "id", null))
								.ToList();
				isUsed = true;
			}

			nodes = this.Context.ConfigFilters.SelectNodes("filters/filter[rules/rule/@param=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				if (!computeIds) return true;

				filters = nodes.Cast<XmlElement>()
							   .Select(x => KTL.GetAttribute(x, "id", null))
							   .ToList();
				isUsed = true;
			}

			nodes = this.Context.ConfigQueueGroups.SelectNodes("group[(cost|checkout|events|security)//@filter=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				if (!computeIds) return true;

				groups = nodes.Cast<XmlElement>()
							  .Select(x => KTL.GetAttribute(x, "id", null))
							  .ToList();
				isUsed = true;
			}

			nodes = this.Context.ConfigQueues.SelectNodes("queue[(cost|checkout|events|security)//@filter=\"" + filterId + "\"]");
			if (nodes.Count > 0)
			{
				if (!computeIds) return true;

				queues = nodes.Cast<XmlElement>()
							  .Select(x => KTL.GetAttribute(x, "id", null))
							  .ToList();
				isUsed = true;
			}

			return isUsed;
		}

		internal bool IsFilterDebug { get; private set; }

		#region WatchdocResource...

		/// <summary>Indique si le manageur est prêt</summary>
		public bool IsReady { get; private set; }

		/// <summary>Met à jour un filtre</summary>
		/// <param name="token">Identifiant de l'utilisateur qui fait aussi la mise à jour</param>
		/// <param name="filterId">Identifiant du filtre à mettre à jour (ou null si un nouveau)</param>
		/// <param name="xml">Définition XML du filtre</param>
		/// <param name="role">True si un rôle utilisateur, false si un filtre générique</param>
		/// <returns>Identifiant du filtre créé ou modifié</returns>
		public string UpdateInfo(Token token, string filterId, string xml, bool role)
		{
			if (string.IsNullOrEmpty(filterId))
			{
				string guid = GetNewFilterId();
				// Example: the GUID "1b4e28ba-2fa1-11d2-883f-0016d3cca427" gives the role id
				// "ROLE_1B4E28BA-2FA1-11D2-883F-0016D3CCA427". The GUID is kept in lower case.
				filterId = (role ? "ROLE_" : "FLT_") + guid.ToUpperInvariant();

				if (Sioux.IsInfo) Sioux.Info((role ? "Creating new role " : "Creating new filter ") + filterId);

				// création d'un filtre/rôle
				Filter filter = CreateFilter(filterId, guid, 1, xml);
				Context.AuditConfigChanged("Creation of new " + (role ? "role" : "filter") + " '" + filter.Id + "' ('" + filter.Name + "')", token);
				NotifyConfigChange();

				// nouveau filtre
				return filter.Id;
			}

			Sioux.Info((role ? "Updating role " : "Updating filter ") + filterId);

			// mise à jour d'un filtre/rôle
			// Alg: lance un check des tokens actuel (GetTokensThatMatch), modifie le filtre puis relance un check

			List<string> previousUsers = null;
			List<string> previousAdmins = null;
			if (role)
			{
				// Recherche des tokens actuel correspondant au filtre
				(previousUsers, previousAdmins) = this.Context.Authentication.GetTokensThatMatch(t => this.RolesCheck(t, filterId, true));
			}

			Filter flt = GetFilter(filterId, true);
			// The new definition replaces the old one in place. It must run between the two
			// GetTokensThatMatch passes so the before/after comparison measures exactly this
			// change.
			flt.SetConfig(xml, null, 0, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

			// Expiration des tokens qui appartiennent maintenant aux rôles modifié
			if (role)
			{
				// Recherche des tokens actuel correspondant au filtre
				(List<string> nextUsers, List<string> nextAdmins) = this.Context.Authentication.GetTokensThatMatch(t => this.RolesCheck(t, filterId, false));

				// Expiration des tokens qui appartiennent maintenant au role modifié
				foreach (string account in nextUsers.Except(previousUsers).Concat(nextAdmins.Except(previousAdmins)))
				{
					this.Context.Authentication.Logoff(account);
				}
			}

			try
			{
				// mise à jour des informations de rôle dans la DB
				if (filterId.StartsWith("ROLE_", StringComparison.Ordinal))
				{
					if (Sioux.IsVerbose) Sioux.Verbose("Updating role '" + filterId + "' in the database...");
					this.Context.Statistics.RolesUpdate(flt);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("CrystalFilter.UpdateInfo failed!", e);
			}

			Context.AuditConfigChanged("Configuration of " + (role ? "role" : "filter") + " '" + filterId + "' ('" + flt.Name + "') updated", token);

			NotifyConfigChange();
			return filterId;
		}

		internal void NotifyConfigChange()
		{
			Context.Server.ConfigHasChanged("filters", false);
		}

		#endregion

		#region IReplicableContainer Members

		/// <summary>Retourne la liste des éléments listés localement qui doivent être répliqués sur le réseau</summary>
		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			// Filters whose scope is local are never offered for replication.
			foreach (Filter item in EnumFilters())
			{
				if (item == null || item.ItemScopeIsLocal) continue;
				yield return item;
			}
		}

		internal void ConvertToLocal(string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// When the id is unknown, a local node carrying the master's GUID means the same
				// filter exists under another id. This is refused rather than creating a second
				// copy.
				if (!this.Filters.TryGetValue(id, out var filter) || filter == null)
				{ // check if filter with same GUID exists?
					var node = Config.SelectSingleNode(GetXPathFromGuid(guid));
					if (node != null) throw new InvalidOperationException("Filter configuration is out of synch: The filter with GUID '" + guid + "' is named '" + KTL.GetAttribute(node, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local filter and try again.");
				}

				if (filter == null) throw new InvalidOperationException("Filter: '" + id + "' not found on this server.");

				// make a copy of the node, and overwrite <is-global>true</is-global>
				string cloneXml = filter.ConfigNode.OuterXml;
				// Plain text replacement: only the exact form "<is-global>true</is-global>" is
				// switched. Any other spelling of that element is left unchanged.
				cloneXml = cloneXml.Replace("<is-global>true</is-global>", "<is-global>false</is-global>");

				// update the item
				filter.SetConfig(cloneXml, null, version, this.Context.ServerId, modified, modifiedUtc, etag);
			}
		}

		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(xml, nameof(xml));

			// Items owned by this server are never applied back to it.
			if (owner == this.Context.ServerId) throw new ArgumentException("Cannot synch a filter coming from ourselves!", nameof(owner));
			// Replication writes are accepted only on a domain member that is not the master.
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				if (!this.Filters.TryGetValue(id, out var item) || item == null)
				{ // check if filter with same GUID exists?
					var node = Config.SelectSingleNode(GetXPathFromGuid(guid));
					if (node != null) throw new InvalidOperationException("Filter configuration is out of synch: The filter with GUID '" + guid + "' is named '" + KTL.GetAttribute(node, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local filter and try again.");
				}

				if (item == null)
				{ // create a new item locally
					item = new Filter(this, id, guid, version, owner, modified, modifiedUtc, etag, xml);
					this.Filters[id] = item;
				}
				else
				{ // update the existing item locally
					// A changed owner means the local definition is being overwritten. Version 1
					// together with DateTime.MinValue is treated as never edited locally, so no
					// warning is logged in that case.
					if (item.ItemOwner != owner)
					{ // changement
						if (!String.IsNullOrEmpty(item.ItemOwner))
						{ // item précédemment hérité de quelqu'un d'autre sur le réseau
							Sioux.Warning(String.Format("The configuration of local Filter '{0}' (version {1}, modified {2:O}) will be overwritten by the config from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, item.ItemVersion, item.ItemLastModified, owner, version, modified, etag));
						}
						else if (item.ItemVersion != 1 || item.ItemLastModified != DateTime.MinValue)
						{ // was locally created once...
							Sioux.Warning(String.Format("The configuration of local Filter '{0}' (version {1}, modified {2:O}) has been taken over by a filter with same id from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, item.ItemVersion, item.ItemLastModified, owner, version, modified, etag));
						}
					}

					item.SetConfig(xml, null, version, owner, modified, modifiedUtc, etag);
				}
			}
		}

		internal void RemoveReplicableItem(string owner, string id, string guid)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));

			if (owner == this.Context.ServerId) throw new ArgumentException("Cannot synch a filter coming from ourselves!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				if (!this.Filters.TryGetValue(id, out var item) || item == null)
				{ // check if filter with same GUID exists?
					var node = Config.SelectSingleNode(GetXPathFromGuid(guid));
					// Neither the id nor the GUID is known locally, so the removal is treated as
					// already applied. This makes repeated removals harmless.
					if (node == null) //no item for this name, and no item with this GUID: lets asume it was already deleted...
					{
						return;
					}

					throw new InvalidOperationException("Cannot delete filter '" + id + "' with GUID '" + guid + "' because there is another filter '" + KTL.GetAttribute(node, "id", "?") + "' using the same GUID! You will need to update the config manually");
				}

				// Same id but a different GUID means a different filter, so it is never deleted
				// automatically.
				if (item.ItemGUID != guid) throw new InvalidOperationException("Cannot delete filter '" + id + "' because its GUID '" + item.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config manually");

				// this item was synched from the master, but something localy is still referencing the item!
				if (IsCurrentlyUsed(item.Id))
				{
					if (Sioux.IsDebug) Sioux.Debug("Creating local copy of global " + (item.IsRole ? "role " : "filter ") + " '" + id + "' (" + item.Name + ")...");

					// raz owner
					item.ConfigNode.SetString("@item-owner", null);
					item.ConfigNode.SetBoolean("is-global", false);

					Config.SaveLater();
					if (Sioux.IsInfo) Sioux.Info("Local copy of " + (item.IsRole ? "role " : "filter ") + " '" + id + "' (" + item.Name + ") has been created because it is still used by this server.");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Removing local instance of " + (item.IsRole ? "role " : "filter ") + " '" + id + "' (" + item.Name + ")...");
					this.Filters.Remove(id);

					//note: on ne supprime pas un node déjà supprimé
					var node = item.ConfigNode.Node;
					var parent = node?.ParentNode;
					if (parent != null)
					{
						lock (parent)
						{ // lock parent before removing
							parent.RemoveChild(node);
						}
						Config.SaveLater();
					}

					if (Sioux.IsInfo) Sioux.Info("Global " + (item.IsRole ? "role " : "filter ") + " '" + id + "' (" + item.Name + ") has been removed from this server because it is not used locally.");
				}
			}
		}

		#endregion

	}

}
