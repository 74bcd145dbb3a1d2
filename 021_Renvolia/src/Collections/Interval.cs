using System.Collections.Generic;

namespace Renvolia.Collections
{
	/// <summary>Represents a interval between two keys, where either bounds can be included or excluded</summary>
	public struct Interval<T>
	{
		/// <summary>
		/// Min and Max are not checked against each other. With Min greater than Max, Contains is
		/// false for every value.
		/// </summary>
		public readonly T Min;

		public readonly T Max;

		public readonly bool MinInclusive;

		public readonly bool MaxInclusive;

		public Interval(T min, bool minInclusive, T max, bool maxInclusive)
		{
			Min = min;
			MinInclusive = minInclusive;
			Max = max;
			MaxInclusive = maxInclusive;
		}

		/// <summary>Shorthand constructor for a range that is inclusive of the start, and exclusive of the end</summary>
		public Interval(T min, T maxExclusive)
		{
			Min = min;
			MinInclusive = true;
			Max = maxExclusive;
			MaxInclusive = false;
		}

		/// <summary>Test if a value is past an upper bound</summary>
		/// <returns>True if the value is greater than the bound, or equal to it when inclusive is false</returns>
		public static bool GreaterThan(T value, T level, bool inclusive)
		{
			// Comparer<T>.Default needs T to implement IComparable<T> or IComparable, otherwise
			// Compare throws ArgumentException. Null sorts before any non-null value.
			int cmp = Comparer<T>.Default.Compare(value, level);
			// An excluded bound counts as already passed: for [0;10[, After(10) is true, while for
			// [0;10] it is false.
			return cmp > 0 || (cmp == 0 && !inclusive);
		}

		/// <summary>Test if a value belongs to the interval, given a lower bound</summary>
		/// <returns>True if the value is greater than the bound, or equal to it when inclusive is true</returns>
		public static bool GreaterOrEqual(T value, T level, bool inclusive)
		{
			int cmp = Comparer<T>.Default.Compare(value, level);
			return cmp > 0 || (cmp == 0 && inclusive);
		}

		/// <summary>Test if a value is before a lower bound</summary>
		/// <returns>True if the value is lesser than the bound, or equal to it when inclusive is false</returns>
		public static bool LesserThan(T value, T level, bool inclusive)
		{
			int cmp = Comparer<T>.Default.Compare(value, level);
			return cmp < 0 || (cmp == 0 && !inclusive);
		}

		/// <summary>Test if a value belongs to the interval, given an upper bound</summary>
		/// <returns>True if the value is lesser than the bound, or equal to it when inclusive is true</returns>
		public static bool LesserOrEqual(T value, T level, bool inclusive)
		{
			int cmp = Comparer<T>.Default.Compare(value, level);
			return cmp < 0 || (cmp == 0 && inclusive);
		}

		/// <summary>Test if the interval contains a given value</summary>
		/// <param name="value">Value to test</param>
		/// <returns>True if the value is inside the boundaries of the interval, otherwise false.</returns>
		public bool Contains(T value)
		{
			return GreaterOrEqual(value, Min, MinInclusive) && LesserOrEqual(value, Max, MaxInclusive);
		}

		/// <summary>Test if a value is before the start of the interval.</summary>
		public bool Before(T value)
		{
			// When Min is less than Max, each value is exactly one of Before, Contains or After.
			// With equal exclusive bounds, a value equal to them is both Before and After.
			return LesserThan(value, Min, MinInclusive);
		}

		/// <summary>Test if a value is after the end of the interval.</summary>
		public bool After(T value)
		{
			return GreaterThan(value, Max, MaxInclusive);
		}

		public override string ToString()
		{
			// Excluded bounds show with the bracket turned outward, so [1;5[ includes 1 and
			// excludes 5. Invariant culture keeps the formatting of Min and Max the same on every
			// machine.
			return string.Format(
				System.Globalization.CultureInfo.InvariantCulture, 
				MinInclusive
					? (MaxInclusive !=  false ? "[{0};{1}]" : "[{0};{1}[")
					: (MaxInclusive !=  false ? "]{0};{1}]" : "]{0};{1}["), Min, Max);
		}
	}

	/// <summary>Extension methods for decorating a range of values with their bounds</summary>
	public static class Interval
	{
		/// <summary>Shorthand method for creating a range of values</summary>
		/// <typeparam name="T">Type of values (or keys) that are delimiters of the range</typeparam>
		/// <param name="min">Minimum value</param>
		/// <param name="minInclusive">True to include the min value, false to exclude it</param>
		/// <param name="max">Maximum value</param>
		/// <param name="maxInclusive">True to include the max value, false to exclude it</param>
		/// <returns>Range of keys that have matching bounds</returns>
		public static Interval<T> Return<T>(T min, bool minInclusive, T max, bool maxInclusive)
		{
			return new Interval<T>(min, minInclusive, max, maxInclusive);
		}

		/// <summary>Shorthand method for creating a range that is inclusive of the start, and exclusive of the end</summary>
		public static Interval<T> Return<T>(T min, T maxExclusive)
		{
			return new Interval<T>(min, maxExclusive);
		}

	}
}
