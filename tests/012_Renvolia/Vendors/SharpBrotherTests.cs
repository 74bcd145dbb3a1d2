/*
 * Monitors Sharp and Brother hosts through VendorHost.Monitor and checks which vendor table rows
 * become counters and which are left out. Monitor puts the Printer MIB serial "SN-1" in front of
 * every walk and turns a null counter list into an empty one. Value can then report a missing
 * counter as null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Monitoring.Common;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	public class SharpBrotherTests
	{
		// Printer MIB (RFC 3805): the serial number that the host was registered with, the life count of the first marker
		private static readonly Oid Serial = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
		/// <summary>
		/// Printer MIB life count of the first marker; every test sets it to 1000.
		/// </summary>
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		// Sharp: names of the device's counters and their values, under the same index
		private static readonly Oid SharpCounterName = Oid.FromOid("1.3.6.1.4.1.2385.1.1.19.2.1.4.1.1");
		private static readonly Oid SharpCounterValue = Oid.FromOid("1.3.6.1.4.1.2385.1.1.19.2.1.3.1.1");
		// Brother: paper size of each row of the pages per size table, and its count
		private static readonly Oid BrotherPaperSize = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.2");
		private static readonly Oid BrotherPagesPerSize = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.3");

		/// <summary>Registers the vendor's host found by a scan, lets the heartbeat monitor it once from the walk and gives its counters</summary>
		private static async Task<List<Counter>> Monitor(string vendor, params SnmpDataBlock[] walk)
		{
			// "model" is the model name given to every host.
			var (snapshot, _) = await VendorHost.Monitor(vendor, "model", walk.Prepend(SnmpDataBlock.CreateString(Serial, "SN-1")).ToArray());
			// A null counter list becomes empty, so a lookup returns null instead of throwing.
			return snapshot.Counters ?? new List<Counter>();
		}

		/// <summary>
		/// Gives the first counter with the key, or null when none has it.
		/// </summary>
		private static double? Value(List<Counter> counters, CounterKey key) => counters.FirstOrDefault(c => c.Key.Equals(key))?.Value;

		[Fact]
		public async Task A_Sharp_Device_Gives_Its_Print_Counters_By_Colour_And_The_Total()
		{
			// The values are listed before their names, but they are paired by index: 1 is black
			// and white with 700, and 2 is full colour with 300.
			var counters = await Monitor("sharp",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateInteger(SharpCounterValue.Add(1), 700),
				SnmpDataBlock.CreateInteger(SharpCounterValue.Add(2), 300),
				SnmpDataBlock.CreateString(SharpCounterName.Add(1), "Black & White Print Count"),
				SnmpDataBlock.CreateString(SharpCounterName.Add(2), "Full Color Print Count"));

			Assert.Equal(700, Value(counters, CounterKey.Clicks.Print().InMonochrome()));
			Assert.Equal(300, Value(counters, CounterKey.Clicks.Print().InColor()));
			// 1000 is the life count, which is also 700 + 300.
			Assert.Equal(1000, Value(counters, CounterKey.Clicks.Total()));
		}

		[Fact]
		public async Task A_Sharp_Counter_Of_Unknown_Name_Is_Left_Out_And_The_Others_Read()
		{
			var counters = await Monitor("sharp",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateInteger(SharpCounterValue.Add(1), 700),
				SnmpDataBlock.CreateInteger(SharpCounterValue.Add(2), 5),
				SnmpDataBlock.CreateString(SharpCounterName.Add(1), "Black & White Print Count"),
				SnmpDataBlock.CreateString(SharpCounterName.Add(2), "Staple Count"));

			Assert.Equal(700, Value(counters, CounterKey.Clicks.Print().InMonochrome()));
			// The value 5 of the row named "Staple Count" must appear in no counter, whatever its
			// key.
			Assert.DoesNotContain(counters, c => c.Value == 5);
		}

		[Fact]
		public async Task A_Brother_Device_Gives_Its_Pages_Per_Size_And_Their_Total()
		{
			var counters = await Monitor("brother",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateInteger(BrotherPaperSize.Add(1), 26), // a4
				SnmpDataBlock.CreateInteger(BrotherPagesPerSize.Add(1), 1000));

			// One A4 row of 1000 gives the A4 page total, and the same 1000 appears as the click
			// total.
			Assert.Equal(1000, Value(counters, CounterKey.Pages.Total().In(PageSize.A4)));
			Assert.Equal(1000, Value(counters, CounterKey.Clicks.Total()));
		}

		[Fact]
		public async Task A_Brother_Combined_A4_Letter_Row_Is_Not_Counted_Beside_Its_A4_And_Letter_Rows()
		{
			var counters = await Monitor("brother",
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 1000),
				SnmpDataBlock.CreateInteger(BrotherPaperSize.Add(1), 26), // a4
				SnmpDataBlock.CreateInteger(BrotherPaperSize.Add(2), 2), // letter
				SnmpDataBlock.CreateInteger(BrotherPaperSize.Add(3), 898), // a4Letter
				SnmpDataBlock.CreateInteger(BrotherPagesPerSize.Add(1), 600),
				SnmpDataBlock.CreateInteger(BrotherPagesPerSize.Add(2), 400),
				SnmpDataBlock.CreateInteger(BrotherPagesPerSize.Add(3), 1000));

			// The A4 and Letter rows keep their own counts, 600 and 400.
			Assert.Equal(600, Value(counters, CounterKey.Pages.Total().In(PageSize.A4)));
			Assert.Equal(400, Value(counters, CounterKey.Pages.Total().In(PageSize.Letter)));
			// The combined row's 1000 must not appear under A4Plus.
			Assert.Null(Value(counters, CounterKey.Pages.Total().In(PageSize.A4Plus)));
		}
	}
}
