using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Tags;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Ricoh.Sop;
using Renvolia.WES;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
    {

		#region Getters...

		internal void OutputServerInfo(StringBuilder sb, bool extended = false)
		{
			var srv = this.Context;
			var awdsrv = srv.Server;
			// local variable helpers
			var _builder = s_builder;

			_builder.WriteLine(sb, "<awd:server>", 1);
			_builder.WriteTextNode(sb, "id", srv.ServerId, 2);
			_builder.WriteTextNode(sb, "name", srv.ServerName, 2);
			_builder.WriteTextNode(sb, "version", srv.ServerVersion, 2);
			_builder.WriteTextNode(sb, "item-guid", awdsrv.Guid, 2);	// Used to link 'sql'-ALERTLOG to a given Watchdoc Server
			_builder.WriteTextNode(sb, "dns", srv.ServerDns, 2);
			_builder.WriteTextNode(sb, "hostname", HardwareInfo.MachineName, 2);
			_builder.WriteTextNode(sb, "fqdns", HardwareInfo.GetComputerNameDnsFullyQualified(), 2);
			_builder.WriteTextNode(sb, "aliasdns", srv.ServerAliasDns, 2);
			_builder.WriteTextNode(sb, "public-ip", srv.ServerPublicIp, 2);
			_builder.WriteTextNode(sb, "tags", TagEvaluator.CombineTags(Context.ServerTags, false), 0);
			_builder.WriteTextNode(sb, "systime", DateTime.Now, 0);
			_builder.WriteTextNode(sb, "type", awdsrv.Type.ToString(), 2);
			_builder.WriteTextNode(sb, "lang", WmlMessages.DefaultCultureCode, 2);



			if (awdsrv.IsMemberOfDomain)
			{
				_builder.WriteTextNode(sb, "domain-id", awdsrv.DomainId, 2);
				_builder.WriteTextNode(sb, "domain-master", awdsrv.IsDomainMaster, 2);
				_builder.WriteTextNode(sb, "domain-primary", awdsrv.DomainPrimaryServer, 2);
			}

			_builder.WriteTextNode(sb, "online", srv.StatusFlags.Online, 2);
			if (srv.StatusFlags.Starting) _builder.WriteTextNode(sb, "is-starting", true);
			if (srv.StatusFlags.Stopping) _builder.WriteTextNode(sb, "is-stopping", true);
			_builder.WriteTextNode(sb, "stats-active", srv.Statistics.IsReady, 2);
			_builder.WriteTextNode(sb, "pmv-active", srv.Bank.IsReady, 2);
			_builder.WriteTextNode(sb, "spool-active", srv.StatusFlags.SpoolerIsOnline, 2);
			_builder.WriteTextNode(sb, "archive-active", srv.Archives?.IsActive == true, 2);
			_builder.WriteTextNode(sb, "preview-active", srv.IsPreviewCacheEnabled, 2);
			// notificationns
			_builder.WriteTextNode(sb, "mail-active", srv.Notifications.Mails.IsEnabled, 2);
			_builder.WriteTextNode(sb, "netsend-active", srv.Notifications.NetSends.IsEnabled, 2);
			_builder.WriteTextNode(sb, "process-active", srv.Notifications.CustomProcesses.IsEnabled, 2);
			_builder.WriteTextNode(sb, "udp-active", false, 2);
			// services
			_builder.WriteTextNode(sb, "podserver-active", srv.PodServer?.IsRunning == true, 2);
			_builder.WriteTextNode(sb, "dspserver-active", srv.HttpServer?.IsRunning == true, 2);
			_builder.WriteTextNode(sb, "doxspooler-active", srv.Spooler != null, 2);
			_builder.WriteTextNode(sb, "tcpconv-active", srv.TcpConvServer?.IsRunning == true, 2);
			_builder.WriteTextNode(sb, "ldapsrv-active", srv.LdapServer?.IsRunning == true, 2);

			// ricoh remote token expiration date
			bool ricohSopEnabled = RicohSopHelper.HasSopQueues(srv);
			_builder.WriteTextNode(sb, "has_ricoh_sop", ricohSopEnabled);
			if (ricohSopEnabled)
			{
				var now = DateTime.Now;
				var exp = RicohSopHelper.RemoteTokenValidity;
				_builder.WriteTextNode(sb, "ricoh_token_expired", exp < now);
				_builder.WriteTextNode(sb, "ricoh_token_expires_soon", exp < now.AddDays(30));
				_builder.WriteTextNode(sb, "ricoh_token_validity", exp.ToString("yyyyMMdd"));
			}

			Watchdoc.Servers.WatchdocServerSettings awdsrvSettings = awdsrv.Settings;

			_builder.WriteLine(sb, "<queue>", 2);
			_builder.WriteTextNode(sb, "type", awdsrvSettings.QueueType.ToString(), 3);
			_builder.WriteTextNode(sb, "color", awdsrvSettings.ConfigNode.GetString("queue/color", "auto"), 3);
			_builder.WriteTextNode(sb, "duplex", awdsrvSettings.ConfigNode.GetString("queue/duplex", "auto"), 3);
			_builder.WriteTextNode(sb, "large", awdsrvSettings.ConfigNode.GetString("queue/large", "auto"), 3);
			_builder.WriteLine(sb, "</queue>", 2);

			foreach (var node in awdsrv.Settings.ConfigNode.SelectNodes("cost|checkout"))
			{
				_builder.WriteLine(sb, ((XmlNode)node).OuterXml, 3);
			}

			if (extended)
			{
				_builder.WriteTextNode(sb, "site-description", awdsrv.Description, 2);
				_builder.WriteTextNode(sb, "site-location", awdsrv.Location, 2);
				string geoSite = awdsrv.GeoSite;
				if (!string.IsNullOrEmpty(geoSite))
					_builder.WriteTextNode(sb, "geosite-id", geoSite, 2);
				_builder.WriteTextNode(sb, "web-admin-url", srv.Notifications.UrlWebAdmin, 2);
				_builder.WriteTextNode(sb, "web-server-id", srv.Notifications.UrlWebServerId, 2);
				_builder.WriteTextNode(sb, "admin-name", awdsrv.AdminName, 2);
				_builder.WriteTextNode(sb, "admin-mail", awdsrv.AdminMail, 2);
				_builder.WriteTextNode(sb, "admin-phone", awdsrv.AdminPhone, 2);
				_builder.WriteTextNode(sb, "trace-level", (int)SiouxLog.TraceLevel, 2);
				_builder.WriteTextNode(sb, "pid", AWDSpoolMonitor.ServerPID, 2);
				_builder.WriteTextNode(sb, "installmode", srv.ConfigGeneral.GetString("installmode", "STD"), 2);
				_builder.WriteTextNode(sb, "localtime", DateTime.Now, 2);
				_builder.WriteTextNode(sb, "load-cpu-current", Math.Round(SystemLoadManager.CurrentCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-watchdoc-current", Math.Round(SystemLoadManager.CurrentWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load", Math.Round(SystemLoadManager.AverageWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-cpu", Math.Round(SystemLoadManager.AverageCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-kernel", Math.Round(SystemLoadManager.AverageSystemLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-spooler", Math.Round(SystemLoadManager.AverageSpoolerLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-sql", Math.Round(SystemLoadManager.AverageSqlLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-ldap", Math.Round(SystemLoadManager.AverageLdapLoad, 2, MidpointRounding.AwayFromZero), 2);

				_builder.WriteTextNode(sb, "load-cpu-5min", Math.Round(SystemLoadManager.GetCpuLoad(1 /*last 5 min*/), 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-cpu-hour", Math.Round(SystemLoadManager.Average1hCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-watchdoc-hour", Math.Round(SystemLoadManager.Average1hWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-kernel-hour", Math.Round(SystemLoadManager.Average1hSystemLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-spooler-hour", Math.Round(SystemLoadManager.Average1hSpoolerLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-sql-hour", Math.Round(SystemLoadManager.Average1hSqlLoad, 2, MidpointRounding.AwayFromZero), 2);
				_builder.WriteTextNode(sb, "load-ldap-hour", Math.Round(SystemLoadManager.Average1hLdapLoad, 2, MidpointRounding.AwayFromZero), 2);

				_builder.WriteTextNode(sb, "uptime", (long)srv.ServiceUptime.TotalSeconds, 2);
				_builder.WriteTextNode(sb, "os-uptime", (long)AWDSpoolMonitor.SystemUptime.TotalSeconds, 2);
				_builder.WriteTextNode(sb, "memory", AWDSpoolMonitor.ServiceUsedMemory, 2);
				_builder.WriteTextNode(sb, "archive-size", srv.Archives?.UsedSize ?? 0L, 2);
				_builder.WriteTextNode(sb, "platform", HardwareInfo.GetPlatformType().ToString(), 2);
				_builder.WriteTextNode(sb, "platform-name", System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(), 2);
				_builder.WriteTextNode(sb, "platform-info", HardwareInfo.GetOsPlatform(), 2);
				_builder.WriteTextNode(sb, "platform-x64", HardwareInfo.OsSupports64Bits, 2);
				_builder.WriteTextNode(sb, "runtime-name", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription.Replace(" Framework ", " ").Trim(), 2);
				_builder.WriteTextNode(sb, "runtime-cli", HardwareInfo.GetRuntimeCliType().ToString(), 2);
				_builder.WriteTextNode(sb, "runtime-version", HardwareInfo.GetRuntimeCliVersion().ToString(), 2);
				_builder.WriteTextNode(sb, "runtime-x64", HardwareInfo.Is64, 2);
				_builder.WriteTextNode(sb, "cpu-count", HardwareInfo.GetCpuCount(), 2);
				_builder.WriteTextNode(sb, "cpu-arch", HardwareInfo.GetProcessorArchitecture(), 2);
				_builder.WriteTextNode(sb, "cpu-info", HardwareInfo.GetProcessorNameString(), 2);
				_builder.WriteTextNode(sb, "avail-memory", HardwareInfo.GetAvailableMemory(), 2);
				_builder.WriteTextNode(sb, "total-memory", HardwareInfo.GetTotalMemory(), 2);
				_builder.WriteTextNode(sb, "avail-disk", srv.PerfCounters.StatsSpoolDiskFree?.Level, 2);
				_builder.WriteTextNode(sb, "total-disk", srv.PrintSystem?.SpoolerDiskTotal, 2);

				_builder.BeginNodeAttribute(sb, "ipp-server", "enabled", srv.IppServer != null ? "true" : "false", 0).CloseTag(sb);
				_builder.BeginNodeAttribute(sb, "spl-encryption", "enabled", srv.IsSecureSpoolStorageEnabled ? "true" : "false", 0)
					.WriteAttribute(sb, "protector", srv.SpoolStorageProtector.ToString())
					.WriteAttribute(sb, "compression", srv.SpoolStorageCompression.ToString())
					.WriteAttribute(sb, "size", srv.JobStore.FileStore.TotalSize)
					.CloseTag(sb);
				_builder.BeginNodeAttribute(sb, "scan-encryption", "enabled", srv.IsSecureScanStorageEnabled ? "true" : "false", 0)
					.WriteAttribute(sb, "protector", srv.ScanStorageProtector.ToString())
					.WriteAttribute(sb, "compression", srv.ScanStorageCompression.ToString())
					.WriteAttribute(sb, "size", srv.ScanTicketManager?.FileStore.TotalSize ?? 0L)
					.CloseTag(sb);
				_builder.BeginNodeAttribute(sb, "json-database", "enabled", srv.StatusFlags.JsonDbIsOnline ? "true" : "false", 0)
					.WriteAttribute(sb, "type", srv.JsonDbQueues?.Type)
					.WriteAttribute(sb, "last-error", srv.JsonDbQueues?.LastError)
					.CloseTag(sb);
				//AWD server status
				awdsrv.OutputServerStatus(_builder, sb);
			}

			_builder.WriteLine(sb, "</awd:server>", 1);
		}

		#endregion

		public string AdminServiceGetInfo(string session_id, bool queues, bool extended, bool adaptors)
		{
			try
			{
				Token auth = string.IsNullOrEmpty(session_id) && !queues && !extended ? null : this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (auth == null) Sioux.Info(string.Format("AdminServiceGetInfo({0},{1},{2}) called without credentials (test?)", queues, extended, adaptors));

				var srv = this.Context;
				var _builder = s_builder;
				var srv_messages = WmlMessages.CurrentApplication.GetLanguagePack(auth != null ? auth.Culture : null, false);

				StringBuilder sb = _builder.OpenResponse();

				// login + access granted to any VBA client...

				if (auth != null)
				{
					OutputInstanceInfo(sb, "$admin", auth.Culture);
					OutputSessionInfo(sb, auth);
					OutputRolesInfo(sb, auth);
				}
				else
				{
					// unknow user
					OutputInstanceInfo(sb, "$admin", null);
				}

				// server infos
				OutputServerInfo(sb, extended);

				// license
				OutputLicenseInfo(sb, true);

				Queues.OutputPrintSystemInfo(sb, srv.PrintSystem);

				if (extended)
				{
					// global stats
					OutputStatCollectorStatus(sb, true, auth != null ? auth.Culture : null);
					OutputPmvStatus(sb);
					srv.Scheduler?.OutputStatus(_builder, sb);
					srv.Notifications.OutputStatus(_builder, sb, true);

					// auth manager
					if (Context.Directories.HasFailedDirectory())
					{
						_builder.WriteLine(sb, "<awd:status id=\"authmanager\">", 2);
						_builder.WriteLine(sb, "<status>", 3);
						_builder.WriteTextNode(sb, "has-error", true, 4);
						_builder.WriteLine(sb, "</status>", 3);
						_builder.WriteLine(sb, "</awd:status>", 2);
					}

					// dsp/ssl certificates
					_builder.WriteLine(sb, "<awd:status id=\"certificates\">", 2);
					if (srv.HttpServer?.EndPoints?.Count > 0)
					{
						// local utility to write a certificate state
						void WriteStatusCertificate(CrystalXmlWriter builder, StringBuilder sb, string certId, X509Certificate2 cert)
						{
							builder.WriteLine(sb, "<certificate", 3);
							builder.WriteAttribute(sb, "id", certId);
							builder.WriteAttribute(sb, "subject", cert.Subject);
							if (cert.Subject == cert.Issuer)
							{ // cert is self-signed
								builder.WriteAttribute(sb, "self-signed", true);
							}
							else
							{
								builder.WriteAttribute(sb, "issuer", cert.Issuer);
							}
							builder.WriteAttribute(sb, "serial", cert.SerialNumber);
							builder.WriteAttribute(sb, "expires", cert.NotAfter);
							var tsRemaining = cert.NotAfter - DateTime.Now;
							builder.WriteAttribute(sb, "remaining", (long)tsRemaining.TotalSeconds);
							if (tsRemaining <= TimeSpan.Zero)
							{
								builder.WriteAttribute(sb, "status", "expired");
							}
							else if (tsRemaining.TotalDays < 30)
							{
								builder.WriteAttribute(sb, "status", "expires_soon");
							}
							else
							{
								builder.WriteAttribute(sb, "status", "valid");
							}
							builder.WriteLine(sb, "/>", 0);
						}

						var __cert_list = new HashSet<string>(StringComparer.Ordinal); // unique certificates: avoid to log multiple times the same certificate
						foreach (var ep in srv.HttpServer.EndPoints)
						{
							if (!ep.Secure)
								continue;

							var cert = ep.SslCertificate;
							if (cert == null || !__cert_list.Add(ep.SslCertId))
								continue;

							WriteStatusCertificate(_builder, sb, ep.SslCertId, cert);
						}
					}
					_builder.WriteLine(sb, "</awd:status>", 2);
				}

				#region Queues...

				if (queues)
				{
					Queues.OutputQueuesInfo(sb, false, auth, srv_messages, details: CrystalQueueDetails.Compact);
					Queues.OutputQueueGroupsInfo(sb, false, auth, srv_messages);
					Queues.OutputJobPoolsInfo(sb, srv_messages);
				}

				#endregion

				#region Network Adaptors

				if (adaptors && auth != null)
				{
					_builder.WriteLine(sb, "<awd:adaptors>", 1);
					foreach (var adp in srv.License.ListNetworkAdaptors())
					{
						int relevance = 1;
						if (adp.Type == "ethernet")
							relevance = 0;
						if (adp.Type == "ppp")
							relevance = 9;

						_builder.Write(sb, "<awd:adaptor", 2);
						_builder.WriteAttribute(sb, "uid", adp.UID);
						_builder.WriteAttribute(sb, "name", adp.Name);
						_builder.WriteAttribute(sb, "type", adp.Type);
						_builder.WriteAttribute(sb, "ip", adp.IP);
						_builder.WriteAttribute(sb, "mac", adp.MACString.Replace("-", string.Empty));
						_builder.WriteAttribute(sb, "relevance", relevance);
						_builder.CloseTag(sb);
					}
					_builder.WriteLine(sb, "</awd:adaptors>", 1);
				}

				#endregion

				#region Replication flags

				if (this.Context.Server.Type == Watchdoc.HAL.WatchdocServerType.Master)
				{
					_builder.Write(sb, "<awd:replication", 1);
					_builder.WriteAttribute(sb, "divisor", srv.ConfigCheckout.GetBoolean("is-global", false));
					_builder.WriteAttribute(sb, "notification", srv.ConfigNotifications.GetBoolean("config/is-global", false));
					_builder.CloseTag(sb);
				}

				#endregion

				string res = s_builder.CloseResponse(sb);
				return res;

			}
			catch (Exception e)
			{
				throw ReportError(string.Format("AdminServiceGetInfo,{0},{1},{2}", queues, extended, adaptors), e);
			}
		}

		public string AdminServerDashboard(string session_id, string server, string sections)
		{
            if (string.IsNullOrEmpty(server))
            {
                server = Context.ServerId;
			}

			try
			{
				Token auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsDebug) Sioux.Debug(string.Format("AdminServerDashboard({0}, {1}) by {2}", server, sections, auth));
			    string culture = auth.Culture;
				var srv_messages = WmlMessages.CurrentApplication.GetLanguagePack(auth.Culture, false);

				var sb = s_builder.OpenResponse();
				// login + access granted to any VBA client...
				if (auth != null)
				{
					OutputInstanceInfo(sb, "$admin", auth.Culture);
					OutputSessionInfo(sb, auth);
					OutputRolesInfo(sb, auth);
				}
				else
				{
					// unknow user
					OutputInstanceInfo(sb, "$admin", null);
				}

				// server infos
				OutputServerInfo(sb, true);

				// license
				OutputLicenseInfo(sb, true);

				Queues.OutputPrintSystemInfo(sb, Context.PrintSystem);

				// global stats
				OutputStatCollectorStatus(sb, true, auth != null ? auth.Culture : null);
				OutputPmvStatus(sb);
				Context.Scheduler?.OutputStatus(s_builder, sb);
				Context.Notifications.OutputStatus(s_builder, sb, true);

				// AuthMgr
				if (Context.Directories.HasFailedDirectory())
				{
					s_builder.WriteLine(sb, "<awd:status id=\"authmanager\">", 2);
					s_builder.WriteLine(sb, "<status>", 3);
					s_builder.WriteTextNode(sb, "has-error", true, 4);
					s_builder.WriteLine(sb, "</status>", 3);
					s_builder.WriteLine(sb, "</awd:status>", 2);
				}

				// queues
				s_builder.WriteLine(sb, "<awd:queues>", 1);
				foreach (var q in this.EnumQueuesVisibleByAdmin<IPrinterQueue>(auth))
				{
					this.Queues.OutputQueueInfo(sb, q, false, true, null, srv_messages, CrystalQueueDetails.All);
					var jq = q as Watchdoc.Queues.JobQueue;
					if (jq != null)
					{
						if (jq.Shared != null)
							this.Queues.OutputDeviceInfo(sb, jq.Shared.Device, false, true, srv_messages);
						if (jq.Shadow != null)
							this.Queues.OutputDeviceInfo(sb, jq.Shadow.Device, true, true, srv_messages);
						WesDeviceSessionHandler mgr;
						if (!jq.IsVirtualQueue && jq.TryGetDeviceSessionHandler(out mgr, false))
							this.Queues.OutputDspDeviceSessionInfo(sb, mgr);
					}
					s_builder.WriteLine(sb, "</awd:queue>", 2);
				}
				s_builder.WriteLine(sb, "</awd:queues>", 1);

				Queues.OutputQueueGroupsInfo(sb, false, auth, srv_messages);
				this.Queues.OutputJobPoolsInfo(sb, srv_messages);

				// cost
				OutputCostInfo(sb, auth.Instance);

				// jobs
				List<Watchdoc.Jobs.Job> jobs = new List<Watchdoc.Jobs.Job>();
				try
				{
					EnumJobsVisibleByAdmin(auth, jobs);
				}
				catch (Exception ex)
				{
					Sioux.Error("Unable to list the documents: " + ex.Message, ex);
				}

				var rcost = 0.0;
				long lpages = 0;
				TimeSpan delay = TimeSpan.Zero;

				foreach (var p in jobs)
				{
					lpages += p.LogicalPages * p.Copies;
					rcost += p.RealCost;
					delay += p.Delay;
				}

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "count", jobs.Count);
				s_builder.WriteAttribute(sb, "lpages", lpages);
				s_builder.WriteAttribute(sb, "rcost", rcost);
				s_builder.WriteAttribute(sb, "delay", delay.TotalSeconds);
				s_builder.WriteLine(sb, ">", 0);

				foreach (var job in jobs)
				{
                    this.Jobs.OutputJobInfo(sb, job, auth, srv_messages);
				}

				s_builder.WriteLine(sb, "</awd:jobs>", 1);

				if (this.Context.Statistics.IsReady)
				{
					// jobs stats (from yesterday to tomorrow, same time)
					DateTime now = DateTime.Now;
					DateTime to = now.AddDays(1);
					DateTime from = now.AddDays(-1);

					var qry = new SearchFiltersQuery().SetGenericFilters(server, null, null, null, null, null, null).WhereDateInRange(from, to).WithPaging(0, count: 20, sort: "-DATE");
					s_builder.Write(sb, "<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", now);
					s_builder.WriteLine(sb, ">", 0);
					try
					{
						string xStats = this.Context.Statistics.ListJobsByDateAsXML(qry, false);
						s_builder.WriteLine(sb, xStats);
					}
					// /!\ We absorb the exception to avoid breaking the full response
					catch (Exception ex) when (!ex.IsFatalError())
					{
						s_builder.WriteTextNode(sb, "awd:error", ex.ToString(), 2);
					}
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}


				return s_builder.CloseResponse(sb);

			}
			catch (Exception e)
			{
				throw ReportError("AdminServerDashboard," + server, e);
			}
		}

        [Obsolete("This method is not supported anymore.", true)]
        public string AdminWizardLDAPScan(string session_id, string domain, string server, string login, string pwd)
        {
            try
            {
				throw new NotSupportedException("This method is not supported anymore");
			}
			catch (Exception e)
            {
                throw ReportError("AdminWizardLDAPScan," + domain + "," + server +","+login+",...", e);
            }
		}

		[Obsolete("Use HTTP API instead", true)]
		public bool AdminServerAddOrUpdateSlave(string session_id, string slaveId, string xml)
		{
			try
			{
				throw new NotSupportedException("This method is not supported anymore");
			}
			catch (Exception e)
			{
				throw ReportError("AdminServerAddOrUpdateSlave," + slaveId + ",...", e);
			}
		}

		[Obsolete("Use HTTP API instead", true)]
		public string AdminServerGetSlaveConfig(string session_id, string slaveId)
		{
			try
			{
				throw new NotSupportedException("This method is not supported anymore");
			}
			catch (Exception e)
			{
				throw ReportError("AdminServerGetSlaveConfig," + slaveId, e);
			}
		}

		[Obsolete("Use HTTP API instead", true)]
		public bool AdminServerDeleteSlave(string session_id, string slaveId)
		{
			try
			{
				throw new NotSupportedException("This method is not supported anymore");
			}
			catch (Exception e)
			{
				throw ReportError("AdminServerDeleteSlave," + slaveId, e);
			}
		}

		public bool AdminServerTriggerConfigSync(string session_id)
		{
			try
			{
				var auth = CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
				if (Sioux.IsInfo) Sioux.Debug(string.Format("AdminServerTriggerConfigSync() by {0}", auth));

				// - server is a member of a domain ?
				if (!Context.Server.IsMemberOfDomain) return false;

				// Notify
				var srv = (MemberServer)Context.Server;
				srv.ConfigHasChanged(null);
				srv.NotifyConfigEvent();

				return true;
			}
			catch(Exception e)
			{
				throw ReportError("AdminServerTriggerConfigSync", e);
			}
		}

		public bool AdminServerTriggerDomainMapSync(string session_id)
		{
			try
			{
				var auth = CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
				if (Sioux.IsInfo) Sioux.Debug(string.Format("AdminServerTriggerDomainMapSync() by {0}", auth));

				// - server is a member of a domain ?
				if (!Context.Server.IsMemberOfDomain) return false;

				// Notify
				var master = Context.Server as MasterServer;
				if (master != null)
				{
					master.NotifyDomainChange();
				}
				else 
				{
					var slave = Context.Server as SlaveServer;
					if (slave != null)
					{
						slave.OnDomainMapNotification(null);
					}
				}

				return true;
			}
			catch(Exception e)
			{
				throw ReportError("AdminServerTriggerDomainMapSync", e);
			}
		}

		/// <summary>Export le certificat public de l'API d'impression</summary>
		public byte[] AdminServerExportPrintApiCert(string session_id)
		{
			var auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
			if (Sioux.IsInfo) Sioux.Info(string.Format("AdminDspExportDERCertificate() by {0}", auth));

			var srv = this.Context;
			var filters = srv.Filters;

			if (!filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && !filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && auth.AuthorityId != "SYSTEMAUTH")
			{
				if (Sioux.IsInfo) Sioux.Info("User: '" + auth.FullName + "' does not have the role: '$ROLE_ADMINSYSTEM' or '$ROLE_ADMINSYSTEM' in order to access: '$AdminServerExportPrintApiCert'.");
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(auth == null ? null : auth.Culture, false).GetMessage("security/access/denied"));
			}

			var cert = Context.Server.GetPrintApiPublicCertificate();
			if (cert == null)
			{
				return Array.Empty<byte>();
			}
			return cert.Export(X509ContentType.Cert);
		}

		public byte[] AdminServerExportDomainCert(string session_id)
		{
			var auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
			if (Sioux.IsInfo) Sioux.Info(string.Format("AdminDspExportDERCertificate() by {0}", auth));

			var domainServer = Context.Server as MemberServer;
			if (domainServer == null)
			{
				return Array.Empty<byte>();
			}

			var cert = domainServer.GetRootCertificate();
			if (cert == null)
			{
				return Array.Empty<byte>();
			}
			return cert.Export(X509ContentType.Cert);
		}


		/// <summary>Export le certificat ASP.NET pour le serveur DSP</summary>
		public byte[] AdminDspExportDERCertificate(string session_id)
		{
			var auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
			if (Sioux.IsInfo) Sioux.Info(string.Format("AdminDspExportDERCertificate() by {0}", auth));

			var srv = this.Context;
			var filters = srv.Filters;

			// -> uniquement pour les administrateurs système !
			if (!filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && !filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && auth.AuthorityId != "SYSTEMAUTH")
			{
				if (Sioux.IsInfo) Sioux.Info("User: '" + auth.FullName + "' does not have the role: '$ROLE_ADMINSYSTEM' or '$ROLE_ADMINSYSTEM' in order to access: '$AdminDspExportDERCertificate'.");
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(auth == null ? null : auth.Culture, false).GetMessage("security/access/denied"));
			}

			var dspConfig = Context.GetConfigNode("dsp", true);
			string sslCertId = dspConfig.GetString("web/ssl-certificate", null);
			if (string.IsNullOrWhiteSpace(sslCertId))
				return Array.Empty<byte>();

			KTL.CheckIsValidXmlId(sslCertId);
			XmlNode certificatesNode = Context.GetConfigNode("certificates", true).Node;
			XmlNode certNode = certificatesNode.SelectSingleNode("certificate[@id='" + sslCertId + "']");
			if (certNode == null)
				return Array.Empty<byte>();

			string pwd = KTL.GetAttribute(certNode, "key", null);
			if (string.IsNullOrEmpty(pwd))
				return Array.Empty<byte>();

			string content = certNode.InnerText;
			try
			{
				byte[] pfx_content = Convert.FromBase64String(content);
				var cert = new X509Certificate2(pfx_content, pwd);
				return cert.Export(X509ContentType.Cert);
			}
			catch(Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("error while exporting web certificate...", ex);
			}
			return Array.Empty<byte>();
		}
	}
}
