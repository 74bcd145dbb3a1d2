using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Tests.Monitoring;
using Renvolia.Tests.Monitoring.Vendors;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	public class NetworkScanTests
	{
		[Fact]
		public async Task A_Network_Scan_Of_A_Site_Subnet_Finds_The_Printer_That_Answers_Snmp_With_The_Default_Community()
		{
			// a printer at 127.0.0.1 that answers the Printer MIB (RFC 3805) with the default community
			var root = SnmpWalkTests.WriteWalk(
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.1.1.0"), "Laser 4000"),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.25.3.5.1.1.1"), 3),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"), 12345));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					// built as NetworkScanService builds its scanner, the network being the fake one
					var printerDb = MemoryPrinterDb.CreateDefault();
					var scanner = new ScanExpertSystem(4, new IoManagerStore(TaskScheduler.Default, new IoStateStore(printerDb), network), printerDb, RulesHelpers.GetDefaultRules(), CancellationToken.None);
					var finished = new TaskCompletionSource<string>();

					// the site's subnet, as ScanOwnNetwork reads it from the server's GeoSite
					var subnet = new Subnet(new[] { new IpRange(null, "127.0.0.0/30", new RangeOptions { GeoSite = "site" }) }, null);
					await scanner.StartScanningAsync(subnet, (ip, values, rangeId) => Task.CompletedTask, null, false, error => { finished.TrySetResult(error); return Task.CompletedTask; });

					Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(60))));
					Assert.Null(await finished.Task);
					var map = await scanner.PendingScan;
					Assert.Equal(AddressStatus.printer, map.GetIpStatus(IPAddress.Loopback));
					Assert.Equal(AddressStatus.none, map.GetIpStatus(IPAddress.Parse("127.0.0.2")));
					Assert.Equal(ScannerStatus.Idle, scanner.Status);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		/// <summary>Starts a printer discovery on the running server as its PnP console does (on the server itself, over the given range), and gives its logs once it ends</summary>
		private static List<(int Type, string Message)> Discover(ServerProcess server, string range)
		{
			var http = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/api/2.0/pnp/discoverprinter?user=tests");
			http.Method = "POST";
			http.ContentType = "application/json";
			http.Headers[HttpRequestHeader.Authorization] = Supervision;
			var body = Encoding.UTF8.GetBytes("{ \"Servers\": [ { \"Id\": \"LOCAL\" } ], \"Ranges\": [ \"" + range + "\" ] }");
			using (var request = http.GetRequestStream()) request.Write(body, 0, body.Length);
			string operation;
			using (var response = (HttpWebResponse) http.GetResponse()) operation = Read(response).Get<string>("operationId");
			for (int i = 0; i < 240; i++)
			{
				var poll = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/api/1.0/pnp/get-status-logs?operationId={operation}");
				poll.Headers[HttpRequestHeader.Authorization] = Supervision;
				using (var response = (HttpWebResponse) poll.GetResponse())
				{
					var status = Read(response);
					if (status.Get<int?>("StepId") == 4) return status.GetArray("Logs").Select(log => (log.AsObject().Get<int>("MessageTypeId"), log.AsObject().Get<string>("Message"))).ToList();
				}
				Thread.Sleep(500);
			}
			throw new TimeoutException("the discovery did not end");
		}

		[Fact]
		public async Task The_Queue_Installers_Client_Is_Let_Into_The_Api_Of_Another_Server()
		{
			Config.LoadEmpty(); // the calling server, on its default settings
			try
			{
				using (var server = new ServerProcess())
				using (var client = new WatchdocContext().QueueInstallerService.CreateWebClient($"http://127.0.0.1:{server.PlainPort}"))
				{
					Assert.True((await client.GetJsonAsync("/api/2.0/pnp/ping", CancellationToken.None)).Response.IsSuccessStatusCode);
				}
			}
			finally
			{
				Config.Unload();
			}
		}

		// the account of the REST API's supervision, with the password that the server's code holds
		private static readonly string Supervision = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("SUPERVISION_ADMIN:<SUPERVISION_ADMIN_PASSWORD>"));

		private static JsonObject Read(HttpWebResponse response)
		{
			using (var reader = new StreamReader(response.GetResponseStream()!)) return CrystalJson.ParseObject(reader.ReadToEnd());
		}

		[Fact]
		public void The_Running_Servers_Discovery_Maps_The_Hp_And_Lexmark_Printers_Of_A_Subnet_Passes_A_Printer_Without_Model_And_Ends_On_A_Wrong_Range()
		{
			// three printers that answer SNMP on a loopback subnet of their own: an HP, a Lexmark, and a printer made by HP that gives no model
			var subnet = $"127.{new Random().Next(1, 255)}.{new Random().Next(0, 256)}.";
			var hp = HpLexmarkKmEpsonTests.Printer("1.3.6.1.4.1.11.2.3.9.1", "HP ETHERNET MULTI-ENVIRONMENT", "CNB1234567", 740);
			hp.AddRange(HpLexmarkKmEpsonTests.HpSystemId("HP LaserJet M507", "CNB1234567"));
			var lexmark = HpLexmarkKmEpsonTests.Printer("1.3.6.1.4.1.641.2", "Lexmark CX725", "7531ABC", 4000);
			lexmark.AddRange(HpLexmarkKmEpsonTests.LexmarkDevice("Lexmark CX725", "7531ABC"));
			var noModel = new[] { new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.1.2.0"), SnmpType.objectOid, Oid.FromOid("1.3.6.1.4.1.11.2.3.9.1").Raw), SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"), 77) };
			var roots = new[] { hp.ToArray(), lexmark.ToArray(), noModel }.Select(walk => SnmpWalkTests.WriteWalk(walk.OrderBy(block => block.Oid).ToArray())).ToList();
			var agents = roots.Select((root, i) => new SnmpAgent(IPAddress.Parse(subnet + (i + 1)), Path.Combine(root, "127.0.0.1", FakeNetwork.WalkFile))).ToList();

			// the operations and their logs in the statistics' tables, in a database of their own
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var database = "scan_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			SqlProxy Proxy(string name) => new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, name, (string) settings["Username"], (string) settings["Password"]);
			Proxy((string) settings["Database"]).ExecuteNonQuery(Proxy((string) settings["Database"]).CreateRawQuery("CREATE DATABASE " + database));
			try
			{
				Proxy(database).ExecuteNonQuery(Proxy(database).CreateRawQuery(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ServerProcess.ShippedConfig())), "Statistics", "stats.pgsql.sql"))));
				using (var server = new ServerProcess(config =>
				{
					config.SelectSingleNode("config/stats/stats-enabled").InnerText = "true";
					config.SelectSingleNode("config/stats/stats-config/statssql/database").InnerText = database;
					config.SelectSingleNode("config/stats/stats-config/statssql/password").InnerText = (string) settings["Password"];
				}))
				{
					var logs = Discover(server, subnet + "0/30");
					Assert.Contains((4, $"Printer found [Address:'{subnet}1' Model:'laserjet m507'] - Target install: 'LOCAL'."), logs);
					Assert.Contains((4, $"Printer found [Address:'{subnet}2' Model:'cx725'] - Target install: 'LOCAL'."), logs);
					Assert.DoesNotContain(logs, log => log.Message.Contains(subnet + "3"));
					Assert.Contains((4, "PRINTER DISCOVERY COMPLETED SUCCESSFULLY."), logs);

					// a range that is no subnet ends the discovery with the reason, and the server goes on
					var wrong = Discover(server, "hall");
					Assert.Contains((5, "Could not construct ip ranges from subnets 'hall'. Error was: 'Invalid IP range 'hall''"), wrong);
					server.Stop();
				}
			}
			finally
			{
				agents.ForEach(agent => agent.Dispose());
				roots.ForEach(root => Directory.Delete(root, true));
				Proxy((string) settings["Database"]).ExecuteNonQuery(Proxy((string) settings["Database"]).CreateRawQuery("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)"));
			}
		}
	}
}
