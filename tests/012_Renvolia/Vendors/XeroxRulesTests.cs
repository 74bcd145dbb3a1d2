using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	public class XeroxRulesTests
	{
		// Printer MIB (RFC 3805): the marker's life count, the total that the counter rules start from
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		// Xerox's xcmHrDevDetailTable: column 1 is the detail type, column 6 its integer value; a row is device.type.index
		private static readonly Oid DevDetail = Oid.FromOid("1.3.6.1.4.1.253.8.53.13.2.1");

		/// <summary>Registers a Xerox host found by a scan, lets the heartbeat monitor it once from a walk holding the given rows of the detail table (type 20, index, value) and gives the counters it read</summary>
		private static async Task<Counter[]> Monitor(params (uint index, int value)[] rows)
		{
			var (snapshot, _) = await VendorHost.Monitor("xerox", "WorkCentre 3655", new[]
			{
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.1.1.0"), "Xerox WorkCentre 3655"),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"), "Xerox WorkCentre 3655; SN-1"),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1"), "SN-1"),
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 12000),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.53.3.2.1.3.1"), "SN-1"),
			}
			.Concat(rows.Select(row => SnmpDataBlock.CreateInteger(DevDetail.Add(1).Add(1, 20, row.index), 20)))
			.Concat(rows.Select(row => SnmpDataBlock.CreateInteger(DevDetail.Add(6).Add(1, 20, row.index), row.value)))
			.ToArray());
			return snapshot.Counters.ToArray();
		}

		private static double Value(Counter[] counters, CounterKey key) => counters.Single(c => c.Key.Equals(key)).Value;

		[Fact]
		public async Task A_Xerox_Device_Gives_The_Counters_Of_Its_Detail_Table()
		{
			var counters = await Monitor((1, 12345), (16, 400), (99, 7));

			// 1.20.1 is the click total, 1.20.16 the duplex sheets printed; 1.20.99 names no counter
			Assert.Equal(12345, Value(counters, CounterKey.Clicks.Total()));
			Assert.Equal(400, Value(counters, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.duplex, Coverage.unknown, CounterUnit.sheet)));
			Assert.Equal(400, Value(counters, CounterKey.Sheets.Total().InDuplex()));
			Assert.DoesNotContain(counters, c => c.Value == 7);
		}

		[Fact]
		public async Task A_Xerox_Total_Below_The_Marker_Life_Count_Is_Raised_To_It()
		{
			var counters = await Monitor((1, 11000));

			Assert.Equal(12000, Value(counters, CounterKey.Clicks.Total()));
		}

		[Fact]
		public async Task A_Xerox_Device_Without_Detail_Table_Keeps_The_Marker_Life_Count()
		{
			var counters = await Monitor();

			Assert.Equal(12000, Value(counters, CounterKey.Clicks.Total()));
			Assert.DoesNotContain(counters, c => c.Key.Unit == CounterUnit.sheet);
		}

		[Fact]
		public async Task A_Xerox_Device_Is_Named_From_Its_Device_Description_Without_The_Serial_Some_Firmwares_Append()
		{
			var root = SnmpWalkTests.WriteWalk(
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"), "Xerox WorkCentre 3655 Multifunction Printer; XKC045061"),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.53.3.2.1.3.1"), "XKC045061"));
			try
			{
				// the vendor and OEM are those that the scan found; the rules run as a monitored host runs them
				var rules = RulesHelpers.GetDefaultRules();
				using (var network = new FakeNetwork(new[] { root }))
				using (var io = new IoManager(new IoState(IPAddress.Loopback) { FakeNetwork = network }, TaskScheduler.Default, null))
				{
					var runner = new MonitoringRunner("127.0.0.1", rules.GetRule);
					runner.SetContext(new HostContext { Address = "127.0.0.1", Runner = runner, IoManager = io });
					var values = await runner.RunRulesAsync(new[] { "GetXeroxModelName", "GetXrxSerial" }, null, JsonObject.Create("result_vendor", "xerox", "result_oem", "xerox"), rules.GetGraph, "test", CancellationToken.None);

					Assert.Equal("workcentre 3655", values.Get<string>("result_model"));
					Assert.Equal("XKC045061", values.Get<string>("result_serial"));
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
