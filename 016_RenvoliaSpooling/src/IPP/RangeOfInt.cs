/*
 * A mutable pair of int bounds with field-by-field equality and a readable ToString; nothing
 * checks that Min <= Max, so a reversed pair is stored as given.
 */
using System;

namespace Renvolia.Spooling.IPP
{
	public struct RangeOfInt : IEquatable<RangeOfInt>
	{
		public int Min;
		public int Max;

		public RangeOfInt(int min, int max)
		{
			this.Min = min;
			this.Max = max;
		}

		public bool Equals(RangeOfInt other)
		{
			return Min == other.Min && Max == other.Max;
		}

		public override string ToString()
		{
			return string.Format("RangeOfInt[Min={0},Max={1}]", Min, Max);
		}
	}

}
