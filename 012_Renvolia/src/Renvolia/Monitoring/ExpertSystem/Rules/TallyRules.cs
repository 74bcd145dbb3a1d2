/*
 * Supplies two rules that both fill "result_model" for devices whose vendor is tallygenicom, and
 * the OEM value decides which rule applies. With a tallygenicom OEM, the rule returns an invalid
 * value. With an hp OEM, once the HP system-id step has completed, the model is read from that
 * step's model name.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.HpSystemId;
	using Renvolia.Serialization.Json;
	using NodaTime;

	public sealed class TallyRules : IMonitoringRuleSet
	{
		public string RuleSetName => "Tally";

		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				Id = "GetTallyModel",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "tallygenicom"),
					Prerequisite.EqualTo("result_oem", "tallygenicom", useExisting: false)
				),
				Reliability = 0.90,
				Execution = (JsonObject _, HostContext _, CancellationToken _) =>
				{
					// Ignores all of its inputs and always reports an invalid value.
					return Task.FromResult(DetectedValue.Invalid);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetTallyModelForHp",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "tallygenicom"),
					Prerequisite.EqualTo("result_oem", "hp", useExisting: false),
					Prerequisite.Completed("temp.hp.system.id.infos")
				),
				Reliability = 0.90,
				Execution = (JsonObject param, HostContext _, CancellationToken _) =>
				{
					var systemIdInfo = param.Get<HpSystemId>("temp.hp.system.id.infos");
					// Both a missing info object and an empty model name give an invalid value
					// rather than a model.
					if (systemIdInfo == null)
					{ // pas d'infos sur l'id système pour un agent HP dont le constructeur matériel est Tally ?!?
						return Task.FromResult(DetectedValue.Invalid);
					}
					if (string.IsNullOrEmpty(systemIdInfo.ModelName))
					{ // pas de nom de modèle dans ces infos
						return Task.FromResult(DetectedValue.Invalid);
					}
					// HP peut prefixer le model name avec "HP " ou "Tally <oem> "
					string oemModel = systemIdInfo.ModelName.ToLowerInvariant();
					// The prefixes are stripped in this order, so "HP Tally T2365" becomes "hp
					// tally t2365", then "tally t2365", then "t2365". A name starting "tally hp "
					// loses only "tally ".
					if (oemModel.StartsWith("hp ", StringComparison.OrdinalIgnoreCase))
					{
						oemModel = oemModel.Substring(3);
					}
					if (oemModel.StartsWith("tally ", StringComparison.OrdinalIgnoreCase))
					{
						oemModel = oemModel.Substring(6);
					}
					// The result is lowercased and stamped with the default Instant.
					return Task.FromResult(DetectedValue.MakePrettyGoodValue(oemModel, default(Instant)));
				}
			};
		}
	}
}
