using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Monitoring.Common;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	public class ToshibaTests
	{
		// Printer MIB (RFC 3805): the serial number that the host was registered with, the life count of the first marker
		private static readonly Oid Serial = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		// Toshiba: the general information table (its serial, the presence of the duplexer, fax and scanner) and the page counter table (one row per colour mode)
		private static readonly Oid GeneralInfos = Oid.FromOid("1.3.6.1.4.1.1129.2.3.50.1.2.4.1");
		private static readonly Oid PageCounters = Oid.FromOid("1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1");

		[Fact]
		public async Task A_Toshiba_Device_Gives_Its_Page_Counters_By_Function_And_Size_Summed_Over_Its_Colour_Modes_And_Its_Modules()
		{
			var (snapshot, values) = await VendorHost.Monitor("toshiba", "model", new[]
			{
				SnmpDataBlock.CreateString(Serial, "SN-1"),
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateInteger(GeneralInfos.Add(10).Add(1), 1), // duplexer present
				SnmpDataBlock.CreateInteger(GeneralInfos.Add(11).Add(1), 2), // no fax
				SnmpDataBlock.CreateInteger(GeneralInfos.Add(12).Add(1), 1), // scanner present
				SnmpDataBlock.CreateString(GeneralInfos.Add(28).Add(1), "SN-1"),
				SnmpDataBlock.CreateInteger(PageCounters.Add(2).Add(1), 600), // totals
				SnmpDataBlock.CreateInteger(PageCounters.Add(2).Add(2), 400),
				SnmpDataBlock.CreateInteger(PageCounters.Add(3).Add(1), 500), // prints
				SnmpDataBlock.CreateInteger(PageCounters.Add(3).Add(2), 300),
				SnmpDataBlock.CreateInteger(PageCounters.Add(8).Add(1), 0), // scans
				SnmpDataBlock.CreateInteger(PageCounters.Add(38).Add(1), 200), // prints on A4
				SnmpDataBlock.CreateInteger(PageCounters.Add(38).Add(2), 100),
			});
			var counters = snapshot.Counters ?? new List<Counter>();

			Assert.Equal(1000, counters.Single(c => c.Key.Equals(CounterKey.Pages.Total())).Value);
			Assert.Equal(800, counters.Single(c => c.Key.Equals(CounterKey.Pages.Print())).Value);
			Assert.Equal(300, counters.Single(c => c.Key.Equals(CounterKey.Pages.Print().In(PageSize.A4))).Value);
			Assert.DoesNotContain(counters, c => c.Key.Equals(CounterKey.Pages.Scan()));
			Assert.Equal(1000, counters.Single(c => c.Key.Equals(CounterKey.Clicks.Total())).Value);
			Assert.True(values.Get<bool>("result_is_duplex_capable"));
			Assert.False(values.Get<bool>("result_is_fax_capable"));
			Assert.True(values.Get<bool>("result_is_scan_capable"));
			Assert.True(values.Get<bool>("result_is_mfp"));
		}

		[Fact]
		public async Task A_Toshiba_Made_By_Lexmark_Is_Scanned_With_The_Model_Of_Lexmarks_Device_Table()
		{
			// the host's own description names no model: only Lexmark's device table does
			var walk = HpLexmarkKmEpsonTests.Printer("1.3.6.1.4.1.641.2", "TOSHIBA Printer", "5011ZZZ", 4000);
			walk.AddRange(HpLexmarkKmEpsonTests.LexmarkDevice("TOSHIBA e-STUDIO385S", "5011ZZZ"));
			var (scanned, _) = await VendorHost.ScanAndMonitor(walk.ToArray());

			Assert.Equal("toshiba", scanned.Get<string>("result_vendor"));
			Assert.Equal("lexmark", scanned.Get<string>("result_oem"));
			Assert.Equal("e-studio385s", scanned.Get<string>("result_model"));
		}
	}
}
