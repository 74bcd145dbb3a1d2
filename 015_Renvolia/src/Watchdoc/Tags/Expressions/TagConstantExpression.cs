/*
 * Provides the two shared boolean leaves of a tag expression tree. The constructor is private, so
 * True and False are the only instances. Match ignores the tag set and returns the stored value,
 * and equality and hashing use only that value.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Tags.Expressions
{
	public sealed class TagConstantExpression : TagExpression
	{
		public static TagConstantExpression True { get; } = new TagConstantExpression(true);

		public static TagConstantExpression False { get; } = new TagConstantExpression(false);

		public bool Value { get; }

		private TagConstantExpression(bool value)
		{
			this.Value = value;
		}

		public override bool Match(ISet<string> tags)
		{
			return this.Value;
		}

		public override string ToString()
		{
			return this.Value ? "true" : "false";
		}

		public override int GetHashCode()
		{
			return this.Value ? 1 : 0;
		}

		public override bool Equals(TagExpression expr)
		{
			return expr is TagConstantExpression t
				&& t.Value == this.Value;
		}
	}
}
