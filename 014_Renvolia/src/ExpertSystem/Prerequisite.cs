/*
 * Models prerequisites as a tree. PrerequisiteScheme leaves each test one key (exists, completed,
 * failed, equal to a JSON value, or contained in an array), and PrerequisiteLogicalExpression
 * nodes combine children with And, Or or Not. The static factories on Prerequisite build both
 * kinds of node. Every node exposes Schemes, the flat list of leaves beneath it, and
 * HasPrerequisite. The expression computes both once in its constructor from its children, so the
 * children must be complete before it is built, and later changes to them are not seen.
 * PrerequisiteGroup is an obsolete mutable composite that recomputes Schemes on every read.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics.Contracts;
using System.Linq;
using System.Diagnostics;

namespace Renvolia.ExpertSystem
{

	public abstract class Prerequisite
	{
		public abstract PrerequisiteType PrerequisiteType { get; }

		public abstract bool HasPrerequisite { get; }

		/// <summary>
		/// Implementations return an array, possibly empty, but not null.
		/// </summary>
		[NotNull]
		public abstract PrerequisiteScheme[] Schemes { get; }

		#region Static Methods...

		/// <summary>
		/// The params array is stored as given; a null array becomes empty in the constructor,
		/// which yields a node with no schemes and HasPrerequisite false.
		/// </summary>
		[Pure]
		public static PrerequisiteLogicalExpression And([NotNull] params Prerequisite[] prerequisites)
		{
			return new PrerequisiteLogicalExpression(LogicalOperation.And, prerequisites);
		}

		[Pure]
		public static PrerequisiteLogicalExpression Or([NotNull] params Prerequisite[] prerequisites)
		{
			return new PrerequisiteLogicalExpression(LogicalOperation.Or, prerequisites);
		}

		/// <summary>
		/// A single child goes through the params constructor; a null child throws a
		/// NullReferenceException when the constructor reads its Schemes.
		/// </summary>
		[Pure]
		public static PrerequisiteLogicalExpression Not(Prerequisite prerequisite)
		{
			return new PrerequisiteLogicalExpression(LogicalOperation.Not, prerequisite);
		}

		/// <summary>
		/// Each leaf factory sets Key and a CheckType and passes useExisting through unchanged;
		/// Value stays null for Exists, Completed and Failed.
		/// </summary>
		[Pure, NotNull]
		public static PrerequisiteScheme Exists(string key, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.Exists, UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme Completed(string key, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.HasCompleted, UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme Failed(string key, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.HasFailed, UseExisting = useExisting };
		}

		/// <summary>
		/// True and False are IsEqualTo checks against the shared JsonBoolean instances.
		/// </summary>
		[Pure, NotNull]
		public static PrerequisiteScheme True(string key, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = JsonBoolean.True, UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme False(string key, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = JsonBoolean.False, UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme OneOf(string key, JsonArray values, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsContainedIn, Value = values, UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme OneOf<TValue>(string key, IEnumerable<TValue> values, bool useExisting = false)
		{
			// The generic overload converts the sequence with JsonArray.FromValues.
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsContainedIn, Value = JsonArray.FromValues<TValue>(values), UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme EqualTo(string key, JsonValue value, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = value, UseExisting = useExisting };
		}

		[Pure, NotNull]
		[Obsolete("Use .True or .False instead!")]
		public static PrerequisiteScheme EqualTo(string key, bool value, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = JsonBoolean.Return(value), UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme EqualTo(string key, string value, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = JsonString.Return(value), UseExisting = useExisting };
		}

		[Pure, NotNull]
		public static PrerequisiteScheme EqualTo<TValue>(string key, TValue value, bool useExisting = false)
		{
			return new PrerequisiteScheme { Key = key, Type = CheckType.IsEqualTo, Value = JsonValue.FromValue<TValue>(value), UseExisting = useExisting };
		}

		#endregion

	}

	/// <summary>
	/// Simple prerequisite scheme
	/// </summary>
	[DebuggerDisplay("Key={Key}, Type={Type}, UseValue={UseExisting}")]
	public sealed class PrerequisiteScheme : Prerequisite
	{
		/// <summary>
		/// A scheme is its own single leaf: HasPrerequisite is always true, and Schemes builds a
		/// new one-element array on each read.
		/// </summary>
		public override PrerequisiteType PrerequisiteType { get { return PrerequisiteType.Standalone; } }

		public override bool HasPrerequisite
		{
			get { return true; }
		}

		[NotNull]
		public override PrerequisiteScheme[] Schemes
		{
			get { return new[] { this }; }
		}

		public string Key { get; set; }

		public JsonValue Value { get; set; }

		public CheckType Type { get; set; }

		public bool UseExisting { get; set; }

		public override string ToString()
		{
			return String.Format("Key={0}, Type={1}, UseValue={2}", this.Key, this.Type, this.UseExisting);
		}

	}

	/// <summary>
	/// Logical combinaison of prerequisite schemes
	/// </summary>
	[Obsolete("Use Prerequisite.And(..) or Prerequisite.Or(...) instead!")]
	public sealed class PrerequisiteGroup : Prerequisite
	{
		public override PrerequisiteType PrerequisiteType { get { return PrerequisiteType.LogicalGroup; } }

		public override bool HasPrerequisite
		{
			get
			{
				// A null or empty child list reports no prerequisite; otherwise the group has one
				// if any child does.
				return Prerequisites != null && this.Prerequisites.Any(prereq => prereq.HasPrerequisite);
			}
		}

		/// <summary>
		/// Retourne la liste des requirements 
		/// </summary>
		[NotNull]
		public override PrerequisiteScheme[] Schemes
		{
			get 
			{
				// Children are flattened again on every read, in child order; a null entry among
				// them throws.
				if (this.Prerequisites == null) return Array.Empty<PrerequisiteScheme>();
				List<PrerequisiteScheme> prerequisitesList = new List<PrerequisiteScheme>();
				foreach (Prerequisite prerequisite in this.Prerequisites)
				{
					prerequisitesList.AddRange(prerequisite.Schemes);
				}

				return prerequisitesList.ToArray();
			}
		}

		public Prerequisite[] Prerequisites { get; set; }

		public LogicalOperation Operation { get; set; }
	}

	/// <summary>
	/// Composite Logical Prerequisites Expression
	/// </summary>
	[DebuggerDisplay("{PrerequisiteType} [{PrecomputedSchemes.Length}]")]
	public sealed class PrerequisiteLogicalExpression : Prerequisite
	{
		public PrerequisiteLogicalExpression(LogicalOperation op, params Prerequisite[] prerequisites)
		{
			this.Operation = op;
			// A null array becomes empty, so Schemes and the Any check below never see null.
			this.Prerequisites = prerequisites ?? Array.Empty<Prerequisite>();

			// Flattens depth-first in child order. For example, And(Exists("a"), Or(True("b"),
			// Failed("c"))) gives [a, b, c], reusing the Or node's own array; the operator is not
			// reflected in this list.
			this.PrecomputedSchemes = this.Prerequisites.SelectMany(req => req.Schemes).ToArray();
			// Any over an empty array is false, so an expression with no children has no
			// prerequisite.
			this.PrecomputeHasPrerequisites = this.Prerequisites.Any(req => req.HasPrerequisite);
		}

		public override PrerequisiteType PrerequisiteType { get { return PrerequisiteType.LogicalExpression; } }

		public override bool HasPrerequisite
		{
			get { return PrecomputeHasPrerequisites; }
		}

		/// <summary>
		/// Retourne la liste des requirements 
		/// </summary>
		[NotNull]
		public override PrerequisiteScheme[] Schemes
		{
			// Returns the same array instance each time, so writing into it alters this node for
			// all later readers.
			get { return this.PrecomputedSchemes; }
		}

		[NotNull]
		public Prerequisite[] Prerequisites { get; }

		public LogicalOperation Operation { get; }

		/// <summary>The result of <see cref="Schemes"/>, as it is often reused.</summary>
		[NotNull]
		private PrerequisiteScheme[] PrecomputedSchemes { get; }

		/// <summary>The result of <see cref="HasPrerequisite"/>, as it is often reused.</summary>
		private bool PrecomputeHasPrerequisites { get; }
	}

}
