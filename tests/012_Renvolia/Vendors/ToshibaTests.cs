using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	public class ToshibaTests
	{
		// Printer MIB (RFC 3805): the serial number that the host was registered with, the life count of the first marker
		private static readonly Oid Serial = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		// Toshiba: the general information table's serial and the page counter table (one row per colour mode)
		private static readonly Oid ToshibaSerial = Oid.FromOid("1.3.6.1.4.1.1129.2.3.50.1.2.4.1.28.1");
		private static readonly Oid PageCounters = Oid.FromOid("1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1");

		[Fact]
		public async Task A_Toshiba_Device_Gives_Its_Page_Counters_By_Function_And_Size_Summed_Over_Its_Colour_Modes()
		{
			var root = SnmpWalkTests.WriteWalk(new[]
			{
				SnmpDataBlock.CreateString(Serial, "SN-1"),
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateString(ToshibaSerial, "SN-1"),
				SnmpDataBlock.CreateInteger(PageCounters.Add(2).Add(1), 600), // totals
				SnmpDataBlock.CreateInteger(PageCounters.Add(2).Add(2), 400),
				SnmpDataBlock.CreateInteger(PageCounters.Add(3).Add(1), 500), // prints
				SnmpDataBlock.CreateInteger(PageCounters.Add(3).Add(2), 300),
				SnmpDataBlock.CreateInteger(PageCounters.Add(8).Add(1), 0), // scans
				SnmpDataBlock.CreateInteger(PageCounters.Add(38).Add(1), 200), // prints on A4
				SnmpDataBlock.CreateInteger(PageCounters.Add(38).Add(2), 100),
			}.OrderBy(block => block.Oid).ToArray());
			try
			{
				var values = new DetectedHostValues();
				values["ip"] = DetectedValue.MakeSureValue("127.0.0.1");
				values["result_vendor"] = DetectedValue.MakeSureValue("toshiba");
				values["result_oem"] = DetectedValue.MakeSureValue("toshiba");
				values["result_model"] = DetectedValue.MakeSureValue("model");
				values["result_serial"] = DetectedValue.MakeSureValue("SN-1");
				var rules = RulesHelpers.GetDefaultRules();
				var db = MemoryPrinterDb.CreateDefault();
				// the capability rules of the table read module presence numbers that nothing gives: they are not written
				await db.WithRules(db.RulesSelection.Where(line => line != null && rules.Rules.ContainsKey(line.RuleId)), CancellationToken.None);
				using (var network = new FakeNetwork(new[] { root }))
				using (var store = new IoManagerStore(TaskScheduler.Default, new IoStateStore(db), network))
				using (var system = new MonitoringExpertSystem(store, db, rules, CancellationToken.None))
				{
					var (host, _) = await system.RegisterHostAsync(values, fromScan: true, autoRun: false);
					for (int i = 0; i < 200 && !host.GetValues().Items.ContainsKey("monitoring.tasks.executed"); i++)
					{
						await Task.Delay(50);
					}
					var counters = (await host.CurrentValues).Counters ?? new List<Counter>();

					Assert.Equal(1000, counters.Single(c => c.Key.Equals(CounterKey.Pages.Total())).Value);
					Assert.Equal(800, counters.Single(c => c.Key.Equals(CounterKey.Pages.Print())).Value);
					Assert.Equal(300, counters.Single(c => c.Key.Equals(CounterKey.Pages.Print().In(PageSize.A4))).Value);
					Assert.DoesNotContain(counters, c => c.Key.Equals(CounterKey.Pages.Scan()));
					Assert.Equal(1000, counters.Single(c => c.Key.Equals(CounterKey.Clicks.Total())).Value);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
