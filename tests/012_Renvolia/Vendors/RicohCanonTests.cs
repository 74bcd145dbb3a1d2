/*
 * Monitors Ricoh and Canon hosts through VendorHost.Monitor from walks built in each test. The
 * tests assert the resulting counters, their fiability, the toner supply and the capability
 * values. Monitor appends a sysObjectID and the Printer MIB serial "SN-1" to every walk, so each
 * test gives only its vendor's own objects.
 */
using System.Linq;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	/// <summary>Ricoh and Canon printers monitored from their walk through their vendor's rules</summary>
	public class RicohCanonTests
	{
		// MIB-II sysObjectID, the Printer MIB (RFC 3805) serial, marker life count and first supply
		private static readonly Oid SysObjectId = Oid.FromOid("1.3.6.1.2.1.1.2.0");
		/// <summary>
		/// The Printer MIB serial that the host is registered with.
		/// </summary>
		private static readonly Oid PrintMibSerial = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
		/// <summary>
		/// Printer MIB marker counter unit, read in the fallback test.
		/// </summary>
		private static readonly Oid MarkerCounterUnit = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.3.1.1");
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		/// <summary>
		/// Prefix of the Printer MIB supplies table. Rows are addressed as column, device index,
		/// supply index, for example .9.1.1 for the level of the first supply.
		/// </summary>
		private static readonly Oid Supplies = Oid.FromOid("1.3.6.1.2.1.43.11.1.1");
		// Ricoh private MIB: serial, engine counter table and engine toner table
		private static readonly Oid RicohSerial = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.1.4.0");
		/// <summary>
		/// Ricoh engine counter table, addressed by column then row: column 2 and column 9 each
		/// hold a value per row.
		/// </summary>
		private static readonly Oid RicohCounters = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.19.5.1");
		/// <summary>
		/// Ricoh engine toner table, addressed by column then row: name, description, type and
		/// level in columns 2 to 5.
		/// </summary>
		private static readonly Oid RicohToners = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.24.1.1");

		/// <summary>Registers a host of the vendor, lets the heartbeat monitor it once from the walk and gives what it read</summary>
		private static Task<(DeviceSnapshot Snapshot, DetectedHostValues Values)> Monitor(string vendor, string sysObjectId, params SnmpDataBlock[] walk)
		{
			// Both vendors use the model "MP 2000". The sysObjectID and serial blocks come after
			// the test's own blocks.
			return VendorHost.Monitor(vendor, "MP 2000", walk.Concat(new[]
			{
				new SnmpDataBlock(SysObjectId, SnmpType.objectOid, Oid.FromOid(sysObjectId).Raw),
				SnmpDataBlock.CreateString(PrintMibSerial, "SN-1"),
			}).ToArray());
		}

		/// <summary>
		/// Single throws when the key is missing or appears twice, so every use also checks that
		/// the counter is present exactly once.
		/// </summary>
		private static double Counter(DeviceSnapshot snapshot, CounterKey key)
		{
			return snapshot.Counters.Single(c => c.Key.Equals(key)).Value;
		}

		[Fact]
		public async Task A_Ricoh_Printer_Gives_Its_Engine_Counters_And_The_Level_Of_Its_Toner()
		{
			var (snapshot, _) = await Monitor("ricoh", "1.3.6.1.4.1.367.1.1",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 2000),
				SnmpDataBlock.CreateInteger(Supplies.Add(2).Add(1).Add(1), 1), // marker
				SnmpDataBlock.CreateInteger(Supplies.Add(5).Add(1).Add(1), 3), // toner
				SnmpDataBlock.CreateString(Supplies.Add(6).Add(1).Add(1), "Black Toner"),
				SnmpDataBlock.CreateInteger(Supplies.Add(8).Add(1).Add(1), -2), // unknown capacity
				SnmpDataBlock.CreateInteger(Supplies.Add(9).Add(1).Add(1), -3), // some toner left
				SnmpDataBlock.CreateString(RicohSerial, "SN-1"),
				SnmpDataBlock.CreateInteger(RicohCounters.Add(2).Add(1), 10), // total
				SnmpDataBlock.CreateInteger(RicohCounters.Add(2).Add(2), 400), // printer
				SnmpDataBlock.CreateInteger(RicohCounters.Add(9).Add(1), 2000),
				SnmpDataBlock.CreateInteger(RicohCounters.Add(9).Add(2), 1200),
				SnmpDataBlock.CreateString(RicohToners.Add(2).Add(1), "K"),
				SnmpDataBlock.CreateString(RicohToners.Add(3).Add(1), "Toner K"),
				SnmpDataBlock.CreateInteger(RicohToners.Add(4).Add(1), 13), // black toner of a colour engine
				SnmpDataBlock.CreateInteger(RicohToners.Add(5).Add(1), 40));

			// The expected values are those of column 9 of the engine table, 2000 and 1200. The
			// column 2 values, 10 and 400, are not expected as clicks.
			Assert.Equal(2000, Counter(snapshot, CounterKey.Clicks.Total()));
			Assert.Equal(1200, Counter(snapshot, CounterKey.Clicks.Print()));
			// The Printer MIB supply row and the Ricoh toner row must give a single supply. Its
			// level is 40 from the Ricoh table and not -3 from the Printer MIB, and its unit is
			// Percent.
			var toner = snapshot.Supplies.Single();
			Assert.Equal(MarkerColor.Black, toner.Color);
			Assert.Equal(40, toner.Level);
			Assert.Equal(SupplyUnit.Percent, toner.Unit);
		}

		[Fact]
		public async Task A_Ricoh_Printer_Without_Engine_Counters_Gives_Its_Life_Count_As_Clicks()
		{
			// No engine counter table: only the marker unit, the life count and the Ricoh serial
			// are in the walk.
			var (snapshot, _) = await Monitor("ricoh", "1.3.6.1.4.1.367.1.1",
				SnmpDataBlock.CreateInteger(MarkerCounterUnit, 8), // sheets
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 2000),
				SnmpDataBlock.CreateString(RicohSerial, "SN-1"));

			Assert.Equal(2000, Counter(snapshot, CounterKey.Clicks.Total()));
			// A total taken from the life count must be marked estimated.
			Assert.Equal(ValueFiability.estimated, snapshot.Counters.Single(c => c.Key.Equals(CounterKey.Clicks.Total())).Fiability);
			// The same 2000 must also be given as the monochrome total.
			Assert.Equal(2000, Counter(snapshot, CounterKey.Clicks.Total().InMonochrome()));
		}

		[Fact]
		public async Task A_Canon_Printer_Gives_Its_Stationary_Counters_And_Its_Scanner()
		{
			// Canon counter table: column 2 holds each row's type code as a string and column 4
			// holds its value.
			var counters = Oid.FromOid("1.3.6.1.4.1.1602.1.11.1.4.1");
			var (snapshot, values) = await Monitor("canon", "1.3.6.1.4.1.1602.4.7",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1500),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.4.1.1602.1.1.1.3.0"), 8), // network MFP
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.1602.1.2.1.8.1.3.1.1"), "SN-1"),
				SnmpDataBlock.CreateString(counters.Add(2).Add(1), "101"), // pages
				SnmpDataBlock.CreateString(counters.Add(2).Add(2), "102"), // clicks
				SnmpDataBlock.CreateInteger(counters.Add(4).Add(1), 1500),
				SnmpDataBlock.CreateInteger(counters.Add(4).Add(2), 1800));

			// Row 1, type "101", gives the page total and row 2, type "102", gives the click
			// total.
			Assert.Equal(1500, Counter(snapshot, CounterKey.Pages.Total()));
			Assert.Equal(1800, Counter(snapshot, CounterKey.Clicks.Total()));
			// Both flags are expected from the Canon object whose value is 8.
			Assert.True(values.Get<bool>("result_is_mfp"));
			Assert.True(values.Get<bool>("result_is_scan_capable"));
		}
	}
}
