namespace Renvolia.Memory
{
	using System;
	using Renvolia.Tools;

	/// <summary>Rounding of buffer sizes</summary>
	public static class BitHelpers
	{

		/// <summary>Rounds <paramref name="size"/> up to the next multiple of <paramref name="alignment"/>, and never below <paramref name="minimum"/> (one alignment unit when omitted)</summary>
		public static int Align(int size, int alignment, int minimum = -1)
		{
			return checked((int) Align((long) size, alignment, minimum));
		}

		/// <summary>Rounds <paramref name="size"/> up to the next multiple of <paramref name="alignment"/>, and never below <paramref name="minimum"/> (one alignment unit when omitted)</summary>
		public static long Align(long size, long alignment, long minimum = -1)
		{
			if (alignment <= 0) throw new ArgumentOutOfRangeException(nameof(alignment), alignment, "The alignment must be positive");
			if (minimum < 0) minimum = alignment;
			long remainder = size % alignment;
			long aligned = remainder == 0 ? size : checked(size + alignment - remainder);
			return Math.Max(aligned, minimum);
		}

		/// <summary>Rounds <paramref name="size"/> up to the next multiple of <paramref name="powerOfTwo"/>, which must be a power of two, and never below it</summary>
		public static int AlignPowerOfTwo(this int size, int powerOfTwo)
		{
			if (powerOfTwo <= 0 || (powerOfTwo & (powerOfTwo - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(powerOfTwo), powerOfTwo, "The alignment must be a power of two");
			return Math.Max(checked(size + powerOfTwo - 1) & ~(powerOfTwo - 1), powerOfTwo);
		}

		/// <summary>Smallest power of two that is greater than or equal to <paramref name="value"/> (1 for 0 or less)</summary>
		public static int NextPowerOfTwo(int value) => BitFlobuler.NextPowerOfTwo(value);

	}

}
