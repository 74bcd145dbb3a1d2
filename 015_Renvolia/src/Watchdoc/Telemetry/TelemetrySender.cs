/*
 * Builds a snapshot of this server's state and posts it as compact JSON to an HTTP message-queue
 * endpoint. The snapshot covers hardware, license, load metrics, domain role, spooler, printer
 * queues and a list of detected problems. Init must run first: it creates the dispatcher, starts
 * the HTTP sender and obtains the two named queues. PreparePacket then builds a ServerModel,
 * serializes it with JsonSettings and posts it on the data-logger queue. Shutdown stops and
 * disposes the messaging objects. The error checks are lazy iterators chained by ListAllErrors,
 * which is read once per packet.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Renvolia.Collections;
using Renvolia.Messaging.Queues;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Licensing;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.DSP.Rest;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.WES;
using Renvolia.WES.Ricoh.Sop;
using ErrorModel = Renvolia.Watchdoc.Telemetry.Models.ErrorModel;

using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.Printing.TelemetryModel;

using Renvolia.Integration;
using Renvolia.Authentication;

#endregion // Usings

namespace Renvolia.Watchdoc.Telemetry
{

	/// <summary>
	/// Holds endpoint settings fixed at construction and messaging objects created later by Init;
	/// Init and Shutdown both lock on the instance itself, so those two do not interleave.
	/// </summary>
	public sealed class TelemetrySender
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WTM", "TelemetrySender");

		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		/// <summary>
		/// Posted as the Version field next to every data-logger payload in PublishDataLogger.
		/// </summary>
		private static readonly Version TelemetryProtocolVersion = new Version(2, 0, 0, 0); // full-blown JSON payload

		private readonly string m_url;

		/// <summary>
		/// When false, GenerateQueues leaves every UniversalChildren queue out of the packet.
		/// </summary>
		private readonly bool m_sendVirutalQueues;

		/// <summary>
		/// Handed to HttpMessageSender in Init; the constructor defaults it to true.
		/// </summary>
		private readonly bool m_keepAlive;

		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		/// <summary>
		/// Only validates and stores settings; nothing is created or sent until Init. Contract
		/// checks that context is non-null and host is non-null and non-empty before anything is
		/// assigned.
		/// </summary>
		public TelemetrySender(WatchdocContext context, string host, int port, bool ssl, bool sendVirtualQueues, bool keepAlive = true)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNullOrEmpty(host, nameof(host));

			this.Context = context;
			this.Crystal = context.Crystal;

			// A zero or negative port falls back to the fixed default port, so a caller can pass 0
			// to mean unspecified.
			if (port <= 0) port = 5756;
			// The host, scheme choice from ssl and port are combined with the fixed message-queue
			// path; the string becomes a Uri only in Init.
			this.m_url = host.FormatHttpUrl(ssl, port, "/services/msgq");
			this.m_sendVirutalQueues = sendVirtualQueues;
			this.m_keepAlive = keepAlive;

			// Compact JSON with ISO 8601 dates and enum names instead of numbers; the property is
			// settable, so it can be replaced before PreparePacket serializes.
			this.JsonSettings = CrystalJsonSettings.JsonCompact
				.WithIso8601Dates()
				.WithEnumAsStrings();
		}

		public CrystalJsonSettings JsonSettings { get; set; }

		public MessageDispatcher Dispatcher { get; private set; }

		public HttpMessageSender Sender { get; private set; }

		public IMessageQueue LogQueue { get; private set; }

		public IMessageQueue DataLoggerQueue { get; private set; }

		/// <summary>
		/// Must run before PreparePacket or PublishLog: until then both queue properties are null
		/// and the publish methods post nothing.
		/// </summary>
		public void Init()
		{
			lock (this)
			{
				this.Dispatcher = new MessageDispatcher();
				this.Sender = new HttpMessageSender(this.Dispatcher, new Uri(m_url), this.Context.ServerSslProtocols, AWDSpoolMonitor.MakeHttpUserAgent("Telemetry"), m_keepAlive);
				// The sender is built on this dispatcher and started before the queues below are
				// requested from that same dispatcher.
				this.Sender.Start();

				// Two named queues under the Telemetry prefix: one carries log text, the other
				// full state snapshots.
				this.LogQueue = this.Dispatcher.GetQueue(@"Telemetry/Log");
				this.DataLoggerQueue = this.Dispatcher.GetQueue(@"Telemetry/DataLogger");
			}
		}

		/// <summary>
		/// Requires Init to have run, since Dispatcher and Sender are used without null checks.
		/// Stopping comes first, and disposal sits in the finally block so both objects are
		/// disposed even when stopping throws.
		/// </summary>
		public void Shutdown()
		{
			lock (this)
			{
				try
				{
					this.Dispatcher.StopSending();
					this.Sender.Stop();
				}
				finally
				{
					this.Dispatcher.Dispose();
					this.Sender.Dispose();
				}
				// With LogQueue cleared, a later PublishLog posts nothing because of its
				// null-conditional call.
				this.LogQueue = null;
				this.Dispatcher = null;
			}
		}

		/// <summary>
		/// Drops the payload silently when the queue is null. The message is an anonymous object
		/// with the configured server name, TelemetryProtocolVersion and the already serialized
		/// JSON string as Data, so the state JSON travels as a string field inside the message.
		/// </summary>
		private void PublishDataLogger(string data)
		{
			// Copied to a local before the null check so the check and the Post use the same
			// reference.
			var queue = this.DataLoggerQueue;
			if (queue != null)
			{
				// data is a JSON payload representing the entire state of the server!

				string serverName = this.Context.ServerName;

				queue.Post(new
				{
					Name = serverName,
					Version = TelemetryProtocolVersion,
					Data = data
				});
			}
		}

		/// <summary>
		/// Null text is ignored; otherwise the text is posted with the machine name as Source, and
		/// nothing is posted while LogQueue is null.
		/// </summary>
		private void PublishLog(string log)
		{
			if (log == null) return;

			this.LogQueue?.Post(new
			{
				Source = HardwareInfo.MachineName,
				Log = log
			});
		}

		/// <summary>
		/// Copies a GeoSite into its telemetry model; geoSite must not be null. Devices and Servers
		/// pass true to the count methods while the Node variants pass false, and LabelLocal fills
		/// both LabelLocal and LocalLabel.
		/// </summary>
		public GeoSiteModel MappingGeoSiteViewModel(GeoSite geoSite)
		{
			GeoSiteModel geoSiteModel = new GeoSiteModel
			{
				Id = geoSite.Id,
				ParentId = geoSite.ParentId,
				Name = geoSite.Name,
				Label = geoSite.Label,
				LabelLocal = geoSite.LabelLocal,
				CountryCode = geoSite.CountryCode,
				Devices = geoSite.GetDeviceCount(true),
				DevicesNode = geoSite.GetDeviceCount(false),
				Servers = geoSite.GetServerCount(true),
				ServersNode = geoSite.GetServerCount(false),
				LocalLabel = geoSite.LabelLocal,
				Path = geoSite.PathKey,
				Depth = geoSite.Depth,
				Subnets = geoSite.Subnets,
				Tags = geoSite.TagsRaw,
				UserSelectable = geoSite.IsUserSelectable,
				Description = geoSite.Description,
				AllowDevices = geoSite.AllowDevices,
				Locations = geoSite.Locations
			};
			return geoSiteModel;
		}

		/// <summary>
		/// Reads every value at call time, so each packet is a fresh snapshot with nothing cached
		/// between calls. It also runs ListAllErrors, GenerateQueues and GenerateSpooler, so its
		/// cost grows with queues, printers and directories.
		/// </summary>
		public ServerModel GenerateTelemetyPacket()
		{
			// Lets collect some info!
			var ctx = this.Context;
			var server = ctx.Server;
			var license = ctx.License;
			var stats = ctx.Statistics;
			var geoSite = ctx.GeoSitesManager.GetGeoSite(server.GeoSite, true);
			// SystemClock keeps the UTC offset that the local LastSeen lacks. TotalQueues adds the
			// NetMon, job, remote and universal counts, e.g. 3 + 10 + 2 + 1 gives 16. Errors
			// materializes ListAllErrors once. Loads are rounded to two decimals away from zero,
			// so 0.125 becomes 0.13 where default banker's rounding gives 0.12. DiskFreeSpace is
			// null when the spool-disk counter is missing.
			var packet = new ServerModel
			{
				LastSeen = DateTime.Now,
				SystemClock = DateTimeOffset.Now,
				TotalQueues = ctx.NetMonQueueCount + ctx.JobQueueCount + ctx.RemoteQueueCount + ctx.UniversalQueueCount,
				Guid = server.Guid,
				IsMailBox = ctx.MailBoxService.IsModeMailbox,
				Watchdoc = new WatchdocModel
				{
					Status = new WatchdocStatusModel
					{
						PID = AWDSpoolMonitor.ServerPID,
						JobsPending = ctx.JobCount,
						Description = server.Description,
						AdminName = server.AdminName,
						AdminMail = server.AdminMail,
						AdminPhone = server.AdminPhone,
						Errors = ListAllErrors().ToList(),
						ServerType = server.Type
					},
					Hardware = new WatchdocHardwareModel
					{
						Id = ctx.ServerId,
						Name = ctx.ServerName,
						WebId = ctx.Notifications.UrlWebServerId,
						Dns = ctx.ServerDns,
						AliasDns = ctx.ServerAliasDns,
						Tags = ctx.ServerTags.ToArray(),
						WebAdminURL = ctx.Notifications.UrlWebAdmin,
						RestApiURL = WatchdocRestApi.GetApiUrl(ctx),
						RestServerApiUrl = ctx.GenerateRestServerApiUrl(),
						Version = AWDSpoolMonitor.Version,

						Location = server.Location,
						GeoSite = server.GeoSite,
					},
					License = new LicenseModel
					{
						IsValid = license.IsValid,
						Family = license.FamilyCode.ToString(),
						ClientName = license.ClientName,
						Expiration = license.ExpirationDate,
						ExpireSoon = license.WillExpireSoon,
						Expired = license.IsExpired,
						ClusterAllowed = license.IsClusterEnabled,
						ClientEnabled = license.IsClientEnabled,
						PreviewEnabled = license.IsPreviewEnabled,
						TelemetryEnabled = license.IsTelemetryEnabled,
						PayboxEnabled = license.IsPayboxEnabled,
						ResellerName = license.ResellerName,
						CreationDate = license.CreationDate,
						SerialNumber = license.SerialNumber,
						ServerKey = license.ServerKey,
						Error = license.ErrorMessage,
						Counters = GetLicenseCounters(),
					},
					MasterSlaveInfos = GenerateMasterSlaveInfos(server),
					SlaveDomainStatus = GenerateSlaveDomainStatus(server),
				},
				Hardware = new HardwareModel
				{
					Name = HardwareInfo.MachineName,
					Description = HardwareInfo.MachineDescription,
					Dns = HardwareInfo.GetComputerNameDnsFullyQualified(),
					IPAddress = ctx.Dns.GetHostIp(System.Environment.MachineName, false),
					Os = HardwareInfo.GetOsPlatform(),
					Arch = HardwareInfo.GetProcessorArchitecture(),
					Is64 = HardwareInfo.Is64,
					CpuCount = HardwareInfo.GetCpuCount(),
					Identifier = HardwareInfo.GetProcessorNameString(),
					NetFramework = HardwareInfo.GetRuntimeCliVersion(),
					Metrics = new MetricsModel
					{
						Server = new MetricsModel.ServerMetricsModel
						{
							TotalMemory = HardwareInfo.GetTotalMemory(),
							MemoryAvailable = HardwareInfo.GetAvailableMemory(),
							Uptime = AWDSpoolMonitor.SystemUptime,
							DiskFreeSpace = ctx.PerfCounters.StatsSpoolDiskFree?.Level,
							CpuLoad = Math.Round(SystemLoadManager.CurrentCpuLoad, 2, MidpointRounding.AwayFromZero),
							CpuLoadAvg = Math.Round(SystemLoadManager.AverageCpuLoad, 2, MidpointRounding.AwayFromZero),
							CpuLoadAvg5m = Math.Round(SystemLoadManager.GetCpuLoad(1), 2, MidpointRounding.AwayFromZero),
							CpuLoadAvg1h = Math.Round(SystemLoadManager.Average1hCpuLoad, 2, MidpointRounding.AwayFromZero),
							SystemLoad = Math.Round(SystemLoadManager.AverageSystemLoad, 2, MidpointRounding.AwayFromZero),
							SpoolerLoad = Math.Round(SystemLoadManager.AverageSpoolerLoad, 2, MidpointRounding.AwayFromZero),
							SqlLoad = Math.Round(SystemLoadManager.AverageSqlLoad, 2, MidpointRounding.AwayFromZero),
							LdapLoad = Math.Round(SystemLoadManager.AverageLdapLoad, 2, MidpointRounding.AwayFromZero),
							SpoolerMemory = SystemLoadManager.CurrentSpoolerMemory,
							SQLMemory = SystemLoadManager.CurrentSqlMemory,
							LDAPMemory = SystemLoadManager.CurrentLdapMemory,
                            LogLevel = SiouxLog.TraceLevel,
						},
						Service = new MetricsModel.ServiceMetricsModel
						{
							Uptime = ctx.ServiceUptime,
							CpuLoad = Math.Round(SystemLoadManager.CurrentWatchdocLoad, 2, MidpointRounding.AwayFromZero),
							CpuLoadAvg = Math.Round(SystemLoadManager.AverageWatchdocLoad, 2, MidpointRounding.AwayFromZero),
							UsedMemory = System.Environment.WorkingSet,
							SQLQueryFails = stats.FailuresCount,
							SQLQueryCount = stats.RequestsCount,
							SQLQueryFreeze = stats.FreezesCount,
							SQLQueryFreezeDuration = stats.FreezesDuration,
						}
					}
				},
				Spooler = GenerateSpooler(),
				Queues = GenerateQueues()
			};

			return packet;
		}

		/// <summary>
		/// Builds, serializes with JsonSettings and posts; without Init the packet is still built
		/// and serialized, then dropped by PublishDataLogger.
		/// </summary>
		public void PreparePacket()
		{
			// generate JSON payload

			var packet = this.GenerateTelemetyPacket();
			string json = CrystalJson.Serialize(packet, this.JsonSettings);

			// publish 

			this.PublishDataLogger(json);
		}

		/// <summary>
		/// A master reports its id, name and REST URL plus one child entry per slave known to its
		/// domain controller; Slaves is null when there is no controller. A slave reports only its
		/// primary master, or null when it has none. Any other type returns null. The casts rely on
		/// server.Type matching the runtime class; a mismatch throws InvalidCastException.
		/// </summary>
		public static MasterSlaveModel GenerateMasterSlaveInfos(WatchdocServer server)
		{
			// Master status
			// {
			//      {
			//           {id,name,url,lastconnection}
			//           {id,name,url,lastconnection}
			//           {id,name,url,lastconnection}
			//      }
			//      
			// }
			// Slave status
			// {
			//      {id, url}
			// }
			switch (server.Type)
			{
				case WatchdocServerType.Master:

					var masterServer = (MasterServer)server;
					return new MasterSlaveModel()
					{
						Id = masterServer.Id,
						Name = masterServer.Name,
						Uri = server.Context.GenerateRestServerApiUrl(),
						Slaves = masterServer.DomainController?.Slaves.ToList(slave => new MasterSlaveModel
						{
							Id = slave.Id,
							Uri = slave.Uri.ToString(),
							LastAddress = slave.LastAddress
						})
					};

				case WatchdocServerType.Slave:

					var slaveServer = (SlaveServer)server;

					var primaryMaster = slaveServer.DomainController?.PrimaryMaster;
					if (primaryMaster == null)
					{ // slave without master?
						return null;
					}

					// this slave knows its master (the one it synchronize with)
					return new MasterSlaveModel { Id = primaryMaster.Id, Name = primaryMaster.Name, Uri = primaryMaster.Uri.ToString() };

				default:
					return null;
			}
		}

		/// <summary>
		/// Returns null for non-slaves and for slaves whose primary master has no proxy. Otherwise
		/// it combines the slave's own sync timestamps and certificate serial with the proxy's
		/// attempt, error and last-seen values.
		/// </summary>
		public static DomainMembershipModel GenerateSlaveDomainStatus(WatchdocServer server)
		{
			var slave = server as SlaveServer;
			if (slave == null)
			{ // not a slave?
				return null;
			}

			var proxy = slave.SlaveDomainController.PrimaryMaster?.Proxy;
			if (proxy == null)
			{ // not joined
				return null;
			}

			return new DomainMembershipModel
			{
				State = slave.MembershipState.ToString(),
				PublicAddress = slave.PublicAddress,
				CertificateSerial = slave.ServerCertificate?.SerialNumber,
				LastAttempt = proxy.LastAttempt,
				LastError = proxy.LastError,
				LastErrorMessage = proxy.LastErrorMessage,
				LastSeen = proxy.LastSeen,
				LastConfigSync = slave.LastConfigSync,
				LastConfigUpdate = slave.LastConfigUpdate,
				LastDomainMapSync = slave.LastDomainMapSync,
				LastDomainMapEtag = slave.SlaveDomainController.DomainMapEtag,
				LastQueuesSync = slave.LastQueuesSync,

			};
		}

		/// <summary>
		/// One entry per counter from license.GetCounters. Total comes from usageManager.Counter,
		/// or 0 when that returns null; Used and Remaining come from the usage manager. For three
		/// keys Used is then overwritten with live queue counts, while Remaining keeps the usage
		/// manager's value.
		/// </summary>
		private List<LicenseCounters> GetLicenseCounters()
		{
			var license = this.Context.License;
			// No license gives an empty list rather than null, so Counters in the model is never
			// null.
			if (license == null) return new List<LicenseCounters>(0);
			var usageManager = license.UsageManager;
		
			var counters = new List<LicenseCounters>();
			foreach (var pair in license.GetCounters())
			{
				var currentCounter = new LicenseCounters
				{
					Name = pair.Key,
					Total = (usageManager.Counter(pair.Key) != null) ? usageManager.Counter(pair.Key).Value : 0,
					Used = usageManager.InUse(pair.Key),
					Remaining = usageManager.Remaining(pair.Key),
					isEmpty = pair.Value.IsEmpty,
					IsInfinite = pair.Value.IsInfinite,
					IsNonZero = pair.Value.IsNonZero
				};
				// FIL takes the remote queue count, FIM the NetMon count and FIR the job queue
				// count.
				switch (pair.Key)
				{
					case "FIL":
						currentCounter.Used = Context.RemoteQueueCount;
						break;
					case "FIM":
						currentCounter.Used = Context.NetMonQueueCount;
						break;
					case "FIR":
						currentCounter.Used = Context.JobQueueCount;
						break;
				}

				counters.Add(currentCounter);
			}

			return counters;
		}

		/// <summary>
		/// Yields at most two entries: the general license error from GetLicenseError, then at most
		/// one remote-token entry. The token checks run only when the license has a non-zero
		/// counter for that integration and HasSopQueues finds matching queues.
		/// </summary>
		private IEnumerable<ErrorModel> GetLicenseErrors()
		{
			var licenseError = this.GetLicenseError();
			if (licenseError != null)
			{
				yield return licenseError;
			}

			// The null-conditional with != true stops the iteration both for a missing license and
			// for a counter that is zero or absent, where default(LicenseCounter) stands in.
			if (Context.License?.GetCounter("WesRicohNX", default(LicenseCounter)).IsNonZero != true) yield break;

			if (!RicohSopHelper.HasSopQueues(Context)) yield break;

			var now = DateTime.Now;
			var tokenValidity = RicohSopHelper.RemoteTokenValidity;
            var language = Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(Context.DefaultCultureCode);

			// Validity at or before now yields an Error; within 30 days yields a Warning carrying
			// the expiry as yyyy-MM-dd HH:mm:ss. E.g. 10 days left gives the Warning, 31 days
			// gives nothing. A null language pack falls back to the English text.
			if (tokenValidity - now <= TimeSpan.Zero)
			{
				yield return new ErrorModel
				{
					Id = @"RicohWebApi",
					Type = ErrorModel.ErrorTypes.License,
					Message = language?.GetMessage("whiteboard/alert/ricohtokenexpired") ?? "Your Ricoh WEB API token has expired",
					ErrorSeverity = ErrorSeverity.Error
				};
			}

			else if (tokenValidity - now <= TimeSpan.FromDays(30))
			{
				yield return new ErrorModel
				{
					Id = @"RicohWebApi",
					Type = ErrorModel.ErrorTypes.License,
					Message = string.Format(
						CultureInfo.InvariantCulture,
                        language?.GetMessage("whiteboard/alert/ricohtokenexpiressoon") ?? "Your Ricoh WEB API token expires soon ! Expiration date is: {0}",
						tokenValidity.ToString(@"yyyy-MM-dd HH:mm:ss")),
					ErrorSeverity = ErrorSeverity.Warning
				};
			}
		}

		/// <summary>
		/// Tests in order and returns the first match: no license (Critical), valid but expiring
		/// soon (Warning), expired (Critical), empty serial (Error with the license message), any
		/// other error message (Critical), else null. Because of this order, a valid license that
		/// is expiring soon reports only the Warning, even if it carries an error message.
		/// </summary>
		private ErrorModel GetLicenseError()
		{
			var license = Context.License;
			if (license == null)
				return new ErrorModel
				{
					Id = @"LICENCE",
					Type = ErrorModel.ErrorTypes.License,
					Message = @"There is no license defined",
					ErrorSeverity = ErrorSeverity.Critical
				};

			if (license.IsValid && license.WillExpireSoon)
				return new ErrorModel
				{
					Id = @"LICENCE",
					Type = ErrorModel.ErrorTypes.License,
					Message = string.Format(@"Your license will expire soon! Expiration date is: {0:yyyy-MM-dd HH:mm:ss}", license.ExpirationDate),
					ErrorSeverity = ErrorSeverity.Warning
				};

			if (license.IsExpired)
				return new ErrorModel
				{
					Id = @"LICENCE",
					Type = ErrorModel.ErrorTypes.License,
					Message = "Your license has expired",
					ErrorSeverity = ErrorSeverity.Critical
				};


			if (string.IsNullOrEmpty(license.SerialNumber))
				return new ErrorModel
				{
					Id = @"LICENCE",
					Type = ErrorModel.ErrorTypes.License,
					Message = license.ErrorMessage,
					ErrorSeverity = ErrorSeverity.Error
				};

			if (!string.IsNullOrEmpty(license.ErrorMessage))
				return new ErrorModel
				{
					Id = @"LICENCE",
					Type = ErrorModel.ErrorTypes.License,
					Message = license.ErrorMessage,
					ErrorSeverity = ErrorSeverity.Critical
				};

			return null;
		}


		/// <summary>
		/// Selects five queue types. A remote queue adds its own model plus one per printer behind
		/// it; UniversalChildren are added only when m_sendVirutalQueues is set; every other
		/// selected queue adds one model. The list capacity is just a starting size, since a remote
		/// queue with 3 printers yields 4 entries.
		/// </summary>
		internal List<QueueModel> GenerateQueues()
		{
			var list = Context.SelectPrinterQueues<PrinterQueue>(q => q.Type == QueueType.Netpod || q.Type == QueueType.Remote || q.Type == QueueType.Universal || q.Type == QueueType.NetMon|| q.Type == QueueType.UniversalChildren, false);
			var queues = new List<QueueModel>(list.Count);
			foreach (var queue in list)
			{
				if (queue.Type == QueueType.Remote)
				{ // Filiales becomes Children from WatchDoc
					queues.Add(GenerateQueueModel(queue));
					queues.AddRange(GenerateQueuesFromRemote(queue));
				}
				else if (queue.Type == QueueType.UniversalChildren)
				{
					if (this.m_sendVirutalQueues)
					{ // Universal become Virtual
						queues.Add(GenerateQueueModel(queue));
					}

				}
				else
				{
					queues.Add(GenerateQueueModel(queue));
				}
			}

			return queues;
		}

		/// <summary>
		/// Returns null when there is no spooler or no HTTP server. Queues keeps only spooler
		/// entries whose QueueId still resolves in the context, while NbQueues counts all entries,
		/// so NbQueues can exceed Queues.Count.
		/// </summary>
		internal SpoolerModel GenerateSpooler()
		{
			var spooler = Context.Spooler;
			if (spooler == null) return null;
			var srv = Context.HttpServer;
			if (srv == null) return null;

			var model = new SpoolerModel
			{
				NbQueues = spooler.Queues.Count, 
				SrvHostName = srv.ServerName,
				SrvPort = srv.PrimaryEndPoint.PublicPort, 
				Secure = srv.PrimaryEndPoint.Secure,
				Queues = spooler.Queues.Where(kvp => Context.GetQueue(kvp.Value.QueueId, false) != null).ToList(kvp => new SpoolerQueueModel
				{
					QueueId = kvp.Value.QueueId, 
					Status = kvp.Value.Status, 
					QueueHostName = kvp.Value.Config.PrinterAddress
				})
			};
			return model;
		}


		/// <summary>
		/// One model per printer of a remote queue. Brand, colour, duplex and large flags, driver
		/// version and port come from the printer's element under spool/printers in the queue
		/// config. Other fields come from the printer or from the parent queue's group, tags and
		/// address. Status monitor, netpod and supply fields are fixed empty values, and ErrorDate
		/// is the generation time.
		/// </summary>
		internal List<QueueModel> GenerateQueuesFromRemote(PrinterQueue queue)
		{
			// get current language for message translation
			var language = Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(Context.DefaultCultureCode);

			var s = new List<QueueModel>(queue.Printers.Count);

			foreach (var printer in queue.Printers)
			{
				// The printer name is quoted through ToXPathLiteral, so a name containing quotes
				// still forms a valid predicate.
				XmlNode node = queue.ConfigNode.SelectSingleNode(@"spool/printers/printer[@name=" + ToXPathLiteral(printer.Name) + @"]");
				s.Add(new QueueModel
				{
					Id = printer.Id,
					Name = printer.Name,
					Brand = node.GetAttribute("brand"),
					Type = QueueType.Remote,
					Status = printer.Status,
					StatusMsg = printer.GetStatusMessage(language),
					ErrorMsg = printer.GetExtendedErrorMessage(language),
					ErrorDate = DateTime.Now,
					Comment = printer.Description,
					GeoSite = null,
					Location = printer.Location,
					Locations = printer.Location,
					Tags = queue.Tags,
					GroupId = queue.GroupId,
					GroupName = CleanWmlFromXmlQueueGroup(queue.Group?.Name),
					GroupDescription = CleanWmlFromXmlQueueGroup(queue.Group?.Description),
					GroupGeoSite = queue.Group?.GeoSite,
					Guid = queue.ItemGUID,
					Identicode = queue.Identicode,
					IPAddress = queue.GetCurrentIPAddress(),
					Serial = null,
					IsColor = node.GetAttributeBool("color"),
					IsDuplex = node.GetAttributeBool("duplex"),
					IsLarge = node.GetAttributeBool("large"),
					Kind = queue.Kind,
					Model = printer.Model,
					MACAddress = null,
					PrinterName = printer.Name,
					JobsPending = 0,
					IsVirtual = false,
					HasStatus = false,
					SnmpEnabled = null,
					SnmpStatus = null,
					SNMPAlerts = Array.Empty<SnmpAlertModel>(),
					IsEnabled = true,
					IsPaused = false,
					DisableReason = QueueDisabledReason.None,
					HasNetPod = false,
					Netpod = null,
					HasSupplies = false,
					Supply = Array.Empty<SupplyModel>(),
					InstallDate = DateTime.MinValue,
					LastUpdate = DateTime.MinValue,
					Driver = printer.Driver,
					DriverVersion = node.GetAttribute("version"),
					Port = node.GetAttribute("port"),
					Generation = 0
				});
			}

			return s;
		}

		/// <summary>
		/// XPath 1.0 literals cannot escape quotes. Null becomes an empty literal; a value without
		/// an apostrophe is single-quoted; one with an apostrophe but no double quote is
		/// double-quoted. Otherwise concat joins single-quoted pieces, with each apostrophe as a
		/// double-quoted piece: a'b"c becomes concat('a', "'", 'b"c').
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			if (value == null) return "''";
			if (value.IndexOf('\'') < 0) return "'" + value + "'";
			if (value.IndexOf('"') < 0) return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		/// <summary>
		/// Netpod last-seen: with a handler, its LastAction if set; without one, the last known
		/// action date, else the last register date. Any unset value leaves the current time.
		/// </summary>
		internal QueueModel GenerateQueueModel(PrinterQueue queue)
		{
			WesDeviceSessionHandler handler = null;
			// A handler is requested only when the queue supports one; otherwise it stays null and
			// the netpod fields use the values stored on the queue.
			if (queue.SupportsDeviceSessionHandler)
				queue.TryGetDeviceSessionHandler(out handler, false);
			var netpodLastSeen = DateTime.Now;
			if (queue.IsNetPodEnabled)
			{
				if (handler != null)
				{
					if (handler.LastAction != DateTime.MinValue)
						netpodLastSeen = handler.LastAction;
				}
				else if (queue.NetPodLastKnownActionDate == DateTime.MinValue)
				{
					if (queue.NetPodLastKnownRegisterDate != DateTime.MinValue)
						netpodLastSeen = queue.NetPodLastKnownRegisterDate;
				}
				else
					netpodLastSeen = queue.NetPodLastKnownActionDate;
			}

			// ErrorDate is the remote queue's LastSeen for remote queues and the current time for
			// every other type.
			var queueLastSeen = DateTime.Now;

			if (queue.Type == QueueType.Remote)
				queueLastSeen = ((RemoteQueue)queue).LastSeen;

			// Fallback chain: install date from assets/install-date or MinValue, then the
			// item-modified attribute or that install date, then item-modified-utc or lastUpdate
			// converted to UTC. With only an install date, LastUpdate equals it and LastUpdateUtc
			// is its UTC conversion.
			var installDate = queue.ConfigNode.GetDate("assets/install-date", DateTime.MinValue);
			var lastUpdate = queue.ConfigNode.Node
				.GetAttributeDate("item-modified", installDate);
			var lastUpdateUtc = queue.ConfigNode.Node
				.GetAttributeDate("item-modified-utc", lastUpdate.ToUniversalTime());

            // get current language for message translation
            var language = Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(Context.DefaultCultureCode);

            // Location prefers the geo-site name over the queue's own location. JobsPending adds
            // blocked and to-print jobs. SNMP fields stay null or empty unless HasStatus is set
            // and a status monitor exists. Netpod is null when netpod is disabled; its id and IP
            // come from the live handler when present. Supply is null here when the queue has no
            // supplies, whereas remote-printer models use an empty array.
            return new QueueModel
			{
				Id = queue.Id,
				Name = queue.Name,
				Brand = queue.Brand,
				Type = queue.Type,
				Status = queue.Status,
				StatusMsg = queue.GetStatusMessage(language),
				ErrorMsg = queue.GetExtendedErrorMessage(language),
				ErrorDate = queueLastSeen,
				Comment = queue.Description,
				GeoSite = queue.GeoSiteId,
				Location = queue.GeoSite?.Name ?? queue.Location,
				Locations = queue.Locations,
				Tags = queue.Tags,
				GroupId = queue.GroupId,
				GroupName = CleanWmlFromXmlQueueGroup(queue.Group?.Name),
				GroupDescription = CleanWmlFromXmlQueueGroup(queue.Group?.Description),
				GroupGeoSite = queue.Group?.GeoSite,
				Guid = queue.ItemGUID,
				Identicode = queue.Identicode,
				IPAddress = queue.GetCurrentIPAddress(),
				Serial = queue.ConfigNode.GetString("assets/serial"),
				IsColor = queue.IsColorCapable,
				IsDuplex = queue.IsDuplexCapable,
				IsLarge = queue.IsLargeCapable,
				Kind = queue.Kind,
				Model = queue.Model,
				MACAddress = queue.ConfigNode.GetString("assets/mac-address"),
				PrinterName = queue.ConfigNode.GetString("assets/printer-name"),
				JobsPending = queue.JobsBlocked + queue.JobsToPrint,
				IsVirtual = queue.IsVirtualQueue,
				HasStatus = queue.HasStatus,
				SnmpEnabled = queue.HasStatus ? queue.StatusMonitor?.IsRunning : null,
				SnmpStatus = queue.HasStatus ? queue.StatusMonitor?.CurrentStatus : null,
				SNMPAlerts = queue.HasStatus && queue.StatusMonitor != null ? queue.StatusMonitor.OutputStatus(language) : Array.Empty<SnmpAlertModel>(),
				IsEnabled = queue.IsEnabled,
				IsPaused = queue.IsPaused,
				DisableReason = queue.DisabledReason,
				HasNetPod = queue.IsNetPodEnabled,
				Netpod = queue.IsNetPodEnabled ? new NetPodModel
				{
					Id = handler != null ? handler.NetPodId : queue.NetPodBoxId,
					ProfileId = queue.NetPodProfileId,
					IPAddress = handler != null ? handler.IpAddress : queue.NetPodLastKnownIpAddress,
					LastSeen = netpodLastSeen,
					State = handler?.State ?? WesDeviceSessionState.Unknown,
				} : null,
				HasSupplies = queue.HasSupplies,
				Supply = queue.HasSupplies ?
					queue.GetSuppliesInfo(queue.ServerId, queue.Id, queue.GroupId).ToList<SupplyModel>() : null,
				InstallDate = installDate,
				LastUpdate = lastUpdate,
				LastUpdateUtc = lastUpdateUtc,
				Driver = queue.Driver,
				DriverVersion = queue.ConfigNode.GetString("assets/driver-version"),
				Port = queue.ConfigNode.GetString("assets/port"),
                Generation = queue.ItemVersion
            };
		}

		/// <summary>
		/// Null or empty input yields an empty string, so group names and descriptions are never
		/// null in the models. A value wrapped as $WML{key} loses its first five characters and
		/// last one, then is translated through the default-culture language pack; $WML{group/x}
		/// becomes the message for group/x. Other values pass through unchanged.
		/// </summary>
		private string CleanWmlFromXmlQueueGroup(string value)
		{
			if (string.IsNullOrEmpty(value)) return string.Empty;
			if (value.StartsWith("$WML{", StringComparison.Ordinal) && value.EndsWith("}", StringComparison.Ordinal))
			{
				// get current language for message translation
				var language = Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(Context.DefaultCultureCode);
				// Remove $WML{
				value = value.Remove(0, 5);
				// Remove }
				value = value.Remove(value.Length - 1);
				// Translate
				value = language.GetMessage(value);
			}
			return value;
		}

		/// <summary>
		/// Flattens the per-directory checks lazily; they run only when ListAllErrors is
		/// enumerated.
		/// </summary>
		private IEnumerable<ErrorModel> GetUserDirectoriesErrors()
		{
			// check for the status of each directory (that is not disabled!)

			return this.Context.Directories.EnumDirectories().SelectMany(directory => GetUserDirectoryErrors(directory));
		}

		/// <summary>
		/// Per directory, yields at most one breaker entry (tripped is Critical, orange load is
		/// Warning), then independent failure-ratio, freeze-ratio and missing-alias warnings, so at
		/// most four entries.
		/// </summary>
		private static IEnumerable<ErrorModel> GetUserDirectoryErrors(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// circuit breaker status (FAILED)

			if (directory.HasBreaker)
			{
				var breaker = directory.Breaker;

				if (breaker.IsFailed)
				{
					yield return new ErrorModel
					{
						Id = directory.Id,
						Type = ErrorModel.ErrorTypes.Directory,
						Message = "The Circuit Breaker for User Directory " + directory.Id + " is tripped. Reason: " + breaker.Status.ToString(),
						ErrorSeverity = ErrorSeverity.Critical
					};
				}
				else if (breaker.Load == CircuitBreakerLoad.Orange)
				{
					yield return new ErrorModel
					{
						Id = directory.Id,
						Type = ErrorModel.ErrorTypes.Directory,
						Message = "The Circuit Breaker for User Directory " + directory.Id + " is near its limit.",
						ErrorSeverity = ErrorSeverity.Warning
					};
				}
			}

			long reqs = directory.RequestsCount;
			long freeze = directory.FreezesCount;
			long failure = directory.FailuresCount;

			// Needs more than one request and at least half of them failed: 2 of 4 triggers, 1 of
			// 3 does not. Multiplying instead of dividing avoids rounding.
			if (reqs > 1 && failure * 2 >= reqs)
			{
				yield return new ErrorModel
				{
					Id = directory.Id,
					Type = ErrorModel.ErrorTypes.Directory,
					Message = $"A high number of requests to User Directory {directory.Id} have failed! ({failure} / {reqs})",
					ErrorSeverity = ErrorSeverity.Warning
				};
			}

			// Needs at least 10 requests with a third or more frozen: 4 of 12 triggers (12 ≥ 12),
			// 3 of 10 does not (9 < 10).
			if (reqs >= 10 && freeze * 3 >= reqs)
			{
				yield return new ErrorModel
				{
					Id = directory.Id,
					Type = ErrorModel.ErrorTypes.Directory,
					Message = $"A high number of requests to User Directory {directory.Id} are slower than usual! ({freeze} / {reqs})",
					ErrorSeverity = ErrorSeverity.Warning
				};
			}

			// target directory dependency
			if (!String.IsNullOrEmpty(directory.AliasedDirectory))
			{
				// Reported when the aliased directory id no longer resolves through the
				// directory's manager.
				if (directory.Manager.GetDirectory(directory.AliasedDirectory, false) == null)
				{
					yield return new ErrorModel
					{
						Id = directory.Id,
						Type = ErrorModel.ErrorTypes.Directory,
						Message = @"User Directory " + directory.Id + @" is referencing target directory " + directory.AliasedDirectory + @" that does not exist anymore!",
						ErrorSeverity = ErrorSeverity.Warning
					};
				}
			}
		}

		/// <summary>
		/// Disabled storage yields a single Information entry and ends the checks. Otherwise: not
		/// ready gives Critical with the last error message; replication with a non-empty last
		/// error gives Warning; a known schema at or below Version41 gives Information. Not-ready
		/// does not stop the later checks.
		/// </summary>
		private IEnumerable<ErrorModel> GenerateSqlErrors()
		{
			// Statistics
			if (!Context.Statistics.IsEnabled)
			{
				yield return new ErrorModel
				{
					Id = "STORAGE",
					Type = ErrorModel.ErrorTypes.SQL,
					Message = "SQL storage is disabled",
					ErrorSeverity = ErrorSeverity.Information
				};
				yield break;
			}

			if (!Context.Statistics.IsReady)
			{
				yield return new ErrorModel
				{
					Id = "STATS",
					Type = ErrorModel.ErrorTypes.SQL,
					Message = Context.Statistics.LastErrorMessage,
					ErrorSeverity = ErrorSeverity.Critical
				};
			}

			// Replication
			if (Context.Statistics.IsDataReplicationEnabled)
			{
				string lastError = Context.Statistics.LastDataReplicationError;
				if (!string.IsNullOrEmpty(lastError))
				{
					yield return new ErrorModel
					{
						Id = "REPLICATION",
						Type = ErrorModel.ErrorTypes.SQL,
						Message = lastError,
						ErrorSeverity = ErrorSeverity.Warning
					};
				}
			}

			// Schema
			var dbVersion = Context.Statistics.DatabaseVersion;
			// Invalid is excluded because it means no version is known. Any known version up to v41
			// is reported.
			if (dbVersion > StatDbVersion.Invalid && dbVersion <= StatDbVersion.Version41)
			{
				yield return new ErrorModel
				{
					Id = "SCHEMA",
					Type = ErrorModel.ErrorTypes.SQL,
					Message = "The Database Schema version is not up to date (" + Context.Statistics.DatabaseVersion + ")",
					ErrorSeverity = ErrorSeverity.Information
				};
			}
		}

		/// <summary>
		/// Null JsonDbQueues means disabled: one Warning and stop, so LastError is read only when
		/// the queues object exists.
		/// </summary>
		private IEnumerable<ErrorModel> GenerateJsonDbErrors()
		{
			// JsonDb
			if (Context.JsonDbQueues == null)
			{
				yield return new ErrorModel
				{
					Id = "JSONDB",
					Type = ErrorModel.ErrorTypes.JSONDb,
					Message = @"JSONDb is disabled",
					ErrorSeverity = ErrorSeverity.Warning
				};
				yield break;
			}

			if (!Context.StatusFlags.JsonDbIsOnline)
			{
				yield return new ErrorModel
				{
					Id = "JSONDB",
					Type = ErrorModel.ErrorTypes.JSONDb,
					Message = Context.JsonDbQueues.LastError,
					ErrorSeverity = ErrorSeverity.Warning
				};
			}
		}

		/// <summary>
		/// Warns when MatchEncryptedString finds the stored maintenance password equal to the
		/// default literal. For a slave, once an attempt to reach its master has been made, time
		/// since the last success is measured. When no success is recorded, service start is used
		/// instead. Over 4 hours this yields MASTER_UNREACHABLE: over 30 days Critical, over 7
		/// Error, over 1 Warning, else Information. 5 hours gives Information; 3 days gives
		/// Warning.
		/// </summary>
		private IEnumerable<ErrorModel> GenerateConfigErrors()
		{
			// Passwords
			if (Context.ConfigGeneral.MatchEncryptedString(Context.SecureConfig, @"maintenance-password", @"changeme"))
			{
				yield return new ErrorModel
				{
					Id = @"DEFAULT_PASSWORD",
					Type = ErrorModel.ErrorTypes.Config,
					Message = @"This server uses the default maintenance password",
					ErrorSeverity = ErrorSeverity.Warning
				};
			}

			// MASTER_UNREACHABLE: Master config unavailable
			var slave = Context.Server as SlaveServer;
			if (slave != null)
			{
				var proxy = slave.SlaveDomainController?.PrimaryMaster?.Proxy;
				// A missing proxy or no attempt yet yields MinValue, which skips the reachability
				// check entirely.
				var lastAttempt = proxy?.LastAttempt ?? DateTime.MinValue;
				if (lastAttempt != DateTime.MinValue)
				{
					var lastSeen = proxy?.LastSeen ?? DateTime.MinValue;
					var elapsed = DateTime.Now - (lastSeen != DateTime.MinValue ? lastSeen : this.Context.ServiceStartedAt);
					if (elapsed.TotalHours > 4)
					{ // no master for more than 4 hours ?

						yield return new ErrorModel
						{
							Id = @"MASTER_UNREACHABLE",
							Type = ErrorModel.ErrorTypes.Config,
							Message = $"This server is not able to reach the Master server (last attempt {lastAttempt:O}, {(lastSeen != DateTime.MinValue ? $"last success: {lastSeen:O}" : "no success since startup")})",
							ErrorSeverity = elapsed.TotalDays > 30 ? ErrorSeverity.Critical : elapsed.TotalDays > 7 ? ErrorSeverity.Error : elapsed.TotalDays > 1 ? ErrorSeverity.Warning : ErrorSeverity.Information
						};
					}
				}
			}
		}

		/// <summary>
		/// Chains the five sources in a fixed order: license, directories, SQL, JSONDb, config. The
		/// result is lazy, so every enumeration reruns each check; GenerateTelemetyPacket
		/// materializes it once per packet.
		/// </summary>
		public IEnumerable<ErrorModel> ListAllErrors()
		{
			foreach (var item in this.GetLicenseErrors())
			{
				yield return item;
			}
			foreach (var item in this.GetUserDirectoriesErrors())
			{
				yield return item;
			}
			foreach (var item in this.GenerateSqlErrors())
			{
				yield return item;
			}
			foreach (var item in this.GenerateJsonDbErrors())
			{
				yield return item;
			}
			foreach (var item in this.GenerateConfigErrors())
			{
				yield return item;
			}
		}

		public void UpdateInfo(long sessionId, string xml)
		{
		}

	}

}
