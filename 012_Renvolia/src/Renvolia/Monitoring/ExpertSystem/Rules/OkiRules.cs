/*
 * Provides two SNMP detection rules for this vendor: one reads a model name once the vendor result
 * matches, the other reads a serial number once the OEM result matches. Each rule queries through
 * ctx.Snmp and returns an invalid value when the reply is unusable.
 */
using System;
using System.Collections.Generic;
using Renvolia.ExpertSystem;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public sealed class OkiRules : IMonitoringRuleSet
	{
		public string RuleSetName => "Oki";

		public IEnumerable<MonitoringRule> GetRules()
		{

			yield return new MonitoringRule
			{
				Id = "GetOkiModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "oki", false),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{ // get next child to 1.3.6.1.4.1.2001.1.1.1.1.1
					var oid = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.1.3530");
					// GetNext returns the entry after this OID, which may lie outside its subtree,
					// so the reply OID is checked before use.
					var pkt = await ctx.Snmp.GetNext(oid, ct);
					if (pkt.IsValid)
					{
						// the Oki devices seem to always return the value of /.1.3.6.1.4.1.2001.1!
						if (pkt.GetOid(0).IsChildOf(oid))
						{ // ==> 1.3.6.1.4.1.2001.1.1.1.1.1.xxx
							string model = (RulesHelpers.GetTrimmedStringOrEmpty(pkt).ToLowerInvariant());
							if (string.IsNullOrEmpty(model))
							{
								return DetectedValue.Invalid;
							}
							// The model is already lowercased, so "OKI C332" becomes "c332".
							if (model.StartsWith("oki", StringComparison.Ordinal))
							{ // Trim "Oki" prefix
								model = model.Substring("oki".Length).Trim();
							}
							return DetectedValue.MakePrettyGoodValue(model);
						}
					}
					// Reached for an invalid packet or a reply outside the subtree.
					return DetectedValue.Invalid;
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetOkiSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "oki", true),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var pkt = await ctx.Snmp.GetFirstChild(KnownOids.Oki.Serial, ct);
					if (pkt == null) return DetectedValue.Invalid;
					string s = RulesHelpers.GetTrimmedString(pkt);
					// An empty trimmed string counts as invalid; otherwise the serial is cleaned
					// before it is returned.
					return string.IsNullOrEmpty(s) ? DetectedValue.Invalid : DetectedValue.MakePrettyGoodValue<string>(RulesHelpers.CleanupSerialNumber(s));
				}
			};

		}
	}
}
