/*
 * Defines the device-detection rules the expert system applies to one vendor's printers, each a
 * MonitoringRule that produces a value under a result key once its prerequisites on other keys are
 * met. Most rules query vendor-specific SNMP objects through ctx.Snmp. Other rules only combine
 * values that earlier rules stored in param. Supplies are built in two steps:
 * GenerateRicohSupplies merges the print MIB list with the vendor toner table into
 * temp_result_supplies, then PublishRicohSupplies checks and publishes it. Counters are built the
 * same way: two walks fill temp.ricoh.enginecounter and temp.ricoh.enginecountertable, then
 * GetRicohCounters turns them into counters.values, falling back to the print MIB lifetime
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Devices;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Supplies;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// RuleSetName returns "Ricoh", and GetRules is an iterator, so each rule object is created
	/// only when the caller enumerates it.
	/// </summary>
	public class RicohRules : IMonitoringRuleSet
	{
		public string RuleSetName { get { return "Ricoh"; } }


		/// <summary>
		/// The yield order does not set execution order; the prerequisites on keys decide which
		/// rule can run and when.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Needs no SNMP call: it runs after the scan-capability rule completes and copies that
			// result.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohIsMfp",
					Key = "result_is_mfp",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "ricoh", false),
						Prerequisite.Completed("result_is_scan_capable", false)),
					Reliability = 0.8,
					Execution = (param, ctx, ct) =>
						{
							// When result_is_scan_capable is missing or null, GetValueOrDefault
							// yields false, so the device is reported as not an MFP with sure
							// confidence.
							return Task.FromResult(
                                 DetectedValue.MakeSureValue(param.Get<bool?>("result_is_scan_capable").GetValueOrDefault())
                            );
						}
				};

			// Reads the same OID as the fax rule below and decodes different bits of one integer.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohIsScanCapable",
					Key = "result_is_scan_capable",
					Prerequisites = Prerequisite.EqualTo("result_oem", "ricoh", false),
					Reliability = 0.8,
					Execution = async (param, ctx, ct) =>
					{
						var oidScan = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.13.3");
						// GetNext returns the first object after the given OID. The rule therefore
						// reads packet[0] rather than an exact instance.
						var packet = await ctx.Snmp.GetNext(oidScan, ct);
						if (!packet.IsValid)
							return DetectedValue.Invalid;

						int? val = packet[0].GetValueAsInt32();
						if (!val.HasValue)
							return DetectedValue.Invalid;

						// Either of two bits marks scan capability. For example, a value of 6 has
						// bit 0x0002 set and gives true, a value of 8 has bit 0x0008 set and gives
						// true, and a value of 4 gives false.
						if ((val.Value & 0x0002) != 0)
							return DetectedValue.MakeSureValue(true);

						if ((val.Value & 0x0008) != 0)
							return DetectedValue.MakeSureValue(true);

						return DetectedValue.MakeSureValue(false);
					}
				};

			yield return
				new MonitoringRule
				{
					Id = "GetRicohIsFaxCapable",
					Key = "result_is_fax_capable",
					Prerequisites = Prerequisite.EqualTo("result_oem", "ricoh", false),
					Reliability = 0.8,
					Execution = async (param, ctx, ct) =>
					{
						// Fax capability depends only on bit 0x0004. A value of 6 therefore
						// reports fax true, while 8 reports fax false.
						var oidFax = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.13.3");
						var packet = await ctx.Snmp.GetNext(oidFax, ct);
						if (!packet.IsValid)
							return DetectedValue.Invalid;

						int? val = packet[0].GetValueAsInt32();
						if (!val.HasValue)
							return DetectedValue.Invalid;

						return (val.Value & 0X0004) != 0 ? DetectedValue.MakeSureValue(true) : DetectedValue.MakeSureValue(false);
					}
				};

			// Unlike the neighbouring rules, this one is gated on result_vendor rather than
			// result_oem.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohModel",
					Key = "result_model",

					Prerequisites = Prerequisite.EqualTo("result_vendor", "ricoh", true),
					Reliability = 0.9,
					Execution = async (param, ctx, ct) =>
						{
							var oidModel = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.1.1.1.0");
							string s = await ctx.Snmp.GetString(oidModel, ct);
							if (string.IsNullOrEmpty(s))
								return DetectedValue.Invalid;
							// The model string is lowercased so later comparisons on result_model
							// do not depend on how the device cases it.
							return DetectedValue.MakeGoodValue(s.ToLowerInvariant());
						}
				};

			yield return
				new MonitoringRule
				{
					Id = "GetRicohSerial",
					Key = "result_serial",

					Prerequisites = Prerequisite.EqualTo("result_oem", "ricoh", true),
					Reliability = 0.9,
					Execution = async (param, ctx, ct) =>
						{
							// A null packet (nothing under the serial subtree) makes the rule
							// invalid before any string is read.
							ISnmpPacket snmpPacket = await ctx.Snmp.GetFirstChild(KnownOids.Ricoh.Serial, ct);
							if(snmpPacket == null) return DetectedValue.Invalid;
							var s = snmpPacket.GetTrimmedString();
							// Values that are empty after trimming are rejected. Any other value
							// passes through RulesHelpers.CleanupSerialNumber and is stored at
							// pretty-good confidence, one level below the other identity rules.
							return string.IsNullOrEmpty(s)
								? DetectedValue.Invalid
								: DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(s));
						}
				};

			yield return
				new MonitoringRule
				{
					Id = "GetRicohFirmware",
					Key = "lifecycle.firmware",
					Reliability = 0.9,
					Prerequisites = Prerequisite.EqualTo("result_oem", "ricoh", true),
					Execution = async (param, ctx, ct) =>
					{
						// A second scalar OID is tried only when the first is null, empty or
						// whitespace.
						var s = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.4.1.367.3.2.1.1.1.2.0"), ct);
						if (string.IsNullOrWhiteSpace(s))
						{
							s = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.20.1.2.1.1.2"), ct);
						}
						
						if (string.IsNullOrWhiteSpace(s))
							return DetectedValue.Invalid;
						// The firmware is reported as a one-entry list labelled "Main", because
						// lifecycle.firmware holds a list of FirmwareEntry.
						var lst = new List<FirmwareEntry>
						{
							FirmwareEntry.Return("Main", s)
						};

						return DetectedValue.MakeGoodValue(lst);
					}
				};

			yield return
				new MonitoringRule
				{
					Id = "GetRicohSysName",
					Key = "result_name",

					Prerequisites = Prerequisite.EqualTo("result_oem", "ricoh", true),
					Reliability = 0.9,
					Execution = async (param, ctx, ct) =>
						{
							Oid printerNameOid = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.1.1.1");
							// GetNext can step past the end of the queried subtree and return an
							// unrelated object. For that reason the returned OID is checked
							// against KnownOids.Ricoh.PrinterName before its value is used.
							var resp = await ctx.Snmp.GetNext(printerNameOid, ct);
							var oid = resp.GetOid();
							if(!oid.IsChildOf(KnownOids.Ricoh.PrinterName))
								return DetectedValue.Invalid;
							// Internal runs of whitespace are collapsed, so a padded name from the
							// device is stored in a single-spaced form.
							var s = resp.GetTrimmedStringOrEmpty().CollapseWhitespaces();
							return string.IsNullOrEmpty(s)
								? DetectedValue.Invalid
								: DetectedValue.MakeGoodValue(s);
						}
				};

			// The walk passes ctx.Encodings to decode strings, and the rule waits for
			// temp.bravevo.generatedecoder to complete before it runs.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohHostName",
					Key = "network.hostname",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "ricoh", true),
						Prerequisite.Completed("temp.bravevo.generatedecoder", true)),

					Reliability = 1,
					Execution = async (param, ctx, ct) =>
						{
							Oid oidRicohNetIFSrvHost = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.7.3.5.1.1");
							List <RicohNetIfSrvHost> hosts = await ctx.Snmp.WalkTableAsync<RicohNetIfSrvHost>(
								oidRicohNetIFSrvHost, RicohNetIfSrvHost.GetPropertyFromPdu, ct, ctx.Encodings);
							if(hosts.Count == 0) return DetectedValue.Invalid;
							// Rows are read in walk order, and the first row with a non-empty
							// CurrentHostName wins. Rows with an empty name are skipped rather
							// than rejecting the whole table.
							var fromRelevant = hosts.FirstOrDefault(x => !string.IsNullOrEmpty(x.CurrentHostName));
							if(fromRelevant == null) return DetectedValue.Invalid;
							var hostName = fromRelevant.CurrentHostName;

							return string.IsNullOrEmpty(hostName)
								? DetectedValue.Invalid
								: DetectedValue.MakeGoodValue(hostName);
						}
				};

			// Walks the vendor toner table into RicohEngineToner rows for the merge rule below.
			// This rule publishes nothing to result_supplies itself.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohSupplies",
					Key = "temp.ricoh.supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "ricoh", true),
						Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
					Execution = async (param, ctx, ct) =>
						{
							Oid oidRicohSupplies = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.24.1.1");
							List <RicohEngineToner> lst = await ctx.Snmp.WalkTableAsync<RicohEngineToner>(
								oidRicohSupplies,
								RicohEngineToner.GetPropertyFromPdu, ct, ctx.Encodings);
							// An empty walk makes the key invalid. GenerateRicohSupplies then
							// still runs, because it needs this key only to have completed, and it
							// finds no toner list.
							if(lst.Count == 0)
								return DetectedValue.Invalid;

							return DetectedValue.MakePrettyGoodValue(lst);
						}
				};
			// Merges temp.bravevo.checksupplies with temp.ricoh.supplies into
			// temp_result_supplies, which PublishRicohSupplies then publishes.
			yield return
				new MonitoringRule
				{
					Id = "GenerateRicohSupplies",
					Key = "temp_result_supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.And(Prerequisite.Completed("temp.bravevo.checksupplies", false),
						Prerequisite.Completed("temp.ricoh.supplies", false),
						Prerequisite.EqualTo("result_oem", "ricoh", true)),
					Execution = (param, ctx, ct) =>
						{
							// The print MIB list is the base of the result. Without it, or when it
							// is empty, the merge gives invalid even if vendor toner rows exist.
							var lst = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
							if(lst == null) return Task.FromResult(DetectedValue.Invalid);
							if(lst.Count == 0)
								return Task.FromResult(DetectedValue.Invalid);

							var supplies = new List<DetectedSupply>(lst.Count);

							// Each print MIB supply is converted by
							// BravevoSuppliesHelpers.CreateBravevoSupply, which is given the
							// ignore.lifecycle.reversewaste flag.
							bool ignoreReverseWaste = param.Get<bool>("ignore.lifecycle.reversewaste");
							foreach(PrintMibSupply bravevoSupply in lst)
							{
								DetectedSupply detectedSupply =
									BravevoSuppliesHelpers.CreateBravevoSupply(bravevoSupply, ignoreReverseWaste);
								supplies.Add(detectedSupply);
							}

							// A missing or empty vendor table leaves the converted print MIB
							// supplies unchanged.
							var ricohSupply = param.Get<List<RicohEngineToner>>("temp.ricoh.supplies");

							if(ricohSupply == null)
							{
								return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
							}
							if(ricohSupply.Count == 0)
								return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));

							// Vendor rows beyond the print MIB count are added as new generic
							// percent supplies. For example, with 3 print MIB supplies and 5
							// vendor rows, rows 3 and 4 are appended with Ids ending in .4 and .5.
							if (lst.Count < ricohSupply.Count)
							{
								for (int i = lst.Count; i < ricohSupply.Count; i++)
								{
									var s = ricohSupply[i];
									// An appended supply copies the row's Description. In the
									// matching loop below it will therefore match itself by
									// description, unless another supply shares that text.
									var ds = new DetectedSupply
									{
										Color = MarkerColor.Unknown,
										Type = SupplyType.Unknown,
										MaxCapacity = 100,
										Level = s.Level,
										Unit = SupplyUnit.Percent,
										Description = s.Description,
										Id = string.Format("{0}.{1}.{2}", SupplyType.Unknown, MarkerColor.Unknown, i + 1),
										Kind = SupplyKind.Unknown,
									};
									supplies.Add(ds);
								}
							}

							// Every vendor row, including any just appended, is then matched
							// against the whole supplies list to apply its level.
							int matched = ricohSupply.Count;
							for(int i = 0; i < matched; i++)
							{
								RicohEngineToner ricohToner = ricohSupply[i];
								// Matching first uses exact Description equality. Only when that
								// finds nothing, and the row has a Type, does it fall back to
								// comparing colours converted from the toner type.
								var detectedSupplies = supplies
									.Where(s => s.Description==ricohToner.Description)
									.ToList();
								if(detectedSupplies.Count == 0)
								{
									if(ricohToner.Type.HasValue)
									{
										detectedSupplies = supplies
											.Where(
												s => s.Color == ricohToner.Type.Value.ConvertRicohTonerTypeToSupplyColor()).ToList();
									}
								}
								DetectedSupply tmp = null;
								// A level is applied only when exactly one supply matches. Two
								// supplies of the same colour with no description match are left
								// untouched.
								if(detectedSupplies.Count == 1)
								{
									tmp = detectedSupplies.First();
								}
								if(tmp != null)
								{
									// A null vendor level leaves the matched supply's State and
									// Level as the print MIB conversion set them.
									if(ricohToner.Level != null)
									{
										// Negative values are mapped to states, not treated as
										// percentages. Zero and positive values are then stored as
										// percent of 100.
										switch(ricohToner.Level.GetValueOrDefault())
										{
											// A level of -100 becomes Low with no numeric level.
											case -100:
												tmp.State = SupplyState.Low;
												tmp.Level = null;
												break;
											// Levels -3, -2 and -1 become Ok with no numeric
											// level.
											case -3:
											case -2:
											case -1:
												tmp.State = SupplyState.Ok;
												tmp.Level = null;
												break;
											// Zero sets the state to Empty and forces the unit and
											// capacity to percent out of 100, replacing whatever
											// the print MIB data had.
											case 0:
												tmp.State = SupplyState.Empty;
												tmp.Level = 0;
												tmp.Unit = SupplyUnit.Percent;
												tmp.MaxCapacity = 100;
												break;
											// Any other value, for example 45, becomes Ok with
											// Level 45 percent out of 100. A negative value not
											// listed above also lands here.
											default:
												tmp.State = SupplyState.Ok;
												tmp.Level = ricohToner.Level;
												tmp.Unit = SupplyUnit.Percent;
												tmp.MaxCapacity = 100;
												break;
										}
									}
								}
							}

							return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
						}
				};
			// Runs on any temp_result_supplies that has completed, with no vendor prerequisite of
			// its own.
			yield return
				new MonitoringRule
				{
					Id = "PublishRicohSupplies",
					Key = "result_supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
					Execution = (param, ctx, ct) =>
						{
							var lst = param.Get<List<DetectedSupply>>("temp_result_supplies");
							if(lst == null) return Task.FromResult(DetectedValue.Invalid);
							if(lst.Count == 0) return Task.FromResult(DetectedValue.Invalid);

							// CheckSupplyCoherence is called on each entry before the list is
							// published at sure confidence.
							foreach (DetectedSupply detectedSupply in lst)
							{
								detectedSupply.CheckSupplyCoherence();
							}

							return Task.FromResult(DetectedValue.MakeSureValue(lst));
						}
				};

			// Both engine-counter walks run only when temp.counters.totalcnt.haschanged is true,
			// so unchanged totals skip these SNMP walks.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohEngineCounter",
					Key = "temp.ricoh.enginecounter",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "ricoh", true),
						Prerequisite.True(
							"temp.counters.totalcnt.haschanged", false),
						Prerequisite.Exists(
							"temp.bravevo.generatedecoder", true)),
					Reliability = 1.0,
					Execution = async (param, ctx, ct) =>
						{
							Oid oidRicohEngineCounter = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.19");
							var counterBis =
								await ctx.Snmp.WalkObjectAsync<RicohEngineCounter>(
									oidRicohEngineCounter,
									RicohEngineCounter.GetPropertyFromPdu, ct, ctx.Encodings);

							// WalkObjectAsync maps the walked objects onto one RicohEngineCounter.
							// Its result is stored as a good value without further checks, so
							// GetRicohCounters must handle null fields.
							return DetectedValue.MakeGoodValue(counterBis);
						}
				};

			yield return
				new MonitoringRule
				{
					Id = "GetRicohEngineCounterTable",
					Key = "temp.ricoh.enginecountertable",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "ricoh", true),
						Prerequisite.True(
							"temp.counters.totalcnt.haschanged", false),
						Prerequisite.Exists(
							"temp.bravevo.generatedecoder", true)),
					Reliability = 1.0,
					Execution = async (param, ctx, ct) =>
						{
							Oid oidRicohEngineCounter = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.19.5.1");
							// Table rows whose Value is not greater than zero are dropped before
							// storage.
							var counterTable =
								(await ctx.Snmp.WalkTableAsync<RicohEngineCounterTable>(
									oidRicohEngineCounter,
									RicohEngineCounterTable.GetPropertyFromPdu, ct, ctx.Encodings)).Where(c => c.Value > 0).ToList();

							return DetectedValue.MakeGoodValue(counterTable);
						}
				};

			// Runs after both engine-counter keys and the print MIB lifetime counter have
			// completed. Either result_vendor or result_oem may identify the vendor.
			yield return
				new MonitoringRule
				{
					Id = "GetRicohCounters",
					Key = "counters.values",
					Reliability = 0.3, // Certains compteurs ont des titres parfois inversés, il peut s'agir de clics estimés.
					Prerequisites = Prerequisite.And(
						Prerequisite.Or(
							Prerequisite.EqualTo("result_vendor", "ricoh", true),
							Prerequisite.EqualTo("result_oem", "ricoh", true)), 
						Prerequisite.Completed("result_is_color_capable", true),
						Prerequisite.Completed("printmib.prtmarkerlifecount", true),
						Prerequisite.Completed("temp.ricoh.enginecounter", false),
						Prerequisite.Completed("temp.ricoh.enginecountertable", false),
						Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
					Execution = (param, ctx, ct) =>
						{
							var isColor = param.Get<bool>("result_is_color_capable");
							var printMibMarkerLifecount = param.Get<Counter>("printmib.prtmarkerlifecount");
							var ricohEngineCounter = param.Get<RicohEngineCounter>("temp.ricoh.enginecounter");
							// The table is first converted by HandleEngineCounterTable(isColor).
							// If that yields any counters, they are used directly and both
							// fallbacks below are skipped.
							var counterTable = param.Get<List<RicohEngineCounterTable>>(
								"temp.ricoh.enginecountertable")
							                        .HandleEngineCounterTable(isColor);
							if(counterTable.Count == 0)
							{
								// Fallback order: without an engine counter object, the print MIB
								// lifetime counter is used. If that is also null, the empty list
								// falls through to the final return.
								if(ricohEngineCounter == null)
								{
									if(printMibMarkerLifecount != null)
									{
										counterTable.Add(printMibMarkerLifecount);
										// When the lifetime counter is not in clicks, its value is
										// also reported as an estimated total-clicks counter.
										if(printMibMarkerLifecount.Key.Unit != CounterUnit.click)
										{
											counterTable.Add(
												new Counter(
													CounterKey.Clicks.Total(),
													printMibMarkerLifecount.Value,
													ValueFiability.estimated));
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.Total().InMonochrome(),
														printMibMarkerLifecount.Value,
														ValueFiability.estimated));
											}
										}
										// On a monochrome device each reported value also gets an
										// estimated monochrome twin. For example, a non-click
										// lifetime count of 1200 yields four counters: the
										// lifetime counter, total clicks, total clicks monochrome,
										// and the lifetime key monochrome, all at 1200.
										if(!isColor)
										{
											counterTable.Add(
												new Counter(
													printMibMarkerLifecount.Key.InMonochrome(),
													printMibMarkerLifecount.Value,
													ValueFiability.estimated));
										}
										// This early return skips the Value greater than zero
										// filter applied at the end.
										return Task.FromResult(DetectedValue.MakeGoodValue(counterTable));
									}
								}
								else
								{
									// An engine counter object is present, so a fresh list
									// replaces the empty table result.
									counterTable = new List<Counter>(4);
									// When Total, Printer and Copier are all null, the same
									// lifetime-counter fallback is used, and Fax is not consulted.
									// If the lifetime counter is also null, the empty list is
									// returned.
									if(ricohEngineCounter.Total == null
									   && ricohEngineCounter.Printer == null
									   && ricohEngineCounter.Copier == null)
									{
										if(printMibMarkerLifecount != null)
										{
											counterTable.Add(printMibMarkerLifecount);
											if(printMibMarkerLifecount.Key.Unit != CounterUnit.click)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.Total(),
														printMibMarkerLifecount.Value,
														ValueFiability.estimated));
												if(!isColor)
												{
													counterTable.Add(
														new Counter(
															CounterKey.Clicks.Total(
																).InMonochrome(),
															printMibMarkerLifecount.Value,
															ValueFiability.estimated));
												}
											}
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														printMibMarkerLifecount.Key.InMonochrome(),
														printMibMarkerLifecount.Value,
														ValueFiability.estimated));
											}
											return Task.FromResult(DetectedValue.MakeGoodValue(counterTable));
										}
									}
									else
									{
										// Each non-null engine field (Total, Printer, Copier, Fax)
										// gives a device-reported counter. On monochrome devices
										// each also gets an estimated monochrome copy.
										if(ricohEngineCounter.Total != null)
										{
											counterTable.Add(
												new Counter(
													CounterKey.Clicks.Total(),
													ricohEngineCounter.Total.Value,
													ValueFiability.fromDevice));
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.Total().InMonochrome(),
														ricohEngineCounter.Total.Value,
														ValueFiability.estimated));
											}
										}
										if(ricohEngineCounter.Printer != null)
										{
											counterTable.Add(
												new Counter(
													CounterKey.Clicks.Print(),
													ricohEngineCounter.Printer.Value,
													ValueFiability.fromDevice));
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.Print().InMonochrome(),
														ricohEngineCounter.Printer.Value,
														ValueFiability.estimated));
											}
										}
										if(ricohEngineCounter.Copier != null)
										{
											counterTable.Add(
												new Counter(
													CounterKey.Clicks.Copy(),
													ricohEngineCounter.Copier.Value,
													ValueFiability.fromDevice));
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.Copy().InMonochrome(),
														ricohEngineCounter.Copier.Value,
														ValueFiability.estimated));
											}
										}
										// The Fax field is reported under the FaxIn key.
										if(ricohEngineCounter.Fax != null)
										{
											counterTable.Add(
												new Counter(
													CounterKey.Clicks.FaxIn(),
													ricohEngineCounter.Fax.Value,
													ValueFiability.fromDevice));
											if(!isColor)
											{
												counterTable.Add(
													new Counter(
														CounterKey.Clicks.FaxIn().InMonochrome(),
														ricohEngineCounter.Fax.Value,
														ValueFiability.estimated));
											}
										}
									}
								}
							}
							// Counters with a value of zero or less are removed here. This covers
							// the table and engine-field paths, but not the lifetime-counter
							// returns above.
							return
								Task.FromResult(
									DetectedValue.MakeGoodValue(counterTable.Where(c => c.Value > 0.0)));
						}
				};
		}
	}
}
