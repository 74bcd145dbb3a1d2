/*
 * Runs the default monitoring rules against SNMP walks written to a temporary directory and served
 * by a FakeNetwork, and checks the JSON facts they produce. WritePrinterWalk builds a walk of Host
 * Resources and Printer MIB values with a chosen error state. RunRules connects an IoManager and a
 * MonitoringRunner to that walk, runs the named rules, optionally with facts already known, and
 * deletes the walk directory afterwards. The tests cover printer state, counters, supplies,
 * large-format capability and a missing table.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Enums;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Monitoring
{
	public class ExpertSystemTests
	{
		// Host Resources MIB (RFC 2790): hrPrinterStatus and hrPrinterDetectedErrorState of the first printer
		private static readonly Oid HrPrinterStatus = Oid.FromOid("1.3.6.1.2.1.25.3.5.1.1.1");
		private static readonly Oid HrPrinterErrorState = Oid.FromOid("1.3.6.1.2.1.25.3.5.1.2.1");
		// Printer MIB (RFC 3805): the life count of the first marker, and the first supply's entry
		private static readonly Oid MarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
		private static readonly Oid Supplies = Oid.FromOid("1.3.6.1.2.1.43.11.1.1");

		/// <summary>
		/// Every supply column uses index 1.1, the first supply of the first device: a black toner
		/// whose level 5 is out of a maximum capacity of 100, in the percent unit.
		/// </summary>
		private static string WritePrinterWalk(int errorState)
		{
			return SnmpWalkTests.WriteWalk(
				SnmpDataBlock.CreateInteger(HrPrinterStatus, 3), // idle
				SnmpDataBlock.CreateInteger(HrPrinterErrorState, errorState),
				SnmpDataBlock.CreateInteger(MarkerLifeCount, 12345),
				SnmpDataBlock.CreateInteger(Supplies.Add(2).Add(1).Add(1), 1), // marker
				SnmpDataBlock.CreateInteger(Supplies.Add(4).Add(1).Add(1), 3), // supplyThatIsConsumed
				SnmpDataBlock.CreateInteger(Supplies.Add(5).Add(1).Add(1), 3), // toner
				SnmpDataBlock.CreateString(Supplies.Add(6).Add(1).Add(1), "Black Toner"),
				SnmpDataBlock.CreateInteger(Supplies.Add(7).Add(1).Add(1), 19), // percent
				SnmpDataBlock.CreateInteger(Supplies.Add(8).Add(1).Add(1), 100),
				SnmpDataBlock.CreateInteger(Supplies.Add(9).Add(1).Add(1), 5));
		}

		/// <summary>Runs the rules of the default rule sets on the walk, as a monitored host runs them</summary>
		private static Task<JsonObject> RunRules(string root, params string[] ids)
		{
			// Runs with no facts known in advance.
			return RunRules(root, null, ids);
		}

		/// <summary>Runs the rules as a monitored host runs them, with the given facts already known</summary>
		private static async Task<JsonObject> RunRules(string root, JsonObject known, params string[] ids)
		{
			var rules = RulesHelpers.GetDefaultRules();
			// The finally deletes the walk directory whether the rules succeed or throw, after the
			// using blocks have disposed the network and the IoManager.
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				using (var io = new IoManager(new IoState(IPAddress.Loopback) { FakeNetwork = network }, TaskScheduler.Default, null))
				{
					// The runner takes its rules from rules.GetRule and runs on a loopback
					// HostContext that holds the IoManager, so its SNMP reads are answered from
					// the fake network.
					var runner = new MonitoringRunner("127.0.0.1", rules.GetRule);
					runner.SetContext(new HostContext { Address = "127.0.0.1", Runner = runner, IoManager = io });
					return await runner.RunRulesAsync(ids, null, known, rules.GetGraph, "test", CancellationToken.None);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task The_Rules_Read_A_Low_Toner_And_A_Paper_Jam_With_The_Counters_And_Supplies()
		{
			// first octet of the error state: lowToner (bit 2, 0x20) and jammed (bit 5, 0x04)
			var values = await RunRules(WritePrinterWalk(0x24), "GetHrPrinter", "GetTotalCounterFacts", "GetPrintMibSupplies");

			// With lowToner set, TonerState reads LowToner, and the marker life count of 12345
			// comes back as TotalCounter.
			var printer = values.Get<JsonObject>("temp.host.hrprinter");
			Assert.True(printer.Get<bool>("Jammed"));
			Assert.Equal((int) TonerState.LowToner, printer.Get<int>("TonerState"));
			Assert.Equal(12345, values.Get<JsonObject>("temp.counters.totalcnt.facts").Get<int>("TotalCounter"));
			// The first entry of the supply array carries the description, level and maximum
			// capacity written at index 1.1.
			var supply = values.Get<JsonArray>("printmib.prtmarkersupplies")[0];
			Assert.Equal("Black Toner", supply["Description"].ToString());
			Assert.Equal(5, supply["Level"].ToInt32());
			Assert.Equal(100, supply["MaxCapacity"].ToInt32());
		}

		[Fact]
		public async Task A_Healthy_Printer_Raises_No_Toner_Or_Jam_Alert()
		{
			// An error state of 0 sets no bit, so Jammed and DoorOpen are false and TonerState
			// stays Unknown rather than any low state.
			var values = await RunRules(WritePrinterWalk(0), "GetHrPrinter");

			var printer = values.Get<JsonObject>("temp.host.hrprinter");
			Assert.False(printer.Get<bool>("Jammed"));
			Assert.False(printer.Get<bool>("DoorOpen"));
			Assert.Equal((int) TonerState.Unknown, printer.Get<int>("TonerState"));
		}

		[Fact]
		public async Task A_Printer_Is_Large_Capable_From_An_A3_Tray_In_Either_Unit_Of_The_Printer_Mib()
		{
			// The trays are given as a known fact, so GetIsLargeCapable reads them rather than the
			// walk, which holds only a marker life count.
			async Task<bool> IsLargeCapable(params PrtInput[] trays)
			{
				var known = new JsonObject { ["printmib.inputtrays"] = JsonValue.FromValue(trays.ToList()) };
				var values = await RunRules(SnmpWalkTests.WriteWalk(SnmpDataBlock.CreateInteger(MarkerLifeCount, 7)), known, "GetIsLargeCapable");
				return values.Get<bool>("printmib.islargecapable");
			}

			// A4 in micrometres is 297000 by 210000, smaller than A3, so the printer is not large
			// capable.
			var a4 = new PrtInput { DimUnit = PrtMediaUnitTC.micrometers, MediaDimFeedDirDeclared = 297000, MediaDimXFeedDirDeclared = 210000 };
			Assert.False(await IsLargeCapable(a4));
			// a tray that gives only its media name, then an A3 tray: each tray is looked at
			Assert.True(await IsLargeCapable(new PrtInput { MediaName = "Plain" }, a4, new PrtInput { DimUnit = PrtMediaUnitTC.micrometers, MediaDimFeedDirDeclared = 420000, MediaDimXFeedDirDeclared = 297000 }));
			// In ten-thousandths of an inch, 165354 by 116929 is about 16.54 by 11.69 inches, that
			// is 420 by 297 mm, so chosen dimensions of A3 count as well.
			Assert.True(await IsLargeCapable(new PrtInput { DimUnit = PrtMediaUnitTC.tenThousandthsOfInches, MediaDimFeedDirChosen = 165354, MediaDimXFeedDirChosen = 116929 }));
		}

		[Fact]
		public async Task A_Printer_Without_A_Host_Resources_Table_Gives_No_Printer_Fact()
		{
			// The walk lacks the hrPrinter rows, so the rule stores no temp.host.hrprinter fact at
			// all rather than an empty one.
			var values = await RunRules(SnmpWalkTests.WriteWalk(SnmpDataBlock.CreateInteger(MarkerLifeCount, 7)), "GetHrPrinter");

			Assert.False(values.ContainsKey("temp.host.hrprinter"));
		}
	}
}
