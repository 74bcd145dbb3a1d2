namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using Renvolia.ExpertSystem;
	using Renvolia.Serialization.Json;
	using Renvolia.Monitoring.Common;
	using Renvolia.Networking.Snmp;

	/// <summary>Rule permettant de récupèrer l'ensemble des compteurs d'un device</summary>
	public sealed class CountersRules : IMonitoringRuleSet
	{
		#region IMonitoringRuleSet...

		public string RuleSetName => "Counters";

		public IEnumerable<MonitoringRule> GetRules()
		{
			// Récupère le compteur qui contient certaines infos comme TotalCntPrints, TotalCntHasChanged etc...
			yield return new MonitoringRule
			{
				Id = "GetTotalCounterFacts",
				Key = "temp.counters.totalcnt.facts",
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// Only the first child under the marker life count root is read. A missing
					// record makes the fact invalid.
					var record = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PrtMarkerLifeCountRoot, ct);
					if (record == null) return DetectedValue.Invalid;

					// A value that cannot be read as Int32 is recorded as 0.
					int intValue = record[0].GetValueAsInt32() ?? 0;

					// Reads this rule's own key, which holds the facts stored by an earlier run.
					var facts = param.Get<JsonObject>("temp.counters.totalcnt.facts");

					if (facts == null || facts.IsNull)
					{ //les facts n'ont pas encore ete collecte -> on les collecte
						return DetectedValue.MakeSureValue(JsonObject.Create(
								"TotalCounter", intValue,
								"TotalCntHasChanged", true
								));
					}

					// For example, stored 1200 and read 1250 gives TotalCntHasChanged true, while
					// reading 1200 again gives false.
					var lastTca = facts.Get<int?>("TotalCounter");
					if (!lastTca.HasValue)
					{ // pas de valeur précédente ???
						return DetectedValue.MakeSureValue(JsonObject.Create(
								"TotalCounter", intValue,
								"TotalCntHasChanged", true
							));
					}

					// Il faut comparer que le compteur n'a pas disparu !!!
					return DetectedValue.MakeSureValue(JsonObject.Create(
							"TotalCounter", intValue,
							"TotalCntHasChanged", intValue != lastTca.Value
							));
				}
			};

			//note: la façon déprécié ne fera pas la même chose par exemple un device avec totalCntPoints égal à 0 va retourné null, et non pas
			// <CounterKey,int>{Fact.Find(TotalCntPrints),0}
			yield return new MonitoringRule
			{
				Id = "GetTotalCounter",
				Key = "counters.values",
				Reliability = 0.3,
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("result_is_color_capable", useExisting: true),
					Prerequisite.Completed("temp.counters.totalcnt.facts", useExisting: false),
					Prerequisite.True("temp.counters.totalcnt.haschanged", useExisting: false) // le compteur est stable
				),
				Execution = (param, ctx, ct) =>
				{
					// The prerequisites let this run only once colour capability is known, the
					// facts exist and the counter has not changed since the previous read.
					var facts = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					if (facts == null || facts.IsNull) return Task.FromResult(DetectedValue.Invalid);

					var totalCnt = facts.Get<int?>("TotalCounter");
					if (!totalCnt.HasValue) return Task.FromResult(DetectedValue.Invalid);

					var colorCap = param.Get<bool?>("result_is_color_capable");

					var list = new List<Counter>
					{
							// set count of printed page from marker life count snmp request
							Counter.Make(CounterKey.Clicks.Total(), totalCnt.Value, ValueFiability.fromDevice)
					};

					// Only an explicit false adds the monochrome counter; when capability is
					// unknown, the total is published alone.
					if (colorCap != null && !colorCap.Value)
					{
						list.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), totalCnt.Value, ValueFiability.estimated)); // BW counter = total counter = full BW exclusive mode
					}

					return Task.FromResult(DetectedValue.Create(list, 0.3));
				}
			};

			// Mise à jour de l'indicateur de changement du compteur par rapport à l'état précédent
			yield return new MonitoringRule
			{
				Id = "TotalCntHasChanged",
				Key = "temp.counters.totalcnt.haschanged",
				Reliability = 0.8,
				Prerequisites = Prerequisite.Completed("temp.counters.totalcnt.facts", useExisting: false),
				Execution = (param, ctx, ct) =>
				{
					var facts = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					// Missing facts or a missing flag report a change, which blocks
					// GetTotalCounter because it requires this value to be false.
					if (facts == null || facts.IsNull)
						return Task.FromResult(DetectedValue.MakeGoodValue(true)); //assume that the counter has changed
					var hasChanged = facts.Get<bool?>("TotalCntHasChanged");
					if (!hasChanged.HasValue)
						return Task.FromResult(DetectedValue.MakeGoodValue(true)); //assume that the counter has changed
					return Task.FromResult(DetectedValue.MakeGoodValue(hasChanged.Value));
				}
			};
		}

		#endregion IMonitoringRuleSet...
	}
}
