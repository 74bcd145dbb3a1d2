/*
 * Gives rules that copy fields of the IP range stored under "temp.iprange" into their own keys.
 * Each rule waits for that entry to exist, reads it again and returns a completed task. A missing
 * range or an empty field gives an invalid detection, and a present field gives a sure value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// Every rule here is synchronous and reads only the parameters, so none of them uses the
	/// context or the cancellation token.
	/// </summary>
	public sealed class LifeCycle : IMonitoringRuleSet
	{

		public string RuleSetName => "LifeCycle";

		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				#region GeoSite...

				Id = "GetGeoSite",
				Key = "iprange.geosite",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Exists("temp.iprange"),
				Execution = (param, ctx, ct) =>
				{ 
					// Read again even though the prerequisite checked that the key exists, because
					// the stored entry may still give null.
					var subnet = param.Get<IpRange>("temp.iprange");
					// Guards against a null range so the property read below cannot throw.
					if (subnet == null) return Task.FromResult(DetectedValue.Invalid);
					// A null or empty geo site is invalid; any other text is reported as a sure
					// value.
					return Task.FromResult(!string.IsNullOrEmpty(subnet.GeoSite) ? DetectedValue.MakeSureValue(subnet.GeoSite) : DetectedValue.Invalid);
				}
				#endregion
			};
			yield return new MonitoringRule
			{
				#region Name...

				Id = "GetSubnetName",
				Key = "iprange.name",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Exists("temp.iprange"),
				Execution = (param, ctx, ct) =>
				{
					var subnet = param.Get<IpRange>("temp.iprange");
					if (subnet == null) return Task.FromResult(DetectedValue.Invalid);
					// An empty name counts as missing, the same as null.
					return Task.FromResult(!string.IsNullOrEmpty(subnet.Name) ? DetectedValue.MakeSureValue(subnet.Name) : DetectedValue.Invalid);
				}
				#endregion
			};
			yield return new MonitoringRule
			{
				#region Description...

				Id = "GetSubnetDesc",
				Key = "iprange.description",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Exists("temp.iprange"),
				Execution = (param, ctx, ct) =>
				{
					var subnet = param.Get<IpRange>("temp.iprange");
					if (subnet == null) return Task.FromResult(DetectedValue.Invalid);
					// The description follows the same rule: null or empty gives Invalid.
					return Task.FromResult(!string.IsNullOrEmpty(subnet.Description) ? DetectedValue.MakeSureValue(subnet.Description) : DetectedValue.Invalid);
				}
				#endregion
			};
			yield return new MonitoringRule
			{
				#region Tags...

				Id = "GetSubnetTags",
				Key = "subnet.tags",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Exists("temp.iprange"),
				Execution = (param, ctx, ct) =>
				{
					var subnet = param.Get<IpRange>("temp.iprange");
					if (subnet == null) return Task.FromResult(DetectedValue.Invalid);
					// A null tag list and an empty one are both invalid; a list with at least one
					// tag is reported whole as a sure value.
					return Task.FromResult(subnet.Tags != null && subnet.Tags.Count > 0 ? DetectedValue.MakeSureValue(subnet.Tags) : DetectedValue.Invalid);
				}
				#endregion
			};
			yield return new MonitoringRule
			{
				#region pour generer l'alerte...

				Id = "GetSubnetLocationId",
				Key = "iprange.locationid",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Exists("temp.iprange"),
				Execution = (param, ctx, ct) =>
				{
					var subnet = param.Get<IpRange>("temp.iprange");
					if (subnet == null) return Task.FromResult(DetectedValue.Invalid);
					// Only null is rejected here, so any location id that is set counts as a sure
					// value.
					return Task.FromResult(subnet.LocationId != null ? DetectedValue.MakeSureValue(subnet.LocationId) : DetectedValue.Invalid);
				}
				#endregion
			};
		}
	}

}
