using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Monitoring.Common;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring.Vendors
{
	/// <summary>A printer of each vendor whose rules the default table names, scanned then monitored from its walk: its model, its serial and a counter of its own tables</summary>
	public class HpLexmarkKmEpsonTests
	{
		/// <summary>MIB-II, Host Resources (RFC 2790) and Printer MIB (RFC 3805) objects of a printer: its maker's sysObjectID, its description, serial (if any) and life count</summary>
		internal static List<SnmpDataBlock> Printer(string sysObjectId, string description, string serial, int lifeCount)
		{
			var walk = new List<SnmpDataBlock>
			{
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.1.1.0"), description),
				new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.1.2.0"), SnmpType.objectOid, Oid.FromOid(sysObjectId).Raw),
				new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.2.1"), SnmpType.objectOid, Oid.FromOid("1.3.6.1.2.1.25.3.1.5").Raw), // hrDeviceType: printer
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"), description),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"), lifeCount),
			};
			if (serial != null) walk.Add(SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1"), serial));
			return walk;
		}

		/// <summary>HP's system id (model number, name, serial), as the HP rules read it</summary>
		internal static IEnumerable<SnmpDataBlock> HpSystemId(string model, string serial)
		{
			var systemId = Oid.FromOid("1.3.6.1.4.1.11.2.3.9.4.2.1.1.3");
			yield return SnmpDataBlock.CreateString(systemId.Add(1, 0), "1PV87A");
			yield return SnmpDataBlock.CreateString(systemId.Add(2, 0), model);
			yield return SnmpDataBlock.CreateString(systemId.Add(3, 0), serial);
		}

		/// <summary>Lexmark's MPS device table (model, serial), as the Lexmark rules read it</summary>
		internal static IEnumerable<SnmpDataBlock> LexmarkDevice(string model, string serial)
		{
			var device = Oid.FromOid("1.3.6.1.4.1.641.6.2.3.1");
			yield return SnmpDataBlock.CreateInteger(device.Add(1, 1), 1);
			yield return SnmpDataBlock.CreateString(device.Add(4, 1), model);
			yield return SnmpDataBlock.CreateString(device.Add(5, 1), serial);
		}

		private static async Task<List<Counter>> Scan(string model, string serial, List<SnmpDataBlock> walk)
		{
			var (scanned, snapshot) = await VendorHost.ScanAndMonitor(walk.ToArray());
			Assert.Equal(model, scanned.Get<string>("result_model"));
			Assert.Equal(serial, scanned.Get<string>("result_serial"));
			return snapshot.Counters ?? new List<Counter>();
		}

		private static double? Value(List<Counter> counters, CounterKey key) => counters.FirstOrDefault(c => c.Key.Equals(key))?.Value;

		[Fact]
		public async Task An_Hp_Printer_Gives_Its_Model_From_Its_System_Id_And_Its_Sheets_Per_Media_Size()
		{
			// the printed media usage table: simplex (column 1) and duplex (column 3) counts, per media size (A4 26, Letter 2)
			var media = Oid.FromOid("1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.1");
			var walk = Printer("1.3.6.1.4.1.11.2.3.9.1", "HP ETHERNET MULTI-ENVIRONMENT", "CNB1234567", 740);
			walk.AddRange(HpSystemId("HP LaserJet M507", "CNB1234567"));
			walk.Add(SnmpDataBlock.CreateInteger(media.Add(1, 26).Add(0), 500));
			walk.Add(SnmpDataBlock.CreateInteger(media.Add(3, 26).Add(0), 100));
			walk.Add(SnmpDataBlock.CreateInteger(media.Add(1, 2).Add(0), 40));
			var counters = await Scan("laserjet m507", "CNB1234567", walk);

			Assert.Equal(500, Value(counters, CounterKey.Sheets.Total().In(PageSize.A4).InSimplex()));
			Assert.Equal(100, Value(counters, CounterKey.Sheets.Total().In(PageSize.A4).InDuplex()));
			Assert.Equal(40, Value(counters, CounterKey.Sheets.Total().In(PageSize.Letter).InSimplex()));
			Assert.Equal(740, Value(counters, CounterKey.Pages.Total()));
		}

		[Fact]
		public async Task A_Lexmark_Printer_Gives_Its_Model_From_Its_Device_Table_And_Its_Scans_By_Function_And_Feeder()
		{
			// the scan count table: each row's type (copy, from the ADF, one row duplex), size, sides and sheets
			var scans = Oid.FromOid("1.3.6.1.4.1.641.6.4.3.1.1");
			var walk = Printer("1.3.6.1.4.1.641.2", "Lexmark CX725 version CXTPC.081.215", "7531ABC", 4000);
			walk.AddRange(LexmarkDevice("Lexmark CX725", "7531ABC"));
			foreach (var (row, type, sides, sheets) in new[] { (1, 0x201, 30, 30), (2, 0x301, 20, 10) })
			{
				walk.Add(SnmpDataBlock.CreateInteger(scans.Add(1, row), row));
				walk.Add(SnmpDataBlock.CreateInteger(scans.Add(2, row), type));
				walk.Add(SnmpDataBlock.CreateInteger(scans.Add(3, row), 8)); // Letter
				walk.Add(SnmpDataBlock.CreateInteger(scans.Add(4, row), sides));
				walk.Add(SnmpDataBlock.CreateInteger(scans.Add(5, row), sheets));
			}
			var counters = await Scan("cx725", "7531ABC", walk);

			Assert.Equal(50, Value(counters, CounterKey.Pages.OfType(FunctionType.copyAndPrint)));
			Assert.Equal(40, Value(counters, CounterKey.Sheets.OfType(FunctionType.scanADF)));
		}

		[Fact]
		public async Task A_Lexmark_Printer_Skips_A_Sheet_Count_Row_Without_A_Size()
		{
			// the sheet count table: a Letter row of 100 sheets and a row whose size is empty
			var sheets = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.3.1");
			var walk = Printer("1.3.6.1.4.1.641.2", "Lexmark CX725 version CXTPC.081.215", "7531ABC", 4000);
			walk.AddRange(LexmarkDevice("Lexmark CX725", "7531ABC"));
			walk.Add(SnmpDataBlock.CreateInteger(sheets.Add(2, 1), 8)); // Letter
			walk.Add(SnmpDataBlock.CreateInteger(sheets.Add(5, 1), 100));
			walk.Add(SnmpDataBlock.CreateString(sheets.Add(2, 2), ""));
			walk.Add(SnmpDataBlock.CreateInteger(sheets.Add(5, 2), 50));
			var counters = await Scan("cx725", "7531ABC", walk);

			Assert.Equal(100, Value(counters, CounterKey.Sheets.In(PageSize.Letter)));
		}

		[Fact]
		public async Task A_Lexmark_Printer_Counts_Its_Blank_Fax_Pages_As_Received_Faxes()
		{
			// the paper general count table: each row's type (fax mono 0x31, blank fax 0x43), unit (sides) and count
			var general = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.1.1");
			var walk = Printer("1.3.6.1.4.1.641.2", "Lexmark CX725 version CXTPC.081.215", "7531ABC", 4000);
			walk.AddRange(LexmarkDevice("Lexmark CX725", "7531ABC"));
			foreach (var (row, type, count) in new[] { (1, 0x31, 30), (2, 0x43, 5) })
			{
				walk.Add(SnmpDataBlock.CreateInteger(general.Add(1, row), row));
				walk.Add(SnmpDataBlock.CreateInteger(general.Add(2, row), type));
				walk.Add(SnmpDataBlock.CreateInteger(general.Add(3, row), 4));
				walk.Add(SnmpDataBlock.CreateInteger(general.Add(4, row), count));
			}
			var counters = await Scan("cx725", "7531ABC", walk);

			Assert.Equal(35, Value(counters, CounterKey.Pages.FaxIn()));
			Assert.Equal(5, Value(counters, CounterKey.Pages.FaxIn().In(ColorType.blank)));
			Assert.Null(Value(counters, CounterKey.Pages.FaxOut().In(ColorType.blank)));
		}

		[Fact]
		public async Task A_Konica_Minolta_Printer_Gives_Its_Model_From_Its_Description_And_Its_Pages_Per_Function_And_Size()
		{
			// the size counter table: each row's function (print 2, copy 1), paper size (A4 260, A3 259) and count
			var sizes = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1");
			var walk = Printer("1.3.6.1.4.1.18334.1.2.1.2.1.148.3.2", "KONICA MINOLTA bizhub C450i", "A7PU021001234", 1000);
			foreach (var (row, function, size, count) in new[] { (1, 2, 260, 700), (2, 1, 259, 300) })
			{
				walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(3, 1).Add(row), function));
				walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(4, 1).Add(row), size));
				walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(5, 1).Add(row), count));
			}
			var counters = await Scan("bizhub c450i", "A7PU021001234", walk);

			Assert.Equal(700, Value(counters, CounterKey.Pages.Print().In(PageSize.A4)));
			Assert.Equal(300, Value(counters, CounterKey.Pages.Copy().In(PageSize.A3)));
		}

		[Fact]
		public async Task A_Konica_Minolta_Printer_Gives_Its_Received_Fax_Pages_As_Received_Fax_Clicks()
		{
			// the size counter table: a row of fax receive (function 4) on A4 (260)
			var sizes = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1");
			var walk = Printer("1.3.6.1.4.1.18334.1.2.1.2.1.148.3.2", "KONICA MINOLTA bizhub C450i", "A7PU021001234", 1000);
			walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(3, 1).Add(1), 4));
			walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(4, 1).Add(1), 260));
			walk.Add(SnmpDataBlock.CreateInteger(sizes.Add(5, 1).Add(1), 50));
			var counters = await Scan("bizhub c450i", "A7PU021001234", walk);

			Assert.Equal(50, Value(counters, CounterKey.Clicks.FaxIn()));
			Assert.Null(Value(counters, CounterKey.Clicks.FaxOut()));
		}

		[Fact]
		public async Task An_Epson_Printer_Gives_Its_Serial_From_Its_Own_Table_And_Its_Marker_Totals_In_Its_Unit()
		{
			// the marker counter table's row: its unit (impressions), the mono and colour totals
			var markers = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.1.1");
			var walk = Printer("1.3.6.1.4.1.1248.1.1.2.1.3.1", "EPSON WF-C5790 Series", null, 2500);
			walk.Add(SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1"), "X3B7001234"));
			walk.Add(SnmpDataBlock.CreateInteger(markers.Add(2, 1).Add(1), 7));
			walk.Add(SnmpDataBlock.CreateInteger(markers.Add(3, 1).Add(1), 1500));
			walk.Add(SnmpDataBlock.CreateInteger(markers.Add(4, 1).Add(1), 1000));
			var counters = await Scan("wf-c5790 series", "X3B7001234", walk);

			Assert.Equal(1500, Value(counters, CounterKey.Pages.Total().InMonochrome()));
			Assert.Equal(1000, Value(counters, CounterKey.Pages.Total().InColor()));
		}
	}
}
