/*
 * Supplies one rule that, once the OEM result matches "riso", reads the serial number over SNMP
 * and stores it under result_serial.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using Renvolia.ExpertSystem;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;

	/// <summary>Rules to detect Riso printers</summary>
	public sealed class RisoRules : IMonitoringRuleSet
	{
		public string RuleSetName { get; } = "Riso";

		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				Id = "GetRisoSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "riso", true),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// Reads the first value found under the Riso serial OID.
					var res = await ctx.Snmp.GetFirstChild(KnownOids.Riso.Serial, ct);
					if (res != null && res.IsValid && !res.IsEmpty)
					{
						var sn = RulesHelpers.GetTrimmedString(res);
						// A serial that trims to blank counts as Invalid; otherwise it is cleaned
						// up before being reported.
						return string.IsNullOrWhiteSpace(sn) ? DetectedValue.Invalid : DetectedValue.MakePrettyGoodValue(RulesHelpers.CleanupSerialNumber(sn));
					}
					// Null, invalid or empty SNMP responses also yield Invalid.
					return DetectedValue.Invalid;
				}
			};
		}
	}

}
