using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvolia.Collections;
using Renvolia.Collections.Lookup;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Scan
{

	/// <summary>Collection of scan config constraints</summary>
	public sealed class ConstraintSet : IReadOnlyDictionary<string, Constraint>
	{

		/// <summary>Set of constraints, indexed by the name of the setting they apply to (ex: "PageSize")</summary>
		private HashLookup<string, Constraint> BySettings { get; } = new(StringComparer.Ordinal);

		/// <summary>Set of constraints, indexed by the name of any settings they depend on (ex: "UserMaxCopies")</summary>
		private HashLookup<string, Constraint> ByDependencies { get; } = new(StringComparer.Ordinal);

		/// <summary>Create an empty set of constraints</summary>
		/// <remarks>Equivalent to calling the <see cref="ConstraintSet(IDictionary{string, Renvolia.WES.Scan.Constraint})"/> constructor with an empty set</remarks>
		public ConstraintSet()
		{
			Items = new(StringComparer.Ordinal);
			ComputeDependencies();
		}

		/// <summary>Create a new collection from a set of scan constraints</summary>
		/// <param name="constraints"></param>
		/// <remarks>This constructor creates a copy of the source <paramref name="constraints"/></remarks>
		public ConstraintSet(IDictionary<string, Constraint> constraints)
		{
			Items = new(constraints, StringComparer.Ordinal);
			ComputeDependencies();
		}

		public ConstraintSet(IEnumerable<KeyValuePair<string, Constraint>> constraints)
		{
			Items = constraints.ToDictionary(StringComparer.Ordinal);
			ComputeDependencies();
		}

		private Dictionary<string, Constraint> Items { get; }

		#region Dependencies...

		/// <summary>
		/// This runs only from the constructors, and Items is never modified afterwards, so both
		/// indexes stay in step with it. A rule checking "Copies" when "UserMaxCopies" has some
		/// value is stored under "Copies" in BySettings and under "UserMaxCopies" in
		/// ByDependencies.
		/// </summary>
		private void ComputeDependencies()
		{
			var bySettings = this.BySettings;
			var byDependencies = this.ByDependencies;

			var deps = new HashSet<string>(StringComparer.Ordinal);

			foreach (var rule in this.Items.Values)
			{
				// add to the list of constraints on this setting
				bySettings.Add(rule.Setting, rule);

				// determine all settings needed to evaluate the conditions
				deps.Clear();
				// Only the When variables are dependencies. The Check reads just the rule's own
				// Setting, which is already indexed above.
				rule.When.AddObservedVariables(deps);

				// add to the list of constraints that depend on this setting
				foreach (var other in deps)
				{
					byDependencies.Add(other, rule);
				}
			}

		}

		#endregion

		/// <summary>
		/// Returns the applicable rules whose Check fails; an empty list means the settings pass.
		/// Rules whose When is false are skipped.
		/// </summary>
		public List<Constraint> Evaluate(JsonObject scanSettings)
		{
			var notPassing = new List<Constraint>();
			foreach (var rule in GetConstraintsThatMustBeApplied(scanSettings))
			{
				if (!rule.Check.Evaluate(scanSettings).ToBoolean())
				{
					notPassing.Add(rule);
				}
			}
			return notPassing;
		}

		/// <summary>Returns all constraints that apply to a given scan config</summary>
		/// <param name="scanSettings"></param>
		public IEnumerable<Constraint> GetConstraintsThatMustBeApplied(JsonObject scanSettings)
		{
			foreach (var rule in this.Items)
			{
				if (rule.Value.When.Evaluate(scanSettings))
				{
					yield return rule.Value;
				}
			}
		}

		/// <summary>Determines if each possible setting value will create a constraint violation</summary>
		/// <param name="name">Name of the scan setting</param>
		public List<(JsonValue Value, bool Passing, List<Constraint>? RelatedRules, List<Constraint>? Dependencies)> GetSettingValues(string name, ScanSettingValues setting, JsonObject context)
		{
			var activity = new List<(JsonValue Value, bool Passing, List<Constraint>? RelatedRules, List<Constraint>? Dependencies)>();

			// With no list of available values, the result is an empty list.
			if (null != setting.AvailableValues)
			{
				// A grouping may be null when no rule is indexed under the name, hence the null
				// checks below.
				var bySetting = this.BySettings.GetGrouping(name, false); // all constraints on this setting
				var byDependency = this.ByDependencies.GetGrouping(name, false); // all constraints that reference this setting

				// We assume that the settings in `context` will be valid for rules that reference other settings
				// We only evaluate the rules on this specific settings.
				foreach (var value in setting.AvailableValues)
				{
					// simulate a ContraintContext
					var ctx = new JsonObject(context) { [name] = value };

					bool passes = true;
					List<Constraint>? relatedRules = null;
					if (null != bySetting)
					{
						foreach (var rule in bySetting)
						{
							// Only Fail blocks a value. NotApplicable, where When is false for
							// this candidate, does not.
							if (rule.Evaluates(ctx) == ConstraintResult.Fail)
							{
								(relatedRules ??= new()).Add(rule);
								passes = false;
							}
						}
					}

					List<Constraint>? dependencies = null;
					if (null != byDependency)
					{
						foreach (var dep in byDependency)
						{
							// A candidate can switch on a rule for another setting through its
							// When, and that setting's value from context may then fail. Such
							// rules are reported as Dependencies.
							if (dep.Evaluates(ctx) == ConstraintResult.Fail)
							{
								(dependencies ??= new()).Add(dep);
								passes = false;
							}
						}
					}

					// Passing is false if any rule in either list failed; each list stays null
					// when none did.
					activity.Add((value, passes, relatedRules, dependencies));
				}
			}
			return activity;
		}

		/// <summary>Number of constraints</summary>
		public int Count => this.Items.Count;

		/// <summary>Returns an enumerator over the constraints, indexed by their identifier</summary>
		public Dictionary<string, Constraint>.Enumerator GetEnumerator() => this.Items.GetEnumerator();

		IEnumerator<KeyValuePair<string, Constraint>> IEnumerable<KeyValuePair<string, Constraint>>.GetEnumerator() => this.Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

		public bool ContainsKey(string key) => this.Items.ContainsKey(key);

		public bool TryGetValue(string key, [MaybeNullWhen(false)] out Constraint value) => this.Items.TryGetValue(key, out value);

		public Constraint this[string key] => this.Items[key];

		public Dictionary<string, Constraint>.KeyCollection Keys => this.Items.Keys;

		IEnumerable<string> IReadOnlyDictionary<string, Constraint>.Keys => this.Items.Keys;

		public Dictionary<string, Constraint>.ValueCollection Values => this.Items.Values;

		IEnumerable<Constraint> IReadOnlyDictionary<string, Constraint>.Values => this.Items.Values;

		public sealed class Builder : Dictionary<string, Constraint>
		{
			public Builder()
				: base(StringComparer.Ordinal)
			{
			}

			public Builder(ConstraintSet original)
				: base(original.Items, StringComparer.Ordinal)
			{
			}

			public Builder(IEnumerable<Constraint> items)
				: base(StringComparer.Ordinal)
			{
				foreach (var constraint in items)
				{
					// Dictionary.Add throws on a duplicate Id, unlike Add(Constraint), which
					// replaces the existing entry.
					Add(constraint.Id, constraint);
				}
			}

			/// <summary>Create a new copy of the collection</summary>
			public ConstraintSet Build() => new(this);

			public void Add(Constraint constraint)
			{
				// replaces any value with the same key
				this[constraint.Id] = constraint;
			}
		}

	}
}
