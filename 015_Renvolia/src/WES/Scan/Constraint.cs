using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

namespace Renvolia.WES.Scan
{
	/// <summary>Represents a custom constraint that can be applied to a scan setting</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class Constraint : IEquatable<Constraint>, IJsonSerializable, IJsonPackable
	{

		/// <summary>Creates a constraint</summary>
		/// <param name="id">Unique identifier for this constraint</param>
		/// <param name="setting">Name of the setting that the constraint applies to</param>
		/// <param name="check">Condition that must be valid when the setting's value is applied</param>
		/// <param name="when">Other condition that must be met before checking <paramref name="check"/>, or <c>null</c> if the constraint always needs to be validated</param>
		private Constraint(string id, string setting, Condition check, Condition? when = null)
		{
			this.Id = id;
			this.Setting = setting;
			this.Check = check;
			// A missing When becomes the constant True, so When is never null and an unconditional
			// constraint always applies. Serialization drops When again when it equals True.
			this.When = when ?? ConstantCondition.True;
		}

		/// <summary>Identifier of the constraint</summary>
		public string Id { get; }

		/// <summary>Name of the scan setting to which this constraint applies</summary>
		public string Setting { get; }

		/// <summary>Condition that must pass when this constraint is applied</summary>
		public Condition Check { get; }

		/// <summary>Optional counditon that must pass before this constraint can be evaluated</summary>
		public Condition When { get; }

		/// <summary>Checks if this constraint applies, and is satisified, given an actual configuration</summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public ConstraintResult Evaluates(JsonObject context)
		{
			// When is tested first. If it is false, Check is never evaluated and the result is
			// NotApplicable rather than Fail.
			if (!When.Evaluate(context).ToBoolean()) return ConstraintResult.NotApplicable;

			if (!Check.Evaluate(context).ToBoolean()) return ConstraintResult.Fail;
			return ConstraintResult.Pass;

		}

		/// <inheritdoc />
		public override string ToString() => $"[{this.Id}] CHECK {this.Check} WHEN {this.When}";

		/// <inheritdoc />
		public override int GetHashCode() => this.Id.GetHashCode();

		/// <inheritdoc />
		public override bool Equals(object? obj) => Equals(obj as Constraint);

		/// <inheritdoc />
		public bool Equals(Constraint? other) => other != null
		    && this.Id == other.Id
		    && this.Setting == other.Setting
		    && this.Check.Equals(other.Check)
		    && this.When.Equals(other.When);

		/// <summary>Create a new constraint</summary>
		/// <param name="id">Unique identifier for this constraint</param>
		/// <param name="check">Condition that must be valid when the setting's value is applied</param>
		/// <param name="when">Other condition that must be met before checking <paramref name="check"/>, or <c>null</c> if the constraint always needs to be validated</param>
		public static Constraint Make(string id, Condition check, Condition? when = null)
		{
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNull(check);

			// find the name of the setting that is affected by this check clause
			var variables = new HashSet<string>(StringComparer.Ordinal);
			// The Setting is derived from the Check, which must observe exactly one variable. For
			// example, "Copies > 1" yields Setting "Copies", while a check on no variable or on
			// two variables throws below.
			check.AddObservedVariables(variables);

			if (variables.Count != 1)
			{
				throw new ArgumentException($"Check condition of constraint '{id}' must apply to one and only one setting: {check}", nameof(check));
			}

			var setting = variables.First();

			// if we have a "when" clause, it must apply to a different setting
			if (when != null)
			{
				// The set is reused, so it is cleared to test only the variables of When.
				variables.Clear();
				when.AddObservedVariables(variables);
				// A When that reads the checked setting is rejected. ConstraintSet indexes When
				// variables as dependencies, separately from the Setting itself.
				if (variables.Contains(setting))
				{
					throw new ArgumentException($"When condition of constraint '{id}' cannot reference the same variables as the check expression: {when}", nameof(when));
				}
			}
			return new Constraint(id, setting, check, when);
}

		/// <summary>Create a new constraint</summary>
		/// <typeparam name="TElement">Type of the object that will be used to check the constraints. This must have one property for each setting</typeparam>
		/// <param name="id">Unique identifier for this constraint</param>
		/// <param name="check">Expression that tests if an object's condition. Example: <c>x => x.Copies > 1</c></param>
		/// <param name="when">Other expression that must be met before checking <paramref name="check"/>, or <c>null</c> if the constraint always needs to be validated</param>
		public static Constraint Make<TElement>(string id, Expression<Func<TElement, bool>> check, Expression<Func<TElement, bool>>? when = null)
		{
			// The lambda body is translated into a Condition. Any result other than a
			// ConditionExpression is rejected with NotSupportedException.
			var checkContract = (new ConditionExpressionVisitor()).Visit(check.Body);
			if (checkContract is not ConditionExpression condCheck)
			{
				throw new NotSupportedException($"Check expression of constraint '{id}' must resolve to a valid constraint condition: [{checkContract.GetType().Name}] {checkContract}");
			}

			if (when == null)
			{
				return Constraint.Make(id, condCheck.Value);
			}

			var whenContract = (new ConditionExpressionVisitor()).Visit(when.Body);
			if (whenContract is not ConditionExpression condWhen)
			{
				throw new NotSupportedException($"When expression of constraint '{id}' must resolve to a valid constraint condition: {whenContract}");
			}

			return Constraint.Make(id, condCheck.Value, condWhen.Value); // will fail if we somehow receive a null condition
		}

		/// <summary>
		/// When is written as null when it is the default True. JsonSerialize omits the field in
		/// the same case.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return new JsonObject
			{
				["Id"] = this.Id,
				["Setting"] = this.Setting,
				["Check"] = this.Check.Serialize(),
				["When"] = !this.When.Equals(ConstantCondition.True) ? this.When.Serialize() : null,
			};
		}

		void IJsonSerializable.JsonSerialize(CrystalJsonWriter writer)
		{
			var obj = writer.BeginObject();
			writer.WriteField("Id", this.Id);
			writer.WriteField("Setting", this.Setting);
			writer.WriteField("Check", this.Check.Serialize());
			if (!this.When.Equals(ConstantCondition.True))
			{
				writer.WriteField("When", this.When.Serialize());
			}
			writer.EndObject(obj);
		}

		/// <summary>
		/// This always throws; constraints are read back only through the static JsonDeserialize
		/// below.
		/// </summary>
		void IJsonSerializable.JsonDeserialize(JsonObject value, Type? declaredType, ICrystalJsonTypeResolver resolver)
		{
			// Disabled for now, because we should never need to de-serialize individual constraints without the full set
			throw new InvalidOperationException();
		}

		/// <summary>
		/// This path calls the constructor directly, so the single-setting and independent-When
		/// rules of Make are not rechecked. Setting is taken from the JSON rather than derived from
		/// Check.
		/// </summary>
		internal static Constraint JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver _ = null)
		{
			string id = value.Get<string>("Id", nonEmpty: true);

			string settingName = value.Get<string>("Setting", nonEmpty: true);
			string conditionString = value.Get<string>("Check", nonEmpty: true);
			// When is optional, so unlike Id, Setting and Check it is read without nonEmpty.
			string onlyWhenString = value.Get<string>("When");

			var condition = Condition.Parse(conditionString);
			// A missing or blank When gives null, which the constructor turns back into True.
			var onlyWhen = !string.IsNullOrWhiteSpace(onlyWhenString) ? Condition.Parse(onlyWhenString) : null;

			return new Constraint(id, settingName, condition, onlyWhen);
		}

	}

}
