using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.ExpertSystem
{
	/// <summary>
	/// Runs a rule graph one section at a time and keeps, for each key, the best candidate value.
	/// Only one run per instance can be active, and each traced run replaces RulesExecution.
	/// </summary>
	[DebuggerDisplay("Id={Id}, Status={Status}")]
	public class ExpertSystemRunner
	{
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		private static readonly SiouxSink Sioux = new("ExpSys", nameof(ExpertSystemRunner));

		/// <summary>Internal state of this runner (set while it is running)</summary>
		private int m_status;

		/// <summary>Id of this runner instance (for log and error messages)</summary>
		public string Id { get; }

		/// <summary>Function that you must provide, in order to be able to find any rule with a specific id</summary>
		public Func<string, ExpertSystemRule> GetRule { get; set; }

		/// <summary>If RunGraphAsync has been called with traceExecution = true, then this dictionary will contain all the Rule's execution informations during the last run.</summary>
		public Dictionary<string, RuleExecutionInfos> RulesExecution { get; set; }

		/// <summary>Highest mutex status currently set on this instance</summary>
		public InstanceStatus Status => (InstanceStatus) m_status;

		/// <summary>Attempts to update the status, but only if it is currently set to the expected value, following the standard CompareAndSwap pattern</summary>
		/// <param name="newStatus">New status to set</param>
		/// <param name="comparand">Value that must currently be set</param>
		/// <returns>Previous status, which should be identical to <paramref name="comparand"/> if the update was succesful</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected InstanceStatus CompareExchangeStatus(InstanceStatus newStatus, InstanceStatus comparand) => (InstanceStatus) Interlocked.CompareExchange(ref m_status, (int) newStatus, (int) comparand);

		/// <summary>Force the status to a new value</summary>
		/// <param name="newStatus">New status to set</param>
		/// <returns>The previous status</returns>
		/// <remarks>It is recommanded to try to always make status transitions <see cref="CompareExchangeStatus"/></remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected InstanceStatus SetStatus(InstanceStatus newStatus) => (InstanceStatus) Interlocked.Exchange(ref m_status, (int) newStatus);

		public IClock Clock { get; }

		/// <summary>
		/// When no clock is given, the system clock is used. It stamps every rule result and trace
		/// entry.
		/// </summary>
		public ExpertSystemRunner(string id, Func<string, ExpertSystemRule> getRule, IClock? clock = null)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			Contract.NotNull(getRule);

			this.Id = id;
			this.GetRule = getRule;
			this.Clock = clock ?? SystemClock.Instance;
		}

		/// <summary>
		/// Overrides are copied into previousValues after the graph is built. getGraph therefore
		/// sees the earlier values, with the override keys passed separately. The object passed as
		/// previousValues is written to.
		/// </summary>
		public Task<JsonObject> RunRulesAsync(IEnumerable<string> ids, JsonObject? previousValues, JsonObject? overrides, Func<string[], JsonObject, string?, HashSet<string>?, List<ExpertSystemGraphElement>> getGraph, string? label, CancellationToken ct, bool traceExecution = false)
		{
			Contract.NotNull(ids);
			Contract.NotNull(getGraph);

			ct.ThrowIfCancellationRequested();

			previousValues ??= JsonObject.Empty;
			overrides ??= JsonObject.Empty;

			var graph = getGraph(ids.ToArray(), previousValues, label, overrides.Select(o => o.Key).ToHashSet(StringComparer.Ordinal));
			foreach (var o in overrides)
			{
				previousValues[o.Key] = o.Value;
			}

			return this.RunGraphAsync(graph, previousValues, ct, traceExecution);
		}

		/// <summary>Runs the specified graph of rules and returns the result</summary>
		/// <param name="graph">List of rules to execute (in the correct order)</param>
		/// <param name="previousValues">initial values, or null</param>
		/// <param name="ct">Cancellable token</param>
		/// <param name="traceExecution">Set to true if you want to collect performance and execution informations during the execution of the rules (this will populate the "RulesExecution" property)</param>
		/// <returns>Dictionary of key/value pairs that contain the detected values for the specified graph of rules (0 to N elements)</returns>
		public async Task<Dictionary<string, DetectedValue>> RunGraphAsync(List<ExpertSystemGraphElement> graph, IDictionary<string, DetectedValue>? previousValues, CancellationToken ct, bool traceExecution = false)
		{
			Contract.NotNull(graph);
			ct.ThrowIfCancellationRequested();

			// only run if not already running
			if (this.CompareExchangeStatus(InstanceStatus.Running, InstanceStatus.Ready) != InstanceStatus.Ready)
			{
				throw new InvalidOperationException($"Instance '{this.Id}' is already running!");
			}
			try
			{
				var results = await this.RunGraphAsyncInternal(graph, previousValues, ct, traceExecution).ConfigureAwait(false);

				return results;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e is TaskCanceledException)
					{
						Sioux.Debug($"Host[{this.Id}] RunGraphAsync was canceled");
					}
					else
					{
						Sioux.Warning($"Host[{this.Id}] RunGraphAsync internal failed..., {e.Message}");
					}
				}
				throw;
			}
			finally
			{
				// in case of failure, we always force the status to ready
				SetStatus(InstanceStatus.Ready);
			}
		}

		/// <summary>Runs the specified graph of rules, and returns the result</summary>
		/// <param name="graph">List of rules to execute (in the correct order)</param>
		/// <param name="previousValues">Already known values</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="traceExecution">Set to true if you want to collect performance and execution informations during the execution of the rules (this will populate the "RulesExecution" property)</param>
		/// <returns>Json object containing all the detected values with their key (0 to N properties)</returns>
		public async Task<JsonObject> RunGraphAsync(List<ExpertSystemGraphElement> graph, JsonObject previousValues, CancellationToken ct, bool traceExecution = false)
		{
			Contract.NotNull(graph);
			ct.ThrowIfCancellationRequested();

			// only run if not already running
			if (this.CompareExchangeStatus(InstanceStatus.Running, InstanceStatus.Ready) != InstanceStatus.Ready)
			{
				throw new InvalidOperationException($"Instance '{this.Id}' is already running!");
			}
			try
			{
				// Each JSON value is wrapped as a DetectedValue. Only the plain values are
				// returned, so reliability and rule metadata are dropped. The result also holds
				// the previous values and the calculated-keys entry.
				var results = await this.RunGraphAsyncInternal(graph, previousValues.ToDictionary(kvp => kvp.Key, kvp => DetectedValue.MakeSureValue(kvp.Value)), ct, traceExecution).ConfigureAwait(false);

				return results.ToJsonObject(kvp => kvp.Key, kvp => kvp.Value.Value);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating && Sioux.IsWarning)
				{
					Sioux.Warning($"Host[{this.Id}] RunGraphAsync internal failed..., {e.Message}");
				}
				throw;
			}
			finally
			{
				// in case of failure, we always force the status to ready
				SetStatus(InstanceStatus.Ready);
			}
		}

		/// <summary>Runs the specified graph of rules, and returns the result</summary>
		/// <param name="graph">List of rules to execute (in the correct order)</param>
		/// <param name="previousValues">Already known values</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="traceExecution">Set to true if you want to collect performance and execution informations during the execution of the rules (this will populate the "RulesExecution" property)</param>
		/// <returns>Dictionary of key/value pairs that contain the detected values for the specified graph of rules (0 to N elements)</returns>
		private async Task<Dictionary<string, DetectedValue>> RunGraphAsyncInternal(List<ExpertSystemGraphElement> graph, IDictionary<string, DetectedValue>? previousValues, CancellationToken ct, bool traceExecution)
		{
			Contract.NotNull(graph);
			ct.ThrowIfCancellationRequested();

			if (traceExecution)
			{
				// This must happen before any rule runs, because RunRule and ChooseValue index
				// RulesExecution by rule id and by "choose_" + key.
				BuildRulesExecution(graph);
			}
			// nothing to do?
			if (graph.Count == 0)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Host[" + this.Id + "] has no expired rules to run.");
				}
				// With an empty graph the known values are copied unchanged, and no
				// calculated-keys entry is added.
				return previousValues == null
					? new Dictionary<string, DetectedValue>(StringComparer.Ordinal)
					: new Dictionary<string, DetectedValue>(previousValues, StringComparer.Ordinal);
			}


			var capacity = graph.Count + (previousValues?.Count ?? 0);

			// we will store the final values in this
			Dictionary<string, DetectedValue> curVals = previousValues == null
				? new Dictionary<string, DetectedValue>(capacity, StringComparer.Ordinal)
				: new Dictionary<string, DetectedValue>(previousValues, StringComparer.Ordinal);

			// the narrowing process for some rule's results will store the additional the additional values in this
			var pendingVals = new Dictionary<string, List<DetectedValue>>(capacity, StringComparer.Ordinal);

			var calculatedKeys = new List<string>(graph.Count);

			// A key is settled in the highest section of any element that produces it. Example:
			// key k is produced in sections 1 and 3. Candidates from section 1 wait in
			// pendingVals, and k is chosen only after section 3 runs.
			var graphSectionsKeys = graph
				.GroupBy(e => e.Key, StringComparer.Ordinal)
				.Select(ig => (key: ig.Key, graphSection: ig.Max(e => e.GraphSection)))
				.GroupBy(kvp => kvp.graphSection)
				.ToDictionary(ig => ig.Key, ig => ig.Select(kvp => kvp.key).ToList());

			var graphByGraphSection = graph
				.GroupBy(g => g.GraphSection)
				.ToDictionary(g => g.Key);
			// Max is safe here because an empty graph has already returned. Sections are walked
			// from 0, so elements with a negative section never run, and missing section numbers
			// are skipped.
			var maxGraphSection = graphByGraphSection.Max(item => item.Key);
			for (var i = 0; i <= maxGraphSection; ++i)
			{
				if (graphByGraphSection.TryGetValue(i, out var graphLevel))
				{
					var runVals = await RunGraphLevel(graphLevel, curVals, ct, traceExecution);

					// MergeVals extends pendingVals in place. Candidates from earlier sections are
					// kept for keys that are settled later.
					pendingVals = MergeVals(pendingVals, runVals);

					if (graphSectionsKeys.TryGetValue(i, out var keys))
					{
						foreach (var key in keys)
						{
							if (pendingVals.TryGetValue(key, out var vals))
							{
								var val = ChooseValue(vals, key, traceExecution);
								// A missing result or a reliability of 0 or less removes the key,
								// even one given in previousValues. HasFailed prerequisites then
								// match it, and Exists ones do not.
								if (val != null && val.Reliability > 0)
								{
									curVals[key] = val;
									calculatedKeys.Add(key);
								}
								else
								{
									curVals.Remove(key);
								}
							}
						}
					}
				}
			}

			// This entry is added to the result under a reserved key, next to the real values.
			curVals["temp.runnervals.calculatedkeys"] = DetectedValue.MakeSureValue(calculatedKeys.ToJsonArray());

			return curVals;
		}

		/// <summary>Runs a level of rule graph, and returns the partial result</summary>
		/// <param name="graphLevel">List of rules to execute in parallel</param>
		/// <param name="values">Values already known coming from other rules or previous execution of this rule</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="traceExecution">Set to true if you want to collect performance and execution informations during the execution of the rules (this will populate the "RulesExecution" property)</param>
		/// <returns>Dictionary of key/value pairs that contain the detected values for the specified graph of rules (0 to N elements)</returns>
		private async Task<Dictionary<string, List<DetectedValue>>> RunGraphLevel(IEnumerable<ExpertSystemGraphElement> graphLevel, Dictionary<string, DetectedValue> values, CancellationToken ct, bool traceExecution)
		{
			ct.ThrowIfCancellationRequested();
			// The snapshot is taken before this section runs. Rules in the same section never see
			// each other's results.
			var vals = values.ToJsonObject(kvp => kvp.Key, kvp => kvp.Value.Value);

			// Prerequisites are checked against values from earlier sections only. WhenAll
			// rethrows if any rule task fails or is cancelled, and the section's results are then
			// lost.
			var runVals = (await Task.WhenAll(
					from elmt in graphLevel
					where MatchesPrerequisites(elmt.Prerequisites, values)
					select Task.Run(() => RunRule(elmt.Id, elmt.Key, vals, ct, traceExecution), ct))
				.ConfigureAwait(false));

			var dict = runVals
				.GroupBy(kvp => kvp.Key)
				.ToDictionary(ig => ig.Key, ig => ig.Select(kvp => kvp.Value).ToList(), StringComparer.Ordinal);
			return dict;
		}

		/// <summary>
		/// The hooks run on thread-pool threads and can be called at the same time for rules in one
		/// section.
		/// </summary>
		protected virtual void OnRuleExecuting(ExpertSystemRule rule, JsonValue values)
		{
		}

		protected virtual void OnRuleCompleted(ExpertSystemRule rule, JsonValue values, DetectedValue res)
		{
		}

		/// <summary>
		/// A non-null return replaces the default invalid value built from the exception message.
		/// </summary>
		protected virtual DetectedValue? OnRuleFailed(ExpertSystemRule rule, JsonValue value, Exception error)
		{
			return null;
		}

		/// <summary>Execute a specific rule</summary>
		/// <param name="id">Unique identifier of the rule (unique)</param>
		/// <param name="key">Key associated to the result of the rule (may not be unique)</param>
		/// <param name="values">Known values that are available to the rule</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="traceExecution">If true, collects informations about the rule run</param>
		/// <returns>Resulting detected value</returns>
		private async Task<KeyValuePair<string, DetectedValue>> RunRule(string id, string key, JsonObject values, CancellationToken ct, bool traceExecution)
		{
			Contract.NotNullOrEmpty(id);
			Contract.NotNullOrEmpty(key);
			Contract.NotNull(values);
			ct.ThrowIfCancellationRequested();

			// GetRule is called outside the try, so a lookup failure fails the whole section
			// instead of becoming an invalid value.
			var rule = GetRule(id);

			DetectedValue res;
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Runner[{this.Id}] excuting Rule[{id}] on {values["ip"]}");
				}

				OnRuleExecuting(rule, values);

				if (traceExecution)
				{
					// Tracing assumes GetRule(id).Id equals id, since entries are keyed by graph
					// element id.
					this.RulesExecution[rule.Id].StartDate = this.Clock.GetCurrentInstant();
				}

				// A null result from the rule is treated as DetectedValue.Invalid.
				res = (await rule.Action(values, this, ct)) ?? DetectedValue.Invalid;

				OnRuleCompleted(rule, values, res);

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Runner[{this.Id}] Rule[{id}] on {values["ip"]} finished");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Runner[{this.Id}] Rule[{id}] on {values["ip"]} failed: [{e.GetType().Name}] {e.Message}");
				}

				// Exceptions whose type is named AssertionException are rethrown instead of
				// becoming a result.
				if (e.GetType().Name == "AssertionException") throw;

				// Once the token is cancelled, any failure ends the run as cancellation. A
				// non-cancellation exception is replaced by the token's own cancellation.
				if (ct.IsCancellationRequested)
				{
					if (e is OperationCanceledException) throw;
					ct.ThrowIfCancellationRequested();
				}

				// common errors (timeouts, network, I/O or cancellation) are not logged
				if (e is not TimeoutException and not SocketException and not IOException and not OperationCanceledException)
				{
					if (e.IsLikelyBug())
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Rule[{id}] failed for host[{this.Id}] on {values.Get<string>("ip")}", e);
						}
					}
					else
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Rule[{id}] failed for host[{this.Id}] on {values.Get<string>("ip")}: [{e.GetType().Name}] {e.Message}");
						}
					}
				}

				res = OnRuleFailed(rule, values, e) ?? DetectedValue.MakeInvalidValue(e.Message);
			}

			if (traceExecution)
			{
				var infos = this.RulesExecution[rule.Id];
				infos.EndDate = this.Clock.GetCurrentInstant();
				infos.Value = res;
			}

			// This is stamped on both the success and the failure path, and overwrites whatever
			// the rule set. The result value is changed in place.
			res.RuleReliability = rule.Reliability;
			res.RuleId = id;
			res.Date = this.Clock.GetCurrentInstant();

			return KeyValuePair.Create(key, res);
		}

		/// <summary>Merge all values in a dictionary</summary>
		/// <param name="root">Destination dictionary</param>
		/// <param name="child">values to merge into destination dictionary</param>
		/// <returns>merged dictionary, based on the destination dictionary but with merged values</returns>
		private Dictionary<string, List<DetectedValue>> MergeVals(Dictionary<string, List<DetectedValue>> root, Dictionary<string, List<DetectedValue>> child)
		{
			foreach (var childKey in child)
			{
				if (root.TryGetValue(childKey.Key, out var rootValue))
				{
					rootValue.AddRange(childKey.Value);
				}
				else
				{
					root[childKey.Key] = childKey.Value;
				}
			}
			return root;
		}

		/// <summary>Choose the best result value for a specific key among a list of candidates</summary>
		/// <param name="vals">All the candidate detected values for the specified key</param>
		/// <param name="key">Concerned key</param>
		/// <returns>Detected value for the specified key (or null if the list is empty)</returns>
		private DetectedValue? ChooseValue(List<DetectedValue>? vals, string key, bool traceExecution = false)
		{
			// vals.Count is above 1 only when the graph has several elements for the key. That is
			// exactly when BuildRulesExecution created the "choose_" entry read below.
			Contract.NotNull(vals);
			var res = vals.Count switch
			{
				0 => null,
				1 => vals[0],
				_ => ChooseValueFromMultipleCandidates(vals),
			};

			if (traceExecution && vals.Count > 1)
			{
				var infos = this.RulesExecution["choose_" + key];
				var now = this.Clock.GetCurrentInstant();
				infos.StartDate = now;
				infos.EndDate = now;
				infos.Value = res;
			}

			return res;
		}

		/// <summary>Determine which detected value seems to be a better candidate</summary>
		/// <param name="vals">list containing 2 or more values</param>
		/// <returns>Best candidate</returns>
		private static DetectedValue ChooseValueFromMultipleCandidates(List<DetectedValue> vals)
		{
			Contract.Debug.Requires(vals != null && vals.Count > 1);

			// A verified value wins over any unverified one, whatever its reliability. Among
			// verified values the highest RuleReliability wins, and a tie keeps the earlier
			// candidate.
			var valsVerified = vals
				.Where(v => v.Verified)
				.OrderByDescending(v => v.RuleReliability)
				.ToList();
			if (valsVerified.Count >= 1)
			{
				return valsVerified[0];
			}

			// on prend la plus "fiable" de toutes
			vals = vals.OrderByDescending(v => v.Reliability).ToList();
			// Example: reliabilities 0.9 and 0.7 give the 0.9 value. Two values at 0.8 with rule
			// reliabilities 2 and 5 give the one with 5. Comparing against double.Epsilon amounts
			// to exact equality.
			var top = vals[0].Reliability;
			// s'il n'y a pas ex-equo, alors c'est évident
			if (Math.Abs(vals[1].Reliability - top) >= double.Epsilon)
			{
				return vals[0];
			}

			// on prends celle dont la "rule fiablitity" est la plus haute
			return vals
				.Where(v => Math.Abs(v.Reliability - top) < double.Epsilon)
				.OrderByDescending(v => v.RuleReliability)
				.FirstOrDefault();
		}

		/// <summary>Test if all the prerequisites match the current known values</summary>
		/// <param name="prerequisite">Prerequisites to check</param>
		/// <param name="values">Dictionary of currently known values</param>
		/// <returns>True if everything matches, or False</returns>
		public bool MatchesPrerequisites(Prerequisite? prerequisite, Dictionary<string, DetectedValue> values)
		{
			// no prerequisite? will always match
			if (prerequisite == null || prerequisite.Schemes.Length == 0)
			{
				return true;
			}

			Contract.NotNull(values);

			// A prerequisite with empty Schemes has already matched above, whatever its type.
			switch (prerequisite.PrerequisiteType)
			{
				case PrerequisiteType.LogicalExpression:
				{
					var logExp = (PrerequisiteLogicalExpression) prerequisite;

					switch (logExp.Operation)
					{
						case LogicalOperation.And:
							return MatchesAndExpressions(logExp.Prerequisites, values);
						case LogicalOperation.Or:
							return MatchesOrExpressions(logExp.Prerequisites, values);
						case LogicalOperation.Not:
							// only the first prerequisite is negated
							return !MatchesPrerequisites(logExp.Prerequisites[0], values);
						default:
							throw ThrowHelper.NotSupportedException($"Logical expression operator {logExp.Operation} not supported!");
					}
				}

				case PrerequisiteType.LogicalGroup:
				{
					var logGroup = (PrerequisiteGroup)prerequisite;

					switch (logGroup.Operation)
					{
						case LogicalOperation.And:
							return MatchesAndExpressions(logGroup.Prerequisites, values);
						case LogicalOperation.Or:
							return MatchesOrExpressions(logGroup.Prerequisites, values);
						default:
							throw ThrowHelper.NotSupportedException($"Logical group operator {logGroup.Operation} not supported!");
					}
				}
				case PrerequisiteType.Standalone:
					return MatchesPrerequisite((PrerequisiteScheme) prerequisite, values);
				default:
					throw ThrowHelper.NotSupportedException($"prerequisit type {prerequisite.PrerequisiteType} not supported!");
			}
		}

		private bool MatchesAndExpressions(Prerequisite[] prerequisites, Dictionary<string, DetectedValue> values)
		{
			// An empty list matches. Evaluation stops at the first prerequisite that fails.
			if (prerequisites == null || prerequisites.Length == 0)
			{
				return true;
			}

			Contract.NotNull(values);

			var i = 0;
			bool match;
			do
			{
				var prerequisite = prerequisites[i];
				match = MatchesPrerequisites(prerequisite, values);
				i++;
			} while (match && i < prerequisites.Length);

			return match;
		}

		private bool MatchesOrExpressions(Prerequisite[] prerequisites, Dictionary<string, DetectedValue> values)
		{
			// An empty list also matches here, not false. Evaluation stops at the first match.
			if (prerequisites == null || prerequisites.Length == 0)
			{
				return true;
			}

			Contract.NotNull(values);

			foreach (var logicalExp in prerequisites)
			{
				if (MatchesPrerequisites(logicalExp, values))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>Test either an individual prerequisite matches the current values</summary>
		public bool MatchesPrerequisite(PrerequisiteScheme scheme, Dictionary<string, DetectedValue> values)
		{
			Contract.NotNull(scheme);
			Contract.NotNull(values);
			
			switch (scheme.Type)
			{
				case CheckType.IsEqualTo:
				{
					if (scheme.Value == null)
					{
						throw new InvalidOperationException("IsEqualTo prerequisite is not consistant (value is null)");
					}
					// This compares with the prerequisite value's Equals. A missing key never
					// matches.
					return values.TryGetValue(scheme.Key, out var val) && scheme.Value.Equals(val.Value);
				}

				case CheckType.IsContainedIn:
				{
					if (!scheme.Value.IsArray)
					{
						throw new InvalidOperationException("IsContainedIn prerequisite is not consistant (value is not an array)");
					}

					var containedValue = scheme.Value.AsArray();
					// A missing key never matches, whatever the array holds.
					return containedValue != null && values.TryGetValue(scheme.Key, out var val) && containedValue.Contains(val.Value);
				}

				case CheckType.HasFailed:
					// This matches when the key was never computed or was removed after an
					// unusable result.
					return !values.ContainsKey(scheme.Key);

				case CheckType.Exists:
					return values.ContainsKey(scheme.Key);

				case CheckType.HasCompleted:
					// This matches regardless of the known values.
					return true;

				default:
					// Unknown check types do not match. Unlike the type switches above, this one
					// does not throw.
					return false;
			}
		}

		/// <summary>Construit la liste des RulesExecution (execution informations) à partir du graphe de règles.</summary>
		/// <param name="graph">Graphe de règles à exécuter.</param>
		private void BuildRulesExecution(IList<ExpertSystemGraphElement> graph)
		{
			var keyList = graph.Select(e => e.Key).Distinct();
			// "choose_" entries are built first, one per key produced by more than one element, so
			// the parent lookup below can find them. Add throws if an element id repeats or equals
			// one of these ids.
			this.RulesExecution = graph
				.GroupBy(elmt => elmt.Key)
				.Where(ig => ig.Count() > 1)
				.Select(ig => new RuleExecutionInfos
				{
					Id = $"choose_{ig.Key}",
					IsPrincipalForKey = true,
					Key = ig.Key,
					Parents = ig.Select(elmt => elmt.Id).ToList(),
				})
				.ToDictionary(info => info.Id);
			foreach (var rgElmnt in graph)
			{
				this.RulesExecution.Add(rgElmnt.Id, new RuleExecutionInfos
				{
					Id = rgElmnt.Id,
					Key = rgElmnt.Key,
					Parents = rgElmnt.Prerequisites?.Schemes.ToList(p => p.UseExisting && !keyList.Contains(p.Key)
						? p.Key
						: graph.Where(e => e.Key == p.Key).ToList() is { Count: 1 } z
							? z[0].Id
							: this.RulesExecution.Values
								.FirstOrDefault(info => info.IsPrincipalForKey && info.Key == p.Key) is { } result
								? result.Id
								: "MISSING=" + p.Key),
				});
			}
		}

	}
}
