/*
 * Defines the rules an expert system runs to inspect printers whose result_oem or result_vendor
 * matches "hp". Each MonitoringRule either reads the device over SNMP through ctx.Snmp or derives
 * a value from earlier results, and its answer is stored under its Key. Rules are chained through
 * those keys: a rule names what it needs in Prerequisites and reads it back with param.Get. Rules
 * that walk the system id, the consumables tables, the meter tables and the engine, accounting and
 * scanner objects feed compute rules, which in turn feed the rules that publish supplies, counters
 * and firmware. DetectedValue.Invalid marks a rule that found nothing usable.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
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
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.PrintedMediaUsage;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.HpSystemId;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Supplies;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using NodaTime;

	/// <summary>
	/// Holds no fields, so an instance carries no state between runs. Everything a rule needs comes
	/// from param (earlier results), ctx (the SNMP session and encodings) and ct (cancellation).
	/// </summary>
	public class HPRules : IMonitoringRuleSet
	{
		#region IMonitoringRuleSet Members

		/// <summary>
		/// Fixed name under which this set of rules is identified.
		/// </summary>
		public string RuleSetName
		{
			get { return "HewlettPackard"; }
		}

		/// <summary>
		/// An iterator: rules are yielded lazily, so each enumeration builds new MonitoringRule
		/// instances and lambdas. Nothing is read from the device until an Execution delegate is
		/// invoked. The yield order is not a dependency order, because dependencies are expressed
		/// through Prerequisites naming other rules' Keys.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Root rule for the identity data. The HpSystemId it stores under
			// temp.hp.system.id.infos is read back by the name, model, location, asset tag, serial
			// and firmware rules below.
			yield return new MonitoringRule
			{
				Id = "GetHpSystemInfos",
				Key = "temp.hp.system.id.infos",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
				Prerequisite.EqualTo("result_oem", "hp", true),
				Prerequisite.Completed("temp.bravevo.generatedecoder", true)
				),
				Execution = async (param, ctx, ct) =>
				{
					// WalkObjectAsync fills one object from the subtree rather than a list of
					// rows. HpSystemId.GetPropertyFromPdu maps each returned PDU onto a property
					// of that object.
					var hpSystemId = await ctx.Snmp.WalkObjectAsync<HpSystemId>(
					KnownOids.Hp.SystemId,
					HpSystemId.GetPropertyFromPdu,
					ct, ctx.Encodings);

					// A null result means the walk produced no object, and the rule reports
					// Invalid instead of storing an empty identity.
					if (hpSystemId != null)
					{
						return DetectedValue.MakePrettyGoodValue(hpSystemId);
					}

					return DetectedValue.Invalid;
				}
			};

			// Publishes the configured device name as result_name, but only when it is set, a
			// model name is also set, and the two differ. Example: DeviceName "Floor2-Printer"
			// with ModelName "abc m1" returns "Floor2-Printer"; DeviceName "ABC M1" with ModelName
			// "abc m1" returns Invalid.
			yield return new MonitoringRule()
			{
				Id = "GetHpSysName",
				Key = "result_name",
				Prerequisites =
						Prerequisite.Completed("temp.hp.system.id.infos", false),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					// This is a plain read of a completed result, so the lambda is synchronous and
					// wraps each outcome in Task.FromResult.
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					if (hpSystemId == null)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					if (string.IsNullOrEmpty(hpSystemId?.DeviceName))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					if (string.IsNullOrEmpty(hpSystemId?.ModelName))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					// the model name should be better than device name (we must compare)
					var devName = hpSystemId.DeviceName.ToLowerInvariant();
					var modName = hpSystemId.ModelName.ToLowerInvariant();
					// The comparison uses the lowercased copies, but the value returned keeps the
					// device's original casing.
					if (devName != modName)
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(hpSystemId.DeviceName));
					}

					return Task.FromResult(DetectedValue.Invalid);
				},
			};

			// Builds result_model from the system id model name. A name ending in "series"
			// (case-insensitive) is treated as a family name and is replaced where possible by a
			// more specific one. The result is always lowercased, with any "hp" prefix removed.
			yield return new MonitoringRule()
			{
				Id = "GetHPModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_vendor", "hp", false),
								Prerequisite.Completed("temp.hp.system.id.infos", false)),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					if (hpSystemId == null)
					{
						return DetectedValue.Invalid;
					}

					if (string.IsNullOrEmpty(hpSystemId.ModelName))
					{
						return DetectedValue.Invalid;
					}

					var modelName = hpSystemId.ModelName;
					var modelNumber = hpSystemId.ModelNumber;

					// Replacement path. If ModelNumber is set and is a key in
					// HpModelNumberToModelName, the mapped name is used. If ModelNumber is set but
					// not in the table, the series name is kept. If ModelNumber is empty, the
					// firmware download name is read from the device instead.
					if (modelName.EndsWith("series", StringComparison.OrdinalIgnoreCase))
					{
						if (!string.IsNullOrEmpty(modelNumber))
						{
							if (HpHelpers.HpModelNumberToModelName.ContainsKey(modelNumber))
							{
								modelName = HpHelpers.HpModelNumberToModelName[modelNumber];
							}
						}
						else
						{
							// This is the only SNMP read in this rule, and it happens only when
							// the model name ends in "series" and no model number is known.
							var firmwareDownloadName = await ctx.Snmp.GetFirstChild(KnownOids.Hp.FirmwareDownloadName, ct);
							if (firmwareDownloadName != null)
							{
								modelName = RulesHelpers.GetTrimmedString(firmwareDownloadName);
							}
						}
					}

					// The firmware download name can be trimmed to an empty string, so this check
					// is repeated after the replacement step.
					if (string.IsNullOrEmpty(modelName))
					{
						return DetectedValue.Invalid;
					}

					// Lowercasing comes first, so the returned value never carries the device's
					// casing. Substring(3) drops the two prefix letters plus the character after
					// them, which is expected to be a separator. Example: "HP Abc M1" becomes "hp
					// abc m1" and then "abc m1".
					modelName = modelName.ToLowerInvariant();
					if (modelName.StartsWith("hp", StringComparison.OrdinalIgnoreCase))
					{
						modelName = modelName.Substring(3);
					}

					return DetectedValue.MakePrettyGoodValue(modelName);
				},
			};

			// Location takes the value from the system id first and falls back to sysLocation from
			// the standard system MIB stored under temp.system. Both objects may be null, which
			// the null-conditional checks absorb, and Invalid is returned only when neither gives
			// a non-empty string.
			yield return new MonitoringRule()
			{
				Id = "GetHpLocation",
				Key = "result_location",
				Prerequisites = Prerequisite.And(
								Prerequisite.Completed("temp.system", false),
								Prerequisite.Completed("temp.hp.system.id.infos", false)),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					var systemMib = param.Get<Models.SysMib.SystemMib>("temp.system");
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					if (!string.IsNullOrEmpty(hpSystemId?.DeviceLocation))
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(hpSystemId.DeviceLocation));
					}
					else if (!string.IsNullOrEmpty(systemMib?.Location))
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(systemMib.Location));
					}

					return Task.FromResult(DetectedValue.Invalid);
				},
			};

			// The only prerequisite is the oem check, so this rule reads whatever is stored under
			// temp.hp.system.id.infos at that point. A missing object or an empty AssetNumber
			// gives Invalid.
			yield return new MonitoringRule()
			{
				Id = "GetHpAssetTag",
				Key = "lifecycle.assettag",
				Prerequisites = Prerequisite.EqualTo("result_oem", "hp", true),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					if (!string.IsNullOrEmpty(hpSystemId?.AssetNumber))
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(hpSystemId?.AssetNumber));
					}

					return Task.FromResult(DetectedValue.Invalid);
				},
			};

			// Same pattern as the asset tag rule, but it reads SerialNumber and uses a lower
			// reliability (0.9).
			yield return new MonitoringRule()
			{
				Id = "GetHpSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "hp", true),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					if (!string.IsNullOrEmpty(hpSystemId?.SerialNumber))
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(hpSystemId?.SerialNumber));
					}

					return Task.FromResult(DetectedValue.Invalid);
				},
			};

			// Merges the generic capability flags produced elsewhere with three device-specific
			// checks into a single JsonObject. Each check can only raise isScanCapable, isMfp or
			// isFaxCapable to true; none of them ever clears a flag. Flags with no earlier result
			// stay null in the output.
			yield return new MonitoringRule
			{
				Id = "GetHpCapabilities",
				Key = "temp.hp.capabilities",
				Reliability = 0.8,
				Prerequisites =
	Prerequisite.And(
		Prerequisite.EqualTo("result_oem", "hp", true),
		Prerequisite.Completed("temp_result_is_mfp", false),
		Prerequisite.Completed("temp_result_is_color_capable", false),
		Prerequisite.Completed("temp_result_is_duplex_capable", false),
		Prerequisite.Completed("temp_result_is_large_capable", false),
		Prerequisite.Completed("temp_result_is_scan_capable", false),
		Prerequisite.Completed("temp_result_is_fax_capable", false),
		Prerequisite.Completed("temp.hp.scanner-settings", false)),
				Execution = async (param, ctx, ct) =>
				{
					bool? isMfp = param.Get<bool?>("temp_result_is_mfp");
					bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
					bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
					bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");

					// A model name ending in "all-in-one" (case-insensitive) is enough to mark the
					// device as both scan capable and MFP.
					var resultModel = param.Get<string>("result_model");
					if (!string.IsNullOrEmpty(resultModel) && resultModel.EndsWith("all-in-one", StringComparison.OrdinalIgnoreCase))
					{
						isScanCapable = true;
						isMfp = true;
					}

					// scan capabilities
					var scannerAccessoryAdfAvailableTable = Oid.FromOid("1.3.6.1.4.1.11.2.3.9.4.2.1.2.2");
					// Probes the scanner ADF table. Any readable, non-empty first child marks the
					// device as scan capable and MFP; an absent or invalid answer leaves both
					// flags unchanged.
					var boolValues = await ctx.Snmp.GetFirstChild(scannerAccessoryAdfAvailableTable, ct);
					if (boolValues != null)
					{
						if (boolValues.IsValid && !boolValues.IsEmpty)
						{
							isScanCapable = true;
							isMfp = true;
						}
					}

					// Fax is inferred from usage: a FaxJobScanCount greater than zero sets
					// isFaxCapable. A count of zero, or no count, leaves the earlier value.
					var settingsScanner = param.Get<HpSettingsScanner>("temp.hp.scanner-settings");
					if (settingsScanner != null)
					{
						if (settingsScanner.FaxJobScanCount.HasValue)
						{
							if (settingsScanner.FaxJobScanCount.Value > 0)
							{
								isFaxCapable = true;
							}
						}
					}

					// These key names are the contract read back by GetHpIsMfp and
					// GetHpIsScanCapable, so renaming one here breaks them.
					var returnData = new JsonObject
					{
						["isMFP"] = isMfp,
						["isColorCapable"] = isColorCapable,
						["isDuplexCapable"] = isDuplexCapable,
						["isLargeCapable"] = isLargeCapable,
						["isScanCapable"] = isScanCapable,
						["isFaxCapable"] = isFaxCapable,
					};

					return DetectedValue.MakePrettyGoodValue(returnData);
				},
			};

			yield return new MonitoringRule()
			{
				Id = "GetHpIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.hp.capabilities", false)),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					// A missing capabilities object makes both lookups null, so the value falls
					// through to false.
					var capabilities = param.Get<JsonObject>("temp.hp.capabilities");

					// Fallback chain: isMFP if set, else isScanCapable, else false. Example: isMFP
					// null and isScanCapable true gives true. The result is always a good value,
					// never Invalid.
					var isMfp = capabilities?.Get<bool?>("isMFP") ?? capabilities?.Get<bool?>("isScanCapable") ?? false;

					return Task.FromResult(DetectedValue.MakeGoodValue(isMfp));
				},
			};

			yield return new MonitoringRule()
			{
				Id = "GetHpIsScanCapable",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.hp.capabilities", false)),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.hp.capabilities");

					// A missing object or a null flag both become false, still reported as a good
					// value.
					var isScanCapable = capabilities?.Get<bool?>("isScanCapable") ?? false;

					return Task.FromResult(DetectedValue.MakeGoodValue(isScanCapable));
				},
			};

			// Walks the consumables table into one HpConsumables per row. GenerateHpSupplies
			// matches these rows to detected supplies by Index.
			yield return new MonitoringRule
			{
				Id = "GetHpSuppliesConsumables",
				Key = "temp.hp.consumables",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", true),
								Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpConsumables>(KnownOids.Hp.Consumables, HpConsumables.GetPropertyFromPdu,
						ct, ctx.Encodings);
					// An empty table is reported as Invalid rather than as an empty list, so later
					// readers see no value at all.
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(table);
				}
			};

			// Walks the consumables status table. GenerateHpSupplies uses it for serial numbers,
			// manufacturing data and install dates.
			yield return new MonitoringRule
			{
				Id = "GetHpSuppliesStatus",
				Key = "temp.hp.suppliesstatus",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", true),
								Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpConsumableStatus>(KnownOids.Hp.ConsumablesStatus, HpConsumableStatus.GetPropertyFromPdu,
						ct, ctx.Encodings);

					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(table);
				}
			};

			// Walks the consumables life table. GenerateHpSupplies uses it for remaining pages and
			// yield.
			yield return new MonitoringRule
			{
				Id = "GetHpSuppliesLife",
				Key = "temp.hp.supplieslife",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", true),
								Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpConsumablesLife>(KnownOids.Hp.ConsumablesLife,
						HpConsumablesLife.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(table);
				}
			};

			// Reads a single string of comma-separated key=value pairs, which GenerateHpSupplies
			// parses for a toner level.
			yield return new MonitoringRule
			{
				Id = "GetHpSecretSuppliesString",
				Key = "temp.hp.secretsuppliesstring",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", true),
								Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Execution = async (param, ctx, ct) =>
				{
					var packet = await ctx.Snmp.GetFirstChild(KnownOids.Hp.SecretSuppliesString, ct);
					if (packet == null)
					{
						return DetectedValue.Invalid;
					}

					// Only the first data block of the answer is decoded, using the default
					// encoding, and the characters in RulesHelpers.TrimChars are trimmed from it.
					var suppliesString = BravevoHelpers.GetStringValue(packet.DataBlocks[0],
						ctx.Encodings.Default,
						RulesHelpers.TrimChars);

					if (string.IsNullOrEmpty(suppliesString))
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(suppliesString);
				}
			};

			// Builds the supply list. The base supplies come from the print MIB check
			// (temp.bravevo.checksupplies); the four vendor results then only enrich supplies that
			// already exist. The order of the overlay steps is string level, then status, then
			// life, then state, and each step writes to the same DetectedSupply objects.
			yield return new MonitoringRule
			{
				Id = "GenerateHpSupplies",
				Key = "temp_result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
								Prerequisite.Completed("temp.bravevo.checksupplies", false),
								Prerequisite.Completed("temp.hp.suppliesstatus", false),
								Prerequisite.Completed("temp.hp.supplieslife", false),
								Prerequisite.Completed("temp.hp.consumables", false),
								Prerequisite.Completed("temp.hp.secretsuppliesstring", false),
								Prerequisite.EqualTo("result_oem", "hp", true)
								),
				Execution = (param, ctx, ct) =>
				{
					// Vendor tables cannot create supplies on their own, so without base supplies
					// the rule is Invalid.
					var supplies = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
					if ((supplies == null) || (supplies.Count == 0))
					{
						// empty memory
						return Task.FromResult(DetectedValue.Invalid);
					}

					var detectedSupplies = new List<DetectedSupply>(supplies.Count);

					// The reverse-waste flag is passed into supply creation; an absent value reads
					// as the default false.
					var hasReverseWasteCounter = param.Get<bool>("ignore.lifecycle.reversewaste");

					// check supply by supply
					foreach (var supply in supplies)
					{
						// Null entries in the base list are skipped, so detectedSupplies can be
						// shorter than supplies.
						if (supply == null)
						{
							continue;
						}

						// create technical supply objet from MIB datas
						var detectedSupply = BravevoSuppliesHelpers.CreateBravevoSupply(supply, hasReverseWasteCounter);

						// The model is derived from the description text, not read from the
						// device.
						detectedSupply.Model = HpHelpers.GetSupplyModelFromDesc(detectedSupply.Description);

						// add in the scan
						detectedSupplies.Add(detectedSupply);
					}

					var suppliesStatus = param.Get<List<HpConsumableStatus>>("temp.hp.suppliesstatus");
					var suppliesLife = param.Get<List<HpConsumablesLife>>("temp.hp.supplieslife");
					var consumables = param.Get<List<HpConsumables>>("temp.hp.consumables");
					var secretSuppliesString = param.Get<string>("temp.hp.secretsuppliesstring");
					// With no vendor data at all, the base supplies are returned as they are.
					if (suppliesStatus == null && suppliesLife == null && consumables == null && string.IsNullOrEmpty(secretSuppliesString))
					{
						return Task.FromResult(DetectedValue.MakePrettyGoodValue(detectedSupplies));
					}

					if (!string.IsNullOrEmpty(secretSuppliesString))
					{
						// Parsing example: "TonerLevel=45, Foo=x" splits into "tonerlevel=45" and
						// "foo=x", giving tonerlevel 45. Rows with no '=' are skipped, only the
						// text between the first and second '=' is used as the value, and a
						// repeated key keeps its last value. Values go through ToInt32 with -2
						// supplied as the default.
						var splitTable = secretSuppliesString.Split(',');
						var dicSupplyInfos = new Dictionary<string, int>(splitTable.Length);
						foreach (var row in splitTable)
						{
							var kvp = row.Trim().ToLowerInvariant().Split('=');
							if (kvp.Length < 2)
							{
								continue;
							}

							dicSupplyInfos[kvp[0]] = kvp[1].ToInt32(-2);
						}

						// The parsed level is applied only when there is exactly one supply and
						// its level is below zero. It is then taken as a percentage out of 100.
						if (dicSupplyInfos.ContainsKey("tonerlevel") && detectedSupplies.Count == 1 &&
							detectedSupplies[0].Level < 0)
						{
							detectedSupplies[0].Level = dicSupplyInfos["tonerlevel"];
							detectedSupplies[0].Unit = SupplyUnit.Percent;
							detectedSupplies[0].MaxCapacity = 100;
						}
					}

					if (suppliesStatus != null)
					{
						foreach (var supplyStatus in suppliesStatus)
						{
							if (supplyStatus == null)
							{
								continue;
							}

							// Rows are matched to supplies by Index. SingleOrDefault throws
							// InvalidOperationException if two detected supplies share an Index; a
							// row whose Index matches no supply is ignored.
							var detectedSupply = detectedSupplies.SingleOrDefault(x => x.Index == supplyStatus.Index);
							if (detectedSupply != null)
							{
								if (!string.IsNullOrEmpty(supplyStatus.SerialNumber))
								{
									if (!string.IsNullOrEmpty(supplyStatus.ManufacturingDate))
									{
										// The serial and the manufacturing value are joined with
										// '¤'; for example, serial "S1" with manufacturing value
										// "M1" gives "S1¤M1". A manufacturing value without a
										// serial is dropped.
										detectedSupply.SerialNumber = supplyStatus.SerialNumber + "¤" + supplyStatus.ManufacturingDate;
									}
									else
									{
										detectedSupply.SerialNumber = supplyStatus.SerialNumber;
									}
								}

								// InstallDate is assigned from the converter for every matched
								// status row, whether or not a serial number was present.
								detectedSupply.InstallDate = HpHelpers.ConvertHpStringToDateTime(supplyStatus.FirstInstallDate);
							}
						}
					}

					if (suppliesLife != null)
					{
						foreach (var supplyLife in suppliesLife)
						{
							if (supplyLife == null)
							{
								continue;
							}

							var detectedSupply = detectedSupplies.SingleOrDefault(x => x.Index == supplyLife.Index);
							if (detectedSupply != null)
							{
								// Remaining pages are copied only when the usage unit counts
								// pages, either exact or estimated; any other unit leaves
								// RemainingPages unchanged.
								if (supplyLife.UsageUnits == HpConsumableLifeUsageUnit.ePagesRemaining ||
									supplyLife.UsageUnits == HpConsumableLifeUsageUnit.eEstimatedPagesRemaining)
								{
									if (supplyLife.UnitsRemaining.HasValue)
									{
										detectedSupply.RemainingPages = supplyLife.UnitsRemaining.Value;
									}
								}

								// Yield is taken only when it is expressed in ISO pages.
								if (supplyLife.YieldUnit == HpConsumableYieldUnit.eISOPages)
								{
									if (supplyLife.Yield.HasValue)
									{
										detectedSupply.Yield = supplyLife.Yield;
									}
								}
							}
						}
					}

					if (consumables != null)
					{
						foreach (var sup in consumables)
						{
							if (sup == null)
							{
								continue;
							}

							var detectedSupply = detectedSupplies.SingleOrDefault(x => x.Index == sup.Index);
							if (detectedSupply != null)
							{
								// States only escalate here. Each check runs only when the current
								// state is less severe than the one it would set, and the checks
								// run from least to most severe, so the worst condition wins.
								// Example: a normal supply with LowCondition and OutCondition ends
								// as VeryLow; if Missing is also set, it ends as Empty.
								if (sup.CurrentState.HasValue)
								{
									var currentState = sup.CurrentState.Value;

									// ConfigurableLow, LowCondition and Expired all map to Low,
									// and never downgrade a VeryLow or Empty supply.
									if (detectedSupply.State != SupplyState.VeryLow && detectedSupply.State != SupplyState.Empty)
									{
										if (currentState.ConfigurableLow)
										{
											detectedSupply.State = SupplyState.Low;
										}

										if (currentState.LowCondition)
										{
											detectedSupply.State = SupplyState.Low;
										}

										if (currentState.Expired)
										{
											detectedSupply.State = SupplyState.Low;
										}
									}

									// OutCondition and PastOutCondition map to VeryLow unless the
									// supply is already Empty.
									if (detectedSupply.State != SupplyState.Empty)
									{
										if (currentState.OutCondition)
										{
											detectedSupply.State = SupplyState.VeryLow;
										}

										if (currentState.PastOutCondition)
										{
											detectedSupply.State = SupplyState.VeryLow;
										}
									}

									// Missing sets Empty unconditionally, overriding any state set
									// above.
									if (currentState.Missing)
									{
										detectedSupply.State = SupplyState.Empty;
									}
								}
							}
						}
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(detectedSupplies));
				}
			};

			// Final step for supplies. A supply keeps its MIB level when that level is trusted;
			// otherwise vendor page counts become the level in impressions. Every supply then goes
			// through the coherence check, and the list is published as a sure value.
			yield return new MonitoringRule
			{
				Id = "PublishHpSupplies",
				Key = "result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
				Execution = (param, ctx, ct) =>
				{
					var supplies = param.Get<List<DetectedSupply>>("temp_result_supplies");
					if ((supplies == null) || (supplies.Count == 0))
					{
						// empty memory
						return Task.FromResult(DetectedValue.Invalid);
					}

					foreach (var supply in supplies)
					{
						// A level is trusted when MaybeState is false and the level is zero or
						// more. Example: level 40, MaybeState false, is kept as it is, even if
						// page data exists.
						if (supply.MaybeState == false && (supply.Level != null && supply.Level >= 0))
						{
							// nothing to do
						}
						else if (supply.RemainingPages != null && supply.Yield != null)
						{
							supply.Level = supply.RemainingPages;
							supply.Unit = SupplyUnit.Impressions;
							supply.MaybeState = false;
							supply.MaxCapacity = supply.Yield;
						}
						else if (supply.Level == null || supply.MaybeState != false)
						{
							if (supply.RemainingPages != null)
							{
								supply.Level = supply.RemainingPages;
								supply.Unit = SupplyUnit.Impressions;
								supply.MaybeState = false;
								if (supply.Yield != null)
								{
									supply.MaxCapacity = supply.Yield;
								}
							}
						}

						// The coherence check runs on every supply, including those left untouched
						// above, and may change them in place before the list is returned.
						BravevoSuppliesHelpers.CheckSupplyCoherence(supply);
					}

					return Task.FromResult(DetectedValue.MakeSureValue(supplies));
				},
			};

			// Collects firmware entries in a fixed order: ROM datecode and revision, engine
			// revision, four scanner accessory revisions, then the accounting state. It waits on
			// the four meter-table results because the last entry depends on them.
			yield return new MonitoringRule
			{
				Id = "GetHPFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9,
				Prerequisites = Prerequisite.And(Prerequisite.EqualTo("result_vendor", "hp", false),
				Prerequisite.Completed("temp.hp.system.id.infos", false),
				Prerequisite.Completed("temp.hp.printengine", false),
				Prerequisite.Completed("temp.hp.scanner-settings", false),
				Prerequisite.Completed("temp.hp.fs.impression", false),
				Prerequisite.Completed("temp.hp.fs.copy", false),
				Prerequisite.Completed("temp.hp.fs.fax", false),
				Prerequisite.Completed("temp.hp.fs.total", false)),
				Execution = (param, ctx, ct) =>
				{
					var hpSystemId = param.Get<HpSystemId>("temp.hp.system.id.infos");
					var printEngine = param.Get<HpPrtEngine>("temp.hp.printengine");
					var settingsScanner = param.Get<HpSettingsScanner>("temp.hp.scanner-settings");

					var fwEntries = new List<FirmwareEntry>();

					// Each source is optional. A null object or an empty revision simply
					// contributes no entry.
					if (hpSystemId != null)
					{
						if (!string.IsNullOrEmpty(hpSystemId.FirmwareRomDatecode))
						{
							fwEntries.Add(FirmwareEntry.Return("Firmware ROM Datecode", hpSystemId.FirmwareRomDatecode));
						}

						if (!string.IsNullOrEmpty(hpSystemId.FirmwareRomRevision))
						{
							fwEntries.Add(FirmwareEntry.Return("Firmware ROM Revision", hpSystemId.FirmwareRomRevision));
						}
					}

					if (printEngine != null)
					{
						if (!string.IsNullOrEmpty(printEngine.Revision))
						{
							fwEntries.Add(FirmwareEntry.Return("Print Engine Revision", printEngine.Revision));
						}
					}

					if (settingsScanner != null)
					{
						if (!string.IsNullOrEmpty(settingsScanner.ScannerAccessoryRomRevision))
						{
							fwEntries.Add(FirmwareEntry.Return("Scanner", settingsScanner.ScannerAccessoryRomRevision));
						}

						if (!string.IsNullOrEmpty(settingsScanner.ScannerAccessoryCopyProcessorBootRevision))
						{
							fwEntries.Add(FirmwareEntry.Return("Copy processor", settingsScanner.ScannerAccessoryCopyProcessorBootRevision));
						}

						if (!string.IsNullOrEmpty(settingsScanner.ScannerAccessoryServiceAgentRevision))
						{
							fwEntries.Add(FirmwareEntry.Return("Service agent", settingsScanner.ScannerAccessoryServiceAgentRevision));
						}

						if (!string.IsNullOrEmpty(settingsScanner.ScannerAccessoryControlPanelUserInterfaceRevision))
						{
							fwEntries.Add(FirmwareEntry.Return("Control panel user interface", settingsScanner.ScannerAccessoryControlPanelUserInterfaceRevision));
						}
					}

					var fs_impression_count = param.Get<List<HpPrintMeterImpressionCount>>("temp.hp.fs.impression");
					var fs_copy_count = param.Get<List<HpPrintMeterImpressionCopyCount>>("temp.hp.fs.copy");
					var fs_fax_count = param.Get<List<HpPrintMeterImpressionFaxCount>>("temp.hp.fs.fax");
					var fs_total_count = param.Get<List<HpPrintMeterImpressionTotalCount>>("temp.hp.fs.total");

					// The flag is true as soon as any of the four meter results holds at least one
					// row after their zero-row filtering. A null list counts as no rows through
					// the ?. check.
					var fsHasValues = false;

					if (fs_impression_count?.Count > 0)
					{
						fsHasValues = true;
					}

					if (fs_copy_count?.Count > 0)
					{
						fsHasValues = true;
					}

					if (fs_fax_count?.Count > 0)
					{
						fsHasValues = true;
					}

					if (fs_total_count?.Count > 0)
					{
						fsHasValues = true;
					}

					// This entry is added unconditionally, so a device with no other firmware data
					// still returns one entry reading "Disabled".
					fwEntries.Add(FirmwareEntry.Return("Elite Accounting", fsHasValues ? "Enabled" : "Disabled"));

					if (fwEntries.Count == 0)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					return Task.FromResult(DetectedValue.MakeGoodValue(fwEntries));
				}
			};

			// Walks the print meter table. Rows are kept only when they have an extra category or
			// any positive count. An empty walk is Invalid, but a walk whose rows are all zero
			// returns an empty list as a good value. Like the other meter reads, it runs only when
			// temp.counters.totalcnt.haschanged is true.
			yield return new MonitoringRule
			{
				Id = "GetHpFutureSmartPrintCounters",
				Key = "temp.hp.fs.impression",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintMeterImpressionCount>(KnownOids.Hp.PrintMeterImpression, HpPrintMeterImpressionCount.GetPropertyFromPdu,
						ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.HasExtraCategory == true ||
																		x.Monochrome > 0 ||
																		x.Color > 0 ||
																		x.Blank > 0 ||
																		x.Total > 0).ToList());
				},
			};

			// Same walk and filter as the print meter rule, applied to the copy meter table.
			yield return new MonitoringRule()
			{
				Id = "GetHpFutureSmartCopyCounters",
				Key = "temp.hp.fs.copy",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintMeterImpressionCopyCount>(KnownOids.Hp.CopyMeterImpression, HpPrintMeterImpressionCopyCount.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.HasExtraCategory == true ||
																		x.Monochrome > 0 ||
																		x.Color > 0 ||
																		x.Blank > 0 ||
																		x.Total > 0).ToList());
				},
			};

			// Same walk and filter as the print meter rule, applied to the fax meter table.
			yield return new MonitoringRule()
			{
				Id = "GetHpFutureSmartFaxCounters",
				Key = "temp.hp.fs.fax",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintMeterImpressionFaxCount>(KnownOids.Hp.FaxMeterImpression, HpPrintMeterImpressionFaxCount.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.HasExtraCategory == true ||
																		x.Monochrome > 0 ||
																		x.Color > 0 ||
																		x.Blank > 0 ||
																		x.Total > 0).ToList());
				},
			};

			// Same walk and filter as the print meter rule, applied to the total meter table.
			yield return new MonitoringRule()
			{
				Id = "GetHpFutureSmartTotalCounters",
				Key = "temp.hp.fs.total",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintMeterImpressionTotalCount>(KnownOids.Hp.TotalMeterImpression, HpPrintMeterImpressionTotalCount.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.HasExtraCategory == true ||
																		x.Monochrome > 0 ||
																		x.Color > 0 ||
																		x.Blank > 0 ||
																		x.Total > 0).ToList());
				},
			};

			// Reads the A4-equivalent totals as one object rather than a table.
			// ComputeHpFutureSmartCounters uses it for the overall click totals.
			yield return new MonitoringRule()
			{
				Id = "GetHpFutureSmartTotalEquivalentCounters",
				Key = "temp.hp.fs.a4equivalent.total",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var row = await ctx.Snmp.WalkObjectAsync<HpPrintMeterEquivalentImpressionCategoryTotal>(KnownOids.Hp.TotalEquivalentMeterImpression, HpPrintMeterEquivalentImpressionCategoryTotal.GetPropertyFromPdu, ct, ctx.Encodings);
					if (row == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(row);
				},
			};

			// A4-equivalent counts split by data source, with the same zero-row filter.
			// ComputeHpFutureSmartCounters maps each row's Source to a function type.
			yield return new MonitoringRule()
			{
				Id = "GetHpFutureSmartTotalEquivalentCountersBySource",
				Key = "temp.hp.fs.a4equivalent.source",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintMeterEquivalentImpressionCount>(KnownOids.Hp.EquivalentMeterImpression, HpPrintMeterEquivalentImpressionCount.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.HasExtraCategory == true ||
																		x.Monochrome > 0 ||
																		x.Color > 0 ||
																		x.Blank > 0 ||
																		x.Total > 0).ToList());
				},
			};

			// Builds counters from the meter tables. Meter rows are merged, checked against the
			// color capability and converted; per-media counters are then added, followed by
			// A4-equivalent click counters per source and overall. Each stage exits early when its
			// input is empty.
			yield return new MonitoringRule()
			{
				Id = "ComputeHpFutureSmartCounters",
				Key = "temp.hp.counters.computing.fs",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false),
								Prerequisite.Completed("result_is_color_capable", false),
		Prerequisite.Completed("temp.hp.fs.impression", false),
		Prerequisite.Completed("temp.hp.fs.copy", false),
		Prerequisite.Completed("temp.hp.fs.fax", false),
		Prerequisite.Completed("temp.hp.fs.total", false),
		Prerequisite.Completed("temp.hp.fs.a4equivalent.source", false),
		Prerequisite.Completed("temp.hp.fs.a4equivalent.total", false),
		Prerequisite.Completed("temp.hp.printed-media-usage", false),
		Prerequisite.Completed("temp.hp.printed-media-color-usage-count", false)
								),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					var returnCounters = new List<Counter>();
					// A missing color capability reads as the default false.
					var isColor = param.Get<bool>("result_is_color_capable");
					var printedMediaUsage = param.Get<List<HpPrintedMediaUsage>>("temp.hp.printed-media-usage");
					var printedMediaColorUsage = param.Get<List<HpPrintedMediaColorUsage>>("temp.hp.printed-media-color-usage-count");
					var fs_impression_count = param.Get<List<HpPrintMeterImpressionCount>>("temp.hp.fs.impression");
					var fs_copy_count = param.Get<List<HpPrintMeterImpressionCopyCount>>("temp.hp.fs.copy");
					var fs_fax_count = param.Get<List<HpPrintMeterImpressionFaxCount>>("temp.hp.fs.fax");
					var fs_total_count = param.Get<List<HpPrintMeterImpressionTotalCount>>("temp.hp.fs.total");
					var fs_total_equivalent_by_source_count = param.Get<List<HpPrintMeterEquivalentImpressionCount>>("temp.hp.fs.a4equivalent.source");
					var fs_total_equivalent_count = param.Get<HpPrintMeterEquivalentImpressionCategoryTotal>("temp.hp.fs.a4equivalent.total");

					// If the merged meter result is null or empty, the rule returns an empty list
					// as a good value (see the else branch). PublishHpCounters then treats it as
					// absent and falls back to other sources.
					var result = HpHelpers.HandleFutureSmartCounters(fs_impression_count, fs_copy_count, fs_fax_count, fs_total_count);

					if (result != null && result.Count > 0)
					{
						HpHelpers.CheckFutureSmartCountersCoherence(result, isColor);
						var meterPrints = HpHelpers.ConvertPrintMetersToBravevoCounters(result);

						returnCounters.AddRange(meterPrints);

						var resultByMedia = HpHelpers.GenerateHpPrintedMergedTable2(printedMediaUsage, printedMediaColorUsage);

						// When there are no media rows, only the meter counters are returned, and
						// the A4-equivalent steps below are skipped as well.
						if (resultByMedia.Count == 0)
						{
							return Task.FromResult(DetectedValue.MakeGoodValue(returnCounters));
						}

						HpHelpers.FixHpPrintedMedia(isColor, resultByMedia);

						// Each media size maps to a (simplex, duplex, dimplex) tuple. Each
						// CounterValues holds a total, mono and color, with null counts stored as
						// 0.
						var mediaValues = new Dictionary<HpMediaSize, (CounterValues, CounterValues, CounterValues)>(result.Count);
						foreach (var resultByMediaitem in resultByMedia)
						{
							CounterValues simplex = new CounterValues();
							CounterValues duplex = new CounterValues();
							CounterValues dimplex = new CounterValues();

							var tempTotal = resultByMediaitem.Value.SimplexTotal;
							simplex.Total = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.SimplexMono;
							simplex.Mono = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.SimplexColor;
							simplex.Color = (CounterValue)tempTotal.GetValueOrZero();

							tempTotal = resultByMediaitem.Value.DuplexTotal;
							duplex.Total = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.DuplexMono;
							duplex.Mono = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.DuplexColor;
							duplex.Color = (CounterValue)tempTotal.GetValueOrZero();

							tempTotal = resultByMediaitem.Value.DimplexTotal;
							dimplex.Total = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.DimplexMono;
							dimplex.Mono = (CounterValue)tempTotal.GetValueOrZero();
							tempTotal = resultByMediaitem.Value.DimplexColor;
							dimplex.Color = (CounterValue)tempTotal.GetValueOrZero();

							mediaValues.Add(resultByMediaitem.Key, (simplex, duplex, dimplex));
						}

						var additionalCounters = HpHelpers.ConvertPrintMetersToBravevoCounters(mediaValues);
						returnCounters.AddRange(additionalCounters);
					}
					else
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(returnCounters));
					}

					// These tuples are indexed by source as the switch below uses them: Item1 for
					// print, Item2 for copy and Item3 for fax. Item4 of the blank tuple is the
					// overall blank fallback.
					var blankA4Equivalence = HpHelpers.GetBlanksA4Equivalent(result);
					var totalA4Equivalence = HpHelpers.GetTotalA4Equivalent(result);

					if (fs_total_equivalent_by_source_count != null && fs_total_equivalent_by_source_count.Count > 0)
					{
						foreach (var fs_total_equivalent_count_row in fs_total_equivalent_by_source_count)
						{
							FunctionType? functionType = null;

							var a4mono = 0.0;
							var a4mpvv = 0.0;

							// Print maps to print, Copy to copy and Fax to faxIn. Unknown leaves
							// functionType null, and the row is skipped.
							switch (fs_total_equivalent_count_row.Source)
							{
								case HpDataSource.Print:
									functionType = FunctionType.print;
									a4mono = totalA4Equivalence.Item1.GetValueOrZero();
									a4mpvv = blankA4Equivalence.Item1.GetValueOrZero();
									break;

								case HpDataSource.Copy:
									functionType = FunctionType.copy;
									a4mono = totalA4Equivalence.Item2.GetValueOrZero();
									a4mpvv = blankA4Equivalence.Item2.GetValueOrZero();
									break;

								case HpDataSource.Fax:
									functionType = FunctionType.faxIn;
									a4mono = totalA4Equivalence.Item3.GetValueOrZero();
									a4mpvv = blankA4Equivalence.Item3.GetValueOrZero();
									break;

								case HpDataSource.Unknown:
									break;
							}

							if (functionType.HasValue)
							{
								// Math.Round uses round-half-to-even by default, so 12.35 becomes
								// 12.4 but 12.25 becomes 12.2.
								var monochrome = Math.Round(fs_total_equivalent_count_row.Monochrome ?? 0, 1);
								var color = Math.Round(fs_total_equivalent_count_row.Color ?? 0, 1);
								// The device total wins; the computed value is used only when
								// Total is null, and neither value is rounded.
								returnCounters.Add(new Counter(
									CounterKey.Clicks.OfType(functionType.Value),
									fs_total_equivalent_count_row.Total ?? a4mono,
									ValueFiability.fromDevice));

								// Blank clicks follow the same rule, with the computed blank value
								// as the fallback.
								returnCounters.Add(new Counter(
									CounterKey.Clicks.OfType(functionType.Value).In(ColorType.blank),
									fs_total_equivalent_count_row.Blank ?? a4mpvv,
									ValueFiability.fromDevice));

								// Mono and color counters are emitted only when the device reports
								// them; there is no computed fallback for these two.
								if (fs_total_equivalent_count_row.Monochrome != null)
								{
									returnCounters.Add(new Counter(
										CounterKey.Clicks.OfType(functionType.Value).InMonochrome(),
										monochrome,
										ValueFiability.fromDevice));
								}

								if (fs_total_equivalent_count_row.Color != null)
								{
									returnCounters.Add(new Counter(
										CounterKey.Clicks.OfType(functionType.Value).InColor(),
										color,
										ValueFiability.fromDevice));
								}
							}
						}
					}

					// Overall A4-equivalent totals. Each present field gives a counter rounded to
					// one decimal, marked as coming from the device.
					if (fs_total_equivalent_count != null)
					{
						if (fs_total_equivalent_count.Total != null)
						{
							var total = Math.Round(fs_total_equivalent_count.Total.Value, 1);
							returnCounters.Add(new Counter(CounterKey.Clicks.Total(), total, ValueFiability.fromDevice));
						}

						if (fs_total_equivalent_count.Monochrome != null)
						{
							var monochrome = Math.Round(fs_total_equivalent_count.Monochrome.Value, 1);
							returnCounters.Add(new Counter(CounterKey.Clicks.Total().InMonochrome(), monochrome, ValueFiability.fromDevice));
						}

						if (fs_total_equivalent_count.Color != null)
						{
							var color = Math.Round(fs_total_equivalent_count.Color.Value, 1);
							returnCounters.Add(new Counter(CounterKey.Clicks.Total().InColor(), color, ValueFiability.fromDevice));
						}

						if (fs_total_equivalent_count.Blank != null)
						{
							var blank = Math.Round(fs_total_equivalent_count.Blank.Value, 1);
							returnCounters.Add(new Counter(CounterKey.Clicks.Total().In(ColorType.blank), blank, ValueFiability.fromDevice));
						}
						else
						{
							// Without a device blank total, the computed blank value is used and
							// marked as calculated rather than fromDevice.
							var blank = Math.Round(blankA4Equivalence.Item4.GetValueOrZero(), 1);
							returnCounters.Add(new Counter(CounterKey.Clicks.Total().In(ColorType.blank), blank, ValueFiability.calculated));
						}
					}

					return Task.FromResult(DetectedValue.MakeGoodValue(returnCounters));
				},
			};

			// Walks the printed media usage table and keeps rows with any positive simplex,
			// duplex, dimplex or combined count, or a positive charge; null charges count as 0.
			yield return new MonitoringRule()
			{
				Id = "GetHpPrintedMediaUsage",
				Key = "temp.hp.printed-media-usage",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
						{
							var table = await ctx.Snmp.WalkTableAsync<HpPrintedMediaUsage>(KnownOids.Hp.PrintedMediaUsage,
						HpPrintedMediaUsage.GetPropertyFromPdu, ct, ctx.Encodings);
							if (table.Count == 0)
							{
								return DetectedValue.Invalid;
							}

							return DetectedValue.MakeGoodValue(table.Where(x => (x.SimplexCount > 0) ||
																				(x.DuplexCount > 0) ||
																				(x.DimplexCount > 0) ||
																				((x.TotalCharge ?? 0) > 0) ||
																				(x.CombinedSimplexCount > 0) ||
																				(x.CombinedDuplexCount > 0) ||
																				((x.CombinedTotal ?? 0) > 0)).ToList());
						}

			};

			// Same filter as the printed media usage rule, without the combined columns, which
			// this table does not carry.
			yield return new MonitoringRule()
			{
				Id = "GetHpPrintedMediaColorUsage",
				Key = "temp.hp.printed-media-color-usage-count",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpPrintedMediaColorUsage>(KnownOids.Hp.PrintedMediaColorUsage,
						HpPrintedMediaColorUsage.GetPropertyFromPdu, ct, ctx.Encodings);

					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => (x.SimplexCount > 0) ||
																		(x.DuplexCount > 0) ||
																		(x.DimplexCount > 0) ||
																		((x.TotalCharge ?? 0) > 0)).ToList());
				}
			};

			// Walks the same subtree as the printed media usage rule, but as a single object, so
			// only the fields that HpPrintedMediaUsageExtra.GetPropertyFromPdu maps are kept.
			yield return new MonitoringRule()
			{
				Id = "GetHpPrintedMediaUsageExtra",
				Key = "temp.hp.printed-media-usage-extra",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var row = await ctx.Snmp.WalkObjectAsync<HpPrintedMediaUsageExtra>(KnownOids.Hp.PrintedMediaUsage, HpPrintedMediaUsageExtra.GetPropertyFromPdu, ct, ctx.Encodings);
					if (row == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(row);
				},
			};
			// Turns the two printed media tables into counters. No merged rows gives an empty list
			// as a good value rather than Invalid.
			yield return new MonitoringRule()
			{
				Id = "ComputeHpMediaCounters",
				Key = "temp.hp.publish.media-counters",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false),
								Prerequisite.Completed("result_is_color_capable", false),
								Prerequisite.Completed("temp.hp.printed-media-usage", false),
								Prerequisite.Completed("temp.hp.printed-media-color-usage-count", false),
								Prerequisite.Completed("temp.hp.printed-media-usage-extra", false)
								),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					// Read as a nullable bool here and passed as such to FixHpPrintedMedia, so an
					// unknown capability stays null.
					var isColor = param.Get<bool?>("result_is_color_capable");
					var printedMediaUsage = param.Get<List<HpPrintedMediaUsage>>("temp.hp.printed-media-usage");
					var printedMediaColorUsage = param.Get<List<HpPrintedMediaColorUsage>>("temp.hp.printed-media-color-usage-count");
					var printedMediaUsageExtra = param.Get<HpPrintedMediaUsageExtra>("temp.hp.printed-media-usage-extra");

					var returnData = new List<Counter>();

					// This rule calls GenerateHpPrintedMergedTable, while
					// ComputeHpFutureSmartCounters calls GenerateHpPrintedMergedTable2.
					var result = HpHelpers.GenerateHpPrintedMergedTable(printedMediaUsage, printedMediaColorUsage);
					if (result.Count > 0)
					{
						HpHelpers.FixHpPrintedMedia(isColor, result);

						var newCounters = HpHelpers.HandlePrintCounters(result);
						returnData.AddRange(newCounters);
					}

					return Task.FromResult(DetectedValue.MakeGoodValue(returnData));
				},
			};

			// Reads the print engine status object. ComputeHpStandardCounters uses its page
			// totals, and the firmware rule uses its Revision.
			yield return new MonitoringRule()
			{
				Id = "GetHpPrintEngine",
				Key = "temp.hp.printengine",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var row = await ctx.Snmp.WalkObjectAsync<HpPrtEngine>(KnownOids.Hp.PrintEngineStatus, HpPrtEngine.GetPropertyFromPdu,
						ct, ctx.Encodings);
					if (row == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(row);
				}
			};

			// Walks scan accounting rows and keeps those with a positive simplex or duplex count
			// or a positive charge; a null charge counts as 0.
			yield return new MonitoringRule()
			{
				Id = "GetHpScanAccounting",
				Key = "temp.hp.scanned-media-usage",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var table = await ctx.Snmp.WalkTableAsync<HpScanAccounting>(KnownOids.Hp.ScannedMediaUsage, HpScanAccounting.GetPropertyFromPdu, ct, ctx.Encodings);
					if (table.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(table.Where(x => x.ScannedMediaSimplexCount > 0 ||
																			x.ScannedMediaDuplexCount > 0 ||
																			(x.ScannedMediaTotalCharge ?? 0) > 0)
																		.ToList());
				},
			};

			// Reads the printer accounting object, whose totals decide in
			// ComputeHpStandardCounters whether engine counters are used.
			yield return new MonitoringRule()
			{
				Id = "GetHpPrinterAccounting",
				Key = "temp.hp.printer-accounting",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var row = await ctx.Snmp.WalkObjectAsync<HpPrinterAccounting>(KnownOids.Hp.PrinterAccouting, HpPrinterAccounting.GetPropertyFromPdu,
						ct, ctx.Encodings);
					if (row == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(row);
				},
			};

			// Reads scanner settings as one object. Its counts feed the capability, firmware,
			// standard counter and scan and fax rules.
			yield return new MonitoringRule()
			{
				Id = "GetHpSettingsScanner",
				Key = "temp.hp.scanner-settings",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.bravevo.generatedecoder", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false)
								),
				Reliability = 1d,
				Execution = async (param, ctx, ct) =>
				{
					var hpSettingsScanner = Oid.FromOid("1.3.6.1.4.1.11.2.3.9.4.2.1.2.2.1");
					var row = await ctx.Snmp.WalkObjectAsync<HpSettingsScanner>(
								hpSettingsScanner,
								HpSettingsScanner.GetPropertyFromPdu,
								ct, ctx.Encodings);
					if (row == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(row);
				},
			};

			// Builds page, click, sheet and copy counters from the engine status, the printer
			// accounting and the scanner settings. It first decides whether the engine's total,
			// mono and color counters agree well enough with the other totals to be used.
			yield return new MonitoringRule()
			{
				Id = "ComputeHpStandardCounters",
				Key = "temp.hp.counters.computing.std",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false),
								Prerequisite.Completed("result_is_color_capable", false),
								Prerequisite.Completed("printmib.prtmarkerlifecount", false),
								Prerequisite.Completed("temp.hp.printengine", false),
								Prerequisite.Completed("temp.hp.printer-accounting", false),
		Prerequisite.Completed("temp.hp.scanner-settings", false)),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					var returnCounters = new List<Counter>();
					var prtMarkerLifeCount = param.Get<Counter>("printmib.prtmarkerlifecount");
					var isColor = param.Get<bool>("result_is_color_capable");
					var hpPrinterStatus = param.Get<HpPrtEngine>("temp.hp.printengine");
					var hpPrinterAccounting = param.Get<HpPrinterAccounting>("temp.hp.printer-accounting");
					var hpSettingsScanner = param.Get<HpSettingsScanner>("temp.hp.scanner-settings");

					// When none of the three vendor objects is available, the standard life count
					// is the only counter returned; if that is missing too, the rule is Invalid.
					if (hpPrinterStatus == null && hpPrinterAccounting == null && hpSettingsScanner == null)
					{
						if (prtMarkerLifeCount == null)
						{
							return Task.FromResult(DetectedValue.Invalid);
						}

						returnCounters.Add(prtMarkerLifeCount);
						return Task.FromResult(DetectedValue.MakeGoodValue(returnCounters));
					}

					var useTotalMonoColorCounter = true;
					if (hpPrinterStatus != null)
					{
						// The engine total is derived only when it is missing and both parts are
						// positive. Example: mono 1200 and color 300 give 1500, while mono 1200
						// and color 0 leave it null.
						if (hpPrinterStatus.TotalEnginePageCount == null &&
							hpPrinterStatus.TotalMonoPageCount > 0 &&
							hpPrinterStatus.TotalColorPageCount > 0)
						{
							hpPrinterStatus.TotalEnginePageCount = hpPrinterStatus.TotalMonoPageCount + hpPrinterStatus.TotalColorPageCount;
						}

						double? engineTotal = hpPrinterStatus.TotalEnginePageCount;
						var lifeCount = prtMarkerLifeCount?.Value;
						// Equal counts, including both being null, keep the engine counters unless
						// accounting reports a different total. Example: engine 1500, life count
						// 1500 and accounting 1490 turn the engine counters off.
						if (engineTotal == lifeCount)
						{
							if (hpPrinterAccounting != null)
							{
								double? accountingTotal = hpPrinterAccounting.PrintedModesUsageTotal;
								if (accountingTotal.HasValue)
								{
									if (accountingTotal == lifeCount)
									{
										useTotalMonoColorCounter = true;
									}
									else
									{
										useTotalMonoColorCounter = false;
									}
								}
							}
						}
						else if (hpPrinterStatus.TotalEnginePageCount.HasValue)
						{
							if (hpPrinterAccounting != null && hpPrinterAccounting.PrintedModesUsageTotal.HasValue)
							{
								if (hpPrinterStatus.TotalEnginePageCount.Value == hpPrinterAccounting.PrintedModesUsageTotal.Value)
								{
									useTotalMonoColorCounter = true;
								}
								else
								{
									useTotalMonoColorCounter = false;
								}
							}
							else
							{
								useTotalMonoColorCounter = true;
							}
						}
						else
						{
							useTotalMonoColorCounter = false;
						}
					}

					// These three values feed TryFixTotalMonoColorCounters as total, mono and
					// color. monoSimplexCount carries the mono value and monoDuplexCount carries
					// the color value.
					CounterValue monoSimplexCount = CounterValue.None;
					CounterValue monoDuplexCount = CounterValue.None;
					CounterValue totalCount = CounterValue.None;

					if (useTotalMonoColorCounter)
					{
						if (hpPrinterStatus != null)
						{
							var mono = new CounterValue(hpPrinterStatus.TotalMonoPageCount);
							var color = new CounterValue(hpPrinterStatus.TotalColorPageCount);
							// The helper returns nullable total, mono and color as Item1, Item2
							// and Item3. Each counter is added only when its value is present.
							var counters = CommonHelpers.TryFixTotalMonoColorCounters(
							new CounterValue(hpPrinterStatus.TotalEnginePageCount), mono, color, isColor);

							if (counters.Item1.HasValue)
							{
								returnCounters.Add(new Counter(CounterKey.Pages.Total(), counters.Item1.Value, ValueFiability.fromDevice));
								totalCount = (CounterValue)counters.Item1.Value;
							}

							if (counters.Item2.HasValue)
							{
								returnCounters.Add(new Counter(CounterKey.Pages.Total().InMonochrome(), counters.Item2.Value, ValueFiability.fromDevice));
								monoSimplexCount = (CounterValue)counters.Item2.Value;
							}

							if (counters.Item3.HasValue)
							{
								returnCounters.Add(new Counter(CounterKey.Pages.Total().InColor(), counters.Item3.Value, ValueFiability.fromDevice));
								monoDuplexCount = (CounterValue)counters.Item3.Value;
							}

							if (hpPrinterStatus.DuplexPageCount.HasValue)
							{
								// Duplex is added as a sheet counter, separate from the page
								// counters.
								returnCounters.Add(new Counter(CounterKey.Sheets.Total().InDuplex(), hpPrinterStatus.DuplexPageCount.Value, ValueFiability.fromDevice));
							}
						}
					}

					if (hpPrinterAccounting != null)
					{
						// The accounting page total is used only when the engine supplied none.
						if (hpPrinterAccounting.PrintedModesUsageTotal.HasValue && !totalCount.HasValue)
						{
							returnCounters.Add(new Counter(CounterKey.Pages.Total(), hpPrinterAccounting.PrintedModesUsageTotal.Value, ValueFiability.fromDevice));
						}

						// Accounting charges, when present, replace the engine values before the
						// click counters are fixed and emitted; missing results become 0.
						if (hpPrinterAccounting.UsagePrinterMonoTotalCharge != null)
						{
							monoSimplexCount = (CounterValue)hpPrinterAccounting.UsagePrinterMonoTotalCharge.Value;
						}

						if (hpPrinterAccounting.UsagePrinterColorTotalCharge != null)
						{
							monoDuplexCount = (CounterValue)hpPrinterAccounting.UsagePrinterColorTotalCharge.Value;
						}

						if (hpPrinterAccounting.UsagePrinterTotalCharge != null)
						{
							totalCount = (CounterValue)hpPrinterAccounting.UsagePrinterTotalCharge.Value;
						}

						var counters = CommonHelpers.TryFixTotalMonoColorCounters(totalCount, monoSimplexCount, monoDuplexCount, isColor);

						returnCounters.Add(new Counter(CounterKey.Clicks.Total().InMonochrome(), counters.Item2.GetValueOrZero(), ValueFiability.fromDevice));
						returnCounters.Add(new Counter(CounterKey.Clicks.Total().InColor(), counters.Item3.GetValueOrZero(), ValueFiability.fromDevice));
						returnCounters.Add(new Counter(CounterKey.Clicks.Total(), counters.Item1.GetValueOrZero(), ValueFiability.fromDevice));

						// Sheet counters for mono simplex, duplex and dimplex come straight from
						// accounting, each only when present.
						if (hpPrinterAccounting.UsagePrinterMonoSimplexTotal != null)
						{
							returnCounters.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().InSimplex(), hpPrinterAccounting.UsagePrinterMonoSimplexTotal.Value, ValueFiability.fromDevice));
						}

						if (hpPrinterAccounting.UsagePrinterMonoDuplexTotal != null)
						{
							returnCounters.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().InDuplex(), hpPrinterAccounting.UsagePrinterMonoDuplexTotal.Value, ValueFiability.fromDevice));
						}

						if (hpPrinterAccounting.UsagePrinterMonoDimplexTotal != null)
						{
							returnCounters.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().In(DuplexMode.dimplex), hpPrinterAccounting.UsagePrinterMonoDimplexTotal.Value, ValueFiability.fromDevice));
						}
					}
					else if (useTotalMonoColorCounter)
					{
						var counters = CommonHelpers.TryFixTotalMonoColorCounters(totalCount, monoSimplexCount, monoDuplexCount, isColor);
						returnCounters.Add(new Counter(CounterKey.Clicks.Total().InMonochrome(), counters.Item2.GetValueOrZero(), ValueFiability.fromDevice));
						returnCounters.Add(new Counter(CounterKey.Clicks.Total().InColor(), counters.Item3.GetValueOrZero(), ValueFiability.fromDevice));
						returnCounters.Add(new Counter(CounterKey.Clicks.Total(), counters.Item1.GetValueOrZero(), ValueFiability.fromDevice));
					}

					// Copy page counters come from the scanner settings and are added whichever
					// branch ran above.
					if (hpSettingsScanner != null)
					{
						if (hpSettingsScanner.TotalCopyMonoPagesPrinted.HasValue)
						{
							returnCounters.Add(new Counter(CounterKey.Pages.Copy().InMonochrome(), hpSettingsScanner.TotalCopyMonoPagesPrinted.Value, ValueFiability.fromDevice));
						}

						if (hpSettingsScanner.TotalCopyColorPagesPrinted.HasValue)
						{
							returnCounters.Add(new Counter(CounterKey.Pages.Copy().InColor(), hpSettingsScanner.TotalCopyColorPagesPrinted.Value, ValueFiability.fromDevice));
						}

						if (hpSettingsScanner.ScannerAccessoryTotalCopyPagesPrinted.HasValue)
						{
							returnCounters.Add(new Counter(CounterKey.Pages.Copy(), hpSettingsScanner.ScannerAccessoryTotalCopyPagesPrinted.Value, ValueFiability.fromDevice));
						}
					}

					return Task.FromResult(DetectedValue.MakeGoodValue(returnCounters));
				},
			};

			// Collects fax-out, scan-to-folder and ADF sheet counters from the scanner settings,
			// plus per-row scan accounting counters. Zero counts are not emitted.
			yield return new MonitoringRule()
			{
				Id = "ComputeHpScannerAndFaxCounters",
				Key = "temp.hp.counters.computing.scanandfax",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false),
								Prerequisite.Completed("temp.hp.scanner-settings", false),
								Prerequisite.Completed("temp.hp.scanned-media-usage", false)
								),
				Reliability = 1d,
				Execution = (param, ctx, ct) =>
				{
					var returnCounters = new List<Counter>();
					var settingsScanner = param.Get<HpSettingsScanner>("temp.hp.scanner-settings");
					var scanAccounting = param.Get<List<HpScanAccounting>>("temp.hp.scanned-media-usage");

					if (settingsScanner != null)
					{
						if (settingsScanner.FaxJobScanCount.HasValue)
						{
							if (settingsScanner.FaxJobScanCount.Value > 0)
							{
								returnCounters.Add(new Counter(CounterKey.Clicks.FaxOut(), settingsScanner.FaxJobScanCount.Value, ValueFiability.fromDevice));
							}
						}

						if (settingsScanner.ScanToFolderCount.HasValue)
						{
							if (settingsScanner.ScanToFolderCount.Value > 0)
							{
								returnCounters.Add(new Counter(CounterKey.Clicks.OfType(FunctionType.scanToHDD), settingsScanner.ScanToFolderCount.Value, ValueFiability.fromDevice));
							}
						}

						if (settingsScanner.ScannerAccessoryAdfOneSidedSheetCount.HasValue)
						{
							if (settingsScanner.ScannerAccessoryAdfOneSidedSheetCount.Value > 0)
							{
								returnCounters.Add(new Counter(CounterKey.Sheets.OfType(FunctionType.scanADF).InSimplex(), settingsScanner.ScannerAccessoryAdfOneSidedSheetCount.Value, ValueFiability.fromDevice));
							}
						}

						if (settingsScanner.ScannerAccessoryAdfTwoSidedSheetCount.HasValue)
						{
							if (settingsScanner.ScannerAccessoryAdfTwoSidedSheetCount.Value > 0)
							{
								// The two-sided count is halved to give duplex sheets; for
								// example, 400 gives 200.
								var sheetFactor = settingsScanner.ScannerAccessoryAdfTwoSidedSheetCount.Value / 2;
								returnCounters.Add(new Counter(CounterKey.Sheets.OfType(FunctionType.scanADF).InDuplex(), sheetFactor, ValueFiability.fromDevice));
							}
						}
					}

					if (scanAccounting != null && scanAccounting.Count > 0)
					{
						// Each filtered scan accounting row is turned into counters by
						// HandleScanCounters.
						var resultCounter = HpHelpers.HandleScanCounters(scanAccounting);
						returnCounters.AddRange(resultCounter);
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(returnCounters));
				},
			};

			// Chooses a single counter source to publish. Each list is filtered to values above
			// zero, then the meter (fs) counters win, then the media counters, then the standard
			// counters. Scan and fax counters are appended to whichever list wins and are never
			// published on their own.
			yield return new MonitoringRule()
			{
				Id = "PublishHpCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.True("temp.counters.totalcnt.haschanged", false),
								Prerequisite.Completed("temp.hp.counters.computing.std", false),
		Prerequisite.Completed("temp.hp.publish.media-counters", false),
		Prerequisite.Completed("temp.hp.counters.computing.fs", false),
		Prerequisite.Completed("temp.hp.counters.computing.scanandfax", false)),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var standardCounters = param.Get<List<Counter>>("temp.hp.counters.computing.std");
					var mediaCounters = param.Get<List<Counter>>("temp.hp.publish.media-counters");
					var fsCounters = param.Get<List<Counter>>("temp.hp.counters.computing.fs");
					var scanAndFaxCounters = param.Get<List<Counter>>("temp.hp.counters.computing.scanandfax");

					// Invalid is returned when all four inputs are null or empty.
					if ((standardCounters == null || standardCounters.Count == 0) &&
					(mediaCounters == null || mediaCounters.Count == 0) &&
					(fsCounters == null || fsCounters.Count == 0) &&
					(scanAndFaxCounters == null || scanAndFaxCounters.Count == 0))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					// ToList makes new lists, so the AddRange calls below do not alter the stored
					// results. Note the variable names: standardCountersFiltered holds the media
					// counters and baseFilteredCounter holds the standard ones.
					var baseFilteredCounter = standardCounters?.Where(c => c.Value > 0)?.ToList();
					var standardCountersFiltered = mediaCounters?.Where(c => c.Value > 0)?.ToList();
					var fsCountersFiltered = fsCounters?.Where(c => c.Value > 0)?.ToList();
					var scanAndFaxCountersFiltered = scanAndFaxCounters?.Where(c => c.Value > 0)?.ToList();

					// Example: 5 positive fs counters and 2 scan and fax counters publish 7
					// counters, and the media and standard lists are ignored.
					if (fsCountersFiltered?.Count > 0)
					{
						if (scanAndFaxCountersFiltered != null)
						{
							fsCountersFiltered.AddRange(scanAndFaxCountersFiltered);
						}

						return Task.FromResult(DetectedValue.MakeGoodValue(fsCountersFiltered));
					}

					if (standardCountersFiltered?.Count > 0)
					{
						if (scanAndFaxCountersFiltered != null)
						{
							standardCountersFiltered.AddRange(scanAndFaxCountersFiltered);
						}

						return Task.FromResult(DetectedValue.MakeGoodValue(standardCountersFiltered));
					}

					if (baseFilteredCounter?.Count > 0)
					{
						if (scanAndFaxCountersFiltered != null)
						{
							baseFilteredCounter.AddRange(scanAndFaxCountersFiltered);
						}

						return Task.FromResult(DetectedValue.MakeGoodValue(baseFilteredCounter));
					}

					// Reached when only scan and fax counters are positive, or when every counter
					// is zero.
					return Task.FromResult(DetectedValue.Invalid);
				},
			};

			// Snapshot of the raw total count facts and vendor objects, converted to JSON under
			// fixed names for inspection.
			yield return new MonitoringRule()
			{
				Id = "DebugHpStaticCounters",
				Key = "debug.hp.counters",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.counters.totalcnt.facts", false),
								Prerequisite.Completed("temp.hp.printengine", false),
		Prerequisite.Completed("temp.hp.printer-accounting", false),
		Prerequisite.Completed("temp.hp.printed-media-usage-extra", false),
		Prerequisite.Completed("temp.hp.fs.a4equivalent.total", false),
		Prerequisite.Completed("temp.hp.scanner-settings", false)
								),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var totalCount = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					var hpPrtEngine = param.Get<HpPrtEngine>("temp.hp.printengine");
					var hpPrinterAccounting = param.Get<HpPrinterAccounting>("temp.hp.printer-accounting");
					var hpSettingsScanner = param.Get<HpSettingsScanner>("temp.hp.scanner-settings");
					var hpPrintMeterEquivalentImpressionCategoryTotal = param.Get<HpPrintMeterEquivalentImpressionCategoryTotal>("temp.hp.fs.a4equivalent.total");
					var printedMediaUsageExtra = param.Get<HpPrintedMediaUsageExtra>("temp.hp.printed-media-usage-extra");

					var returnDictionary = new Dictionary<string, JsonObject>
					{
						{ "PrtMarkerLifeCount", totalCount },
						{ "PrintEngine", JsonObject.FromObject(hpPrtEngine) },
						{ "PrinterAccounting", JsonObject.FromObject(hpPrinterAccounting) },
						{ "A4EquivalentTotal", JsonObject.FromObject(hpPrintMeterEquivalentImpressionCategoryTotal) },
						{ "ScannerSettings", JsonObject.FromObject(hpSettingsScanner) },
						{ "PrintedMediaUsageExtra", JsonObject.FromObject(printedMediaUsageExtra) }
					};

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(returnDictionary));
				}
			};

			// Snapshot of the raw tables as JSON arrays. A key is added only for a non-null input,
			// so empty lists still appear but missing results do not.
			yield return new MonitoringRule()
			{
				Id = "DebugHpCounters",
				Key = "debug.hp.counters2",
				Prerequisites = Prerequisite.And(
								Prerequisite.EqualTo("result_oem", "hp", false),
								Prerequisite.Completed("temp.hp.printed-media-usage", false),
		Prerequisite.Completed("temp.hp.printed-media-color-usage-count", false),
		Prerequisite.Completed("temp.hp.printed-media-usage-extra", false),
		Prerequisite.Completed("temp.hp.fs.impression", false),
		Prerequisite.Completed("temp.hp.fs.copy", false),
		Prerequisite.Completed("temp.hp.fs.fax", false),
		Prerequisite.Completed("temp.hp.fs.total", false),
		Prerequisite.Completed("temp.hp.fs.a4equivalent.source", false),
		Prerequisite.Completed("temp.hp.fs.a4equivalent.total", false),
		Prerequisite.Completed("temp.hp.scanner-settings", false),
		Prerequisite.Completed("temp.hp.scanned-media-usage", false)),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var printedMediaUsage = param.Get<List<HpPrintedMediaUsage>>("temp.hp.printed-media-usage");
					var printedMediaColorUsage = param.Get<List<HpPrintedMediaColorUsage>>("temp.hp.printed-media-color-usage-count");
					var printedMediaUsageExtra = param.Get<List<HpPrintedMediaUsageExtra>>("temp.hp.printed-media-usage-extra");
					var fs_impression_count = param.Get<List<HpPrintMeterImpressionCount>>("temp.hp.fs.impression");
					var fs_copy_count = param.Get<List<HpPrintMeterImpressionCopyCount>>("temp.hp.fs.copy");
					var fs_fax_count = param.Get<List<HpPrintMeterImpressionFaxCount>>("temp.hp.fs.fax");
					var fs_total_count = param.Get<List<HpPrintMeterImpressionTotalCount>>("temp.hp.fs.total");
					var fs_total_equivalent_by_source_count = param.Get<List<HpPrintMeterEquivalentImpressionCount>>("temp.hp.fs.a4equivalent.source");
					var scanAccounting = param.Get<List<HpScanAccounting>>("temp.hp.scanned-media-usage");

					var outCounter = new Dictionary<string, JsonArray>();

					if (printedMediaUsage != null)
					{
						outCounter.Add("PrintedMediaUsage", JsonArray.FromValues(printedMediaUsage));
					}

					if (printedMediaColorUsage != null)
					{
						outCounter.Add("PrintedMediaColorUsage", JsonArray.FromValues(printedMediaColorUsage));
					}

					if (printedMediaUsageExtra != null)
					{
						outCounter.Add("PrintedMediaUsageExtra", JsonArray.FromValues(printedMediaUsageExtra));
					}

					if (fs_impression_count != null)
					{
						outCounter.Add("Impression", JsonArray.FromValues(fs_impression_count));
					}

					if (fs_copy_count != null)
					{
						outCounter.Add("Copy", JsonArray.FromValues(fs_copy_count));
					}

					if (fs_fax_count != null)
					{
						outCounter.Add("Fax", JsonArray.FromValues(fs_fax_count));
					}

					if (fs_total_count != null)
					{
						outCounter.Add("Total", JsonArray.FromValues(fs_total_count));
					}

					if (fs_total_equivalent_by_source_count != null)
					{
						outCounter.Add("A4EquivalentBySource", JsonArray.FromValues(fs_total_equivalent_by_source_count));
					}

					if (scanAccounting != null)
					{
						outCounter.Add("ScannedMediaUsage", JsonArray.FromValues(scanAccounting));
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(outCounter));
				}
			};
		}

		#endregion
	}
}
