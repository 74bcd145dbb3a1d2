using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;

namespace Renvolia.Tests.Monitoring.Vendors
{
	/// <summary>A host of one vendor, registered as a scan finds it (or as the scan found it) and monitored once by the heartbeat from a walk that the test writes</summary>
	internal static class VendorHost
	{
		/// <summary>Gives what the monitoring read</summary>
		public static async Task<(DeviceSnapshot Snapshot, DetectedHostValues Values)> Monitor(string vendor, string model, SnmpDataBlock[] walk)
		{
			var values = new DetectedHostValues();
			values["ip"] = DetectedValue.MakeSureValue("127.0.0.1");
			values["result_vendor"] = DetectedValue.MakeSureValue(vendor);
			values["result_oem"] = DetectedValue.MakeSureValue(vendor);
			values["result_model"] = DetectedValue.MakeSureValue(model);
			values["result_serial"] = DetectedValue.MakeSureValue("SN-1");
			return await Run(walk, network => Task.FromResult(values));
		}

		/// <summary>Scans the host with the default rule table, as NetworkScanService's scanner does, then registers what the scan found: gives what the scan and the monitoring read</summary>
		public static async Task<(DetectedHostValues Scanned, DeviceSnapshot Snapshot)> ScanAndMonitor(SnmpDataBlock[] walk)
		{
			DetectedHostValues scanned = null;
			var (snapshot, _) = await Run(walk, async network =>
			{
				var db = MemoryPrinterDb.CreateDefault();
				var scanner = new ScanExpertSystem(1, new IoManagerStore(TaskScheduler.Default, new IoStateStore(db), network), db, RulesHelpers.GetDefaultRules(), CancellationToken.None);
				return scanned = await scanner.ScanHostAsync(IPAddress.Loopback, IoMode.FullScan, CancellationToken.None);
			});
			return (scanned, snapshot);
		}

		private static async Task<(DeviceSnapshot Snapshot, DetectedHostValues Values)> Run(SnmpDataBlock[] walk, Func<FakeNetwork, Task<DetectedHostValues>> found)
		{
			var root = SnmpWalkTests.WriteWalk(walk.OrderBy(block => block.Oid).ToArray());
			try
			{
				var rules = RulesHelpers.GetDefaultRules();
				var db = MemoryPrinterDb.CreateDefault();
				using (var network = new FakeNetwork(new[] { root }))
				using (var store = new IoManagerStore(TaskScheduler.Default, new IoStateStore(db), network))
				using (var system = new MonitoringExpertSystem(store, db, rules, CancellationToken.None))
				{
					var (host, _) = await system.RegisterHostAsync(await found(network), fromScan: true, autoRun: false);
					for (int i = 0; i < 200 && !host.GetValues().Items.ContainsKey("monitoring.tasks.executed"); i++)
					{
						await Task.Delay(50);
					}
					return (await host.CurrentValues, host.GetValues());
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
