namespace Renvolia.Monitoring.ExpertSystem
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.ExpertSystem;
	using Renvolia.Serialization.Json;

	/// <summary>Rule that maps to a function that is executed with a specific host context</summary>
	/// <remarks>This rule will fails if the parent runner is not of type <see cref="MonitoringRunner"/>!</remarks>
	public sealed class MonitoringRule : ExpertSystemRule
	{
		/// <summary>
		/// Receives the runner's current HostContext. Must be set before Action runs.
		/// </summary>
		public Func<JsonObject, HostContext, CancellationToken, Task<DetectedValue>> Execution { get; set; } = null!;

		public override Task<DetectedValue> Action(JsonObject param, ExpertSystemRunner runner, CancellationToken ct)
		{
			// A cancelled token yields a cancelled task before the runner and context are checked.
			if (ct.IsCancellationRequested) return Task.FromCanceled<DetectedValue>(ct);
			if (!(runner is MonitoringRunner monitor)) throw new InvalidOperationException("Invalid runner type " + runner.GetType().Name);
			var ctx = monitor.Context;
			// A runner without a context, for example after ResetContext, fails here instead of
			// inside Execution.
			if (ctx?.IoManager == null) throw new InvalidOperationException("Context or IoManager is null for instance[" + runner.Id + "]");
			return this.Execution(param, ctx, ct);
		}
	}
}
