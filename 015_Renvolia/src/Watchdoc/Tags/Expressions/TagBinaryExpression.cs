using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Renvolia.Watchdoc.Tags.Expressions
{
	/// <summary>Represents an expression that has a binary operator.</summary>
	public sealed class TagBinaryExpression : TagExpression
	{
		/// <summary>Gets the first operand of the binary operation.</summary>
		public new TagExpression Left { get; }

		/// <summary>Gets the second operand of the binary operation.</summary>
		public new TagExpression Right { get; }

		/// <summary>Gets the binary operator of the binary operation.</summary>
		public ExpressionType Operator { get; }

		internal TagBinaryExpression(ExpressionType op, TagExpression left, TagExpression right)
		{
			this.Operator = op;
			this.Left = left;
			this.Right = right;
		}

		/// <summary>
		/// Only AndAlso and OrElse are evaluated, and any other operator throws
		/// NotSupportedException. The right operand is skipped when the left one already decides
		/// the result.
		/// </summary>
		public override bool Match(ISet<string> tags)
		{
			switch(this.Operator)
			{
				case ExpressionType.AndAlso:
					return this.Left.Match(tags) && this.Right.Match(tags);

				case ExpressionType.OrElse:
					return this.Left.Match(tags) || this.Right.Match(tags);

				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The hash combines the operator with the operand hashes, so structurally equal trees hash
		/// alike.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCodes.Combine((int) this.Operator, this.Left.GetHashCode(), this.Right.GetHashCode());
		}
		/// <summary>
		/// Equality is structural: same operator and equal operands in the same order.
		/// </summary>
		public override bool Equals(TagExpression expr)
		{
			return (expr is TagBinaryExpression binary)
			    && binary.Operator == this.Operator
			    && binary.Left.Equals(this.Left)
			    && binary.Right.Equals(this.Right);
		}

		/// <summary>
		/// For example, operands a and b give "a AndAlso b".
		/// </summary>
		public override string ToString()
		{
			return this.Left.ToString() + " " + this.Operator + " " + this.Right;
		}
	}

}
