using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.IO.Compression;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.Monitoring.ExpertSystem.Rules.Common
{
	#region PrintMib

	/// <summary>
	/// Rule set that reads the standard printer MIB over SNMP and turns tables and single values
	/// into facts. Other rules depend on several of its keys, such as printmib.inputtrays,
	/// ignore.alerts.hascount and temp.alerts.needswalk.
	/// </summary>
	public sealed class PrintMib : IMonitoringRuleSet
	{
		#region Standard

		public string RuleSetName => "PrintMib";

		/// <summary>
		/// Rules are yielded lazily, in this order. Most rules return DetectedValue.Invalid when
		/// the walk or get yields no rows, so a missing table never becomes an empty fact.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			//PrtMarkerTableEntry

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibMarker",
				Key = "printmib.prtmarker",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtMarker>(KnownOids.PrintMib.PrtMarkerTableEntries, PrtMarker.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;

					// With one row there is nothing to choose between, so it goes straight to
					// res[0].
					if (res.Count > 1)
					{ // we have more than 1 answer to compare
						var distinctRes = res.Distinct(PrtMarker.Comparer.Default).ToList();
						if (distinctRes.Count > 1)
						{
							// Among distinct rows, keep those sharing the highest LifeCount. For
							// example, rows with 1200, 1200 (identical) and 800 reduce to two
							// distinct rows, and the single 1200 row wins.
							var maxCounter = distinctRes.Where(x => x.LifeCount == distinctRes.Max(y => y.LifeCount)).ToList();
							// If two distinct rows tie on the highest LifeCount, nothing is picked
							// here and the first row of the walk is used below.
							if (maxCounter.Count == 1)
							{ // we have a unique record with the highest counter, we can use it
								return DetectedValue.MakePrettyGoodValue(maxCounter[0]);
							}
						}
						else {
							return DetectedValue.MakePrettyGoodValue(distinctRes[0]);
						}
					}
					return DetectedValue.MakePrettyGoodValue(res[0]);
				}
			};

			//PrtGeneralTableEntry

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibGeneral",
				Key = "printmib.prtgeneral",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtGeneral>(KnownOids.PrintMib.PrtGeneralTableEntry, PrtGeneral.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res.First());
				}
			};

			//PrtLocalizationTableEntry

			yield return new MonitoringRule
			{
				Id = "GetPrintMibLocalization",
				Key = "printmib.prtlocalization",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtLocalization>(Oid.FromOid("1.3.6.1.2.1.43.7.1.1"), PrtLocalization.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;

					// Sort by Index so the stored list keeps the same order from one scan to the
					// next, whatever order the device answered in.
					res = res.OrderBy(x => x.Index).ToList();
					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibPrinterName",
				Key = "printmib.prtgeneralprintername",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					// Appends 16 and 1 to the general table entry OID, so this is a single get
					// instead of walking the whole table.
					var res = await ctx.Snmp.Get(KnownOids.PrintMib.PrtGeneralTableEntry.Add(16, 1), ct);
					if (res.IsValid)
					{
						// A value that trims to empty is treated the same as no answer.
						var item = RulesHelpers.GetTrimmedString(res);
						return string.IsNullOrEmpty(item)
							? DetectedValue.Invalid
							: DetectedValue.MakePrettyGoodValue(item);
					}
					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibSerial",
				Key = "printmib.prtgeneralserialnumber",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtGeneralSerial>(KnownOids.PrintMib.PrtGeneralTableEntry, PrtGeneral.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;
					var pdu = res.FirstOrDefault();
					var serial = pdu?.GeneralSerialNumber;
					if (string.IsNullOrEmpty(serial)) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(serial);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrtMarkerCounterUnit",
				Key = "printmib.prtmarkercounterunit",
				Reliability = 1,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Completed("temp.counters.totalcnt.facts"),//wait for a bravevo total counter PDU
						Prerequisite.True("temp.counters.totalcnt.haschanged")//get the unit only if the TC changed to avoid useless queries
					),
				Execution = async (param, ctx, ct) =>
				{
					var jpdu = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					// The facts object is only checked for presence. The unit itself is always
					// read from the device.
					if (jpdu == null || jpdu.IsNull)
					{
						return DetectedValue.Invalid;
					}
					var pdu = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PrtMarkerCounterUnit, ct);
					if (pdu != null && pdu.IsValid && pdu[0].TryGetValueAsInt32(out int res))
					{
						return DetectedValue.MakeGoodValue(res);
					}
					return DetectedValue.Invalid;
				}
			};
			yield return new MonitoringRule()
			{
				Id = "GetPrtMarkerLifeCount",
				Key = "printmib.prtmarkerlifecount",
				Reliability = 1,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Completed("temp.counters.totalcnt.facts"),
						Prerequisite.Exists("printmib.prtmarkercounterunit"),
						Prerequisite.True("temp.counters.totalcnt.haschanged")
					),
				Execution = (param, ctx, ct) =>
				{
					var jpdu = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					// TotalCounter must be present, because Get<int> below reads it without a
					// fallback.
					if (jpdu == null || jpdu.IsNull || !jpdu.Get<int?>("TotalCounter").HasValue)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					var res = param.Get<PrtMarkerCounterUnitTC>("printmib.prtmarkercounterunit");
					// The counter takes the device's counter unit, converted, so the total is
					// stored with the unit the device reports.
					var convertedUnit = BravevoHelpers.ConvertPrtMarkerCounterUnitToBravevoUnit(res);

					return Task.FromResult(DetectedValue.MakeGoodValue(Counter.Make(CounterKey.In(convertedUnit).Total(), jpdu.Get<int>("TotalCounter"), ValueFiability.fromDevice)));
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetIsDuplexCapable",
				Key = "printmib.duplexcapable",
				Reliability = 0.5,
				Execution = async (param, ctx, ct) =>
				{
					var pdus = await ctx.Snmp.Walk(KnownOids.PrintMib.PrtMediaPathType, ct);
					// Values 3 and 4 are the duplex path types. Rows with any other type do not
					// decide the answer; the description check below still runs.
					if (pdus.Count > 0) // MIB 201 and > (11-2014)
					{
						foreach (var pdu in pdus)
						{
							if (pdu != null && pdu.IsValid && pdu[0].TryGetValueAsInt32(out int res))
							{
								if (res == 3/* twoSidedLongEdgeDuplex */ || res == 4/* twoSidedShortEdgeDuplex */)
								{
									return DetectedValue.MakeGoodValue(true);
								}
							}
						}
					}
					// check in MIB 1067 version (deprecated)
					pdus = await ctx.Snmp.Walk(KnownOids.PrintMib.PrtMediaPathDescription, ct);
					// Only a non-empty description walk can give a definite "false". If neither
					// walk returns rows, the result is Invalid.
					if (pdus.Count > 0)
					{
						foreach (var pdu in pdus)
						{
							if (pdu != null && pdu.IsValid && pdu[0].TryGetValueAsString(out var res, ctx.Encodings.Default))
							{
								// Matching is case-sensitive and tied to this exact wording.
								if (res.Contains("2-Sided")) return DetectedValue.MakeGoodValue(true);//sample form Sharp, check for other manufacturers
							}
						}
						return DetectedValue.MakePrettyGoodValue(false);
					}

					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetIsColorCapable",
				Key = "printmib.colorcapable",
				Reliability = 0.5,
				Execution = async (param, ctx, ct) =>
				{
					bool? mayHaveColorMarkers = null;
					var pdu = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PtrMarkerProcessColorants, ct);
					if (pdu != null && pdu.IsValid && pdu[0].TryGetValueAsInt32(out int processColorant))
					{
						// More than one process colorant means colour. Exactly one means mono.
						// Zero, a negative value or an unreadable value leaves the result unknown,
						// so it is Invalid.
						if (processColorant > 1)
						{ // color for sure
							mayHaveColorMarkers = true;
						}
						else if (processColorant == 1)
						{ // very likely mono
							mayHaveColorMarkers = false;
						}
					}
					if (mayHaveColorMarkers != null) return DetectedValue.MakePrettyGoodValue(mayHaveColorMarkers);
					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetIsLargeCapable",
				Key = "printmib.islargecapable",
				Reliability = 0.5,
				Prerequisites = Prerequisite.Completed("printmib.inputtrays", true),
				Execution = (param, ctx, ct) =>
				{
					// A missing or empty tray list gives a good "false", not Invalid.
					var inputTraysChunk = param.Get<List<PrtInput>>("printmib.inputtrays");

					if (inputTraysChunk != null && inputTraysChunk.Count > 0)
					{
						foreach (var inputTray in inputTraysChunk)
						{
							if (inputTray.DimUnit == null)
							{
								// With no dimension unit, only the media name can be checked,
								// using a case-insensitive substring search for A3 or Ledger.
								if (inputTray.MediaName.IndexOf("A3", StringComparison.OrdinalIgnoreCase) >= 0) return Task.FromResult(DetectedValue.MakeGoodValue(true));
								if (inputTray.MediaName.IndexOf("Ledger", StringComparison.OrdinalIgnoreCase) >= 0) return Task.FromResult(DetectedValue.MakeGoodValue(true));

								continue;
							}
							switch (inputTray.DimUnit.Value)
							{
								// PaperFormat measures in centimetres, so ten-thousandths of an inch
								// are multiplied by 2.54 / 10000. For example, 116929 becomes 29.7.
								case PrtMediaUnitTC.tenThousandthsOfInches:
									// Both the feed and cross-feed dimensions must be present
									// before a format is looked up. Declared sizes are tried
									// first, then chosen sizes.
									if (inputTray.MediaDimFeedDirDeclared != null)
										if (inputTray.MediaDimXFeedDirDeclared != null)
										{
											var format = PaperFormat.FromSize(inputTray.MediaDimXFeedDirDeclared.Value * 2.54D / 10000D, inputTray.MediaDimFeedDirDeclared.Value * 2.54D / 10000D);
											if (format.IsLarge) return Task.FromResult(DetectedValue.MakeGoodValue(true));
										}
									if (inputTray.MediaDimFeedDirChosen != null)
										if (inputTray.MediaDimXFeedDirChosen != null)
										{
											var format = PaperFormat.FromSize(inputTray.MediaDimXFeedDirChosen.Value * 2.54D / 10000D, inputTray.MediaDimFeedDirChosen.Value * 2.54D / 10000D);
											if (format.IsLarge) return Task.FromResult(DetectedValue.MakeGoodValue(true));
										}
									break;
								case PrtMediaUnitTC.micrometers:
									if (inputTray.MediaDimFeedDirDeclared != null)
										if (inputTray.MediaDimXFeedDirDeclared != null)
										{
											var dimx = inputTray.MediaDimXFeedDirDeclared.Value / 10000D;
											var dimy = inputTray.MediaDimFeedDirDeclared.Value / 10000D;
											var format = PaperFormat.FromSize(dimx, dimy);
											if (format.IsLarge) return Task.FromResult(DetectedValue.MakeGoodValue(true));
										}
									if (inputTray.MediaDimFeedDirChosen != null)
										if (inputTray.MediaDimXFeedDirChosen != null)
										{
											var dimx = inputTray.MediaDimXFeedDirChosen.Value / 10000D;
											var dimy = inputTray.MediaDimFeedDirChosen.Value / 10000D;
											var format = PaperFormat.FromSize(dimx, dimy);
											if (format.IsLarge) return Task.FromResult(DetectedValue.MakeGoodValue(true));
										}
									break;
							}
						}
					}
					// Reached when no tray with a known unit matched a large format.
					return Task.FromResult(DetectedValue.MakeGoodValue(false));
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibSupplies",
				Key = "printmib.prtmarkersupplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtMarkerSupply>(KnownOids.PrintMib.PrtMarkerSuppliesTableEntries, PrtMarkerSupply.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibSuppliesColorant",
				Key = "printmib.prtmarkercolorant",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtMarkerColorant>(KnownOids.PrintMib.PrtMarkerColorantTableEntries, PrtMarkerColorant.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res == null || res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			//PrtAlertTable
			yield return new MonitoringRule()
			{
				Id = "HasAlertCount",//the first query in the alert world: checks if the printer has the alert count feature
				Key = "ignore.alerts.hascount",
				Reliability = 0.8,
#pragma warning disable 618 // the method is marked obsolete and should be replaced by Get2, but as it's only used with a single OID, this method is fine
				Execution = async (param, ctx, ct) =>
				{
					var alertCount = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PrtAlertAllEvents, ct);
					// Every failure gives "false" instead of Invalid. That way this fact always
					// exists, which NeedsToWalkAlerts relies on.
					if (alertCount == null || !alertCount.IsValid || alertCount.IsEmpty) return DetectedValue.MakeGoodValue(false);
					return DetectedValue.MakeGoodValue(true);
				}
#pragma warning restore 618
			};

			yield return new MonitoringRule()
			{ //actual walk to check if there are some alerts in the table
				Id = "GetAlertCount",
				Key = "temp.alerts.count",
				Prerequisites = Prerequisite.True("ignore.alerts.hascount", true), //checks if the printer has the alert count feature
				Reliability = 0.8,
#pragma warning disable 618 // the method is marked obsolete and should be replaced by Get2, but as it's only used with a single OID, this method is fine
				Execution = async (param, ctx, ct) =>
				{
					// This reads the rule's own key, so oldCount is whatever was stored under it
					// before this run, or null on the first run.
					var oldCount = param.Get<AlertCount>("temp.alerts.count");
					var alertCount = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PrtAlertAllEvents, ct);
					if (alertCount == null || !alertCount.IsValid || alertCount.IsEmpty) return DetectedValue.Invalid;

					if (alertCount[0].TryGetValueAsInt32(out int? res) && res != null)
					{
						var newCount = new AlertCount() { Count = res.Value };
						// The count counts as changed on the first run or when it differs from the
						// stored count. This forces an alert walk.
						newCount.HasChanged = (oldCount == null || oldCount.Count != res);
						return DetectedValue.MakeGoodValue(newCount);
					}
					// An unreadable count is stored as 0 with HasChanged set to true, so the alert
					// table is still walked.
					return DetectedValue.MakeGoodValue(new AlertCount() { Count = 0, HasChanged = true });
				}
#pragma warning restore 618
			};

			yield return new MonitoringRule
			{
				Id = "NeedsToWalkAlerts",
				Key = "temp.alerts.needswalk",
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Exists("ignore.alerts.hascount", true),
						Prerequisite.Completed("temp.alerts.count"),
						Prerequisite.Completed("temp.facts.hrdevices.status.changed"),
						Prerequisite.Completed("temp.host.hrprinter")
					),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					//do we have alert capabilities?
					var hasAlertCount = param.Get<bool>("ignore.alerts.hascount");

					// Each check below can only answer "walk". The table is skipped only when the
					// count feature exists, the count is unchanged, device status is unchanged and
					// the HR printer has not changed.
					if (!hasAlertCount) return Task.FromResult(DetectedValue.MakeGoodValue(true));//no count, we don't know, we have to try

					var alertCount = param.Get<AlertCount>("temp.alerts.count");//did we already have some info about alerts?

					if (alertCount == null || alertCount.HasChanged) return Task.FromResult(DetectedValue.MakeGoodValue(true));//no info or the count has changed, we have to walk the alert table

					//the count hasn't change so we check if there were some device errors or warnings (if so, there could be linked alerts)
					if (param.Get<bool>("temp.facts.hrdevices.status.changed")) return Task.FromResult(DetectedValue.MakeGoodValue(true));

					//we check if the last HR Printer detected has some errors registered(if so, there could be linked alerts)
					var hrPrinter = param.Get<Monitoring.ExpertSystem.Models.HostMib.HrPrinter>("temp.host.hrprinter");
					// A missing HR printer fact does not force a walk.
					if (hrPrinter != null && hrPrinter.HasChangedSinceLastScan) return Task.FromResult(DetectedValue.MakeGoodValue(true));
					return Task.FromResult(DetectedValue.MakeGoodValue(false));
				}
			};

			//we could use them so we don't query the table each scan, but if there are some alerts, they are not a good value (since they are alerts...)
			yield return new MonitoringRule()
			{
				Id = "GetPrintMibAlerts",
				Key = "printmib.prtalert",
				Reliability = 0.6,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
						Prerequisite.True("temp.alerts.needswalk", false)// condition to query more or not
					),
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtAlert>(KnownOids.PrintMib.PrtAlertTableEntries, PrtAlert.GetPropertyFromPdu, ct, ctx.Encodings);
					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			//we add a simple query in case we have to get the full alert table (we can't add a filter on the walk table method)
			yield return new MonitoringRule()
			{
				Id = "GetPrintMibAlertsDescription",
				Key = "temp.printmib.prtalert",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					// This reads the same table as GetPrintMibAlerts but into MiniPrtAlert, and it
					// has no prerequisites. Whether it runs is controlled elsewhere.
					var res = await ctx.Snmp.WalkTableAsync<MiniPrtAlert>(KnownOids.PrintMib.PrtAlertTableEntries, MiniPrtAlert.GetPropertyFromPdu, ct, ctx.Encodings);
					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			}; //we advise another rule to control the activation of the get alert via her param

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibInputTrays",
				Key = "printmib.inputtrays",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtInput>(KnownOids.PrintMib.PrtInputTableEntries, PrtInput.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibOutputTrays",
				Key = "printmib.outputtrays",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtOutput>(KnownOids.PrintMib.PrtOutputTableEntries, PrtOutput.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibCovers",
				Key = "printmib.covers",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtCover>(KnownOids.PrintMib.PrtCoverTableEntries, PrtCover.GetPropertyFromPdu, ct, ctx.Encodings);

					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibConsole",
				Key = "printmib.console",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
				Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtConsoleDisplayBuffer>(KnownOids.PrintMib.PrtConsoleDisplayBufferTableEntries, PrtConsoleDisplayBuffer.GetPropertyFromPdu, ct, ctx.Encodings);
					if (res.Count == 0) return DetectedValue.Invalid;

					var text = new List<string>(res.Count);
					foreach (var item in res)
					{
						// Console lines that are null or empty are dropped.
						if (!string.IsNullOrEmpty(item.Text)) text.Add(item.Text);
					}

					// A display with only empty lines is stored as Invalid, not as an empty list.
					if (text.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(text);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetPrintMibConsoleText",
				Key = "temp.printmib.console",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					// This is the same table as GetPrintMibConsole, read into
					// MiniPrtConsoleDisplayBuffer, with no prerequisites and no filtering of empty
					// lines.
					var res = await ctx.Snmp.WalkTableAsync<MiniPrtConsoleDisplayBuffer>(KnownOids.PrintMib.PrtConsoleDisplayBufferTableEntries, MiniPrtConsoleDisplayBuffer.GetPropertyFromPdu, ct, ctx.Encodings);
					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			}; //we advise another rule to control the activation of the get console text

			yield return new MonitoringRule()
			{
				Id = "GetPrintMibConsoleLights",
				Key = "printmib.lights",
				Reliability = 0.6,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Completed("temp.bravevo.generatedecoder", true),//we don't need the generatedecoder fact, but our decoder must be initialized for the textdecoder to be used
						Prerequisite.True("temp.alerts.needswalk", false)) // condition to query more or not
				,Execution = async (param, ctx, ct) =>
				{
					var res = await ctx.Snmp.WalkTableAsync<PrtConsoleLights>(KnownOids.PrintMib.PrtConsoleLightTableEntries, PrtConsoleLights.GetPropertyFromPdu, ct, ctx.Encodings);
					if (res.Count == 0) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(res);
				}
			};
		}

		#endregion Standard

		#region Private types

		/// <summary>
		/// This is the stored value of temp.alerts.count. Count is the device's alert count.
		/// HasChanged compares it with the previously stored count.
		/// </summary>
		private sealed class AlertCount
		{
			public int Count { get; set; }
			public bool HasChanged { get; set; }
		}

		#endregion Private types
	}

	#endregion PrintMib
}
