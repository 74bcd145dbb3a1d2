/*
 * Defines the Brother rule set for an SNMP-based expert system. Each rule declares the key it
 * produces, prerequisites on keys produced elsewhere, a reliability and an async execution that
 * queries the device through ctx.Snmp. The counter rules form a chain. GetBrotherCounterSpecs
 * walks vendor tables to build a list of OID and CounterKey pairs. GetBrotherDeviceCounters reads
 * those OIDs. CorrectBrotherCounters merges duplicates and derives totals, surface, report and
 * scan counters. The supply rules form a second chain: a length-prefixed byte block of maintenance
 * percentages is decoded, merged into the print-MIB supply list, then coherence-checked and
 * published.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading.Tasks;
	using AgentAndBackendCommons.Shared.Devices;
	using AgentAndBackendCommons.Shared.Supplies;
	using Renvolia;
	using Renvolia.Collections;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.ExpertSystem.Models.Vendors.Brother.Custom;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
	using Renvolia.Monitoring.ExpertSystem.PrinterDb;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.PDL;

	/// <summary>
	/// Every rule is built inside GetRules. The static helpers below it do enum and code
	/// translation. DecodeBrotherValues and GetBrotherSupplyInformations are instance methods,
	/// called from the rule lambdas.
	/// </summary>
	[PublicAPI]
	public sealed class BrotherRules : IMonitoringRuleSet
	{

		public string RuleSetName => "Brother";

		/// <summary>
		/// Rules are yielded lazily in declaration order. They connect only through keys: a rule's
		/// Prerequisites and param.Get calls name the Key of another rule here, such as
		/// temp.lifecycle.countersspecs or temps.brother.maintenanceinformations.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Normalises the reported description into a bare lowercase model. For example,
			// "Brother XY-100 series" becomes "xy-100".
			yield return new MonitoringRule
			{
				Id = "GetBrotherModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "brother", false),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					var pack = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3"), ct).ConfigureAwait(false);

					// GetFirstChild yields null when nothing lies under the OID, so the model is
					// reported as invalid rather than empty.
					if (pack == null)
					{
						return DetectedValue.Invalid;
					}

					// Lowercasing first lets the ordinal prefix and suffix checks below match any
					// casing from the device.
					string model = pack.GetTrimmedStringOrEmpty().ToLowerInvariant();

					if (model.StartsWith("brother ", StringComparison.Ordinal))
					{
						// 8 is the length of "brother ", including its trailing space.
						model = model.Substring(8);
					}

					if (model.EndsWith(" series", StringComparison.Ordinal))
					{
						// 7 is the length of " series", including its leading space.
						model = model.Substring(0, model.Length - 7);
					}

					return DetectedValue.MakePrettyGoodValue(model);
				}
			};

			// Unlike the model rule, this rule keys off result_oem. An empty or whitespace-only
			// trimmed serial is invalid; anything else passes through CleanupSerialNumber.
			yield return new MonitoringRule
			{
				Id = "GetBrotherSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "brother", true),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var serialPacket = await ctx.Snmp.GetFirstChild(KnownOids.Brother.Serial, ct).ConfigureAwait(false);
					if (serialPacket == null)
					{
						return DetectedValue.Invalid;
					}

					var s = serialPacket.GetTrimmedString();
					return string.IsNullOrEmpty(s)
						? DetectedValue.Invalid
						: DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(s));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetBrotherFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9,
				Prerequisites = Prerequisite.EqualTo("result_oem", "brother", true),
				Execution = async (param, ctx, ct) =>
				{
					string? fw = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.4.1.2435.2.4.3.1240.6.5.0"), ct).ConfigureAwait(false);

					if (string.IsNullOrWhiteSpace(fw))
					{
						return DetectedValue.Invalid;
					}
					// Trimming before the prefix test lets leading blanks not hide the "Firmware
					// Ver." prefix. For example, " Firmware Ver.K 2.1" becomes "K", because only
					// the text before the first space is kept.
					fw = fw.Trim();
					if (fw.StartsWith($"Firmware Ver.", StringComparison.OrdinalIgnoreCase))
					{
						fw = fw.Substring($"Firmware Ver.".Length);
					}
					if (fw.Contains(' '))
					{
						fw = fw.Remove(fw.IndexOf(' '));
					}
					// The firmware is reported as a one-element list holding a single entry named
					// "Main".
					return DetectedValue.MakeGoodValue(new List<FirmwareEntry>(1) { FirmwareEntry.Return("Main", fw) });
				}
			};

			// Builds the list of (OID string, CounterKey, ValueFiability) tuples that
			// GetBrotherDeviceCounters reads back under the same key. Entries come from four
			// walks: paper size, function type, classified size/color, and scan type.
			yield return new MonitoringRule
			{
				Id = "GetBrotherCounterSpecs",
				Key = "temp.lifecycle.countersspecs",
				Prerequisites = Prerequisite.And(
					Prerequisite.Or(
						Prerequisite.EqualTo("result_vendor", "brother", true),
						Prerequisite.EqualTo("result_oem", "brother", true)
						),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					List<ISnmpPacket> res = await ctx.Snmp.Walk(KnownOids.Brother.PrintPagePaperSizeRoot, ct).ConfigureAwait(false);
					// With no paper-size rows the whole spec is invalid, and the three later walks
					// are never attempted.
					if (res.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					// Keyed by CounterKey, so a later row or a later walk with an equal key
					// overwrites the earlier OID. The last one wins.
					var result = new Dictionary<CounterKey, (string, ValueFiability)>();
					// Set when any paper-size row cannot be decoded as BrotherPaperSize. At the
					// end, every entry, including those from the other walks, is then tagged
					// weird.
					var weird = false;
					var a4Letter = false;
					var hasLetter = false;
					var hasA4 = false;
					CounterKey? colliding = null;
					int i = 0;

					foreach (var packet in res)
					{
						if (!TryGetEnumFromPacket<BrotherPaperSize>(packet, out var paperSize))
						{
							weird = true;
							continue;
						}

						var pageSize = GetPaperSizeFromBrotherEnum(paperSize);
						// Sizes that translate to Unknown (detectsensor, userdefined, or any
						// unmapped value) get no counter.
						if (pageSize == PageSize.Unknown) continue;

						hasA4 |= paperSize == BrotherPaperSize.a4;
						hasLetter |= paperSize == BrotherPaperSize.letter;
						// Several Brother sizes collapse to one PageSize (b5, b5Executive,
						// b5ISOShortEdge and b5JIS all give B5JIS), so they share this key.
						// PageSize.Other is filed under category other; every other size goes
						// under any.
						var counterKey = CounterKey.Pages.Total()
														.In(pageSize)
														.In(pageSize == PageSize.Other ? PaperSizeCategory.other : PaperSizeCategory.any);
						// The counter lives in a parallel table. Its OID is the per-size root plus
						// the last sub-identifier of this size row, so the row index pairs the
						// size with its count.
						var oidString = KnownOids.Brother.PrintPagePerSizeRoot.Add(packet.GetOid(0).Last).ToString();
						// a4Letter translates to A4Plus. Its key is remembered so it can be
						// dropped below.
						if (paperSize == BrotherPaperSize.a4Letter)
						{
							a4Letter = true;
							colliding = counterKey;
						}

						result[counterKey] = (oidString, ValueFiability.fromDevice);
						++i;
					}

					// When the device lists separate a4 and letter rows besides the combined
					// a4Letter row, the A4Plus key is removed so that only the separate sizes
					// remain.
					if (a4Letter && hasLetter && hasA4)
					{
						result.Remove(colliding!.Value);
					}

					var resClicks = await ctx.Snmp.Walk(KnownOids.Brother.PrintPagesFuncTypeRoot, ct).ConfigureAwait(false);
					if (resClicks.Count > 0)
					{
						foreach (var packet in resClicks)
						{
							if (!TryGetEnumFromPacket<BrotherFunctionType>(packet, out var functionType)) continue;

							// Decoded function types must be among the nine keys of
							// FunctionTypeCorrespondance. The dictionary indexer throws
							// KeyNotFoundException for any other.
							var counterKey = FunctionTypeCorrespondance[functionType];
							var oidString = KnownOids.Brother.PrintPagesPerFuncRoot.Add(packet.GetOid(0).Last).ToString();

							result[counterKey] = (oidString, ValueFiability.fromDevice);
						}
					}

					// Each row's numeric value is a size/color code translated by
					// TryGetSizeAndColor. For example, 705 gives A4 in color. The counter OID is
					// built from the data block's own OID rather than from packet.GetOid(0).
					var resClassified = await ctx.Snmp.Walk(KnownOids.Brother.PrintPagesClassifiedSxDxSizeRoot, ct).ConfigureAwait(false);
					if (resClassified.Count > 0)
					{
						foreach (var packet in resClassified)
						{
							if (packet == null || !packet.IsValid || packet.IsEmpty) continue;

							var data = packet[0];
							if (data != null && data.IsNumerical)
							{
								if (TryGetSizeAndColor(data.IntData, out var size, out var color))
								{
									var counterKey = CounterKey.Pages.Total().In(color).In(size);
									string? oidString = KnownOids.Brother.PrintPagesClassifiedSxDxCounterRoot.Add(data.Oid.Last).ToString();

									result[counterKey] = (oidString, ValueFiability.fromDevice);
								}
							}
						}
					}

					var resScan = await ctx.Snmp.Walk(KnownOids.Brother.ScanTypeRoot, ct).ConfigureAwait(false);
					if (resScan.Count > 0)
					{
						foreach (var packet in resScan)
						{
							// Only adf, adfdx and fb are mapped. The continue in the default
							// branch moves on to the next packet, not out of the switch.
							if (!TryGetEnumFromPacket<BrotherScanType>(packet, out var scanType)) continue;

							FunctionType functionType;
							switch (scanType)
							{
								case BrotherScanType.adf:
									functionType = FunctionType.scanADF;
									break;
								case BrotherScanType.adfdx:
									functionType = FunctionType.scanADFDX;
									break;
								case BrotherScanType.fb:
									functionType = FunctionType.scanFlatbed;
									break;
								default:
									continue;
							}

							var counterKey = CounterKey.Clicks.OfType(functionType);
							// Scan counts use ScanCountRoot plus the same last sub-identifier as
							// the scan-type row.
							result[counterKey] = (KnownOids.Brother.ScanCountRoot.Add(packet.GetOid(0).Last).ToString(), ValueFiability.fromDevice);
						}
					}

					// weird overrides every entry's fiability. Otherwise each tuple keeps
					// fromDevice.
					return DetectedValue.MakeGoodValue(
						weird
							? result.ToList(kv => (kv.Value.Item1, kv.Key, ValueFiability.weird))
							: result.ToList(kv => (kv.Value.Item1, kv.Key, kv.Value.Item2)));
				}
			};

			// Reads every OID listed by GetBrotherCounterSpecs and turns the readable,
			// non-negative values into counters, adding a total-clicks counter when none was read.
			yield return new MonitoringRule
			{
				Id = "GetBrotherDeviceCounters",
				Key = "temp.counters.device",
				Prerequisites = Prerequisite.And(
					Prerequisite.Or(
						Prerequisite.EqualTo("result_vendor", "brother", true),
						Prerequisite.EqualTo("result_oem", "brother", true)
						),
					Prerequisite.Exists("temp.lifecycle.countersspecs", useExisting: true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var specs = param.Get<List<(string, CounterKey, ValueFiability)>>("temp.lifecycle.countersspecs", required: true);
					// An empty spec list means there is nothing to read, so the rule is invalid.
					if (specs.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					// All OIDs are fetched in one request. The Zip below pairs answers with specs
					// by position and stops at the shorter sequence.
					var packets = await ctx.Snmp.GetSnmpDataBlocks(specs.Select(c => Oid.FromOid(c.Item1)), ct).ConfigureAwait(false);
					bool weird = specs.Any(c => c.Item3 == ValueFiability.weird);

					// Null, SNMP-null, non-numeric and negative values are dropped. Their specs
					// simply produce no counter.
					var counters = Enumerable.Zip(packets, specs, (packet, spec) => KeyValuePair.Create(spec, packet))
											 .Where(kvp => kvp.Value != null && !kvp.Value.IsNull && kvp.Value.IsNumerical)
											 .Select(kvp => KeyValuePair.Create(kvp.Key, kvp.Value.IntData))
											 .Where(kvp => kvp.Value >= 0)
											 .Select(kvp => Counter.Make(kvp.Key.Item2, kvp.Value, weird ? ValueFiability.weird : ValueFiability.fromDevice))
											 .ToList();

					// When no spec produced Clicks.Total, the first row under the marker
					// life-count root is used instead. GetNext may step past the table, which is
					// why the answer must be a child of that root. A negative value, or an answer
					// outside the table, invalidates the whole rule.
					if (!counters.Any(c => c.Key.Equals(CounterKey.Clicks.Total())))
					{
						var total = await ctx.Snmp.GetNext(KnownOids.PrintMib.PrtMarkerLifeCountRoot, ct).ConfigureAwait(false);
						if (!total.IsValid || !total.GetOid(0).IsChildOf(KnownOids.PrintMib.PrtMarkerLifeCountRoot))
						{
							return DetectedValue.Invalid;
						}

						var lifeValue = total[0].IntData;
						if (lifeValue >= 0) counters.Add(Counter.Make(CounterKey.Clicks.Total(), lifeValue, ValueFiability.fromDevice));
						else return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(counters);
				}
			};

			// Consolidates the device counters and derives total, color, mono, scan, print, report
			// and cm2 surface counters. It relies on the scan and color capability results.
			yield return new MonitoringRule
			{
				Id = "CorrectBrotherCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
					Prerequisite.Or(
						Prerequisite.EqualTo("result_vendor", "brother", true),
						Prerequisite.EqualTo("result_oem", "brother", true)
						),
					Prerequisite.Exists("temp.counters.device", false),
					Prerequisite.Exists("result_is_scan_capable", true),
					Prerequisite.Exists("result_is_color_capable", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					// Counters with equal keys are summed into one, which is marked calculated.
					// For example, two A4 totals of 100 and 50 become one A4 total of 150.
					var counters = param.Get<List<Counter>>("temp.counters.device", required: true).GroupBy(c => c.Key, CounterKey.Comparer.Default).Select(ig => Counter.Make(ig.Key, ig.Sum(cnt => cnt.Value), ig.Count() > 1 ? ValueFiability.calculated : ValueFiability.fromDevice)).ToList();
					// The dictionary shares the Counter objects of the list. Counter must be a
					// class for the assignment through the indexer further down to compile, so
					// that assignment updates the list entry too.
					var countersByKey = counters.ToDictionary(c => c.Key, CounterKey.Comparer.Default);
					var hasScannerCapabilities = param.Get<bool>("result_is_scan_capable");
					var hasColorCapabilities = param.Get<bool>("result_is_color_capable");
					var totalSurface = 0.0;
					var totalFaces = 0.0;
					var totalPages = 0.0;
					var totalMonoFunc = 0.0;
					var totalColorFunc = 0.0;
					var totalColorCounter = 0.0;
					var totalFaxC = 0.0;
					var totalMonoCounter = 0.0;
					var totalSc = 0.0;
					var hasColorPrint = false;
					foreach (var a in counters)
					{
						// Counters with a page size feed the surface and face totals. Counters
						// without one feed the function, color and scan totals.
						var size = a.Key.PageSize;
						if (size is not PageSize.Unknown)
						{
							// A size with no known surface is approximated as A4 and counted as
							// one face per page. For example, 10 such pages add 10 faces and 10 A4
							// surfaces.
							if (!PageSurfaces.TryGetValue(size, out double? surf) || surf == null)
							{
								totalFaces += a.Value;
								totalSurface += a.Value * PaperFormat.A4.Surface;//At least make an approximation
							}
							else
							{
								totalSurface += a.Value * surf.Value;
								// A counter whose key IsLargeFormat counts two faces per page. For
								// example, 30 pages give 60 faces.
								totalFaces += a.Key.IsLargeFormat() ? 2 * a.Value : a.Value;
							}
						}
						else
						{
							if (a.Key.Equals(CounterKey.Clicks.Total()))
							{
								totalPages = a.Value;
							}

							var functionType = a.Key.Type;

							// The mono and color function sums skip the total, scan, scanADF and
							// scanFlatbed types.
							if (a.Key.Color is ColorType.bw && functionType is not FunctionType.total and not FunctionType.scanADF and not FunctionType.scanFlatbed and not FunctionType.scan)
							{
								totalMonoFunc += a.Value;
							}

							if (a.Key.Color is not ColorType.bw && functionType is not FunctionType.total and not FunctionType.scanADF and not FunctionType.scanFlatbed and not FunctionType.scan)
							{
								totalColorFunc += a.Value;
							}

							if (a.Key.Color is ColorType.color)
							{
								hasColorPrint = true;
								totalColorCounter += a.Value;
							}

							if (a.Key.Color is ColorType.bw)
							{
								totalMonoCounter += a.Value;
							}

							// Any scan counter forces hasScannerCapabilities to true, even when
							// result_is_scan_capable was false.
							if (functionType == FunctionType.scanFlatbed || functionType == FunctionType.scanADF || functionType == FunctionType.scanADFDX)
							{
								totalSc += a.Value;
								hasScannerCapabilities = true;
							}
						}
					}

					if (totalSurface >= 0)
					{
						var surfCounter = CounterKey.In(CounterUnit.cm2);
						counters.Add(Counter.Make(surfCounter.Total(), totalSurface, ValueFiability.calculated));
					}

					// A zero or absent device total falls back to the larger function sum. For
					// example, mono 800 and color 200 give 800.
					var finalPagesTotal = Math.Abs(totalPages) < Double.Epsilon
						? Math.Max(totalMonoFunc, totalColorFunc)
						: totalPages;
					double d = 0;
					double totalFacesCalc;
					// The larger of pages and faces wins, and the gap becomes the report counter.
					// For example, pages 1000 and faces 950 give a total of 1000 and d = 50; faces
					// 1100 give 1100 and d = 100.
					if (finalPagesTotal > 0 && totalFaces > 0)
					{
						totalFacesCalc = GetMaxAndDiff(finalPagesTotal, totalFaces, out d);
					}
					else
					{
						totalFacesCalc = Math.Max(finalPagesTotal, totalFaces);
					}

					var totalCounter = Counter.Make(CounterKey.Clicks.Total(), totalFacesCalc, ValueFiability.calculated);
					// totalPages is non-zero only when a Clicks.Total counter exists, so the
					// indexer finds it here and its value is replaced in place.
					if (totalPages > 0 && Math.Abs(totalFacesCalc - totalPages) > Double.Epsilon)
					{
						countersByKey[totalCounter.Key].Value = totalFacesCalc;
					}

					var reportCounter = Counter.Make(CounterKey.Clicks.OfType(FunctionType.report), d, ValueFiability.calculated);
					var colorC = Counter.Make(CounterKey.Clicks.Total().InColor(), totalColorCounter, ValueFiability.calculated);
					var monoC = Counter.Make(CounterKey.Clicks.Total().InMonochrome(), totalMonoCounter, ValueFiability.calculated);
					var scanCounter = Counter.Make(CounterKey.Clicks.Scan(), totalSc, ValueFiability.calculated);
					// The calculated total is added only when the device gave none. Otherwise the
					// existing one was kept or corrected above.
					if (!countersByKey.ContainsKey(totalCounter.Key))
					{
						counters.Add(totalCounter);
					}

					// Color and mono totals are published only when at least one color counter was
					// seen.
					if (hasColorPrint)
					{
						counters.Add(colorC);
						counters.Add(monoC);
					}

					// A device with no color capability and no color counters gets its whole total
					// as monochrome.
					if (!hasColorCapabilities && !hasColorPrint)
					{
						counters.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), totalFacesCalc, ValueFiability.calculated));
					}

					if (hasScannerCapabilities && !countersByKey.ContainsKey(scanCounter.Key))
					{
						counters.Add(scanCounter);
					}

					// This is counted after the additions above, so the counters added there also
					// count as function types when their key type is not total.
					var hasFuncTypes = counters.Count(c => c.Key.Type != FunctionType.total) != 0;
					if (!hasScannerCapabilities && !hasFuncTypes)
					{
						counters.Add(Counter.Make(CounterKey.Clicks.Print(), totalFacesCalc, ValueFiability.calculated));
					}

					if (!hasScannerCapabilities && !hasColorCapabilities && !hasColorPrint && !hasFuncTypes)
					{
						counters.Add(Counter.Make(CounterKey.Clicks.Print().InMonochrome(), totalFacesCalc, ValueFiability.calculated));
					}

					// The report counter carries the gap d from GetMaxAndDiff, or 0 when only one
					// of pages and faces was positive.
					if (!countersByKey.ContainsKey(reportCounter.Key))
					{
						counters.Add(reportCounter);
					}

					return Task.FromResult(DetectedValue.MakeGoodValue(counters));
				}
			};

			// The device counts as scan-capable when GetNext from this OID lands on one of its
			// children. An invalid answer gives false rather than an invalid value.
			yield return new MonitoringRule
			{
				Id = "BrotherHasScanner",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Or(
					Prerequisite.EqualTo("result_vendor", "brother", true),
					Prerequisite.EqualTo("result_oem", "brother", true)
					),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var oid = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2");
					var result = await ctx.Snmp.GetNext(oid, ct).ConfigureAwait(false);
					if (!result.IsValid)
					{
						return DetectedValue.MakePrettyGoodValue(false);
					}

					bool hasScan = result.GetOid(0).IsChildOf(oid);
					return DetectedValue.MakePrettyGoodValue(hasScan);
				}
			};

			// Reads one byte block and decodes it into a map from BrotherMaintenanceType name to
			// value. A type byte not defined in the enum keeps its numeric text as the name.
			yield return new MonitoringRule
			{
				Id = "GetBrotherMaintenanceInformations",
				Key = "temps.brother.maintenanceinformations",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "brother", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", useExisting: true)),
				Execution = async (param, ctx, ct) =>
				{
					var res = new Dictionary<string, long>();
					var packet = await ctx.Snmp.GetFirstChild(KnownOids.Brother.MaintenanceInformations, ct).ConfigureAwait(false);
					if (packet == null)
					{
						return DetectedValue.Invalid;
					}

					// DecodeBrotherValues is lazy. A format error thrown mid-way ends the rule
					// after earlier pairs were added. A repeated type byte makes Dictionary.Add
					// throw ArgumentException.
					foreach ((var type, Slice value) in DecodeBrotherValues(packet.DataBlocks[0].RawData, true))
					{
						res.Add(((BrotherMaintenanceType)type).ToString(), value.ToInt64BE());
					}

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			// Builds supplies from the print-MIB list, then fills missing levels from the
			// maintenance percentages. The supplies list is required; the maintenance map may be
			// null.
			yield return new MonitoringRule
			{
				Id = "GenerateBrotherSupplies",
				Key = "temp_result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.bravevo.checksupplies", useExisting: false),
					Prerequisite.Completed("temps.brother.maintenanceinformations", false),
					Prerequisite.EqualTo("result_oem", "brother", true)
				),
				Execution = (param, ctx, ct) =>
				{
					var supMibs = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
					if (supMibs == null || supMibs.Count == 0)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					var res = new List<DetectedSupply>(supMibs.Count);

					var shouldReverseWasterLevel = param.Get<bool>("ignore.lifecycle.reversewaste");

					foreach (var s in supMibs)
					{
						var det = BravevoSuppliesHelpers.CreateBravevoSupply(s, shouldReverseWasterLevel);

						res.Add(det);
					}

					var maintenanceInfos = param.Get<Dictionary<string, long>>("temps.brother.maintenanceinformations");
					// Updates the DetectedSupply objects in res in place.
					GetBrotherSupplyInformations(res, maintenanceInfos, shouldReverseWasterLevel);

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(res));
				}
			};

			yield return new MonitoringRule
			{
				Id = "PublishBrotherSupplies",
				Key = "result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
				Execution = (param, ctx, ct) =>
				{
					// Every supply is coherence-checked before the list is published as a sure
					// value. A null or empty list is invalid.
					var res = param.Get<List<DetectedSupply>>("temp_result_supplies");
					if (res == null || res.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);
					foreach (var supply in res)
					{
						BravevoSuppliesHelpers.CheckSupplyCoherence(supply);
					}
					return Task.FromResult(DetectedValue.MakeSureValue(res));
				}
			};
		}

		/// <summary>
		/// Maps the nine Brother function codes to click keys for the function-type walk in
		/// GetBrotherCounterSpecs.
		/// </summary>
		private static Dictionary<BrotherFunctionType, CounterKey> FunctionTypeCorrespondance { get; } = new Dictionary<BrotherFunctionType, CounterKey> {
			{ (BrotherFunctionType)1, CounterKey.Clicks.Print() },
			{ (BrotherFunctionType)2, CounterKey.Clicks.FaxIn() },
			{ (BrotherFunctionType)3, CounterKey.Clicks.Copy() },
			{ (BrotherFunctionType)4, CounterKey.Clicks.Copy().InColor() },
			{ (BrotherFunctionType)5, CounterKey.Clicks.Print().InColor() },
			{ (BrotherFunctionType)6, CounterKey.Clicks.FaxIn().InColor() },
			{ (BrotherFunctionType)7, CounterKey.Clicks.Print().InMonochrome() },
			{ (BrotherFunctionType)8, CounterKey.Clicks.FaxIn().InMonochrome() },
			{ (BrotherFunctionType)9, CounterKey.Clicks.Copy().InMonochrome() }
		};

		/// <summary>
		/// Holds a pointer byte, a fixed byte and a value. ToString prints them as "Pointer |
		/// FixedValue | Value".
		/// </summary>
		public struct CartridgeLevel
		{
			public byte Pointer;

			public int Value;
			public byte FixedValue;

			public override string ToString()
			{
				return Pointer + " | " + FixedValue + " | " + Value;
			}
		}



		/// <summary>
		/// Returns false, leaving result at default, for an invalid or empty packet, a null or
		/// non-numeric first block, or a value that EnumHelper.TryCast rejects.
		/// </summary>
		private static bool TryGetEnumFromPacket<T>(ISnmpPacket packet, out T result)
		{
			result = default!;
			if (!packet.IsValid || packet.IsEmpty) return false;

			var data = packet[0];
			if (data.IsNull || !data.IsNumerical) return false;

			if (!packet[0].IsNumerical || !EnumHelper.TryCast(packet[0].IntData, out result)) return false;

			return true;
		}

		/// <summary>
		/// Argument order does not matter. For example, (950, 1000) and (1000, 950) both return
		/// 1000 with diff 50.
		/// </summary>
		private static double GetMaxAndDiff(double val1, double val2, out double diff)
		{
			var max = Math.Max(val1, val2);
			var min = Math.Min(val1, val2);

			diff = max - min;
			return max;
		}

		/// <summary>
		/// Retrieves a PageSize from brother card
		/// </summary>
		/// <param name="size">brother page size</param>
		/// <returns>PageSize</returns>
		private static PageSize GetPaperSizeFromBrotherEnum(BrotherPaperSize size)
		{
			// Unknown results are skipped by GetBrotherCounterSpecs. The three sizes mapped to
			// Other get category other there.
			switch (size)
			{
				case BrotherPaperSize.a3ISO:
					return PageSize.A3;
				case BrotherPaperSize.a3PLUS:
					return PageSize.A3Plus;
				case BrotherPaperSize.a4:
					return PageSize.A4;
				case BrotherPaperSize.a4Letter:
					return PageSize.A4Plus;
				case BrotherPaperSize.a4LONG:
					return PageSize.A4Plus;
				case BrotherPaperSize.a4ShortEdge:
					return PageSize.A4;
				case BrotherPaperSize.a5:
					return PageSize.A5;
				case BrotherPaperSize.a6:
					return PageSize.A6;
				case BrotherPaperSize.b4JIS:
					return PageSize.B4JIS;
				case BrotherPaperSize.b5:
					return PageSize.B5JIS;
				case BrotherPaperSize.b5Executive:
					return PageSize.B5JIS;
				case BrotherPaperSize.b5ISOShortEdge:
					return PageSize.B5JIS;
				case BrotherPaperSize.b5JIS:
					return PageSize.B5JIS;
				case BrotherPaperSize.b6:
					return PageSize.B6JIS;
				case BrotherPaperSize.b6A5A6:
					return PageSize.B6JIS;
				case BrotherPaperSize.b6JIS:
					return PageSize.B6JIS;
				case BrotherPaperSize.c5:
					return PageSize.C5;
				case BrotherPaperSize.com10:
					return PageSize.Com10;
				case BrotherPaperSize.custom:
					return PageSize.Other;
				case BrotherPaperSize.detectsensor:
					return PageSize.Unknown;
				case BrotherPaperSize.dl:
					return PageSize.DL;
				case BrotherPaperSize.dll:
					return PageSize.DL;
				case BrotherPaperSize.envelopes:
					return PageSize.Envelopes;
				case BrotherPaperSize.envelopesY4:
					return PageSize.EnvelopeY4;
				case BrotherPaperSize.executive:
					return PageSize.Executive;
				case BrotherPaperSize.executiveShortEdge:
					return PageSize.Executive;
				case BrotherPaperSize.folio:
					return PageSize.Folio;
				case BrotherPaperSize.hagaki:
					return PageSize.Hagaki;
				case BrotherPaperSize.inches3x5:
					return PageSize.IndexCard3x5;
				case BrotherPaperSize.largestEnvelopesTheWest:
					return PageSize.Other;
				case BrotherPaperSize.ledger:
					return PageSize.Ledger;
				case BrotherPaperSize.legal:
					return PageSize.Legal;
				case BrotherPaperSize.legalA4Long:
					return PageSize.LegalA4L;
				case BrotherPaperSize.letter:
					return PageSize.Letter;
				case BrotherPaperSize.letterShortEdge:
					return PageSize.Letter;
				case BrotherPaperSize.monarch:
					return PageSize.Monarch;
				case BrotherPaperSize.organaizerJ:
					return PageSize.OrganizerJ;
				case BrotherPaperSize.organaizerK:
					return PageSize.OrganizerK;
				case BrotherPaperSize.organaizerL:
					return PageSize.OrganizerL;
				case BrotherPaperSize.organaizerM:
					return PageSize.OrganizerM;
				case BrotherPaperSize.otherPage:
					return PageSize.Other;
				case BrotherPaperSize.userdefined:
					return PageSize.Unknown;
				default:
					return PageSize.Unknown;
			}
		}

		/// <summary>
		/// Only the twelve listed codes are accepted. For example, 912 gives A3 with ColorType.all.
		/// Any other code returns false with Unknown/all, and that row gets no counter.
		/// </summary>
		private static bool TryGetSizeAndColor(int sxDxPaperSize, out PageSize size, out ColorType color)
		{
			switch (sxDxPaperSize)
			{
				case 704:
					size = PageSize.A4;
					color = ColorType.bw;
					return true;
				case 705:
					size = PageSize.A4;
					color = ColorType.color;
					return true;
				case 912:
					size = PageSize.A3;
					color = ColorType.all;
					return true;
				case 700:
					size = PageSize.A3;
					color = ColorType.bw;
					return true;
				case 701:
					size = PageSize.A3;
					color = ColorType.color;
					return true;
				case 706:
					size = PageSize.A5;
					color = ColorType.bw;
					return true;
				case 707:
					size = PageSize.A5;
					color = ColorType.color;
					return true;
				case 708:
					size = PageSize.Legal;
					color = ColorType.bw;
					return true;
				case 709:
					size = PageSize.Legal;
					color = ColorType.color;
					return true;
				case 913:
					size = PageSize.IndexCard4x6;
					color = ColorType.all;
					return true;
				case 710:
					size = PageSize.IndexCard4x6;
					color = ColorType.bw;
					return true;
				case 711:
					size = PageSize.IndexCard4x6;
					color = ColorType.color;
					return true;
				default:
					size = PageSize.Unknown;
					color = ColorType.all;
					return false;
			}
		}

		/// <summary>
		/// Surface per PageSize, read in CorrectBrotherCounters. A missing or null entry falls back
		/// to the A4 surface.
		/// </summary>
		private static readonly Dictionary<PageSize, double?> PageSurfaces = RulesDataInit.PageSizeSurfaces;

		/// <summary>
		/// Permet de décoder les valeurs brother
		/// </summary>
		/// <param name="slice">Données à lire</param>
		/// <param name="hasFlag">Si les données contiennent des flags (0x01)</param>
		/// <returns>Une liste de byte et de slice, clé-valeur</returns>
		private IEnumerable<(byte, Slice)> DecodeBrotherValues(Slice slice, bool hasFlag)
		{
			// Records are a type byte, a flag byte that must be 0x01 when hasFlag is set, a length
			// byte, then that many value bytes. A single 0xFF ends the block and must be its last
			// byte. For example, 0A 01 02 00 64 FF yields (0x0A, 00 64), which ToInt64BE reads as
			// 100.
			var reader = slice.ToSliceReader();
			while (reader.PeekByte() != 0xFF)
			{
				var cmd = reader.ReadByte();

				if (hasFlag)
				{
					var flag = reader.ReadByte();
					if (flag != 0x01)
						throw new FormatException($"Invalid flag : expected 1 but was {flag}");
				}

				var l = reader.ReadByte();

				var value = reader.ReadBytes(l);

				yield return (cmd, value);
			}

			if (reader.ReadByte() != 0xFF)
				throw new FormatException("Truncated value missing required 0xFF");

			if (reader.HasMore)
				throw new FormatException("Extra bytes after value");
		}

		/// <summary>
		/// Fills only supplies whose Level is null or not positive, setting a percentage with
		/// MaxCapacity 100. Convert.ToInt32 throws OverflowException for values outside the int
		/// range.
		/// </summary>
		private void GetBrotherSupplyInformations(List<DetectedSupply> printMibSupplies, Dictionary<string, long> maintenanceInfos, bool shouldReverseWasterLevel)
		{
			// True only when the list holds exactly one Opc supply. That single drum takes the
			// overall drum percentage, falling back to the black one.
			var hasDrums = printMibSupplies.Count(x => x.Type == SupplyType.Opc) == 1;
			foreach (var sup in printMibSupplies)
			{
				// A null maintenance map leaves every supply unchanged.
				if (sup == null || maintenanceInfos == null) continue;
				if (sup.Level is > 0) continue;
				switch (sup.Type)
				{
					// Waste, developer and fuser-oil supplies never take a maintenance percentage.
					case SupplyType.WasteToner:
					case SupplyType.WasteInk:
					case SupplyType.Developer:
					case SupplyType.FuserOil:
						continue;
					case SupplyType.Opc:

						if (hasDrums)
						{
							if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifePercent.ToString(), out long all))
							{
								sup.Level = Convert.ToInt32(all);
								sup.MaxCapacity = 100;
								sup.Unit = SupplyUnit.Percent;
								continue;
							}

							if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifeBlackPercent.ToString(), out long drumLife))
							{
								sup.Level = Convert.ToInt32(drumLife);
								sup.MaxCapacity = 100;
								sup.Unit = SupplyUnit.Percent;
								continue;
							}

							continue;
						}

						// With zero or several drums, each drum takes the percentage of its own
						// color. A color without a matching key keeps its level.
						switch (sup.Color)
						{
							case MarkerColor.Black:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifeBlackPercent.ToString(), out long drumBlackLife))
								{
									sup.Level = Convert.ToInt32(drumBlackLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Cyan:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifeCyanPercent.ToString(), out long drumCyanLife))
								{
									sup.Level = Convert.ToInt32(drumCyanLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Magenta:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifeMagentaPercent.ToString(), out long drumMagentaLife))
								{
									sup.Level = Convert.ToInt32(drumMagentaLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Yellow:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.DrumLifeYellowPercent.ToString(), out long drumYellowLife))
								{
									sup.Level = Convert.ToInt32(drumYellowLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							default:
								continue;
						}
					case SupplyType.Toner:
					case SupplyType.Ink:
					case SupplyType.InkCartridge:
						{
							switch (sup.Color)
							{
								case MarkerColor.Black:
									if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeBlackPercent.ToString(), out long tonerBlackLife))
									{
										sup.Level = Convert.ToInt32(tonerBlackLife);
										sup.MaxCapacity = 100;
										sup.Unit = SupplyUnit.Percent;
									}

									continue;
								case MarkerColor.Cyan:
									if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeCyanPercent.ToString(), out long tonerCyanLife))
									{
										sup.Level = Convert.ToInt32(tonerCyanLife);
										sup.MaxCapacity = 100;
										sup.Unit = SupplyUnit.Percent;
									}

									continue;
								case MarkerColor.Magenta:
									if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeMagentaPercent.ToString(), out long tonerMagentaLife))
									{
										sup.Level = Convert.ToInt32(tonerMagentaLife);
										sup.MaxCapacity = 100;
										sup.Unit = SupplyUnit.Percent;
									}

									continue;
								case MarkerColor.Yellow:
									if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeYellowPercent.ToString(), out long tonerYellowLife))
									{
										sup.Level = Convert.ToInt32(tonerYellowLife);
										sup.MaxCapacity = 100;
										sup.Unit = SupplyUnit.Percent;
									}

									continue;
								default:
									continue;
							}
						}
					// These ribbon, wax and toner-cartridge types read the same per-color
					// toner-or-ink percentages as toner and ink.
					case SupplyType.InkRibbon:
					case SupplyType.SolidWax:
					case SupplyType.RibbonWax:
					case SupplyType.TonerCartridge:
						switch (sup.Color)
						{
							case MarkerColor.Black:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeBlackPercent.ToString(), out long tonerBlackLife))
								{
									sup.Level = Convert.ToInt32(tonerBlackLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Cyan:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeCyanPercent.ToString(), out long tonerCyanLife))
								{
									sup.Level = Convert.ToInt32(tonerCyanLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Magenta:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeMagentaPercent.ToString(), out long tonerMagentaLife))
								{
									sup.Level = Convert.ToInt32(tonerMagentaLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							case MarkerColor.Yellow:
								if (maintenanceInfos.TryGetValue(BrotherMaintenanceType.TonerOrInkLifeYellowPercent.ToString(), out long tonerYellowLife))
								{
									sup.Level = Convert.ToInt32(tonerYellowLife);
									sup.MaxCapacity = 100;
									sup.Unit = SupplyUnit.Percent;
								}

								continue;
							default:
								continue;
						}
					default:
						continue;
				}
			}

		}
	}
}
