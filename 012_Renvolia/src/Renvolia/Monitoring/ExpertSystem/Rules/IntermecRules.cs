/*
 * Supplies a rule set whose single rule, once the vendor result is intermec, reads the device
 * model name over SNMP and reports it as the model result.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Renvolia.ExpertSystem;
using Renvolia.Mathematics.Statistics;
using NodaTime;
using Renvolia.Serialization.Json;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public sealed class IntermecRules : IMonitoringRuleSet
	{
		public string RuleSetName => "Intermec";

		public IEnumerable<MonitoringRule> GetRules()
		{
			#region GetIntermecModelName

			yield return new MonitoringRule
			{
				Id = nameof(GetIntermecModelName),
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "intermec", true),
				Reliability = 0.90,
				Execution = async (json, ctx, ct) =>
				{
					var pkt = await ctx.Snmp.GetNext(KnownOids.Intermec.ModelName, ct);
					// GetNext returns the object after the given OID, so the reply only counts if
					// its first OID still lies under the model-name subtree rather than a later,
					// unrelated object.
					if (pkt.IsValid && pkt.GetOid(0).IsChildOf(KnownOids.Intermec.ModelName))
					{
						var value = RulesHelpers.GetTrimmedString(pkt);
						// A trimmed value that is empty or whitespace counts as no detection.
						return String.IsNullOrWhiteSpace(value) ? DetectedValue.Invalid : DetectedValue.MakePrettyGoodValue(value);
					}

					return DetectedValue.Invalid;
				}
			};

			#endregion

		}

		private const string GetIntermecModelName = "GetIntermecModelName";

	}

}
