/*
 * Pairs a value with an integer position in the template source, converting implicitly to the bare
 * value and from a (value, position) tuple.
 */
namespace Renvolia.Web.Templating.Razor
{
	using System;

	public class PositionTagged<T>
	{
		public PositionTagged(T value, int offset)
		{
			this.Value = value;
			this.Position = offset;
		}

		public T Value { get; }

		public int Position { get; }

		/// <summary>
		/// Two instances are equal only when both position and value match. == and != route through
		/// object.Equals, so comparing with null works on either side, as the null checks in
		/// WriteAttributeTo rely on.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as PositionTagged<T>;
			return other != null && other.Position == this.Position && object.Equals(other.Value, this.Value);
		}

		public override int GetHashCode()
		{
			return this.Position ^ this.Value.GetHashCode();
		}

		public static bool operator ==(PositionTagged<T> left, PositionTagged<T> right)
		{
			return object.Equals(left, right);
		}

		public static bool operator !=(PositionTagged<T> left, PositionTagged<T> right)
		{
			return !object.Equals(left, right);
		}

		public static implicit operator T(PositionTagged<T> value)
		{
			return value.Value;
		}

		public static implicit operator PositionTagged<T>(Tuple<T, int> value)
		{
			return new PositionTagged<T>(value.Item1, value.Item2);
		}

		public override string ToString()
		{
			return this.Value.ToString();
		}
	}
}
