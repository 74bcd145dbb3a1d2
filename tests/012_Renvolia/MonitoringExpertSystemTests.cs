/*
 * Drives the monitoring expert system end to end against a FakeNetwork that serves an SNMP walk
 * from a temporary directory, with an in-memory printer database. Hosts come from a scan
 * registration, from the database at start-up or from a subnet mapping; the heartbeat then
 * monitors them, and the tests read the DeviceSnapshot it produces. Monitored polls a host's
 * values until a monitoring.tasks.executed item appears, and Monitor wraps registration and that
 * wait. Each test deletes its walk directory in a finally block once the using blocks have
 * disposed the network, store and system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using NodaTime;
using Xunit;

namespace Renvolia.Tests.Monitoring
{
	public class MonitoringExpertSystemTests
	{
		// Printer MIB (RFC 3805): the serial number of the printer, its first supply and its alert table
		private static readonly Oid Serial = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
		private static readonly Oid Supplies = Oid.FromOid("1.3.6.1.2.1.43.11.1.1");
		private static readonly Oid Alerts = Oid.FromOid("1.3.6.1.2.1.43.18.1.1");

		/// <summary>
		/// All values are sure values for loopback, and the serial matches the SN-1 that the walk
		/// returns.
		/// </summary>
		private static DetectedHostValues Detected()
		{
			var values = new DetectedHostValues();
			values["ip"] = DetectedValue.MakeSureValue("127.0.0.1");
			values["result_vendor"] = DetectedValue.MakeSureValue("Generic");
			values["result_oem"] = DetectedValue.MakeSureValue("Generic");
			values["result_model"] = DetectedValue.MakeSureValue("Laser 4000");
			values["result_serial"] = DetectedValue.MakeSureValue("SN-1");
			return values;
		}

		/// <summary>
		/// The alert rows are merged in and the whole list is sorted by OID, so the walk's rows
		/// come in ascending OID order whatever order the caller gives.
		/// </summary>
		private static string WriteWalk(params SnmpDataBlock[] alert)
		{
			return SnmpWalkTests.WriteWalk(new[]
			{
				SnmpDataBlock.CreateString(Serial, "SN-1"),
				SnmpDataBlock.CreateInteger(Supplies.Add(2).Add(1).Add(1), 1), // marker
				SnmpDataBlock.CreateInteger(Supplies.Add(5).Add(1).Add(1), 3), // toner
				SnmpDataBlock.CreateString(Supplies.Add(6).Add(1).Add(1), "Black Toner"),
				SnmpDataBlock.CreateInteger(Supplies.Add(7).Add(1).Add(1), 19), // percent
				SnmpDataBlock.CreateInteger(Supplies.Add(8).Add(1).Add(1), 100),
				SnmpDataBlock.CreateInteger(Supplies.Add(9).Add(1).Add(1), 5),
			}.Concat(alert).OrderBy(block => block.Oid).ToArray());
		}

		/// <summary>Waits for the heartbeat to monitor the host once</summary>
		private static async Task<DeviceSnapshot> Monitored(MonitoredHost host)
		{
			// Polls every 50 ms for at most 200 rounds, about 10 seconds; if the item never
			// appears the loop just ends and the supply assertion below fails.
			for (int i = 0; i < 200 && !host.GetValues().Items.ContainsKey("monitoring.tasks.executed"); i++)
			{
				await Task.Delay(50);
			}
			var snapshot = await host.CurrentValues;
			// Every walk here has exactly one supply, so Single checks both that the supplies were
			// read and that there is neither none nor several.
			Assert.Equal("Black Toner", snapshot.Supplies.Single().Description);
			return snapshot;
		}

		/// <summary>Registers the host found by a scan, lets the heartbeat monitor it once from the walk and gives what it read</summary>
		private static async Task<DeviceSnapshot> Monitor(params SnmpDataBlock[] alert)
		{
			var root = WriteWalk(alert);
			try
			{
				var db = MemoryPrinterDb.CreateDefault();
				using (var network = new FakeNetwork(new[] { root }))
				using (var store = new IoManagerStore(TaskScheduler.Default, new IoStateStore(db), network))
				using (var system = new MonitoringExpertSystem(store, db, RulesHelpers.GetDefaultRules(), CancellationToken.None))
				{
					// With autoRun false the registration does not run the host itself; the
					// monitoring comes from the heartbeat, which Monitored waits for.
					var (host, added) = await system.RegisterHostAsync(Detected(), fromScan: true, autoRun: false);

					Assert.True(added);
					Assert.True(db.Hosts.ContainsKey(host.Id));
					return await Monitored(host);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task A_Host_Registered_From_A_Scan_Is_Monitored_And_Its_Alert_Raised()
		{
			var snapshot = await Monitor(
				SnmpDataBlock.CreateInteger(Alerts.Add(2).Add(1).Add(1), 3), // critical
				SnmpDataBlock.CreateInteger(Alerts.Add(4).Add(1).Add(1), 8), // input
				SnmpDataBlock.CreateInteger(Alerts.Add(7).Add(1).Add(1), 8), // jam
				SnmpDataBlock.CreateString(Alerts.Add(8).Add(1).Add(1), "Paper jam"));

			// The rows at index 1.1 make one critical alert on the input group with the jam code,
			// and its description is read back.
			Assert.Equal("Paper jam", snapshot.Alerts.Single().Description);
		}

		[Fact]
		public async Task A_Host_Found_Offline_By_The_Heartbeat_Is_Monitored_Again_Once_Back_Online()
		{
			var root = WriteWalk();
			try
			{
				var db = MemoryPrinterDb.CreateDefault();
				using (var network = new FakeNetwork(new[] { root }))
				using (var store = new IoManagerStore(TaskScheduler.Default, new IoStateStore(db), network))
				using (var system = new MonitoringExpertSystem(store, db, RulesHelpers.GetDefaultRules(), CancellationToken.None))
				{
					var (host, _) = await system.RegisterHostAsync(Detected(), fromScan: false, autoRun: false);
					// the printer is off when its tasks fall due, then answers again, as the ping loop finds it
					host.SetStatus(HostStatus.Offline);
					// Run returns false while the host is offline; SetOnline then lets the
					// heartbeat run the tasks that fell due, which Monitored waits for.
					Assert.False(host.Run());
					host.SetOnline();

					await Monitored(host);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task The_Expert_System_Starts_By_Monitoring_The_Hosts_Of_Its_Database()
		{
			var root = WriteWalk();
			try
			{
				var db = MemoryPrinterDb.CreateDefault();
				// A snapshot made from the detected values, given a fresh Id and stored before the
				// system exists, is the host the start-up must find.
				var previous = DeviceSnapshot.FromDictionary(Detected(), SystemClock.Instance);
				previous.Id = Guid.NewGuid();
				await db.AddOrUpdateHostAsync(previous, CancellationToken.None);
				using (var network = new FakeNetwork(new[] { root }))
				using (var system = Renvolia.Monitoring.ExpertSystem.CoreTypes.ExpertSystem.GetExpertSystem(db, RulesHelpers.GetDefaultRules(), 1, TaskScheduler.Default, CancellationToken.None, fakeNetwork: network))
				{
					// Once InitTask completes, the stored host is looked up by its Id and must get
					// monitored with no registration call.
					await system.InitTask;

					await Monitored(system.MonitoringSystem.GetHostById(previous.Id, false));
					Assert.Equal(IPAddress.Loopback, system.GetHostResults(previous.Id).Ip);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task The_Expert_System_Maps_A_Subnet_And_Monitors_The_Printer_It_Finds()
		{
			// The system and host resources rows give a description, an enterprise object
			// identifier and a printer device type, from which the scan finds the host and names
			// its vendor.
			var root = WriteWalk(
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.1.1.0"), "Laser 4000"), // sysDescr
				new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.1.2.0"), SnmpType.objectOid, Oid.FromOid("1.3.6.1.4.1.367.1.1").Raw), // sysObjectID: a Ricoh
				new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.2.1"), SnmpType.objectOid, Oid.FromOid("1.3.6.1.2.1.25.3.1.5").Raw), // hrDeviceType: printer
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"), "Laser 4000")); // hrDeviceDescr
			try
			{
				var rules = RulesHelpers.GetDefaultRules();
				var db = MemoryPrinterDb.CreateDefault();
				// the rule lists also name vendor rules that are not all built yet: the scan runs those that are
				await db.WithRules(db.RulesSelection.Where(line => line != null && rules.Rules.ContainsKey(line.RuleId)), CancellationToken.None);
				using (var network = new FakeNetwork(new[] { root }))
				using (var system = Renvolia.Monitoring.ExpertSystem.CoreTypes.ExpertSystem.GetExpertSystem(db, rules, 2, TaskScheduler.Default, CancellationToken.None, fakeNetwork: network, initNow: false))
				{
					await system.MapNetworkAsync(Subnet.FromMasks("127.0.0.0/30"));

					var host = system.MonitoringSystem.AllHosts.Values.Single();
					Assert.Equal("127.0.0.1", host.GetValues().Ip);
					Assert.Equal("ricoh", host.GetValues().Vendor);
					await Monitored(host);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task A_Healthy_Host_Raises_No_Alert()
		{
			var snapshot = await Monitor();

			// The walk carries no alert rows, so the snapshot's alert list is empty; Assert.Empty
			// also fails if it is null.
			Assert.Empty(snapshot.Alerts);
		}
	}
}
