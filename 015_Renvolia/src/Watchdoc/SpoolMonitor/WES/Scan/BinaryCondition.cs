/*
 * Holds one two-operand node of a condition tree and turns it into a value, a simplified form, an
 * inverse or text. Evaluate walks the tree against a scan-settings object, asking each operand for
 * its own value before applying the operator. IsDeterministic folds the node to a constant through
 * Compute, but only when both operands are constant. SerializeTo writes postfix text using the
 * same operator words that ConditionParser reads. Equality and hashing compare the operator and
 * both operands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

/// <summary>Represents a logical condition between two parameters, that depends on one or more scan settings</summary>
/// <remarks>
/// <para>This class encodes operations that have a left and right parameter, like EQ, NEQ, LT, etc...</para>
/// </remarks>
public class BinaryCondition : Condition
{

	/// <summary>Creates a new conditon that depends on one or more settings</summary>
	/// <param name="type">Operator type</param>
	/// <param name="left">First operand</param>
	/// <param name="right">Second operand</param>
	public BinaryCondition(ConditionType type, Condition left, Condition right)
	{
		this.Type = type;
		this.Left = left;
		this.Right = right;
	}

	[NotNull]
	public Condition Left { get; }

	[NotNull]
	public Condition Right { get; }

	public override ConditionType Type { get; }

	/// <summary>
	/// Both operands add their setting names to the same caller-owned set, so a setting used on
	/// both sides is recorded once.
	/// </summary>
	public override void AddObservedVariables(HashSet<string> list)
	{
		Left.AddObservedVariables(list);
		Right.AddObservedVariables(list);
	}

	/// <summary>
	/// Works on operand values that are already known, so no operand evaluation is skipped here.
	/// The logical operators go through ToBoolean, and the ordering operators rely on JsonValue's
	/// comparison operators.
	/// </summary>
	public static JsonValue Compute(ConditionType type, JsonValue left, JsonValue right)
	{
		switch (type)
		{
			case ConditionType.And:
				return left.ToBoolean() && right.ToBoolean();
			case ConditionType.Or:
				return left.ToBoolean() || right.ToBoolean();
			case ConditionType.Xor:
				return left.ToBoolean() ^ right.ToBoolean();
			case ConditionType.EqualTo:
				return left.Equals(right);
			case ConditionType.Different:
				return !left.Equals(right);
			case ConditionType.GreaterThan:
				return left > right;
			case ConditionType.GreaterThanOrEqual:
				return left >= right;
			case ConditionType.LessThan:
				return left < right;
			case ConditionType.LessThanOrEqual:
				return left <= right;
			case ConditionType.AnyOf:
				// The right value must be a JsonArray, or the cast throws InvalidCastException.
				// For example, left 'A4' with right ['A4','A3'] gives true.
				return ((JsonArray)right).Contains(left);
			case ConditionType.NoneOf:
				return !((JsonArray)right).Contains(left);
			default:
				throw new InvalidOperationException();
		}

	}

	/// <summary>Yield the value of the condition, with the specified scan settings</summary>
	/// <param name="scanSettings">Object that contains the scan settings</param>
	public override JsonValue Evaluate(JsonObject scanSettings)
	{
		// Evaluates operands recursively on every call and caches nothing, so a setting used in
		// several branches is read again each time.
		switch (this.Type)
		{
			case ConditionType.And:
				// C# && and || short-circuit, so Right is not evaluated once Left settles the
				// result: Right is skipped when Left is false for And, or true for Or. Xor always
				// evaluates both.
				return Left.Evaluate(scanSettings).ToBoolean() && Right.Evaluate(scanSettings).ToBoolean();
			case ConditionType.Or:
				return Left.Evaluate(scanSettings).ToBoolean() || Right.Evaluate(scanSettings).ToBoolean();
			case ConditionType.Xor:
				return Left.Evaluate(scanSettings).ToBoolean() ^ Right.Evaluate(scanSettings).ToBoolean();
			case ConditionType.EqualTo:
				return Left.Evaluate(scanSettings).Equals(Right.Evaluate(scanSettings));
			case ConditionType.Different:
				return !Left.Evaluate(scanSettings).Equals(Right.Evaluate(scanSettings));
			case ConditionType.GreaterThan:
				return Left.Evaluate(scanSettings) > Right.Evaluate(scanSettings);
			case ConditionType.GreaterThanOrEqual:
				return Left.Evaluate(scanSettings) >= Right.Evaluate(scanSettings);
			case ConditionType.LessThan:
				return Left.Evaluate(scanSettings) < Right.Evaluate(scanSettings);
			case ConditionType.LessThanOrEqual:
				return Left.Evaluate(scanSettings) <= Right.Evaluate(scanSettings);
			case ConditionType.AnyOf:
				// Right is evaluated before Left here, and it must produce an array.
				return ((JsonArray) Right.Evaluate(scanSettings)).Contains(Left.Evaluate(scanSettings));
			case ConditionType.NoneOf:
				return !((JsonArray) Right.Evaluate(scanSettings)).Contains(Left.Evaluate(scanSettings));
			default:
				throw new InvalidOperationException();
		}

	}

	public override bool IsDeterministic(out JsonValue result)
	{
		// Because of ||, Right is only checked when Left is deterministic. For example, constant 5
		// and constant 3 under GreaterThan fold to true, while any setting operand makes the node
		// non-deterministic.
		if (!Left.IsDeterministic(out var l) || !Right.IsDeterministic(out var r))
		{
			result = null;
			return false;
		}

		result = Compute(Type, l, r);
		return true;
	}

	/// <summary>
	/// Each comparison becomes its complement on the same operands, with no Not wrapper:
	/// EqualTo↔Different, AnyOf↔NoneOf, GreaterThan↔LessThanOrEqual and
	/// GreaterThanOrEqual↔LessThan.
	/// </summary>
	public Condition GetInverse()
	{
		switch (Type)
		{
			case ConditionType.EqualTo:
			{
				return new BinaryCondition(ConditionType.Different, Left, Right);
			}
			case ConditionType.Different:
			{
				return new BinaryCondition(ConditionType.EqualTo, Left, Right);
			}

			case ConditionType.AnyOf:
			{
				return new BinaryCondition(ConditionType.NoneOf, Left, Right);
			}
			case ConditionType.NoneOf:
			{
				return new BinaryCondition(ConditionType.AnyOf, Left, Right);
			}

			case ConditionType.GreaterThan:
			{
				return new BinaryCondition(ConditionType.LessThanOrEqual, Left, Right);
			}
			case ConditionType.GreaterThanOrEqual:
			{
				return new BinaryCondition(ConditionType.LessThan, Left, Right);
			}
			case ConditionType.LessThan:
			{
				return new BinaryCondition(ConditionType.GreaterThanOrEqual, Left, Right);
			}
			case ConditionType.LessThanOrEqual:
			{
				return new BinaryCondition(ConditionType.GreaterThan, Left, Right);
			}
		}

		// And, Or and Xor have no complementary operator here, so they are wrapped in a Not node.
		return new UnaryCondition(ConditionType.Not, this);
	}

	/// <summary>
	/// Writes the left operand, a space, the right operand, a space and then the operator word, so
	/// the text can be fed back to ConditionParser.Parse.
	/// </summary>
	public override void SerializeTo(StringBuilder output)
	{
		//Note: postfix notation!
		Left.SerializeTo(output);
		output.Append(' ');
		Right.SerializeTo(output);
		output.Append(' ');

		// These words match the operator entries in ConditionParser's keyword table. An operator
		// type without an entry here throws instead of writing text that would not parse.
		string op = Type switch
		{
			ConditionType.And => "AND",
			ConditionType.Or => "OR",
			ConditionType.Xor => "XOR",
			ConditionType.EqualTo => "EQ",
			ConditionType.Different => "NEQ",
			ConditionType.AnyOf => "IN",
			ConditionType.NoneOf => "NOTIN",
			ConditionType.GreaterThan => "GT",
			ConditionType.GreaterThanOrEqual => "GTE",
			ConditionType.LessThan => "LT",
			ConditionType.LessThanOrEqual => "LTE",
			_ => throw new NotImplementedException()
		};

		output.Append(op);
	}

	/// <summary>
	/// Logical operators are parenthesised but comparisons are not.
	/// </summary>
	public override string ToString()
	{
		switch(Type)
		{
			case ConditionType.And: return $"({Left} && {Right})";
			case ConditionType.Or: return $"({Left} || {Right})";
			case ConditionType.Xor: return $"({Left} ^ {Right})";
			case ConditionType.EqualTo: return $"{Left} == {Right}";
			case ConditionType.Different: return $"{Left} != {Right}";
			case ConditionType.AnyOf: return $"{Left} IN {Right}";
			case ConditionType.NoneOf: return $"{Left} NOT IN {Right}";
			case ConditionType.GreaterThan: return $"{Left} > {Right}";
			case ConditionType.GreaterThanOrEqual: return $"{Left} >= {Right}";
			case ConditionType.LessThan: return $"{Left} < {Right}";
			case ConditionType.LessThanOrEqual: return $"{Left} <= {Right}";
			default: return $"({Left}) {Type} ({Right})";
		}
	}

	/// <summary>
	/// The hash comes from the operator name and the operands' ToString text, so structurally equal
	/// nodes get equal hashes.
	/// </summary>
	public override int GetHashCode()
	{
		return $"{Type}:{Left}:{Right}".GetHashCode();
	}

	public override bool Equals(Condition? other)
	{
		return Equals(other as BinaryCondition);
	}

	public bool Equals(BinaryCondition? other)
	{
		// Operands are compared with their own Equals, so the match is structural and
		// order-sensitive: a EQ b is not equal to b EQ a.
		return other != null && other.Type == Type && other.Left.Equals(Left) && other.Right.Equals(Right);
	}

}
