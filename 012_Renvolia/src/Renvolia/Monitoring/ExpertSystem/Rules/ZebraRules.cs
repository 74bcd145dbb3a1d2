/*
 * Defines the three Zebra detection rules: model, serial number and firmware list. Each rule's
 * async Execution reads SNMP values through ctx.Snmp and tries one or more OIDs in a fixed order.
 * It returns the first usable answer as a DetectedValue, and DetectedValue.Invalid when the model
 * or serial can't be found. Whether a rule runs depends on its Prerequisites, which look at
 * earlier results for result_vendor or result_oem.
 */
using AgentAndBackendCommons.Shared.Devices;
using Renvolia.ExpertSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using Monitoring.ExpertSystem.Models.Vendors.Common;

	public sealed class ZebraRules : IMonitoringRuleSet
	{

		public string RuleSetName { get { return "Zebra"; } }

		public IEnumerable<MonitoringRule> GetRules()
		{
			// The model rule depends on result_vendor rather than result_oem, so it can supply
			// result_model before the OEM is known.
			yield return new MonitoringRule
			{
				Id = "GetZebraModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "zebra", useExisting: false),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					var p = await ctx.Snmp.GetFirstChild(Renvolia.Networking.Snmp.Oid.FromOid("1.3.6.1.4.1.10642.1.1"), ct);
					if (p != null)
					{
						var model = RulesHelpers.GetTrimmedStringOrEmpty(p).ToLowerInvariant();
						// Drops a leading "ztc" prefix: "ZTC ZT410" is lowercased to "ztc zt410",
						// the prefix is cut and Trim gives "zt410".
						if (model.StartsWith("ztc", StringComparison.Ordinal))
						{
							model = model.Substring("ztc".Length).Trim();
						}

						return DetectedValue.MakePrettyGoodValue(model);
					}

					p = await ctx.Snmp.GetFirstChild(Renvolia.Networking.Snmp.Oid.FromOid("1.3.6.1.4.1.10642.200.19.7"), ct);
					if (p != null)
					{
						var model = RulesHelpers.GetTrimmedStringOrEmpty(p).ToLowerInvariant();
						if (model.StartsWith("ztc", StringComparison.Ordinal))
						{
							model = model.Substring("ztc".Length).Trim();
						}

						return DetectedValue.MakePrettyGoodValue(model);
					}

					// As a last fallback, the model is read from an IEEE 1284 device ID string
					// under the HP printer OID branch, then gets the same lowercase and "ztc"
					// handling.
					p = await ctx.Snmp.GetFirstChild(KnownOids.Hp.NetPrinter.Add(1, 7), ct);
					if (p != null)
					{
						var model = IEEHelpers.GetModel(IEEHelpers.ParseIEEE1284String(BravevoHelpers.GetStringValue(p.First, ctx.Encodings.Utf8, RulesHelpers.TrimChars)));
						model = model.ToLowerInvariant();
						if (model.StartsWith("ztc", StringComparison.Ordinal))
						{
							model = model.Substring("ztc".Length).Trim();
						}
						return DetectedValue.MakePrettyGoodValue(model);
					}

					// Reached only when none of the three OIDs returns a child.
					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetZebraSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "zebra"),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.Serial1, ct);

					// Moves on to Serial2 both when Serial1 is missing and when it holds only
					// whitespace.
					if (p != null)
					{
						var value = RulesHelpers.GetTrimmedString(p);
						if (!string.IsNullOrEmpty(value))
						{
							return DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(value));
						}
					}
					p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.Serial2, ct);
					if (p != null)
					{
						var value = RulesHelpers.GetTrimmedString(p);
						if (!string.IsNullOrEmpty(value))
						{
							return DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(value));
						}
					}

					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetZebraFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9,
				Prerequisites = Prerequisite.EqualTo("result_oem", "zebra"),
				Execution = async (param, ctx, ct) =>
				{
					var firmwares = new List<FirmwareEntry>();

					// The Main entry is added when FirmwareVersion1 exists, even if its text is
					// empty. FirmwareVersion2 is tried only when the first OID returns null.
					var p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.FirmwareVersion1, ct);
					if (p != null)
					{
						firmwares.Add(FirmwareEntry.Return("Main", RulesHelpers.GetTrimmedStringOrEmpty(p)));
					}
					else
					{
						// not found, try the other OID
						p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.FirmwareVersion2, ct);
						if (p != null)
						{
							firmwares.Add(FirmwareEntry.Return("Main", RulesHelpers.GetTrimmedStringOrEmpty(p)));
						}
					}

					// As with Main, BasicInterpreterVersion2 is tried only when the first OID
					// returns null. A present but empty value adds no interpreter entry and skips
					// the fallback.
					p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.BasicInterpreterVersion1, ct);
					if (p != null)
					{
						var bi = RulesHelpers.GetTrimmedString(p);
						if (!string.IsNullOrEmpty(bi))
						{
							if (bi.IndexOf("ZBI Version", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								// 11 is the length of "ZBI Version", so "ZBI Version 2.1" becomes
								// "2.1" after Remove and Trim.
								bi = bi.Remove(0, bi.IndexOf("ZBI Version", StringComparison.Ordinal) + 11).Trim();
							}
							firmwares.Add(FirmwareEntry.Return("Zebra basic interpreter", bi));
						}
					}
					else
					{
						// not found, try the other OID
						p = await ctx.Snmp.GetFirstChild(KnownOids.Zebra.BasicInterpreterVersion2, ct);
						if (p != null)
						{
							var bi = RulesHelpers.GetTrimmedString(p);
							if (!string.IsNullOrEmpty(bi))
							{
								if (bi.IndexOf("ZBI Version", StringComparison.OrdinalIgnoreCase) >= 0)
								{
									bi = bi.Remove(0, bi.IndexOf("ZBI Version", StringComparison.Ordinal) + 11).Trim();
								}
								firmwares.Add(FirmwareEntry.Return("Zebra basic interpreter", bi));
							}
						}
					}

					// Always returns a good value, even when the list is empty because no OID
					// answered.
					return DetectedValue.MakeGoodValue(firmwares);
				}
			};
		}
	}
}
