/*
 * Supplies two monitoring rules that both produce the "temp.system" value: one walks the SNMP
 * system subtree into a SystemMib with reliability 1, the other reads the device uptime with
 * reliability 0.9 and sets it on the SystemMib already known, or on a new one.
 */
using System;
using System.Collections.Generic;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;
using Renvolia.Networking.Snmp;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules.Common
{
	public sealed class SysMib : IMonitoringRuleSet
	{
		public string RuleSetName => "PrintMib";

		public IEnumerable<MonitoringRule> GetRules()
		{
			// Runs only after "temp.bravevo.generatedecoder" has completed. A null walk result
			// makes the value Invalid, not an empty SystemMib.
			yield return new MonitoringRule
			{
				Id = "GetSystemInfos",
				Key = "temp.system",
				Reliability = 1d,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder"),
				Execution = async (param, ctx, ct) =>
				{
					var sysInfos = await ctx.Snmp.WalkObjectAsync<Models.SysMib.SystemMib>(KnownOids.System.Root, Models.SysMib.SystemMib.GetPropertyFromPdu, ct, ctx.Encodings);
					if (sysInfos == null)
					{
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(sysInfos);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetSystemInfosUptime",
				Key = "temp.system",
				Reliability = .9d,
				Execution = async (param, ctx, ct) =>
				{
					// Starting from the existing value keeps the walked fields and adds only
					// Uptime.
					var sysInfos = param.Get<Models.SysMib.SystemMib>("temp.system") ?? new Models.SysMib.SystemMib();

					//We perform a get next on system uptime OID
					var uptime = await ctx.Snmp.GetFirstChild(KnownOids.System.Uptime, ct);
					if (uptime == null)
					{
						return DetectedValue.Invalid;
					}

					// Only the first returned variable is read; a value that is not a time span
					// counts as zero, and zero uptime makes the result Invalid.
					var uptimeValue = uptime[0].GetValueAsTimeSpan() ?? TimeSpan.Zero;
					if (uptimeValue == TimeSpan.Zero)
					{
						return DetectedValue.Invalid;
					}

					sysInfos.Uptime = uptimeValue;

					return DetectedValue.MakeGoodValue(sysInfos);
				}
			};
		}
	}

}
