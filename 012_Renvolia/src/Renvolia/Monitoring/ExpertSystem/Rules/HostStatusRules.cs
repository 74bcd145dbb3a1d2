/*
 * Gives four rules that report host health and timings under fixed keys. The ping rule awaits a
 * fresh delay measure from the SNMP context. The other three read the last recorded timings from
 * the SNMP state and return them at once, without a new request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.ManagementMib;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public sealed class HostStatusRules : IMonitoringRuleSet
	{

		public string RuleSetName => "HostStatusRules";

		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				#region Ping Delay...

				Id = "GetPingDelay",
				Key = "ping.delay",
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					// prend la plus récente trace correspondante
					var measure = await ctx.Snmp.GetPingDelayMsAsync(ct).ConfigureAwait(false);
					// Checked after the await so that a cancelled run ends here and reports
					// nothing.
					ct.ThrowIfCancellationRequested();

					// A missing measure becomes an invalid detection rather than a good value of
					// 0.
					return measure == null ? DetectedValue.Invalid : DetectedValue.MakeGoodValue(measure.Value);
				}
				#endregion
			};
			// Synchronous rule: the stored timing is wrapped in a completed task, and whatever the
			// state holds is reported as a good value.
			yield return new MonitoringRule
			{
				#region TaskScheduling...

				Id = "GetTimeToBeScheduled",
				Key = "instrumentation.taskscheduling",
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// prend la plus récente trace correspondante
					return Task.FromResult(DetectedValue.MakeGoodValue(ctx.Snmp.State.LastTimeToBeScheduled));
				}
				#endregion
			};
			// Reports the last recorded time spent getting an SNMP connection from the pool, read
			// from state like the scheduling rule.
			yield return new MonitoringRule
			{
				#region ConnectionPooling...

				Id = "GetTimeToGetConnection",
				Key = "instrumentation.connectionpool",
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// prend la plus récente trace correspondante
					return Task.FromResult(DetectedValue.MakeGoodValue(ctx.Snmp.State.LastTimeToGetSnmpConnectionFromPool));
				}
				#endregion
			};
			// Reports the last recorded duration of an SNMP request, taken from state with no new
			// request sent.
			yield return new MonitoringRule
			{
				#region SnmpRequest...

				Id = "GetTimeToPerformSNMPRequest",
				Key = "instrumentation.snmp.performrequest",
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// prend la plus récente trace correspondante
					return Task.FromResult(DetectedValue.MakeGoodValue(ctx.Snmp.State.LastTimeToPerformSnmpRequest));
				}
				#endregion
			};
		}
	}

}
