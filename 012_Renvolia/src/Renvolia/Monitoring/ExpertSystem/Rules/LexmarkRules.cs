/*
 * Provides the Lexmark rule set for the monitoring expert system. Most rules are gated on
 * result_oem (or result_vendor) equalling "lexmark". Fetch rules walk vendor SNMP tables or
 * objects into temp.lexmark.* keys. Later rules combine those keys with generic results such as
 * temp.bravevo.checksupplies and printmib.prtmarkerlifecount to publish capability flags,
 * supplies, counters, model, serial, hostname and firmware. Rules exchange data only through
 * string keys: a rule writes its Key, and consumers read it with param.Get and name it in their
 * Prerequisites, so renaming a key means changing both sides. GetRules keeps no state and builds
 * fresh rule objects on every enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Custom;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// Stateless container; RuleSetName is the label the rule set is exposed under, and every rule
	/// comes from GetRules.
	/// </summary>
	public sealed class LexmarkRules : IMonitoringRuleSet
	{
		public string RuleSetName => "Lexmark";

		/// <summary>
		/// Iterator method: nothing is built until the caller enumerates, and each enumeration
		/// yields new MonitoringRule instances. The yield order is not a dependency order;
		/// dependencies are expressed only by the keys named in each rule's Prerequisites.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Fetch rule that waits for temp.bravevo.generatedecoder before walking the
			// general-info table into temp.lexmark.prtgeninfos, which GetLexmarkModelName and
			// GetLxmkSerial consume.
			yield return new MonitoringRule
			{
				Id = "GetLexmarPrtGenInfos",
				Key = "temp.lexmark.prtgeninfos",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder")
				),
				Execution = async (param, ctx, ct) =>
				{
					// WalkTableAsync maps each returned PDU onto a row object through
					// GetPropertyFromPdu, decoding strings with the context's encodings.
					var infos = await ctx.Snmp.WalkTableAsync<LexmarkPrtGenInfos>(KnownOids.Lexmark.PrinterGenInfosTableEntry, LexmarkPrtGenInfos.GetPropertyFromPdu, ct, ctx.Encodings);
					// A null or empty walk becomes Invalid; otherwise only the first row is kept
					// and any further rows are dropped.
					if (infos == null || infos.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(infos.First());
				},
			};

			// Same pattern as the general-info rule, but for the device table; its single first
			// row lands in temp.lexmark.mps.device for the model and serial rules.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsDeviceInfos",
				Key = "temp.lexmark.mps.device",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder")
				),
				Execution = async (param, ctx, ct) =>
				{
					// Only infos.First() survives below, so a device exposing several rows
					// contributes just the first one.
					var infos = await ctx.Snmp.WalkTableAsync<LexmarkMpsDevice>(KnownOids.Lexmark.DeviceTableEntry, LexmarkMpsDevice.GetPropertyFromPdu, ct, ctx.Encodings);
					if (infos == null || infos.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(infos.First());
				},
			};

			// Merges earlier generic capability results with two Lexmark sources (the hardware
			// inventory walk and the general counters) into one JSON object at
			// temp.lexmark.capabilities. The four Lexmark* publishing rules further down each read
			// one flag from that object, and GenerateLexmarkCounters passes it to the life-count
			// fallback.
			yield return new MonitoringRule()
			{
				Id = "GetLexmarkCapabilities",
				Key = "temp.lexmark.capabilities",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp_result_is_mfp", false),
					Prerequisite.Completed("temp_result_is_color_capable", false),
					Prerequisite.Completed("temp_result_is_duplex_capable", false),
					Prerequisite.Completed("temp_result_is_large_capable", false),
					Prerequisite.Completed("temp_result_is_scan_capable", false),
					Prerequisite.Completed("temp_result_is_fax_capable", false),
					Prerequisite.Completed("temp.lexmark.generalcounters")
				),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// Starting values come from earlier results and may be null when unknown. The
					// code below only ever raises a flag to true, so a true from an earlier rule
					// is never lowered.
					var isMfp = param.Get<bool?>("temp_result_is_mfp");
					var isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					var isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
					var isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
					var isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					var isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");

					// Walks the hardware inventory subtree; each returned packet describes one
					// installed component, whose type code sits in the first varbind.
					var lxmkHwInventoryOid = Oid.FromOid("1.3.6.1.4.1.641.6.3.1.1.3");
					var lxmkPacketList = await ctx.Snmp.Walk(lxmkHwInventoryOid, ct);
					if (lxmkPacketList.Count > 0)
					{
						foreach (var packet in lxmkPacketList)
						{
							// Invalid packets and packets whose first varbind is not an Int32 are
							// skipped rather than ending the scan.
							if (packet == null || packet.IsValid == false)
								continue;
							if (packet[0].TryGetValueAsInt32(out int type) == false)
								continue;

							// Only fax, duplexer and scanner types (built in or option) change a
							// flag; any other type code falls through the switch. A scanner marks
							// the device as both MFP and scan capable.
							switch ((SnmpMIB.LexmarkHwInventoryType) type)
							{
								case SnmpMIB.LexmarkHwInventoryType.FaxCard:
								case SnmpMIB.LexmarkHwInventoryType.OptionFaxCard:
								{
									isFaxCapable = true;
									break;
								}
								case SnmpMIB.LexmarkHwInventoryType.Duplexer:
								case SnmpMIB.LexmarkHwInventoryType.OptionDuplexer:
								{
									isDuplexCapable = true;
									break;
								}
								case SnmpMIB.LexmarkHwInventoryType.Scanner:
								case SnmpMIB.LexmarkHwInventoryType.OptionScanner:
								{
									isMfp = true;
									isScanCapable = true;
									break;
								}
							}
						}
					}

					// Presence, not magnitude, is the evidence: a Fax counter that reads 0 still
					// has a value and so sets fax capability. The same holds for any of the three
					// scan counters.
					var counters = param.Get<GeneralCounters>("temp.lexmark.generalcounters");
					if (counters != null)
					{
						if (counters.Fax.HasValue)
						{
							isFaxCapable = true;
						}

						if (counters.Scan.HasValue || counters.SimplexAdfScan.HasValue || counters.DuplexAdfScan.HasValue)
						{
							isMfp = true;
							isScanCapable = true;
						}
					}

					// Flags that no source resolved become false. Colour and large-format are
					// never inferred here, so they keep the earlier result and fall to false
					// through ?? when building the object.
					if (isDuplexCapable.HasValue == false)
						isDuplexCapable = false;

					if (isMfp.HasValue == false)
						isMfp = false;

					if (isScanCapable.HasValue == false)
						isScanCapable = false;

					if (isFaxCapable.HasValue == false)
						isFaxCapable = false;

					// These property names are read verbatim by the publishing rules ("isMFP"
					// keeps its capitals), so changing a name here silently turns the matching
					// result into false.
					var results = new JsonObject
					{
						["isMFP"] = isMfp ?? false,
						["isColorCapable"] = isColorCapable ?? false,
						["isDuplexCapable"] = isDuplexCapable ?? false,
						["isLargeCapable"] = isLargeCapable ?? false,
						["isScanCapable"] = isScanCapable ?? false,
						["isFaxCapable"] = isFaxCapable ?? false,
					};

					return DetectedValue.MakePrettyGoodValue(results);
				},
			};
			// Publishes one flag from the capabilities object with reliability 1. A missing object
			// or missing key yields false rather than Invalid, so this rule always produces a
			// value once its prerequisite passes.
			yield return new MonitoringRule
			{
				Id = "LexmarkCanScan",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Exists("temp.lexmark.capabilities", false),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					var lxmkCapacitiesAttri = param.Get<JsonObject>("temp.lexmark.capabilities");
					bool? isScanCap = lxmkCapacitiesAttri?.Get<bool?>("isScanCapable") ?? null;

					return Task.FromResult(DetectedValue.MakeGoodValue(isScanCap ?? false));
				},
			};

			// Same shape as LexmarkCanScan, reading isDuplexCapable.
			yield return new MonitoringRule
			{
				Id = "LexmarkCanDuplex",
				Key = "result_is_duplex_capable",
				Prerequisites = Prerequisite.Exists("temp.lexmark.capabilities", false),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					var lxmkCapacitiesAttri = param.Get<JsonObject>("temp.lexmark.capabilities");
					bool? isDuplex = lxmkCapacitiesAttri?.Get<bool?>("isDuplexCapable") ?? null;
					return Task.FromResult(DetectedValue.MakeGoodValue(isDuplex ?? false));
				},
			};

			// Same shape as LexmarkCanScan, reading isFaxCapable.
			yield return new MonitoringRule
			{
				Id = "LexmarkCanFax",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.Exists("temp.lexmark.capabilities", false),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					var lxmkCapacitiesAttri = param.Get<JsonObject>("temp.lexmark.capabilities");
					bool? isFax = lxmkCapacitiesAttri?.Get<bool?>("isFaxCapable") ?? null;
					return Task.FromResult(DetectedValue.MakeGoodValue(isFax ?? false));
				},
			};

			// Same shape as LexmarkCanScan, reading the capitalised isMFP key.
			yield return new MonitoringRule
			{
				Id = "LexmarkIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.Exists("temp.lexmark.capabilities", false),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					var lxmkCapacitiesAttri = param.Get<JsonObject>("temp.lexmark.capabilities");
					bool? isMfp = lxmkCapacitiesAttri?.Get<bool?>("isMFP") ?? null;
					return Task.FromResult(DetectedValue.MakeGoodValue(isMfp ?? false));
				},
			};

			// Walks the supplies statistics table and keeps every row as a list;
			// GenerateLexmarkSupplies matches these rows to generic supplies by Index.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsSupplies",
				Key = "temp.lexmark.mps.supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder")
				),
				Execution = async (param, ctx, ct) =>
				{
					var mpsSuppliesStatsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.4.1.1");
					var mpsSuppliesStats = await ctx.Snmp.WalkTableAsync<LexmarkMpsSuppliesStats>(mpsSuppliesStatsOid, LexmarkMpsSuppliesStats.GetPropertyFromPdu, ct, ctx.Encodings);
					// The result is used without a null test; only an empty list is turned into
					// Invalid.
					if (mpsSuppliesStats.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(mpsSuppliesStats);
				},
			};

			// Walks the supplies inventory table into temp.lexmark.mps.inventory.supplies, with
			// the same empty-means-Invalid rule.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsInventorySupplies",
				Key = "temp.lexmark.mps.inventory.supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder")
				),
				Execution = async (param, ctx, ct) =>
				{
					var supplyInventoryOid = KnownOids.Lexmark.SupplyInventoryOid;
					var supplyInventory = await ctx.Snmp.WalkTableAsync<LexmarkMpsSuppliesInventory>(supplyInventoryOid, LexmarkMpsSuppliesInventory.GetPropertyFromPdu, ct, ctx.Encodings);
					if (supplyInventory.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(supplyInventory);
				},
			};

			// Builds the intermediate supply list: one DetectedSupply per generic print MIB
			// supply, enriched with Lexmark statistics where the indexes match. Without any
			// generic supplies the rule is Invalid, since the Lexmark rows alone never create a
			// supply.
			yield return new MonitoringRule
			{
				Id = "GenerateLexmarkSupplies",
				Key = "temp_result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.bravevo.checksupplies", false),
					Prerequisite.Completed("temp.lexmark.mps.supplies", false),
					Prerequisite.Completed("temp.lexmark.mps.inventory.supplies", false),
					Prerequisite.EqualTo("result_oem", "lexmark")
				),
				Execution = (param, ctx, ct) =>
				{
					var bravevoSupplyList = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
					if (bravevoSupplyList == null || bravevoSupplyList.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);
					// Capacity matches the source list, as each generic supply yields exactly one
					// detected supply, in the same order.
					var detectedSupplyList = new List<AgentAndBackendCommons.Shared.Supplies.DetectedSupply>(bravevoSupplyList.Count);
					// Read as a plain bool, so an absent setting is passed to the helper as
					// whatever default param.Get gives for bool.
					var ignoreLifecycleReverseWaste = param.Get<bool>("ignore.lifecycle.reversewaste");
					foreach (var supply in bravevoSupplyList)
					{
						var detectedSupply = BravevoSuppliesHelpers.CreateBravevoSupply(supply, ignoreLifecycleReverseWaste);
						detectedSupplyList.Add(detectedSupply);
					}

					var lexmarkSupplyStats = param.Get<List<LexmarkMpsSuppliesStats>>("temp.lexmark.mps.supplies");
					var lxmkSuppliesInventory = param.Get<List<LexmarkMpsSuppliesInventory>>("temp.lexmark.mps.inventory.supplies");
					if (lexmarkSupplyStats != null)
					{
						foreach (var supplyStats in lexmarkSupplyStats)
						{
							if (supplyStats == null)
								continue;
							// Index is the join key between the two sources. SingleOrDefault
							// throws if two detected supplies share an Index, and a statistics row
							// whose Index matches none is skipped.
							var supply = detectedSupplyList.SingleOrDefault(x => x.Index == supplyStats.Index);
							if (supply == null)
								continue;
							// These four fields are overwritten unconditionally, so a null in the
							// Lexmark row replaces whatever CreateBravevoSupply filled in.
							supply.Model = supplyStats.PartNumber;
							supply.SerialNumber = supplyStats.SerialNumber;
							supply.InstallDate = supplyStats.InstallDate;
							supply.PageCountAtInstall = supplyStats.PageCountAtInstall;
						}
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(detectedSupplyList));
				},
			};

			// Promotes temp_result_supplies to result_supplies after running CheckSupplyCoherence
			// on every entry; the same list instance is then published with MakeSureValue.
			yield return new MonitoringRule
			{
				Id = "PublishLexmarkSupplies",
				Key = "result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
				Execution = (param, ctx, ct) =>
				{
					var suppliesList = param.Get<List<AgentAndBackendCommons.Shared.Supplies.DetectedSupply>>("temp_result_supplies");
					if (suppliesList == null || suppliesList.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);
					foreach (var supply in suppliesList)
					{
						BravevoSuppliesHelpers.CheckSupplyCoherence(supply);
					}

					return Task.FromResult(DetectedValue.MakeSureValue(suppliesList));
				},
			};

			// Reads the general counters subtree as a single object rather than a table. It runs
			// only when temp.counters.totalcnt.haschanged is true, and its result feeds both the
			// capability rule and the counter fallback in GenerateLexmarkCounters.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkGeneralCounters",
				Key = "temp.lexmark.generalcounters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var generalCountersOid = Oid.FromOid("1.3.6.1.4.1.641.2.1.5");
					// WalkObjectAsync folds every PDU under the subtree into one GeneralCounters
					// instance; a null result is the only failure case checked.
					var generalCounters = await ctx.Snmp.WalkObjectAsync<GeneralCounters>(generalCountersOid, GeneralCounters.GetPropertyFromPdu, ct, ctx.Encodings);

					if (generalCounters == null)
						return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(generalCounters);
				},
			};

			// Paper usage counts by count type and unit, the main input for
			// GenerateLexmarkCounters; like the other MPS counter walks it is gated on the
			// total-count change flag.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsPaperGeneralCounters",
				Key = "temp.lexmark.mps.papergeneral.counters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var paperGeneralCountsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.1.1");
					var paperGeneralCounts = await ctx.Snmp.WalkTableAsync<PaperGeneral>(paperGeneralCountsOid, PaperGeneral.GetPropertyFromPdu, ct, ctx.Encodings);
					if (paperGeneralCounts.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(paperGeneralCounts);
				},
			};

			// Per-size side counts with mono and colour columns, later grouped by Size into
			// per-size and large/small page counters.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsPaperSidesCounters",
				Key = "temp.lexmark.mps.sides.counters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var paperSidesCountsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.2.1");
					var paperSidesCounts = await ctx.Snmp.WalkTableAsync<PaperSides>(paperSidesCountsOid, PaperSides.GetPropertyFromPdu, ct, ctx.Encodings);
					if (paperSidesCounts.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(paperSidesCounts);
				},
			};

			// Per-size sheet counts, later grouped into per-size and large/small sheet counters.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsPaperSheetsCounters",
				Key = "temp.lexmark.mps.sheets.counters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var paperSheetsCountsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.3.1");
					var paperSheetsCounts = await ctx.Snmp.WalkTableAsync<PaperSheets>(paperSheetsCountsOid, PaperSheets.GetPropertyFromPdu, ct, ctx.Encodings);
					if (paperSheetsCounts.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(paperSheetsCounts);
				},
			};

			// Scan count rows, handed unchanged to LexmarkHelpers.HandleLexmarkScanCounters at the
			// end of counter generation.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkMpsScanCounters",
				Key = "temp.lexmark.mps.scan.counters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var scanCountsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.3.1.1");
					
					var scanCounts = await ctx.Snmp.WalkTableAsync<ScanCount>(scanCountsOid, ScanCount.GetPropertyFromPdu, ct, ctx.Encodings);
					if (scanCounts.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(scanCounts);
				},
			};

			// Walks the N-up counts table into temp.lexmark.mps.nup.counters, with an empty walk
			// reported as Invalid.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkNupCounters",
				Key = "temp.lexmark.mps.nup.counters",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var nupCountsOid = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.4.1");
					var nupCounts = await ctx.Snmp.WalkTableAsync<PaperNup>(nupCountsOid, PaperNup.GetPropertyFromPdu, ct, ctx.Encodings);
					if (nupCounts.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(nupCounts);
				},
			};

			// Produces counters.values in stages: paper general rows give device counters plus
			// calculated page totals and click copies; side rows give per-size and large/small
			// page counters; sheet rows give per-size and large/small sheet counters; then clicks
			// and sheets give a duplex/simplex split. If all of that yields nothing, general
			// counters are tried, then the life count. Scan counters are appended last.
			yield return new MonitoringRule
			{
				Id = "GenerateLexmarkCounters",
				Key = "counters.values",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false),
					Prerequisite.Completed("temp.lexmark.generalcounters", false),
					Prerequisite.Completed("temp.lexmark.mps.papergeneral.counters", false),
					Prerequisite.Completed("temp.lexmark.mps.sheets.counters", false),
					Prerequisite.Completed("temp.lexmark.mps.sides.counters", false),
					Prerequisite.Completed("temp.lexmark.mps.scan.counters", false),
					Prerequisite.Completed("printmib.prtmarkerlifecount", false),
					Prerequisite.Completed("temp.lexmark.capabilities")
				),
				Execution = (param, ctx, ct) =>
				{
					var papergeneralcountsList = param.Get<List<PaperGeneral>>("temp.lexmark.mps.papergeneral.counters");
					var papersheetscountsList = param.Get<List<PaperSheets>>("temp.lexmark.mps.sheets.counters");
					var papersidescountsList = param.Get<List<PaperSides>>("temp.lexmark.mps.sides.counters");
					var scancountsList = param.Get<List<ScanCount>>("temp.lexmark.mps.scan.counters");
					var generalCounters = param.Get<GeneralCounters>("temp.lexmark.generalcounters");

					var backendCounters = new List<Counter>();

					if (papergeneralcountsList != null && papergeneralcountsList.Count > 0)
					{
						// Accumulators start as None; after the loop, each page total is emitted
						// only if at least one matching page-unit row added to it.
						CounterValue pagesBlankPrintCnter = CounterValue.None;
						CounterValue pagesPrintCnter = CounterValue.None;
						CounterValue pagesCopyCnter = CounterValue.None;
						CounterValue pagesBlankCnter = CounterValue.None;
						CounterValue pagesBlankCopyCnter = CounterValue.None;
						CounterValue pagesReceivedFaxCnter = CounterValue.None;
                        foreach (var papergeneralcount in papergeneralcountsList)
						{
							// Rows missing a unit or a value contribute nothing. The unit of each
							// counter comes from the row itself, so the same count type can appear
							// once per unit.
							if (papergeneralcount.Unit.HasValue)
							{
								LexmarkHelpers.TryConvertLexmarkUnitToBravevoCounterUnit(papergeneralcount.Unit.Value,
									out CounterUnit counterUnit);
								if (papergeneralcount.Value.HasValue)
								{
									var value = papergeneralcount.Value.GetValueOrDefault();
									// Each recognised count type maps to one device-sourced
									// counter key; types not listed here are ignored.
									switch (papergeneralcount.Type)
									{
										case SnmpMIB.LexmarkPaperGeneralCountType.TotalSafe:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Total(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.TotalMonoSafe:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Total().InMonochrome(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.TotalColorSafe:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Total().InColor(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.UsbDirect:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Total().OfType(FunctionType.usbPrint), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.PrintTotal:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Print(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.PrintMono:
											// Only page-unit component rows feed the calculated
											// totals: Pages.Print is PrintMono + PrintColor +
											// BlankPrint. PrintTotal and the other *Total types
											// are left out, so nothing is counted twice. Example:
											// PrintMono 1000, PrintColor 200 and BlankPrint 5
											// pages give Pages.Print = 1205, tagged calculated.
											if (counterUnit == CounterUnit.page)
											{
												pagesPrintCnter += value;
											}
												
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Print().InMonochrome(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.PrintColor:
											if (counterUnit == CounterUnit.page)
											{
												pagesPrintCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Print().InColor(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.CopyTotal:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Copy(), value, ValueFiability.fromDevice));
											break;
										// Copy follows the same rule as print: CopyMono +
										// CopyColor + BlankCopy pages make Pages.Copy.
										case SnmpMIB.LexmarkPaperGeneralCountType.CopyMono:
											if (counterUnit == CounterUnit.page)
											{
												pagesCopyCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Copy().InMonochrome(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.CopyColor:
											if (counterUnit == CounterUnit.page)
											{
												pagesCopyCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Copy().InColor(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.FaxTotal:
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).FaxIn(), value, ValueFiability.fromDevice));
											break;
										// Received fax pages are FaxMono + FaxColor + BlankFax,
										// published as Pages.FaxIn.
										case SnmpMIB.LexmarkPaperGeneralCountType.FaxMono:
											if (counterUnit == CounterUnit.page)
											{
												pagesReceivedFaxCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).FaxIn().InMonochrome(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.FaxColor:
											if (counterUnit == CounterUnit.page)
											{
												pagesReceivedFaxCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).FaxIn().InColor(), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.BlankTotal:
											if (counterUnit == CounterUnit.page)
											{
												pagesBlankCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Total().In(ColorType.blank), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.BlankPrint:
											if (counterUnit == CounterUnit.page)
											{
												pagesPrintCnter += value;
												pagesBlankPrintCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Print().In(ColorType.blank), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.BlankCopy:
											if (counterUnit == CounterUnit.page)
											{
												pagesCopyCnter += value;
												pagesBlankCopyCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).Copy().In(ColorType.blank), value, ValueFiability.fromDevice));
											break;
										case SnmpMIB.LexmarkPaperGeneralCountType.BlankFax:
											if (counterUnit == CounterUnit.page)
											{
												pagesReceivedFaxCnter += value;
											}
											backendCounters.Add(Counter.Make(CounterKey.In(counterUnit).FaxIn().In(ColorType.blank), value, ValueFiability.fromDevice));
											break;
									}
								}
							}
						}

						// The calculated totals are appended after all device-sourced rows, so
						// they take part in the click duplication that follows.
						if (pagesCopyCnter.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Pages.Copy(),(double)pagesCopyCnter,ValueFiability.calculated));
						}

						if (pagesPrintCnter.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Pages.Print(),(double)pagesPrintCnter,ValueFiability.calculated));
						}

						if (pagesReceivedFaxCnter.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Pages.FaxIn(),(double)pagesReceivedFaxCnter,ValueFiability.calculated));
						}

						// Every page-unit counter gathered so far, calculated totals included, is
						// copied under the click unit with estimated reliability. For example,
						// Pages.Print 1205 gains a click print counter of 1205.
						var technoCounters = new List<Counter>();
						var ignoreTechno = false;
						foreach (var vendorBackendCounter in backendCounters)
						{
							if (vendorBackendCounter.Key.Unit == CounterUnit.page)
							{
								if (ignoreTechno)
								{
									if (vendorBackendCounter.Key.Type == FunctionType.total
									    && vendorBackendCounter.Key.Size == PaperSizeCategory.any
									    && vendorBackendCounter.Key.Color == ColorType.bw
									    && vendorBackendCounter.Key.Duplex == DuplexMode.both
									    && vendorBackendCounter.Key.Coverage == Coverage.unknown)
									{
										technoCounters.Add(Counter.Make(vendorBackendCounter.Key.As(CounterUnit.click),
											(double)((CounterValue)vendorBackendCounter.Value + pagesBlankCnter),
											ValueFiability.estimated));
										continue;
									}
								}

								technoCounters.Add(Counter.Make(vendorBackendCounter.Key.As(CounterUnit.click), vendorBackendCounter.Value, ValueFiability.estimated));
							}
						}
						// The copies are added only after the loop because adding to
						// backendCounters while enumerating it would throw
						// InvalidOperationException.
						backendCounters.AddRange(technoCounters);
					}

					// Side counts are grouped by Size; rows with a null Size form a group that the
					// HasValue test skips.
					if (papersidescountsList != null && papersidescountsList.Count > 0)
					{
						CounterValue largeMonoCntr = CounterValue.None;
						CounterValue largeColorCntr = CounterValue.None;
						CounterValue largeTotalCntr = CounterValue.None;
						CounterValue smallMonoCntr = CounterValue.None;
						CounterValue smallColorCntr = CounterValue.None;
						CounterValue smallTotalCntr = CounterValue.None;
						foreach (var papergroup in papersidescountsList.GroupBy(c => c.Size))
						{
							if (papergroup.Key.HasValue)
							{
								// IsLargePage decides whether this size group is added to the
								// large or the small totals below.
								LexmarkHelpers.TryGetPageSize(papergroup.Key.Value, out PageSize pageSize);
								var isLargeSize = RulesDataInit.IsLargePage(pageSize);

								// Mono and colour are summed separately across every row of the
								// size group, and the group total is their sum.
								CounterValue papergrpmonototalcnt = CounterValue.None;
								CounterValue papergrpcolortotalcnt = CounterValue.None;
								foreach (var papergrp in papergroup)
								{
									papergrpmonototalcnt += papergrp.MonoSafe;
									papergrpcolortotalcnt += papergrp.ColorSafe;
								}
								var papergrptotalcount = (papergrpmonototalcnt + papergrpcolortotalcnt);
								// Per-size counters are added only when the group total is
								// positive, but the large/small sums below still take zero groups
								// in. Example: a small size with mono 800 and colour 100 gives 900
								// pages for that size, 800 mono and 100 colour, and adds the same
								// amounts to the small totals.
								if (papergrptotalcount.HasValue && (double)papergrptotalcount > 0)
								{
									backendCounters.Add(Counter.Make(CounterKey.Pages.In(pageSize), (double)papergrptotalcount, ValueFiability.calculated));
									if (papergrpmonototalcnt.HasValue)
									{
										backendCounters.Add(Counter.Make(CounterKey.Pages.InMonochrome().In(pageSize), (double)papergrpmonototalcnt, ValueFiability.calculated));
									}
									if (papergrpcolortotalcnt.HasValue)
									{
										backendCounters.Add(Counter.Make(CounterKey.Pages.InColor().In(pageSize), (double)papergrpcolortotalcnt, ValueFiability.calculated));
									}
								}

								if (isLargeSize)
								{
									largeTotalCntr += papergrptotalcount;
									largeMonoCntr += papergrpmonototalcnt;
									largeColorCntr += papergrpcolortotalcnt;
								}
								else
								{
									smallTotalCntr += papergrptotalcount;
									smallMonoCntr += papergrpmonototalcnt;
									smallColorCntr += papergrpcolortotalcnt;
								}
							}
						}

						// The large and small totals are published once all groups are summed; the
						// mono and colour breakdowns appear only under a total that has a value.
						if (largeTotalCntr.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Pages.Large(), (double)largeTotalCntr, ValueFiability.calculated));
							if (largeMonoCntr.HasValue)
							{
								backendCounters.Add(Counter.Make(CounterKey.Pages.Large().InMonochrome(), (double)largeMonoCntr, ValueFiability.calculated));
							}
							if (largeColorCntr.HasValue)
							{
								backendCounters.Add(Counter.Make(CounterKey.Pages.Large().InColor(), (double)largeColorCntr, ValueFiability.calculated));
							}
						}

						if (smallTotalCntr.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Pages.Small(), (double)smallTotalCntr, ValueFiability.calculated));
							if (smallMonoCntr.HasValue)
							{
								backendCounters.Add(Counter.Make(CounterKey.Pages.Small().InMonochrome(), (double)smallMonoCntr, ValueFiability.calculated));
							}
							if (smallColorCntr.HasValue)
							{
								backendCounters.Add(Counter.Make(CounterKey.Pages.Small().InColor(), (double)smallColorCntr, ValueFiability.calculated));
							}
						}
					}

					if (papersheetscountsList != null && papersheetscountsList.Count > 0)
					{
						CounterValue sheetLargeCntr = CounterValue.None;
						CounterValue sheetSmallCntr = CounterValue.None;
						// Rows without a Size are filtered out before grouping. ToDictionary keys
						// each group by its size, so Value in the loop is the whole group of rows.
						foreach (var papersheets in papersheetscountsList.Where(c => c.Size.HasValue).GroupBy(c => c.Size).ToDictionary(c => c.Key))
						{
							if (papersheets.Key.HasValue)
							{
								LexmarkHelpers.TryGetPageSize(papersheets.Key.Value, out PageSize pageSize);
								var isLargeSize = RulesDataInit.IsLargePage(pageSize);

								CounterValue papersheettotalcnt = CounterValue.None;
								foreach (var ps in papersheets.Value)
								{
									papersheettotalcnt += ps.Safe;
								}
								// Per-size sheet counters need a positive total, yet the
								// large/small sums take every group, as with the side counts.
								if ((int)papersheettotalcnt > 0)
								{
									backendCounters.Add(Counter.Make(CounterKey.Sheets.In(pageSize), (double)papersheettotalcnt, ValueFiability.calculated));
								}

								if (isLargeSize)
								{
									sheetLargeCntr += papersheettotalcnt;
								}
								else
								{
									sheetSmallCntr += papersheettotalcnt;
								}
							}
						}

						if (sheetLargeCntr.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Sheets.Large(), (double)sheetLargeCntr, ValueFiability.calculated));
						}

						if (sheetSmallCntr.HasValue)
						{
							backendCounters.Add(Counter.Make(CounterKey.Sheets.Small(), (double)sheetSmallCntr, ValueFiability.calculated));
						}
					}

					// Each duplex sheet makes two clicks and each simplex sheet one, so clicks
					// minus sheets equals duplex sheets and sheets minus that equals simplex
					// sheets. Example: 1500 clicks and 1200 sheets give 300 duplex and 900
					// simplex. Nothing is added when either total is missing or the difference is
					// not positive.
					var vclicks = backendCounters.Find(CounterKey.Clicks.Total());
					var vsheets = backendCounters.Find(CounterKey.Sheets.Total());
					if (vclicks != null && vsheets != null)
					{
						double duplexes = vclicks.Value - vsheets.Value;
						if (duplexes > 0)
						{
							backendCounters.Add(Counter.Make(CounterKey.Sheets.Total().InDuplex(), duplexes, ValueFiability.calculated));
							backendCounters.Add(Counter.Make(CounterKey.Sheets.Total().InSimplex(), vsheets.Value - duplexes, ValueFiability.calculated));
						}
					}

					// First fallback: only when no MPS table produced any counter is the list
					// replaced by the ones built from the general counters object.
					if (backendCounters.Count == 0)
					{
						backendCounters = LexmarkHelpers.HandleLexmarkGeneralCounters(generalCounters);
					}

					// Second fallback: the generic life count, shaped by the capability flags,
					// replaces the list when the general counters also gave nothing.
					if (backendCounters.Count == 0)
					{
						var lifeCountCounter = param.Get<Counter>("printmib.prtmarkerlifecount");
						if (lifeCountCounter != null)
						{
							var capabilitesAttri = param.Get<JsonObject>("temp.lexmark.capabilities");
							backendCounters = BravevoHelpers.GenerateCountersFromLifeCountAndCapabilities(lifeCountCounter, capabilitesAttri);
						}
					}

					// Scan counters are appended after both fallbacks, so their presence never
					// stops a fallback from running.
					if (scancountsList != null && scancountsList.Count > 0)
					{
						backendCounters.AddRange(LexmarkHelpers.HandleLexmarkScanCounters(scancountsList));
					}

					// Invalid only if every source above left the list empty; otherwise the
					// combined list is published as a good value.
					if (backendCounters.Count == 0)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					else
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(backendCounters));
					}
				},
			};

			// Reads the hostname from the first child under a vendor subtree, trimmed; a missing
			// packet or an empty string after trimming gives Invalid.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkHostName",
				Key = "network.hostname",
				Prerequisites = Prerequisite.EqualTo("result_oem", "lexmark", false),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					var oid = Oid.FromOid("1.3.6.1.4.1.641.1.5.7.6");
					var packet = await ctx.Snmp.GetFirstChild(oid, ct);
					if (packet == null)
						return DetectedValue.Invalid;
					var value = RulesHelpers.GetTrimmedString(packet);
					return string.IsNullOrEmpty(value) ? DetectedValue.Invalid : DetectedValue.MakeGoodValue(value);
				},
			};

			// The model name comes from LexmarkHelpers.GetModelName, which receives both the
			// device row and the general-info row; an empty name is Invalid. Unlike most rules
			// here, this one is gated on result_vendor.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "lexmark", false),
					Prerequisite.Completed("temp.lexmark.mps.device", false),
					Prerequisite.Completed("temp.lexmark.prtgeninfos", false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					var lxmkMpsDevice = param.Get<LexmarkMpsDevice>("temp.lexmark.mps.device");
					var lxmkPrtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.lexmark.prtgeninfos");
					var modelName = LexmarkHelpers.GetModelName(lxmkMpsDevice, lxmkPrtGenInfos);
					if (string.IsNullOrEmpty(modelName))
						return Task.FromResult(DetectedValue.Invalid);
					else
						return Task.FromResult(DetectedValue.MakePrettyGoodValue(modelName));
				},
			};

			// Serial number, chosen by LexmarkHelpers.GetSerialNumber from the same two rows as
			// the model name; an empty serial is Invalid.
			yield return new MonitoringRule
			{
				Id = "GetLxmkSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.lexmark.mps.device", false),
					Prerequisite.Completed("temp.lexmark.prtgeninfos", false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					var lxmkMpsDevice = param.Get<LexmarkMpsDevice>("temp.lexmark.mps.device");
					var lxmkPrtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.lexmark.prtgeninfos");
					var serial = LexmarkHelpers.GetSerialNumber(lxmkMpsDevice, lxmkPrtGenInfos);
					if (string.IsNullOrEmpty(serial))
						return Task.FromResult(DetectedValue.Invalid);
					else
						return Task.FromResult(DetectedValue.MakePrettyGoodValue(serial));
				},
			};

			// Walks the software inventory table; each row is a named module with a revision,
			// later turned into firmware entries.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkSoftwareInfos",
				Key = "temp.lexmark.mps.software",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Completed("temp.bravevo.generatedecoder")
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var softwareOid = KnownOids.Lexmark.SoftwareInventoryOid;
					var softwareEntries = await ctx.Snmp.WalkTableAsync<LexmarkMpsSoftware>(softwareOid, LexmarkMpsSoftware.GetPropertyFromPdu, ct, ctx.Encodings);
					if (softwareEntries.Count == 0)
						return DetectedValue.Invalid;
					else
						return DetectedValue.MakePrettyGoodValue(softwareEntries);
				},
			};

			// Runs only when the software inventory walk has failed, reading a single code
			// revision string as a firmware fallback.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkCodeRevision",
				Key = "temp.lexmark.gencoderevision",
				Reliability = 0.7,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Failed("temp.lexmark.mps.software")
				),
				Execution = async (param, ctx, ct) =>
				{
					var bravevoCodeRevisionInfoOid = Oid.FromOid("1.3.6.1.4.1.641.2.1.2.1.4.1");
					var revisionValue = await ctx.Snmp.GetFirstChild(bravevoCodeRevisionInfoOid, ct);
					// A null packet and a string that is empty after trimming both end in Invalid.
					if (revisionValue != null)
					{
						var returnValue = RulesHelpers.GetTrimmedString(revisionValue);
						if (!string.IsNullOrEmpty(returnValue))
						{
							return DetectedValue.MakePrettyGoodValue(returnValue);
						}
					}

					return DetectedValue.Invalid;
				},
			};

			// The Or prerequisite lets this run either on a completed software walk or, after that
			// walk failed, on a completed code revision. The software rows win when present.
			yield return new MonitoringRule
			{
				Id = "GetLexmarkFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.7,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "lexmark"),
					Prerequisite.Or(
						Prerequisite.Completed("temp.lexmark.mps.software"),
						Prerequisite.And(
							Prerequisite.Failed("temp.lexmark.mps.software"),
							Prerequisite.Completed("temp.lexmark.gencoderevision")
						)
					)
				),
				Execution = (param, ctx, ct) =>
				{
					// The module list maps one to one: each software row becomes a FirmwareEntry
					// with ModuleId from Name and Version from Revision.
					var softwareEntries = param.Get<List<LexmarkMpsSoftware>>("temp.lexmark.mps.software");
					if (softwareEntries != null && softwareEntries.Count > 0)
					{
						var firmwareEntries = new List<AgentAndBackendCommons.Shared.Devices.FirmwareEntry>(softwareEntries.Count);
						foreach (var swEntry in softwareEntries)
						{
							firmwareEntries.Add(new AgentAndBackendCommons.Shared.Devices.FirmwareEntry() { ModuleId = swEntry.Name, Version = swEntry.Revision });
						}
						return Task.FromResult(DetectedValue.MakeGoodValue(firmwareEntries));
					}
					else
					{
						// Fallback path: a non-empty code revision becomes the single entry
						// "Main"; otherwise the rule is Invalid.
						var codeRevision = param.Get<string>("temp.lexmark.gencoderevision");
						if (string.IsNullOrEmpty(codeRevision))
							return Task.FromResult(DetectedValue.Invalid);
						else
						{
							return Task.FromResult(DetectedValue.MakeGoodValue(new List<AgentAndBackendCommons.Shared.Devices.FirmwareEntry>(1) { AgentAndBackendCommons.Shared.Devices.FirmwareEntry.Return("Main", codeRevision) }));
						}
					}
				},
			};
		}
	}
}
