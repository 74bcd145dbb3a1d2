/*
 * Samples from a Cauchy distribution with location x0 and scale phi, either as doubles squeezed
 * into [0, 1) or as integers in a caller's range. Both sampling paths turn a uniform draw into a
 * sample through CauchyQuantile and discard results outside the range. They retry up to 32 times,
 * then fall back to the location clamped into range. Instance methods reuse the X0 and Phi checked
 * in the constructor, while the static overloads check their own arguments first.
 */
using System;
using System.Diagnostics;
using static System.Math;

// References:
// - Cauchy Distribution: https://en.wikipedia.org/wiki/Cauchy_distribution

namespace Renvolia.Mathematics.Statistics
{
	/// <summary>Cauchy Distribution</summary>
	/// <remarks>https://en.wikipedia.org/wiki/Cauchy_distribution</remarks>
	[DebuggerDisplay("X0={" + nameof(X0) + "}, Phi={" + nameof(Phi) + "}")]
	public sealed class CauchyDistributionFunction : IProbabilityDistributionFunction
	{
		public CauchyDistributionFunction(double x0, double phi)
		{
			ValidateParameters(phi);
			this.X0 = x0;
			this.Phi = phi;
		}

		private static void ValidateParameters(double phi)
		{
			// Only zero is rejected, because CauchyDistribution divides by phi; negative values
			// pass this check.
			if (phi == 0) throw new ArgumentException("The scale parameter (phi) cannot be zero", nameof(phi));
		}

		public static double CauchyDistribution(double q, double x0, double phi)
		{
			// Cumulative probability: q equal to x0 gives Atan(0) = 0 and so 0.5, and q = x0 + phi
			// gives 0.5 + (PI/4)/PI = 0.75.
			return 0.5 + Atan((q - x0) / phi) / PI;
		}

		public static double CauchyQuantile(double p, double x0, double phi)
		{
			// Inverse of CauchyDistribution: p = 0.75 gives x0 + phi * Tan(PI/4) = x0 + phi, and p
			// = 0.5 gives x0.
			return x0 + phi * Tan(PI * (p - 0.5));
		}

		public double X0 { get; }

		public double Phi { get; }

		public double NextDouble(IRandomNumberGenerator rng)
		{
			return NextDoubleInternal(rng, this.X0, this.Phi);
		}

		public int Next(IRandomNumberGenerator rng, int minInclusive, int maxExclusive)
		{
			return NextInternal(rng, minInclusive, maxExclusive, this.X0, this.Phi);
		}

		public static double NextDouble(IRandomNumberGenerator rng, double x0, double phi)
		{
			if (x0 < 0 | x0 > 1) throw new ArgumentOutOfRangeException(nameof(x0), x0, "The location parameter (x0) must be between 0 and 1");
			ValidateParameters(phi);
			return NextDoubleInternal(rng, x0, phi);
		}

		public static int Next(IRandomNumberGenerator rng, int minInclusive, int maxExclusive, double x0, double phi)
		{
			if (x0 < minInclusive | x0 >= maxExclusive) throw new ArgumentOutOfRangeException(nameof(x0), x0, "The location parameter (x0) must be between min (inclusiveà and max (exclusive)");
			ValidateParameters(phi);
			return NextInternal(rng, minInclusive, maxExclusive, x0, phi);
		}

		private static double NextDoubleInternal(IRandomNumberGenerator rng, double x0, double phi)
		{
			int retry = 32;
			while (retry-- > 0)
			{
				double value = rng.NextDouble();
				// Multiplying the location by 5 and dividing the result by 5 is the same as using
				// location x0 and scale phi/5. For x0 = 0.5, phi = 1 and value = 0.75, the
				// quantile is 2.5 + 1 = 3.5, which gives 0.7.
				double result = CauchyQuantile(value, x0 * 5.0, phi) / 5.0;
				if (result >= 0.0 && result < 1.0)
				{
					return result;
				}
			}
			// After 32 misses the location is returned, clamped to just below 1 or up to 0, so the
			// result stays in [0, 1).
			if (x0 >= 1) return 0.999999999;
			if (x0 < 0) return 0.0;
			return x0;
		}

		private static int NextInternal(IRandomNumberGenerator rng, int minInclusive, int maxExclusive, double x0, double phi)
		{
			if (maxExclusive <= minInclusive) throw new ArgumentException("Maximum bound must be greater then the minimum bound", nameof(maxExclusive));

			int retry = 32;
			double value;
			int res;
			while (retry-- > 0)
			{
				value = rng.NextDouble();
				// For x0 = 3, phi = 2 and value = 0.75 the quantile is 3 + 2 = 5, which is kept
				// only if it lies in [minInclusive, maxExclusive).
				res = (int) Round(CauchyQuantile(value, x0, phi), MidpointRounding.AwayFromZero);
				if (res >= minInclusive && res < maxExclusive) return res;
			}

			// After 32 misses the rounded location is returned, kept within [minInclusive, maxExclusive - 1].
			res = (int) Round(x0, MidpointRounding.AwayFromZero);
			if (res < minInclusive) return minInclusive;
			if (res < maxExclusive) return res;
			return maxExclusive - 1;
		}

		public override string ToString()
		{
			return $"Cauchy(X0={this.X0}, Φ={this.Phi})";
		}

	}

}
