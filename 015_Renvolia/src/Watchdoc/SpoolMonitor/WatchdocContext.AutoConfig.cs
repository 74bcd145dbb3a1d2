/*
 * Partial members of the shared application context that apply configuration changes, run
 * first-time auto-configuration, manage message cultures and literals, build the local server and
 * register print spoolers. SetClusterConfig parses and merges a cluster section, queues a
 * cluster-manager restart when the section changed, runs it, saves the configuration and reports
 * whether a reboot is needed. DoAutoConfig chains guest, badge/PUK, location and admin-role setup,
 * where the guest step decides which directory the later steps point to. ConfigureSpooler builds
 * one print subsystem and passes it to RegisterSpooler, which makes the first registered spooler
 * the default that GetDeviceById falls back to.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	#region Using Directives...

	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing.Win32;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Crystal;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;

	#endregion

	/// <summary>Watchdoc Context</summary>
	/// <remarks>
	///   This object correspond to the shared state of the Watchdoc application (singleton).
	///   It contains the Configuration tree, the spooler, the authentication manager and other managers.
	/// </remarks>
	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>
		/// Returns true when a deferred action failed and the service must be rebooted; returns
		/// false when nothing changed or every action succeeded. Throws ArgumentException for input
		/// that does not parse or whose root is not "cluster".
		/// </summary>
		public bool SetClusterConfig(Renvolia.Authentication.Token token, string xml)
		{
			// Actions that must run only after the new section is in place, each tagged with the
			// section key and a title for logging.
			var pendingActions = new List<(string Key, string Title, Action Action)>();
			bool mustReboot = false;

			// A null XmlResolver stops the parser from resolving external entities or DTDs while
			// loading the submitted text.
			XmlDocument dom = new XmlDocument { XmlResolver = null };
			try
			{
				dom.LoadXml(xml);
				if (dom.DocumentElement?.Name != "cluster")
				{
					throw new ArgumentException("root node 'cluster' expected", nameof(xml));
				}

				// merge password fields
				this.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(dom.DocumentElement);
			}
			catch (Exception e)
			{
				// Every failure in this block, including the wrong-root exception thrown just
				// above and errors from the password merge, is re-wrapped so callers see one
				// ArgumentException carrying the original exception type name.
				throw new ArgumentException("Invalid XML data: [" + e.GetType().Name + "] " + e.Message, nameof(xml));
			}

			// Password fields were merged into the new root first, so the comparison below is made
			// on the merged form; equal content leaves the stored section and the running cluster
			// manager untouched.
			var node = Renvolia.Configuration.Config.SelectSingleNode("cluster");
			if (node == null || !KTL.DeepEquals(node, dom.DocumentElement, true))
			{
				if (node == null)
				{
					node = Renvolia.Configuration.Config.CreateNode("", "cluster");
				}

				// Item metadata is copied attribute by attribute onto the existing node rather
				// than replacing the node. A missing item-owner defaults to the master id held
				// under slave/master in the domain configuration; missing version and dates become
				// 0 and DateTime.MinValue.
				XmlNode newNode = dom.DocumentElement;
				node.SetAttribute("id", newNode.GetAttribute("id", null));
				node.SetAttribute("item-owner", newNode.GetAttribute("item-owner", this.ConfigDomain.GetString("slave/master/@id")));
				node.SetAttribute("item-guid", newNode.GetAttribute("item-guid", null));
				node.SetAttribute("item-etag", newNode.GetAttribute("item-etag", null));
				node.SetAttribute("item-version", newNode.GetAttributeLong("item-version", 0L));
				node.SetAttribute("item-modified", newNode.GetAttributeDate("item-modified", DateTime.MinValue));
				node.SetAttribute("item-modified-utc", newNode.GetAttributeDate("item-modified-utc", DateTime.MinValue));

				node.CreateNodeIfMissing("is-global", "true");

				node.InnerXml = newNode.InnerXml;

				// Notify and audit before the restart action runs, so the change is recorded even
				// if the restart later fails.
				this.Server.ConfigHasChanged("cluster", false);

				this.AuditConfigChanged("config/cluster was changed", token);

				pendingActions.Add((
					"cluster",
					"restart_clustermanager",
					() =>
					{
						// Read from the old cluster manager, before it is shut down, so its job
						// state can be cleared first.
						var jtm = this.ClusterManager.JobTicketManager;
						if (jtm?.Enabled == true)
						{ // detach it to the old local state store
							Sioux.Info("Clearing state of previous Distributed JobTicket Mapper...");
							// Clears the old store under an owner tag of "config-" plus this
							// server id, then waits on the drain. Task.WhenAny with a 5 ms delay
							// means the wait ends after about 5 ms even if the drain is still
							// running, and drain errors are only logged.
							jtm.ClearAllJobsAndStop("config-" + this.ServerId);
							try
							{
								//there should be nothing running, but the drain will make sure the event queues are empty
								Task.WhenAny(
									jtm
										.DrainAsync(null),
									Task.Delay(5))
									.GetAwaiter()
									.GetResult();
							}
							catch (Exception e)
							{
								Sioux.Warning("Could not cleanup previous Distributed JobTicketManager: [" + e.GetType().Name + "] " + e.Message);
							}
						}

						// Shutdown must finish before Init so that the old and new managers never
						// run at the same time; both are blocking calls on the calling thread.
						this.ClusterManager.ShutdownAsync(CancellationToken.None).GetAwaiter().GetResult();
						this.ClusterManager.Init();
						// Each enabled physical queue is announced to the new manager's config
						// updater as a local change. Disabled queues are skipped, and nothing is
						// sent when the manager has no updater.
						var cu = this.ClusterManager.ConfigUpdater;
						if (cu != null)
						{
							foreach (var queue in this.EnumPrinterQueues<PhysicalQueue>(false))
							{
								if (queue.IsEnabled)
								{
									cu.LocalConfigChanged(queue);
								}
							}
						}

						// Re-read after Init because the restarted cluster manager may expose a
						// different job ticket manager, or none.
						jtm = this.ClusterManager.JobTicketManager;
						if (jtm?.Enabled == true)
						{ // attach the a new state store
							if (Sioux.IsInfo)
							{
								Sioux.Info("Re-synchronizing the state with the new Distributed JobTicket Mapper...");
							}
							jtm.ClearAllJobs("config-" + this.ServerId); //make sure to clear just in case

							// This is going to feed the new state store with the EXISTING jobs that are still in memory,
							// assuming that the only job that can move from state X to Y is local (owned by THIS jobticket manager instance).
							// This should suffice, cluster-wise, because no OTHER instance should be creating jobs
							// Caveat: we are enumerating IJob instances that can still reference JobInfo instances in spoolers!
							// => We DO NOT wan't those details to be sent/stored in the job ticket manager, so we extract
							// the strict minimum that we need here
							List<IJob> jobs;
							// The job table is copied under its lock and enumerated outside it, so
							// other threads are not blocked while jobs are re-announced.
							lock (this.Jobs)
							{
								jobs = this.Jobs.Values.ToList();
							}
							if (Sioux.IsInfo)
							{
								Sioux.Info($"Re-added {jobs.Count:N0} job(s) into the Distributed JobTicket Mapper...");
							}
							foreach (var job in jobs)
							{
								// Only jobs still in the Received state that carry a token are
								// re-announced. Only account, queue id and job id are passed,
								// never the job object itself.
								if (job.State == JobState.Received && job.Token != null)
								{
									jtm.NotifyNewJob(job.Token.Account, job.QueueId, job.JobId);
								}
							}
						}

						//We still need to create or re-create the Json Database, if needed
						StartJsonDatabase(CancellationToken.None);

					}));
			}

			// Actions run in insertion order. A non-fatal failure is logged, marks a reboot as
			// required and does not stop the remaining actions; fatal errors propagate out of this
			// method.
			if (pendingActions.Count > 0)
			{
				foreach (var pending in pendingActions)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Executing deferred action '{pending.Title}' due to change in '{pending.Key}' configuration section");
					}
					try
					{
						pending.Action();
						if (Sioux.IsInfo)
						{
							Sioux.Info($"Successfully performed action '{pending.Title}' due to change in '{pending.Key}' configuration section");
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error($"Failed to perform deferred action '{pending.Title}' after change to '{pending.Key}' configuration section!", e);
						mustReboot = true;
					}
				}
			}

			// Saved on every call, including when the section was unchanged and no action ran.
			Renvolia.Configuration.Config.Save();
			if (mustReboot)
			{
				// The reboot warning is looked up in the caller's culture with neutral-culture
				// fallback disabled.
				Sioux.Warning(
				WmlMessages.CurrentApplication
					.GetLanguagePack(token.Culture, useNeutralCultureFallback: false)
					.GetMessage("whiteboard/config/mustreboot")
				);
			}

			return mustReboot;
		}

		public bool SetNotificationEventsConfig(Token token, string xml)
		{
			return false;
		}

		public bool SetNotificationMailsConfig(Token token, string xml)
		{
			return false;
		}

		public bool SetNotificationProcessesConfig(Token token, string xml)
		{
			return false;
		}

		/// <summary>
		/// Each step is guarded separately: a failure is logged and swallowed and the following
		/// steps still run. Order matters, because the guest step sets guestsEnabled, which the WES
		/// and role steps read.
		/// </summary>
		public void DoAutoConfig(Token token, XmlNode node, string pukMode = "MEDIUMCRYPTO")
		{
			var guestsEnabled = false;
			// Captured before guest setup, which switches the default directory to META, so WES
			// setup still configures the original default directory.
			string directoryId = this.Directories.DefaultDirectory;
			if (node.GetTagBool("guests", false))
			{
				//GUESTS
				try
				{
					GuestsAutoConfig(token);
					// Also set when GuestsAutoConfig returns early because this is not the first
					// run, since that path returns without throwing.
					guestsEnabled = true;
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Guests auto configuration failed : " + ex.Message);
					}
				}
			}
			if (node.GetTagBool("wes", false))
			{
				//WES
				try
				{
					WesAutoConfig(token, guestsEnabled, directoryId, pukMode);
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Wes auto configuration failed : " + ex.Message);
					}
				}
			}
			if (node.GetTagBool("location", false))
			{
				//LOCATION
				try
				{
					LocationsAutoConfig();
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Location auto configuration failed : " + ex.Message);
					}
				}
			}
			// Role filters point at META when guests were set up, because META then covers both
			// the original directory and GUESTS.
			if (node.GetTagBool("addadmingroup", false))
			{
				//ROLES
				string dirId = guestsEnabled ? "META" : directoryId;
				try
				{

					// These defaults hold a reject rule list with no rules and are applied
					// unchanged when admingroupname matches none of the cases below.
					var adminfilter = "<filter id=\"$ROLE_ADMIN\"><rules type=\"reject\"></rules></filter>";
					var adminsystemfilter =
						"<filter id=\"$ROLE_ADMINSYSTEM\"><rules type=\"reject\"></rules></filter>";

					string groupName = node.GetTag("admingroupname", "domainadminsFR");
					// Example: with dirId "AD" and "domainadminsUS", both filters accept members
					// of "AD\Domain admins" and otherwise continue to the reject default;
					// "customgroup" uses the trimmed customgroup tag, defaulting to "WDAdmins".
					switch (groupName)
					{
						case "domainadminsUS":
							adminfilter = "<filter id=\"$ROLE_ADMIN\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
										  dirId + "\\Domain admins\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							adminsystemfilter = "<filter id=\"$ROLE_ADMINSYSTEM\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
												dirId + "\\Domain admins\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							break;
						case "domainadminsFR":
							adminfilter = "<filter id=\"$ROLE_ADMIN\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
										  dirId + "\\Admins du domaine\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							adminsystemfilter = "<filter id=\"$ROLE_ADMINSYSTEM\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
												dirId + "\\Admins du domaine\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							break;
						case "customgroup":
							string customgroupName = node.GetTag("customgroup", "WDAdmins").Trim();
							adminfilter = "<filter id=\"$ROLE_ADMIN\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
										  dirId + "\\" + customgroupName + "\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							adminsystemfilter = "<filter id=\"$ROLE_ADMINSYSTEM\"><rules type=\"reject\"><rule action=\"userIsMemberOf\" param=\"" +
												dirId + "\\" + customgroupName + "\" yes=\"accept\" no=\"continue\" /></rules></filter>";
							break;
					}

					// Both role filters are written on every run, overwriting whatever $ROLE_ADMIN
					// and $ROLE_ADMINSYSTEM held before.
					Filters.UpdateInfo(token, "$ROLE_ADMIN", adminfilter, true);
					Filters.UpdateInfo(token, "$ROLE_ADMINSYSTEM", adminsystemfilter, true);
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Roles configuration failed : " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Runs only on first start. It creates a SQL-backed GUESTS directory, then a META
		/// directory that chains the current default directory and GUESTS, and finally makes META
		/// the default.
		/// </summary>
		public void GuestsAutoConfig(Token token)
		{
			if (!this.IsFirstTime)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Skipping autoconfiguration of the WES part.");
				}
				return;
			}

			// The SQL connection settings come from the replication target when data replication
			// is on, otherwise from the statistics database; the GUESTS, CARDS and PUK directories
			// reuse the same connection.
			var configSql =
				this.Statistics.IsDataReplicationEnabled
					? this.GetConfigNode("stats/export/replication/remotesql", true)
					: this.GetConfigNode("stats/stats-config/statssql", true);


			var xmlDomGuest = new XmlDocument();
			var xmlNodeDirGuest = xmlDomGuest.CreateElement("directory");
			xmlNodeDirGuest.SetAttribute("id", "GUESTS");

			xmlNodeDirGuest.AddNode("authority", "SQLGUESTSAUTH");
			xmlNodeDirGuest.AddNode("description", "");
			xmlNodeDirGuest.AddNode("allow-passwords", "false");
			xmlNodeDirGuest.AddNode("bypass-notfound-alias", "false");

			var xmlNodeSql = xmlNodeDirGuest.CreateNodeIfMissing("sqlgen");
			var xmlNodeSqlWes = xmlNodeDirGuest.CreateNodeIfMissing("sqlgen/sql");
			// Copies the child settings of the chosen SQL node, not the node itself, into
			// sqlgen/sql.
			xmlNodeSqlWes.InnerXml = configSql.Node.InnerXml;

			xmlNodeSql.AddNode("log-requests", "false");
			xmlNodeSql.AddNode("sql-has-pukcode", "true");
			xmlNodeSql.AddNode("sql-generate-pukcode", "false");

			xmlNodeDirGuest.AddNode("request-cache", "true");
			xmlNodeDirGuest.AddNode("persist-cache-to-disk", "true");
			xmlNodeDirGuest.AddNode("persist-cache-compressed", "true");
			xmlNodeDirGuest.AddNode("persist-cache-encrypted", "true");

			xmlNodeDirGuest.AddNode("email-method", "PROPERTY");

			// GUESTS must exist before META is created, because META lists it as a subdirectory.
			this.Directories.Create(token, "GUESTS", xmlNodeDirGuest.OuterXml);

			//metadirectory

			var xmlDomMeta = new XmlDocument();
			var xmlNodeDirMeta = xmlDomMeta.CreateElement("directory");
			xmlNodeDirMeta.SetAttribute("id", "META");

			xmlNodeDirMeta.AddNode("authority", "METAAUTH");
			xmlNodeDirMeta.AddNode("description", "");
			xmlNodeDirMeta.AddNode("allow-passwords", "false");
			xmlNodeDirMeta.AddNode("bypass-notfound-alias", "true");

			xmlNodeDirMeta.CreateNodeIfMissing("meta");
			var xmlNodeSub = xmlNodeDirMeta.CreateNodeIfMissing("meta/subdirectories");
			// Read before SetDefaultDirectory below, so META's first subdirectory is the previous
			// default, followed by GUESTS.
			xmlNodeSub.AddNode("directory", this.Directories.DefaultDirectory);
			xmlNodeSub.AddNode("directory", "GUESTS");

			xmlNodeDirMeta.AddNode("request-cache", "false");
			xmlNodeDirMeta.AddNode("persist-cache-to-disk", "false");
			xmlNodeDirMeta.AddNode("persist-cache-compressed", "false");
			xmlNodeDirMeta.AddNode("persist-cache-encrypted", "false");

			xmlNodeDirMeta.AddNode("email-method", "PROPERTY");

			Directories.Create(token, "META", xmlNodeDirMeta.OuterXml);
			// Switching the default only after META is created prevents the default from naming a
			// directory that does not exist yet.
			this.Directories.SetDefaultDirectory(token, "META");

		}

		public void LocationsAutoConfig()
		{
			if (!IsFirstTime)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Skipping autoconfiguration of the location.");
				}
				return;
			}

			// Only the $world geosite is touched, and only when it exists.
			var xmlNode = ConfigGeoSites.SelectSingleNode("geosite[@id=\"$world\"]");
			if (xmlNode != null)
			{
				// CreateNodeIfMissing keeps any value already present, so the three settings
				// become true only where they were unset.
				xmlNode.CreateNodeIfMissing("default-if-no-subnet-matches", "true");
				xmlNode.CreateNodeIfMissing("allow-devices", "true");
				xmlNode.CreateNodeIfMissing("user-selectable", "true");
				Config.SaveLater();
				// Reset makes the in-memory geosite reflect the edited node; the configuration
				// itself is saved later, not immediately.
				this.GeoSitesManager.GetGeoSite("$world", false)?.Reset();
			}
		}

		/// <summary>
		/// First-run only. It requires an MSSQL backend and an LDAP or Azure AD directory
		/// identified by dirId, turns on card and PIN support there, and creates CARDS and PUK SQL
		/// directories when they are missing.
		/// </summary>
		public void WesAutoConfig(Token token, bool guestsEnabled, string dirId, string pukMode = "MEDIUMCRYPTO")
		{

			if (!IsFirstTime)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Skipping autoconfiguration of the WES part.");
				}
				return;
			}

			//check config, we want mssql
			ConfigNode configSql;
			if (this.Statistics.IsDataReplicationEnabled)
			{
				configSql = GetConfigNode("stats/export/replication/remotesql", true);
				var dbm = configSql.GetString("dbmtype");
				// Case-sensitive comparison: a dbmtype of "mssql" in the replication node also
				// stops the setup.
				if (!string.Equals("MSSQL", dbm))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Cannot do WES autoconfiguration, the replication database is not an MSSQL database.");
					}
					return;
				}
			}
			else
			{
				if (!(this.Statistics.ServerType.Family == SqlServerFamily.MSSQL))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Cannot do WES autoconfiguration: the database is not an MSSQL database.");
					}
					return;
				}
				configSql = GetConfigNode("stats/stats-config/statssql", true);
			}

			//DEPENDENCY for the rest : we need the main directory to be AD Authority (thow it can be another directory ID given as parameter)
			//then we need a linked CARD and PUK directory in SQL
			//the SQL authorities have to be built for the specific SQL backend type of the site (we have one for MSSQL and PGSQL)

			var adirConfig = Directories.GetDirectory(dirId, true);
			// Only LDAPAUTH and AZUREADAUTH are handled; any other authority stops here, after the
			// SQL check but before any directory is changed.
			var adirAuth = adirConfig.AuthorityId;
			switch (adirAuth)
			{
				case "LDAPAUTH":
					var node = adirConfig.ConfigNode;
					// LDAP directories carry the PUK code themselves, using the algorithm given by
					// pukMode, whereas Azure directories below are linked to the separate PUK
					// directory instead.
					node.SetBoolean("ldap/ldap-has-pukcode", true);
					node.SetString("ldap/ldap-pukcode-algo", pukMode);
					node.SetBoolean("ldap/ldap-has-pincode", true);
					node.SetBoolean("persist-cache-to-disk", true);
					node.SetBoolean("persist-cache-compressed", true);
					node.SetBoolean("persist-cache-encrypted", true);
					node.SetString("linked-card-directory", "CARDS");
					// The rewritten config is stored with the item version increased by one, local
					// and UTC timestamps of now and a fresh GUID as its tag.
					adirConfig.SetConfig(node.OuterXml, adirConfig.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
					break;
				case "AZUREADAUTH":
					var nodeAzure = adirConfig.ConfigNode;
					nodeAzure.SetBoolean("ldap/ldap-has-pincode", true);
					nodeAzure.SetBoolean("persist-cache-to-disk", true);
					nodeAzure.SetBoolean("persist-cache-compressed", true);
					nodeAzure.SetBoolean("persist-cache-encrypted", true);
					nodeAzure.SetString("linked-puk-directory", "PUK");
					nodeAzure.SetString("linked-card-directory", "CARDS");
					adirConfig.SetConfig(nodeAzure.OuterXml, adirConfig.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
					break;
				default:
					if (Sioux.IsInfo)
					{
						Sioux.Info("Cannot perform WES auto-configuration: the main directory is not an Active Directory.");
					}
					return;
			}

			// Existing CARDS or PUK directories are left as they are; only missing ones are
			// created.
			var cardsdir = Directories.GetDirectory("CARDS", false);
			if (cardsdir == null)
			{
				var xmlDomCard = new XmlDocument();
				var xmlNodeDirCard = xmlDomCard.CreateElement("directory");
				xmlNodeDirCard.SetAttribute("id", "CARDS");

				xmlNodeDirCard.AddNode("authority", "SQLCARDAUTH");
				xmlNodeDirCard.AddNode("description", "");
				// Card lookups are aliased to META when guests were set up, so badges resolve
				// against both the original directory and GUESTS.
				xmlNodeDirCard.AddNode("aliased-directory", guestsEnabled ? "META" : dirId);
				xmlNodeDirCard.AddNode("allow-passwords", "false");
				xmlNodeDirCard.AddNode("bypass-notfound-alias", "false");

				xmlNodeDirCard.CreateNodeIfMissing("sqlgen");
				var xmlNodeSqlCard = xmlNodeDirCard.CreateNodeIfMissing("sqlgen/sql");
				xmlNodeSqlCard.InnerXml = configSql.Node.InnerXml;

				xmlNodeDirCard.AddNode("request-cache", "true");
				xmlNodeDirCard.AddNode("persist-cache-to-disk", "true");
				xmlNodeDirCard.AddNode("persist-cache-compressed", "true");
				xmlNodeDirCard.AddNode("persist-cache-encrypted", "true");

				this.Directories.Create(token, "CARDS", xmlNodeDirCard.OuterXml);
			}

			var pukdir = this.Directories.GetDirectory("PUK", false);
			if (pukdir == null)
			{
				var xmlDomPuk = new XmlDocument();
				var xmlNodeDirPuk = xmlDomPuk.CreateElement("directory");
				xmlNodeDirPuk.SetAttribute("id", "PUK");

				xmlNodeDirPuk.AddNode("authority", "SQLPUKAUTH");
				xmlNodeDirPuk.AddNode("description", "");

				xmlNodeDirPuk.CreateNodeIfMissing("sqlgen");
				var xmlNodeSqlPuk = xmlNodeDirPuk.CreateNodeIfMissing("sqlgen/sql");
				xmlNodeSqlPuk.InnerXml = configSql.Node.InnerXml;

				xmlNodeDirPuk.AddNode("request-cache", "true");
				xmlNodeDirPuk.AddNode("persist-cache-to-disk", "true");
				xmlNodeDirPuk.AddNode("persist-cache-compressed", "true");
				xmlNodeDirPuk.AddNode("persist-cache-encrypted", "true");

				this.Directories.Create(token, "PUK", xmlNodeDirPuk.OuterXml);
			}
		}

		public void InstanceUpdateInfo(Token token, string instance, string xml)
		{
			// Applies only to the TAKEAWAY product family; the check runs before anything is
			// logged or stored.
			CheckProductFamily(CrystalProducts.TAKEAWAY);
			if (Sioux.IsInfo)
			{
				Sioux.Info($"AdminInstanceUpdateInfo({instance}) by {token}");
			}

			Instances.AddOrUpdateInstance(instance, xml, null, 0, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString(), false);
			// When exactly one instance is configured and it is not already the default, the
			// instance just updated becomes the default; for example, adding the first instance
			// "lobby" sets default-instance to "lobby" and saves right away.
			if (ConfigInstances.SelectNodes("instance").Count == 1 && instance != ConfigInstances.GetString("default-instance", ""))
			{
				ConfigInstances.SetString("default-instance", instance);
				Config.Save();
			}

			AuditConfigChanged("Configuration of instance '" + instance + "' changed", token);
			// The audit entry and change notification follow the store, so listeners see the
			// updated instance.
			Instances.NotifyConfigChange();
		}

		#region Culture...

		/// <summary>
		/// Falls back to "fr-FR" when the WML section has no wml-lang-code.
		/// </summary>
		public string DefaultCultureCode => ConfigWml.GetString("wml-lang-code", "fr-FR");

		public string GetActualCultureCode(string culture)
		{
			// Null, blank and "AUTO" in any letter case all map to the configured default culture;
			// any other value is returned unchanged, without checking that it is supported.
			if (string.IsNullOrWhiteSpace(culture) || string.Equals(culture, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				return this.DefaultCultureCode;
			}
			return culture;
		}

		/// <summary>Charges les dictionnaires de message en mémoire</summary>
		public void WmlInit()
		{
			// The same culture list is used for the service messages and for every application
			// loaded below.
			var supportedCultures = new string[]
			{
				"fr-FR",
				"en-US",
				"en-GB",
				"es-ES",
				"de-DE",
				"zh-CN",
				"fa-IR",
				"pt-PT",
				"it-IT",
				"ru-RU",
				"bg-BG"
			};

			if (Sioux.IsDebug)
			{
				Sioux.Debug("WmlMessages.DefaultBasePath = " + WmlMessages.DefaultBasePath);
			}

			// The service dictionaries are initialised with the default culture before the other
			// applications' messages are loaded into the same WML store.
			WmlMessages.Init("service", DefaultCultureCode, supportedCultures);
			WmlMessages.LoadApplication("webclient", supportedCultures);
			WmlMessages.LoadApplication("wes", supportedCultures);
			WmlMessages.LoadApplication("wes_v3", supportedCultures);

			// A forced collection after loading releases memory used while parsing the
			// dictionaries.
			GC.Collect();
		}

		/// <summary>
		/// Passes each known literal path through CheckWmlAndUpdate and returns true when at least
		/// one value was rewritten. Paths that are missing or have no $WML reference leave the flag
		/// unchanged.
		/// </summary>
		public bool CheckAndUpdateWmlLiterals()
		{
			bool updated = false;
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"default\"]/group-name");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"default\"]/group-description");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"remote\"]/group-name");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"remote\"]/group-description");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"external\"]/group-name");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"external\"]/group-description");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"virtual\"]/group-name");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"virtual\"]/group-description");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"universal\"]/group-name");
			CheckWmlAndUpdate(ref updated, "queue-groups/group[@id=\"universal\"]/group-description");

			CheckWmlAndUpdate(ref updated, "checkout/pricings/pricing[@id=\"TARIF_GRATUIT\"]/pricing-name");
			CheckWmlAndUpdate(ref updated, "checkout/pricings/pricing[@id=\"TARIF_GRATUIT\"]/pricing-description");
			CheckWmlAndUpdate(ref updated, "checkout/pricings/pricing[@id=\"TARIF_ACCOUNTING\"]/pricing-name");
			CheckWmlAndUpdate(ref updated, "checkout/pricings/pricing[@id=\"TARIF_ACCOUNTING\"]/pricing-description");

			CheckWmlAndUpdate(ref updated, "instances/instance[@id=\"default\"]/instance-name");
			CheckWmlAndUpdate(ref updated, "instances/instance[@id=\"default\"]/title");
			CheckWmlAndUpdate(ref updated, "instances/instance[@id=\"accounting\"]/instance-name");
			CheckWmlAndUpdate(ref updated, "instances/instance[@id=\"accounting\"]/title");

			CheckWmlAndUpdate(ref updated, "datasources/datasource[@id=\"DS_BILLINGCODES\"]/datasource-name");
			CheckWmlAndUpdate(ref updated, "datasources/datasource[@id=\"DS_BILLINGCODES\"]/datasource-desc");

			CheckWmlAndUpdate(ref updated, "checkout/pmv-rules/pmv-rule[@id=\"1\"]/name");

			CheckWmlAndUpdate(ref updated, "notifications/config/mail-subject-prefix");
			CheckWmlAndUpdate(ref updated, "notifications/config/mail-signature-user");
			CheckWmlAndUpdate(ref updated, "notifications/config/mail-signature-admin");
			CheckWmlAndUpdate(ref updated, "notifications/config/mail-html-header");

			return updated;
		}

		/// <summary>
		/// Leaves changed untouched when nothing is rewritten, so one flag can be shared across
		/// many calls.
		/// </summary>
		public void CheckWmlAndUpdate(ref bool changed, string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			var value = ConfigRoot.GetString(path);
			if (MustUpdateWml(value))
			{
				ConfigRoot.SetString(path, UpdateWmlConfigValue(value));
				changed = true;
			}
		}

		internal static bool MustUpdateWml(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return false;
			}

			if (value.IndexOf("$WML{", StringComparison.Ordinal) < 0)
			{
				return false;
			}

			// Returns at the first match that carries an id predicate; the remaining matches are
			// not inspected.
			foreach (var match in UpdateWmlRx.Matches(value))
			{ //match groups
				var str = match.ToString();
				if (str.Contains("[@id="))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null for null or empty input and the input unchanged when it holds no $WML
		/// reference.
		/// </summary>
		internal static string UpdateWmlConfigValue(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			if (!value.Contains("$WML"))
			{
				return value;
			}

			foreach (var match in UpdateWmlRx.Matches(value))
			{ //match groups
				var str = match.ToString();
				// The id is the text between the first and last single quote of the match. For a
				// match such as "[@id='default']", id is "default" and every "[@id='default']" in
				// the value becomes "/default".
				if (str.Contains('[') && str.Contains(']'))
				{
					var start = str.IndexOf('\'') + 1;
					var end = str.LastIndexOf('\'');
					string id = str.Substring(start, end - start);
					value = value.Replace("[@id='" + id + "']", "/" + id);
				}
			}

			return value;
		}

		#endregion

		/// <summary>
		/// When set, CreateLocalServer returns this factory's server and skips its own defaults.
		/// </summary>
		public Func<WatchdocContext, WatchdocServer> ServerFactory { get; set; }

		public NameCounter QueueNameCounter { get; private set; }

		/// <summary>
		/// Without a factory, it makes sure the "local" server node exists, fills an empty
		/// site-mode with SINGLE and an empty site-description with the machine description, and
		/// builds the server from that node.
		/// </summary>
		public WatchdocServer CreateLocalServer()
		{
			var factory = ServerFactory;
			if (factory != null)
			{
				return factory(this);
			}

			var node = ConfigServer.GetOrCreateConfigNode("local");
			if (node.IsEmpty("site-mode"))
			{
				node.SetString("site-mode", "SINGLE");
			}
			if (node.IsEmpty("site-description"))
			{
				node.SetString("site-description", HardwareInfo.MachineDescription);
			}
			return WatchdocServer.CreateLocalServer(this, node);
		}

		#region Spooler...

		/// <summary>
		/// Picks the print subsystem: the custom PrintSystemGenerator when set, otherwise the
		/// Windows spooler on Win32. On any other platform it throws.
		/// </summary>
		private void ConfigureSpooler()
		{
			Sioux.Info("Starting Print Subsystem...");

			var newSpoolers = new Dictionary<string, IHALSpool>(StringComparer.Ordinal);

			// We need to start a printing subsystem
			IHALSpool spoolerManager = null;
			// Non-fatal failures from creation, Init or the disk counter are reported as a startup
			// error event instead of stopping the service.
			try
			{
				if (this.PrintSystemGenerator != null)
				{
					try
					{
						spoolerManager = this.PrintSystemGenerator();
					}
					catch (Exception e)
					{
						Sioux.Error($"Failed to load custom spooler type ! {e.Message}", e);
						throw;
					}
				}
				else
				{
					if (HardwareInfo.IsWin32)
					{
						try
						{
							// The cluster flag passed to the Windows spooler is false when no
							// license is loaded.
							spoolerManager = new Win32Spool(this.ConfigRoot, (this.License?.IsClusterEnabled == true));
						}
						catch (Exception e)
						{
							Sioux.Error($"Failed to load WinSpool assembly! {e.Message}", e);
							throw;
						}
					}
					else
					{
						// Caught by the outer handler, so on other platforms the service keeps
						// starting with the spooler marked offline.
						throw new InvalidOperationException("Wrong platform! Please run the MS.Net version using WinSpool.dll");
					}
				}

				spoolerManager.Init();

				// we need to add the spooler now because the stats can access it during the init (via crystalContext)
				newSpoolers.Add(spoolerManager.Id, spoolerManager);

				// on initialise les compteurs de l'espace libre
				PerfCounters.StatsSpoolDiskFree?.Set(spoolerManager.SpoolerDiskFree);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Notifications.SendServiceStartedErrorEvent(ex, "Exception occured during startup of the spooler manager");
			}

			// The spooler stays null only when creation failed. If Init or a later step threw, the
			// instance still exists, so it is pinged and registered below.
			if (spoolerManager == null)
			{
				this.StatusFlags.SpoolerIsOnline = false;
			}
			else
			{
				if (!spoolerManager.Ping())
				{
					this.StatusFlags.SpoolerIsOnline = false;
					// A failed ping marks the spooler offline and writes a warning to the event
					// log in the default culture, but the spooler is still registered.
					Sioux.EventLog(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("whiteboard/alert/spoolercrashed"), EventLogEntryType.Warning);
				}
				else
				{
					this.StatusFlags.SpoolerIsOnline = true;
				}
			}

			if (spoolerManager != null)
			{
				this.RegisterSpooler(spoolerManager);
				Sioux.Verbose("Print Subsystem started.");
			}
		}

		/// <summary>
		/// The registry is locked while adding, and the first spooler added becomes PrintSystem,
		/// the fallback used by GetDeviceById.
		/// </summary>
		public void RegisterSpooler([JetBrains.Annotations.NotNull] IHALSpool spooler)
		{
			Contract.NotNull(spooler, nameof(spooler));
			lock (this.Spoolers)
			{
				this.Spoolers.Add(spooler.Id, spooler);
				if (this.Spoolers.Count == 1)
				{
					// first spooler == default
					this.PrintSystem = spooler;
				}
			}
		}

		/// <summary>Delegation des appels du HAL au Spooler</summary>
		public IHALSpool GetSpooler(string spoolerId, bool required = false)
		{
			// Only the lookup holds the lock; the exception and the null return happen after it is
			// released.
			lock (Spoolers)
			{
				if (Spoolers.TryGetValue(spoolerId, out var spooler))
				{
					return spooler;
				}
			}

			if (required)
			{
				// With required false, an unknown id returns null instead of throwing.
				throw new NotSupportedException($"The Spooler of type '{spoolerId}' is not recognized");
			}

			return null;
		}

		/// <summary>Delegation des appels du serveur au spooler</summary>
		public IHALDevice GetDeviceById(string deviceId)
		{
			int p = deviceId.IndexOf("://", StringComparison.Ordinal);
			if (p > 0)
			{
				var spooler = GetSpooler(deviceId.Substring(0, p));
				if (spooler != null)
				{
					return spooler.GetDevice(deviceId.Substring(p + 3));
				}
			}
			// Ids with no prefix, with "://" at position 0, or whose prefix names no registered
			// spooler go to the default spooler with the full id unchanged; with no default
			// registered this throws.
			if (this.PrintSystem == null)
			{
				throw new InvalidOperationException("There are no registered Print Spooler at the moment!");
			}
			return this.PrintSystem.GetDevice(deviceId);
		}

		#endregion

	}
}
