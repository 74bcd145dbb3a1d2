/*
 * Builds XML response strings that describe this Watchdoc server for administration clients, and
 * exposes admin actions for domain sync and certificate export. OutputServerInfo writes one
 * <awd:server> element into a caller-owned StringBuilder through the shared static s_builder
 * writer. AdminServiceGetInfo and AdminServerDashboard open a response, call it alongside the
 * other Output* helpers in a fixed order, and close the response. Most entry points authenticate
 * through CheckSecurityIsAdmin first and rethrow failures through ReportError. The certificate
 * exports return DER bytes, or an empty array when nothing can be exported.
 */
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

		/// <summary>
		/// Appends the &lt;awd:server&gt; element to sb, so the caller must already have opened the
		/// response. The base block (identity, status flags, services, Ricoh token, queue defaults,
		/// cost/checkout config) is always written. With extended set it adds site and admin data,
		/// load averages, platform and hardware data, storage encryption, JSON database and server
		/// status.
		/// </summary>
		internal void OutputServerInfo(StringBuilder sb, bool extended = false)
		{
			// Captured once and reused for the guid, type, domain data and settings read below.
			var awdsrv = Context.Server;

			s_builder.WriteLine(sb, "<awd:server>", 1);
			s_builder.WriteTextNode(sb, "id", Context.ServerId, 2);
			s_builder.WriteTextNode(sb, "name", Context.ServerName, 2);
			s_builder.WriteTextNode(sb, "version", Context.ServerVersion, 2);
			s_builder.WriteTextNode(sb, "item-guid", awdsrv.Guid, 2);	// Used to link 'sql'-ALERTLOG to a given Watchdoc Server
			s_builder.WriteTextNode(sb, "dns", Context.ServerDns, 2);
			s_builder.WriteTextNode(sb, "hostname", HardwareInfo.MachineName, 2);
			s_builder.WriteTextNode(sb, "fqdns", HardwareInfo.GetComputerNameDnsFullyQualified(), 2);
			s_builder.WriteTextNode(sb, "aliasdns", Context.ServerAliasDns, 2);
			s_builder.WriteTextNode(sb, "public-ip", Context.ServerPublicIp, 2);
			s_builder.WriteTextNode(sb, "tags", TagEvaluator.CombineTags(Context.ServerTags, false), 0);
			s_builder.WriteTextNode(sb, "systime", DateTime.Now, 0);
			s_builder.WriteTextNode(sb, "type", awdsrv.Type.ToString(), 2);
			s_builder.WriteTextNode(sb, "lang", WmlMessages.DefaultCultureCode, 2);



			// Domain fields appear only for domain members, so readers must treat domain-id,
			// domain-master and domain-primary as optional.
			if (awdsrv.IsMemberOfDomain)
			{
				s_builder.WriteTextNode(sb, "domain-id", awdsrv.DomainId, 2);
				s_builder.WriteTextNode(sb, "domain-master", awdsrv.IsDomainMaster, 2);
				s_builder.WriteTextNode(sb, "domain-primary", awdsrv.DomainPrimaryServer, 2);
			}

			s_builder.WriteTextNode(sb, "online", Context.StatusFlags.Online, 2);
			// These two flags are written only when true, so their absence means false.
			if (Context.StatusFlags.Starting) s_builder.WriteTextNode(sb, "is-starting", true);
			if (Context.StatusFlags.Stopping) s_builder.WriteTextNode(sb, "is-stopping", true);
			s_builder.WriteTextNode(sb, "stats-active", Context.Statistics.IsReady, 2);
			s_builder.WriteTextNode(sb, "pmv-active", Context.Bank.IsReady, 2);
			s_builder.WriteTextNode(sb, "spool-active", Context.StatusFlags.SpoolerIsOnline, 2);
			// The `?.IsActive == true` form turns a null Archives into false instead of an empty
			// or null value.
			s_builder.WriteTextNode(sb, "archive-active", Context.Archives?.IsActive == true, 2);
			s_builder.WriteTextNode(sb, "preview-active", Context.IsPreviewCacheEnabled, 2);
			// notificationns
			s_builder.WriteTextNode(sb, "mail-active", Context.Notifications.Mails.IsEnabled, 2);
			s_builder.WriteTextNode(sb, "netsend-active", Context.Notifications.NetSends.IsEnabled, 2);
			s_builder.WriteTextNode(sb, "process-active", Context.Notifications.CustomProcesses.IsEnabled, 2);
			// Always reported as false; nothing here reads a UDP setting.
			s_builder.WriteTextNode(sb, "udp-active", false, 2);
			// services
			s_builder.WriteTextNode(sb, "podserver-active", Context.PodServer?.IsRunning == true, 2);
			s_builder.WriteTextNode(sb, "dspserver-active", Context.HttpServer?.IsRunning == true, 2);
			// Unlike the others, this flag only checks that Spooler exists, not whether it is
			// running.
			s_builder.WriteTextNode(sb, "doxspooler-active", Context.Spooler != null, 2);
			s_builder.WriteTextNode(sb, "tcpconv-active", Context.TcpConvServer?.IsRunning == true, 2);
			s_builder.WriteTextNode(sb, "ldapsrv-active", Context.LdapServer?.IsRunning == true, 2);

			// ricoh remote token expiration date
			bool ricohSopEnabled = RicohSopHelper.HasSopQueues(Context);
			// Always written, so clients can tell "no SOP queues" apart from "token data missing".
			s_builder.WriteTextNode(sb, "has_ricoh_sop", ricohSopEnabled);
			if (ricohSopEnabled)
			{
				// Now is read once so both comparisons use the same instant. Example: validity 20
				// days ahead gives expired false and expires_soon true; a past validity makes both
				// true.
				var now = DateTime.Now;
				var exp = RicohSopHelper.RemoteTokenValidity;
				s_builder.WriteTextNode(sb, "ricoh_token_expired", exp < now);
				s_builder.WriteTextNode(sb, "ricoh_token_expires_soon", exp < now.AddDays(30));
				s_builder.WriteTextNode(sb, "ricoh_token_validity", exp.ToString("yyyyMMdd"));
			}

			Watchdoc.Servers.WatchdocServerSettings awdsrvSettings = awdsrv.Settings;

			s_builder.WriteLine(sb, "<queue>", 2);
			s_builder.WriteTextNode(sb, "type", awdsrvSettings.QueueType.ToString(), 3);
			// Each queue option falls back to "auto" when its config entry is missing.
			s_builder.WriteTextNode(sb, "color", awdsrvSettings.ConfigNode.GetString("queue/color", "auto"), 3);
			s_builder.WriteTextNode(sb, "duplex", awdsrvSettings.ConfigNode.GetString("queue/duplex", "auto"), 3);
			s_builder.WriteTextNode(sb, "large", awdsrvSettings.ConfigNode.GetString("queue/large", "auto"), 3);
			s_builder.WriteLine(sb, "</queue>", 2);

			// The XPath union selects direct child elements named cost or checkout, and their
			// OuterXml is copied verbatim into the response.
			foreach (var node in awdsrv.Settings.ConfigNode.SelectNodes("cost|checkout"))
			{
				s_builder.WriteLine(sb, ((XmlNode)node).OuterXml, 3);
			}

			if (extended)
			{
				s_builder.WriteTextNode(sb, "site-description", awdsrv.Description, 2);
				s_builder.WriteTextNode(sb, "site-location", awdsrv.Location, 2);
				string geoSite = awdsrv.GeoSite;
				// geosite-id is left out entirely when the value is null or empty.
				if (!string.IsNullOrEmpty(geoSite))
					s_builder.WriteTextNode(sb, "geosite-id", geoSite, 2);
				s_builder.WriteTextNode(sb, "web-admin-url", Context.Notifications.UrlWebAdmin, 2);
				s_builder.WriteTextNode(sb, "web-server-id", Context.Notifications.UrlWebServerId, 2);
				s_builder.WriteTextNode(sb, "admin-name", awdsrv.AdminName, 2);
				s_builder.WriteTextNode(sb, "admin-mail", awdsrv.AdminMail, 2);
				s_builder.WriteTextNode(sb, "admin-phone", awdsrv.AdminPhone, 2);
				s_builder.WriteTextNode(sb, "trace-level", (int)SiouxLog.TraceLevel, 2);
				s_builder.WriteTextNode(sb, "pid", AWDSpoolMonitor.ServerPID, 2);
				s_builder.WriteTextNode(sb, "installmode", Context.ConfigGeneral.GetString("installmode", "STD"), 2);
				s_builder.WriteTextNode(sb, "localtime", DateTime.Now, 2);
				// Loads are rounded to two decimals with midpoint away from zero, e.g. 0.125
				// becomes 0.13 rather than banker's 0.12.
				s_builder.WriteTextNode(sb, "load-cpu-current", Math.Round(SystemLoadManager.CurrentCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-watchdoc-current", Math.Round(SystemLoadManager.CurrentWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load", Math.Round(SystemLoadManager.AverageWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-cpu", Math.Round(SystemLoadManager.AverageCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-kernel", Math.Round(SystemLoadManager.AverageSystemLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-spooler", Math.Round(SystemLoadManager.AverageSpoolerLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-sql", Math.Round(SystemLoadManager.AverageSqlLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-ldap", Math.Round(SystemLoadManager.AverageLdapLoad, 2, MidpointRounding.AwayFromZero), 2);

				s_builder.WriteTextNode(sb, "load-cpu-5min", Math.Round(SystemLoadManager.GetCpuLoad(1 /*last 5 min*/), 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-cpu-hour", Math.Round(SystemLoadManager.Average1hCpuLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-watchdoc-hour", Math.Round(SystemLoadManager.Average1hWatchdocLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-kernel-hour", Math.Round(SystemLoadManager.Average1hSystemLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-spooler-hour", Math.Round(SystemLoadManager.Average1hSpoolerLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-sql-hour", Math.Round(SystemLoadManager.Average1hSqlLoad, 2, MidpointRounding.AwayFromZero), 2);
				s_builder.WriteTextNode(sb, "load-ldap-hour", Math.Round(SystemLoadManager.Average1hLdapLoad, 2, MidpointRounding.AwayFromZero), 2);

				// Uptimes are sent as whole seconds; the long cast truncates, so 90.9 s becomes
				// 90.
				s_builder.WriteTextNode(sb, "uptime", (long)Context.ServiceUptime.TotalSeconds, 2);
				s_builder.WriteTextNode(sb, "os-uptime", (long)AWDSpoolMonitor.SystemUptime.TotalSeconds, 2);
				s_builder.WriteTextNode(sb, "memory", AWDSpoolMonitor.ServiceUsedMemory, 2);
				// Reports 0 when no archive manager exists.
				s_builder.WriteTextNode(sb, "archive-size", Context.Archives?.UsedSize ?? 0L, 2);
				s_builder.WriteTextNode(sb, "platform", HardwareInfo.GetPlatformType().ToString(), 2);
				s_builder.WriteTextNode(sb, "platform-name", System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(), 2);
				s_builder.WriteTextNode(sb, "platform-info", HardwareInfo.GetOsPlatform(), 2);
				s_builder.WriteTextNode(sb, "platform-x64", HardwareInfo.OsSupports64Bits, 2);
				// " Framework " is collapsed to a single space, so ".NET Framework 4.8.1" is
				// reported as ".NET 4.8.1".
				s_builder.WriteTextNode(sb, "runtime-name", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription.Replace(" Framework ", " ").Trim(), 2);
				s_builder.WriteTextNode(sb, "runtime-cli", HardwareInfo.GetRuntimeCliType().ToString(), 2);
				s_builder.WriteTextNode(sb, "runtime-version", HardwareInfo.GetRuntimeCliVersion().ToString(), 2);
				s_builder.WriteTextNode(sb, "runtime-x64", HardwareInfo.Is64, 2);
				s_builder.WriteTextNode(sb, "cpu-count", HardwareInfo.GetCpuCount(), 2);
				s_builder.WriteTextNode(sb, "cpu-arch", HardwareInfo.GetProcessorArchitecture(), 2);
				s_builder.WriteTextNode(sb, "cpu-info", HardwareInfo.GetProcessorNameString(), 2);
				s_builder.WriteTextNode(sb, "avail-memory", HardwareInfo.GetAvailableMemory(), 2);
				s_builder.WriteTextNode(sb, "total-memory", HardwareInfo.GetTotalMemory(), 2);
				s_builder.WriteTextNode(sb, "avail-disk", Context.PerfCounters.StatsSpoolDiskFree?.Level, 2);
				s_builder.WriteTextNode(sb, "total-disk", Context.PrintSystem?.SpoolerDiskTotal, 2);

				// BeginNodeAttribute returns the writer so attributes can be chained, and CloseTag
				// ends the element. ipp-server carries only its enabled flag.
				s_builder.BeginNodeAttribute(sb, "ipp-server", "enabled", Context.IppServer != null ? "true" : "false", 0).CloseTag(sb);
				s_builder.BeginNodeAttribute(sb, "spl-encryption", "enabled", Context.IsSecureSpoolStorageEnabled ? "true" : "false", 0)
					.WriteAttribute(sb, "protector", Context.SpoolStorageProtector.ToString())
					.WriteAttribute(sb, "compression", Context.SpoolStorageCompression.ToString())
					.WriteAttribute(sb, "size", Context.JobStore.FileStore.TotalSize)
					.CloseTag(sb);
				// The scan store size falls back to 0 when no scan ticket manager exists.
				s_builder.BeginNodeAttribute(sb, "scan-encryption", "enabled", Context.IsSecureScanStorageEnabled ? "true" : "false", 0)
					.WriteAttribute(sb, "protector", Context.ScanStorageProtector.ToString())
					.WriteAttribute(sb, "compression", Context.ScanStorageCompression.ToString())
					.WriteAttribute(sb, "size", Context.ScanTicketManager?.FileStore.TotalSize ?? 0L)
					.CloseTag(sb);
				// type and last-error come from JsonDbQueues through ?., so they are null when the
				// JSON queue store is absent.
				s_builder.BeginNodeAttribute(sb, "json-database", "enabled", Context.StatusFlags.JsonDbIsOnline ? "true" : "false", 0)
					.WriteAttribute(sb, "type", Context.JsonDbQueues?.Type)
					.WriteAttribute(sb, "last-error", Context.JsonDbQueues?.LastError)
					.CloseTag(sb);
				//AWD server status
				awdsrv.OutputServerStatus(s_builder, sb);
			}

			// Written in both modes, closing the element opened at the top.
			s_builder.WriteLine(sb, "</awd:server>", 1);
		}

		#endregion

		/// <summary>
		/// Returns the admin info XML. Credentials are checked unless the session id is empty and
		/// neither queues nor extended is requested. In that case auth is null and only instance,
		/// server, license and print system data, plus master replication flags, are sent.
		/// </summary>
		public string AdminServiceGetInfo(string session_id, bool queues, bool extended, bool adaptors)
		{
			try
			{
				// Example: ("", false, false, true) is anonymous and the adaptor block is skipped
				// later; ("", true, false, false) still goes through CheckSecurityIsAdmin with the
				// empty session.
				Token auth = string.IsNullOrEmpty(session_id) && !queues && !extended ? null : this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (auth == null) Sioux.Info(string.Format("AdminServiceGetInfo({0},{1},{2}) called without credentials (test?)", queues, extended, adaptors));

				// A null culture is passed when there is no authenticated user.
				var srv_messages = WmlMessages.CurrentApplication.GetLanguagePack(auth != null ? auth.Culture : null, false);

				// Every OpenResponse must be paired with the CloseResponse at the end; the
				// sections between are appended in the order they appear here.
				StringBuilder sb = s_builder.OpenResponse();

				// login + access granted to any VBA client...

				if (auth != null)
				{
					// Session and roles are only written for an authenticated caller.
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

				Queues.OutputPrintSystemInfo(sb, Context.PrintSystem);

				// The extended block adds the status sections also found on the dashboard, plus
				// certificate status.
				if (extended)
				{
					// global stats
					OutputStatCollectorStatus(sb, true, auth != null ? auth.Culture : null);
					OutputPmvStatus(sb);
					Context.Scheduler?.OutputStatus(s_builder, sb);
					Context.Notifications.OutputStatus(s_builder, sb, true);

					// auth manager
					if (Context.Directories.HasFailedDirectory())
					{
						// The authmanager status element is written only when a directory has
						// failed, with a single has-error flag.
						s_builder.WriteLine(sb, "<awd:status id=\"authmanager\">", 2);
						s_builder.WriteLine(sb, "<status>", 3);
						s_builder.WriteTextNode(sb, "has-error", true, 4);
						s_builder.WriteLine(sb, "</status>", 3);
						s_builder.WriteLine(sb, "</awd:status>", 2);
					}

					// dsp/ssl certificates
					s_builder.WriteLine(sb, "<awd:status id=\"certificates\">", 2);
					// The certificates element is always written in extended mode, and is empty
					// when no HTTP endpoints exist.
					if (Context.HttpServer?.EndPoints?.Count > 0)
					{
						// local utility to write a certificate state
						void WriteStatusCertificate(CrystalXmlWriter builder, StringBuilder sb, string certId, X509Certificate2 cert)
						{
							// Writes one self-closing certificate element. Issuer is given only
							// when it differs from the subject; otherwise the certificate is
							// flagged self-signed.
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
							// Status thresholds: 0 or less remaining gives expired, under 30 days
							// gives expires_soon, otherwise valid. Example: NotAfter 10 days ahead
							// gives remaining about 864000 and expires_soon.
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

						// Keyed by certificate id with ordinal, case-sensitive comparison, so ids
						// differing only in case are both written.
						var __cert_list = new HashSet<string>(StringComparer.Ordinal); // unique certificates: avoid to log multiple times the same certificate
						foreach (var ep in Context.HttpServer.EndPoints)
						{
							// Plain HTTP endpoints have no certificate to report.
							if (!ep.Secure)
								continue;

							var cert = ep.SslCertificate;
							// The null test runs before Add, so an endpoint without a certificate
							// does not claim its id. A later endpoint with the same id and a
							// certificate is still written.
							if (cert == null || !__cert_list.Add(ep.SslCertId))
								continue;

							WriteStatusCertificate(s_builder, sb, ep.SslCertId, cert);
						}
					}
					s_builder.WriteLine(sb, "</awd:status>", 2);
				}

				#region Queues...

				if (queues)
				{
					// Queue listings use compact detail here, unlike the dashboard's full detail.
					Queues.OutputQueuesInfo(sb, false, auth, srv_messages, details: CrystalQueueDetails.Compact);
					Queues.OutputQueueGroupsInfo(sb, false, auth, srv_messages);
					Queues.OutputJobPoolsInfo(sb, srv_messages);
				}

				#endregion

				#region Network Adaptors

				// Adaptor data requires an authenticated caller even when adaptors is requested.
				if (adaptors && auth != null)
				{
					s_builder.WriteLine(sb, "<awd:adaptors>", 1);
					foreach (var adp in Context.License.ListNetworkAdaptors())
					{
						// Relevance is 0 for "ethernet", 9 for "ppp" and 1 for any other type.
						int relevance = 1;
						if (adp.Type == "ethernet")
							relevance = 0;
						if (adp.Type == "ppp")
							relevance = 9;

						s_builder.Write(sb, "<awd:adaptor", 2);
						s_builder.WriteAttribute(sb, "uid", adp.UID);
						s_builder.WriteAttribute(sb, "name", adp.Name);
						s_builder.WriteAttribute(sb, "type", adp.Type);
						s_builder.WriteAttribute(sb, "ip", adp.IP);
						// Dashes are stripped from the MAC, e.g. "00-1A-2B-3C-4D-5E" becomes
						// "001A2B3C4D5E".
						s_builder.WriteAttribute(sb, "mac", adp.MACString.Replace("-", string.Empty));
						s_builder.WriteAttribute(sb, "relevance", relevance);
						s_builder.CloseTag(sb);
					}
					s_builder.WriteLine(sb, "</awd:adaptors>", 1);
				}

				#endregion

				#region Replication flags

				// Replication flags are written only on a Master server; divisor reflects the
				// checkout config's is-global value.
				if (this.Context.Server.Type == Watchdoc.HAL.WatchdocServerType.Master)
				{
					s_builder.Write(sb, "<awd:replication", 1);
					s_builder.WriteAttribute(sb, "divisor", Context.ConfigCheckout.GetBoolean("is-global", false));
					s_builder.WriteAttribute(sb, "notification", Context.ConfigNotifications.GetBoolean("config/is-global", false));
					s_builder.CloseTag(sb);
				}

				#endregion

				string res = s_builder.CloseResponse(sb);
				return res;

			}
			catch (Exception e)
			{
				// ReportError builds the exception that is thrown; the context string includes the
				// three flags but not the session id.
				throw ReportError(string.Format("AdminServiceGetInfo,{0},{1},{2}", queues, extended, adaptors), e);
			}
		}

		/// <summary>
		/// Returns the full dashboard XML for the local server. An empty server argument defaults
		/// to this server's id, which is then used as the statistics filter. Admin credentials are
		/// always required, and server info is always extended.
		/// </summary>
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
				// OutputQueueInfo leaves the queue element open and the closing tag is written at
				// the end of this loop, so device and session details end up nested inside each
				// queue.
				foreach (var q in this.EnumQueuesVisibleByAdmin<IPrinterQueue>(auth))
				{
					this.Queues.OutputQueueInfo(sb, q, false, true, null, srv_messages, CrystalQueueDetails.All);
					// Only JobQueue instances get device details: the shared device is written
					// with false and the shadow device with true as the first flag.
					var jq = q as Watchdoc.Queues.JobQueue;
					if (jq != null)
					{
						if (jq.Shared != null)
							this.Queues.OutputDeviceInfo(sb, jq.Shared.Device, false, true, srv_messages);
						if (jq.Shadow != null)
							this.Queues.OutputDeviceInfo(sb, jq.Shadow.Device, true, true, srv_messages);
						WesDeviceSessionHandler mgr;
						// Device session info is only written for non-virtual queues whose session
						// handler can be obtained.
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
				// A failed job listing is logged and the dashboard is still produced; jobs keeps
				// whatever entries were added before the failure.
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

				// Totals over the listed jobs. Example: a 3-page job with 2 copies plus a 5-page
				// job with 1 copy gives lpages 11.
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
				// Summed delay is sent as fractional seconds.
				s_builder.WriteAttribute(sb, "delay", delay.TotalSeconds);
				s_builder.WriteLine(sb, ">", 0);

				foreach (var job in jobs)
				{
                    this.Jobs.OutputJobInfo(sb, job, auth, srv_messages);
				}

				s_builder.WriteLine(sb, "</awd:jobs>", 1);

				// The stats block is omitted when the statistics store is not ready.
				if (this.Context.Statistics.IsReady)
				{
					// jobs stats (from yesterday to tomorrow, same time)
					DateTime now = DateTime.Now;
					DateTime to = now.AddDays(1);
					DateTime from = now.AddDays(-1);

					// The window runs from 24 hours before now to 24 hours after, filtered by
					// server, with at most 20 rows sorted newest first by "-DATE".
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
						// A non-fatal error is written as text inside the stats element so the
						// rest of the response survives; fatal errors reach the outer catch.
						s_builder.WriteTextNode(sb, "awd:error", ex.ToString(), 2);
					}
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}


				return s_builder.CloseResponse(sb);

			}
			catch (Exception e)
			{
				// Only the server id is added to the error context.
				throw ReportError("AdminServerDashboard," + server, e);
			}
		}

        /// <summary>
        /// Marked obsolete with error true, so callers cannot compile against it. The body always
        /// throws NotSupportedException, which the catch wraps with ReportError. The context lists
        /// domain, server and login, with the password replaced by "...".
        /// </summary>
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

		/// <summary>
		/// Same pattern: always throws NotSupportedException wrapped by ReportError, and the xml
		/// argument is replaced by "..." in the context.
		/// </summary>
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

		/// <summary>
		/// Same always-throwing pattern; only the slave id goes into the error context.
		/// </summary>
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

		/// <summary>
		/// Same always-throwing pattern; only the slave id goes into the error context.
		/// </summary>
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

		/// <summary>
		/// Returns false for a standalone server. For a domain member it marks the config as
		/// changed and then sends the config event, in that order.
		/// </summary>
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
				// The cast relies on IsMemberOfDomain; any failure here is wrapped by ReportError.
				srv.ConfigHasChanged(null);
				srv.NotifyConfigEvent();

				return true;
			}
			catch(Exception e)
			{
				throw ReportError("AdminServerTriggerConfigSync", e);
			}
		}

		/// <summary>
		/// A master pushes a domain change, and a slave handles a domain map notification with a
		/// null argument. A member that is neither does nothing but still returns true.
		/// </summary>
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
			// Without a try/catch, authentication and access errors propagate as thrown, not
			// through ReportError. Access needs the $ROLE_ADMINSYSTEM role or the authority id
			// "SYSTEMAUTH".
			var auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
			if (Sioux.IsInfo) Sioux.Info(string.Format("AdminDspExportDERCertificate() by {0}", auth));

			var filters = Context.Filters;

			if (!filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && !filters.CheckRole(auth, "$ROLE_ADMINSYSTEM") && auth.AuthorityId != "SYSTEMAUTH")
			{
				if (Sioux.IsInfo) Sioux.Info("User: '" + auth.FullName + "' does not have the role: '$ROLE_ADMINSYSTEM' or '$ROLE_ADMINSYSTEM' in order to access: '$AdminServerExportPrintApiCert'.");
				// The denial message is localized with the caller's culture.
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(auth == null ? null : auth.Culture, false).GetMessage("security/access/denied"));
			}

			// X509ContentType.Cert exports only the DER-encoded public certificate; an empty array
			// means no certificate is configured.
			var cert = Context.Server.GetPrintApiPublicCertificate();
			if (cert == null)
			{
				return Array.Empty<byte>();
			}
			return cert.Export(X509ContentType.Cert);
		}

		/// <summary>
		/// Requires admin credentials only, with no extra role check. Returns an empty array for a
		/// non-member server or when no root certificate exists, otherwise the DER public
		/// certificate.
		/// </summary>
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
			// Exports the public part of the DSP web SSL certificate. The id comes from dsp config
			// web/ssl-certificate and is looked up under the certificates config; the element's
			// text is a base64 PFX and its key attribute the PFX password. Every missing piece
			// returns an empty array.
			var auth = this.CheckSecurityIsAdmin(session_id, CrystalProducts.SE);
			if (Sioux.IsInfo) Sioux.Info(string.Format("AdminDspExportDERCertificate() by {0}", auth));

			var filters = Context.Filters;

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

			// The id is passed to KTL.CheckIsValidXmlId before it is concatenated into the XPath
			// predicate below.
			KTL.CheckIsValidXmlId(sslCertId);
			XmlNode certificatesNode = Context.GetConfigNode("certificates", true).Node;
			XmlNode certNode = certificatesNode.SelectSingleNode("certificate[@id='" + sslCertId + "']");
			if (certNode == null)
				return Array.Empty<byte>();

			string pwd = KTL.GetAttribute(certNode, "key", null);
			// A PFX with no stored password is never loaded; the caller gets an empty array.
			if (string.IsNullOrEmpty(pwd))
				return Array.Empty<byte>();

			string content = certNode.InnerText;
			try
			{
				// Base64 decoding, PFX loading or export failures are logged as warnings and fall
				// through to the empty array.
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
