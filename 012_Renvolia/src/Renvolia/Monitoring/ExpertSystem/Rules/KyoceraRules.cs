/*
 * Defines a set of monitoring rules for one printer vendor. The rules query the device over SNMP
 * and publish results under string keys, which other rules read both as prerequisites and as
 * parameters. A capabilities rule probes vendor OIDs and stores a JSON object, which the
 * result_is_* rules unpack into booleans that default to false. Separate rules read hostname,
 * model, serial and firmware. Two counter rules walk per-media and per-function tables into lists
 * of Counter values. A final rule under counters.values merges those lists, falls back to global
 * counters when both are empty, and adds a click counter for every page counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmRessource;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Serialization.Json;
using Renvolia.Networking.Snmp;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// Rule set whose only member method builds every rule on demand; the rules share only the
	/// VENDOR constant and otherwise exchange data through keys read with param.Get.
	/// </summary>
	public sealed class KyoceraRules : IMonitoringRuleSet
	{
		/// <summary>
		/// Value compared by the EqualTo prerequisites against result_oem, and by the model rule
		/// against result_vendor.
		/// </summary>
		public const string VENDOR = "kyocera";

		public string RuleSetName => "Kyocera";

		/// <summary>
		/// Iterator method: each enumeration yields fresh MonitoringRule instances in declaration
		/// order. Execution order is not fixed here; it follows from the prerequisites, which name
		/// the keys that other rules produce.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Produces the capability JSON that the result_is_* rules below read back. It waits
			// for the generic result_is_* probes so their values can serve as starting points,
			// then overwrites most of them from vendor OIDs.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraCapabilities",
				Key = "temp.kyocera.capabilities",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
					Prerequisite.Completed("temp_result_is_mfp"),
					Prerequisite.Completed("temp_result_is_color_capable"),
					Prerequisite.Completed("temp_result_is_duplex_capable"),
					Prerequisite.Completed("temp_result_is_large_capable"),
					Prerequisite.Completed("temp_result_is_scan_capable"),
					Prerequisite.Completed("temp_result_is_fax_capable")),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{

					// Generic detection results act as defaults, and a null means the generic
					// probe gave nothing. isColorCapable keeps this value unless the charge
					// counters answer, and isDuplexCapable keeps it only when it is already true.
					var isMfp = param.Get<bool?>("temp_result_is_mfp");
					var isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					var isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");

					var isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");

					var isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					var isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");

					// The result is indexed by position, so the three OIDs must stay in this
					// order; the capability logic below depends on which of indexes 0, 1 and 2
					// come back null.
					var kyoceraCapabilities = await ctx.Snmp.GetSnmpDataBlocks(new Oid[] {
						Oid.FromOid("1.3.6.1.4.1.1347.42.2.2.1.1.2.1.1"), //mono => chargeCounter_c_2_1_1_printCounter
						Oid.FromOid("1.3.6.1.4.1.1347.42.2.2.1.1.2.1.2"), //color => chargeCounter_c_2_1_1_full
						Oid.FromOid("1.3.6.1.4.1.1347.42.2.2.1.1.2.1.3") //monocolor => chargeCounter_c_2_1_1_mono
					}, ct);

					// Without the first charge counter, MFP status comes from the packet
					// GetFirstChild returns for the alternative subtree; a null packet leaves
					// isMfp null, which the result_is_mfp rule later turns into false.
					if (kyoceraCapabilities[0].IsNull)
					{
						//not supported or not an MFP
						var isMfpOid = Oid.FromOid("1.3.6.1.4.1.1347.42.3");
						var isMfpPacket = await ctx.Snmp.GetFirstChild(isMfpOid, ct);
						isMfp = isMfpPacket?.IsValid;
					}
					else
					{
						// With charge counters present, the third one decides MFP, and color is
						// claimed when the second or third answers; for example, present, present,
						// null gives isMfp false and isColorCapable true.
						isMfp = !kyoceraCapabilities[2].IsNull;
						isColorCapable = !kyoceraCapabilities[1].IsNull || !kyoceraCapabilities[2].IsNull;
					}

					var mediaOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.1.1.1.2");
					var mediaWalk = await ctx.Snmp.Walk(mediaOid, ct);
					// iTemp is the 1-based position in the walk and also increments for invalid
					// entries, so Dictionary.Add never sees a duplicate key; with three rows where
					// the second is invalid, the keys are 1 and 3.
					var iTemp = 0;
					var handledMediaSize = new Dictionary<int, MediaSize>();
					foreach (var data in mediaWalk)
					{
						iTemp++;
						if (data.IsValid)
						{
							var mediaSize = KyoceraHelpers.ConvertKyoceraLabelToBravevoMediaSize(data.GetTrimmedStringOrEmpty());
							handledMediaSize.Add(iTemp, mediaSize);
						}
					}

					// Always replaces the incoming value: an empty walk or no large-format media
					// gives false, never null.
					isLargeCapable = handledMediaSize.Values.Any(m => m.IsLargeFormat);

					var faxOid = Oid.FromOid("1.3.6.1.4.1.1347.46");
					var faxPacket = await ctx.Snmp.GetFirstChild(faxOid, ct);
					// Scan capability first comes from the IsValid flag of the packet under the
					// fax subtree; a null packet yields null, which triggers the fallback below.
					isScanCapable = faxPacket?.IsValid;

					//We fallback on the scan counters if faxOid have no result
					if (isScanCapable is null or false)
					{
						// Any valid row with a count above zero sets the flag to true, and nothing
						// resets it afterwards. Rows with null or zero counts leave the earlier
						// null or false unchanged.
						var scanFallbackWalk = await ctx.Snmp.Walk(KnownOids.Kyocera.ScanCounterTable, ct);
						foreach (var data in scanFallbackWalk)
						{
							if (data.IsValid)
							{
								var count = data[0].GetValueAsInt32();
								if (count != null && count > 0)
								{
									isScanCapable = true;
								}
							}
						}
					}


					var faxOidExists = Oid.FromOid("1.3.6.1.4.1.1347.46");
					var faxOidExistsPacket = await ctx.Snmp.GetFirstChild(faxOidExists, ct);
					// A second query of the same subtree; its IsValid flag, or null for a missing
					// packet, becomes isFaxCapable regardless of the scan fallback.
					isFaxCapable = faxOidExistsPacket?.IsValid;

					// Duplex is probed only when the generic result was not true; an incoming true
					// is kept.
					if (isDuplexCapable is null or false)
					{
						//this oid is present only if duplex is present, else it's missing
						var oidFirstTray = Oid.FromOid("1.3.6.1.4.1.1347.42.2.7.1.1.1");
						// First a Get on one exact instance. Only if that is missing or invalid
						// does the code try the first child of a wider subtree, reusing the same
						// variable for the second packet.
						var pickFromCassettePacket = await ctx.Snmp.Get(oidFirstTray, ct);
						isDuplexCapable = pickFromCassettePacket?.IsValid;

						if (isDuplexCapable is null or false)
						{
							var pickFromCassetteOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.5");
							pickFromCassettePacket = await ctx.Snmp.GetFirstChild(pickFromCassetteOid, ct);
							isDuplexCapable = pickFromCassettePacket?.IsValid;
						}
					}

					// These key names are the ones the result_is_* rules read with Get<bool?>, so
					// renaming one makes that result silently fall back to false. Null flags are
					// stored as they are.
					var result = new JsonObject
					{
						["isMFP"] = isMfp,
						["isColorCapable"] = isColorCapable,
						["isDuplexCapable"] = isDuplexCapable,
						["isLargeCapable"] = isLargeCapable,
						["isScanCapable"] = isScanCapable,
						["isFaxCapable"] = isFaxCapable,
						["handledMediaSize"] = JsonValue.FromValue(handledMediaSize),
					};

					return DetectedValue.MakePrettyGoodValue(result);
				}
			};

			// Unpacks isMFP from the capability JSON; a missing object or key gives false rather
			// than an unknown result.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", VENDOR, useExisting: false),
					Prerequisite.Completed("temp.kyocera.capabilities")),
				Reliability = 0.8d,
				Execution = async (param, _, _) =>
				{
					var isMfp = param.Get<JsonObject>("temp.kyocera.capabilities")?.Get<bool?>("isMFP");
					return DetectedValue.MakeGoodValue(isMfp ?? false);
				}
			};

			// The body is synchronous, so the value is wrapped with Task.FromResult instead of
			// awaiting anything; a missing flag again becomes false.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraIsFaxCapable",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", VENDOR, useExisting: false),
					Prerequisite.Completed("temp.kyocera.capabilities")),
				Reliability = 1.0d,
				Execution = (param, _, _) =>
				{
					var result = param.Get<JsonObject>("temp.kyocera.capabilities")?.Get<bool?>("isFaxCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result ?? false));
				}
			};

			// This rule and the next two are gated only on the capability key existing, with no
			// vendor check of their own; missing flags become false.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraIsDuplexCapable",
				Key = "result_is_duplex_capable",
				Prerequisites = Prerequisite.Exists("temp.kyocera.capabilities"),
				Reliability = 1.0d,
				Execution = (param, _, _) =>
				{
					var result = param.Get<JsonObject>("temp.kyocera.capabilities")?.Get<bool?>("isDuplexCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result ?? false));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraIsScanCapable",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Exists("temp.kyocera.capabilities"),
				Reliability = 1.0d,
				Execution = (param, _, _) =>
				{
					var result = param.Get<JsonObject>("temp.kyocera.capabilities")?.Get<bool?>("isScanCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result ?? false));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraIsLargeCapable",
				Key = "result_is_large_capable",
				Prerequisites = Prerequisite.Exists("temp.kyocera.capabilities"),
				Reliability = 1.0d,
				Execution = (param, _, _) =>
				{
					var result = param.Get<JsonObject>("temp.kyocera.capabilities")?.Get<bool?>("isLargeCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result ?? false));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraHostName",
				Key = "network.hostname",
				Reliability = 1d,
				Prerequisites = Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
				Execution = async (param, ctx, ct) =>
				{
					// Reads the first child under networkConfigOid. A missing packet or an empty
					// trimmed string gives DetectedValue.Invalid; otherwise the text is reported
					// with MakeSureValue.
					var networkConfigOid = Oid.FromOid("1.3.6.1.4.1.1347.40.10.1.1.5");
					var pdu = await ctx.Snmp.GetFirstChild(networkConfigOid, ct);

					if (pdu is null) return DetectedValue.Invalid;

					var hostname = pdu.GetTrimmedString();
					if (string.IsNullOrEmpty(hostname)) return DetectedValue.Invalid;

					return DetectedValue.MakeSureValue(hostname);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraModel",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", VENDOR, false),
				Reliability = 0.9d,
				Execution = async (param, ctx, ct) =>
				{
					var modelOid = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3"); //hrDeviceDescr
					var walk = await ctx.Snmp.Walk(modelOid, ct);
					// An empty walk returns early; the loop below would also end with no model, so
					// both paths give Invalid.
					if (walk.Count == 0) return DetectedValue.Invalid;

					string? model = null;
					// Keeps the first valid entry with non-empty trimmed text. An empty string
					// still counts as no model yet, so a later entry can replace it, while a
					// non-empty one is never replaced.
					foreach (var data in walk)
					{
						if (data.IsValid)
						{
							var temp = data.GetTrimmedStringOrEmpty();
							if (string.IsNullOrEmpty(model))
							{
								model = temp;
							}
						}
					}

					if (string.IsNullOrEmpty(model)) return DetectedValue.Invalid;

					// Lower-cased with the invariant culture; a first non-empty entry of "ABC
					// 3500i" becomes "abc 3500i".
					return DetectedValue.MakeGoodValue(model.Trim().ToLowerInvariant());
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
				Reliability = 0.9d,
				Execution = async (param, ctx, ct) =>
				{
					var oid = KnownOids.Kyocera.Serial;
					// Reads the first child under the Serial OID from KnownOids. A null packet or
					// empty text gives Invalid; otherwise the text goes through
					// CleanupSerialNumber before it is reported.
					var packet = await ctx.Snmp.GetFirstChild(oid, ct);
					if (packet is null) return DetectedValue.Invalid;

					var data = packet.GetTrimmedStringOrEmpty();
					if (string.IsNullOrEmpty(data)) return DetectedValue.Invalid;

					return DetectedValue.MakePrettyGoodValue(data.CleanupSerialNumber());
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKyoceraFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9d,
				Prerequisites = Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
				Execution = async (param, ctx, ct) =>
				{
					var packet = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.4.1.1347.43.5.4.1.5.1.1"), ct);

					// GetString returns the text directly; null, empty or whitespace-only text
					// gives Invalid. A usable value is wrapped as a one-item list labelled Main.
					if (string.IsNullOrWhiteSpace(packet)) return DetectedValue.Invalid;

					var fws = new List<AgentAndBackendCommons.Shared.Devices.FirmwareEntry> {
						AgentAndBackendCommons.Shared.Devices.FirmwareEntry.Return("Main", packet ),
					};

					return DetectedValue.MakeGoodValue(fws);
				}
			};

			// Builds a Counter list from four vendor tables under the kmresource key, which the
			// counters.values rule reads later. The Exists prerequisite on result_is_color_capable
			// matters, because the body reads that key as a plain bool.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraRessourceTable",
				Key = "temp.kyocera.counters.kmresource",
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false),
					Prerequisite.Exists("result_is_color_capable")),
				Reliability = 0.6d,
				Execution = async (param, ctx, ct) =>
				{
					var isColorCapable = param.Get<bool>("result_is_color_capable");

					var res = new List<Counter>();

					var mediaOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.1.1.1");
					// Each WalkTableAsync call maps rows to typed objects through that type's
					// GetPropertyFromPdu and the context encodings; the four walks run one after
					// another.
					var mediaTable = await ctx.Snmp.WalkTableAsync<KyoceraMedia>(mediaOid, KyoceraMedia.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var colorModeOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.2.1.1");
					var colorTable = await ctx.Snmp.WalkTableAsync<KyoceraColorMode>(colorModeOid, KyoceraColorMode.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var coverageOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.4.1.1");
					var coverageTable = await ctx.Snmp.WalkTableAsync<KyoceraColorCoverage>(coverageOid, KyoceraColorCoverage.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var functionCounterOid = Oid.FromOid("1.3.6.1.4.1.1347.42.2.5.1.1");
					var functionCounterTable = await ctx.Snmp.WalkTableAsync<KyoceraFunctionCounter>(functionCounterOid,
						KyoceraFunctionCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);

					// Invalid only when all four tables are empty. Any non-empty table yields a
					// list, which can still be empty if every value is zero.
					if (mediaTable.Count == 0 && colorTable.Count == 0 && coverageTable.Count == 0 && functionCounterTable.Count == 0) return DetectedValue.Invalid;

					// Per-media counters take priority: the color-mode table is used for totals
					// only when this table is empty.
					if (mediaTable.Count > 0)
					{
						// Accumulators start at CounterValue.None and grow through CounterValue
						// addition. The out-of-chart ones hold media with no legacy page size, the
						// large and small ones split every media by IsLargeFormat, and the
						// coverage ones sum over all media.
						var totalCounter = CounterValue.None;
						var totalAColorCounter = CounterValue.None;
						var totalFullColorCounter = CounterValue.None;
						var monoColorCounter = CounterValue.None;
						var allColorCounter = CounterValue.None;
						var monoCounter = CounterValue.None;
						var largeAllCounter = CounterValue.None;
						var largeMonoCounter = CounterValue.None;
						var largeColorCounter = CounterValue.None;
						var totalOutOfChartPages = CounterValue.None;
						var totalOutOfChartColorPages = CounterValue.None;
						var totalOutOfChartMonoColorPages = CounterValue.None;
						var totalOutOfChartMonoPages = CounterValue.None;
						var lowCoverageColorPages = CounterValue.None;
						var largeLowCoverageColorPages = CounterValue.None;
						var smallLowCoverageColorPages = CounterValue.None;
						var totalOutOfChartLowCoverageColorPages = CounterValue.None;
						var mediumCoverageColorPages = CounterValue.None;
						var largeMediumCoverageColorPages = CounterValue.None;
						var smallMediumCoverageColorPages = CounterValue.None;
						var totalOutOfChartMediumCoverageColorPages = CounterValue.None;
						var highCoverageColorPages = CounterValue.None;
						var largeHighCoverageColorPages = CounterValue.None;
						var smallHighCoverageColorPages = CounterValue.None;
						var totalOutOfChartHighCoverageColorPages = CounterValue.None;
						//Just sum all pagesCounter in each media

						foreach (var media in mediaTable!)
						{
							// The helper gets the row total, the monochrome count, color plus mono
							// color with nulls counted as zero, and the color flag. Below, Item1
							// feeds total counters, Item2 monochrome ones and Item3 color ones.
							var fixData = CommonHelpers.TryFixTotalMonoColorCounters(new CounterValue(media.CounterItem),
								new CounterValue(media.MonochromeCounterItem), new CounterValue(
									(media.ColorCounterItem ?? 0) + (media.MonoColorCounterItem ?? 0)), isColorCapable);

							// The media label maps to a media size, and its code maps to a legacy
							// PageSize. PageSize.Unknown routes the media into the out-of-chart
							// sums instead of per-size counters.
							var mediaSize = KyoceraHelpers.ConvertKyoceraLabelToBravevoMediaSize(media.Name);
							var ss = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(mediaSize.Code);
							if (ss == PageSize.Unknown)
							{
								// Out-of-chart media only add into sums, which are emitted once
								// after the loop under PageSize.Unknown; for example, two such
								// media with 10 and 15 monochrome pages give one Unknown
								// monochrome counter of 25.
								if (fixData.Item2.GetValueOrZero() > 0)
								{
									totalOutOfChartMonoPages += fixData.Item2!.Value;
								}

								if (fixData.Item3.GetValueOrZero() > 0)
								{
									totalOutOfChartColorPages += fixData.Item3!.Value;
								}

								if (fixData.Item1.GetValueOrZero() > 0)
								{
									totalOutOfChartPages += fixData.Item1!.Value;
								}

								if ((media.MonoColorCounterItem ?? 0) > 0)
								{
									totalOutOfChartMonoColorPages += media.MonoColorCounterItem.Value;
								}

								// Each coverage count feeds three sums at once: the overall
								// coverage total, the large or small split, and the out-of-chart
								// total.
								if ((media.ColorCoverageLowCounterItem ?? 0) > 0)
								{
									lowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeLowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
									else
										smallLowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
									totalOutOfChartLowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
								}

								if ((media.ColorCoverageMediumCounterItem ?? 0) > 0)
								{
									mediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeMediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
									else
										smallMediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
									totalOutOfChartMediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
								}

								if ((media.ColorCoverageHighCounterItem ?? 0) > 0)
								{
									highCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeHighCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
									else
										smallHighCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
									totalOutOfChartHighCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
								}
							}
							else
							{
								// Known page sizes get their own counters, marked fromDevice, and
								// only for values above zero. Coverage counts still go into the
								// overall and large/small sums, so the totals after the loop
								// include every media.
								var key = CounterKey.Pages;

								if (fixData.Item2.GetValueOrZero() > 0)
								{
									res.Add(Counter.Make(key.Total().InMonochrome().In(ss), fixData.Item2.Value, ValueFiability.fromDevice));
								}

								if (fixData.Item3.GetValueOrZero() > 0)
								{
									res.Add(Counter.Make(key.Total().InColor().In(ss), fixData.Item3.Value, ValueFiability.fromDevice));
								}

								if (fixData.Item1.GetValueOrZero() > 0)
								{
									res.Add(Counter.Make(key.Total().In(ss), fixData.Item1.Value, ValueFiability.fromDevice));
								}

								if ((media.MonoColorCounterItem ?? 0) > 0)
								{
									res.Add(Counter.Make(key.Total().In(ColorType.monoColor).In(ss), media.MonoColorCounterItem!.Value, ValueFiability.fromDevice));
								}

								if ((media.ColorCoverageLowCounterItem ?? 0) > 0)
								{
									lowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeLowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;
									else
										smallLowCoverageColorPages += media.ColorCoverageLowCounterItem!.Value;

									res.Add(Counter.Make(key.Total().InColor().In(Coverage.lowCoverage).In(ss), media.ColorCoverageLowCounterItem!.Value, ValueFiability.fromDevice));
								}

								if ((media.ColorCoverageMediumCounterItem ?? 0) > 0)
								{
									mediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeMediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;
									else
										smallMediumCoverageColorPages += media.ColorCoverageMediumCounterItem!.Value;

									res.Add(Counter.Make(key.Total().InColor().In(Coverage.middleCoverage).In(ss), media.ColorCoverageMediumCounterItem!.Value, ValueFiability.fromDevice));
								}

								if ((media.ColorCoverageHighCounterItem ?? 0) > 0)
								{
									highCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
									if (mediaSize.IsLargeFormat)
										largeHighCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;
									else
										smallHighCoverageColorPages += media.ColorCoverageHighCounterItem!.Value;

									res.Add(Counter.Make(key.Total().InColor().In(Coverage.highCoverage).In(ss), media.ColorCoverageHighCounterItem!.Value, ValueFiability.fromDevice));
								}
							}

							// Runs for every media, known size or not, so the grand totals are
							// sums over all rows; one known media at 100 and one unknown at 10
							// give a total counter of 110.
							totalCounter += fixData.Item1;
							totalFullColorCounter += fixData.Item2;
							allColorCounter += fixData.Item3;

							// Each media counts toward exactly one of the large or small groups,
							// chosen by IsLargeFormat on its mapped size.
							if (mediaSize.IsLargeFormat)
							{
								largeAllCounter += fixData.Item1;
								largeMonoCounter += fixData.Item2;
								largeColorCounter += fixData.Item3;
							}
							else
							{
								monoCounter += fixData.Item1;
								monoColorCounter += fixData.Item2;
								totalAColorCounter += fixData.Item3;
							}
						}

						// The out-of-chart sums and the aggregates below are emitted only when
						// above zero, and are marked calculated because they are sums built here
						// rather than single device readings.
						if (totalOutOfChartMonoPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InMonochrome().In(PageSize.Unknown), totalOutOfChartMonoPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartColorPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor().In(PageSize.Unknown), totalOutOfChartColorPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().In(PageSize.Unknown), totalOutOfChartPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartMonoColorPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().In(ColorType.monoColor).In(PageSize.Unknown), totalOutOfChartMonoColorPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartLowCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor().In(Coverage.lowCoverage).In(PageSize.Unknown), totalOutOfChartLowCoverageColorPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartMediumCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor().In(Coverage.middleCoverage).In(PageSize.Unknown), totalOutOfChartMediumCoverageColorPages.Value, ValueFiability.calculated));
						}

						if (totalOutOfChartHighCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor().In(Coverage.highCoverage).In(PageSize.Unknown), totalOutOfChartHighCoverageColorPages.Value, ValueFiability.calculated));
						}

						if (largeAllCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large(), (double)largeAllCounter, ValueFiability.calculated));
						}

						if (largeMonoCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large().InMonochrome(), (double)largeMonoCounter, ValueFiability.calculated));
						}

						if (largeColorCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large().InColor(), (double)largeColorCounter, ValueFiability.calculated));
						}

						if (largeLowCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large().InColor().In(Coverage.lowCoverage), (double)largeLowCoverageColorPages, ValueFiability.calculated));
						}

						if (largeMediumCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large().InColor().In(Coverage.middleCoverage), (double)largeMediumCoverageColorPages, ValueFiability.calculated));
						}

						if (largeHighCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Large().InColor().In(Coverage.highCoverage), (double)largeHighCoverageColorPages, ValueFiability.calculated));
						}

						// In the small group, monoCounter holds the Item1 sums and becomes the
						// Small total, monoColorCounter holds Item2 and becomes Small monochrome,
						// and totalAColorCounter holds Item3 and becomes Small color.
						if (monoCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small(), (double)monoCounter, ValueFiability.calculated));
						}

						if (monoColorCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small().InMonochrome(), (double)monoColorCounter, ValueFiability.calculated));
						}

						if (totalAColorCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small().InColor(), (double)totalAColorCounter, ValueFiability.calculated));
						}

						if (smallLowCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small().InColor().In(Coverage.lowCoverage), (double)smallLowCoverageColorPages, ValueFiability.calculated));
						}

						if (smallMediumCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small().InColor().In(Coverage.middleCoverage), (double)smallMediumCoverageColorPages, ValueFiability.calculated));
						}

						if (smallHighCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().Small().InColor().In(Coverage.highCoverage), (double)smallHighCoverageColorPages, ValueFiability.calculated));
						}

						// Grand totals over all media: totalCounter from Item1,
						// totalFullColorCounter from Item2 emitted as monochrome, and
						// allColorCounter from Item3 emitted as color.
						if (totalCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total(), (double)totalCounter, ValueFiability.calculated));
						}

						if (totalFullColorCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InMonochrome(), (double)totalFullColorCounter, ValueFiability.calculated));
						}

						if (allColorCounter.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InColor(), (double)allColorCounter, ValueFiability.calculated));
						}

						if (lowCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InColor().In(Coverage.lowCoverage), (double)lowCoverageColorPages, ValueFiability.calculated));
						}

						if (mediumCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InColor().In(Coverage.middleCoverage), (double)mediumCoverageColorPages, ValueFiability.calculated));
						}

						if (highCoverageColorPages.GetValueOrZero() > 0)
						{
							res.Add(new Counter(CounterKey.Pages.Total().InColor().In(Coverage.highCoverage), (double)highCoverageColorPages, ValueFiability.calculated));
						}
					}

					if (mediaTable.Count == 0 && colorTable.Count > 0)
					{
						//colorTable is used directly, we have some results there but no results in mediaTable.
						var totalCounter = CounterValue.None;
						var totalAColorCounter = CounterValue.None;
						var totalFullColorCounter = CounterValue.None;

						// Rows with a null or zero counter are skipped. Names are matched in lower
						// case, and any name other than the four listed cases is ignored.
						foreach (var mode in colorTable!)
						{
							if (mode.CounterItem.GetValueOrDefault() > 0)
							{
								switch (mode.Name.ToLowerInvariant())
								{
									case "monochrome":
									{
										// Monochrome rows go straight into the total and are also
										// emitted on their own.
										totalCounter += mode.CounterItem.Value;
										res.Add(Counter.Make(CounterKey.Pages.Total().InMonochrome(), mode.CounterItem.Value, ValueFiability.fromDevice));
										break;
									}
									case "color":
										// The aggregate color row is held back; it is used below
										// only when the mono color and full color rows produced
										// nothing.
										totalAColorCounter += mode.CounterItem.Value;
										break;
									case "mono color":
										res.Add(Counter.Make(CounterKey.Pages.Total().In(ColorType.monoColor), mode.CounterItem.Value, ValueFiability.fromDevice));
										totalFullColorCounter += mode.CounterItem.Value;
										break;
									case "full color":
										res.Add(Counter.Make(CounterKey.Pages.Total().In(ColorType.fourColors), mode.CounterItem.Value, ValueFiability.fromDevice));
										totalFullColorCounter += mode.CounterItem.Value;
										break;
								}
							}
						}

						// The split color sum wins over the aggregate row, so only one of them
						// enters the total. Example: monochrome 500, color 300, mono color 100 and
						// full color 200 give a color counter of 300 from the split sum and a
						// total of 800; monochrome 500 and color 300 alone give the same result
						// from the aggregate.
						if (totalFullColorCounter.GetValueOrZero() > 0)
						{
							totalCounter += totalFullColorCounter;
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor(), totalFullColorCounter.Value, ValueFiability.fromDevice));
						}
						else if (totalAColorCounter.GetValueOrZero() > 0)
						{
							totalCounter += totalAColorCounter;
							res.Add(Counter.Make(CounterKey.Pages.Total().InColor(), totalAColorCounter.Value, ValueFiability.fromDevice));
						}

						if (totalCounter.GetValueOrZero() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total(), totalCounter.Value, ValueFiability.fromDevice));
						}
					}

					// Coverage rows add print or copy color-coverage counters according to their
					// function mode. Rows with any other mode are ignored, and null or zero levels
					// are skipped.
					if (coverageTable.Count > 0)
					{
						foreach (var coverage in coverageTable)
						{
							switch (coverage.FunctionMode)
							{
								case KyoceraFunction.Printer:
									if (coverage.LowCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Print().InColor().In(Coverage.lowCoverage), coverage.LowCoverage.Value,
											ValueFiability.fromDevice));
									}

									if (coverage.MediumCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Print().InColor().In(Coverage.middleCoverage), coverage.MediumCoverage.Value,
											ValueFiability.fromDevice));
									}

									if (coverage.HighCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Print().InColor().In(Coverage.highCoverage), coverage.HighCoverage.Value,
											ValueFiability.fromDevice));
									}

									break;
								case KyoceraFunction.Copier:
									if (coverage.LowCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Copy().InColor().In(Coverage.lowCoverage), coverage.LowCoverage.Value,
											ValueFiability.fromDevice));
									}

									if (coverage.MediumCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Copy().InColor().In(Coverage.middleCoverage), coverage.MediumCoverage.Value,
											ValueFiability.fromDevice));
									}

									if (coverage.HighCoverage.GetValueOrDefault() > 0)
									{
										res.Add(Counter.Make(CounterKey.Pages.Copy().InColor().In(Coverage.highCoverage), coverage.HighCoverage.Value,
											ValueFiability.fromDevice));
									}

									break;
							}
						}
					}

					// Duplex figures are used only when the walk returns exactly one row, which is
					// what Single requires; zero or several rows add nothing.
					if (functionCounterTable.Count > 0 && functionCounterTable!.Count == 1)
					{
						var counter = functionCounterTable!.Single();

						if (counter.DuplexOneSided.GetValueOrDefault() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InSimplex(), counter.DuplexOneSided.Value, ValueFiability.fromDevice));
						}

						if (counter.DuplexTwoSided.GetValueOrDefault() > 0)
						{
							res.Add(Counter.Make(CounterKey.Pages.Total().InDuplex(), counter.DuplexTwoSided.Value, ValueFiability.fromDevice));
						}
					}

					// Returned even when empty, as long as at least one table had rows.
					return DetectedValue.MakeGoodValue(res);
				}
			};

			// Builds per-function counters (print, copy, scan, fax in and fax out) from five
			// sibling tables under one base OID, stored under the kmmfp key for the
			// counters.values rule.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraMfpTable",
				Key = "temp.kyocera.counters.kmmfp",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", VENDOR, useExisting: true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false),
					Prerequisite.Exists("result_is_color_capable")),
				Reliability = 0.6d,
				Execution = async (param, ctx, ct) =>
				{
					var isColorCapable = param.Get<bool>("result_is_color_capable");

					var baseOid = Oid.FromOid("1.3.6.1.4.1.1347.42.3");
					// Each table OID is the base extended by a table number and two fixed arcs;
					// the table numbers must match the row types walked below.
					var counter1Oid = baseOid.Add(1, 1, 1); //Totalcounter
					var counter2Oid = baseOid.Add(1, 2, 1); //A3-A4+ColorMode
					var counter3Oid = baseOid.Add(1, 3, 1); //Scan-send
					var counter4Oid = baseOid.Add(1, 4, 1); //Scan-Store/Email
					var counter5Oid = baseOid.Add(1, 5, 1); //Fax

					// totalCounters : KyoceraMFPCounter
					// Display counter value per function
					var totalCounters = await ctx.Snmp.WalkTableAsync<KyoceraMFPCounter>(counter1Oid,
						KyoceraMFPCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var colorAndMonoCounters = await ctx.Snmp.WalkTableAsync<KyoceraMFPColorModeCounter>(counter2Oid,
						KyoceraMFPColorModeCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);


					// Its return value is not used, so its effect is on the list it receives; it
					// has to run before MergeMfpCounters reads that same list.
					KyoceraHelpers.FixMonoColorFullColorIndex(colorAndMonoCounters);


					var scanCounters = await ctx.Snmp.WalkTableAsync<KyoceraMFPScanCounter>(counter3Oid,
						KyoceraMFPScanCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var scanOtherCounters = await ctx.Snmp.WalkTableAsync<KyoceraMFPScanOtherCounter>(counter4Oid,
						KyoceraMFPScanOtherCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);

					var faxCounters = await ctx.Snmp.WalkTableAsync<KyoceraMfpFaxCounter>(counter5Oid,
						KyoceraMfpFaxCounter.GetPropertyFromPdu, ct,
						ctx.Encodings);


					var res = new List<Counter>();

					// The merge takes all five tables at once and returns one record per function,
					// named print, copy, scan, faxIn and faxOut.
					var mergedDatas =
						KyoceraHelpers.MergeMfpCounters(totalCounters, colorAndMonoCounters, scanCounters, scanOtherCounters, faxCounters);

					// Each merged record is adjusted with the color flag before any value is read;
					// moving these calls after the emits below would publish unadjusted values.
					KyoceraHelpers.FixMergedMfpCounter(mergedDatas.print, isColorCapable);
					KyoceraHelpers.FixMergedMfpCounter(mergedDatas.copy, isColorCapable);
					KyoceraHelpers.FixMergedMfpCounter(mergedDatas.scan, isColorCapable);
					KyoceraHelpers.FixMergedMfpCounter(mergedDatas.faxIn, isColorCapable);
					KyoceraHelpers.FixMergedMfpCounter(mergedDatas.faxOut, isColorCapable);

					// Every counter is emitted only when above zero. Print and copy get total,
					// monochrome, color, mono color and full color; scan and fax out get only a
					// total; fax in gets a total and monochrome.
					if (mergedDatas.print.Total.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Print(), mergedDatas.print.Total!.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.print.Monochrome.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Print().InMonochrome(), mergedDatas.print.Monochrome!.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.print.Color.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Print().InColor(), mergedDatas.print.Color.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.print.MonoColor.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Print().In(ColorType.monoColor), mergedDatas.print.MonoColor.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.print.FullColor.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Print().In(ColorType.fourColors), mergedDatas.print.FullColor.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.copy.Total.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Copy(), mergedDatas.copy.Total!.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.copy.Monochrome.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Copy().InMonochrome(), mergedDatas.copy.Monochrome!.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.copy.Color.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Copy().InColor(), mergedDatas.copy.Color.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.copy.MonoColor.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Copy().In(ColorType.monoColor), mergedDatas.copy.MonoColor.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.copy.FullColor.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Copy().In(ColorType.fourColors), mergedDatas.copy.FullColor.Value, ValueFiability.fromDevice));
					}
					//Scans
					if (mergedDatas.scan.Total.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.Scan(), mergedDatas.scan.Total!.Value, ValueFiability.fromDevice));
					}

					//Fax out
					if (mergedDatas.faxOut.Total.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.FaxOut(), mergedDatas.faxOut.Total!.Value, ValueFiability.fromDevice));
					}

					//Fax in
					if (mergedDatas.faxIn.Total.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.FaxIn(), mergedDatas.faxIn.Total!.Value, ValueFiability.fromDevice));
					}

					if (mergedDatas.faxIn.Monochrome.GetValueOrZero() > 0)
					{
						res.Add(new Counter(CounterKey.Pages.FaxIn().InMonochrome(), mergedDatas.faxIn.Monochrome!.Value, ValueFiability.fromDevice));
					}

					return DetectedValue.MakeGoodValue(res);
				}
			};

			// Final rule under counters.values. It merges the two table lists, or falls back to
			// global device counters when both are missing or empty, then adds click copies of
			// every page counter.
			yield return new MonitoringRule
			{
				Id = "GetKyoceraCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("printmib.prtmarkerlifecount"),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false),
					Prerequisite.Exists("result_is_color_capable"),
					Prerequisite.Completed("temp.kyocera.counters.kmresource"),
					Prerequisite.Completed("temp.kyocera.counters.kmmfp")),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var isColorCapable = param.Get<bool>("result_is_color_capable");
					var resourceCounters = param.Get<List<Counter>>("temp.kyocera.counters.kmresource");
					// Both lists are checked below for null as well as for being empty, and the
					// two cases are handled alike.
					var mfpCounters = param.Get<List<Counter>>("temp.kyocera.counters.kmmfp");

					var res = new List<Counter>();

					if ((resourceCounters == null || resourceCounters.Count == 0) && (mfpCounters == null || mfpCounters.Count == 0))
					{
						//no table available, fall back on the global counters
						var totalOid = Oid.FromOid("1.3.6.1.4.1.1347.43.10.1.1.12");
						// The global total is read as a 32-bit int from the first child, and only
						// a positive value is used. For a device that is not color capable, the
						// same number is repeated as an estimated monochrome counter.
						var totalPacket = await ctx.Snmp.GetFirstChild(totalOid, ct);
						if (totalPacket != null && totalPacket.IsValid)
						{
							var total = totalPacket[0].GetValueAsInt32();
							if (total.HasValue && total > 0)
							{
								res.Add(Counter.Make(CounterKey.Pages.Total(), total.Value, ValueFiability.fromDevice));
								if (!isColorCapable)
								{
									res.Add(Counter.Make(CounterKey.Pages.Total().InMonochrome(), total.Value, ValueFiability.estimated));
								}
							}
						}

						if (res.Count == 0)
						{
							// The print MIB life count is used only when the global total gave
							// nothing. It is added unchanged, preceded by an estimated monochrome
							// copy on devices that are not color capable.
							var lifeCount = param.Get<Counter>("printmib.prtmarkerlifecount");
							if (lifeCount != null && lifeCount.Value > 0)
							{
								if (!isColorCapable)
								{
									res.Add(Counter.Make(lifeCount.Key.InMonochrome(), lifeCount.Value, ValueFiability.estimated));
								}
								res.Add(lifeCount);
							}
						}

						var scanOid = Oid.FromOid("1.3.6.1.4.1.1347.46.10.1.1.5");
						// In the fallback path the scan counter is read whichever total source
						// succeeded.
						var scanPacket = await ctx.Snmp.GetFirstChild(scanOid, ct);
						if (scanPacket != null && scanPacket.IsValid)
						{
							var scans = scanPacket[0].GetValueAsInt32();
							if (scans.HasValue && scans > 0)
							{
								res.Add(Counter.Make(CounterKey.Pages.Scan(), scans.Value, ValueFiability.fromDevice));
							}
						}
					}
					else
					{
						if (resourceCounters != null && resourceCounters.Count > 0)
						{
							// Resource counters go in first and also serve as the reference for
							// checking the mfp counters.
							res.AddRange(resourceCounters);
						}

						if (mfpCounters != null && mfpCounters.Count > 0)
						{
							if (resourceCounters != null && resourceCounters.Count > 0)
							{
								//only keep the mfp counters if they are consistent with the resource total
								var print = mfpCounters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Print()));
								var copy = mfpCounters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Copy()));
								var faxIn = mfpCounters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.FaxIn()));
								// SingleOrDefault throws when a list holds two counters with the
								// same key, so each list may hold at most one counter per key; a
								// missing counter counts as zero.
								var total = resourceCounters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total()));

								var totalValue = total == null ? 0d : total.Value;
								var sum = (print?.Value ?? 0d) + (copy?.Value ?? 0d) + (faxIn?.Value ?? 0d);
								// The double comparison is exact. Example: a total of 1000 with
								// print 700, copy 250 and fax in 50 keeps the mfp counters;
								// without fax in the sum is 950, and all mfp counters are dropped,
								// not only the ones that do not match.
								if (totalValue == sum)
								{
									res.AddRange(mfpCounters);
								}
							}
							else
							{
								// With no resource counters there is nothing to check against, so
								// the mfp counters are taken as they are.
								res.AddRange(mfpCounters);
							}
						}
					}

					// Click copies go into a separate list and are appended after the loop,
					// because adding to res while iterating it with foreach would throw. Each
					// page-unit counter, from any source above, gets one click counter with the
					// same value, marked estimated.
					var clicks = new List<Counter>();
					foreach (var counter in res)
					{
						if (counter.Key.Unit == CounterUnit.page)
						{
							clicks.Add(Counter.Make(counter.Key.As(CounterUnit.click), counter.Value, ValueFiability.estimated));
						}
					}
					res.AddRange(clicks);

					return DetectedValue.MakeGoodValue(res);
				}
			};

		}
	}
}
