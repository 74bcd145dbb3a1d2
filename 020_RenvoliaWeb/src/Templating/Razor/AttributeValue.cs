/*
 * Holds one part of an HTML attribute value in the form Razor-generated code passes it to
 * WriteAttribute. The part is made of the text written before it and the value itself, each tagged
 * with a source position, plus whether the value is literal text.
 */
namespace Renvolia.Web.Templating.Razor
{
	using System;

	public class AttributeValue
	{
		public AttributeValue(PositionTagged<string> prefix, PositionTagged<object> value, bool literal)
		{
			this.Prefix = prefix;
			this.Value = value;
			this.Literal = literal;
		}

		public static AttributeValue FromTuple(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
		{
			return new AttributeValue(value.Item1, value.Item2, value.Item3);
		}

		/// <summary>
		/// Rewraps the string value as PositionTagged&lt;object&gt;; both tuple forms also convert
		/// implicitly, so generated code can pass tuples directly.
		/// </summary>
		public static AttributeValue FromTuple(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
		{
			return new AttributeValue(value.Item1, new PositionTagged<object>(value.Item2.Item1, value.Item2.Item2), value.Item3);
		}

		public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
		{
			return AttributeValue.FromTuple(value);
		}

		public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
		{
			return AttributeValue.FromTuple(value);
		}

		public bool Literal { get; }

		public PositionTagged<string> Prefix { get; }

		public PositionTagged<object> Value { get; }
	}
}
