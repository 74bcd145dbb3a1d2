/*
 * Applies a submitted XML configuration to the running service. The payload must have a "config"
 * root, and its password values are encrypted before anything else happens. Each child section is
 * compared with the matching live node and, if it differs, audited and its content copied in.
 * Sections whose change needs a subsystem restarted queue a named deferred action; these run only
 * after every section is merged, the internal cache is reset and the password encryption status is
 * updated. On a Master server some sections also get replication stamps and the master is told
 * what changed. The configuration is saved once, near the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.WES;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>
		/// Returns true when the caller should restart the service. The token is used to audit
		/// every change, to log the account, to localize the reboot warning, and it is passed on to
		/// directory creation, autoconfig and the notification test event.
		/// </summary>
		public bool SetServiceConfig(Token token, string xml)
		{
			var document = new System.Xml.XmlDocument();
			try
			{
				document.LoadXml(xml);
				// This check sits inside the try, so its ArgumentException is caught below and
				// rethrown wrapped, as "Invalid XML data: [ArgumentException] root node 'config'
				// expected".
				if (document.DocumentElement?.Name != "config") throw new ArgumentException("root node 'config' expected", "xml");

				// encrypt the password values found in the submitted configuration
				this.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(document.DocumentElement);

			}
			catch (Exception e)
			{
				// Parse errors, a wrong root and encryption failures all end here as one
				// ArgumentException on "xml". No live configuration node has been modified yet at
				// this point.
				throw new ArgumentException("Invalid XML data: [" + e.GetType().Name + "] " + e.Message, "xml");
			}

			// The reboot flag is set by an interconnection change in "server", by any
			// "scan-to-url" change, and by any deferred action that fails.
			bool reboot = false;
			// The password-encryption flags are set only by a "general" section. Without one they
			// stay false and empty, so the encryption status update after the loop is skipped.
			bool passwordEncryptionChanged = false;
			bool passwordEncryptionHasChanged = false;
			bool passwordEncryptionEnabled = false;
			string passwordEncryptionAlgorithm = string.Empty;
			bool geositeChanged = false;

			// Some changes may require some additional configuration services to be restarted
			// => we store a collection of the "deferred actions" that need to be executed, as opposed to just configuration changes
			var actions = new List<(string section, string name, Action action)>();

			// Sections are handled in document order. A repeated section is handled again and
			// compared against the content already copied in by the first one. An unknown section
			// throws below after earlier sections were changed in memory, and this method then
			// never reaches Config.Save.
			foreach (XmlNode child in document.SelectNodes("/config/*"))
			{
				// Only the inner content is copied into the live node. The live element keeps its
				// own attributes, so attributes on the submitted section element itself are not
				// applied.
				var submittedXml = child.InnerXml;
				switch (child.Name)
				{
					case "general":
					{
						var serverActiveNode = this.ConfigGeneral.Node;
						// These values are read from the submitted section before the comparison.
						// They are therefore computed even when the section is identical to the
						// live one.
						passwordEncryptionEnabled = KTL.GetTagBool(child, "password-encryption/enabled");
						passwordEncryptionAlgorithm = KTL.GetTag(child, "password-encryption/algorithm", "plain");
						// The state counts as changed when the enabled flag differs from the live
						// one, or when the submission carries "first-time". Example: live
						// enabled=false and submitted enabled=true gives true.
						passwordEncryptionHasChanged = KTL.GetTagBool(serverActiveNode, "password-encryption/enabled") != passwordEncryptionEnabled || KTL.GetTagBool(child, "first-time");
						passwordEncryptionChanged = KTL.GetTag(serverActiveNode, "password-encryption/algorithm", "plain") != passwordEncryptionAlgorithm;

						if (!KTL.DeepEquals(serverActiveNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/general was changed", token);

							serverActiveNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							// The node is selected after the content replacement, so the stamps
							// land on the newly inserted element. The item-owner stamp is applied
							// on every server type.
							var encryptionNode = KTL.SelectSingleNode(serverActiveNode, "password-encryption");
							KTL.SetAttribute(encryptionNode, "item-owner", this.ServerId);
							if (this.Server.Type == WatchdocServerType.Master)
							{
								// The version is read from the content just submitted, not from
								// the previous live node. A submitted item-version of 4 is stored
								// as 5.
								KTL.SetAttribute(encryptionNode, "item-version", KTL.GetAttributeInt(encryptionNode, "item-version") + 1);
								KTL.SetAttribute(encryptionNode, "item-modified", DateTime.Now);
								KTL.SetAttribute(encryptionNode, "item-modified-utc", DateTime.UtcNow);
								KTL.SetAttribute(encryptionNode, "item-etag", Guid.NewGuid().ToString());
								// This type check comes after the stamps are written. If it
								// throws, the stamped content stays in memory but the method ends
								// before saving.
								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("aes");
							}

							// le bypass de la persitence physique peut etre controller dynamiquement via une clee
							bool deferred = Config.IsDeferredSaveAllowed;
							// The setting is read after the replacement, so it reflects the
							// submitted value. When the key is absent it defaults to false, which
							// leaves deferred saving allowed.
							Config.IsDeferredSaveAllowed = !this.ConfigGeneral.GetBoolean("disable-deferred-config-save", false);
							if (Config.IsDeferredSaveAllowed != deferred)
							{
								Sioux.Warning("Deferred configuration save has been " + (deferred ? "disabled" : "enabled") + " by " + token.Account);
							}
						}
						break;
					}

					case "spool":
					{
						var printManagerNode = this.ConfigSpool.Node;
						if (!KTL.DeepEquals(printManagerNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/spool was changed", token);

							printManagerNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							// The refresh is queued only if a print system exists now. The
							// null-conditional call inside the action also covers it being gone
							// when the action runs.
							if (this.PrintSystem != null)
							{
								actions.Add(("spool", "refresh_spooler_options", () =>
								{
									this.PrintSystem?.RefreshOptions();
								}));
							}
						}
						break;
					}

					case "server":
					{
						// The current local node is captured before the replacement so the
						// interconnection settings can be compared old against new.
						var currentLocalNode = this.ConfigServer.SelectSingleNode("local");
						var submittedLocalNode = child.SelectSingleNode("local");
						var serverNode = this.ConfigServer.Node;
						// The geosite is captured before Server.Update so it can be compared with
						// the submitted geosite-id afterwards.
						var geosite = this.Server.GeoSite;

						if (!KTL.DeepEquals(serverNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/server was changed", token);

							// During first-time setup, interconnection differences do not force a
							// reboot.
							if (!this.IsFirstTime)
							{
								// verifie les differences de serveur d'interconnexion
								var nodeList = new List<string> { "site-mode", "remoting-ip", "remoting-port" };
								foreach (string s in nodeList)
								{
									XmlNode currentNode = currentLocalNode.SelectSingleNode(s);
									XmlNode submittedNode = submittedLocalNode.SelectSingleNode(s);
									// Each node is compared as serialized XML, and a missing node
									// counts as an empty string. Example: remoting-port 8000
									// versus 8001 sets reboot, and the loop stops at the first
									// difference.
									reboot |= (currentNode == null ? string.Empty : currentNode.OuterXml) != (submittedNode == null ? string.Empty : submittedNode.OuterXml);
									if (reboot) break;
								}
							}


							serverNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							// The new version is based on the server object's version, not on an
							// attribute of the node. Unlike most other sections, the local node is
							// stamped on every server type, not only on Master.
							long currentVersion = ((IReplicableItem) this.Server).ItemVersion;

							// The InnerXml replacement discarded the old children, so the earlier
							// currentLocalNode is detached and must be selected again before it is
							// stamped.
							currentLocalNode = this.ConfigServer.SelectSingleNode("local");
							// trouve le premier noeud enfant de notre node, commencant pas un `local
							KTL.SetAttribute(currentLocalNode, "item-version", currentVersion + 1);
							KTL.SetAttribute(currentLocalNode, "item-modified", DateTime.Now);
							KTL.SetAttribute(currentLocalNode, "item-modified-utc", DateTime.UtcNow);
							KTL.SetAttribute(currentLocalNode, "item-etag", Guid.NewGuid().ToString());

							// This is called after the local node is stamped, so the update sees
							// the new version and etag.
							this.Server.Update();

							actions.Add(("server", "refresh_wes_accounting", () =>
							{
								WesAccountingHelper.Reset(this);
							}));

							// a change of geosite must be propagated to the other machines of the domain
							if (geosite != (serverNode.SelectSingleNode("geosite-id")?.InnerXml ?? ""))
							{
								geositeChanged = true;
							}

						}
						break;
					}

					case "security":
					{
						var securitysActiveNode = this.ConfigSecurity.Node;
						if (!KTL.DeepEquals(securitysActiveNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/security was changed", token);

							securitysActiveNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
						}
						break;
					}

					case "languages":
					{
						var languagesActiveNode = this.ConfigRoot.SelectSingleNode("languages");
						if (!KTL.DeepEquals(languagesActiveNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/languages was changed", token);

							languagesActiveNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
						}
						break;
					}

					case "notifications":
					{
						XmlNode activeNode = Config.SelectSingleNode("notifications");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different
							this.AuditConfigChanged("config/notifications was changed", token);
							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							if (this.Server.Type == WatchdocServerType.Master)
							{
								var notifyNode = this.ConfigNotifications;
								KTL.SetAttribute(notifyNode.Node, "item-version", KTL.GetAttributeInt(notifyNode.Node, "item-version") + 1);
								notifyNode.SetDate("@item-modified", System.DateTime.Now);
								notifyNode.SetDate("@item-modified-utc", System.DateTime.UtcNow);
								notifyNode.SetString("@item-etag", Guid.NewGuid().ToString());
								// The flag is read from the "config/is-global" path inside the
								// submitted section, not from the live node.
								notifyNode.SetBoolean("is-global", KTL.GetTagBool(child, "config/is-global"));

								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("notification");
							}

							// Unlike the stamping above, this update runs on every server type
							// whenever notifications change.
							this.Server.Update();

							actions.Add(("notifications", "reboot_event_manager", () =>
							{
								// The event manager is rebooted and a test event sent. After a 500
								// ms pause, the reports communicator is restarted and awaited
								// synchronously.
								this.Notifications.Reboot();
								this.Notifications.SendServiceTestEvent(token);
								Thread.Sleep(500);
								TaskHelpers.AwaitCompletion(this.StartReportsCommunicatorAsync(CancellationToken.None));
							}));
						}
						break;
					}

					case "authentification":
					{
						XmlNode activeNode = Config.SelectSingleNode("authentification");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/authentification was changed", token);

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
						}
						break;
					}

					case "checkout":
					{
						XmlNode activeNode = Config.SelectSingleNode("checkout");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/checkout was changed", token);

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							if (this.Server.Type == WatchdocServerType.Master)
							{
								KTL.SetAttribute(activeNode, "item-version", KTL.GetAttributeInt(activeNode, "item-version") + 1);
								this.ConfigCheckout.SetDate("@item-modified", System.DateTime.Now);
								this.ConfigCheckout.SetDate("@item-modified-utc", System.DateTime.UtcNow);
								this.ConfigCheckout.SetString("@item-etag", Guid.NewGuid().ToString());

								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("currency");
							}
						}
						break;
					}

					case "stats":
					{
						XmlNode activeNode = Config.SelectSingleNode("stats");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different
							this.AuditConfigChanged("config/stats was changed", token);

							//Copy SQL configuration from Stats database to BillingCodes database
							try
							{
								// The database settings are mirrored only when a DS_BILLINGCODES
								// datasource with a sourcedb node exists. This happens before the
								// stats node is replaced.
								XmlNode billingCodeSqlNode = Config.SelectSingleNode(@"datasources/datasource[@id=""DS_BILLINGCODES""]/sql/sourcedb");
								if (billingCodeSqlNode != null)
								{
									// Load the node for Stats and find <statssql> node
									var statDoc = new System.Xml.XmlDocument();
									// submittedXml is inner XML and may hold several sibling elements, so
									// it is wrapped in a single root before LoadXml.
									statDoc.LoadXml("<stats>" + submittedXml + "</stats>");
									// The path is relative to the wrapping root. If the submission
									// has no statssql element, the billing codes settings are left
									// unchanged.
									var statsSqlNode = statDoc.SelectSingleNode(@"stats/stats-config/statssql");

									if (statsSqlNode != null)
									{
										billingCodeSqlNode.InnerXml = statsSqlNode.InnerXml;
									}
								}
							}
							catch (Exception e)
							{
								// A failure here is only logged, so the stats section is still
								// applied and its collector still restarted.
								Sioux.Error("Failed to save the BillingCodes database configuration as the replica of the Stats database configuration", e);
							}

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							actions.Add(("stats", "reboot_stat_collector", () =>
							{
								this.Statistics.Reboot();
							}));
						}
						break;
					}

					case "pmv":
					{
						XmlNode activeNode = Config.SelectSingleNode("pmv");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different
							this.AuditConfigChanged("config/pmv was changed", token);

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							actions.Add(("pmv", "reboot_pmv_manager", () =>
							{
								this.Bank.Reboot();
							}));
						}
						break;
					}

					case "wml":
					{
						XmlNode activeNode = Config.SelectSingleNode("wml");
						if (!KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/wml was changed", token);

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							actions.Add(("wml", "reset_wml", () =>
							{
								WmlInit();
							}));
						}
						break;
					}

					case "netpod":
					{
						XmlNode activeNode = Config.SelectSingleNode("netpod");
						// This and the later sections accept that the live node may not exist yet.
						// In that case it counts as changed and a node is created with CreateNode.
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/netpod was changed", token);

							activeNode ??= Config.CreateNode("", "netpod");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							actions.Add(("netpod", "restart_netpod_server", () =>
							{
								this.StartNetPodServerIfPossible();
							}));
						}
						break;
					}

					case "dsp":
					{
						XmlNode activeNode = Config.SelectSingleNode("dsp");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/dsp was changed", token);

							activeNode ??= Config.CreateNode("", "dsp");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							// The four servers are restarted as separate actions. Each action runs
							// in its own try below, so one failed restart does not stop the
							// others.
							actions.Add(("dsp", "restart_ipp_server", () =>
							{
								this.StartIppServerIfPossible();
							}));

							actions.Add(("dsp", "restart_http_server", () =>
							{
								this.StartDspWebServerIfPossible();
							}));

							actions.Add(("dsp", "restart_ldap_server", () =>
							{
								this.StartLdapServerIfPossible();
							}));

							actions.Add(("dsp", "restart_tcpconv_server", () =>
							{
								this.StartTcpConvServerIfPossible();
							}));
						}
						break;
					}

					case "telemetry":
					{
						XmlNode activeNode = Config.SelectSingleNode("telemetry");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/telemetry was changed", token);

							activeNode ??= Config.CreateNode("", "telemetry");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
							// The item-owner stamp is applied on every server type; the version,
							// dates and etag are stamped only on Master.
							KTL.SetAttribute(activeNode, "item-owner", this.ServerId);
							if (this.Server.Type == WatchdocServerType.Master)
							{
								KTL.SetAttribute(activeNode, "item-version", KTL.GetAttributeInt(activeNode, "item-version") + 1);
								this.ConfigTelemetry.SetDate("@item-modified", System.DateTime.Now);
								this.ConfigTelemetry.SetDate("@item-modified-utc", System.DateTime.UtcNow);
								this.ConfigTelemetry.SetString("@item-etag", Guid.NewGuid().ToString());

								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("telemetry");
							}

							actions.Add(("telemetry", "restart_telemetry_sender", () =>
							{
								TaskHelpers.AwaitCompletion(this.StartTelemetryIfPossibleAsync(CancellationToken.None));
							}));
						}
						break;
					}

					case "domain":
					{
						XmlNode activeNode = Config.SelectSingleNode("domain");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/domain was changed", token);

							activeNode ??= Config.CreateNode("", "domain");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
						}
						break;
					}

					case "directory":
					{
						// Directory sections are not merged into the live configuration. Each one
						// with a non-blank id is passed whole to Directories.Create, and one with
						// a blank id is silently ignored. Neither case is audited.
						string id = KTL.GetAttribute(child, "id", string.Empty);
						if (!string.IsNullOrWhiteSpace(id))
						{
							this.Directories.Create(token, id, child.OuterXml);
						}
						break;
					}

					case "autoconfig":
					{
						// Autoconfig sections are delegated as a whole, with no comparison or
						// audit in this method.
						this.DoAutoConfig(token, child, "WEAK");
						break;
					}

					case "paybox":
					{
						XmlNode activeNode = Config.SelectSingleNode("paybox");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/paybox was changed", token);

							activeNode ??= Config.CreateNode("", "paybox");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							actions.Add(("paybox", "reload_paybox", () =>
							{
								this.PayBox.Reset();
							}));
						}
						break;
					}

					case "izly":
					{
						XmlNode activeNode = Config.SelectSingleNode("izly");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/izly was changed", token);

							activeNode ??= Config.CreateNode("", "izly");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
							KTL.SetAttribute(activeNode, "item-owner", this.ServerId);
							if (this.Server.Type == WatchdocServerType.Master)
							{
								KTL.SetAttribute(activeNode, "item-version", KTL.GetAttributeInt(activeNode, "item-version") + 1);
								this.ConfigIzly.SetDate("@item-modified", System.DateTime.Now);
								this.ConfigIzly.SetDate("@item-modified-utc", System.DateTime.UtcNow);
								this.ConfigIzly.SetString("@item-etag", Guid.NewGuid().ToString());

								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("izly");
							}
						}
						break;
					}

					case "renvolia-spooler":
					{
						XmlNode activeNode = Config.SelectSingleNode("renvolia-spooler");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/renvolia-spooler was changed", token);

							activeNode ??= Config.CreateNode("", "renvolia-spooler");
							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

						}
						break;
					}

					case "scan-to-url":
					{
						XmlNode activeNode = Config.SelectSingleNode("scan-to-url");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/scan-to-url was changed", token);

							activeNode ??= Config.CreateNode("", "scan-to-url");
							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)

							// A scan-to-url change queues no action; it only flags that the
							// service must be restarted.
							reboot = true;
						}
						break;
					}

					case "job-pools":
					{
						XmlNode activeNode = Config.SelectSingleNode("job-pools");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/job-pools was changed", token);

							activeNode ??= Config.CreateNode("", "job-pools");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
						}
						break;
					}

					case "cluster":
					{
						XmlNode activeNode = Config.SelectSingleNode("cluster");
						if (activeNode == null || !KTL.DeepEquals(activeNode, child, true))
						{ // c'est different

							this.AuditConfigChanged("config/cluster was changed", token);

							activeNode ??= Config.CreateNode("", "cluster");

							activeNode.InnerXml = submittedXml; // on remplace (node conserve sa position)
							KTL.SetAttribute(activeNode, "item-owner", this.ServerId);
							if (this.Server.Type == WatchdocServerType.Master)
							{
								KTL.SetAttribute(activeNode, "item-version", KTL.GetAttributeInt(activeNode, "item-version") + 1);
								this.ConfigCluster.SetDate("@item-modified", System.DateTime.Now);
								this.ConfigCluster.SetDate("@item-modified-utc", System.DateTime.UtcNow);
								this.ConfigCluster.SetString("@item-etag", Guid.NewGuid().ToString());

								if (!(this.Server is MasterServer ms))
									throw new NotSupportedException("This operation is only supported on Master servers.");
								ms.ConfigHasChanged("cluster");
							}

							actions.Add(("cluster", "restart_clustermanager", () =>
							{
								// need to kill the previous cluster manager!
								var prevJTM = ClusterManager.JobTicketManager;
								// The previous job ticket manager is cleared and stopped before
								// the cluster manager shuts down, so it holds no job state from
								// the old cluster.
								if (prevJTM?.Enabled == true)
								{
									Sioux.Info("Clearing state of previous Distributed JobTicket Mapper...");

									prevJTM.ClearAllJobsAndStop("config-" + ServerId);

									// This waits until the drain finishes or 5 milliseconds pass,
									// whichever comes first. A failure here is logged as a warning
									// and the restart continues.
									try
									{
										// Wait for the actor to flush all messages, because all the physical queues will now send their data to the new ticket manager!
										Task.WhenAny(
											prevJTM.DrainAsync(default),
											Task.Delay(5)
										).GetAwaiter().GetResult();
									}
									catch (Exception e)
									{
										Sioux.Warning("Could not cleanup previous Distributed JobTicketManager: [" + e.GetType().Name + "] " + e.Message);
									}
								}
								// The shutdown is awaited synchronously before Init, so the old
								// and new cluster managers never run at the same time.
								ClusterManager.ShutdownAsync(default).GetAwaiter().GetResult();

								// reload new cluster info
								ClusterManager.Init();

								var cfg = this.ClusterManager.ConfigUpdater;
								if (cfg != null)
								{
									// Only enabled physical queues are reported again to the new
									// config updater.
									foreach (var queue in this.EnumPrinterQueues<PhysicalQueue>(false))
									{
										if (queue.IsEnabled) cfg.LocalConfigChanged(queue);
									}
								}

								var jtm = ClusterManager.JobTicketManager;
								if (jtm?.Enabled == true)
								{
									// send all tickets to the new jtm
									if (Sioux.IsInfo) Sioux.Info("Re-synchronizing the state with the new Distributed JobTicket Mapper...");

									jtm.ClearAllJobs("config-" + ServerId);

									List<IJob> knownJobs;
									// The job list is copied under the lock, so the new manager is
									// notified without holding the lock on Jobs.
									lock (this.Jobs)
									{
										knownJobs = this.Jobs.Values.ToList();
									}
									if (Sioux.IsInfo) Sioux.Info(string.Format("Re-added {0:N0} job(s) into the Distributed JobTicket Mapper...", knownJobs.Count));
									foreach(var job in knownJobs)
									{
										// Only waiting jobs that carry a token are re-registered;
										// all other jobs are left out of the new mapper.
										if (job.State == JobState.Waiting && job.Token != null)
										{
											jtm.NotifyNewJob(job.Token.Account, job.QueueId, job.JobId);
										}
									}
								}

								// The JSON database is restarted last, once the new cluster state
								// and the jobs are in place.
								StartJsonDatabase(CancellationToken.None);
							}));

						}
						break;
					}

					default:
					{
						throw new ArgumentException("Unknown child node '" + child.Name + "' !", "xml");
					}
				}
			}

			// The cache is reset after all sections are merged and before any deferred action
			// runs, so the actions see the new values.
			this.ResetInternalCache();

			// An algorithm change alone applies only while encryption is already enabled. Example:
			// encryption on and the algorithm switched away from "plain" triggers the update; with
			// encryption off, the same switch is ignored.
			if (passwordEncryptionHasChanged || (this.SecureConfig.IsEnabled && passwordEncryptionChanged))
			{
				this.SecureConfig.ChangePasswordEncryptionStatus(passwordEncryptionEnabled, passwordEncryptionAlgorithm, null);
			}

			// Trigger Deferred actions (if any)
			if (actions.Count > 0)
			{
				foreach (var action in actions)
				{
					if (Sioux.IsDebug) Sioux.Debug("Executing deferred action '" + action.name + "' due to change in '" + action.section + "' configuration section");
					try
					{
						// Actions run in the order they were queued. A non-fatal failure is logged
						// and turns the result into a reboot request. Fatal errors are not caught
						// by the filter and propagate, skipping the save below.
						action.action();
						if (Sioux.IsInfo) Sioux.Info("Successfully performed action '" + action.name + "' due to change in '" + action.section + "' configuration section");
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to perform deferred action '" + action.name + "' after change to '" + action.section + "' configuration section!", e);
						reboot = true;
					}
				}
			}

			// The configuration is saved once, after the deferred actions, whatever number of
			// sections changed.
			Config.Save();

			if (reboot)
			{
				// The reboot notice is only written to the log, in the token's culture; the caller
				// learns of it through the return value.
				Sioux.Warning(WmlMessages.CurrentApplication
					.GetLanguagePack(token.Culture)
					.GetMessage("whiteboard/config/mustreboot"));
			}

			// The geosite change is propagated only when this server belongs to a domain. A master
			// notifies the domain, while a slave handles a domain map notification with no
			// payload.
			if (geositeChanged && this.Server.IsMemberOfDomain)
			{
				if (this.Server is MasterServer masterServer)
				{
					// don't import the domain, we assume that the user knows that the domain has been configured on another machine
					// (in which case, the domain might fail to load/parse because of invalid mappings, and cause issues)
					masterServer.NotifyDomainChange(false);
				}
				else if (this.Server is SlaveServer slaveServer)
				{
					slaveServer.OnDomainMapNotification(null);
				}
			}

			// The result is true if any section or failed deferred action requested a reboot.
			return reboot;
		}

	}

}
