/*
 * Gathers SNMP data for devices whose result_oem equals "epson" and turns it into several results:
 * capability flags, page and click counters, supplies, a serial number and firmware entries. The
 * rules never call each other. Each rule stores its output under its Key, and later rules name
 * those keys in their Prerequisites and read them back from param. Vendor table walks write
 * temp.epson.* values, and generation rules merge these with shared results such as
 * printmib.prtmarkerlifecount and temp.bravevo.checksupplies. Publish rules then write the final
 * keys, counters.values and result_supplies. Capability flags follow the same pattern: one rule
 * builds a merged object, and four rules each split one flag out of it.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Supplies;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;

	/// <summary>Rules that are specific to Epson printers</summary>
	/// <remarks>See http://download.ebz.epson.net/dsc/du/02/DriverLib/ESCPJL2_SSS/T_SNMP/HTML_Model/SNMP_MIB5.HTM#SNMPMIB_C1R24</remarks>
	public sealed class EpsonRules : IMonitoringRuleSet
	{

		/// <summary>
		/// Constant name reported for this rule set; it does not take part in any rule's
		/// prerequisites.
		/// </summary>
		public string RuleSetName
		{
			get { return "Epson"; }
		}

		/// <summary>
		/// Iterator method, so rules are created lazily as the caller enumerates. Dependencies
		/// between them are expressed only through the Key and Prerequisites strings, so renaming a
		/// key means updating every rule that names it.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				Id = "GetEpsonCapabilities",
				Key = "temp.epson.capabilities",
				Prerequisites =
					Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "epson"),
						Prerequisite.Completed("temp_result_is_mfp", useExisting: false),
						Prerequisite.Completed("temp_result_is_color_capable", useExisting: false),
						Prerequisite.Completed("temp_result_is_duplex_capable", useExisting: false),
						Prerequisite.Completed("temp_result_is_large_capable", useExisting: false),
						Prerequisite.Completed("temp_result_is_scan_capable", useExisting: false),
						Prerequisite.Completed("temp_result_is_fax_capable", useExisting: false),
						Prerequisite.Completed("temp.epson.counters.computing", useExisting: true)
					),
				Reliability = 0.8,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// Each flag comes from a generic capability rule. A flag that is absent stays
					// null and is written as null into the JSON object unless the counter check
					// below overrides it.
					bool? isMfp = param.Get<bool?>("temp_result_is_mfp");
					bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
					bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
					bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");
					var counters = param.Get<List<Renvolia.Monitoring.Common.Counter>>("temp.epson.counters.computing");

					// Counters can only switch duplex or colour on, never off. For example, if
					// temp_result_is_color_capable is false but the computed list holds a colour
					// counter, isColorCapable becomes true.
					if (counters != null)
					{
						if (counters.Any(c => c.Key.IsDuplex))
						{
							isDuplexCapable = true;
						}
						if (counters.Any(c => c.Key.IsColor))
						{
							isColorCapable = true;
						}
					}

					var capabilities = new JsonObject
					{
						["isMFP"] = isMfp,
						["isColorCapable"] = isColorCapable,
						["isDuplexCapable"] = isDuplexCapable,
						["isLargeCapable"] = isLargeCapable,
						["isScanCapable"] = isScanCapable,
						["isFaxCapable"] = isFaxCapable
					};

					// Execution is synchronous, so the JSON object is wrapped with Task.FromResult
					// to satisfy the delegate's Task return type.
					return Task.FromResult(DetectedValue.MakePrettyGoodValue(capabilities));
				} // Execution
			}; // GetEpsonCapabilities

			// This rule and the next three each read one flag from temp.epson.capabilities. A
			// missing object or a null flag is published as false with MakeGoodValue, so an
			// unknown capability ends up as a definite no.
			yield return new MonitoringRule
			{
				Id = "EpsonCanScan",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Exists("temp.epson.capabilities"),
				Reliability = 1.0,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.epson.capabilities");
					bool? value = capabilities?.Get<bool?>("isScanCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(value ?? false));
				} // Execution
			}; // EpsonCanScan

			yield return new MonitoringRule
			{
				Id = "EpsonCanDuplex",
				Key = "result_is_duplex_capable",
				Prerequisites = Prerequisite.Exists("temp.epson.capabilities"),
				Reliability = 1.0,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.epson.capabilities");
					bool? value = capabilities?.Get<bool?>("isDuplexCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(value ?? false));
				} // Execution
			}; // EpsonCanDuplex

			yield return new MonitoringRule
			{
				Id = "EpsonCanFax",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.Exists("temp.epson.capabilities"),
				Reliability = 1.0,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.epson.capabilities");
					bool? value = capabilities?.Get<bool?>("isFaxCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(value ?? false));
				} // Execution
			}; // EpsonCanFax

			yield return new MonitoringRule
			{
				Id = "EpsonIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.Exists("temp.epson.capabilities"),
				Reliability = 1.0,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.epson.capabilities");
					bool? value = capabilities?.Get<bool?>("isMFP");
					return Task.FromResult(DetectedValue.MakeGoodValue(value ?? false));
				} // Execution
			}; // EpsonIsMfp

			yield return new MonitoringRule
			{
				Id = "GetEpsonMarkerTableCounters",
				Key = "temp.epson.counters.markertable",
				Reliability = 0.60,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "epson"),
						Prerequisite.Completed("temp.bravevo.generatedecoder", true),
						Prerequisite.True("temp.counters.totalcnt.haschanged", false)
					),
				Execution = async (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// The OID is walked into a single EpsonMarkerTable object rather than a list.
					// The uint array is passed through to WalkObjectAsync unchanged.
					var oid = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.1.1");
					var markers = await ctx.Snmp.WalkObjectAsync<EpsonMarkerTable>(
						oid,
						EpsonMarkerTable.GetPropertyFromPdu,
						ct,
						ctx.Encodings,
						new uint[] { 1, 1 }
					);

					// A null walk result means no marker-table object was built, and the rule
					// reports Invalid instead of an empty value.
					if (markers == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(markers);
				} // Execution
			}; // GetEpsonMarkerTableCounters

			yield return new MonitoringRule
			{
				Id = "GetEpsonPaperSizeCounters",
				Key = "temp.epson.counters.papersize",
				Reliability = 0.60,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "epson"),
						Prerequisite.Completed("temp.bravevo.generatedecoder", true),
						Prerequisite.True("temp.counters.totalcnt.haschanged", false)
					),
				Execution = async (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var oid = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1");
					// Every row returned under this OID becomes one EpsonPaperSize entry built by
					// GetPropertyFromPdu.
					var papers = await ctx.Snmp.WalkTableAsync<EpsonPaperSize>(
						oid,
						EpsonPaperSize.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);

					// An empty table gives Invalid. Otherwise only rows with a positive Count are
					// kept; rows with counts 0, 120 and 35 publish the two rows 120 and 35.
					if (papers.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(papers.Where(c => c.Count > 0));
				} // Execution
			}; // GetEpsonPaperSizeCounters

			// Merges the generic marker life count, the vendor marker table and the paper-size
			// rows into one counter list stored under temp.epson.counters.computing. The
			// capability rule and PublishEpsonCounters both read that list.
			yield return new MonitoringRule
			{
				Id = "GenerateEpsonCounters",
				Key = "temp.epson.counters.computing",
				Reliability = 1.0,
				Prerequisites =
					Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "epson"),
						Prerequisite.Completed("temp.epson.counters.markertable", true),
						Prerequisite.Completed("temp.epson.counters.papersize", true),
						Prerequisite.Completed("printmib.prtmarkerlifecount", useExisting: false),
						Prerequisite.True("temp.counters.totalcnt.haschanged", false)
					),
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// Retrieve the different values that have been computed from the differents MIBs
					var markersTable = param.Get<EpsonMarkerTable>("temp.epson.counters.markertable");
					// Any of the three inputs can come back null, so each source below is guarded
					// on its own and the list may end up empty.
					var papers = param.Get<List<EpsonPaperSize>>("temp.epson.counters.papersize");
					var markerLifeCount = param.Get<Renvolia.Monitoring.Common.Counter>("printmib.prtmarkerlifecount");

					var detected = new List<Renvolia.Monitoring.Common.Counter>();

					// The lifeCount is the total from the printMIB that is retrieved by all printers for the printed pages, without any additional detail
					if (markerLifeCount != null)
					{
						detected.Add(markerLifeCount);
					}

					// The marker table
					if (markersTable != null)
					{
						// The unit is converted once and shared by both totals, so monochrome and
						// colour counters always carry the same unit.
						Renvolia.Monitoring.Common.CounterUnit unit = EpsonHelpers.ConvertEpsonCounterUnitToBravevoUnit(markersTable.CounterUnit);

						// Only positive totals become counters; a missing or zero total adds
						// nothing.
						if (markersTable.TotalPrinted.HasValue
							&& markersTable.TotalPrinted.Value > 0)
						{
							detected.Add(
								Renvolia.Monitoring.Common.Counter.Make(
									Renvolia.Monitoring.Common.CounterKey.In(unit).InMonochrome(),
									markersTable.TotalPrinted.Value,
									Renvolia.Monitoring.Common.ValueFiability.fromDevice
								)
							);
						}

						if (markersTable.TotalColorPrinted.HasValue
							&& markersTable.TotalColorPrinted.Value > 0)
						{
							detected.Add(
								Renvolia.Monitoring.Common.Counter.Make(
									Renvolia.Monitoring.Common.CounterKey.In(unit).InColor(),
									markersTable.TotalColorPrinted.Value,
									Renvolia.Monitoring.Common.ValueFiability.fromDevice
								)
							);
						}
					}

					// Paper size usage table
					if (papers != null)
					{
						// The conversion from paper-size rows to counters happens in EpsonHelpers;
						// an empty result is simply skipped.
						List<Renvolia.Monitoring.Common.Counter> counters = EpsonHelpers.ComputeCountersFromPaperSize(papers);
						if (counters.Count > 0)
						{
							detected.AddRange(counters);
						}
					}

					// If we have a total in pages, we the same amount in clicks
					// Some printers ONLY supports this value for total page count, while some other only supports it for totalcount in clicks
					if (detected.Count == 1 && markerLifeCount != null && markerLifeCount.Key.Unit != Renvolia.Monitoring.Common.CounterUnit.click)
					{
						// Example: if only a life count of 5000 pages was found, Count is 1, so a
						// 5000-click copy marked estimated is added. When the marker table or
						// paper sizes contributed anything, Count exceeds 1 and no copy is made
						// here.
						detected.Add(Renvolia.Monitoring.Common.Counter.Make(markerLifeCount.Key.As(Renvolia.Monitoring.Common.CounterUnit.click), markerLifeCount.Value, Renvolia.Monitoring.Common.ValueFiability.estimated));
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(detected));
				} // Execution
			}; // GenerateEpsonCounters

			yield return new MonitoringRule
			{
				Id = "PublishEpsonCounters",
				Key = "counters.values",
				Reliability = 1.0,
				Prerequisites = 
					Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "epson"),
						Prerequisite.Completed("temp.epson.counters.computing", useExisting: false),
						Prerequisite.True("temp.counters.totalcnt.haschanged", false)
					),
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// An empty list, including one where no source produced anything, is published
					// as Invalid rather than as zero counters.
					var detected = param.Get<List<Renvolia.Monitoring.Common.Counter>>("temp.epson.counters.computing");

					if (detected == null || detected.Count == 0)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					//HACK: If we have a total in pages, we the same amount in clicks
					// Need to be done at the end, so that we have checked for existing value in both clicks and pages
					// This is necessary because some printers ONLY supports this value for total page count, while some other only supports it for totalcount in clicks, and our global counter rules are not very flexible
					var toAdd = new List<Renvolia.Monitoring.Common.Counter>();
					// New counters are collected in toAdd first, because adding to detected while
					// iterating it with foreach would throw an InvalidOperationException.
					foreach (var counter in detected)
					{
						if (counter.Key.Unit == Renvolia.Monitoring.Common.CounterUnit.page)
						{
							// Every page-unit counter gets a click-unit twin with the same value,
							// marked estimated. This applies to all page counters, not only the
							// single-counter case handled in GenerateEpsonCounters.
							toAdd.Add(Renvolia.Monitoring.Common.Counter.Make(counter.Key.As(Renvolia.Monitoring.Common.CounterUnit.click), counter.Value, Renvolia.Monitoring.Common.ValueFiability.estimated));
						}
					}
					detected.AddRange(toAdd);

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(detected));
				} // Execution
			}; // PublishEpsonCounters


			// Supplies
			{
				yield return new MonitoringRule()
				{
					Id = "GetEpsonSupplies",
					Key = "temp.epson.supplies",
					Reliability = 0.6,
					Prerequisites =
						Prerequisite.And(
							Prerequisite.EqualTo("result_oem", "epson"),
							Prerequisite.Completed("temp.bravevo.generatedecoder", true)
						),
					Execution = async (param, ctx, ct) =>
					{
						var oid = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.28.1.1");
						// One EpsonMarkerSupplies row per table entry. The list is kept in table
						// order, which GenerateEpsonSupplies relies on when it compares positions.
						var supplies = await ctx.Snmp.WalkTableAsync<EpsonMarkerSupplies>(
							oid,
							EpsonMarkerSupplies.GetPropertyFromPdu,
							ct,
							ctx.Encodings
						);

						// An empty table is Invalid. GenerateEpsonSupplies still runs in that case
						// and falls back to the generic supply list.
						if (supplies.Count == 0)
						{
							return DetectedValue.Invalid;
						}

						return DetectedValue.MakePrettyGoodValue(supplies);
					}
				}; // GetEpsonSupplies

				yield return new MonitoringRule()
				{
					Id = "GenerateEpsonSupplies",
					Key = "temp_result_supplies",
					Reliability = 0.6,
					Prerequisites =
						Prerequisite.And(
							Prerequisite.Completed("temp.bravevo.checksupplies", false),
							Prerequisite.Completed("temp.epson.supplies", false),
							Prerequisite.EqualTo("result_oem", "epson")
						),
					Execution = (param, ctx, ct) =>
					{
						// The generic supply list is the base of the result. Without it the rule
						// returns Invalid even if the vendor table has rows.
						var bravevoSupplies = param.Get<List<Models.Bravevo.PrintMibSupply>>("temp.bravevo.checksupplies");

						if (bravevoSupplies == null || bravevoSupplies.Count == 0)
						{
							return Task.FromResult(DetectedValue.Invalid);
						}

						var supplies = new List<AgentAndBackendCommons.Shared.Supplies.DetectedSupply>(bravevoSupplies.Count);

						// The ignore.lifecycle.reversewaste flag is read once and passed to every
						// CreateBravevoSupply call.
						var ignoreLifeCycleReverseWaste = param.Get<bool>("ignore.lifecycle.reversewaste");

						// Retrieve the bravevo supplies, with or without modified supply levels
						foreach (var f in bravevoSupplies)
						{
							var supply = Models.Bravevo.Helpers.BravevoSuppliesHelpers.CreateBravevoSupply(f, ignoreLifeCycleReverseWaste);

                            // Handle Epson-specific supply models
                            supply.Model = EpsonHelpers.GetSupplyModelFromDesc(supply.Description);

							supplies.Add(supply);
						}

						// Let's try to know if we have additional supplies (mostly waste)
						var epsonSupplies = param.Get<List<EpsonMarkerSupplies>>("temp.epson.supplies");

						// With no vendor table, the generic supplies are returned as built,
						// skipping both the extra-row step and the unit corrections.
						if (epsonSupplies == null || epsonSupplies.Count == 0)
						{
							return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
						}

						// Rows are matched to generic supplies by position here. Table rows past
						// the generic count become extra supplies. Example: 4 generic supplies and
						// 6 table rows add rows 4 and 5, with Ids "Unknown.Unknown.5" and
						// "Unknown.Unknown.6".
						if (bravevoSupplies.Count < epsonSupplies.Count)
						{
							for (int i = bravevoSupplies.Count; i < epsonSupplies.Count; i++)
							{
								var epsonSupply = epsonSupplies[i];

								var supply = new AgentAndBackendCommons.Shared.Supplies.DetectedSupply()
								{
									Color = AgentAndBackendCommons.Shared.Supplies.MarkerColor.Unknown,
									Type = AgentAndBackendCommons.Shared.Supplies.SupplyType.Unknown,
									MaxCapacity = 100, //Because at this point the epson supply table will be the only source for this supply, epson supplies are considered as percentages
									Level = epsonSupply.Level,
									Unit = AgentAndBackendCommons.Shared.Supplies.SupplyUnit.Percent,
									Description = epsonSupply.Description,
									Id = AgentAndBackendCommons.Shared.Supplies.SupplyType.Unknown.ToString() + "." + AgentAndBackendCommons.Shared.Supplies.MarkerColor.Unknown.ToString() + "." + (i + 1).ToString(),
									Kind = AgentAndBackendCommons.Shared.Supplies.SupplyKind.Unknown,

									// Handle Epson-specific supply models
									Model = EpsonHelpers.GetSupplyModelFromDesc(epsonSupply.Description),
								};

								// Let's do a best-effort attempt to determine the supply type from the description
								if (!String.IsNullOrEmpty(epsonSupply.Description) && epsonSupply.Description.IndexOf("maintenance", StringComparison.OrdinalIgnoreCase) >= 0)
								{
									// A description containing "maintenance", case-insensitively,
									// is treated as waste only if no waste supply is already
									// listed. It becomes WasteInk when an ink-type supply exists,
									// WasteToner when a toner-type supply exists, and otherwise
									// stays Unknown.
									if (!supplies.Any(c => c.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.WasteInk || c.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.WasteToner))
									{
										if (supplies.Any(s => s.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.Ink || s.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.InkCartridge || s.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.InkRibbon))
										{
											supply.Type = AgentAndBackendCommons.Shared.Supplies.SupplyType.WasteInk;
											// The Id embeds the type, so it is rebuilt after the
											// type changes, for example "WasteInk.Unknown.5".
											supply.Id = supply.Type.ToString() + "." + AgentAndBackendCommons.Shared.Supplies.MarkerColor.Unknown.ToString() + "." + (i + 1).ToString();
										}
										else if (supplies.Any(s => s.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.Toner || s.Type == AgentAndBackendCommons.Shared.Supplies.SupplyType.TonerCartridge))
										{
											supply.Type = AgentAndBackendCommons.Shared.Supplies.SupplyType.WasteToner;
											supply.Id = supply.Type.ToString() + "." + AgentAndBackendCommons.Shared.Supplies.MarkerColor.Unknown.ToString() + "." + (i + 1).ToString();
										}
									}
								}
								// Extra supplies are appended in the list, so the post-check below
								// sees them alongside the generic ones.
								supplies.Add(supply);
							}
						}

						// Post-checks, level values retrieved from snmp can lead to illegal/incoherent values (negative, upper than maxCapacity, etc..), they are corrected here.
						foreach (var epsonSupply in epsonSupplies)
						{
							// Null table rows are skipped, and each remaining row is matched to a
							// detected supply by Index, not by position.
							if (epsonSupply != null)
							{
								var detectedSupply = supplies.SingleOrDefault(x => x.Index == epsonSupply.Index);
								if (detectedSupply != null)
								{
									// For example, a generic supply whose unit is not percent but
									// whose level of 40 equals the table row's level of 40 is
									// rewritten as 40 percent of a 100 capacity.
									if (detectedSupply.Unit != AgentAndBackendCommons.Shared.Supplies.SupplyUnit.Percent)
									{
										// This value can be computed in an other unit, let's check
										if (detectedSupply.Level == epsonSupply.Level)
										{
											// In fact, it's just the same value (%), so let's do the change !
											detectedSupply.MaxCapacity = 100;
											detectedSupply.Unit = AgentAndBackendCommons.Shared.Supplies.SupplyUnit.Percent;
										}
									}

									// Even if this value was not computed from an other source, if the MaxCapacity is 100, the unit MUST BE PERCENT
									if (detectedSupply.MaxCapacity == 100)
									{
										// This runs whether or not the supply was changed above,
										// so any supply with MaxCapacity 100 ends up in percent.
										detectedSupply.Unit = AgentAndBackendCommons.Shared.Supplies.SupplyUnit.Percent;
									}
								}
							}
						}

						return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
					}
				}; // GenerateEpsonSupplies

				// Publishes the list built by GenerateEpsonSupplies. It does not check result_oem
				// itself and depends only on temp_result_supplies.
				yield return new MonitoringRule()
				{
					Id = "PublishEpsonSupplies",
					Key = "result_supplies",
					Reliability = 0.6,
					Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
					Execution = (param, ctx, ct) =>
					{
						var suppliesList = param.Get<List<AgentAndBackendCommons.Shared.Supplies.DetectedSupply>>("temp_result_supplies");
						if (suppliesList == null || suppliesList.Count == 0)
						{
							return Task.FromResult(DetectedValue.Invalid);
						}

						foreach (var supply in suppliesList)
						{
							// Each supply is passed to CheckSupplyCoherence in place before the
							// same list is published with MakeSureValue.
							Models.Bravevo.Helpers.BravevoSuppliesHelpers.CheckSupplyCoherence(supply);
						}

						return Task.FromResult(DetectedValue.MakeSureValue(suppliesList));
					}
				}; // PublishEpsonSupplies
			} // Supplies

			// Serial
			yield return new MonitoringRule
			{
				Id = "GetEpsonSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "epson"),
				Reliability = 0.9,
				Execution = async (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var oid = KnownOids.Epson.Serial;

					// Only the first child under the serial OID is read. A null PDU or a trimmed
					// empty string gives Invalid.
					var pdu = await ctx.Snmp.GetFirstChild(oid, ct);
					if (pdu == null)
					{
						return DetectedValue.Invalid;
					}

					string result = RulesHelpers.GetTrimmedString(pdu);

					if (String.IsNullOrEmpty(result))
					{
						return DetectedValue.Invalid;
					}

					// The trimmed string is passed through CleanupSerialNumber before being
					// published.
					return DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(result));
				} // Execution
			}; // GetEpsonSerial

			yield return new MonitoringRule
			{
				Id = "GetEpsonFirmware",
				Key = "lifecycle.firmware",
				Prerequisites = Prerequisite.EqualTo("result_oem", "epson"),
				Reliability = 1.0,
				Execution = async (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// Firmware is read in two phases. First the label subtree is walked, then the
					// version for each label index is fetched, and the two are joined on the OID's
					// last sub-identifier.
					var libelles = await ctx.Snmp.Walk(KnownOids.Epson.FirmwareLibelleRoot, ct);
					if (libelles.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					var entries = new Dictionary<int, string>();

					foreach (var pdu in libelles)
					{
						if (!pdu.IsValid || pdu.IsEmpty)
						{
							continue;
						}
						var libelle = RulesHelpers.GetTrimmedStringOrEmpty(pdu);
						if (string.IsNullOrEmpty(libelle))
						{
							continue;
						}
						entries.Add(pdu.GetOid(0).Last, libelle);
					}

					if (entries.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					// Next, we need to lookup the values themselves
					var versions = await ctx.Snmp.GetSnmpDataBlocks(entries.Keys.Select(k => KnownOids.Epson.FirmwareVersionRoot.Add(k.ToString())), ct);

					var detected = new List<AgentAndBackendCommons.Shared.Devices.FirmwareEntry>(versions.Length);

					foreach (var version in versions)
					{
						// Null version blocks are dropped, as are versions whose index has no
						// label, so the result may list fewer entries than labels.
						if (!version.IsNull)
						{
							var key = version.Oid.Last;
							if (entries.TryGetValue(key, out var label))
							{
								detected.Add(AgentAndBackendCommons.Shared.Devices.FirmwareEntry.Return(label, RulesHelpers.GetTrimmedStringOrEmpty(version)));
							}
						}
					}

					// An empty list is still returned as a good value here; Invalid is reserved
					// for the case where no usable labels were found.
					return DetectedValue.MakeGoodValue(detected);
				}
			}; // GetEpsonFirmware

		} // GetRules

	} // EpsonRules

} // namespace Renvolia.Monitoring.ExpertSystem.Rules
