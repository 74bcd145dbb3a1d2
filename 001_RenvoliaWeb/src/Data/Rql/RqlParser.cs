/*
 * Turns query text into System.Linq.Expressions trees whose constants are Literal, Property and
 * Parameter values and whose calls point at the marker methods on Functions. Lexer hands out one
 * token at a time, and Grammar reads those tokens by recursive descent, so each Read method leaves
 * the lexer on the token after the part it consumed. ParseQuery splits top-level clauses on '&',
 * files each call into a Query by method name, and folds all filters into one Where.
 * ParseQueryString builds the same Query from '$'-prefixed keys. The throwing operator overloads
 * on the structs let the expression factory give comparison nodes a bool type, and
 * LinqQueryVisitor rewrites a Where tree into an Enumerable.Where call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Data.Rql
{

	public static partial class RqlParser
	{

		#region Linq Integration...

		/// <summary>
		/// Holds one parsed query, with each clause stored by role as a call to a Functions marker.
		/// Expression keeps the raw text that ParseQuery was given.
		/// </summary>
		public sealed class Query
		{

			public string Expression { get; set; }

			public MethodCallExpression Select { get; set; }
			public MethodCallExpression Values { get; set; }

			public MethodCallExpression Aggregate { get; set; }
			public MethodCallExpression Where { get; set; }

			public MethodCallExpression Sort { get; set; }
			public MethodCallExpression Limit { get; set; }

			/// <summary>
			/// Of the stored clauses, this body reads Limit. Skip runs before Take, so
			/// "limit(10,20)" yields items 20 to 29 of the source. A null source throws
			/// ArgumentNullException before anything else runs.
			/// </summary>
			public IEnumerable<object> Execute(IEnumerable<object> source)
			{
				if (source == null) throw new ArgumentNullException("source");

				var result = source;

				// Limiting...
				if (this.Limit != null)
				{
					// Argument order follows Functions.Limit(count, start, maxCount): index 0 is
					// the count and index 1 is the start.
					var literalCount = GetLiteralValue(Limit.Arguments[0]);
					var literalSkip = GetLiteralValue(Limit.Arguments[1]);

					// When no start was given, ReadLimit supplies ZeroLiteral, which has a value,
					// so Skip(0) runs and leaves the sequence unchanged.
					if (literalSkip.HasValue) result = result.Skip(literalSkip.ToInt32());
					if (literalCount.HasValue) result = result.Take(literalCount.ToInt32());
				}

				return result;
			}

			/// <summary>
			/// Accepts a ConstantExpression typed Literal or Literal?, and a null Literal? becomes
			/// Literal.Null. Any other node throws InvalidOperationException, including a Parameter
			/// constant from "{n}".
			/// </summary>
			public Literal GetLiteralValue(Expression expr)
			{
				// left should be an instance of Literal
				var constExp = expr as ConstantExpression;
				if (constExp != null)
				{
					if (constExp.Type == typeof(Literal))
						return (Literal)constExp.Value;

					if (constExp.Type == typeof(Literal?))
					{
						Literal? val = (Literal?)constExp.Value;
						return !val.HasValue ? Literal.Null : val.Value;
					}
				}

				throw new InvalidOperationException("Expected Literal ConstantExpression");
			}

			/// <summary>
			/// Returns an empty string when no source text was kept, as with a Query built by
			/// ParseQueryString.
			/// </summary>
			public override string ToString()
			{
				return this.Expression == null ? String.Empty : this.Expression.ToString();
			}
		}


		/// <summary>
		/// Rewrites a parsed tree into LINQ-to-objects calls over the element type passed to the
		/// constructor. Any call whose method is not a static Functions marker is rejected.
		/// </summary>
		internal class LinqQueryVisitor : ExpressionVisitor
		{
			private Type m_type;
			private ParameterExpression m_source;
			private Func<ParameterExpression, string, Expression> m_fieldAccessor;

			/// <summary>
			/// Lambda parameter for the element being filtered. The Where branch sets it before
			/// visiting the body, because VisitConstant reads it for every Property constant.
			/// </summary>
			private ParameterExpression m_instance;

			public LinqQueryVisitor(Type type, Func<ParameterExpression, string, Expression> fieldAccessor)
			{
				m_type = type;
				// For element type Order this is an IEnumerable<Order> parameter named "source".
				// The generated calls take it as their first argument, and Source exposes it so a
				// caller can build the outer lambda.
				m_source = Expression.Parameter(typeof(IEnumerable<>).MakeGenericType(new Type[]{ type }), "source");
				m_fieldAccessor = fieldAccessor;
			}

			public ParameterExpression Source
			{
				get { return m_source; }
			}

			/// <summary>
			/// A Literal becomes a plain constant of its own CLR type: "42" becomes Constant(42,
			/// typeof(int)), and null becomes a null constant of type object. A Property becomes
			/// whatever the accessor builds from m_instance and the name. Parameter constants and
			/// any other constants throw.
			/// </summary>
			protected override Expression VisitConstant(ConstantExpression node)
			{
				if (node.Type == typeof(Literal))
				{
					var lit = (Literal) node.Value;
					return Expression.Constant(lit.Value, lit.Type);
				}
				else if (node.Type == typeof(Property))
				{
					var lit = (Property) node.Value;
					return m_fieldAccessor(m_instance, lit.Name);
				}
				throw new InvalidOperationException("Only constants of type Literal or Property are allowed");
			}

			protected override Expression VisitMethodCall(MethodCallExpression node)
			{
				if (node.Object != null || node.Method.DeclaringType != typeof(Functions))
				{
					throw new InvalidOperationException("Only static methods calls on RqlParser.Functions are allowed");
				}
				switch (node.Method.Name)
				{
					case "Where":
					{
						// The body is visited with parm already in m_instance and then wrapped as
						// instance => body. The result is Enumerable.Where<T>(source, lambda).
						var parm = Expression.Parameter(m_type, "instance");
						m_instance = parm;
						var lambda = Expression.Lambda(Visit(node.Arguments[0]), parm);
						// Enumerable offers two public static Where overloads. Func<T,bool> has
						// two generic arguments and the indexed Func<T,int,bool> has three, so
						// this test picks the plain predicate form.
						MethodInfo method = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(m => m.Name == "Where" && m.GetParameters()[1].ParameterType.GetGenericArguments().Length == 2).MakeGenericMethod(m_type);
						return Expression.Call(
							null,
							method,
							new Expression[] { m_source, lambda }
						);
					}
					case "Select":
					{
						var parm = Expression.Parameter(m_type, "instance");
						m_instance = parm;
						Visit(node.Arguments);
						var spec = null as LambdaExpression;
						MethodInfo method = typeof(Queryable).GetMethod("Select", BindingFlags.Static | BindingFlags.Public);
						return Expression.Call(
							null,
							method,
							new Expression[] { m_source, spec }
						);
					}
				}

				throw new InvalidOperationException("Unsupported method call");
			}
		}



		#endregion

		#region Parser...

		/// <summary>
		/// Returns null for "" and for text that is only whitespace, because no token is read and
		/// query is never created. Clauses must be joined by '&amp;'. Any other token after a
		/// clause raises SyntaxError, so "a=1)" fails on the ')' and "a=1|b=2" fails on the '|'.
		/// Alternatives have to sit inside one clause, such as "or(a=1,b=2)" or "where(a=1|b=2)".
		/// </summary>
		public static Query ParseQuery(string expr)
		{
			Contract.NotNull(expr, "expr");
			if (expr.Length == 0) return null;

			var lexer = new Lexer(expr, 0, expr.Length);
			Query query = null;
			var where = new List<Expression>();

			do
			{
				if (!lexer.NextToken()) break;

				if (query == null)
				{
					query = new Query();
					query.Expression = expr;
				}

				int start = lexer.Start;
				// The clause start is kept so that the error messages below point at the clause
				// that failed, not at where the lexer stopped.
				var expression = Grammar.ReadSingleExpression(lexer, topLevel: true);
				if (expression == null) break;

				// merge
				var call = expression as MethodCallExpression;
				// Calls are filed by their Functions method name. A later Select, Values,
				// Aggregate, Limit or Sort replaces an earlier one of the same kind. Where, In and
				// Out are collected for merging. Distinct, Contains, Any, Count and other names
				// reach the default case and throw.
				if (call != null)
				{
					switch (call.Method.Name)
					{
						case "Select":
							query.Select = call;
							break;
						case "Values":
							query.Values = call;
							break;
						case "Aggregate":
							query.Aggregate = call;
							break;
						case "Where":
							where.Add(call);
							break;
						case "Limit":
							query.Limit = call;
							break;
						case "Sort":
							query.Sort = call;
							break;
						case "In":
						case "Out":
							where.Add(call);
							break;
						default:
							throw new FormatException(String.Format("Unsupported method call '{0}' at {1}", call.Method.Name, start));
					}
				}
				else if (expression.Type == typeof(bool))
				{
					where.Add(expression);
				}
				else
				{
					// A bare keyword such as "active" is a Property constant, not a bool, so it
					// ends up here. "!active" or "active=true" is accepted as a filter instead.
					throw new FormatException(String.Format("Unsupported expression at {0}", start));
				}

			} while(lexer.Current == Token.And);

			if (query == null) return null;


			// A token other than end of input, such as a ')' or '|' the loop stopped on, means the
			// text was not fully consumed.
			if (lexer.Current != Token.Eof) throw SyntaxError(lexer);

			// Runs after the whole text is read, so filters scattered among other clauses are
			// still combined into one Where.
			query.Where = MergeWhereClauses(where);
			return query;
		}

		/// <summary>
		/// Folds filters from right to left into nested AndAlso: [a, b, c] becomes AndAlso(a,
		/// AndAlso(b, c)), which is then wrapped in one Functions.Where call. A single clause goes
		/// straight to MakeWhereClauseFromCondition, and an empty list gives null.
		/// </summary>
		private static MethodCallExpression MergeWhereClauses(List<Expression> clauses)
		{
			int n = clauses.Count;
			if (n == 0)  return null;
			if (n == 1)  return MakeWhereClauseFromCondition(clauses[0]);

			// merge all the clauses using AndAlso

			var clause = Grammar.MakeBinary(ExpressionType.AndAlso, ExtractConditionFromWhereClause(clauses[n - 2]), ExtractConditionFromWhereClause(clauses[n - 1]));
			for (int p = n - 3; p >= 0; p--)
			{
				clause = Grammar.MakeBinary(ExpressionType.AndAlso, ExtractConditionFromWhereClause(clauses[p]), clause);
			}

			return MakeWhereClauseFromCondition(clause);
		}

		/// <summary>
		/// Unpacks Where(cond) to cond, so merging never nests one Where inside another. In and Out
		/// calls and comparisons are already bool and are returned as they are.
		/// </summary>
		private static Expression ExtractConditionFromWhereClause(Expression expr)
		{
			var call = expr as MethodCallExpression;
			if (call != null && call.Method.Name == "Where")
			{ // unpack!
				if (call.Method.Name != "Where") throw new ArgumentException("Expression is not a valid Where clause", "expr");
				return call.Arguments[0];
			}

			// check that the expr is is a boolean
			if (expr.Type != typeof(bool)) throw new ArgumentException("Expression is not a valid boolean ccondition", "expr");
			return expr;
		}

		/// <summary>
		/// Reuses an existing Where call. Any other bool expression is wrapped, so "a=1" becomes
		/// Where(a == 1). Non-bool input throws ArgumentException.
		/// </summary>
		private static MethodCallExpression MakeWhereClauseFromCondition(Expression expr)
		{
			var call = expr as MethodCallExpression;
			if (call != null && call.Method.Name == "Where") return call;

			// check that the expr is is a boolean
			if (expr.Type != typeof(bool)) throw new ArgumentException("Expression is not a valid boolean expression", "expr");
			return Grammar.MakeMethodCall("Where", expr);
		}

		/// <summary>
		/// Builds a message from the token name, the token's Start offset (which includes any
		/// whitespace skipped before the token), and up to 20 characters of source from that
		/// offset.
		/// </summary>
		private static Exception SyntaxError(Lexer lexer)
		{
			return new FormatException(String.Format("Unexpected {0} token at {1}: \"{2}\"", lexer.Current.ToString(), lexer.Start, lexer.Snippet()));
		}

		/// <summary>
		/// Wraps the text as a call, so ("limit", "10,20") parses "limit(10,20)". The direct cast
		/// throws InvalidCastException if the parsed result is not a method call.
		/// </summary>
		public static MethodCallExpression ParseKeyword(string keyword, string expr)
		{
			return (MethodCallExpression) ParseExpression(keyword + "(" + expr + ")");
		}

		/// <summary>
		/// Reads with ReadExpression, so '&amp;' and '|' combine into AndAlso and OrElse inside the
		/// result instead of splitting clauses as in ParseQuery. Empty or whitespace-only text
		/// returns null. A first character the lexer cannot start a token with, such as '#', raises
		/// SyntaxError.
		/// </summary>
		public static Expression ParseExpression(string expr)
		{
			Contract.NotNull(expr, "expr");
			if (expr.Length == 0) return null;

			var lexer = new Lexer(expr, 0, expr.Length);
			if (!lexer.NextToken())
			{
				if (lexer.Current != Token.Eof) throw SyntaxError(lexer);
				return null;
			}

			return Grammar.ReadExpression(lexer);
		}

		#endregion

		/// <summary>
		/// Maps '$'-prefixed keys to clauses, so "$sort=-name" parses "sort(-name)". Other keys are
		/// passed over, and null keys, which AllKeys can hold for value-only entries, are skipped.
		/// The indexer joins repeated values with commas, so "$limit=10&amp;$limit=5" parses as
		/// "limit(10,5)". Where is stored as parsed rather than merged.
		/// </summary>
		public static Query ParseQueryString(NameValueCollection queryString)
		{
			Contract.NotNull(queryString, "queryString");

			var query = new Query();

			foreach(var key in queryString.AllKeys)
			{
				var value = queryString[key];

				if (key != null && key[0] == '$')
				{
					switch (key)
					{
						case "$select":
							query.Select = ParseKeyword("select", value);
							break;
						case "$values":
							query.Values = ParseKeyword("values", value);
							break;
						case "$aggregate":
							query.Aggregate = ParseKeyword("aggregate", value);
							break;
						case "$where":
							query.Where = ParseKeyword("where", value);
							break;
						case "$limit":
							query.Limit = ParseKeyword("limit", value);
							break;
						case "$sort":
							query.Sort = ParseKeyword("sort", value);
							break;
					}
				}
			}

			return query;
		}

		#region Grammar...

		/// <summary>
		/// Current, Value and Start describe the token last read by NextToken and are overwritten
		/// by the next call, so grammar code reads Value before advancing. Value holds text only
		/// for keywords, numbers, strings (without quotes) and parameters (without braces).
		/// </summary>
		[DebuggerDisplay("Start={m_startIndex}, Current={m_token}, Value={m_buffer.Length>0?m_buffer.ToString():null}")]
		public sealed class Lexer
		{
			private string m_source;
			private int m_cursor;
			private int m_end;
			/// <summary>
			/// Set before whitespace is skipped. In "a = 1" the '=' token therefore has Start 1,
			/// which is the space in front of it.
			/// </summary>
			private int m_startIndex;
			private Token m_token;
			private StringBuilder m_buffer = new StringBuilder();

			public int Start { get { return m_startIndex; } }

			public Token Current { get { return m_token; } }

			public string Value { get { return m_buffer.ToString(); } }

			public Lexer(string source, int offset, int count)
			{
				m_source = source;
				m_cursor = offset;
				m_startIndex = offset;
				m_end = offset + count;
			}

			/// <summary>
			/// Looks ahead without consuming. It yields '\0' past the end, so a trailing '&gt;'
			/// becomes GreaterThan instead of reading out of range.
			/// </summary>
			private char PeekNext()
			{
				return m_cursor >= m_end ? '\0' : m_source[m_cursor];
			}

			/// <summary>
			/// Returns false at end of input, on an Invalid token, and when a string, parameter or
			/// number reader returns false. The Grammar methods ignore the return value and go by
			/// Current.
			/// </summary>
			public bool NextToken()
			{
				m_startIndex = m_cursor;
				if (m_buffer.Length > 0) m_buffer.Clear();

				// Both this check and the one inside the loop leave Current as Eof, so trailing
				// whitespace ends the input the same way as no whitespace.
				if (m_cursor >= m_end)
				{
					m_token = Token.Eof;
					return false;
				}

				char c = m_source[m_cursor++];

				while (Char.IsWhiteSpace(c))
				{
					if (m_cursor >= m_end)
					{
						m_token = Token.Eof;
						return false;
					}
					c = m_source[m_cursor++];
				}

				switch(c)
				{
					case '(':
						{ m_token = Token.OpenParens;  return true; }
					case ')':
						{ m_token = Token.CloseParens; return true; }
					case ',':
						{ m_token = Token.Comma; return true; }
					case '\'':
						{ m_token = Token.StringLiteral; return ReadStringLiteral(); }
					case '+':
						{ m_token = Token.Plus; return true; }
					case '-':
						{ m_token = Token.Minus; return true; }
					case '&':
						{ m_token = Token.And; return true; }
					case '|':
						{ m_token = Token.Or; return true; }
					case '=':
						{ m_token = Token.Equal; return true; }
					case '>':
					{
						if (PeekNext() == '=')
						{
							m_token = Token.GreaterThanOrEqual;
							m_cursor++;
						}
						else
						{
							m_token = Token.GreaterThan;
						}
						return true;
					}

					case '<':
					{
						if (PeekNext() == '=')
						{
							m_token = Token.LessThanOrEqual;
							m_cursor++;
						}
						else
						{
							m_token = Token.LessThan;
						}
						return true;
					}
					case '!':
					{
						if (PeekNext() == '=')
						{
							m_token = Token.NotEqual;
							m_cursor++;
						}
						else
						{
							m_token = Token.Not;
						}
						return true;
					}
					// '?' counts only as the start of "?=". On its own it is Invalid.
					case '?':
					{
						if (PeekNext() == '=')
						{
							m_token = Token.EqualNullable;
							m_cursor++;
							return true;
						}
						m_token = Token.Invalid;
						return false;
					}
					// "{limit}" becomes a Parameter token with Value "limit". The braces are not
					// stored.
					case '{':
					{ // keyword parameter
						m_token = Token.Parameter;
						return ReadParameter();
					}
					default:
					{
						// A number can only start with a digit. '+' and '-' are always lexed as
						// their own tokens, so a number here never carries a sign.
						if (IsValidDigit(c))
						{
							m_token = Token.NumberLiteral;
							m_buffer.Append(c);
							return ReadNumberLiteral();
						}

						if (IsValidKeywordFirstChar(c))
						{
							m_token = Token.Keyword;
							m_buffer.Append(c);
							return ReadKeyword();
						}

						m_token = Token.Invalid;
						return false;
					}
				}
			}

			/// <summary>
			/// Consumes a token only when it matches. On a mismatch Current and the cursor stay
			/// put, so the caller's error can report Start.
			/// </summary>
			public bool Expect(Token token)
			{
				if (m_token != token) return false;
				NextToken();
				return true;
			}

			internal static bool IsValidKeywordFirstChar(char c)
			{
				return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
			}

			/// <summary>
			/// '.' and '/' are allowed after the first character, so "address.city" or "a/b" are
			/// read as one keyword and later become one Property name.
			/// </summary>
			internal static bool IsValidKeywordChar(char c)
			{
				return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '/';
			}

			internal static bool IsValidDigit(char c)
			{
				return (c >= '0' && c <= '9');
			}

			private bool ReadKeyword()
			{
				while (m_cursor < m_end)
				{
					char c = m_source[m_cursor];
					if (!IsValidKeywordChar(c)) break;

					m_buffer.Append(c);
					m_cursor++;
				}

				return true;
			}

			/// <summary>
			/// Reads up to the closing '}', which is consumed but not stored. Any other character
			/// that is not a keyword character, or the end of input, returns false with the partial
			/// name left in Value. "{}" gives an empty name.
			/// </summary>
			private bool ReadParameter()
			{
				while (m_cursor < m_end)
				{
					char c = m_source[m_cursor];
					if (c == '}')
					{
						m_cursor++;
						return true;
					}
					if (!IsValidKeywordChar(c))
					{
						return false;
					}

					m_buffer.Append(c);
					m_cursor++;
				}

				return false;
			}


			/// <summary>
			/// NextToken has already consumed the opening quote. A backslash makes the next
			/// character literal, so 'it\'s' gives it's and '\n' gives n. Reaching the end before
			/// the closing quote returns false.
			/// </summary>
			private bool ReadStringLiteral()
			{
				while (m_cursor < m_end)
				{
					char c = m_source[m_cursor++];
					if (c == '\'') return true;

					// escaping?
					if (c == '\\')
					{
						if (m_cursor >= m_end) return false;
						c = m_source[m_cursor++];
					}

					m_buffer.Append(c);
				}

				return false;
			}

			/// <summary>
			/// Stops before ')' or ',' and leaves them for the next token. Digits and '.' are
			/// appended, so "1.2.3" gets past the lexer and only fails later in double.Parse. Any
			/// other character returns false with the cursor left on it, so in "a=5&amp;b=1" the
			/// '&amp;' is still read as And by the next NextToken.
			/// </summary>
			private bool ReadNumberLiteral()
			{
				while (m_cursor < m_end)
				{
					char c = m_source[m_cursor];
					if (c == ')' || c == ',') break;

					if ((c >= '0' && c <= '9') || c == '.')
					{
						m_buffer.Append(c);
						m_cursor++;
					}
					else
					{
						return false;
					}
				}

				return true;
			}

			/// <summary>
			/// Takes up to 20 characters from the given offset, or from Start by default. With only
			/// 7 characters left, count is 7, so the Substring stays in range.
			/// </summary>
			public string Snippet(int? start =null)
			{
				var s = start ?? m_startIndex;
				int count = Math.Min(20, m_end - s);
				return m_source.Substring(s, count);
			}

		}

		/// <summary>
		/// Each Read method for a function form expects Current on the '(' because
		/// ReadSingleExpression has already consumed the keyword.
		/// </summary>
		public static class Grammar
		{

			/// <summary>
			/// Shared constants that the coercion and the defaults reuse, so identical literals are
			/// not rebuilt on every parse.
			/// </summary>
			internal static readonly ConstantExpression NullLiteral = MakeLiteral(Literal.Null);
			internal static readonly ConstantExpression TrueLiteral = MakeLiteral(Literal.True);
			internal static readonly ConstantExpression FalseLiteral = MakeLiteral(Literal.False);
			internal static readonly ConstantExpression ZeroLiteral = MakeLiteral(Literal.Zero);

			/// <summary>
			/// Treats a bare property as a boolean: "active" becomes active == true. That node gets
			/// type bool through the Property-to-Literal == operator declared below, and other
			/// expressions pass through unchanged.
			/// </summary>
			internal static Expression CoercePropertyToBooleanExpression(Expression expr)
			{
				if (expr.Type == typeof(RqlParser.Property))
				{
					return Expression.MakeBinary(ExpressionType.Equal, expr, TrueLiteral);
				}
				return expr;
			}

			/// <summary>
			/// Expression.MakeBinary looks for a user-defined operator on non-primitive operands.
			/// For Property against Literal it finds the throwing operators on Property and types
			/// the node bool without calling them. AndAlso and OrElse need bool operands, which a
			/// bare Property does not give, hence the coercion.
			/// </summary>
			internal static BinaryExpression MakeBinary(ExpressionType type, Expression left, Expression right)
			{
				// transform properties to boolean "True"
				if (type == ExpressionType.AndAlso || type == ExpressionType.OrElse)
				{
					left = CoercePropertyToBooleanExpression(left);
					right = CoercePropertyToBooleanExpression(right);
				}

				return Expression.MakeBinary(type, left, right);
			}

			/// <summary>
			/// Nests from the right: "and(a,b,c)" becomes AndAlso(a, AndAlso(b, c)), and "eq(x,1)"
			/// becomes x == 1. Fewer than two arguments throws FormatException.
			/// </summary>
			internal static BinaryExpression ReadBinaryExpression(Lexer lexer, ExpressionType type)
			{
			
				int start = lexer.Start;
				var args = ReadArray(lexer);

				// expression should have at least two members
				int count = args.Count;
				if (count < 2) throw new FormatException(String.Format("Boolean expression must have at least two arguments at {0}", start));

				var expr = MakeBinary(type, args[count - 2], args[count - 1]);
				for (int i = count - 3; i >= 0; i--)
				{
					expr = MakeBinary(type, args[i], expr);
				}
				return expr;
			}

			/// <summary>
			/// The inner part is read with ReadExpression, so '&amp;' and '|' work inside it.
			/// "not(active)" becomes Not(active == true).
			/// </summary>
			internal static UnaryExpression ReadUnaryExpression(Lexer lexer, ExpressionType type)
			{
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException("Expected '(' at " + lexer.Start);
				var expr = ReadExpression(lexer);
				if (!lexer.Expect(Token.CloseParens)) throw new FormatException("Expected ')' at " + lexer.Start);

				if (type == ExpressionType.Not) expr = CoercePropertyToBooleanExpression(expr);

				return Expression.MakeUnary(type, expr, null);
			}

			/// <summary>
			/// Current must be '('. Elements are read one at a time with ReadSingleExpression and
			/// must be separated by commas. '&amp;' and '|' are not joined here, so
			/// "and(a=1|b=2,c)" stops on the '|' and fails the closing check.
			/// </summary>
			internal static List<Expression> ReadArray(Lexer lexer)
			{
				if (lexer.Current != Token.OpenParens) throw new FormatException(String.Format("Array must start with a '(' at {0}", lexer.Start));

				var args = new List<Expression>();
				do
				{
					lexer.NextToken();
					var arg = Grammar.ReadSingleExpression(lexer);
					args.Add(arg);
				} while (lexer.Current == Token.Comma);

				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Array must end with a ')' at {0}", lexer.Start));

				return args;
			}

			/// <summary>
			/// "sum()" gives a DefaultExpression of the requested type. "sum(amount)" gives the
			/// Property constant wrapped in Expression.Convert to Property?, which matches
			/// parameters such as Functions.Sum(Property?).
			/// </summary>
			internal static Expression ReadOptionalArgument(Lexer lexer, Type type)
			{
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException(String.Format("Expected '(' at {0}", lexer.Start));

				// Empty '()', which is allowed?
				if (lexer.Current == Token.CloseParens)
				{ 
					lexer.NextToken();
					return Expression.Default(type);
				}

				var arg = Grammar.ReadSingleExpression(lexer);

				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Expected ')' at {0}", lexer.Start));
				
				if (arg.Type != type)
				{
					arg = Expression.Convert(arg, type);
				}

				return arg;
			}

			internal static Expression ReadOptionalProperty(Lexer lexer)
			{
				int start = lexer.Start;
				// Reads the argument of sum, mean, min and max typed as Property?.
				var expr = ReadOptionalArgument(lexer, typeof(Property?));
				if (expr == null && expr.Type != typeof(Property?)) throw new FormatException(String.Format("Expected property argument at {0}", start));
				return expr;
			}

			/// <summary>
			/// Called with Current on '('. It steps past it and requires ')' right away, so
			/// "count()" passes and "count(x)" throws.
			/// </summary>
			internal static void ReadEmptyArguments(Lexer lexer)
			{
				lexer.NextToken();
				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Operator does not take any parameter at {0}", lexer.Start));
			}



			/// <summary>
			/// For "in(status,(1,2))" it reads status, then a comma, then the inner list through
			/// ReadArray, then the outer ')'. Expression.NewArrayInit throws ArgumentException if
			/// any list element is not typed Literal, such as a property name.
			/// </summary>
			internal static MethodCallExpression ReadInOrOut(Lexer lexer, string name)
			{
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException(String.Format("Expected '(' at {0}", lexer.Start));

				var left = Grammar.ReadSingleExpression(lexer);

				if (!lexer.Expect(Token.Comma)) throw new FormatException(String.Format("Expected ',' at {0}", lexer.Start));
				var args = ReadArray(lexer);

				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Expected ')' at {0}", lexer.Start));

				return Grammar.MakeMethodCall(name, left, Expression.NewArrayInit(typeof(Literal), args.ToArray()));
			}

			/// <summary>
			/// "contains(tags,'x')" becomes Contains(tags, 'x'). A bool second argument such as
			/// "contains(items,price&gt;10)" becomes Any, and for excludes it becomes None. The
			/// first argument must be a Property.
			/// </summary>
			internal static MethodCallExpression ReadContainsOrExcludes(Lexer lexer, string valueName, string exprName)
			{
				// 'contains(member, value)' or 'in(member, (v1, v2, v3))'
				int start = lexer.Start;
				var args = ReadArray(lexer);

				if (args.Count != 2) throw new FormatException(String.Format("Contains(property, value) operators takes two arguments at {0}", start));
				if (args[0].Type != typeof(Property)) throw new FormatException(String.Format("First argument of Contains() operator must be a property at {0}", start));

				if (args[1].Type == typeof(bool))
				{
					return Grammar.MakeMethodCall(exprName, args[0], args[1]);
				}
				else if (args[1].Type == typeof(Literal))
				{
					return Grammar.MakeMethodCall(valueName, args[0], args[1]);
				}
				else
				{
					throw new FormatException(String.Format("Second argument of Contains() operator must aither be a literal or an expression at {0}", start));
				}
			}

			/// <summary>
			/// "select(a,b)" becomes Select(new Property[] { a, b }). Expression.Call does not
			/// expand params arrays, so the array is built here. "true", "false" and "null" become
			/// literals and are rejected.
			/// </summary>
			internal static MethodCallExpression ReadSelectExpression(Lexer lexer)
			{
				// could be 'Select(prop)' or 'Select((prop))'
				int start = lexer.Start;
				var values = ReadArray(lexer);
				foreach (var value in values)
				{
					if (value.Type != typeof(Property)) throw new FormatException(String.Format("Select() operator can only reference property names at {0}", start));
				}
				return Grammar.MakeMethodCall("Select", Expression.NewArrayInit(typeof (Property), values.ToArray()));
			}

			/// <summary>
			/// Takes exactly one argument in parentheses, and it must be a property name.
			/// </summary>
			internal static MethodCallExpression ReadValuesExpression(Lexer lexer)
			{
				int start = lexer.Start;
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException(String.Format("Missing '(' at {0}", lexer.Start));
				var arg = Grammar.ReadSingleExpression(lexer);
				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Expecting ')' at {0}", lexer.Start));
				if (arg.Type != typeof(Property)) throw new FormatException(String.Format("Values() expression must reference a property at {0}", start));
				return Grammar.MakeMethodCall("Values", arg);
			}

			internal static MethodCallExpression ReadDistinct(Lexer lexer)
			{
				ReadEmptyArguments(lexer);
				return Grammar.MakeMethodCall("Distinct");
			}

			/// <summary>
			/// "limit(10)" becomes Limit(10, 0, 0). "limit(10,20)" sets count 10 and start 20, and
			/// a fourth argument throws. Argument types are checked by Expression.Call inside
			/// MakeMethodCall, which rejects anything not typed Literal, such as "{n}".
			/// </summary>
			internal static MethodCallExpression ReadLimit(Lexer lexer)
			{
				// could be 'Limt(count)' or 'Limit(count, start)' or 'Limit((count, start))'
				var args = ReadArray(lexer);
				if (args.Count == 0) throw new FormatException(String.Format("Limit() must have at least one argument at {0}", lexer.Start));
				if (args.Count > 3) throw new FormatException(String.Format("Limit(count,start,maxCount) cannot have more than 3 arguments at {0}", lexer.Start));
				var count = args[0];
				var start = args.Count > 1 ? args[1] : ZeroLiteral;
				var maxCount =args.Count > 2 ? args[2] : ZeroLiteral;
				return Grammar.MakeMethodCall("Limit", count, start, maxCount );
			}

			/// <summary>
			/// "sort(-name)" becomes Sort(name, true). "sort(+name)" and "sort(name)" give false.
			/// It takes one property only.
			/// </summary>
			internal static MethodCallExpression ReadSort(Lexer lexer)
			{
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException(String.Format("Missing '(' at {0}", lexer.Start));
				bool reverse = false;
				if (lexer.Current == Token.Plus) lexer.NextToken();
				else if (lexer.Current == Token.Minus)
				{
					reverse = true; lexer.NextToken();
				}
				else if (lexer.Current != Token.Keyword) throw new FormatException(String.Format("Expected property name at {0}", lexer.Start));
				var propertyName = Grammar.MakeProperty(lexer.Value);
				lexer.NextToken();
				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Expected ')' at {0}", lexer.Start));

				return Grammar.MakeMethodCall("Sort", propertyName, Expression.Constant(reverse));
			}

			/// <summary>
			/// The content is read with ReadExpression, so "where(a=1|b=2)" works. A bare property
			/// is coerced, so "where(active)" works, while non-bool content such as "where('x')"
			/// throws.
			/// </summary>
			internal static MethodCallExpression ReadWhereExpression(Lexer lexer)
			{
				int start = lexer.Start;
				if (!lexer.Expect(Token.OpenParens)) throw new FormatException(String.Format("Missing '(' at {0}", lexer.Start));
				var expr = Grammar.ReadExpression(lexer);
				if (!lexer.Expect(Token.CloseParens)) throw new FormatException(String.Format("Missing ')' at {0}", lexer.Start));

				expr = CoercePropertyToBooleanExpression(expr);

				if (expr.Type != typeof(bool)) throw new FormatException(String.Format("Where expression must return a boolean at {0}", start));
				return Grammar.MakeMethodCall("Where", expr);
			}


			/// <summary>
			/// "aggregate(region,sum(amount),count())" becomes Aggregate(region, new Scalar[] { ...
			/// }). Every argument after the first must be Scalar-typed, which here means a sum,
			/// mean, min, max or count call. With only the target, an empty Scalar array is passed.
			/// </summary>
			internal static MethodCallExpression ReadAggregate(Lexer lexer)
			{
				int start = lexer.Start;
				var exprs = ReadArray(lexer);
				if (exprs.Count < 1) throw new FormatException(String.Format("Aggregate() must at at least one argument at {0}", start));
				var target = exprs[0];
				if (target.Type != typeof(Property)) throw new FormatException(String.Format("First argument of Aggregate() must be a property at {0}", start));
				var fields = exprs.Count > 1 ? exprs.Skip(1).ToArray() : null;
				if (fields != null)
				{
					if (fields.Any(expr => expr.Type != typeof (Scalar)))
						throw new FormatException(String.Format("Aggregate() can only return scalar values at {0}", start));
				}
				return Grammar.MakeMethodCall("Aggregate", target, fields != null ? Expression.NewArrayInit(typeof (Scalar), fields) : Expression.NewArrayInit(typeof (Scalar)));
			}

			/// <summary>
			/// The constant factories set the type explicitly, so node.Type is Literal, Property or
			/// Parameter, the type that the operator lookup and Expression.Call checks rely on.
			/// </summary>
			internal static ConstantExpression MakeLiteral(Literal value)
			{
				return Expression.Constant(value, typeof(Literal));
			}

			internal static ConstantExpression MakeProperty(string value)
			{
				return Expression.Constant(new Property(value), typeof(Property));
			}

			internal static ConstantExpression MakeParameter(string name)
			{
				return Expression.Constant(new Parameter(name), typeof(Parameter));
			}

			/// <summary>
			/// Only the exact lowercase words become literals. "True" or "NULL" become property
			/// names.
			/// </summary>
			internal static ConstantExpression MakePropertyOrLiteral(Lexer lexer, string value)
			{
				// special values
				if (value == "true") return TrueLiteral;
				if (value == "false") return FalseLiteral;
				if (value == "null") return NullLiteral;

				return MakeProperty(value);
			}

			/// <summary>
			/// Looks up the marker by name on Functions. Expression.Call then checks argument count
			/// and types against that signature and throws ArgumentException on a mismatch, and
			/// this is how most argument shapes get checked.
			/// </summary>
			internal static MethodCallExpression MakeMethodCall(string name, params Expression[] arguments)
			{
				var method = typeof(Functions).GetMethod(name, BindingFlags.Static | BindingFlags.Public);
				if (method == null)
				{
					throw new InvalidOperationException(String.Format("Could not find built-in method '{0}'", name));
				}

				return Expression.Call(null, method, arguments);
			}

			/// <summary>
			/// Called with Current on the operator. "age&gt;=18" becomes age &gt;= 18,
			/// "status=(1,2)" becomes In, and "status!=(1,2)" becomes Out. For the other operators
			/// a '(' goes to ReadSingleExpression, which throws on it.
			/// </summary>
			internal static Expression ReadInlineBinary(Lexer lexer, string name, ExpressionType type)
			{
				var left = MakeProperty(name);

				// 'property>=value'
				lexer.NextToken();

				Expression right;
				if (lexer.Current == Token.OpenParens)
				{
					if (type == ExpressionType.Equal || type == ExpressionType.NotEqual)
					{
						// 'property=(v1, v2, v3)' == '(v1, v2, v3).Contains(property)'
						var args = ReadArray(lexer);
						return Grammar.MakeMethodCall((type == ExpressionType.Equal) ? "In" : "Out", left, Expression.NewArrayInit(typeof(Literal), args.ToArray()));
					}
				}

				right = ReadSingleExpression(lexer);
				return Grammar.MakeBinary(type, left, right);
			}

			/// <summary>
			/// '&amp;' and '|' have equal precedence and group left to right: "a=1|b=2&amp;c=3"
			/// becomes AndAlso(OrElse(a == 1, b == 2), c == 3). Each right side is coerced and must
			/// be bool.
			/// </summary>
			public static Expression ReadExpression(Lexer lexer)
			{
				var left = ReadSingleExpression(lexer);

				var type = lexer.Current;
				while(type == Token.And || type == Token.Or)
				{
					left = CoercePropertyToBooleanExpression(left);

					lexer.NextToken();
					var start = lexer.Start;
					var right = ReadSingleExpression(lexer);

					right = CoercePropertyToBooleanExpression(right);

					if (right.Type != typeof(bool)) throw new FormatException(String.Format("Expected boolean expression at {0}", start));

					left = Expression.MakeBinary(type == Token.And ? ExpressionType.AndAlso : ExpressionType.OrElse, left, right);
					type = lexer.Current;
				}

				return left;
			}

			/// <summary>
			/// Reads one operand or call and returns null at end of input.
			/// </summary>
			internal static Expression ReadSingleExpression(Lexer lexer, bool topLevel = false)
			{
				var token = lexer.Current;
				switch(token)
				{
					case Token.Eof:
					{
						return null;
					}
					case Token.StringLiteral:
					{
						var e = Grammar.MakeLiteral(Literal.String(lexer.Value));
						lexer.NextToken();
						return e;
					}
					case Token.NumberLiteral:
					{
						var e = Grammar.MakeLiteral(Literal.Number(lexer.Value));
						lexer.NextToken();
						return e;
					}
					case Token.Parameter:
					{
						var e = Grammar.MakeParameter(lexer.Value);
						lexer.NextToken();
						return e;
					}
					// "!active" becomes active == false. Only a keyword may follow '!'.
					case Token.Not:
					{
						lexer.NextToken();
						int start = lexer.Start;
						if (lexer.Current != Token.Keyword) throw new FormatException(String.Format("Expected keyword after '!' at {0}", start));
						var e = Grammar.MakeProperty(lexer.Value);
						lexer.NextToken();
						return Expression.MakeBinary(ExpressionType.Equal, e, FalseLiteral);
					}
					case Token.Keyword:
					{
						var value = lexer.Value;
						lexer.NextToken();
						// The token after a keyword decides its role. End, '&', '|', ')' or ','
						// make it a property or true/false/null; a comparison operator makes an inline
						// comparison; '(' makes a function call.
						switch (lexer.Current)
						{
							case Token.Eof:
							case Token.And:
							case Token.Or:
							case Token.CloseParens:
							case Token.Comma:					return Grammar.MakePropertyOrLiteral(lexer, value);
							
							case Token.Equal:					return Grammar.ReadInlineBinary(lexer, value, ExpressionType.Equal);
							case Token.NotEqual:				return Grammar.ReadInlineBinary(lexer, value, ExpressionType.NotEqual);
							case Token.GreaterThan:				return Grammar.ReadInlineBinary(lexer, value, ExpressionType.GreaterThan);
							case Token.GreaterThanOrEqual:		return Grammar.ReadInlineBinary(lexer, value, ExpressionType.GreaterThanOrEqual);
							case Token.LessThan:				return Grammar.ReadInlineBinary(lexer, value, ExpressionType.LessThan);
							case Token.LessThanOrEqual:			return Grammar.ReadInlineBinary(lexer, value, ExpressionType.LessThanOrEqual);
							case Token.EqualNullable:
							{ // ?= is a special operator that returns true if left is either null or equal to right 
								// IF (X, Y) = BOOLOR(XNULL, XEQ)

								var comparison = (BinaryExpression) Grammar.ReadInlineBinary(lexer, value, ExpressionType.Equal);

								// For "x?=5", comparison.Left is the Property constant for x, so
								// the result is OrElse(x == 5, x == null).
								return Expression.MakeBinary(
									ExpressionType.OrElse, 
									comparison,
									Expression.MakeBinary(ExpressionType.Equal, comparison.Left, Expression.Constant(Literal.Null, typeof(Literal)))
								);
							}
							case Token.OpenParens:
							{
								switch(value)
								{
									// ReSharper disable InconsistentNaming
									// special top-level tokens
									case "where":						return Grammar.ReadWhereExpression(lexer);
									case "select":						return Grammar.ReadSelectExpression(lexer);
									case "values":						return Grammar.ReadValuesExpression(lexer);
									case "distinct":					return Grammar.ReadDistinct(lexer);
									case "limit":						return Grammar.ReadLimit(lexer);
									case "sort":						return Grammar.ReadSort(lexer);
									case "aggregate":					return Grammar.ReadAggregate(lexer);

									// operators
									case "eq":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.Equal);
									case "ne":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.NotEqual);
									case "gt":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.GreaterThan);
									case "ge":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.GreaterThanOrEqual);
									case "lt":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.LessThan);
									case "le":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.LessThanOrEqual);

									case "and":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.AndAlso);
									case "or":							return Grammar.ReadBinaryExpression(lexer, ExpressionType.OrElse);
									case "not":							return Grammar.ReadUnaryExpression(lexer, ExpressionType.Not);

									case "in":							return Grammar.ReadInOrOut(lexer, "In");
									case "out":							return Grammar.ReadInOrOut(lexer, "Out");

									case "contains":					return Grammar.ReadContainsOrExcludes(lexer, "Contains", "Any");
									case "excludes":					return Grammar.ReadContainsOrExcludes(lexer, "Excludes", "None");
									// ReSharper restore InconsistentNaming

									case "count":
									{
										ReadEmptyArguments(lexer);
										return MakeMethodCall("Count");
									}
									case "sum":
									{
										var field = ReadOptionalProperty(lexer);
										return MakeMethodCall("Sum", field);
									}
									case "mean":
									{
										var field = ReadOptionalProperty(lexer);
										return MakeMethodCall("Average", field);
									}
									case "min":
									{
										var field = ReadOptionalProperty(lexer);
										return MakeMethodCall("Min", field);
									}
									case "max":
									{
										var field = ReadOptionalProperty(lexer);
										return MakeMethodCall("Max", field);
									}
									default:
									{
										// An unknown function name followed by '(' ends up here.
										throw new FormatException(String.Format("Unexpected keyword '{0}' at {1}", value, lexer.Start));
									}
								}
							}
							default:
							{
								throw new FormatException(String.Format("Invalid token '{0}' at {1}: \"{2}...\"", lexer.Current.ToString(), lexer.Start, lexer.Snippet()));
							}
						}
					}
					default:
					{
                        throw new FormatException(String.Format("Unexpected '{0}' token at {1}: \"{2}...\"", lexer.Current.ToString(), lexer.Start, lexer.Snippet()));
					}
				}
			}

			/// <summary>
			/// Reads expressions with ReadExpression and requires end of input after the last one.
			/// </summary>
			public static List<Expression> ReadQuery(Lexer lexer)
			{
				var res = new List<Expression>();

				do
				{
					var expr = Grammar.ReadExpression(lexer);
					if (expr == null) return res;
					res.Add(expr);
				}
				while (lexer.Current == Token.And);

				if (lexer.Current != Token.Eof) throw new FormatException(String.Format("Unexpected {0} token at {1}", lexer.Current.ToString(), lexer.Start));

				return res;
			}
		}

		/// <summary>
		/// Current is Eof at end of input. It is Invalid for a character that cannot start a token,
		/// or for a '?' not followed by '='.
		/// </summary>
		public enum Token
		{
			Eof = -1,
			Invalid = 0,

			OpenParens = 1,
			CloseParens = 2,
			Comma = 3,
			Not = 4,
			Plus = 5,
			Minus = 6,
			Keyword = 7,
			NumberLiteral = 8,
			StringLiteral = 9,
			Parameter = 10,

			// Expressions

			Equal = 11,
			NotEqual = 12,
			GreaterThan = 13,
			GreaterThanOrEqual = 14,
			LessThan = 15,
			LessThanOrEqual = 16,
			And = 17,
			Or = 18,
			EqualNullable = 19,
		}

		/// <summary>
		/// SourceText keeps the original text, Value the parsed CLR value, and Type its type.
		/// Equality compares Type and SourceText, so "1.0" and "1.00" differ although both parse to
		/// the double 1.0. GetHashCode uses SourceText alone.
		/// </summary>
		[DebuggerDisplay("Value={Value}, Type={Type.Name}")]
		public struct Literal : IEquatable<Literal>
		{
			public static readonly Literal True = new Literal("true", true, typeof(bool));
			public static readonly Literal False = new Literal("false", false, typeof(bool));
			/// <summary>
			/// Null has type object and a null Value, so HasValue is false for it.
			/// </summary>
			public static readonly Literal Null = new Literal("null", null, typeof(object));
			public static readonly Literal Zero = new Literal("0", 0, typeof(int));

			public readonly string SourceText;
			public readonly object Value;
			public readonly Type Type;

			public Literal(string sourceText, object value, Type type)
			{
				this.SourceText = sourceText;
				this.Value = value;
				this.Type = type;
			}

			public static Literal String(string value)
			{
				return new Literal(value, value, typeof(string));
			}

			public static Literal Number(string value)
			{
				if (value.Length == 0 && value[0] == '0') return Zero;

				// A '.' selects double. Parsing uses the invariant culture, so "2.5" reads the
				// same in every locale.
				if (value.IndexOf('.') >= 0)
				{
					return new Literal(value, double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture), typeof(double));
				}
				// integer
				long number = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
				// "42" becomes an int. "3000000000" is above Int32.MaxValue (2147483647) and
				// becomes a long. A value outside the long range makes long.Parse throw
				// OverflowException.
				if (number >= Int32.MinValue && number <= Int32.MaxValue) return new Literal(value, (int)number, typeof(int));
				return new Literal(value, number, typeof(long));
			}

			/// <summary>
			/// Accepts only exact "true" or "false" and throws FormatException on anything else.
			/// </summary>
			public static Literal Boolean(string value)
			{
				if (value == "true")
					return new Literal(value, true, typeof(bool));
				if (value == "false")
					return new Literal(value, false, typeof(bool));

				throw new FormatException("Invalid boolean literal");
			}

			public bool HasValue { get { return this.Value != null; } }

			/// <summary>
			/// A double is truncated toward zero, so 2.9 gives 2. A bool gives 1 or 0. A string
			/// goes through int.Parse with the current culture. Null, whose type is object, gives
			/// 0.
			/// </summary>
			public int ToInt32()
			{
				if (this.Type == typeof(int)) return (int)this.Value;
				if (this.Type == typeof(long)) return (int)((long)this.Value);
				if (this.Type == typeof(double)) return (int)((double)this.Value);
				if (this.Type == typeof(bool)) return ((bool)this.Value) ? 1 : 0;
				if (this.Type == typeof(string)) return int.Parse((string)this.Value);
				return 0;
			}

			public long ToInt64()
			{
				if (this.Type == typeof(int)) return (int)this.Value;
				if (this.Type == typeof(long)) return (long)this.Value;
				if (this.Type == typeof(double)) return (long)((double)this.Value);
				if (this.Type == typeof(bool)) return ((bool)this.Value) ? 1 : 0;
				if (this.Type == typeof(string)) return long.Parse((string)this.Value);
				return 0;
			}

			/// <summary>
			/// Goes through ToInt64, so the double 0.5 truncates to 0 and is false.
			/// </summary>
			public bool ToBoolean()
			{
				return ToInt64() != 0;
			}

			public override string ToString()
			{
				return this.SourceText;
			}

			public override int GetHashCode()
			{
				return (this.SourceText ?? string.Empty).GetHashCode();
			}

			public override bool Equals(object obj)
			{
				return (obj is Literal) && Equals((Literal)obj);
			}

			public bool Equals(Literal other)
			{
				return this.Type == other.Type && this.SourceText == other.SourceText;
			}

			/// <summary>
			/// These operators let Expression.MakeBinary find an operator method for Literal
			/// operands and give the node type bool. A compiled tree that still calls them throws.
			/// </summary>
			public static bool operator ==(Literal left, Literal right)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator !=(Literal field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >(Literal field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >=(Literal field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <(Literal field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <=(Literal field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}
		}

		/// <summary>
		/// A field reference by name. Equality and hashing use Name only, and ToString prints
		/// "[name]".
		/// </summary>
		[DebuggerDisplay("[{Name}]")]
		public struct Property
		{
			public readonly string Name;

			public Property(string name)
			{
				this.Name = name;
			}

			public override string ToString()
			{
				return "[" + this.Name + "]";
			}

			public override bool Equals(object obj)
			{
				return obj != null && (obj is Property) && ((Property) obj).Name == this.Name;
			}

			public override int GetHashCode()
			{
				return (this.Name ?? String.Empty).GetHashCode();
			}


			/// <summary>
			/// These give "age&gt;=18" style nodes, Property against Literal, a bool type through
			/// operator lookup.
			/// </summary>
			public static bool operator ==(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator !=(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >=(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <=(Property field, Literal value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			/// <summary>
			/// Throws if invoked, so a bare Property has to be coerced with "== true" before use as
			/// a condition.
			/// </summary>
			public static implicit operator bool(Property field)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}
		}

		/// <summary>
		/// A "{name}" placeholder. Equality and hashing use Name only.
		/// </summary>
		[DebuggerDisplay("{{{Name}}}")]
		public struct Parameter : IEquatable<Parameter>
		{
			public readonly string Name;

			public Parameter(string name)
			{
				this.Name = name;
			}

			public override string ToString()
			{
				return "{" + this.Name + "}";
			}

			public override bool Equals(object obj)
			{
				return (obj is Parameter) && Equals((Parameter)obj);
			}

			public bool Equals(Parameter other)
			{
				return other.Name == Name;
			}


			public override int GetHashCode()
			{
				return (this.Name ?? String.Empty).GetHashCode();
			}


			/// <summary>
			/// These pairings let "age&gt;{min}" type-check as bool, the same way the
			/// Property-to-Literal operators do.
			/// </summary>
			public static bool operator ==(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator ==(Parameter x, Literal y)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator !=(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator !=(Parameter x, Literal y)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator >=(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static bool operator <=(Property field, Parameter value)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}

			public static implicit operator bool(Parameter field)
			{
				throw new InvalidOperationException("This method should never be called at runtime");
			}
		}

		/// <summary>
		/// Marker methods that give Expression.Call a MethodInfo. Their signatures decide what each
		/// call accepts, for example Where needs a bool and Limit needs Literal arguments. Their
		/// return types decide where a call may appear, such as only Scalar results inside
		/// Aggregate. Every body throws.
		/// </summary>
		public static class Functions
		{
			private static InvalidOperationException ShouldNotBeCalledAtRuntime()
			{
				return new InvalidOperationException("This method should not be called at runtime");
			}

			public static bool Where(bool condition) { throw ShouldNotBeCalledAtRuntime(); }
			public static Result[] Select(params Property[] properties) { throw ShouldNotBeCalledAtRuntime(); }

			public static Result[] Values(Property property) { throw ShouldNotBeCalledAtRuntime(); }
			public static Result[] Distinct() { throw ShouldNotBeCalledAtRuntime(); }
			public static Result[] Limit(Literal count, Literal start, Literal maxCount) { throw ShouldNotBeCalledAtRuntime(); }
			public static Result[] Sort(Property property, bool reverse) { throw ShouldNotBeCalledAtRuntime(); }
			public static Result First() { throw ShouldNotBeCalledAtRuntime(); }
			public static Result One() { throw ShouldNotBeCalledAtRuntime(); }

			public static bool In(Property property, Literal[] values) { throw ShouldNotBeCalledAtRuntime(); }
			public static bool Out(Property property, Literal[] values) { throw ShouldNotBeCalledAtRuntime(); }
			public static bool Contains(Property property, Literal value) { throw ShouldNotBeCalledAtRuntime(); }
			public static bool Any(Property property, bool condition) { throw ShouldNotBeCalledAtRuntime(); }
			public static bool Excludes(Property property, Literal value) { throw ShouldNotBeCalledAtRuntime(); }
			public static bool None(Property property, bool condition) { throw ShouldNotBeCalledAtRuntime(); }

			/// <summary>
			/// Property? lets "sum()" pass a default value and "sum(x)" pass a converted property.
			/// </summary>
			public static Scalar Sum(Property? property) { throw ShouldNotBeCalledAtRuntime(); }
			public static Scalar Average(Property? property) { throw ShouldNotBeCalledAtRuntime(); }
			public static Scalar Min(Property? property) { throw ShouldNotBeCalledAtRuntime(); }
			public static Scalar Max(Property? property) { throw ShouldNotBeCalledAtRuntime(); }
			public static Scalar Count() { throw ShouldNotBeCalledAtRuntime(); }

			/// <summary>
			/// Expression.Call does not expand params, so ReadAggregate passes a ready-built Scalar
			/// array.
			/// </summary>
			public static Result[] Aggregate(Property property, params Scalar[] fields) { throw ShouldNotBeCalledAtRuntime(); }

		}

		#endregion

	}

}
