/*
 * Leaf of a tag expression that is true when the supplied set contains its literal. Case
 * sensitivity comes from the set's own comparer, while equality between two leaves compares the
 * literals ordinally.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Tags.Expressions
{

	public sealed class TagMatchExpression : TagExpression
	{

		public string Literal { get; }

		public TagMatchExpression(string literal)
		{
			this.Literal = literal;
		}

		public override bool Match(ISet<string> tags)
		{
			return tags.Contains(this.Literal);
		}

		public override int GetHashCode()
		{
			return this.Literal.GetHashCode();
		}

		public override bool Equals(TagExpression expr)
		{
			return expr is TagMatchExpression l
				&& l.Literal == this.Literal;
		}

		public override string ToString()
		{
			return "[" + this.Literal + "]";
		}
	}

}
