using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Crypto;
using Renvolia.Authentication;
using Renvolia.Watchdoc.SpoolMonitor.Distributed;
using Renvolia.Data;
using Renvolia.Win32.DirectoryServices;
using static Renvolia.Watchdoc.SpoolMonitor.AWDSpoolMonitor;
using System.IO.Compression;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>Code d'acc. aux fns AWD via l'interface Web.</summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Incident features...
		/// <summary>Returns the memory used by the Service process</summary>
		public string CASDiagEnvMemory => AWDSpoolMonitor.ServiceUsedMemory.ToString();

		/// <summary>Returns the version of the CAS assembly</summary>
		public string CASDiagReflection => KTL.GetAssemblyVersion(typeof(CrystalAWD)).ToString();

		/// <summary>Returns a string encoded by the Renvolia Web Encoder</summary>
		public string CASDiagUnsafeCode => Renvolia.Web.HtmlEncoder.Encode("The<Cake>Is<A>Lie");

		/// <summary>Returns the number of unmanaged handle currently used by the Service process</summary>
		public string CASDiagUnmanagedCode => Process.GetCurrentProcess().HandleCount.ToString();
#endregion

		#region Methods...

		/// <summary>Returns the default instance</summary>
		/// <param name="ip">Adresse IP de l'appelant</param>
		/// <param name="userAgent">UA d'une page web</param>
		/// <returns>Id of the default instance</returns>
		/// <exception cref="SiouxConfigurationException"> the instance is missing or deactivated</exception>
		/// <remarks>If no default instance is configured, the empty string is returned.</remarks>
		public string AutoDetectInstance(string ip, string userAgent)
		{
			// retrieving the default instance
			string description = Context.ConfigInstances.GetString("default-instance");
			// No default instance gives an empty string rather than an error. A configured one
			// must exist and be enabled.
			if (string.IsNullOrEmpty(description))
			{
				//No default instance, we can't go further
				return string.Empty;
			}
			// check string validity if is used in an xml context to disable Xpath injection
			KTL.CheckIsValidXmlId(description);
			// Discovering default instance
			XmlNode xmlInstance = Context.ConfigInstances.SelectSingleNode("instance[@id='" + description + "']");
			if (xmlInstance == null)
			{
				throw new SiouxConfigurationException("The default instance '" + description + "' was not found");
			}
			// verification instance validity
			bool enable = KTL.GetAttributeBool(xmlInstance, "enabled", true);

			// A missing enabled attribute counts as enabled; only an explicit false is rejected.
			if (!enable)
			{
				throw new SiouxConfigurationException("The default instance '" + description + "' is disabled");
			}
			// returning the instance name
			return description;
		}

		/// <summary>Retourne les propriétés d'une instance</summary>
		/// <remarks>Retourne les valeurs d'affichage de l'instance</remarks>
		/// <param name="instance">Id de l'instance</param>
		/// <param name="ip">Adresse IP de l'appelant</param>
		/// <param name="userAgent">UA d'une page web</param>
		/// <returns>Crystal Xml.</returns>
		public string GetInstanceInfo(string instance, string ip, string userAgent)
		{
			try
			{
				if (string.IsNullOrEmpty(instance))
				{
					// A blank instance resolves to the default, which may itself be empty.
					instance = this.AutoDetectInstance(ip, userAgent);
				}
				// Every response is built between OpenResponse and CloseResponse on the same
				// builder.
				StringBuilder sb = s_builder.OpenResponse(null);
				this.OutputInstanceInfo(sb, instance, null);
				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				throw ReportError("GetInstanceInfo", e);
			}
		}
		#region AdminServiceGetSqlConfig

		/// <summary>Informations de configuration SQL (dev).</summary>
		/// <remarks>
		/// Utilisé par les outils pour détecter la configuration du service<br />
		/// en mode développeur.
		/// </remarks>
		/// <param name="session_id">Identifiant de session ou token signé</param>
		/// <returns>Section &lt;config&gt; de la config associée</returns>
		public string AdminServiceGetSQLConfig(string session_id)
		{
			try
			{
				// vérification sécurité
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"AdminServiceGetSQLConfig() by {token}");
				}

				// pas de langue utilisée

					// taguer une clé avec etag="123456789" permet le chiffrement
					// taguer des clés permet aussi de les afficher uniquement si l'utilisateur a les droits
					XmlNode statsConfigNode = this.Context.GetConfigNode("stats", true).Node;
					XmlNode pmvConfigNode = this.Context.GetConfigNode("pmv", true).Node;

				// export des stats
				StringBuilder sb = s_builder.OpenResponse(null);
				// The stats and pmv sections are written raw for the tool account and censored for
				// everyone else. Roles, session, server, instance and licence follow in that
				// order.
				s_builder.WriteLine(sb, "<config>", 1);

				//remplace tous les tags de cryptage password et etag par **** si l'utilsateur n'est pas en mode administration
				s_builder.WriteLine(sb,
					(token.Account == SystemAuthority.ToolAccount ?
						statsConfigNode :
						this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(statsConfigNode)
					).OuterXml
				, 2);

				s_builder.WriteLine(sb,
					(token.Account == SystemAuthority.ToolAccount ?
						pmvConfigNode :
						this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(pmvConfigNode)
					).OuterXml
				, 2);

				s_builder.WriteLine(sb, "</config>", 1);

				//exporte la liste des roles par tech
				OutputRolesInfo(sb, token);

				//export des ids de session
				OutputSessionInfo(sb, token);

				//export des propriétés du serveur
				OutputServerInfo(sb, false);

				//info instance
				OutputInstanceInfo(sb, token.Instance, token.Culture);

				//export license
				OutputLicenseInfo(sb, false);

				// renvoyer le résultat
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceGetSQLConfig", e);
			}
		}
		#endregion



		#region AdminServiceGetConfig

		/// <summary>Informations de configuration (serveur)</summary>
		/// <remarks>
		/// Utilisé par l'administration web pour récupérer les paramètres<br />
		/// actuels de la configuration du service.
		/// </remarks>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="sections">Sections à obtenir (séparés par pipe) or null for everything.</param>
		/// <returns>Section &lt;config&gt; de la config associée</returns>
		public string AdminServiceGetConfig(string session_id, string sections)
		{
			try
			{
				// vérification sécurité
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				// The public overload checks the session, and the internal one takes a token that
				// has already been checked.
				return AdminServiceGetConfig(token, sections);
			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceGetConfig," + sections, e);
			}
		}

		internal string AdminServiceGetConfig(Token token, string sections)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminServiceGetConfig({token.Key},{sections}) by {token}");
			}

			try
			{

				if (string.IsNullOrEmpty(sections))
				{ // toute la config
					// "notifications" is left out of the default, so the notification status
					// further down appears only when it is asked for explicitly.
					sections = "general|spool|security|languages|authentification|checkout|cluster|server|netpod|dsp|wml|telemetry|paybox|renvolia-spooler|scan-to-url|cluster|izly"; // les notifications ne sont pas envoyés au client
				}

				//langue pour l'affichage des propriétés des filtres

				WmlLanguagePack pack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				// The test is exact for "authentification" but a substring search for "express".
				// Any section list containing that text writes the domain name and DN into the
				// live authentification node before the dump.
				if (sections == "authentification" || sections.Contains("express"))
				{
					//Express service
					//ajout des informations sur le domaine pour la page de config rapide
					ConfigNode nodeAuth = Context.GetConfigNode("authentification", true);
					nodeAuth.SetString("domain-name", ADSI.DomainNetbiosName);
					nodeAuth.SetString("domain-dn", ADSI.DomainBaseDN);
				}

				// These blocks come before <config> and are sent on every call, whatever sections
				// were requested.
				StringBuilder sb = s_builder.OpenResponse(null);

				OutputInstanceInfo(sb, token.Instance, token.Culture);
				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);
				OutputServerInfo(sb, true);
				OutputLicenseInfo(sb, false);

				//export des status des services
				OutputStatCollectorStatus(sb, true, token.Culture);
				OutputPmvStatus(sb);
				OutputListPricingsInfo(sb, false, false, pack);
				this.Filters.OutputListFiltersInfo(sb, true, true, true, false, false, pack); // filters

				// Empty entries are dropped, and the case-insensitive set collapses duplicates
				// such as "Server|server". Each key is lower-cased before the element lookup.
				var keys = new HashSet<string>(sections.Split(SectionSplitChar, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

				// dump sections
				_ = s_builder.WriteLine(sb, "<config>", 0);
				foreach (var key in keys)
				{
					var node = this.Context.ConfigRoot.SelectSingleNode(key.ToLowerInvariant());

					// The tool account gets the raw section. Every other account gets a copy with
					// passwords censored.
					if (token.Account != SystemAuthority.ToolAccount)
					{ //mot de passe not Hidden
						node = this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node);
					}
					// Sections that do not exist in the config write nothing.
					if (node != null)
					{
						_ = s_builder.WriteLine(sb, node.OuterXml, 1);
					}
				}
				_ = s_builder.WriteLine(sb, "</config>", 0);

				// status
				if (keys.Contains("notifications"))
				{
					this.Context.Notifications.OutputStatus(s_builder, sb, true);
				}

				if (keys.Contains("server"))
				{
					this.GeoSites.OutputGeositePathInfo(sb, this.Context.Server?.GeoSite, pack, CrystalGeoSite.CrystalGeoSiteDetails.All);
				}

				if (keys.Contains("cluster"))
				{
					OutputClusterManagerStatus(sb);
				}

				string response = s_builder.CloseResponse(sb);
				return response;

			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceGetConfig," + sections, e);
			}
		}

		internal void OutputClusterManagerStatus(StringBuilder sb)
		{
			var clusterManager = this.Context.ClusterManager; // Peut être null!

			s_builder.WriteLine(sb, "<awd:status id=\"clustermanager\">", 2);

			// A missing cluster manager and a disabled one are reported the same way, as
			// cluster-enabled false with no other fields.
			if (clusterManager == null || !clusterManager.IsEnabled)
			{
				s_builder.WriteTextNode(sb, "cluster-enabled", false, 3);
			}
			else
			{
				s_builder.WriteTextNode(sb, "cluster-enabled", true, 3);
				s_builder.WriteTextNode(sb, "cluster-active", clusterManager.IsReady, 3);
				s_builder.WriteTextNode(sb, "storage-mode", clusterManager.Storage.ToString(), 3);

				var proxyQueueManager = clusterManager.ProxyQueueManager;

				// The queue fields are omitted when there is no proxy queue manager.
				if (proxyQueueManager != null)
				{
					s_builder.WriteTextNode(sb, "last-queue-update", proxyQueueManager.LastAllQueuesUpdate, 3);
					s_builder.WriteTextNode(sb, "queue-count", proxyQueueManager.QueueCount, 3);
				}
			}

			s_builder.WriteLine(sb, "</awd:status>", 2);
		}

		#endregion

		#region AdminServiceSetConfig

		/// <summary>Mise à jour de la configuration.</summary>
		/// <remarks>
		/// Utilisé par l'administration web pour sauvegarder les paramètres
		/// actuels de la configuration du serveur.<br />
		/// La donnée de type XML est écrite dans config.xml en remplacement de
		/// la config.xml
		/// </remarks>
		/// <param name="session_id">ID session.</param>
		/// <param name="xml">XML <c>&lt;config&gt;</c> section.</param>
		/// <returns><c>true</c> si le noeud <c>&lt;server&gt;</c> a changé et qu'il faudrait re-écouter l'URL .</returns>
		public bool AdminServiceSetConfig(string session_id, string xml)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				return this.AdminServiceSetConfig(token, xml);
			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceSetConfig", e);
			}
		}

		internal bool AdminServiceSetConfig(Token token, string xml)
		{

			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminServiceSetConfig() by {token}");
			}

			try
			{
				// True when the <server> node changed and the URL must be listened to again.
				bool configServerChanged = this.Context.SetServiceConfig(token, xml);
				return configServerChanged;

			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceSetConfig", e);
			}
		}

		public void AdminServiceSetFirstTime(string session_id, bool firstTime)
		{
			try
			{
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceSetFirstTime({firstTime}) by {token}");
				}

				this.Context.ConfigGeneral.SetBoolean("first-time", firstTime);

				if (!firstTime)
				{
					var pack = WmlMessages.CurrentApplication.GetLanguagePack(null);

					bool changedPool = false;
					foreach (var pool in this.Context.EnumJobPools())
					{
						// "|=" rather than "||" so LocalizeIfRequired runs on every pool, even
						// after one has already reported a change.
						changedPool |= pool.LocalizeIfRequired(pack);
					}
					if (changedPool)
					{
						this.Context.Server.ConfigHasChanged("job-pools", true);
					}

					bool changed = false;
					foreach (var site in this.Context.GeoSitesManager.EnumGeoSites())
					{
						// Same non-short-circuit accumulation, so every geo site is localized.
						changed |= site.LocalizeIfRequired(pack);
					}
					if (changed)
					{
						this.Context.Server.ConfigHasChanged("job-pools", true);
					}

					// The config is saved whether or not anything was localized. The config event
					// is raised only when a pool or site changed.
					Config.Save();

					if (changed || changedPool)
					{
						this.Context.Server.NotifyConfigEvent();
					}
				}
				this.Context.AuditConfigChanged("config/general/first-time has been set to " + firstTime, token);
			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceSetFirstTime," + firstTime.ToString(), e);
			}
		}

		#endregion

		#region AdminEventsUpdateInfo

		public string AdminEventsGetInfo(string session_id, string eventId)
		{
			// These argument checks run before the session is checked. eventId is only validated,
			// and the whole notifications section is returned.
			if (eventId == null)
			{
				throw new ArgumentNullException("eventId");
			}

			KTL.CheckIsValidXmlId(eventId);

			//return already checks security
			return AdminServiceGetConfig(session_id, "notifications");
		}

		public void AdminEventsUpdateInfo(string session_id, string eventId, string xml)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminEventsUpdateInfo({eventId},...) by {token}");
				}

				// An empty string is treated like null.
				if (string.IsNullOrEmpty(eventId))
				{
					throw new ArgumentNullException("eventId");
				}
				if (string.IsNullOrEmpty(xml))
				{
					throw new ArgumentNullException("xml");
				}

				// check string validity if is used in an xml context to disable Xpath injection
				KTL.CheckIsValidXmlId(eventId);

				XmlNode eventNode = this.Context.GetConfigNode("notifications", true).SelectSingleNode("events/event[@id='" + eventId + "']");
				if (eventNode == null)
				{
					throw new ArgumentException("Unknown Event Id '" + eventId + "'", "eventId");
				}
				// vérification syntaxique
				XmlDocument testWellFormed = new XmlDocument();
				// LoadXml throws on malformed XML before the stored config is touched.
				testWellFormed.LoadXml(xml);

				// The root name is compared case-sensitively; "Event" is rejected.
				if (testWellFormed.DocumentElement == null || !testWellFormed.DocumentElement.Name.Equals("event"))
				{
					throw new ArgumentException("Invalid XML syntax: expecting 'event' root node", "xml");
				}

				// mise à jour uniquement la partie relative au event id
				eventNode.InnerXml = testWellFormed.DocumentElement.InnerXml;

				if (this.Context.Server.Type == WatchdocServerType.Master)
				{
					ConfigNode notifNode = this.Context.ConfigNotifications;

					// A missing item-version counts as 0, so the first update writes 1; a stored 4
					// becomes 5. Together with the local and UTC dates and a fresh etag, this
					// marks the notifications section as modified.
					KTL.SetAttribute(notifNode.Node, "item-version", KTL.GetAttributeInt(notifNode.Node, "item-version", 0) + 1);
					notifNode.SetDate("@item-modified", DateTime.Now);
					notifNode.SetDate("@item-modified-utc", DateTime.UtcNow);
					notifNode.SetString("@item-etag", Guid.NewGuid().ToString());

					MasterServer master = this.Context.Server as MasterServer;
					if (master == null)
					{
						throw new NotSupportedException("This operation is only supported on Master servers.");
					}

					master.ConfigHasChanged("notification", false);
				}

				// Saved on every server type, but only a master stamps the section and calls
				// ConfigHasChanged.
				Config.Save();

				// Listeners are told after the save, so the change is already persisted when they
				// run.
				this.Context.Notifications.NotifyConfigChanged();
				this.Context.AuditConfigChanged("Configuration updated for event '" + eventId + "'", token);
			}

			catch (Exception e)
			{
				throw ReportError("AdminEventsUpdateInfo," + eventId, e);
			}
		}
		#endregion

		#region AdminServiceCheckDataBase

		public string AdminServiceCheckDataBase(string session_id, string mode, string dbmtype, string server, string path, int port, string database, string login, string password, string options, int cnxTimeout)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceCheckDataBase({mode},{dbmtype},'{server}','{path}',{port},'{database}','{login}',***,'{options}',{cnxTimeout}) by {token}");
				}

				if (mode == null)
				{
					throw new ArgumentNullException("mode");
				}
				if (dbmtype == null)
				{
					throw new ArgumentNullException("dbmtype");
				}
				// Only the "current" type may have both server and path null.
				if (String.Compare(dbmtype, "current", StringComparison.Ordinal) != 0 && server == null && path == null)
				{
					throw new ArgumentNullException("server");
				}

				// Integrated Security should be a global attribute
				bool integratedSecurity = false;
				// The type must be exactly "MSSQL" here, because this method does not upper-case
				// dbmtype.
				if (dbmtype == "MSSQL" && !string.IsNullOrWhiteSpace(options))
				{
					const string IS = "Integrated Security=SSPI";
					// Only an exact match or a final ";Integrated Security=SSPI" is recognised,
					// compared ordinally and case-sensitively. The setting anywhere else in the
					// string stays in options, and integratedSecurity remains false.
					if (options == IS || options.EndsWith($";{IS}", StringComparison.Ordinal))
					{
						integratedSecurity = true;
						// Strips the trailing setting and the ";" before it, so the remaining
						// options do not repeat it. Example: "Encrypt=True;Integrated
						// Security=SSPI" is 37 characters, and 37 - 24 - 1 = 12 keeps
						// "Encrypt=True". When the options are exactly the setting, nothing is
						// left and options become null.
						options = options.Length == IS.Length ? null : options.Substring(0, options.Length - IS.Length - 1);
					}
				}

				//response
				StringBuilder sb = s_builder.OpenResponse(null);

				switch (mode)
				{ // stats

					case "stats":
					case "target":
						try
						{
							var status = this.Context.Statistics.Check(dbmtype, server, path, port, database, login, password, options, integratedSecurity, cnxTimeout, 0);
							s_builder.Write(sb, "<ok", 1);
							s_builder.WriteAttribute(sb, "version", (int)status.Version);
							// Versions below 42 are flagged as legacy. Example: 41 gives
							// version="41" legacy="true".
							if (status.Version < StatDbVersion.Version42)
							{
								s_builder.WriteAttribute(sb, "legacy", true);
							}
							s_builder.WriteLine(sb, "/>");
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (SqlHelper.IsSqlError(e))
							{
								// SQL failures are rethrown as a plain Exception prefixed with the
								// original type name. The connection URL is built from type,
								// login, server and database, with no password. Other non-fatal
								// errors are rethrown unchanged, and fatal ones bypass this
								// filter.
								throw new Exception(e.GetType().Name + ": " + SqlHelper.GetErrorMessage(e, database: database, login: login, securedConnectionString: dbmtype + "://" + login + "@" + server + "/" + database));
							}

							throw;
						}

						break;

					// pmv
					case "pmv":
						try
						{
							this.Context.Bank.Check(dbmtype, server, path, port, database, login, password, options, integratedSecurity, cnxTimeout);
							// The pmv check reports a fixed version of 41, not one read from the
							// database.
							s_builder.WriteLine(sb, "<ok version=\"41\"/>", 1);
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (SqlHelper.IsSqlError(e))
							{
								throw new Exception(e.GetType().Name + ": " + SqlHelper.GetErrorMessage(e, database: database, login: login, securedConnectionString: dbmtype + "://" + login + "@" + server + "/" + database));
							}

							throw;
						}
						break;

					case "cluster":
						try
						{
							var store = new SqlClusterStore(
								type: SqlServerType.FromKeyword(dbmtype),
								server: server,
								port: port,
								path: path,
								database: database,
								login: login,
								password: password,
								options: options,
								integratedSecurity,
								cnxTimeout,
								0);
							store.TestDatabase();
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (SqlHelper.IsSqlError(e))
							{
								throw new Exception(e.GetType().Name + ": " + SqlHelper.GetErrorMessage(e, database: database, login: login, securedConnectionString: dbmtype + "://" + login + "@" + server + "/" + database));
							}

							throw;
						}
						break;

					default:
						// A mode other than stats, target, pmv or cluster is rejected after the
						// response header has been opened but before anything else is written.
						throw new ArgumentException("Type de base '" + mode + "' inconnu", "mode");
				}

				//info sur les roles et session, sur le serveur
				OutputRolesInfo(sb, token);
				OutputSessionInfo(sb, token);
				OutputServerInfo(sb, false);

				//response
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				// The password is written as *** in the reported call context.
				throw ReportError(String.Format("AdminServiceCheckDataBase,{0},{1},{2},{3},{4},{5},{6},***,{7},{8}", mode, dbmtype, server, path, port, database, login, options, cnxTimeout), e);
			}
		}

		/// <summary>Test l'accès à une base</summary>
		public string AdminServiceCheckDataBaseWithEtag(string session_id, string mode, string dbmtype, string server, string path, int port, string database, string login, string password, string etag, string options, int cnxTimeout)
		{
			//vérification d'appartenance à un rôle
			Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminServiceCheckDataBaseWithEtag({mode},{dbmtype},{server},{path},{port},{database},{login},***,{etag},{options},{cnxTimeout}) by {token}");
			}

			if (!this.Context.Filters.CheckRole(token, "$ROLE_ADMINSYSTEM") &&
				!this.Context.Filters.CheckRole(token, "$ROLE_ADMINSYSTEM") &&
				token.AuthorityId != "SYSTEMAUTH")
			{

				if (Sioux.IsInfo)
				{
					Sioux.Info("User: '" + token.FullName + "' does not have the role: '" + "$ROLE_ADMINSYSTEM" +
						"' or '" + "$ROLE_ADMINSYSTEM" + "' in order to access: '" + "$AdminServiceCheckDataBaseWithEtag" + "'.");
				}
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token?.Culture).GetMessage("security/access/denied"));
			}

			//mot de passe
			if (password == "********")
			{ //find back datas from server config
				// "********" is the masked value the client sends back for a password it was only
				// shown censored. The real password is read from the config element whose etag
				// attribute matches. The etag goes inside a double-quoted XPath literal, so a
				// double quote in it is refused before the query is built. Any other password
				// value is used as typed.
				if (etag != null && etag.IndexOf('"') >= 0)
				{
					throw new ArgumentException("Invalid etag", "etag");
				}
				password = this.Context.ConfigRoot.GetEncryptedString(this.Context.SecureConfig, ".//*[@etag=\"" + etag + "\"]");
			}

			//appelé en interne par l'admin pour valider l'interface
			return this.AdminServiceCheckDataBase(session_id, mode, dbmtype, server, path, port, database, login, password, options, cnxTimeout);
		}
		#endregion

		#region AdminServiceCreateDataBase

		public string AdminServiceCreateDataBase(string session_id, string mode, string dbmtype, string server, string path, int port, string database, string login, string password, string options, string admLogin, string admPassword, int cnxTimeout, bool reuseDb)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceCreateDataBase({mode},{dbmtype},{server},{path},{database},{login},***,{options},{admLogin}{(string.IsNullOrEmpty(admPassword) ? ",," : ",***,")}{cnxTimeout},{(reuseDb ? "ReuseOrCreate" : "CreateNew")}) by {token}");
				}

				if (mode == null)
				{
					throw new ArgumentNullException("mode");
				}
				if (dbmtype == null)
				{
					throw new ArgumentNullException("dbmtype");
				}
				// At least one of server or path is required.
				if (!(server != null || path != null))
				{
					throw new ArgumentNullException("server");
				}

				// Only stats and pmv databases can be created; target and cluster are rejected
				// here.
				if (!(String.Compare(mode, "stats", StringComparison.Ordinal) == 0 ||
					  String.Compare(mode, "pmv", StringComparison.Ordinal) == 0))
				{
					throw new ArgumentException("Database type '" + mode + "' unknown", "mode");
				}

				//conversion de dbmtype en enum
				dbmtype = dbmtype.ToUpperInvariant();
				SqlServerType sqlType = SqlServerType.FromKeyword(dbmtype);

				// Integrated Security should be a global attribute
				bool integratedSecurity = false;
				// For MSSQL a blank login means integrated security. Creation itself runs with
				// admLogin and admPassword, not with login.
				if (sqlType.IsMSSQL && string.IsNullOrWhiteSpace(login))
				{
					integratedSecurity = true;
				}

				switch (sqlType.Family)
				{
					case SqlServerFamily.MSSQL:
						{
							// A database name is required before any script is chosen.
							if (string.IsNullOrEmpty(database))
							{
								throw new ArgumentException("Cannot create database with empty name", "database");
							}

							string filename = null;
							string expectedTable = null;

							switch (mode)
							{
								case "stats":
									filename = "./sql/mssql_awdstats60.sql";
									expectedTable = StatCollector.Tables.Documents;
									break;

								case "pmv":
									filename = "./sql/mssql_pmv60.sql";
									expectedTable = "pmv";
									break;

								default:
									throw new ArgumentException("Unknown MSSQL database mode '" + mode + "'", "mode");
							}

							Renvolia.Data.MsSql.MsSqlUtility.CreateDatabaseFromScript(server, port, admLogin, admPassword, options, integratedSecurity, database, path, filename, reuseDb, cnxTimeout, expectedTable, this.Context.Statistics.GetApplicationName());

						}
						break;

					case SqlServerFamily.SQLite:
						{
							// SQLite support is checked first, so missing native libraries give a
							// clear message instead of a failure inside the script run.
							if (!SqlProxy.IsSupportedType(SqlServerType.SQLite))
							{
								throw new InvalidOperationException("This version does not support SQLite! Please either update to the latest version, or install the missing sqlite3.dll and Npgsql.dll");
							}

							if (string.IsNullOrEmpty(database))
							{
								throw new ArgumentException("Cannot create database with empty name", "database");
							}
							string filename = null;

							switch (mode)
							{
								case "stats":
									filename = "./sql/sqlite_awdstats60.sql";
									break;

								case "pmv":
									filename = "./sql/sqlite_pmv60.sql";
									break;

								default:
									throw new ArgumentException("Unknown SQLite database mode '" + mode + "'", "mode");
							}

							Renvolia.Data.Sqlite.SqliteUtility.CreateDatabaseFromScript(path, database, null, filename, false, cnxTimeout);
						}
						break;

					default:
						// Other families are refused; such a database has to be created by hand
						// from the scripts.
						throw new NotSupportedException("Database creation for " + dbmtype + " is not supported at this time! You will need to manually create the database using the provided SQL scripts.");
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info("Database '" + database + "' (" + mode + ") successfully initialized on server " + server);
				}

				StringBuilder sb = s_builder.OpenResponse(null);
				s_builder.WriteLine(sb, "<ok/>", 1);

				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceCreateDataBase," + mode + "," + dbmtype + "," + server + "," + path + "," + database + ",...", e);
			}
		}

		public string AdminServiceCreateDataBaseWithEtag(string session_id, string mode, string dbmtype, string server, string path, int port, string database, string login, string password, string etag, string options, string admLogin, string admPassword, int cnxTimeout, bool reuseDb)
		{
			//vérification d'appartenance à un rôle
			Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminServiceCreateDataBaseWithEtag({mode},{dbmtype},{server},{path},{database},{login},***,{etag},{options},{admLogin}{(string.IsNullOrEmpty(admPassword) ? ",," : ",***,")}{cnxTimeout},{(reuseDb ? "ReuseOrCreate" : "CreateNew")}) by {token}");
			}

			//mot de passe
			if (password == "********")
			{ //find back datas from server config
				// Same masked-password lookup as the other etag variants, with the same
				// double-quote rule for the etag.
				if (etag != null && etag.IndexOf('"') >= 0)
				{
					throw new ArgumentException("Invalid etag", "etag");
				}
				password = this.Context.ConfigRoot.GetEncryptedString(this.Context.SecureConfig, ".//*[@etag=\"" + etag + "\"]");
			}
			// The administrator password is not kept in the config, so a masked one is replaced by
			// the database user's password.
			if (admPassword == "********")
			{ //on ne peut pas aller le rechercher dans la config. il n'est pas stocké
				admPassword = password;
			}

			//appelé en interne par l'admin pour valider l'interface
			return this.AdminServiceCreateDataBase(session_id, mode, dbmtype, server, path, port, database, login, password, options, admLogin, admPassword, cnxTimeout, reuseDb);
		}
		#endregion

		#region AdminServiceDiscoverSqlServers

		public string AdminServiceDiscoverSqlServers(string session_id, string dbmtype)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceDiscoverSqlServers({dbmtype}) by {token}");
				}

				if (dbmtype == null)
				{
					throw new ArgumentNullException("dbmtype");
				}

				SqlServerType sqlType = SqlServerType.FromKeyword(dbmtype);
				// An unrecognised type keyword is rejected before any discovery is attempted.
				if (sqlType.IsInvalid)
				{
					throw new ArgumentException("Invalid SQL server type '" + dbmtype + "'", "dbmtype");
				}

				List<SqlServerInfo> servers = Renvolia.Data.SqlHelper.DiscoverSqlServers(sqlType);

				StringBuilder sb = s_builder.OpenResponse(null);

				s_builder.WriteLine(sb, "<awd:detected-servers>", 1);
				// A null list marks discovery as unsupported for this type. An empty list gives an
				// empty element.
				if (servers == null)
				{
					s_builder.WriteLine(sb, "<not_supported/>", 1);
				}
				else
				{
					foreach (SqlServerInfo server in servers)
					{
						s_builder.Write(sb, "<awd:detected-server", 2);


						s_builder.WriteAttribute(sb, "name", server.ConnectionName);
						s_builder.WriteAttribute(sb, "type", server.Type.ToString());
						s_builder.WriteAttribute(sb, "server", server.Server);
						s_builder.WriteAttribute(sb, "remote", server.IsRemote);

						if (!string.IsNullOrEmpty(server.Instance))
						{
							s_builder.WriteAttribute(sb, "instance", server.Instance);
						}
						if (server.Version != null)
						{
							s_builder.WriteAttribute(sb, "version", server.Version);
						}
						if (server.ProductFamily != null)
						{
							s_builder.WriteAttribute(sb, "family", server.ProductFamily);
						}

						if (server.IsIncomplete)
						{
							s_builder.WriteAttribute(sb, "incomplete", true);
						}

						s_builder.WriteLine(sb, "/>");
					}
				}

				s_builder.WriteLine(sb, "</awd:detected-servers>", 1);

				string response = s_builder.CloseResponse(sb);
				return response;

			}
			catch (Exception e)
			{
				throw ReportError("AdminServiceDiscoverSqlServers," + dbmtype, e);
			}
		}
		#endregion


		#region AdminServiceListDatabases

		public string AdminServiceListDatabases(string session_id, string dbmtype, string server, int port, string path, string login, string password, string options)
		{
			try
			{
				//vérification d'appartenance à un rôle
				Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceListDatabases({dbmtype},{server},{port},{path},{login},***,{options}) by {token}");
				}

				if (dbmtype == null)
				{
					throw new ArgumentNullException("dbmtype");
				}

				SqlServerType sqlType = SqlServerType.FromKeyword(dbmtype);
				if (sqlType.IsInvalid)
				{
					throw new ArgumentException("Invalid SQL server type '" + dbmtype + "'", "dbmtype");
				}

				// Use Integrated Security in some cases
				bool integratedSecurity = false;
				// Here both login and password must be empty, a stricter rule than the login-only
				// rule used for creation.
				if (sqlType.IsMSSQL && string.IsNullOrEmpty(login) && string.IsNullOrEmpty(password))
				{
					integratedSecurity = true;
				}

				var proxy = new SqlProxy(
					type: sqlType,
					server: server,
					port: port,
					path: path,
					database: null,		// no specific database
					login: login,
					password: password,
					options: options,
					useSspi: integratedSecurity,		// connect using the AWD Windows NT user
					cnxTimeout: 0,
					cmdTimeout: 0
				);

				// find the list of database on the server
				var dbs = SqlHelper.ListDatabasesOnServer(proxy, showSystemDatabases: false);

				StringBuilder sb = s_builder.OpenResponse(null);

				s_builder.WriteLine(sb, "<awd:databases>", 1);
				if (dbs == null)
				{
					s_builder.WriteLine(sb, "<not_supported/>", 1);
				}
				else
				{
					foreach (var db in dbs)
					{
						s_builder.Write(sb, "<awd:database", 2);
						s_builder.WriteAttribute(sb, "name", db.Name);
						if (db.IsSystem)
						{
							s_builder.WriteAttribute(sb, "system", true);
						}
						// check if the requested database is a valid WD database (has the tables we know of)
						var matching = proxy.CheckHasMatchingTable(db.Name, StatCollector.Tables.Documents, "docID", false);
						switch (matching.Item1)
						{
							case SqlProxy.MatchingTableTestResult.AccessDenied:
								s_builder.WriteAttribute(sb, "error", "access_denied");
								s_builder.WriteAttribute(sb, "error-msg", matching.Item2);
								break;

							case SqlProxy.MatchingTableTestResult.Error:
								s_builder.WriteAttribute(sb, "error", "server_error");
								s_builder.WriteAttribute(sb, "error-msg", matching.Item2);
								break;

							case SqlProxy.MatchingTableTestResult.Found:
								s_builder.WriteAttribute(sb, "stats", true);
								break;
						}

						// After access is denied, the pmv and interserver probes are skipped.
						// After a connection failure they still run.
						if (matching.Item1 != SqlProxy.MatchingTableTestResult.AccessDenied)
						{ // pmv
							if (proxy.CheckHasMatchingTable(db.Name, "pmv", "pmvID", false).Item1 == SqlProxy.MatchingTableTestResult.Found)
							{
								s_builder.WriteAttribute(sb, "pmv", true);
							}

							// interserver
							if (proxy.CheckHasMatchingTable(db.Name, "device_settings", "devID", false).Item1 == SqlProxy.MatchingTableTestResult.Found)
							{
								s_builder.WriteAttribute(sb, "interserver", true);
							}

						}
						s_builder.WriteLine(sb, "/>");
					}
				}

				s_builder.WriteLine(sb, "</awd:databases>", 1);


				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				// SQL errors are replaced by a readable message, while other errors keep their
				// type. The report shows the password as [password].
				if (SqlHelper.IsSqlError(e))
				{
					e = new Exception("Failed to list databases on server: " + SqlHelper.GetErrorMessage(e));
				}
				throw ReportError(string.Format("AdminServiceListDatabases,{0},{1},{2},{3},{4},[password]", dbmtype, server, port, path, login), e);
			}
		}

		/// <summary>Récupération de la liste des bases cohérentes existantes sur un serveur.</summary>
		public string AdminServiceListDatabasesWithEtag(string session_id, string dbmtype, string server, int port, string path, string login, string password, string etag, string options)
		{

			//vérification d'appartenance à un rôle
			Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminServiceListDatabasesWithEtag({dbmtype},{server},{port},{path},{login},***,{etag},{options}) by {token}");
			}

			// Same masked-password lookup. A password typed in full is passed on unchanged.
			if (password == "********")
			{ //find back datas from server config
				if (etag != null && etag.IndexOf('"') >= 0)
				{
					throw new ArgumentException("Invalid etag", "etag");
				}
				password = this.Context.ConfigRoot.GetEncryptedString(this.Context.SecureConfig, ".//*[@etag=\"" + etag + "\"]");
			}

			// appelé en interne par l'admin pour valider l'interface
			return this.AdminServiceListDatabases(session_id, dbmtype, server, port, path, login, password, options);
		}
		#endregion

		#endregion
	}
}
