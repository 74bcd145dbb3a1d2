/*
 * Upgrades the XML configuration from the stored server version to the running one, exposes flags,
 * mail addresses and calendar rules read from the configuration, and rebuilds the list of
 * published web service handlers. The upgrade backs up the configuration file, runs its migration
 * steps in sequence on the in-memory configuration sections, then records the new version and
 * calls SaveLater. Week-end days and working hours are read once and cached; ResetInternalCache
 * sets the week-end cache back to zero so the next query reads the configuration again. Init
 * blocks until InitAsync completes.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections.Concurrent;
	using System.Data;
	using System.IO;
	using System.Threading;
	using System.Xml;
	using Renvolia.Collections.Caching;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Licensing;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Security;
	using Renvolia.Spooling.ControlApi;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Watchdoc.DSP.Rest;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Ipp;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Export.Replication;
	using Renvolia.Watchdoc.SpoolMonitor.Reports;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.Watchdoc.Statistics.Replication;
	using Renvolia.Watchdoc.Wes;
	using Renvolia.WES.Brother;
	using Renvolia.WES.Canon.Meap;
	using Renvolia.WES.Epson.Hello;
	using Renvolia.WES.HP;
	using Renvolia.WES.Java;
	using Renvolia.WES.Kyocera.HyPAS;
	using Renvolia.WES.Lexmark.eSF;
	using Renvolia.WES.OpenPlatform;
	using Renvolia.WES.Oki.sXP2;
	using Renvolia.WES.Ricoh.ScanAndShare;
	using Renvolia.WES.Ricoh.Sop;
	using Renvolia.WES.Samsung.XOA;
	using Renvolia.WES.Sharp.OSA;
	using Renvolia.WES.Simulator;
	using Renvolia.WES.Simulator30;
	using Renvolia.WES.Xerox.EIP;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.WES;

	/// <summary>Application Context</summary>
	public partial class WatchdocContext : IWatchdocContext
	{

		#region Server Id and static variables cache...

		/// <summary>Update the current configuration</summary>
		/// <param name="runtimeVersion">Runtime version</param>
		public void CheckAndUpgradeConfiguration(string runtimeVersion)
		{
			// Set the initial version only in FirstTime mode
			if (IsFirstTime && ConfigGeneral.IsEmpty("server-initial-version"))
			{
				// Runs only when IsFirstTime is set and the initial version is still empty, so
				// later upgrades never overwrite the initial version or the install date.
				if (Sioux.IsInfo) Sioux.Info("Setting the server initial version to " + runtimeVersion);
				ConfigGeneral.SetString("server-initial-version", runtimeVersion);
				ConfigGeneral.SetDate("server-install-date", DateTime.Now);
				Renvolia.Configuration.Config.SaveLater();
			}

			// A null default tells a missing key from a stored value; on a fresh install this
			// branch sets the version and returns, so none of the migrations below run because
			// there is no older layout to convert.
			var storedVersion = ConfigGeneral.GetString("server-version", null);
			if (storedVersion == null)
			{ // set the server version for the first time
				ConfigGeneral.SetString("server-version", runtimeVersion);
				ConfigGeneral.SetDate("server-updated", DateTime.Now);
				Renvolia.Configuration.Config.SaveLater();
				return;
			}

			// Equal versions mean nothing is migrated or saved; any difference, whether the
			// runtime is newer or older than the stored version, runs every step below.
			if (storedVersion != runtimeVersion)
			{ // update the version

				if (Sioux.IsInfo) Sioux.Info("Updating configuration from " + storedVersion + " to " + runtimeVersion + " ...");

				// The backup name holds a local timestamp in yyyyMMddHHmmss form followed by the
				// version being left, so each upgrade writes a separate file next to the
				// configuration.
				var path = Path.Combine(Path.GetDirectoryName(Renvolia.Configuration.Config.Path), "config." + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + storedVersion + ".bak");

				// config.startup.bak is the preferred backup source when it exists; otherwise the
				// live configuration file is copied.
				var sourcePath = Path.Combine(Path.GetDirectoryName(Renvolia.Configuration.Config.Path), "config.startup.bak");
				if (!File.Exists(sourcePath)) sourcePath = Renvolia.Configuration.Config.Path;
				try
				{
					// File.Copy without overwrite throws if the target exists; any failure is only
					// logged as a warning and the upgrade goes on without a backup.
					File.Copy(sourcePath, path);
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to backup config.xml file from previous version: " + e.Message);
				}

				//--- EVOLUTION ---

 				// 7.1.5: Evolution of password encryption: salted hash --> secure encryption
 				XmlNode nPasswordMode = ConfigDsp.SelectSingleNode("web/ssl-p12-password");
 				// The SSL password is decrypted with the obsolete key only when
 				// password-encryption/enabled is absent and the password node exists; the clear
 				// value replaces the node text in place.
 				if (ConfigGeneral.SelectSingleNode("password-encryption/enabled") == null && nPasswordMode != null)
 				{
 					// Apparently, the Web Interface SSL password is secured by the obsolete method, so it must be transitioned
 					// on the fly
 					nPasswordMode.InnerText = SecureConfig.Decrypt(nPasswordMode.InnerText, "obsoletebaka");
 				}

 				// 7.1.5: Evolution of secured passwords wenn they had to be configured from an XPath other than SecuredConfigXPaths.WATCHDOC
 				SecureConfig.UpgradeConfiguration(SecureConfigurationHelper.XPaths.WATCHDOC);

                //7.1.6: Remove Client Popup from the configuration file
                XmlNode nPopup = ConfigRoot.SelectSingleNode("popups");
                // When the popups node exists it is detached from its parent; the null-conditional
                // skips removal if it has no parent, but the warning is still logged.
                if (nPopup != null)
                {
                    nPopup.ParentNode?.RemoveChild(nPopup);
                    Sioux.Warning("Removed deprecated Client Popup from the configuration");
                }

                //7.1.6: Evolution of managed queues referencement in the printclient configuration for Follow Me
                if (ConfigPrintClients.Exists && ConfigPrintClients.SelectSingleNode("print-client/follow-me/queue") != null)
                {
                    // The outer test only checks that some print-client has follow-me/queue; each
                    // print-client is then visited and handled on its own.
                    XmlNodeList nPrintClients = ConfigPrintClients.SelectNodes("print-client");
                    foreach (XmlElement printClient in nPrintClients)
                    {
                        XmlNode followMe = printClient.SelectSingleNode("follow-me");

                        XmlNode queue = followMe?.SelectSingleNode("queue");
                        if (queue != null)
                        {
                            // Only the first queue under follow-me is moved: it is taken out,
                            // appended to the queues node from ConfigPrintClients.GetOrCreateNode,
                            // and that node is appended under follow-me.
                            followMe.RemoveChild(queue);

                            XmlNode queues = ConfigPrintClients.GetOrCreateNode("queues");
                            queues.AppendChild(queue);
                            followMe.AppendChild(queues);
                        }
                    }
                }


                // 7.1.6: Evolution from server to general (no need to refresh db)
                if (ConfigQueues.SelectSingleNode("reverse-lookup") != null || ConfigQueues.SelectSingleNode("forward-lookup") != null || ConfigQueues.SelectSingleNode("dns-lookup") != null)
                {
                    // dns-lookup is only a fallback for forward-lookup: with dns-lookup true and
                    // no forward-lookup, forwardLookup is true and reverseLookup false; all three
                    // flat queue nodes are then removed.
                    bool reverseLookup = ConfigQueues.GetBoolean("reverse-lookup", false);
                    bool forwardLookup = ConfigQueues.GetBoolean("forward-lookup", ConfigQueues.GetBoolean("dns-lookup", false));

                    ConfigGeneral.SetBoolean("reverse-lookup", reverseLookup);
                    ConfigGeneral.SetBoolean("forward-lookup", forwardLookup);

                    ConfigQueues.RemoveNode("reverse-lookup");
                    ConfigQueues.RemoveNode("forward-lookup");
                    ConfigQueues.RemoveNode("dns-lookup");
                }

                // This moves the copy just made: the flat flags are copied to
                // lookup/reverse-lookup and lookup/forward-lookup and the flat nodes are removed.
                if (ConfigGeneral.SelectSingleNode("reverse-lookup") != null)
                {
                    ConfigGeneral.SetBoolean("lookup/reverse-lookup", ConfigGeneral.GetBoolean("reverse-lookup", false));
                    ConfigGeneral.SetBoolean("lookup/forward-lookup", ConfigGeneral.GetBoolean("forward-lookup", false));
                    ConfigGeneral.RemoveNode("reverse-lookup");
                    ConfigGeneral.RemoveNode("forward-lookup");
                }

                // 8.0.0: Evolution from server to global
                if (this.ConfigTelemetry.Exists && !this.ConfigTelemetry.NodeExists("is-global"))
				{ // set the telemetry configuration as global (needs to be refreshed in the DB)
					// The item-* attributes and an is-global child are added together; because the
					// guard tests for is-global, this stamping happens once. Telemetry alone gets
					// a random item-guid, the sections below use fixed ones.
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-owner", this.ServerId);
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-version", "1");
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-guid", Guid.NewGuid());
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-etag", Guid.NewGuid());
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-modified", DateTime.Now);
					KTL.SetAttribute(this.ConfigTelemetry.Node, "item-modified-utc", DateTime.UtcNow);
					KTL.AddNode(this.ConfigTelemetry.Node, "is-global", "false");
				}

				// Same stamping as telemetry, but with a fixed item-guid string, so every server
				// gives this section the same identifier.
				if (this.ConfigCheckout.Exists && !this.ConfigCheckout.NodeExists("is-global"))
				{ // set the checkout configuration as global (needs to be refreshed in the DB)
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-owner", this.ServerId);
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-version", "1");
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-guid", "57415443-4844-4f43-0018-000000000001");
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-etag", Guid.NewGuid());
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-modified", DateTime.Now);
					KTL.SetAttribute(this.ConfigCheckout.Node, "item-modified-utc", DateTime.UtcNow);
					KTL.AddNode(this.ConfigCheckout.Node, "is-global", "false");
				}

                if (this.ConfigNotifications.Exists && !this.ConfigNotifications.NodeExists("is-global"))
				{ // set the notifications configuration as global (needs to be refreshed in the DB)
					// Same stamping with a fixed item-guid; this step also removes the themes node
					// from the notifications section.
					var node = this.ConfigNotifications.Node;
					KTL.SetAttribute(node, "item-owner", this.ServerId);
					KTL.SetAttribute(node, "item-version", "1");
					KTL.SetAttribute(node, "item-guid", "57415443-4844-4f43-0013-000000000001");
					KTL.SetAttribute(node, "item-etag", Guid.NewGuid());
					KTL.SetAttribute(node, "item-modified", DateTime.Now);
					KTL.SetAttribute(node, "item-modified-utc", DateTime.UtcNow);
					KTL.AddNode(node, "is-global", "false");
					this.ConfigNotifications.RemoveNode("themes");
				}

				// Same stamping with its own fixed item-guid, keyed by the cluster section.
				if (this.ConfigCluster.Exists && !this.ConfigCluster.NodeExists("is-global"))
				{ // set the cluster configuration as global (needs to be refreshed in the DB)
					KTL.SetAttribute(this.ConfigCluster.Node, "item-owner", this.ServerId);
					KTL.SetAttribute(this.ConfigCluster.Node, "item-version", "1");
					KTL.SetAttribute(this.ConfigCluster.Node, "item-guid", "57415443-4844-4f43-0015-000000000001");
					KTL.SetAttribute(this.ConfigCluster.Node, "item-etag", Guid.NewGuid());
					KTL.SetAttribute(this.ConfigCluster.Node, "item-modified", DateTime.Now);
					KTL.SetAttribute(this.ConfigCluster.Node, "item-modified-utc", DateTime.UtcNow);
					KTL.AddNode(this.ConfigCluster.Node, "is-global", "false");
				}

				if (this.ConfigGeneral.Exists)
				{
					// The password-encryption node is read directly from the general section;
					// unlike the other sections it gets no item-owner attribute.
					var nPwdEncrypt = this.ConfigGeneral.Node.SelectSingleNode("password-encryption");
					if (!KTL.NodeExists(nPwdEncrypt, "is-global"))
					{ // set the "password-encryption" configuration as global (needs to be refreshed in the DB)
						KTL.SetAttribute(nPwdEncrypt, "item-version", "1");
						KTL.SetAttribute(nPwdEncrypt, "item-guid", "57415443-4844-4f43-0014-000000000001");
						KTL.SetAttribute(nPwdEncrypt, "item-etag", Guid.NewGuid());
						KTL.SetAttribute(nPwdEncrypt, "item-modified", DateTime.Now);
						KTL.SetAttribute(nPwdEncrypt, "item-modified-utc", DateTime.UtcNow);
						KTL.AddNode(nPwdEncrypt, "is-global", "false");
					}
				}

                // Update the configuration
                ConfigGeneral.SetString("server-version", runtimeVersion);
				// The version records are written only after every migration step, so
				// server-previous-version always holds the version the steps converted from.
				ConfigGeneral.SetDate("server-updated", DateTime.Now);
				ConfigGeneral.SetString("server-previous-version", storedVersion);

				// One deferred save covers all the changes made above, including the
				// backup-independent XML edits.
				Renvolia.Configuration.Config.SaveLater();
			}
		}

		#endregion

		/// <summary>
		/// True only when a license exists and enables the client, and the allow-client-website
		/// setting (default true) is not turned off.
		/// </summary>
		public bool IsWebClientEnabled => (this.License?.IsClientEnabled ?? false) && ConfigGeneral.GetBoolean("allow-client-website", true);
		/// <summary>
		/// A missing preview cache counts as disabled.
		/// </summary>
		public bool IsPreviewCacheEnabled => this.PreviewCache?.IsEnabled ?? false;
		public bool IsDebugSecurity => ConfigSecurity.GetBoolean("security-debug-checks", false);
		public bool IsSecurityUnknownAsAnonymous => ConfigSecurity.GetBoolean("security-unknown-as-anonymous", false);
		public bool IsObfuscateLogs => ConfigSecurity.GetBoolean("obfuscate-logs", false);
		/// <summary>
		/// Each of these spool flags defaults to true when its key is absent; the security flags
		/// above default to false.
		/// </summary>
		public bool IsPrintErrorsAnyway => ConfigSpool.GetBoolean("print-errors-anyway", true);
		public bool IsAutoDeleteEmpty => ConfigSpool.GetBoolean("auto-delete-empty", true);
		public bool IsSyncConfigOnStart => ConfigSpool.GetBoolean("sync-config-on-start", true);
		public bool IsSyncConfigOnEnable => ConfigSpool.GetBoolean("sync-config-on-enable", true);
		public bool IsSyncConfigOnChange => ConfigSpool.GetBoolean("sync-config-on-change", true);
		public bool IsSyncPrinterMeta => ConfigSpool.GetBoolean("sync-printer-meta", true);

		#region Interface is du contexte des extensions...

		/// <summary>
		/// Clears only the cached server id; ResetInternalCache clears the other cached server
		/// values separately.
		/// </summary>
		internal void ResetInternalServerId()
		{
			this.CachedServerId = null;
		}

		internal void ResetInternalCache()
		{
			this.CachedServerName = null;
			this.CachedServerDns = null;
			this.CachedServerAliasDns = null;
			this.CachedServerTags = null;
			this.CachedServerIP = null;
			// Zero means not loaded, so the next week-end query reads weekend-days from the
			// configuration again.
			this.WeekEndDays = 0;
		}

        /// <summary>
        /// MailFrom passes a further configuration path as well as a literal default, while the
        /// three addresses below fall back to Server.AdminMail.
        /// </summary>
        public string MailFrom => ConfigNotifications.GetString("config/mail-from", "server/local/admin-mail", "postmaster");

        public string MailSupplyBuyer => ConfigNotifications.GetString("config/mail-supply-buyer", Server.AdminMail);

        public string MailSupport => ConfigNotifications.GetString("config/mail-support", Server.AdminMail);

        public string MailPayment => ConfigNotifications.GetString("config/mail-payment", Server.AdminMail);

        /// <summary>
        /// Fixed to Monday, not read from the configuration.
        /// </summary>
        public DayOfWeek WeekStartDay => DayOfWeek.Monday;

		private WeekEndDays WeekEndDays { get; set; }

		/// <summary>
		/// Null means not loaded yet; ResetInternalCache does not clear it, so the first value read
		/// stays cached.
		/// </summary>
		private string WorkingHours { get; set; } = null!;

		/// <summary>
		/// Only the week-end rule is checked; working hours play no part here.
		/// </summary>
		public bool IsWorkingDay(DateTime date) => !IsWeekEndDay(date.DayOfWeek);

		public WeekEndDays ConfigWeekEndDays
		{
			get
			{
				// Loads the setting on first use, with SaturdaySunday as the default.
				if (this.WeekEndDays == 0)
				{
					this.WeekEndDays = ConfigGeneral.GetEnum<WeekEndDays>("weekend-days", Data.WeekEndDays.SaturdaySunday);
				}
				return this.WeekEndDays;
			}
		}

		/// <summary>
		/// Loads the cache the same way as ConfigWeekEndDays, so either member can be called first.
		/// </summary>
		public bool IsWeekEndDay(DayOfWeek day)
		{
			if (this.WeekEndDays == 0)
			{
				this.WeekEndDays = ConfigGeneral.GetEnum<WeekEndDays>("weekend-days", Data.WeekEndDays.SaturdaySunday);
			}
			return this.IsWeekEndDay(day, this.WeekEndDays);
		}

		/// <summary>
		/// Checks the given rule, not the cached one: Friday gives true with FridaySaturday or
		/// ThursdayFriday, and false with SaturdaySunday or None.
		/// </summary>
		public bool IsWeekEndDay(DayOfWeek day, WeekEndDays weekEndDays)
		{
			switch (weekEndDays)
			{
				case Data.WeekEndDays.None:
				{
					return false;
				}
				case Data.WeekEndDays.SaturdaySunday:
				{
					return (day == DayOfWeek.Saturday || day == DayOfWeek.Sunday);
				}
				case Data.WeekEndDays.ThursdayFriday:
				{
					return (day == DayOfWeek.Thursday || day == DayOfWeek.Friday);
				}
				case Data.WeekEndDays.FridaySaturday:
				{
					return (day == DayOfWeek.Friday || day == DayOfWeek.Saturday);
				}
				// Any value other than the four handled cases throws, for instance a combination
				// of flags or an unknown number read from the configuration.
				default:
				{
					throw new InvalidOperationException(string.Format("Invalid configuration: s_weekEndDays = {0}", weekEndDays));
				}
			}
		}

		public string ConfigWorkingHours
		{
			get 
			{
				// The default string 8-22 is used when working-hours is absent.
				if (this.WorkingHours == null) this.WorkingHours = ConfigGeneral.GetString("working-hours", "8-22");
				return this.WorkingHours;
			}
		}

		public bool IsWorkingHours(DateTime timeOfDay)
		{
			if (this.WorkingHours == null) this.WorkingHours = ConfigGeneral.GetString("working-hours", "8-22");
			// Loads the same cached string as ConfigWorkingHours, then leaves the range test to
			// KTL.TimeIsInRange.
			return KTL.TimeIsInRange(timeOfDay, this.WorkingHours);
		}

		public void UpdateWebServicesList()
		{
			if (Sioux.IsProfile) Sioux.Profile("Updating list of exposed web services...");

			// The list is cleared first, so each call rebuilds the handlers in this order rather
			// than adding duplicates.
			var list = WebServices;
			list.Clear();

			// "/Watchdoc"
			list.Publish(WatchdocRestApi.CreateHandler(this, null), false);
			
			// "/dsp/wes/deployment"
			list.Publish(WatchdocWesDeploymentApi.CreateHandler(this, null), false);

			// "/dsp/certificate"
			list.Publish(WatchdocCertificateRestApi.CreateHandler(this, null), false);

			// "/dsp/replication/1.0/..."
			list.Publish(DataReplicationRestController.CreateHandler(this, null), false);

			// "/dsp/replication/2.0/..."
			list.Publish(DataReplicationRest20Controller.CreateHandler(this, null), false);

			// Server-specific tools?
			this.Server?.PublishWebServices(list);

			// --> Single entry point for all the WES add-on servers

			// IPP (Internet Printing Protocol)
			var ippServer = this.IppServer;
			// Without an IPP server, a stand-alone handler answers NotImplemented for "/ipp" and
			// paths starting with "/ipp/"; the ordinal prefix test does not match paths such as
			// "/ippx".
			if (ippServer != null)
			{
				// Endpoints are refreshed on the existing server before the middleware is built
				// around it.
				ippServer.UpdateEndpoints(GetIppEndpoints());

				// Packet dumps are off unless ipp/packet-dump-enabled is set; the dump folder
				// defaults to %logs%/IPP/ and is expanded by PathEnv.MapPath.
				var middlewareOptions = new Renvolia.Printing.Ipp.Server.IppServerMiddlewareOptions
				{
					AppId = "IppServer",
					Path = ippServer.BasePath,
					DumpFolder = PathEnv.MapPath(ConfigDsp.GetString("ipp/log-path", "%logs%/IPP/")),
					DumpPackets = ConfigDsp.GetBoolean("ipp/packet-dump-enabled", false)
				};
				var handler = new Renvolia.Printing.Ipp.Server.IppServerMiddleware(middlewareOptions, ippServer);
				// Both IPP handlers are published with true as the second argument; every other
				// handler in this method passes false.
				list.Publish(handler, true);
			}
			else
			{
				// reject anything under /ipp/
				list.Publish(new DspSimpleApplicationHander("IppServer", "/ipp", (req) => req.Uri == "/ipp" || req.Uri.StartsWith("/ipp/", StringComparison.Ordinal), (_) => DspResult.NotImplemented), true);
			}

			// Ricoh Scan & Share
			list.Publish(RicohScanAndShareController.CreateHandler(this, "/dsp/ricoh_ss/"), false);

			// Konica Minolta API (Open API)
			list.Publish(new KmOpenApiDspHandler(this), false);
			// KMHelper (Konica Minolta remote tool, Security & Register, Authent'Box, etc...)
			list.Publish(Renvolia.WES.KonicaMinolta.OpenAPI.KMHelper.CreateHandler(this, Renvolia.WES.KonicaMinolta.OpenAPI.KMHelper.DefaultApplicationPath), false);
			// WebDav path for Bizhub MFPs
			list.Publish(Renvolia.WES.KonicaMinolta.OpenAPI.KMHelper.CreateWebDavHandler(this, Renvolia.WES.KonicaMinolta.OpenAPI.KMHelper.DefaultWebDavPath), false);

			// Sharp OSA (commandFlow ?)
			list.Publish(SharpOsaHelper.CreateHandler(this, SharpOsaHelper.DefaultApplicationPath), false);
			// Standard "Java" endpoint
			list.Publish(WesJavaHelper.CreateEntryPointHandler(this, null), false);

			// Lexmark eSF
			list.Publish(LexmarkHelper.CreateHandler(this, LexmarkHelper.DefaultApplicationPath), false);

			// Samsung XOA
			list.Publish(SamsungXoaHelper.CreateHandler(this, SamsungXoaHelper.DefaultApplicationPath), false);

			// Kyocera HyPAS
			list.Publish(KyoceraHyPASHelper.CreateHandler(this, KyoceraHyPASHelper.DefaultApplicationPath), false);

			// Canon MEAP
			list.Publish(CanonMeapHelper.CreateHandler(this, CanonMeapHelper.DefaultApplicationPath), false);

			// Xerox EIP
			list.Publish(XeroxEipHelper.CreateHandler(this, "/dsp/Xerox/EIP"), false);

			// Ricoh SOP
			list.Publish(RicohSopHelper.CreateHandler(this, RicohSopHelper.DefaultApplicationPath), false);

			// Generic "Java" endpoint
			list.Publish(WesJavaHelper.CreateGenericHandler(this, null), false);

			// Open Platform
			list.Publish(OpenPlatformHelper.CreateHandler(this, OpenPlatformHelper.DefaultApplicationPath), false);

			// Oki sXP2
			list.Publish(OkisXP2Helper.CreateHandler(this, OkisXP2Helper.DefaultApplicationPath), false);

			// HP
			list.Publish(HPHelper.CreateHandler(this, HPHelper.DefaultApplicationPath), false);

			// Brother
			list.Publish(BrotherHelper.CreateHandler(this, "/dsp/Brother"), false);

			// Simulator
			list.Publish(SimulatorHelper.CreateHandler(this, SimulatorHelper.DefaultApplicationPath), false);

			// Simulator 3.0
			list.Publish(Simulator30Helper.CreateHandler(this, Simulator30Helper.DefaultApplicationPath), false);

			// WES Custom Content Provider
			list.Publish(WesCustomContentProvider.CreateHandler(this, WesCustomContentProvider.DefaultApplicationPath), false);

			// Spool Control API
			if (this.Spooler != null)
			{
				// The spool control API is published only when a spooler exists.
				list.Publish(SpoolerRpcController.CreateHandler("/Spooler", this.Spooler), false);
			}

			// Epson Hello
			list.Publish(EpsonHelloHelper.CreateHandler(this, EpsonHelloHelper.DefaultApplicationPath), false);

			// Watchdoc Reports Communicator
			list.Publish(ReportsCommunicatorHelper.CreateHandler(this, ReportsCommunicatorHelper.DefaultApplicationPath), false);

		}

		#endregion

		/// <summary>
		/// Init returns at once when this is already true.
		/// </summary>
		public bool IsReady { get; private set; }

		public void ResetEnabledModules()
		{
			// Replaces the flags with a new default ModuleFlags instance rather than clearing the
			// current one.
			this.Modules = new ModuleFlags();
		}

		/// <summary>
		/// Measured with the local clock, like ServiceStartedAt.
		/// </summary>
		public TimeSpan ServiceUptime => DateTime.Now.Subtract(m_serviceStartTime);

		public DateTime ServiceStartedAt => m_serviceStartTime;

		public TimeSpan ElapsedSinceStartup(DateTime dt)
		{
			// DateTime.MaxValue is passed through as TimeSpan.MaxValue instead of being
			// subtracted.
			return dt != DateTime.MaxValue ? dt.Subtract(m_serviceStartTime) : TimeSpan.MaxValue;
		}

		/// <summary>Blocking initialization of the context</summary>
		public void Init(bool inline = false)
		{
			// A second call after the context is ready does nothing.
			if (this.IsReady) return;

			// Waits for InitAsync with no cancellation and rethrows its exception directly through
			// GetResult.
			InitAsync(inline, CancellationToken.None).GetAwaiter().GetResult();
		}

	}

}
