using System;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Mathematics.Statistics
{
	/// <summary>RNG which outputs value that follow a specific statistical distribution</summary>
	public sealed class ProbabilityDistributionGenerator : IRandomNumberGenerator
	{

		/// <summary>Function that generates values following a specific statistical distribution</summary>
		public IProbabilityDistributionFunction Function { get; }

		/// <summary>RNG that generates linear values, that will be transformed by the target function</summary>
		public IRandomNumberGenerator Generator { get; }

		/// <summary>
		/// Each draw takes its uniform input from generator and reshapes it through function.
		/// </summary>
		public ProbabilityDistributionGenerator(IProbabilityDistributionFunction function, IRandomNumberGenerator generator)
		{
			this.Function = function;
			this.Generator = generator;
		}

		/// <summary>Returns another <see cref="Double"/> value that follows the specified distribution</summary>
		public double NextDouble()
		{
			return this.Function.NextDouble(this.Generator);
		}

		/// <summary>Returns another <see cref="Int32"/> value that follows the specified distribution</summary>
		public int Next(int minInclusive, int maxExclusive)
		{
			return this.Function.Next(this.Generator, minInclusive, maxExclusive);
		}

	}

	/// <summary>Random number generator that returned evenly distributed numbers</summary>
	public sealed class UniformDistributionGenerator : IRandomNumberGenerator
	{

		/// <summary>
		/// An unseeded Random gives a different sequence on every run; use the seed overload for
		/// repeatable output.
		/// </summary>
		public UniformDistributionGenerator()
		{
			this.Generator = new Random();
		}

		public UniformDistributionGenerator(Random generator)
		{
			Contract.NotNull(generator, nameof(generator));
			this.Generator = generator;
		}

		public UniformDistributionGenerator(int seed)
		{
			this.Generator = new Random(seed);
		}

		/// <summary>Gets the wrapped <see cref="Random"/> object</summary>
		public Random Generator { get; }

		/// <summary>Returns the next random number</summary>
		public double NextDouble()
		{
			return this.Generator.NextDouble();
		}

		/// <summary>Returns another <see cref="Int32"/> value that follows the specified distribution</summary>
		public int Next(int minInclusive, int maxExclusive)
		{
			return this.Generator.Next(minInclusive, maxExclusive);
		}
	}

	/// <summary>Implements a Zipf probability distribution</summary>
	[DebuggerDisplay("N={" + nameof(N) + "}, alpha={" + nameof(Alpha) + "}, c={" + nameof(C) + "}")]
	public sealed class ZipfDistributionFunction : IProbabilityDistributionFunction
	{

		public ZipfDistributionFunction(int size, double alpha)
		{
			if (size <= 0) throw new ArgumentException("Size must be at least one", nameof(size));
			// Alpha is limited to the range (0, 1].
			if (alpha <= 0 || alpha > 1) throw new ArgumentException("Must be between 0 and 1", nameof(alpha));

			// C scales the weights 1/x^alpha for x = 1..size so that they add up to 1. For size 2
			// and alpha 1, H = 1 + 0.5 = 1.5 and C ≈ 0.667, so rank 1 gets 0.667 and rank 2 gets
			// 0.333.
			double c = 1 / HarmonicNumber(size, alpha);

			this.N = size;
			this.Alpha = alpha;
			this.C = c;
		}

		/// <summary>
		/// This is the sum of 1/i^alpha for i = 1..n. It costs O(n), and the constructor calls it
		/// once.
		/// </summary>
		private static double HarmonicNumber(int n, double alpha)
		{
			double H = 0;
			for (int i = 1; i <= n; i++)
			{
				H += 1 / Math.Pow(i, alpha);
			}
			return H;
		}

		/// <summary>
		/// Divides the partial sum for ranks 1..rank by bottom. With bottom = HarmonicNumber(size,
		/// alpha), the result is the share of draws at or below rank.
		/// </summary>
		public static double ZetaCumulative(int rank, int size, double alpha, double bottom)
		{
			return HarmonicNumber(rank, alpha) / bottom;
		}

		public int N
		{
			get;
		}

		public double Alpha
		{
			get;
		}

		public double C
		{
			get;
		}

		public double NextDouble(IRandomNumberGenerator rng)
		{
			return NextDoubleInternal(rng, this.N, this.Alpha, this.C);
		}

		public int Next(IRandomNumberGenerator rng, int minInclusive, int maxExclusive)
		{
			return NextInternal(rng, minInclusive, maxExclusive, this.N, this.Alpha, this.C);
		}

		private static double NextDoubleInternal(IRandomNumberGenerator rng, int n, double alpha, double c)
		{
			// Inverse transform: walk the ranks, adding each rank's probability, until the running
			// total reaches r.
			double r = rng.NextDouble();
			double sum = 0;
			int x = 1;
			for (; x <= n; x++)
			{
				sum += c / Math.Pow(x, alpha);
				if (sum >= r) break;
			}
			// Maps rank x to (x-1)/n. For n = 4, rank 1 gives 0 and rank 4 gives 0.75. If rounding
			// leaves sum below r after rank n, x ends at n+1 and the result is exactly 1.
			return (x - 1) / (double)n;
		}

		private static int NextInternal(IRandomNumberGenerator rng, int minInclusive, int maxExclusive, int size, double alpha, double c)
		{
			if (maxExclusive <= minInclusive) throw new ArgumentException("Maximum bound must be greater then the minimum bound", nameof(maxExclusive));
			// Scales the fraction onto the range. For n = 10 and range [0, 100), rank 3 gives 0.2,
			// which becomes 20.
			int r = (int)Math.Round(minInclusive + NextDoubleInternal(rng, size, alpha, c) * (maxExclusive - minInclusive), MidpointRounding.AwayFromZero);
			// Clamps into [minInclusive, maxExclusive). A fraction of exactly 1 would otherwise
			// produce maxExclusive, so it becomes maxExclusive - 1.
			return r < minInclusive ? minInclusive : (r < maxExclusive ? r : maxExclusive - 1);
		}

		public override string ToString()
		{
			return string.Format("Zipf(N={0:N0}, α={1}, C={2})", N, Alpha, C);
		}

	}
}
