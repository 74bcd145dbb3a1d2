using System;

namespace Renvolia.Mathematics
{

	/// <summary>Carries a floating value as the raw 64 bits of a double, so that it fits in an unsigned integer field</summary>
	public static class DiyDouble
	{

		/// <summary>Returns the raw bits of <paramref name="value"/></summary>
		public static ulong ToRaw(double value) => unchecked((ulong) BitConverter.DoubleToInt64Bits(value));

		/// <summary>Returns the value whose raw bits are <paramref name="raw"/></summary>
		public static double FromRaw(ulong raw) => BitConverter.Int64BitsToDouble(unchecked((long) raw));

	}

}
