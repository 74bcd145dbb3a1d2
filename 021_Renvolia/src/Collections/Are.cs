/*
 * Supplies ready-made predicates on bool, string and int values, for use wherever a Func returning
 * bool is expected, such as when filtering a sequence.
 */
using System;

namespace Renvolia.Collections
{

	public static class Are
	{
		public static Func<bool, bool> True => b => b;

		public static Func<bool, bool> False => b => !b;

		public static Func<string, bool> NotNullOrEmpty => s => !String.IsNullOrEmpty(s);

		public static Func<string, bool> NotNullOrWhiteSpace => s => !String.IsNullOrWhiteSpace(s);

		public static Func<int, bool> Zero => x => x == 0;

		public static Func<int, bool> NotZero => x => x != 0;

		public static Func<int, bool> Positive => x => x > 0;

		/// <summary>
		/// NotNegative accepts zero, unlike Positive; NotPositive likewise accepts zero, unlike
		/// Negative.
		/// </summary>
		public static Func<int, bool> NotNegative => x => x >= 0;

		public static Func<int, bool> Negative => x => x < 0;

		public static Func<int, bool> NotPositive => x => x <= 0;

	}

}
