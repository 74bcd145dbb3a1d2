/*
 * Defines the Samsung rules for the monitoring expert system. GetRules lazily yields
 * MonitoringRule objects, each with the key it produces, the keys it needs in Prerequisites, and
 * an execution delegate, so rules are linked only through these shared parameter keys. Capability
 * flags are merged into temp.samsung.capabilities, which feeds the result_is_* rules. Counter
 * specs walked over SNMP lead to a values table, then to generic counters, then to calculated
 * totals under counters.values. Supply rules read a Samsung SNMP table, use it to fill gaps in the
 * standard supply list, and then publish that list. PageSizeFromSmsgEnum and CleanModelName are
 * helpers for the counter and model rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Collections;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Samsung.Custom;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Samsung.Supplies;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Networking.Snmp;
using ScmHrDevCountColorTC = Renvolia.Monitoring.Samsung.Snmp.ScmHrDevCountColorTC;
using ScmHrDevCountDuplexTC = Renvolia.Monitoring.Samsung.Snmp.ScmHrDevCountDuplexTC;
using ScmHrDevCountJobTypeTC = Renvolia.Monitoring.Samsung.Snmp.ScmHrDevCountJobTypeTC;
using ScmHrDevCountMediaSizeTC = Renvolia.Monitoring.Samsung.Snmp.ScmHrDevCountMediaSizeTC;
using ScmHrDevCountUnitTC = Renvolia.Monitoring.Samsung.Snmp.ScmHrDevCountUnitTC;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// Rule set for devices whose OEM or vendor parameter equals lowercase "samsung". It keeps no
	/// state besides the static paper surface table, so GetRules can be enumerated more than once.
	/// </summary>
	public sealed class SamsungRules : IMonitoringRuleSet
	{
		public string RuleSetName => "Samsung";

		/// <summary>
		/// Each rule sits in its own brace block so that the local name rule can be declared again.
		/// A new rule must set its Key and Prerequisites to the keys it writes and reads.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			#region All

			{ // Get Capabilities
				// Waits until all six capability rules have completed and counters.values exists,
				// so the flags it publishes can be raised from counters the device actually
				// reports.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungCapabilities",
					Key = "temp.samsung.capabilities",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "samsung", useExisting: true),
						Prerequisite.Completed("temp_result_is_mfp"),
						Prerequisite.Completed("temp_result_is_color_capable"),
						Prerequisite.Completed("temp_result_is_duplex_capable"),
						Prerequisite.Completed("temp_result_is_large_capable"),
						Prerequisite.Completed("temp_result_is_scan_capable"),
						Prerequisite.Completed("temp_result_is_fax_capable"),
						Prerequisite.Exists("counters.values")
					),
					Reliability = 0.8,
					Execution = (param, ctx, ct) =>
					{
						// is mfp
						var isMfp = param.Get<bool?>("temp_result_is_mfp");
						// is color
						var isColor = param.Get<bool?>("temp_result_is_color_capable");
						// is duplex
						var isDuplex = param.Get<bool?>("temp_result_is_duplex_capable");
						// is large
						var isLarge = param.Get<bool?>("temp_result_is_large_capable");
						// These are nullable because a capability rule may complete without a
						// value; a null stays null in the JSON and the readers below turn it into
						// false.
						var isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
						var isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");
						// get all counters for samsung only
						var values = param.Get<List<Counter>>("counters.values", true);
						// A copy or scan job counter forces scan capability to true. The counters
						// can only raise a flag, never set a true flag back to false.
						if (values.Any(c => c.Key.IsCopyJob || c.Key.IsScanJob))
						{// can only scan if it can copy or scan
							isScanCapable = true;
						}
						// A faxIn or faxOut counter forces fax capability to true, in the same
						// one-way manner as scan.
						if (values.Any(c => c.Key.Type == FunctionType.faxIn || c.Key.Type == FunctionType.faxOut))
						{// can only fax if it at least fax-in or fax-out
							isFaxCapable = true;
						}
						// a scan device always have a mfp (both ADF and flatbed)
						if (isScanCapable.HasValue && isScanCapable.Value)
						{
							// Scan capability implies MFP. Example: flags MFP=false and scan=null,
							// plus a copy counter, end with both isMFP and isScanCapable true.
							isMfp = true;
						}
						// Key names here must match the strings read by the three result_is_*
						// rules below.
						return Task.FromResult(DetectedValue.MakePrettyGoodValue(new JsonObject
						{
							["isMFP"] = isMfp,
							["isColorCapable"] = isColor,
							["isDuplexCapable"] = isDuplex,
							["isLargeCapable"] = isLarge,
							["isScanCapable"] = isScanCapable,
							["isFaxCapable"] = isFaxCapable,
							
						}));
					}
				};
				yield return rule;
			}
			#endregion

			#region Lifecycle

		{
			var rule = new MonitoringRule
			{
				Id = "GetSamsungIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "samsung", useExisting: false),
					Prerequisite.Completed("temp.samsung.capabilities")
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.samsung.capabilities");
					// A missing capabilities object or a null flag counts as false, so the result
					// is true when either isMFP or isScanCapable is true.
					var mfp = capabilities?.Get<bool?>("isMFP") ?? false;
					var scanCapable = capabilities?.Get<bool?>("isScanCapable") ?? false;
					// Reporting scan capability as MFP repeats the merge rule above, so a null
					// isMFP with a true isScanCapable still gives true.
					return Task.FromResult(DetectedValue.MakeGoodValue(mfp || scanCapable));
				}
			};
			yield return rule;
		}
		{
			var rule = new MonitoringRule
			{
				Id = "GetSamsungIsScanCapable",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "samsung", useExisting: false),
					Prerequisite.Completed("temp.samsung.capabilities")
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.samsung.capabilities");
					// A missing object or a null flag gives false, so this rule returns a good
					// value rather than Invalid.
					var scanCapable = capabilities?.Get<bool?>("isScanCapable") ?? false;
					return Task.FromResult(DetectedValue.MakeGoodValue(scanCapable));
				}
			};
			yield return rule;
		}
		{
			var rule = new MonitoringRule
			{
				Id = "GetSamsungIsFaxCapable",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "samsung", useExisting: false),
					Prerequisite.Completed("temp.samsung.capabilities")
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.samsung.capabilities");
					// Same fallback as the scan rule: no capabilities object means "not fax
					// capable".
					var faxCapable = capabilities?.Get<bool?>("isFaxCapable") ?? false;
					return Task.FromResult(DetectedValue.MakeGoodValue(faxCapable));
				}
			};
			yield return rule;
		}
		{ // Get Firmware
			// Reads one SNMP string and keeps only the version token that follows the first
			// capital 'V'.
			var rule = new MonitoringRule
			{
				Id = "GetSamsungFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9,
				Prerequisites = Prerequisite.EqualTo("result_oem", "samsung", useExisting: true),
				Execution = async (param, ctx, ct) =>
				{
					var firmware = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.2.1.25.6.3.1.2.1"), ct);
					// A null or empty reply returns Invalid, so a device without this OID yields
					// no firmware entry.
					if (string.IsNullOrEmpty(firmware))
					{
						return DetectedValue.Invalid;
					}

					firmware = firmware.Trim();

					// To remove replace after "V" until one " " or "_" left

					// ex : "V0.09.53_2015.09.22_01"
					// to "0.09.53"

					// "X86_64 V3.00.000.036"
					// to "3.00.000.036"
					if (firmware.IndexOf('V') >= 0)
					{
						firmware = firmware.Remove(0, firmware.IndexOf('V') + 1);
						if (firmware.Contains(' '))
						{// we keep the version out of the trailing
							firmware = firmware.Remove(firmware.IndexOf(' '));
						}
						else if (firmware.Contains('_'))
						{ // we keep the version out of the trailing
							firmware = firmware.Remove(firmware.IndexOf('_'));
						}
					}
					else
					{
						// The match is case-sensitive, so a string with only a lowercase 'v' also
						// lands here.
						return DetectedValue.Invalid;
					}

					// The version is published as a single entry named "Main".
					return DetectedValue.MakeGoodValue(new List<AgentAndBackendCommons.Shared.Devices.FirmwareEntry>
					{
						AgentAndBackendCommons.Shared.Devices.FirmwareEntry.Return("Main", firmware)
					});
				}
			};
			yield return rule;
		}

			{ // Get Model
				// Tries three Samsung OIDs in order. The first one that returns a child decides
				// the result, even when its value later turns out unusable.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungModel",
					Key = "result_model",
					Prerequisites = Prerequisite.EqualTo("result_vendor", "samsung", useExisting: false),
					Reliability = 0.9,
					Execution = async (param, ctx, ct) =>
					{
						// The vendor is used both as the prefix to strip and to choose between a
						// good value and an unknown value.
						string vendor = param.Get<string>("result_vendor");
						var modelPdu = await ctx.Snmp.GetFirstChild(KnownOids.Samsung.ModelName1, ct);
						if (modelPdu != null)
						{
							// Samsung printer can have the brand name as well in the string
							string model = RulesHelpers.GetTrimmedString(modelPdu);

							// Remove the brand name from the model string
							model = CleanModelName(model, vendor);
							// A value that is empty after trimming and prefix stripping returns
							// Invalid at once; the next OID is not tried.
							if (string.IsNullOrEmpty(model))
							{
								return DetectedValue.Invalid;
							}

							// The comparison is exact and case-sensitive, so any other vendor
							// string gives an unknown-reliability value.
							return vendor == "samsung"
									   ? DetectedValue.MakeGoodValue(model)
									   : DetectedValue.MakeUnknownValue(model);
						}

						// Printer not in description 0, so we go standard
						modelPdu = await ctx.Snmp.GetFirstChild(KnownOids.Samsung.ModelName2, ct);
						if (modelPdu != null)
						{
							string model = RulesHelpers.GetTrimmedString(modelPdu);
							model = CleanModelName(model, vendor);
							if (string.IsNullOrEmpty(model))
							{
								return DetectedValue.Invalid;
							}

							return vendor == "samsung"
									   ? DetectedValue.MakeGoodValue(model)
									   : DetectedValue.MakeUnknownValue(model);
						}

						// The third source is a semicolon-separated string that is searched for an
						// "MDL:" field.
						modelPdu = await ctx.Snmp.GetFirstChild(KnownOids.Samsung.ModelName3, ct);
						if (modelPdu != null)
						{
							// If this is not present, we can try with this one
							// For CLP-680ND, the original detection rules fail

							var hrDeviceDescr = RulesHelpers.GetTrimmedStringOrEmpty(modelPdu);
							// we asked if the  Model Name 3 is not null and could be split
							int iHrDeviceDescr = hrDeviceDescr.IndexOf("MDL:", StringComparison.Ordinal);
							if (iHrDeviceDescr >= 0)
							{
								// The semicolon search starts at the "MDL:" match, so it finds the
								// end of that field. Example: "MFG:Samsung;MDL:CLP-680
								// Series;CMD:x" gives start 12 and end 30, then Substring(16, 14)
								// returns "clp-680 series". This path skips CleanModelName and the
								// vendor test, so it always returns a good value.
								int jEndHrDeviceDescr = hrDeviceDescr.IndexOf(";", iHrDeviceDescr, StringComparison.Ordinal);
								if (jEndHrDeviceDescr >= 0)
								{
									// At least a semicolon was founded
									return DetectedValue.MakeGoodValue(hrDeviceDescr.Substring(iHrDeviceDescr + 4, jEndHrDeviceDescr - iHrDeviceDescr - 4).ToLowerInvariant());
								}
							}
						}
						// Reached when none of the three OIDs answered, or when the third value
						// has no "MDL:" field followed by a semicolon.
						return DetectedValue.Invalid;
					}
				};
				yield return rule;
			}
			#endregion

			#region Counters
			{ // Get Counter Specs
				// Runs only when SNMP is enabled and the total counter has changed, so the spec
				// table is not walked again for an idle device.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungCounterSpecs",
					Key = "temp.lifecycle.countersspecs",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "samsung", useExisting: true),
						Prerequisite.True("snmp", true),
						Prerequisite.True("temp.counters.totalcnt.haschanged")
					), // a specific OID with no limits
					Reliability = 1,
					Execution = async (param, ctx, ct) =>
					{
						// Need a List of counters with their datatype to retrieve the values securely, used some RFC1903 Attributes
						var countersOid = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.11.2.1");

						// query with Id PDU to get last index
						var counterIndexesResult = await ctx.Snmp.Walk(countersOid, ct);
						// An empty walk returns Invalid, so the values rule below never gets its
						// specs and does not run.
						if (counterIndexesResult.Count == 0)
						{
							return DetectedValue.Invalid;
						}

						// We get the amount of counters from there
						var counterCount = counterIndexesResult.Max(p => p.GetOid().Last);
						var counters = new List<SamsungCounter>();
						// The number of counters is the largest last OID node seen in the walk.
						// Example: rows ending in .1 to .12 give twelve counters, indexed 1 to 12.
						// An index with no rows at all still goes through this loop.
						for (int i = 1; i <= counterCount; i++)
						{
							// Copies the loop variable so each lambda compares against a fixed
							// value.
							int idx = i; // capturing the index for the lambda
							var results = counterIndexesResult
												  .Where(p => p.GetOid().Last == idx)
												  .Select(p =>
												  {
													  uint[] oidNodes = p.GetOid().GetNodes();
													  // Orders a counter's rows by OID node 15. A row that
													  // is too short gets uint.MaxValue, which the
													  // unchecked int cast turns into -1, so the >= 0
													  // filter drops it.
													  return ((int)(oidNodes == null || oidNodes.Length < 15 ? uint.MaxValue : oidNodes[15]), pdu: p);
												  })
												  .Where(t => t.Item1 >= 0)
												  .OrderBy(t => t.Item1)
												  .Select(t => t.pdu)
												  .ToList();

							// Fields are read by position in the sorted row list. Positions 1 to 5
							// give job type, media size, count unit, duplex and colour, and
							// position 6 gives only the OID that is later read for the value;
							// position 0 is not read. A counter with fewer than seven rows makes
							// the List indexer throw.
							counters.Add(new SamsungCounter
							{
								Index = i,
								JobTypeMode = results[1][0].GetValueAsEnum<ScmHrDevCountJobTypeTC>().GetValueOrDefault(),
								MediaSizeMode = (ScmHrDevCountMediaSizeTC)results[2][0].IntData,
								CountUnitMode = (ScmHrDevCountUnitTC)results[3][0].IntData,
								DuplexMode = (ScmHrDevCountDuplexTC)results[4][0].IntData,
								ColorMode = (ScmHrDevCountColorTC)results[5][0].IntData,
								ValueAddress = results[6].GetOid()
							});
						}

						// Only the specs are stored here; the counter values are fetched by the
						// next rule using each ValueAddress.
						return DetectedValue.MakeGoodValue(counters);
					}
				};
				yield return rule;
			}
			//////////////

			#region GetValues
			{ // Get Counter Values

				// Reads the current value for every spec. It depends on the spec rule, and it also
				// reruns only while the total counter has changed.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungCountersTable",
					Key = "temp.counters.samsung",
					Reliability = 1,
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "samsung", useExisting: true),
						Prerequisite.Exists("temp.lifecycle.countersspecs", true),
						Prerequisite.True("temp.counters.totalcnt.haschanged")
					), // CountersSpecs should be defined
					Execution = async (param, ctx, ct) =>
					{

						var specs = param.Get<List<SamsungCounter>>("temp.lifecycle.countersspecs");
						// A missing or empty spec list returns Invalid, because there are no
						// addresses to query.
						if ((specs == null) || (specs.Count == 0))
						{
							return DetectedValue.Invalid;
						}

						// Now, we get the main value from specific OIDs
						var valuesResults = await ctx.Snmp.GetSnmpDataBlocks(specs.Select(c => c.ValueAddress), ct);
						// Zip pairs results with specs by position, so the data blocks must come
						// back in address order. If the result list is shorter, the trailing specs
						// are dropped without notice.
						var counterValuesResult = valuesResults.Zip(specs, (result, spec) => new KeyValuePair<SamsungCounter, ISnmpDataBlock>(spec, result))
															   .Select(kvp =>
															   {
																   var spec = kvp.Key;
																   // Builds new counter objects instead of setting
																   // Value on the specs, so the stored spec list stays
																   // free of values.
																   return new SamsungCounter
																   {
																	   ColorMode = spec.ColorMode,
																	   CountUnitMode = spec.CountUnitMode,
																	   DuplexMode = spec.DuplexMode,
																	   Index = spec.Index,
																	   JobTypeMode = spec.JobTypeMode,
																	   MediaSizeMode = spec.MediaSizeMode,
																	   //Did the OID got the correct Type (Integer)
																	   Value = kvp.Value != null && !kvp.Value.IsNull && kvp.Value.IsNumerical
																				   ? kvp.Value.IntData
																				   : double.NaN
																   };
															   })
															   .ToList();

						return DetectedValue.MakeGoodValue(counterValuesResult);
					}
				};
				yield return rule;
			}

			#endregion
			{ // Get Device Counter
				// Turns the Samsung counter rows into generic Counter objects keyed by unit,
				// function, page size, colour and duplex mode.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungCounters",
					Key = "temp.counters.device",
					Reliability = 1,
					Prerequisites = Prerequisite.And(
						Prerequisite.Exists("temp.counters.samsung"), Prerequisite.True("temp.counters.totalcnt.haschanged")
					),
					Execution = (param, ctx, ct) =>
					{
						var counters = param.Get<IList<SamsungCounter>>("temp.counters.samsung", true);

						ScmHrDevCountJobTypeTC[] ignoredCounters;

						// If any digitalSend or localStorage counter exists, scan counters are
						// dropped as well as digitalReceive. Otherwise only digitalReceive is
						// dropped and scan counters are kept.
						if (counters.Any(
								c => c.JobTypeMode == ScmHrDevCountJobTypeTC.digitalSend ||
									 c.JobTypeMode == ScmHrDevCountJobTypeTC.localStorage))
						{
							// LocalStorage are real scans in this case
							ignoredCounters = new[] { ScmHrDevCountJobTypeTC.digitalReceive, ScmHrDevCountJobTypeTC.scan };
						}
						else
						{
							// Sometimes scans are only counted on main counters
							ignoredCounters = new[] { ScmHrDevCountJobTypeTC.digitalReceive };
						}

						var mainCounters = counters
								.Where(c => !ignoredCounters.Contains(c.JobTypeMode))
								.Select(
									c =>
									{
										// Counters start as fromDevice; the explicit scan-type job
										// cases below lower this to probablyWrong.
										var fiability = ValueFiability.fromDevice;
										CounterUnit unit = CounterUnit.page;
										ColorType color;
										// Device fullColor maps to fourColors and device monoColor
										// maps to bw. Any other device colour value becomes the
										// generic monoColor.
										switch (c.ColorMode)
										{
											case ScmHrDevCountColorTC.fullColor:
												color = ColorType.fourColors;
												break;
											case ScmHrDevCountColorTC.monoColor:
												color = ColorType.bw;
												break;
											default:
												color = ColorType.monoColor;
												break;
										}
										FunctionType function;
										// Job types not listed here fall to scan through the
										// default case but keep fromDevice reliability, unlike the
										// explicit scan cases.
										switch (c.JobTypeMode)
										{
											case ScmHrDevCountJobTypeTC.copy:
												function = FunctionType.copy;
												break;
											case ScmHrDevCountJobTypeTC.print:
												function = FunctionType.print;
												break;
											case ScmHrDevCountJobTypeTC.faxIn:
												function = FunctionType.faxIn;
												break;
											case ScmHrDevCountJobTypeTC.faxOut:
												function = FunctionType.faxOut;
												break;
											case ScmHrDevCountJobTypeTC.scan:
											case ScmHrDevCountJobTypeTC.digitalSend:
											case ScmHrDevCountJobTypeTC.localStorage:
												fiability = ValueFiability.probablyWrong;
												function = FunctionType.scan;
												break;
											case ScmHrDevCountJobTypeTC.report:
												function = FunctionType.report;
												break;
											default:
												function = FunctionType.scan;
												break;
										}

										// Only the sheets unit changes the default. Any other
										// device unit stays page, the same as impressions.
										switch(c.CountUnitMode)
										{
											case ScmHrDevCountUnitTC.impressions:
												unit = CounterUnit.page;
												break;
											case ScmHrDevCountUnitTC.sheets:
												unit = CounterUnit.sheet;
												break;
										}
										// The duplex part of the key comes from the counter's
										// IsDuplex; the page size comes from the helper at the end
										// of the class.
										var counterKey = CounterKey.In(unit).OfType(function).In(PageSizeFromSmsgEnum(c.MediaSizeMode)).In(color).In(
											c.IsDuplex
												? DuplexMode.duplex
												: DuplexMode.simplex);

										// Value can be NaN when the device returned no numeric
										// value, and it is carried as NaN into the totals rule.
										return new Counter(counterKey) { Fiability = fiability, Value = c.Value };
									}).ToList();

						return Task.FromResult(DetectedValue.MakeGoodValue(mainCounters));
					}
				};
				yield return rule;
			}

			#endregion

			#region Corrections

			{ // Correct counters
				// Adds up the device counters into calculated totals and writes them, together
				// with the device counters, to counters.values.
				var rule = new MonitoringRule
				{
					Id = "CorrectSamsungCounters",
					Key = "counters.values",
					Prerequisites = Prerequisite.And(
						Prerequisite.Exists("temp.counters.device"),
						Prerequisite.EqualTo("result_oem", "samsung", useExisting: true),
						Prerequisite.True("temp.counters.totalcnt.haschanged")
					),
					Reliability = 1,
					Execution = (param, ctx, ct) =>
					{
						//// Get Counters from the Device
						var counters_device = param.Get<List<Counter>>("temp.counters.device", true);

						// Each *Clicks total collects the sheets figure computed below, and each
						// *Sheets total collects surface. They are published under click keys and
						// cm2 keys.
						var BWSimplexClicks = CounterValue.None;
						var BWSimplexSheets = CounterValue.None;
						var ColorSimplexClicks = CounterValue.None;
						var ColorSimplexSheets = CounterValue.None;


						var BWCopyClicks = CounterValue.None;
						var BWCopySheets = CounterValue.None;
						var ColorCopyClicks = CounterValue.None;
						var ColorCopySheets = CounterValue.None;


						var BWPrintClicks = CounterValue.None;
						var BWPrintSheets = CounterValue.None;
						var ColorPrintClicks = CounterValue.None;
						var ColorPrintSheets = CounterValue.None;

						var BWScanClicks = CounterValue.None;
						var BWScanSheets = CounterValue.None;
						var ColorScanClicks = CounterValue.None;
						var ColorScanSheets = CounterValue.None;


						var BWDuplexClicks = CounterValue.None;

						var BWDuplexSheets = CounterValue.None;

						foreach (var counter in counters_device)
						{
							// A counter whose page size is the default skips the block below. It
							// then adds one unscaled A4 surface and zero sheets.
							double surface = Renvolia.Watchdoc.PDL.PaperFormat.A4.Surface;
							double sheets = 0;

							if (counter.Key.PageSize != default(PageSize))
							{
								// If the size is missing from the table, TryGetValue leaves it
								// null, and the surface falls back to A4.
								PaperSizes.TryGetValue(counter.Key.PageSize, out var size);

								// A large-format counter counts twice. Example: 100 simplex A3
								// impressions on large format give sheets 200 and surface A3×100.
								int emptySheetsPerPage = PrinterDb.RulesDataInit.IsLargeFormat(counter.Key) ? 2 : 1;
								// Only counters in the sheet unit and duplex mode are doubled.
								// Example: 100 duplex A4 sheets, not large format, give surface
								// A4×200 and sheets 200.
								if ((counter.Key.Unit == CounterUnit.sheet) && (counter.Key.Duplex == DuplexMode.duplex))
								{
									surface = ((size != null) ? size.GetValueOrDefault() : surface) * counter.Value * 2;
									sheets = counter.Value * emptySheetsPerPage * 2;
								}
								else
								{
									surface = ((size != null) ? size.GetValueOrDefault() : surface) * counter.Value;
									sheets = counter.Value * emptySheetsPerPage;
								}
							}

							// Every function except scan, other and faxOut goes into the overall
							// totals, so faxIn and report are counted there too. A colour equal to
							// default(ColorType) is counted in neither total.
							switch (counter.Key.Type)
							{
								case FunctionType.scan:
								case FunctionType.other:
								case FunctionType.faxOut:
									break;
								default:
									switch (counter.Key.Color)
									{
										case ColorType.bw:
											BWSimplexClicks += sheets;
											BWSimplexSheets += surface;
											break;
										default:
											if (counter.Key.Color != default(ColorType))
											{
												ColorSimplexClicks += sheets;
												ColorSimplexSheets += surface;
											}
											break;
									}
									break;
							}

							// A second, separate breakdown by function covers only copy, print and
							// scan; faxIn and report go only into the overall totals above.
							switch (counter.Key.Type)
							{
								case FunctionType.copy:
									switch (counter.Key.Color)
									{
										case ColorType.bw:
											BWCopyClicks += sheets;
											BWCopySheets += surface;
											break;
										default:
											if (counter.Key.Color != default(ColorType))
											{
												ColorCopyClicks += sheets;
												ColorCopySheets += surface;
											}
											break;
									}
									break;
								case FunctionType.print:
									switch (counter.Key.Color)
									{
										case ColorType.bw:
											BWPrintClicks += sheets;
											BWPrintSheets += surface;
											break;
										default:
											if (counter.Key.Color != default(ColorType))
											{
												ColorPrintClicks += sheets;
												ColorPrintSheets += surface;
											}
											break;
									}
									break;
								case FunctionType.scan:
									switch (counter.Key.Color)
									{
										case ColorType.bw:
											BWScanClicks += sheets;
											BWScanSheets += surface;
											break;
										default:
											if (counter.Key.Color != default(ColorType))
											{
												ColorScanClicks += sheets;
												ColorScanSheets += surface;
											}
											break;
									}
									break;
							}

							// Duplex copy, print and report counters add to the duplex totals
							// whatever their colour. Example: 300 duplex A4 impressions add 150;
							// on large format they would add 300.
							if (counter.Key.Duplex == DuplexMode.duplex &&
								(counter.Key.Type == FunctionType.copy || counter.Key.Type == FunctionType.print || counter.Key.Type == FunctionType.report))
							{
								double duplexRatio = PrinterDb.RulesDataInit.IsLargeFormat(counter.Key) ? 1 : 0.5;
								BWDuplexClicks += counter.Value * duplexRatio;
								BWDuplexSheets += surface * 0.5;
							}
						}

						// We got sheets and clicks
						// Now sum all clicks and sheets
						var totalClicks = BWSimplexClicks + ColorSimplexClicks;
						// These sums join the monochrome and colour parts, so each "totalBw"
						// variable holds both.
						var totalSheets = BWSimplexSheets + ColorSimplexSheets;

						var totalBwCopyClicks = BWCopyClicks + ColorCopyClicks;
						var totalBwCopySheets = BWCopySheets + ColorCopySheets;

						var totalBwPrintClicks = BWPrintClicks + ColorPrintClicks;
						var totalBwPrintSheets = BWPrintSheets + ColorPrintSheets;

						var totalBwScanClicks = BWScanClicks + ColorScanClicks;
						var totalBwScanSheets = BWScanSheets + ColorScanSheets;

						// The map starts from the device counters, and the calculated totals below
						// are offered to it key by key.
						var countersMap = new CounterMap(counters_device);

						countersMap.TrySet(CounterKey.Clicks.Total(), totalClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Total(), totalSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Total().InColor(), ColorSimplexClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Total().InColor(), ColorSimplexSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Total().InMonochrome(), BWSimplexClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Total().InMonochrome(), BWSimplexSheets, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.Clicks.Print(), totalBwPrintClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Print(), totalBwPrintSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Print().InColor(), ColorPrintClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Print().InColor(), ColorPrintSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Print().InMonochrome(), BWPrintClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Print().InMonochrome(), BWPrintSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Copy(), totalBwCopyClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Copy(), totalBwCopySheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Copy().InColor(), ColorCopyClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Copy().InColor(), ColorCopySheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Copy().InMonochrome(), BWCopyClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Copy().InMonochrome(), BWCopySheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Sheets.Total().InDuplex(), CounterValue.Floor(BWDuplexClicks), ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Total().InDuplex(), BWDuplexSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Scan(), totalBwScanClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Scan(), totalBwScanSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Scan().InColor(), ColorScanClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Scan().InColor(), ColorScanSheets, ValueFiability.calculated);
						//
						countersMap.TrySet(CounterKey.Clicks.Scan().InMonochrome(), BWScanClicks, ValueFiability.calculated);
						countersMap.TrySet(CounterKey.In(CounterUnit.cm2).Scan().InMonochrome(), BWScanSheets, ValueFiability.calculated);

						// The rule's value is the map's full counter list, device counters and
						// calculated totals together.
						return Task.FromResult(DetectedValue.MakeGoodValue(countersMap.GetCounters()));
					}
				};

				yield return rule;
			}

			#endregion

			#region Consumables

			{ // Get Supplies
				// Walks the Samsung supply table into SamsungSupplies rows using the context
				// encodings. It waits for the Bravevo decoder step to complete.
				var rule = new MonitoringRule
				{
					Id = "GetSamsungSupplies",
					Key = "temp.samsung.supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "samsung", true),
						Prerequisite.Completed("temp.bravevo.generatedecoder", true)
					),
					Execution = async (param, ctx, ct) =>
					{
						var tableOid = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.61.5.2.1"); //!<Table of the samsung SupplyPartIndex OIDs

						var supplies = await ctx.Snmp.WalkTableAsync<SamsungSupplies>(
							tableOid, SamsungSupplies.GetPropertyFromPdu, ct, ctx.Encodings);
						// An empty table returns Invalid. The generation rule below then still
						// runs only if its prerequisite on this key is satisfied by that outcome.
						if (supplies.Count == 0)
						{
							return DetectedValue.Invalid;
						}

						return DetectedValue.MakePrettyGoodValue(supplies);
					}
				};
				yield return rule;
			}
			{ // Generate Supplies
				// Builds the supply list from the standard printer MIB supplies, then fills
				// missing serial and model values from matching Samsung rows.
				var rule = new MonitoringRule
				{
					Id = "GenerateSamsungSupplies",
					Key = "temp_result_supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.And(
						Prerequisite.Completed("temp.bravevo.checksupplies"),
						Prerequisite.Completed("temp.samsung.supplies"),
						Prerequisite.EqualTo("result_oem", "samsung", useExisting: true)
					),
					Execution = (param, ctx, ct) =>
					{
						var bravevoSupplies = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
						// With no standard supplies the result is Invalid, even when Samsung rows
						// exist, because only standard entries are ever output.
						if ((bravevoSupplies == null) || (bravevoSupplies.Count == 0))
						{
							return Task.FromResult(DetectedValue.Invalid);
						}

						var ret = new List<DetectedSupply>(bravevoSupplies.Count);
						var ignoreLifecycle = param.Get<bool>("ignore.lifecycle.reversewaste");
						foreach (var supply in bravevoSupplies)
						{
							// Model and serial are first parsed from each supply's description.
							// Samsung values are used only where this parsing leaves them empty.
							var detectedSupply = supply.CreateBravevoSupply(ignoreLifecycle);
							detectedSupply.Model =
								SamsungHelpers.ExtractSamsungModelFromDescription(detectedSupply.Description);
							detectedSupply.SerialNumber =
								SamsungHelpers.ExtractSamsungSerialFromDescription(detectedSupply.Description);

							ret.Add(detectedSupply);
						}

						var samsungSupplies = param.Get<List<SamsungSupplies>>("temp.samsung.supplies");
						// Without Samsung rows, the supplies built from the standard MIB are
						// returned unchanged.
						if ((samsungSupplies == null) || (samsungSupplies.Count == 0))
						{
							return Task.FromResult(DetectedValue.MakePrettyGoodValue(ret));
						}

						foreach (var samsungSupply in samsungSupplies)
						{
							if (samsungSupply == null)
							{
								continue;
							}

							// A Samsung row must match a supply on both Index and converted
							// colour. Any row that is null, unmatched, or of a different colour is
							// skipped.
							var supply = ret.FirstOrDefault(x => x.Index == samsungSupply.Index);
							if (supply == null)
							{
								continue;
							}

							if (supply.Color != SamsungHelpers.ConvertSamsungColorToInkColor(samsungSupply.Color))
							{
								continue;
							}

							// Existing values are never overwritten; only empty serial and model
							// fields are filled.
							if (string.IsNullOrEmpty(supply.SerialNumber) && !string.IsNullOrEmpty(samsungSupply.Serial))
							{
								supply.SerialNumber = samsungSupply.Serial;
							}

							if (string.IsNullOrEmpty(supply.Model) && !string.IsNullOrEmpty(samsungSupply.Model))
							{
								supply.Model = samsungSupply.Model;
							}

							// A supply measured in percent has its maximum capacity forced to 100,
							// whether or not a Samsung row supplied a serial or model.
							if (supply.Unit == SupplyUnit.Percent && supply.MaxCapacity != 100)
							{
								supply.MaxCapacity = 100;
							}
						}

						return Task.FromResult(DetectedValue.MakePrettyGoodValue(ret));
					}
				};

				yield return rule;
			}

			{ // Publish
				// Checks each supply's consistency, then republishes the list under
				// result_supplies as a sure value. An empty or missing list gives Invalid.
				var rule = new MonitoringRule
				{
					Id = "PublishSamsungSupplies",
					Key = "result_supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.Completed("temp_result_supplies"),
					Execution = (param, ctx, ct) =>
					{
						var supplies = param.Get<List<DetectedSupply>>("temp_result_supplies");
						if ((supplies == null) || (supplies.Count == 0))
						{
							return Task.FromResult(DetectedValue.Invalid);
						}

						foreach (var supply in supplies)
						{
							supply.CheckSupplyCoherence();
						}

						return Task.FromResult(DetectedValue.MakeSureValue(supplies));
					}
				};
				yield return rule;
			}

			#endregion
		}

		/// <summary>
		/// Surface per page size, shared from RulesDataInit and read by the counter correction
		/// rule. A size without an entry falls back to A4 surface.
		/// </summary>
		private static Dictionary<PageSize, double?> PaperSizes { get; } = RulesDataInit.PageSizeSurfaces;

		/// <summary>
		/// Maps a Samsung media size to a generic PageSize, often many sizes to one. Any size not
		/// listed returns Other, which is not the default and so keeps the scaling in the
		/// correction rule.
		/// </summary>
		private static PageSize PageSizeFromSmsgEnum(ScmHrDevCountMediaSizeTC size)
		{
			switch (size)
			{
				// L, A3, TABS, A3+, jisB4
				case ScmHrDevCountMediaSizeTC.large:
				case ScmHrDevCountMediaSizeTC.a3:
				case ScmHrDevCountMediaSizeTC.a3Over:
					return PageSize.A3;
				// a4, a4plus, letterPlus
				case ScmHrDevCountMediaSizeTC.a4:
				case ScmHrDevCountMediaSizeTC.a4P:
					return PageSize.A4;
				// small, A5, a5plus, statement, statementPlus
				case ScmHrDevCountMediaSizeTC.small:
				case ScmHrDevCountMediaSizeTC.a5:
				case ScmHrDevCountMediaSizeTC.a5P:
					return PageSize.A5;
				// A6
				case ScmHrDevCountMediaSizeTC.postA6:
				case ScmHrDevCountMediaSizeTC.a6:
					return PageSize.A6;
				// //JIS B5 (182 x 257 mm) // isoB5 is different
				case ScmHrDevCountMediaSizeTC.jisB5:
				case ScmHrDevCountMediaSizeTC.isoB5:
					return PageSize.B5JIS;
				// Envelope B 5 (182 x 257 mm) // jisB5Plus is different (257 by 364)
				case ScmHrDevCountMediaSizeTC.jisB5P:
				case ScmHrDevCountMediaSizeTC.b5Envelope:
					return PageSize.B5Envelope;
				// Envelope C 5 (162 x 229 mm)
				case ScmHrDevCountMediaSizeTC.c5:
					return PageSize.C5;
				// Envelope C 6 (114 x 162 mm)
				case ScmHrDevCountMediaSizeTC.c6:
					return PageSize.C6;
				// Envelope #10 (4.12 x 9.5 in )
				case ScmHrDevCountMediaSizeTC.com10:
					return PageSize.Com10;
				// Envelope DL (110 x 220 mm)
				case ScmHrDevCountMediaSizeTC.dl:
					return PageSize.DL;
				// Executive
				case ScmHrDevCountMediaSizeTC.executive:
				case ScmHrDevCountMediaSizeTC.monarch:
				case ScmHrDevCountMediaSizeTC.executiveP:
					return PageSize.Executive;
				// Folio
				case ScmHrDevCountMediaSizeTC.folio:
					return PageSize.Folio;
				// jisB4
				case ScmHrDevCountMediaSizeTC.jisB4:
					return PageSize.B4JIS;
				// Japanese Super/Double Postcard (Hagaki)
				case ScmHrDevCountMediaSizeTC.jpost:
					return PageSize.JapanesePostcardSngl;
				case ScmHrDevCountMediaSizeTC.jpostd:
					return PageSize.JapanesePostcardDble;
				// Ledger
				case ScmHrDevCountMediaSizeTC.ledger:
					return PageSize.Ledger;
				// US Legal
				case ScmHrDevCountMediaSizeTC.legal:
					return PageSize.Legal;
				// US Letter
				case ScmHrDevCountMediaSizeTC.letter:
				case ScmHrDevCountMediaSizeTC.letterP:
					return PageSize.Letter;
				case ScmHrDevCountMediaSizeTC.statement:
				case ScmHrDevCountMediaSizeTC.statementP:
					return PageSize.Statement;
				default:
					return PageSize.Other;
			}
		}

		/// <summary>
		/// Lowercases the name, strips a leading "vendor " in any case, then trims. Example:
		/// "Samsung M2070 Series" with vendor "samsung" gives "m2070 series". A null or empty input
		/// gives an empty string, which the model rule treats as Invalid.
		/// </summary>
		private string CleanModelName(string model, string vendor)
		{
			if (string.IsNullOrEmpty(model))
			{
				return string.Empty;
			}

			model = model.ToLowerInvariant();
			// strip the vendor prefix, if any
			if (model.StartsWith(vendor + " ", StringComparison.OrdinalIgnoreCase))
			{
				model = model.Substring((vendor + " ").Length);
			}

			return model.Trim();
		}
	}
}
