/*
 * Parses a postfix (reverse Polish) condition string into a Condition tree, using a single stack.
 * TryReadNextToken splits the text into tokens that hold only offsets into the source. Execute
 * then either pushes each token's value or, for an operator keyword, pops its operands and pushes
 * the combined node. Literals stay on the stack as JSON values until an operator or the end of
 * parsing turns them into constant conditions through PopCondition. Arrays are pushed as a marker,
 * followed by their elements, and are collapsed when the closing bracket arrives.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

public static class ConditionParser
{

	#region Tokenization...

	/// <summary>
	/// Invalid is zero, so a default Token, which TryReadNextToken returns at the end of the input,
	/// reads as Invalid.
	/// </summary>
	public enum TokenType
	{
		Invalid = 0,
		Keyword,
		Identifier,
		Number,
		String,
		BeginArray,
		EndArray
	}

	/// <summary>
	/// Stores only a position and length in the source text. GetLiteral must be given the same text
	/// that was tokenized.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public readonly struct Token
	{

		public readonly TokenType Type;
		public readonly int Offset;
		public readonly int Count;

		public Token(TokenType type, int offset, int count)
		{
			this.Type = type;
			this.Offset = offset;
			this.Count = count;
		}

		public override string ToString() => $"{Type}@({Offset},{Count})";

		public ReadOnlySpan<char> GetLiteral(string expr)
		{
			// Copies the whole string into a new char array on each call, and the slice is taken
			// from that copy.
			return this.GetLiteral(new ReadOnlySpan<char>(expr.ToCharArray()));
		}

		public ReadOnlySpan<char> GetLiteral(ReadOnlySpan<char> expr)
		{
			return expr.Slice(this.Offset, this.Count);
		}
	}

	/// <summary>
	/// Marker object pushed on the parse stack at '['. The constructor is private, so only the two
	/// static instances exist, and ConsumeArray finds the opening bracket by reference comparison.
	/// </summary>
	[DebuggerDisplay("{Type}")]
	public sealed class SpecialKeyword : IEquatable<SpecialKeyword>
	{
		public static readonly SpecialKeyword BeginArray = new SpecialKeyword(TokenType.BeginArray, "[");
		public static readonly SpecialKeyword EndArray = new SpecialKeyword(TokenType.EndArray, "]");

		private SpecialKeyword(TokenType type, string name)
		{
			this.Type = type;
			this.Name = name;
		}

		public TokenType Type { get; }

		public string Name { get; }

		public override string ToString() => this.Type.ToString();

		public override int GetHashCode() => HashCodes.Combine(this.Type.GetHashCode(), this.Name?.GetHashCode() ?? 0);

		public override bool Equals(object? obj) => obj is SpecialKeyword skw && Equals(skw);

		public bool Equals(SpecialKeyword? other) => other != null && other.Type == this.Type && other.Name == this.Name;
	}

	public enum KeywordType
	{
		Eof = -1,
		Null = 0,
		False = 1,
		True,
		Then,
		Else,
		End,
		Not,
		AnyValue,
		HasNoValue,
		EqualTo,
		NotEqualTo,
		GreaterThan,
		GreaterThanOrEqual,
		LessThan,
		LessThanOrEqual,
		AnyOf,
		NoneOf,
		And,
		Or,
		Xor,
		XorNot,
	}

	/// <summary>
	/// Maps each keyword spelling to its KeywordType, looked up directly from a span of the source
	/// text. Bracket tokens are handled by TokenType and never come through this table.
	/// </summary>
	internal static readonly CharStringTokenDictionary<(string Literal, KeywordType Keyword)> KnownKeywords = ComputeKnownKeywords();

	private static CharStringTokenDictionary<(string Literal, KeywordType Keyword)> ComputeKnownKeywords()
	{
		return new CharStringTokenDictionary<(string Literal, KeywordType Keyword)>(new [] {
			( "", KeywordType.Eof ),
			( "null", KeywordType.Null),
			( "false", KeywordType.False),
			( "true", KeywordType.True),
			( "THEN", KeywordType.Then),
			( "ELSE", KeywordType.Else),
			( "END", KeywordType.End),
			( "NOT", KeywordType.Not),
			( "NOTNULL", KeywordType.AnyValue),
			( "ISNULL", KeywordType.HasNoValue),
			( "EQ", KeywordType.EqualTo),
			( "NEQ", KeywordType.NotEqualTo),
			( "GT", KeywordType.GreaterThan),
			( "GTE", KeywordType.GreaterThanOrEqual),
			( "LT", KeywordType.LessThan),
			( "LTE", KeywordType.LessThanOrEqual),
			( "IN", KeywordType.AnyOf),
			( "NOTIN", KeywordType.NoneOf),
			( "AND", KeywordType.And),
			( "OR", KeywordType.Or),
			( "XOR", KeywordType.Xor),
		}, (k) => k.Literal);
	}

	/// <summary>
	/// The cursor starts on the opening quote, and the token includes both quotes. A string with no
	/// unescaped closing quote before the end of the input throws FormatException.
	/// </summary>
	private static Token ParseStringLiteral(ReadOnlySpan<char> expression, ref int cursor)
	{

		bool escape = false;
		int start = cursor;
		++cursor;

		while (cursor < expression.Length)
		{
			char c = expression[cursor];
			switch (c)
			{
				// A quote ends the literal unless the previous character was an unpaired
				// backslash. In 'it\'s', for example, the middle quote is taken as content.
				case '\'':
				{
					if (!escape)
					{
						++cursor;
						int count = (cursor - start);
						return new Token(TokenType.String, start, count);
					}
					escape = false;
					++cursor;
					break;
				}
				// Toggling lets "\\" count as a pair, so a quote after two backslashes still
				// closes the string.
				case '\\':
				{ // '\'' is the only escape, because we reserve the quote for string literals
					escape = !escape;
					++cursor;
					break;
				}
				default:
				{
					escape = false;
					++cursor;
					break;
				}
			}
		}

		throw new FormatException($"Invalid condition expression at offset {start - 1}: truncated string literal.");
	}

	/// <summary>
	/// Consumes digits, signs, '.' and 'E' in any order until any other character. The text is
	/// handed unchecked to JsonNumber.Return, so "1.5E+3" is read as one token.
	/// </summary>
	private static Token ParseNumberLiteral(ReadOnlySpan<char> expression, ref int cursor)
	{
		int start = cursor;
		while (cursor < expression.Length)
		{
			char c = expression[cursor];
			// can accept +NNN/-NNN/NNN.NNN/NNNENNN
			if (!(char.IsDigit(c) || c == '+' || c == '-' || c == '.' || c == 'E'))
			{
				break;
			}

			++cursor;
		}

		int count = cursor - start;
		return new Token(TokenType.Number, start, count);
	}

	/// <summary>
	/// Only space, tab, CR and LF end an identifier or keyword.
	/// </summary>
	private static int FindNextWhitespace(ReadOnlySpan<char> expression)
	{
		return expression.IndexOfAny(new []{ ' ', '\t', '\r', '\n' });
	}

	/// <summary>
	/// Takes everything from '@' up to the next whitespace or the end of the input, so a ']'
	/// written directly after the name becomes part of the name.
	/// </summary>
	private static Token ParseIdentifierLiteral(ReadOnlySpan<char> expression, ref int cursor)
	{
		int start = cursor;
		if (cursor >= expression.Length)
		{
			throw new FormatException($"Invalid condition expression: incomplete identifier literal '{'/'}'");
		}
		int pos = FindNextWhitespace(expression.Slice(cursor));
		int count;
		if (pos < 0)
		{
			cursor = expression.Length;
			count = expression.Length - start;
		}
		else
		{
			cursor += pos;
			count = pos;
		}

		return new Token(TokenType.Identifier, start, count);
	}

	/// <summary>
	/// Like an identifier, a keyword runs to the next whitespace. The whole run must match a table
	/// entry, so "EQ]" is looked up as a single keyword.
	/// </summary>
	private static Token ParseKeywordLiteral(ReadOnlySpan<char> expression, ref int cursor)
	{
		int start = cursor;
		int pos = FindNextWhitespace(expression.Slice(cursor));
		int count;
		if (pos < 0)
		{
			cursor = expression.Length;
			count = expression.Length - start;
		}
		else
		{
			cursor += pos;
			count = pos;
		}

		return new Token(TokenType.Keyword, start, count);
	}

	#endregion

	public static Condition Parse(string expr)
	{
		return Parse(new ReadOnlySpan<char>(expr.ToCharArray()));
	}

	public static Condition Parse(ReadOnlySpan<char> expression)
	{
		Stack<object> stack = new Stack<object>();

		int pos = 0;
		while (pos < expression.Length)
		{
			if (!TryReadNextToken(expression, ref pos, out var token))
			{
				break;
			}
			Execute(stack, token, token.GetLiteral(expression));
		}

		// Empty or whitespace-only input yields the constant True.
		if (stack.Count == 0)
		{
			return ConstantCondition.True;
		}

		// Leftover entries mean some operand was never consumed by an operator, as in "1 2".
		if (stack.Count > 1)
		{
			throw new FormatException("Invalid condition expression: must evaluate to a single condition.");
		}

		return PopCondition(stack);
	}

	/// <summary>
	/// Public, so a caller can drive the stack one token at a time with TryReadNextToken.
	/// </summary>
	public static void Execute(Stack<object> stack, Token token, ReadOnlySpan<char> literal)
	{
		switch (token.Type)
		{
			case TokenType.String:
			{
				// Only the surrounding quotes are removed. Backslashes are left in the stored
				// text.
				string str = literal.ToString().Substring(1, literal.Length - 2);
				stack.Push(Serialization.Json.JsonString.Return(str));
				break;
			}
			case TokenType.Number:
			{
				stack.Push(Serialization.Json.JsonNumber.Return(literal.ToString()));
				break;
			}
			case TokenType.Identifier:
			{
				// Drops the leading '@', so "@Duplex" refers to the setting "Duplex".
				stack.Push(new SettingCondition(literal.Slice(1).ToString()));
				break;
			}
			case TokenType.BeginArray:
			{
				stack.Push(SpecialKeyword.BeginArray);
				break;
			}
			case TokenType.EndArray:
			{
				// The finished array is pushed as a ConstantCondition rather than a raw JSON
				// value.
				stack.Push(new ConstantCondition(ConsumeArray(stack)));
				break;
			}
			case TokenType.Keyword:
			{
				if (!KnownKeywords.TryGetValue(in literal, out var kw))
				{
					throw new FormatException($"Invalid condition expression: unsupported keyword '{literal.ToString()}'.");
				}

				EvaluateKeyword(stack, kw.Keyword, kw.Literal);
				break;
			}
			default:
			{
				throw new InvalidOperationException($"Unsupported token {token}: `{literal.ToString()}`");
			}
		}
	}

	/// <summary>
	/// Raw JSON literals become constant conditions here, so operators always receive Condition
	/// operands. A stray array marker throws.
	/// </summary>
	private static Condition PopCondition(Stack<object> stack)
	{
		// the stack is empty !?
		if (stack.Count == 0)
		{
			throw new FormatException($"Invalid condition expression: stack is empty.");
		}

		var pop = stack.Pop();

		// found condition on the stack, return it as is
		if (pop is Condition condition)
		{
			return condition;
		}

		// found literal on the stack, try to transform it to a condition
		if (pop is Serialization.Json.JsonValue literal)
		{
			return Condition.Constant(literal);
		}

		throw new FormatException($"Invalid condition expression: cannot convert stack entry '{pop}' into a condition.");
	}

	/// <summary>
	/// Pops elements until the BeginArray marker. They come out last-first into a pooled buffer and
	/// are reversed before copying. For "[ 'A4' 'A3' ]" the buffer holds A3, A4, and the array
	/// becomes [A4, A3]. Any entry that is not a JsonValue throws.
	/// </summary>
	private static Serialization.Json.JsonArray ConsumeArray(Stack<object> stack)
	{
		var rented = Array.Empty<Serialization.Json.JsonValue>();
		var pool = ArrayPool<Serialization.Json.JsonValue>.Shared;
		int pos = 0;
		while (stack.Count > 0)
		{
			var pop = stack.Pop();
			if (pop == SpecialKeyword.BeginArray)
			{
				// The pool may hand out a larger array than requested, so only the first pos slots
				// are used.
				var tmp = rented.AsSpan(0, pos);
				tmp.Reverse();
				var arr = Serialization.Json.JsonArray.CopyFrom(tmp);
				pool.Return(rented, clearArray: true);
				return arr;
			}

			if (!(pop is Serialization.Json.JsonValue c))
			{
				throw new FormatException("Invalid condition expression: arrays can only contain literals: " + pop);
			}

			if (pos >= rented.Length)
			{
				// Capacity starts at 4 and then doubles (8, 16, …). The old buffer's contents are
				// copied and it is returned cleared.
				var tmp = pool.Rent(Math.Max(rented.Length * 2, 4));
				rented.AsSpan().CopyTo(tmp);
				pool.Return(rented, clearArray: true);
				rented = tmp;
			}

			rented[pos++] = c;
		}

		throw new FormatException($"Invalid condition expression: extra ']' without corresponding '['.");
	}

	/// <summary>
	/// Literal keywords push JSON values. Operator keywords turn stack entries into condition
	/// nodes.
	/// </summary>
	static void EvaluateKeyword(Stack<object> stack, KeywordType keyword, string literal)
	{
		switch (keyword)
		{
			// null - null
			case KeywordType.Null:
			{
				stack.Push(Serialization.Json.JsonNull.Null);
				break;
			}
			// true - true
			case KeywordType.True:
			{
				stack.Push(Serialization.Json.JsonBoolean.True);
				break;
			}
			// false - false
			case KeywordType.False:
			{
				stack.Push(Serialization.Json.JsonBoolean.False);
				break;
			}
			// x NOTNULL - true if x is not null and not empty
			case KeywordType.AnyValue:
			{
				EvaluateUnaryCondition(stack, ConditionType.AnyValue);
				break;
			}
			// x ISNULL - true if x is null or empty
			case KeywordType.HasNoValue:
			{
				EvaluateUnaryCondition(stack, ConditionType.HasNoValue);
				break;
			}
			// x NOT - logical negation of x
			case KeywordType.Not:
			{
				EvaluateUnaryCondition(stack, ConditionType.Not);
				break;
			}
			// x EQ y - true if x == y
			case KeywordType.EqualTo:
			{
				EvaluateBinaryCondition(stack, ConditionType.EqualTo);
				break;
			}
			// x NEQ y - true if x != y
			case KeywordType.NotEqualTo:
			{
				EvaluateBinaryCondition(stack, ConditionType.Different);
				break;
			}
			// x GT y - true if x &gt; y
			case KeywordType.GreaterThan:
			{
				EvaluateBinaryCondition(stack, ConditionType.GreaterThan);
				break;
			}
			// x GTE y - true if x &gt;= y
			case KeywordType.GreaterThanOrEqual:
			{
				EvaluateBinaryCondition(stack, ConditionType.GreaterThanOrEqual);
				break;
			}
			// x LT y - true if x &lt; y
			case KeywordType.LessThan:
			{
				EvaluateBinaryCondition(stack, ConditionType.LessThan);
				break;
			}
			// x LTE y - true if x &lt;= y
			case KeywordType.LessThanOrEqual:
			{
				EvaluateBinaryCondition(stack, ConditionType.LessThanOrEqual);
				break;
			}
			// x IN y - true if x matches any of y's members
			case KeywordType.AnyOf:
			{
				EvaluateBinaryCondition(stack, ConditionType.AnyOf);
				break;
			}
			// x NOTIN y - true if x does not match any of y's members
			case KeywordType.NoneOf:
			{
				EvaluateBinaryCondition(stack, ConditionType.NoneOf);
				break;
			}
			// x AND y - logical conjunction of x with y
			case KeywordType.And:
			{
				EvaluateBinaryCondition(stack, ConditionType.And);
				break;
			}
			// x OR y - logical disjunction/inclusive disjunction of x with y
			case KeywordType.Or:
			{
				EvaluateBinaryCondition(stack, ConditionType.Or);
				break;
			}
			// x XOR y - logical difference of x with y
			case KeywordType.Xor:
			{
				EvaluateBinaryCondition(stack, ConditionType.Xor);
				break;
			}
			// Keywords that are in the table but have no case above, such as the empty Eof entry,
			// end up here.
			default:
			{
				// unknown keyword ?
				throw new FormatException("Invalid condition expression: Unknown keyword '" + literal + "'");
			}
		}
	}

	/// <summary>
	/// The count check gives an operator-specific message before PopCondition runs its own
	/// empty-stack check.
	/// </summary>
	private static void EvaluateUnaryCondition(Stack<object> stack, ConditionType type)
	{
		if (stack.Count < 1)
		{
			throw new FormatException($"Invalid condition expression: unary operator '{type}' requires at least 1 element on the stack.");
		}

		var o = PopCondition(stack);
		stack.Push(new UnaryCondition(type, o));
	}

	private static void EvaluateBinaryCondition(Stack<object> stack, ConditionType type)
	{
		if (stack.Count < 2)
		{
			throw new FormatException($"Invalid condition expression: binary operator '{type}' requires at least 2 elements on the stack.");
		}

		// Right is popped first because it was pushed last, so "a b GT" means a > b.
		Condition right = PopCondition(stack);
		Condition left = PopCondition(stack);

		stack.Push(new BinaryCondition(type, left, right));
	}

	public static bool TryReadNextToken(string expr, ref int cursor, out Token token)
	{
		return TryReadNextToken(new ReadOnlySpan<char>(expr.ToCharArray()), ref cursor, out token);
	}

	/// <summary>
	/// Returns false only when nothing but whitespace remains. Otherwise the first non-space
	/// character decides the token kind, and the cursor ends just past the token.
	/// </summary>
	public static bool TryReadNextToken(ReadOnlySpan<char> expression, ref int cursor, out Token token)
	{

		if (cursor >= expression.Length)
		{
			token = default;
			return false;
		}

		// skip whitespace
		var c = expression[cursor];
		while (char.IsWhiteSpace(c))
		{
			++cursor;
			if (cursor >= expression.Length)
			{
				token = default;
				return false;
			}
			c = expression[cursor];
		}


		switch (c)
		{
			// '[' => Array Begin
			case '[':
			{
				++cursor;
				token = new Token(TokenType.BeginArray, cursor - 1, 1);
				return true;
			}

			// ']' => Array End
			case ']':
			{
				++cursor;
				token = new Token(TokenType.EndArray, cursor - 1, 1);
				return true;
			}

			// "'" => String Literal
			case '\'':
			{
				token = ParseStringLiteral(expression, ref cursor);
				return true;
			}

			// '@' => Identifier Literal
			case '@':
			{
				token = ParseIdentifierLiteral(expression, ref cursor);
				return true;
			}

			default:
			{
				// A leading digit or sign selects a number. Every other unmatched character starts
				// a keyword.
				if (char.IsNumber(c) || c == '-' || c == '+')
				{
					token = ParseNumberLiteral(expression, ref cursor);
					return true;
				}
				else
				{
					token = ParseKeywordLiteral(expression, ref cursor);
					return true;
				}
			}
		}

	}
}
