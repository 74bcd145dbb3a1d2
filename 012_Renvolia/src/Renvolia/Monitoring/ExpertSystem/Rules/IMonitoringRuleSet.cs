namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System.Collections.Generic;

	/// <summary>Set of monitoring rules that RulesHelpers finds by reflection and loads into the rules manager</summary>
	public interface IMonitoringRuleSet
	{
		/// <summary>Name of this rule set (usually the vendor or the MIB it reads)</summary>
		string RuleSetName { get; }

		/// <summary>Returns the rules of this set</summary>
		IEnumerable<MonitoringRule> GetRules();
	}
}
