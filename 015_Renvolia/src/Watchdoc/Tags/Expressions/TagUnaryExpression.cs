using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Renvolia.Watchdoc.Tags.Expressions
{
	/// <summary>Represents an expression that has a unary operator.</summary>
	public sealed class TagUnaryExpression : TagExpression
	{
		/// <summary>Gets the operand of the unary operation.</summary>
		public new TagExpression Expression { get; }

		/// <summary>Gets the unary operator of the unary expression.</summary>
		public ExpressionType Operator { get; }

		internal TagUnaryExpression(ExpressionType op, TagExpression expr)
		{
			this.Operator = op;
			this.Expression = expr;
		}

		/// <summary>
		/// Only Not is evaluated, and any other operator throws NotSupportedException.
		/// </summary>
		public override bool Match(ISet<string> tags)
		{
			switch (this.Operator)
			{
				case ExpressionType.Not:
					return !this.Expression.Match(tags);

				default:
					throw new NotSupportedException();
			}
		}

		public override int GetHashCode()
		{
			return HashCodes.Combine((int) this.Operator, this.Expression.GetHashCode());
		}

		/// <summary>
		/// Equality is structural: same operator and an equal operand.
		/// </summary>
		public override bool Equals(TagExpression expr)
		{
			return (expr is TagUnaryExpression unary) && unary.Operator == this.Operator && unary.Expression.Equals(this.Expression);
		}

		public override string ToString()
		{
			// For example, Not over "a AndAlso b" gives "Not(a AndAlso b)".
			return this.Operator + "(" + this.Expression + ")";
		}

	}

}
