/*
 * Builds the printer working group rules, each at 0.7 reliability and without prerequisites. Each
 * rule reads one SNMP object or table through ctx.Snmp and publishes a PrettyGood value under a
 * pwg key, or Invalid when the reply is missing, invalid or empty.
 */
using System.Collections.Generic;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Pwg;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.Rules.Common
{
	internal sealed class PrinterWorkingGroup : IMonitoringRuleSet
	{
		public string RuleSetName => "Pwg";

		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				Id = "GetPrintWorkingGroupPrinterInfos",
				Key = "pwg.printerinfos",
				Reliability = 0.7,
				Execution = async (param, ctx, ct) =>
				{
					var printers = await ctx.Snmp.WalkTableAsync<PpmPrinter>(
						KnownOids.PrinterWorkingGroup.PrinterTableEntries,
						PpmPrinter.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (printers == null || printers.Count == 0)
					{
						return DetectedValue.Invalid;
					}
					// Only the first row of the printer table is published.
					return DetectedValue.MakePrettyGoodValue(printers[0]);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetPrintWorkingGroupDeviceName",
				Key = "pwg.name",
				Reliability = 0.7,
				Execution = async (param, ctx, ct) =>
				{
					// The printer name is read as a plain Get at instance 1 of the name object,
					// not by walking the object.
					var pdu = await ctx.Snmp.Get(KnownOids.PrinterWorkingGroup.PrinterName.Add(1), ct);
					if (!pdu.IsValid)
					{
						return DetectedValue.Invalid;
					}
					// The value is trimmed first, so a name made only of whitespace counts as
					// empty.
					var checkName = RulesHelpers.GetTrimmedString(pdu);
					if (string.IsNullOrEmpty(checkName))
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(checkName);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetPrintWorkingGroupDeviceCapabilities",
				Key = "pwg.capabilities",
				Reliability = 0.7,
				Execution = async (param, ctx, ct) =>
				{
					var response = await ctx.Snmp.GetFirstChild(KnownOids.PrinterWorkingGroup.DeviceId, ct);
					if (response == null || !response.IsValid)
					{
						return DetectedValue.Invalid;
					}
					var deviceId = RulesHelpers.GetTrimmedString(response);
					if (string.IsNullOrEmpty(deviceId))
					{
						return DetectedValue.Invalid;
					}
					// The device ID string is parsed as an IEEE 1284 key/value list. The parsed
					// result is converted to a JSON object so that it can be stored as a
					// serialisable value.
					var infos = IEEHelpers.ParseIEEE1284String(deviceId);
					var res = JsonObject.FromObject(infos);
					return DetectedValue.MakePrettyGoodValue(res);
				}
			};
		}

	}
}
