using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;

namespace Renvolia.Watchdoc.Tags.Expressions
{
	[DebuggerDisplay("{ToString(),nq}")]
	public abstract class TagExpression : IEquatable<TagExpression>
	{
		/// <summary>
		/// Keyed by the raw text with ordinal comparison, so texts that differ only in spacing or
		/// case are parsed and cached separately. Null shares the entry of the empty text.
		/// </summary>
		private static ConcurrentDictionary<string, TagExpression> CachedExpressions { get; } = new ConcurrentDictionary<string, TagExpression>(StringComparer.Ordinal);

		public abstract override string ToString();

		/// <summary>
		/// Subclasses must keep this consistent with Equals(TagExpression), because Equals(object)
		/// forwards to that overload.
		/// </summary>
		public abstract override int GetHashCode();

		public abstract bool Equals(TagExpression expr);

		public override bool Equals(object obj)
		{
			return obj is TagExpression expr && this.Equals(expr);
		}

		public abstract bool Match(ISet<string> tags);

		#region Parsing...

		/// <summary>
		/// Tags separated by spaces or tabs are ANDed, '|' between two tags ORs them, '!' before a
		/// tag negates it, and a lone '*' becomes the True constant. Operators combine strictly
		/// left to right with no precedence: "a b|c" gives ((a AND b) OR c), while "a|b c" gives
		/// ((a OR b) AND c). Blank input gives True.
		/// </summary>
		static TagExpression ParseExpression(string expr)
		{
			if (string.IsNullOrWhiteSpace(expr))
			{
				return TagConstantExpression.True;
			}

			var sb = StringBuilderCache.Acquire();

			TagExpression root = null;
			bool not = false;
			bool or = false;

			// Turns the buffered characters into a node, negated if '!' preceded them. Returns
			// null when the buffer is empty.
			TagExpression GrabLiteral()
			{
				if (sb.Length <= 0) return null;
				if (sb.Length == 1 && sb[0] == '*')
				{
					sb.Clear();
					return TagConstantExpression.True;
				}
				string literal = sb.ToString();
				var node = HasTag(literal);
				if (not)
				{
					node = Not(node);
					not = false;
				}
				sb.Clear();
				return node;
			}

			// Evaluate the last pending expression, and combine with the current AND/OR node
			void CombineNode()
			{
				var part = GrabLiteral();
				if (part != null)
				{
					if (root == null)
					{ // first operator
						root = part;
					}
					else
					{ // combine with existing operator
						if (or)
						{
							root = OrElse(root, part);
							// Resetting the flag makes '|' apply to the next tag only; tags after
							// it fall back to AND.
							or = false;
						}
						else
						{
							root = AndAlso(root, part);
						}
					}
				}
			}

			// we will go through each char and build the expression
			for (int p = 0; p < expr.Length; p++)
			{
				char c = expr[p];

				// delimiters
				switch (c)
				{
					case ' ':
					case '\t':
						{ // the current tag is finished, we can evaluate the current pending expression simply ORing with the last operator seen
							if (sb.Length > 0) CombineNode();

							// A '!' or '|' followed by whitespace is rejected, since the flag is
							// still pending after the buffer is flushed.
							if (not)
							{
								throw new FormatException("Missing tag name after '!' token in tag expression.");
							}
							if (or)
							{
								throw new FormatException("Missing tag name after '|' token in tag expression.");
							}
							continue;
						}
					case '!':
						{
							// '!' is only accepted before the first character of a tag, so "a!b"
							// is rejected.
							if (sb.Length > 0)
							{
								throw new FormatException("Unexpected token '!' in tag expression: This token must be used at the start of a tag and means 'NOT(...)'.");
							}
							not = true;
							continue;
						}
					case '(':
						{
							throw new FormatException("Unexpected token '(' in tag expression: Parentheses are not supported.");
						}
					case '|':
						{
							if (sb.Length > 0) CombineNode();

							// A leading '|' has no left operand, because root stays null until a
							// tag has been flushed.
							if (root == null)
							{
								throw new FormatException("Unexpected token '|' in tag expression: This token must be used between two tags, and means '... OR ...'.");
							}
							or = true;
							continue;
						}
				}
				// Every other character, including ')' and '&', becomes part of the tag name.
				sb.Append(c);
			}

			if (sb.Length > 0) CombineNode();

			// A trailing '!' or '|' has nothing to apply to.
			if ((not || or))
			{
				throw new FormatException("Missing tag at end of tag expression: You must specify an additional tag at the end of the current expression.");
			}

			if (root == null)
			{
				throw new FormatException("Tag expression cannot be empty.");
			}

			StringBuilderCache.Release(sb);
			return root;
		}

		/// <summary>
		/// A lock-free lookup handles repeated texts. On a miss the text is parsed and published.
		/// Malformed text throws FormatException, and nothing is cached for it.
		/// </summary>
		public static TagExpression Parse(string expr)
		{

			if (CachedExpressions.TryGetValue(expr ?? String.Empty, out var cached))
			{
				return cached;
			}

			// note: evict ParseInternal to make this wrapper as light as possible (that is the method getting JIT'ed first)
			// the actual parsing will be done by the rarely used ParseInternal(..) method
			return ParseInternal(expr);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static TagExpression ParseInternal(string expr)
		{
			// cache the parsed expression
			var parsed = ParseExpression(expr);
			// If two threads parse the same text at once, GetOrAdd keeps the first stored tree, so
			// all callers share one instance.
			return CachedExpressions.GetOrAdd(expr ?? String.Empty, parsed);
		}

		#endregion

		#region Helper methods

		/// <summary>Create an expression that evaluates always to TRUE</summary>
		/// <returns>Returns an AlwaysTrue expression</returns>
		public static TagExpression Always() => TagConstantExpression.True;

		/// <summary>Create an expression that evaluates always to FALSE</summary>
		/// <returns>Returns an AlwaysFalse expression</returns>
		public static TagExpression Never() => TagConstantExpression.False;

		/// <summary>Create an expression that checks if a tag exists</summary>
		/// <param name="literal">Tag name to lookup</param>
		/// <returns>Expression that returns TRUE if the tag <paramref name="literal"/> is set</returns>
		public static TagExpression HasTag(string literal)
		{
			Contract.NotNull(literal, nameof(literal));
			// Each call allocates a new node; equality compares the literal, not the reference.
			return new TagMatchExpression(literal);
		}

		/// <summary>Create a boolean expression (AND) between two expressions</summary>
		/// <param name="left">First operand</param>
		/// <param name="right">Second operand</param>
		/// <returns>Expression that will return <p>TRUE</p> if and only if <paramref name="left"/> and <paramref name="right"/> are also TRUE; otherwise, <p>FALSE</p>.</returns>
		public static TagExpression AndAlso(TagExpression left, TagExpression right)
		{
			Contract.NotNull(left, nameof(left));
			Contract.NotNull(right, nameof(right));

			// The parser passes the accumulated tree as the left operand, so parsed chains grow
			// leftward.
			return new TagBinaryExpression(ExpressionType.AndAlso, left, right);
		}

		/// <summary>Create a boolean expression (OR) between two expressions</summary>
		/// <param name="left">First operand</param>
		/// <param name="right">Second operand</param>
		/// <returns>Expression that will return <p>TRUE</p> if and only if <paramref name="left"/> or <paramref name="right"/> are also TRUE; otherwise, <p>FALSE</p>.</returns>
		public static TagExpression OrElse(TagExpression left, TagExpression right)
		{
			Contract.NotNull(left, nameof(left));
			Contract.NotNull(right, nameof(right));

			return new TagBinaryExpression(ExpressionType.OrElse, left, right);
		}

		/// <summary>Create a boolean expression (NOT) of an expression</summary>
		/// <param name="expr">Source expression</param>
		/// <returns>Expression that will return <p>TRUE</p> if and only if <paramref name="expr"/> is FALSE; otherwise, <p>FALSE</p>.</returns>
		public static TagExpression Not(TagExpression expr)
		{
			Contract.NotNull(expr, nameof(expr));

			return new TagUnaryExpression(ExpressionType.Not, expr);
		}

		#endregion
	}

	/// <summary>
	/// Fluent forms of the static factories, with the same null checks.
	/// </summary>
	public static class TagExpressionExtensions
	{

		/// <summary>Combine two tag expressions with a boolean AND</summary>
		/// <param name="self">Left expression</param>
		/// <param name="expr">Right expression</param>
		/// <returns></returns>
		public static TagExpression AndAlso(this TagExpression self, TagExpression expr)
		{
			return TagExpression.AndAlso(self, expr);
		}

		/// <summary>Combine two tag expressions with a boolean OR</summary>
		/// <param name="self">Left expression</param>
		/// <param name="expr">Right expression</param>
		/// <returns></returns>
		public static TagExpression OrElse(this TagExpression self, TagExpression expr)
		{
			return TagExpression.OrElse(self, expr);
		}

		public static TagExpression Not(this TagExpression self)
		{
			return TagExpression.Not(self);
		}

	}

}
