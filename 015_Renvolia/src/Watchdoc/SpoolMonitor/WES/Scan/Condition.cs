/*
 * Models scan conditions as an expression tree that is evaluated against a JsonObject of scan
 * settings. SettingCondition reads one setting by name and gives null when it is absent, and
 * ConstantCondition holds a fixed JsonValue. UnaryCondition and BinaryCondition combine these
 * leaves. Static helpers on Condition build the nodes, and And, Or, Xor and Not fold constant
 * operands away as they build. Each node writes a compact text form through SerializeTo, which
 * JSON packing emits and Condition.Parse reads back. IsDeterministic lets callers get a node's
 * value without settings when no setting is involved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Text;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{

	/// <summary>
	/// Base node of the tree: subclasses supply the type, evaluation, observed settings, text form
	/// and equality. Equals(object) funnels into the typed Equals, so each subclass decides
	/// equality in one place.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public abstract class Condition : IEquatable<Condition>, IJsonPackable, IJsonSerializable
	{

		public abstract ConditionType Type { get; }

		/// <summary>
		/// Returns the node's value for the given settings. Leaves return JsonValues directly, and
		/// unary nodes return booleans converted to JsonValue.
		/// </summary>
		public abstract JsonValue Evaluate(JsonObject scanSettings);

		/// <summary>
		/// Adds the name of each setting this node reads into the set, where repeats collapse;
		/// constant nodes add nothing.
		/// </summary>
		public abstract void AddObservedVariables(HashSet<string> list);

		/// <summary>
		/// Returns true and fills result when the value is fixed without any settings.
		/// SettingCondition always answers false, ConstantCondition always true, and UnaryCondition
		/// follows its operand.
		/// </summary>
		public abstract bool IsDeterministic([MaybeNullWhen(false)] out JsonValue result);

		public abstract void SerializeTo(StringBuilder output);

		public string Serialize()
		{
			// Borrows a cached builder with 40 as a starting capacity hint. GetStringAndRelease
			// hands it back, so sb must not be touched afterwards.
			var sb = StringBuilderCache.Acquire(40);
			SerializeTo(sb);
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		public abstract override string ToString();

		public abstract override int GetHashCode();

		public override bool Equals(object? obj) => this.Equals(obj as Condition);

		public abstract bool Equals(Condition? other);

		#region Static Helpers...

		public static Condition Parse(string expression)
		{
			// Only the string overload can receive null, so it rejects null here; a default span
			// is simply empty.
			if (expression == null) throw new ArgumentNullException(nameof(expression));
			return ConditionParser.Parse(expression.AsSpan());
		}

		public static Condition Parse(ReadOnlySpan<char> expression)
		{
			return ConditionParser.Parse(expression);
		}

		public static ConstantCondition Constant(JsonValue value)
		{
			// Booleans are routed to the shared True and False instances instead of getting a new
			// node.
			return value is JsonBoolean b ? Constant(b.Value) : new ConstantCondition(value);
		}

		public static ConstantCondition Constant(bool value)
		{
			return value ? ConstantCondition.True : ConstantCondition.False;
		}

		public static ConstantCondition Constant(string value)
		{
			return new ConstantCondition(JsonString.Return(value));
		}

		public static ConstantCondition Constant(int value)
		{
			// 0 and 1 reuse the shared Zero and One. Any other int, e.g. 7, gets a new node
			// wrapping JsonNumber.Return(7).
			return value switch
			{
				0 => ConstantCondition.Zero,
				1 => ConstantCondition.One,
				_ => new ConstantCondition(JsonNumber.Return(value)),
			};
		}

		public static ConstantCondition Constant(long value)
		{
			return value switch
			{
				0L => ConstantCondition.Zero,
				1L => ConstantCondition.One,
				_ => new ConstantCondition(JsonNumber.Return(value)),
			};
		}

		public static ConstantCondition Constant(double value)
		{
			// The double overload maps 0 and 1 to DecimalZero and DecimalOne, which are kept apart
			// from the integer Zero and One.
			return value switch
			{
				0d => ConstantCondition.DecimalZero,
				1d => ConstantCondition.DecimalOne,
				_ => new ConstantCondition(JsonNumber.Return(value)),
			};
		}

		public static ConstantCondition Constant<TValue>(TValue value)
		{
			return new ConstantCondition(JsonValue.FromValue(value));
		}

		/// <summary>
		/// Wraps several values in one JsonArray constant; the AnyOf and NoneOf helpers pass this
		/// as their right-hand operand.
		/// </summary>
		public static ConstantCondition Constants(JsonValue value1, JsonValue value2)
		{
			return new ConstantCondition(JsonArray.Create(value1, value2));
		}

		public static ConstantCondition Constants<TValue>(TValue value1, TValue value2)
		{
			return new ConstantCondition(JsonArray.Create(JsonValue.FromValue(value1), JsonValue.FromValue(value2)));
		}

		public static ConstantCondition Constants(JsonValue value1, JsonValue value2, JsonValue value3)
		{
			return new ConstantCondition(JsonArray.Create(value1, value2, value3));
		}

		public static ConstantCondition Constants<TValue>(TValue value1, TValue value2, TValue value3)
		{
			return new ConstantCondition(JsonArray.Create(JsonValue.FromValue(value1), JsonValue.FromValue(value2), JsonValue.FromValue(value3)));
		}

		public static ConstantCondition Constants(params JsonValue[] values)
		{
			return new ConstantCondition(JsonArray.Create(values));
		}

		public static ConstantCondition Constants<TValue>(params TValue[] values)
		{
			return new ConstantCondition(JsonArray.FromValues(values));
		}

		public static ConstantCondition Constants(IEnumerable<JsonValue> values)
		{
			return new ConstantCondition(JsonArray.FromValues(values));
		}

		public static ConstantCondition Constants<TValue>(IEnumerable<TValue> values)
		{
			return new ConstantCondition(JsonArray.FromValues(values));
		}

		internal static Condition JsonDeserialize(JsonString value, ICrystalJsonTypeResolver _)
		{
			// Reads back the string form that Serialize produces, which is how the IJsonPackable
			// and IJsonSerializable members write a condition. The resolver is not used.
			return Parse(value.Value);
		}

		#region Settings...

		public static SettingCondition Setting(string name)
		{
			// An empty name throws ArgumentNullException just as a null one does. The span
			// overload below uses ArgumentException for the empty case.
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
			return new SettingCondition(name);
		}

		public static SettingCondition Setting(ReadOnlySpan<char> name)
		{
			if (name.Length == 0) throw new ArgumentException("Name cannot be empty.", nameof(name));
			return new SettingCondition(name.ToString());
		}

		#endregion

		#region Binary...

		public static BinaryCondition EqualTo(Condition left, Condition right)
		{
			// Each binary factory checks both operands inline, so the exception names the null
			// argument before any node is built.
			return new BinaryCondition(ConditionType.EqualTo, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition EqualTo(string setting, JsonValue value)
		{
			// Shortcut: EqualTo("x", 3) compares Setting x with Constant 3. The name goes through
			// Setting, so an empty name throws.
			return Condition.EqualTo(Setting(setting), Constant(value));
		}

		public static BinaryCondition EqualTo<TValue>(string setting, TValue value)
		{
			return Condition.EqualTo(Setting(setting), Constant(JsonValue.FromValue(value)));
		}

		public static BinaryCondition NotEqualTo(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.Different, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition NotEqualTo(string setting, JsonValue value)
		{
			return Condition.NotEqualTo(Setting(setting), Constant(value));
		}

		public static BinaryCondition NotEqualTo<TValue>(string setting, TValue value)
		{
			return Condition.NotEqualTo(Setting(setting), Constant(JsonValue.FromValue(value)));
		}

		public static BinaryCondition GreaterThan(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.GreaterThan, left  ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition GreaterThanOrEqual(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.GreaterThanOrEqual, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition LessThan(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.LessThan, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition LessThanOrEqual(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.LessThanOrEqual, left  ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition AnyOf(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.AnyOf, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition AnyOf(string setting, JsonValue value1, JsonValue value2)
		{
			// Puts the loose values into one array constant, e.g. AnyOf("x", 1, 2) pairs Setting x
			// with the constant [ 1 2 ].
			return Condition.AnyOf(Setting(setting), Constants(value1, value2));
		}

		public static BinaryCondition AnyOf<TValue>(string setting, TValue value1, TValue value2)
		{
			return Condition.AnyOf(Setting(setting), Constants(value1, value2));
		}

		public static BinaryCondition AnyOf(string setting, JsonValue value1, JsonValue value2, JsonValue value3)
		{
			return Condition.AnyOf(Setting(setting), Constants(value1, value2, value3));
		}

		public static BinaryCondition AnyOf<TValue>(string setting, TValue value1, TValue value2, TValue value3)
		{
			return Condition.AnyOf(Setting(setting), Constants(value1, value2, value3));
		}

		public static BinaryCondition AnyOf(string setting, params JsonValue[] values)
		{
			return Condition.AnyOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition AnyOf<TValue>(string setting, params TValue[] values)
		{
			return Condition.AnyOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition AnyOf(string setting, IEnumerable<JsonValue> values)
		{
			return Condition.AnyOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition AnyOf<TValue>(string setting, IEnumerable<TValue> values)
		{
			return Condition.AnyOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition NoneOf(Condition left, Condition right)
		{
			return new BinaryCondition(ConditionType.NoneOf, left ?? throw new ArgumentNullException(nameof(left)), right ?? throw new ArgumentNullException(nameof(right)));
		}

		public static BinaryCondition NoneOf(string setting, JsonValue value1, JsonValue value2)
		{
			// The NoneOf shortcuts mirror the AnyOf ones and build the same array constant on the
			// right.
			return Condition.NoneOf(Setting(setting), Constants(value1, value2));
		}

		public static BinaryCondition NoneOf<TValue>(string setting, TValue value1, TValue value2)
		{
			return Condition.NoneOf(Setting(setting), Constants(value1, value2));
		}

		public static BinaryCondition NoneOf(string setting, JsonValue value1, JsonValue value2, JsonValue value3)
		{
			return Condition.NoneOf(Setting(setting), Constants(value1, value2, value3));
		}

		public static BinaryCondition NoneOf<TValue>(string setting, TValue value1, TValue value2, TValue value3)
		{
			return Condition.NoneOf(Setting(setting), Constants(value1, value2, value3));
		}

		public static BinaryCondition NoneOf(string setting, params JsonValue[] values)
		{
			return Condition.NoneOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition NoneOf<TValue>(string setting, params TValue[] values)
		{
			return Condition.NoneOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition NoneOf(string setting, IEnumerable<JsonValue> values)
		{
			return Condition.NoneOf(Setting(setting), Constants(values));
		}

		public static BinaryCondition NoneOf<TValue>(string setting, IEnumerable<TValue> values)
		{
			return Condition.NoneOf(Setting(setting), Constants(values));
		}

		#endregion

		#region Unary...

		public static UnaryCondition AnyValue(Condition value)
		{
			// AnyValue asks whether the operand evaluates to something other than null or missing.
			// HasNoValue below is its exact opposite, as UnaryCondition.Compute shows.
			return new UnaryCondition(ConditionType.AnyValue, value   ?? throw new ArgumentNullException(nameof(value)));
		}

		public static UnaryCondition AnyValue(string setting)
		{
			return AnyValue(Setting(setting));
		}

		public static UnaryCondition HasNoValue(Condition value)
		{
			return new UnaryCondition(ConditionType.HasNoValue, value ?? throw new ArgumentNullException(nameof(value)));
		}

		public static UnaryCondition HasNoValue(string setting)
		{
			return HasNoValue(Condition.Setting(setting));
		}

		#endregion

		public static Condition And(Condition left, Condition right)
		{
			// Null operands throw before any folding is tried.
			if (left is null) throw new ArgumentNullException(nameof(left));
			if (right is null) throw new ArgumentNullException(nameof(right));

			if (left is ConstantCondition lc && right is ConstantCondition rc)
			{ // constant folding...
				return Constant(lc.Value && rc.Value);
			}
			if (left is ConstantCondition l)
			{ // two possibilities: true => right / false => false
				return l.Value ? right : ConstantCondition.False;
			}
			if (right is ConstantCondition r)
			{ // two possibilities: true => left / false => false
				return r.Value ? left : ConstantCondition.False;
			}

			// A new And node is built only when neither side is a ConstantCondition.
			return new BinaryCondition(ConditionType.And, left, right);
		}

		public static Condition Or(Condition left, Condition right)
		{
			if (left is null) throw new ArgumentNullException(nameof(left));
			if (right is null) throw new ArgumentNullException(nameof(right));

			if (left is ConstantCondition lc && right is ConstantCondition rc)
			{ // constant folding...
				return Constant(lc.Value || rc.Value);
			}
			if (left is ConstantCondition l)
			{ // two possibilities: true => true / false => right
				return l.Value ? ConstantCondition.True : right;
			}
			if (right is ConstantCondition r)
			{ // two possibilities: true => true / false => left
				return r.Value ? ConstantCondition.True : left;
			}

			return new BinaryCondition(ConditionType.Or, left, right);
		}

		public static Condition Xor(Condition left, Condition right)
		{
			if (left is null) throw new ArgumentNullException(nameof(left));
			if (right is null) throw new ArgumentNullException(nameof(right));

			if (left is ConstantCondition lc && right is ConstantCondition rc)
			{ // constant folding...
				// Unlike And and Or, Xor reduces each constant with ToBoolean before combining. A
				// true constant turns the other side into Not(other), which may itself fold or
				// invert further.
				return Constant(lc.Value.ToBoolean() ^ rc.Value.ToBoolean());
			}
			if (left is ConstantCondition l)
			{ // two possibilities: true => !right / false => right
				return l.Value.ToBoolean() ? Not(right) : right;
			}
			if (right is ConstantCondition r)
			{ // two possibilities: true => !left / false => left
				return r.Value.ToBoolean() ? Not(left) : left;
			}

			return new BinaryCondition(ConditionType.Xor, left, right);
		}

		public static Condition Not(Condition condition)
		{
			if (condition is null) throw new ArgumentNullException(nameof(condition));

			// Not prefers inversion to wrapping: unary and binary nodes supply their own inverse,
			// and other kinds such as a SettingCondition get a new Not node.
			return condition switch
			{
				// constant folding
				ConstantCondition c => Constant(!c.Value.ToBoolean()),
				// revert the logic of the node type
				UnaryCondition u => u.GetInverse(),
				// for binary expressions, don't forget to revert all operands !
				BinaryCondition b => b.GetInverse(),
				// else return Not (foo)
				_ => new UnaryCondition(ConditionType.Not, condition),
			};
		}

		#endregion

		#region IJsonPackable...

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			// Packs as a JSON string that holds the text form, e.g. "@x ISNULL", and not as a JSON
			// object.
			return JsonString.Return(this.Serialize());
		}

		void IJsonSerializable.JsonSerialize(CrystalJsonWriter writer)
		{
			writer.WriteValue(this.Serialize());
		}

		void IJsonSerializable.JsonDeserialize(JsonObject value, Type? declaredType, ICrystalJsonTypeResolver resolver)
		{
			// Object-shaped input is not read here. The string form goes through the static
			// JsonDeserialize, which parses it.
			throw new InvalidOperationException();
		}

		#endregion

	}

	/// <summary>
	/// Leaf that reads one scan setting by name. It is never deterministic, because its value
	/// depends on the settings passed in.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public class SettingCondition : Condition
	{

		public SettingCondition(string name)
		{
			Contract.NotNull(name);

			this.Name = name;
		}

		public string Name { get; }

		public override ConditionType Type => ConditionType.Setting;

		public override void AddObservedVariables(HashSet<string> list)
		{
			list.Add(this.Name);
		}

		public override JsonValue Evaluate(JsonObject scanSettings)
		{
			// A missing key yields JsonNull.Null rather than an exception, and AnyValue and
			// HasNoValue then treat that as no value.
			return scanSettings.ContainsKey(this.Name) ? scanSettings[this.Name] : JsonNull.Null;
		}

		public override bool IsDeterministic([MaybeNullWhen(false)] out JsonValue result)
		{
			result = default;
			return false;
		}

		public override void SerializeTo(StringBuilder output)
		{
			// The text form prefixes the name with '@', e.g. @x, while ToString shows the bare
			// name.
			output.Append('@').Append(this.Name);
		}

		public override string ToString()
		{
			return this.Name;
		}

		public override int GetHashCode()
		{
			// The hash mixes the node type name with the setting name, which fits Equals comparing
			// Name only.
			return (Type.ToString() + ':' + this.Name).GetHashCode();
		}

		public override bool Equals(Condition? other) => this.Equals(other as SettingCondition);

		public bool Equals(SettingCondition? other)
		{
			return other != null && this.Name == other.Name;
		}
	}

	/// <summary>
	/// Leaf holding a fixed JsonValue. The constructor is internal, so callers build through
	/// Condition.Constant or Constants, which reuse the shared instances below for common values.
	/// </summary>
	public class ConstantCondition : Condition
	{
		internal ConstantCondition(JsonValue value)
		{
			Contract.NotNull(value);

			this.Value = value;
		}

		/// <summary>
		/// Shared instances that the factory helpers and constant folding hand out.
		/// </summary>
		public static ConstantCondition Null = new ConstantCondition(JsonNull.Null);

		public static ConstantCondition True = new ConstantCondition(JsonBoolean.True);

		public static ConstantCondition False = new ConstantCondition(JsonBoolean.False);

		public static ConstantCondition Zero = new ConstantCondition(JsonNumber.Zero);

		public static ConstantCondition One = new ConstantCondition(JsonNumber.One);

		public static ConstantCondition DecimalZero = new ConstantCondition(JsonNumber.DecimalZero);

		public static ConstantCondition DecimalOne = new ConstantCondition(JsonNumber.DecimalOne);

		public override ConditionType Type => ConditionType.Constant;

		public JsonValue Value { get; }

		public override void AddObservedVariables(HashSet<string> list)
		{ }

		internal static void SerializeValueTo(StringBuilder sb, JsonValue value)
		{
			// Writes the literal form that the parser reads back. Null, arrays, booleans, numbers
			// and strings are handled, and anything else throws NotSupportedException.
			switch(value)
			{
				case JsonNull _:
				{
					sb.Append("null");
					break;
				}
				case JsonArray array:
				{
					SerializeArrayTo(sb, array);
					break;
				}
				case JsonBoolean b:
				{
					sb.Append(b.Value ? "true" : "false");
					break;
				}
				case JsonNumber n:
				{
					// Numbers are written from their Literal text rather than reformatted here.
					sb.Append(n.Literal);
					break;
				}
				case JsonString s:
				{ // need to encode any quote or anti-slash
					sb.Append(CrystalJsonFormatter.EncodeJavaScriptString(s.Value));
					break;
				}
				default:
				{
					throw new NotSupportedException();
				}
			}
		}

		private static void SerializeArrayTo(StringBuilder sb, JsonArray array)
		{
			// Arrays are space-separated with no commas, so [1, 2] becomes "[ 1 2 ]" and an empty
			// array becomes "[ ]". Items recurse through SerializeValueTo, so nested arrays use
			// the same form.
			sb.Append('[');
			foreach (var item in array)
			{
				sb.Append(' ');
				SerializeValueTo(sb, item);
			}
			
			sb.Append(" ]");
		}

		public override void SerializeTo(StringBuilder output)
		{
			SerializeValueTo(output, this.Value);
		}

		public override JsonValue Evaluate(JsonObject scanSettings)
		{	// constant !
			return this.Value;
		}

		/// <summary>
		/// Always deterministic: the result is the stored value itself.
		/// </summary>
		public override bool IsDeterministic(out JsonValue result)
		{
			result = this.Value;
			return true;
		}

		public override string ToString()
		{
			// ToString uses the "Q" format of JsonValue, which is separate from the parser-facing
			// text of SerializeTo.
			return this.Value.ToString("Q");
		}

		/// <summary>
		/// Equality and hash both defer to the wrapped JsonValue, so two separate nodes that hold
		/// equal values compare equal.
		/// </summary>
		public override int GetHashCode() => this.Value.GetHashCode();

		public override bool Equals(Condition? other) => this.Equals(other as ConstantCondition);

		public bool Equals(ConstantCondition? other) => other != null && this.Value.Equals(other.Value);

	}

	/// <summary>
	/// Node that applies Not, AnyValue or HasNoValue to one operand. The constructor checks neither
	/// the type nor the operand, so an unsupported type fails only when it is computed, evaluated
	/// or serialized.
	/// </summary>
	public class UnaryCondition : Condition
	{

		public UnaryCondition(ConditionType type, Condition operand)
		{
			this.Type = type;
			this.Operand = operand;
		}

		public Condition Operand { get; }

		public override ConditionType Type { get; }

		public override void AddObservedVariables(HashSet<string> list)
		{
			this.Operand.AddObservedVariables(list);
		}

		/// <summary>
		/// Rule that IsDeterministic applies to an already known operand value; Evaluate applies
		/// the same three cases to a freshly evaluated operand. For example, on JsonNull AnyValue
		/// gives false and HasNoValue gives true.
		/// </summary>
		public static JsonValue Compute(ConditionType type, JsonValue operand)
		{
			return type switch
			{
				ConditionType.Not => !operand.ToBoolean(),
				ConditionType.AnyValue => !operand.IsNullOrMissing(),
				ConditionType.HasNoValue => operand.IsNullOrMissing(),
				_ => throw new InvalidOperationException(),
			};
		}

		public override JsonValue Evaluate(JsonObject scanSettings)
		{
			return this.Type switch
			{
				ConditionType.Not => !this.Operand.Evaluate(scanSettings).ToBoolean(),
				ConditionType.AnyValue => !this.Operand.Evaluate(scanSettings).IsNullOrMissing(),
				ConditionType.HasNoValue => this.Operand.Evaluate(scanSettings).IsNullOrMissing(),
				_ => throw new InvalidOperationException(),
			};
		}

		public override bool IsDeterministic([MaybeNullWhen(false)] out JsonValue result)
		{
			// Deterministic only when the operand is; the value is then computed from the
			// operand's constant, e.g. HasNoValue over the Null constant yields true.
			if (!this.Operand.IsDeterministic(out var constant))
			{
				result = null;
				return false;
			}

			result = Compute(Type, constant);
			return true;
		}

		public Condition GetInverse()
		{
// a is not null -> a is null
// a is null -> a is not null
// !(a is null) -> a is not null
// !(a is not null) -> a is null
// if (a) -> !(a)
// if (!(a)) -> a
			switch (this.Type)
			{
			case ConditionType.Not:
				// Double negation collapses to the operand itself.
				return this.Operand;
			case ConditionType.AnyValue:
				return new UnaryCondition(ConditionType.HasNoValue, this.Operand);
			case ConditionType.HasNoValue:
				return new UnaryCondition(ConditionType.AnyValue, this.Operand);
			default:
				// Any other type is wrapped in Not rather than rewritten.
				return new UnaryCondition(ConditionType.Not, this);
			}
		}


		public override void SerializeTo(StringBuilder output)
		{
			// The text form is postfix: the operand comes first, then a space and the keyword.
			// HasNoValue over Setting x becomes "@x ISNULL", and an unsupported type throws
			// NotImplementedException.
			this.Operand.SerializeTo(output);
			output.Append(' ');
			switch (this.Type)
			{
			case ConditionType.Not:
				output.Append("NOT");
				break;
			case ConditionType.AnyValue:
				output.Append("NOTNULL");
				break;
			case ConditionType.HasNoValue:
				output.Append("ISNULL");
				break;
			default:
				throw new NotImplementedException();
			}
		}

		public override string ToString()
		{
			switch (this.Type)
			{
				case ConditionType.Not:
				{
					// The display form differs from SerializeTo: the same HasNoValue node shows as
					// "x is null", and AnyValue shows as "x == *".
					return string.Format("!({0})", this.Operand);
				}
				case ConditionType.AnyValue:
				{
					return string.Format("{0} == *", this.Operand);
				}
				case ConditionType.HasNoValue:
				{
					return string.Format("{0} is null", this.Operand);
				}
				default:
				{
					return string.Format("{0} ({1})", this.Type, this.Operand);
				}
			}
		}

		public override int GetHashCode()
		{
			// The hash is built from the type name and the operand's ToString text, while Equals
			// compares the operands with Equals.
			return (Type.ToString() + ':' + Operand.ToString()).GetHashCode();
		}

		public override bool Equals(Condition? other) => this.Equals(other as UnaryCondition);

		public bool Equals(UnaryCondition? other)
		{
			return other != null && other.Type == this.Type && other.Operand.Equals(this.Operand);
		}

	}

}
