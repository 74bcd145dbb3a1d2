/*
 * Extends the generic expert-system runner with a per-host HostContext, kept in Context, that
 * MonitoringRule.Action reads and requires to be non-null. SetContext installs it before rules run
 * and ResetContext clears it. The base runner's executing, completed and failed hooks are
 * forwarded to optional delegates together with the current context.
 */
namespace Renvolia.Monitoring.ExpertSystem
{
	using System;
	using NodaTime;
	using Renvolia.ExpertSystem;
	using Renvolia.Serialization.Json;

	/// <summary>Runner for rules that monitor a single host and need an active context</summary>
	public sealed class MonitoringRunner : ExpertSystemRunner
	{
		public MonitoringRunner(string id, Func<string, ExpertSystemRule> getRule, IClock? clock = null)
			: base(id, getRule, clock)
		{
		}

		internal HostContext? Context { get; set; }

		public void SetContext(HostContext context)
		{
			this.Context = context;
		}

		public void ResetContext()
		{
			this.Context = null;
		}

		public Action<HostContext, ExpertSystemRule, JsonValue>? RuleExecuting { get; set; }

		public Action<HostContext, ExpertSystemRule, JsonValue, DetectedValue>? RuleCompleted { get; set; }

		public Action<HostContext, ExpertSystemRule, JsonValue, Exception>? RuleFailed { get; set; }

		protected override void OnRuleExecuting(ExpertSystemRule rule, JsonValue values)
		{
			this.RuleExecuting?.Invoke(this.Context!, rule, values);
		}

		protected override void OnRuleCompleted(ExpertSystemRule rule, JsonValue values, DetectedValue res)
		{
			this.RuleCompleted?.Invoke(this.Context!, rule, values, res);
		}

		/// <summary>
		/// Runs the RuleFailed delegate, then reports null as the failed rule's detected value to
		/// the base runner.
		/// </summary>
		protected override DetectedValue OnRuleFailed(ExpertSystemRule rule, JsonValue value, Exception error)
		{
			this.RuleFailed?.Invoke(this.Context!, rule, value, error);
			return null!;
		}
	}
}
