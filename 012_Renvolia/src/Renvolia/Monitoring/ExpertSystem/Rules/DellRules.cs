/*
 * Yields the monitoring rules that fill result_model, result_serial, network.hostname and
 * lifecycle.firmware for devices whose detected vendor is "dell", picking the data source by the
 * detected OEM. For a Lexmark OEM, two rules walk SNMP tables into the temp.dell.lexmark.* keys,
 * and the Lexmark model and serial rules read those values first and fall back to the
 * temp.lexmark.* keys. The Samsung rules read single values below fixed OIDs, and the Xerox rule
 * reuses temp_result_model. The rules share data only through keys named in their prerequisites,
 * and model strings pass through CleanModelName.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using AgentAndBackendCommons;
	using AgentAndBackendCommons.Shared.Devices;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Custom;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization;
	using NodaTime;
	using KnownOids = Renvolia.Monitoring.ExpertSystem.KnownOids;

	/// <summary>This class contains all Dell specific rules</summary>
	/// <remarks>
	/// The rules are dependant on result_oem and result_vendor
	/// </remarks>
	public sealed class DellRules : IMonitoringRuleSet
	{
		/// <summary>Vendor that this ruleset representes. WARNING: has to be lower-case!</summary>
		public const string VENDOR = "dell";
		public string RuleSetName => "Dell";

		/// <summary>Returns the set of rules, that detect Dell printers and the OEM they belong to.</summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Walks the general info table, decoding each PDU with
			// LexmarkPrtGenInfos.GetPropertyFromPdu and the context's encodings, and waits for the
			// temp.bravevo.generatedecoder key first.
			yield return new MonitoringRule
			{
				Id = "GetDellFromLexmarPrtGenInfos",
				Key = "temp.dell.lexmark.prtgeninfos",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "lexmark", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)
				),
				Execution = async (param, ctx, ct) =>
				{
					var prtGenInfos = await ctx.Snmp.WalkTableAsync<LexmarkPrtGenInfos>(KnownOids.Dell.PrinterGenInfosTableEntry,
						LexmarkPrtGenInfos.GetPropertyFromPdu,
						ct: ct,
						encoding: ctx.Encodings);
					// A failed or empty walk stores Invalid, so the Lexmark model and serial rules
					// find no Dell-specific value under this key.
					if (prtGenInfos == null || prtGenInfos.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					// Only the first table row is kept; any further rows are dropped.
					return DetectedValue.MakePrettyGoodValue(prtGenInfos.First());
				}
			};

			// Same pattern as the general info rule, but walks the MPS device table into
			// temp.dell.lexmark.mps.device.
			yield return new MonitoringRule
			{
				Id = "GetDellFromLexmarkMpsDeviceInfos",
				Key = "temp.dell.lexmark.mps.device",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "lexmark", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)
				),
				Execution = async (param, ctx, ct) =>
				{
					var mpsDeviceInfos = await ctx.Snmp.WalkTableAsync<LexmarkMpsDevice>(KnownOids.Dell.DeviceTableEntry,
						LexmarkMpsDevice.GetPropertyFromPdu,
						ct: ct,
						encoding: ctx.Encodings);
					if (mpsDeviceInfos == null || mpsDeviceInfos.Count == 0)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(mpsDeviceInfos.First());
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellModel",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", VENDOR, false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					return Task.FromResult(DetectedValue.Invalid);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellModelForLexmark",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "lexmark", false),
					Prerequisite.Completed("temp.lexmark.mps.device", false),
					Prerequisite.Completed("temp.lexmark.prtgeninfos", false),
					Prerequisite.Completed("temp.dell.lexmark.mps.device", false),
					Prerequisite.Completed("temp.dell.lexmark.prtgeninfos", false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					// The Dell-specific tables are tried first; the generic Lexmark keys are read
					// only when these give no model name.
					var mpsDevice = param.Get<LexmarkMpsDevice>("temp.dell.lexmark.mps.device");
					var prtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.dell.lexmark.prtgeninfos");
					string modelName = LexmarkHelpers.GetModelName(mpsDevice, prtGenInfos);
					if (string.IsNullOrEmpty(modelName))
					{
						// The null-forgiving operator only silences the compiler; it adds no
						// runtime check.
						var lexmarkMpsDevice = param.Get<LexmarkMpsDevice>("temp.lexmark.mps.device")!;
						var lexmarkPrtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.lexmark.prtgeninfos")!;
						modelName = LexmarkHelpers.GetModelName(lexmarkMpsDevice, lexmarkPrtGenInfos);
					}

					if (string.IsNullOrEmpty(modelName))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					// Drops the vendor prefix and the one separator after it, e.g. "Dell B2360dn"
					// becomes "B2360dn" through Substring(5), and CleanModelName then lowercases
					// it to "b2360dn".
					if (modelName.StartsWith(VENDOR, StringComparison.OrdinalIgnoreCase))
					{
						modelName = modelName.Substring(VENDOR.Length + 1);
					}

					modelName = CleanModelName(modelName);
					return Task.FromResult(DetectedValue.MakePrettyGoodValue(modelName));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellModelForSamsung",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "samsung", false)
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// Takes the first value below this fixed OID instead of reading an exact
					// instance.
					var packet = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.4.1.236.11.5.1.1.1.1"), ct);
					if (packet != null)
					{
						// Lowercased here; CleanModelName lowercases again, so the result is the
						// same either way.
						string model = packet.GetTrimmedStringOrEmpty().ToLowerInvariant();
						if (string.IsNullOrEmpty(model))
						{
							return DetectedValue.Invalid;
						}

						return DetectedValue.MakePrettyGoodValue(CleanModelName(model));
					}

					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellModelForXerox",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "xerox", false),
					Prerequisite.Exists("temp_result_model", false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					// get Detected Model
					string model = param.Get<string>("temp_result_model");
					// Covers a missing or empty temp_result_model.
					if (string.IsNullOrEmpty(model))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					model = CleanModelName(model);
					// Second check is needed because cleaning can empty a name, e.g. "Color Laser
					// Printer" becomes "" once the words are removed and the rest is trimmed.
					if (string.IsNullOrEmpty(model))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(model));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", VENDOR, false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					return Task.FromResult(DetectedValue.Invalid);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellSerialFromLexmark",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, false),
					Prerequisite.EqualTo("result_oem", "lexmark", false),
					Prerequisite.Completed("temp.lexmark.mps.device", false),
					Prerequisite.Completed("temp.lexmark.prtgeninfos", false),
					Prerequisite.Completed("temp.dell.lexmark.mps.device", false),
					Prerequisite.Completed("temp.dell.lexmark.prtgeninfos", false)
				),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					// Same two-stage lookup as the Lexmark model rule: Dell-specific table values
					// first, then the generic Lexmark keys.
					var mpsDevice = param.Get<LexmarkMpsDevice>("temp.dell.lexmark.mps.device");
					var prtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.dell.lexmark.prtgeninfos");
					string serialNumber = LexmarkHelpers.GetSerialNumber(mpsDevice, prtGenInfos);
					if (string.IsNullOrEmpty(serialNumber))
					{
						var lexmarkMpsDevice = param.Get<LexmarkMpsDevice>("temp.lexmark.mps.device")!;
						var lexmarkPrtGenInfos = param.Get<LexmarkPrtGenInfos>("temp.lexmark.prtgeninfos")!;
						serialNumber = LexmarkHelpers.GetSerialNumber(lexmarkMpsDevice, lexmarkPrtGenInfos);
					}

					if (string.IsNullOrEmpty(serialNumber))
					{
						return Task.FromResult(DetectedValue.Invalid);
					}

					// Strips the vendor prefix and one separator the same way as the model; the
					// serial keeps its case and is not passed through CleanupSerialNumber.
					if (serialNumber.StartsWith(VENDOR, StringComparison.OrdinalIgnoreCase))
					{
						serialNumber = serialNumber.Substring(VENDOR.Length + 1);
					}

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(serialNumber));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetDellSerialFromSamsung",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", VENDOR, true),
					Prerequisite.EqualTo("result_oem", "samsung", false)
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// Reads the first value below a sibling of the Samsung model OID.
					var packet = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.4.1.236.11.5.1.1.1.4"), ct);
					if (packet != null)
					{
						var serial = packet.GetTrimmedStringOrEmpty();
						if (string.IsNullOrEmpty(serial))
						{
							return DetectedValue.Invalid;
						}

						// The empty check runs on the trimmed text before cleanup is applied.
						return DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(serial));
					}

					return DetectedValue.Invalid;
				}
			};

			// The only rule here with reliability 1.0, and it stores its value through
			// MakeGoodValue rather than MakePrettyGoodValue.
			yield return new MonitoringRule
			{
				Id = "GetDellHostName",
				Key = "network.hostname",
				Prerequisites = Prerequisite.EqualTo("result_vendor", VENDOR, false),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					var packet = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.4.1.674.10898.100.1.5.7.6"), ct);
					if (packet == null)
					{
						return DetectedValue.Invalid;
					}

					string hostname = packet.GetTrimmedStringOrEmpty();
					// A missing packet and an empty trimmed string both give Invalid.
					return string.IsNullOrEmpty(hostname) ? DetectedValue.Invalid : DetectedValue.MakeGoodValue(hostname);
				}
			};

			// Needs only result_oem equal to "dell"; unlike the other rules it does not check
			// result_vendor.
			yield return new MonitoringRule
			{
				Id = "GetDellFirmware",
				Key = "lifecycle.firmware",
				Reliability = 0.9,
				Prerequisites = Prerequisite.EqualTo("result_oem", VENDOR, true),
				Execution = async (param, ctx, ct) =>
				{
					// Reads one exact OID instance with GetString, not the first child.
					var firmware = await ctx.Snmp.GetString(Oid.FromOid("1.3.6.1.4.1.674.10898.100.2.1.2.1.4.1"), ct);
					// IsNullOrWhiteSpace rejects a null, empty or blank answer.
					if (string.IsNullOrWhiteSpace(firmware))
					{
						return DetectedValue.Invalid;
					}

					// The firmware is reported as a one-element list whose single entry is named
					// "Main".
					return DetectedValue.MakeGoodValue(new List<FirmwareEntry> { FirmwareEntry.Return("Main", firmware) });
				}
			};
		}

		/// <summary>
		/// Lowercases the name, drops a leading "dell ", removes the substrings "printer", "color",
		/// "laser" and "mfp" wherever they occur, then trims the ends. Example: "Dell Color Laser
		/// Printer 1320c" becomes "color laser printer 1320c", then "   1320c" after the removals,
		/// then "1320c". Inner spaces stay, so "s2810dn laser x" becomes "s2810dn  x", and removal
		/// also cuts these words out of longer tokens.
		/// </summary>
		private static string CleanModelName(string model)
		{
			if (string.IsNullOrEmpty(model))
			{
				return string.Empty;
			}

			// Lowercasing first lets the case-sensitive Replace calls below match any casing of
			// the removed words.
			model = model.ToLowerInvariant();
			if (model.StartsWith("dell ", StringComparison.OrdinalIgnoreCase))
			{
				model = model.Substring("dell ".Length);
			}

			model = model.Replace("printer", "");
			model = model.Replace("color", "");
			model = model.Replace("laser", "");
			model = model.Replace("mfp", "");
			return model.Trim();
		}

		/// <summary>
		/// Matches a whole string made of an optional single word character, exactly four digits,
		/// then any word characters: "1320c" and "b2360dn" match, "e525w" does not.
		/// </summary>
		internal static readonly Regex DellModelNameRegex = new Regex(@"^\w??\d{4}\w*$");
	}
}
