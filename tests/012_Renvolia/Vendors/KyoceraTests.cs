using System.Linq;
using System.Threading.Tasks;
using Renvolia.Monitoring.Common;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	public class KyoceraTests
	{
		// Printer MIB (RFC 3805): the life count of the first marker
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		// Kyocera: the serial number of the device, then the kmMFP counters: the total of each function (printer 1, copier 2), then each function's colour modes
		private static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.1347.43.5.1.1.28.1");
		private static readonly Oid MfpTotals = Oid.FromOid("1.3.6.1.4.1.1347.42.3.1.1.1.1");
		private static readonly Oid MfpColorModes = Oid.FromOid("1.3.6.1.4.1.1347.42.3.1.2.1.1");
		// Kyocera: the device's global page total, read when it has neither kmResource nor kmMFP tables
		private static readonly Oid GlobalTotal = Oid.FromOid("1.3.6.1.4.1.1347.43.10.1.1.12.1");

		/// <summary>Registers a Kyocera host found by a scan, lets the heartbeat monitor it once from the walk and gives its counters</summary>
		private static async Task<Counter[]> Monitor(params SnmpDataBlock[] blocks)
		{
			var (snapshot, _) = await VendorHost.Monitor("kyocera", "taskalfa 2552ci", new[] { SnmpDataBlock.CreateInteger(MarkerLifeCount, 1300), SnmpDataBlock.CreateString(Serial, "SN-1") }.Concat(blocks).ToArray());
			return snapshot.Counters.ToArray();
		}

		private static double? Find(Counter[] counters, CounterKey key) => counters.SingleOrDefault(c => c.Key.Equals(key))?.Value;

		[Fact]
		public async Task A_Kyocera_Host_Is_Monitored_Into_Its_Print_And_Copy_Counters()
		{
			var counters = await Monitor(
				SnmpDataBlock.CreateInteger(MfpTotals.Add(1), 1000), // printer
				SnmpDataBlock.CreateInteger(MfpTotals.Add(2), 300), // copier
				SnmpDataBlock.CreateInteger(MfpColorModes.Add(1).Add(1), 800), // printer, monochrome
				SnmpDataBlock.CreateInteger(MfpColorModes.Add(1).Add(3), 200), // printer, the full colour index of the kmMFP table
				SnmpDataBlock.CreateInteger(MfpColorModes.Add(2).Add(1), 300)); // copier, monochrome

			Assert.Equal(1000, Find(counters, CounterKey.Pages.Print()));
			Assert.Equal(800, Find(counters, CounterKey.Pages.Print().InMonochrome()));
			Assert.Equal(200, Find(counters, CounterKey.Pages.Print().In(ColorType.fourColors)));
			Assert.Equal(300, Find(counters, CounterKey.Pages.Copy().InMonochrome()));
			Assert.Equal(300, Find(counters, CounterKey.Clicks.Copy()));
		}

		[Fact]
		public async Task A_Kyocera_Host_Without_Counter_Tables_Falls_Back_On_Its_Global_Total()
		{
			var counters = await Monitor(SnmpDataBlock.CreateInteger(GlobalTotal, 4321));

			Assert.Equal(4321, Find(counters, CounterKey.Pages.Total()));
			// not colour capable: the total is its monochrome count too
			Assert.Equal(4321, Find(counters, CounterKey.Pages.Total().InMonochrome()));
			Assert.Null(Find(counters, CounterKey.Pages.Print()));
		}
	}
}
