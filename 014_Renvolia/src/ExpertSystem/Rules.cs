/*
 * Defines the abstract expert-system rule and two equality comparers for it. A rule has an Id, a
 * Key, prerequisites, a reliability value and an asynchronous Action that turns JSON parameters
 * into a DetectedValue. Rules compare equal by Id. RulesByIdComparer matches rule/scheme pairs by
 * the rule's Id, while RulesByRefComparer matches only the same instance.
 */
namespace Renvolia.ExpertSystem
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Serialization.Json;

	[DebuggerDisplay("Id={Id}, Key={Key}, R={Reliability}")]
	public abstract class ExpertSystemRule
	{
		///<summary>Gives a unique Id for the rule.</summary>
		public string Id { get; set; }

		public string Key { get; set; }

		public Prerequisite Prerequisites { get; set; }

		public double Reliability { get; set; }

		public abstract Task<DetectedValue> Action(JsonObject param, ExpertSystemRunner runner, CancellationToken ct);

		public override bool Equals(object other)
		{
			var otherRule = other as ExpertSystemRule;
			// Two rules with the same Id are equal even when they are different instances or
			// subclasses; a null or non-rule argument gives false.
			return otherRule != null && otherRule.Id == this.Id;
		}
	}

	public sealed class RulesByIdComparer : IEqualityComparer<KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]>>
	{
		private RulesByIdComparer() { }
		public static readonly RulesByIdComparer Default = new RulesByIdComparer();
		public bool Equals(KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]> x, KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]> y)
		{
			// A pair with a null rule matches only another pair with a null rule; the
			// PrerequisiteScheme arrays are never compared.
			if (x.Key == null)
			{
				return y.Key == null;
			}
			return y.Key != null && x.Key.Id == y.Key.Id;
		}
		public int GetHashCode(KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]> obj)
			=> obj.Key?.Id.GetHashCode() ?? -1;
	}

	public sealed class RulesByRefComparer : IEqualityComparer<ExpertSystemRule>
	{
		private RulesByRefComparer() { }
		public static readonly RulesByRefComparer Default = new RulesByRefComparer();
		/// <summary>
		/// This compares instances, unlike ExpertSystemRule.Equals, so two distinct rules sharing
		/// an Id are different here.
		/// </summary>
		public bool Equals(ExpertSystemRule x, ExpertSystemRule y) => ReferenceEquals(objA: x, objB: y);
		/// <summary>
		/// Hashing by Id stays consistent with reference equality, because one instance always has
		/// one Id; distinct instances sharing an Id only collide.
		/// </summary>
		public int GetHashCode(ExpertSystemRule obj) => obj?.Id.GetHashCode() ?? -1;
	}
}
