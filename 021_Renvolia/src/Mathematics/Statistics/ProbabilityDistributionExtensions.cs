/*
 * Extension helpers that connect probability distribution functions with random number generators.
 * They wrap a distribution as a generator, draw booleans and bounded integers, stream repeated
 * samples, and count integer draws into histograms. Each helper hands every draw to NextDouble or
 * Next on the distribution or generator, so bounds checks and range rules are those of the
 * underlying implementation.
 */
namespace Renvolia.Mathematics.Statistics
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public static class ProbabilityDistributionExtensions
    {
        public static IRandomNumberGenerator AsGenerator(this IProbabilityDistributionFunction function)
        {
            // A new Random is created on each call, so every generator built through this overload
            // gets its own Random instance.
            return new ProbabilityDistributionGenerator(function, new UniformDistributionGenerator(new Random()));
        }

        public static IRandomNumberGenerator AsGenerator(this IProbabilityDistributionFunction function, Random random)
        {
            return new ProbabilityDistributionGenerator(function, new UniformDistributionGenerator(random));
        }

        public static IRandomNumberGenerator AsGenerator(this IProbabilityDistributionFunction function, IRandomNumberGenerator rng)
        {
            return new ProbabilityDistributionGenerator(function, rng);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CoinFlip(this IRandomNumberGenerator rng, double p = 0.5)
        {
            // The result is true when the draw is below p, so for a uniform draw on [0, 1) the
            // chance of true is p.
            return rng.NextDouble() < p;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CoinFlip(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, double p = 0.5)
        {
            // The sample comes from the distribution itself, so the chance of true is that
            // distribution's probability of sampling below p, not p itself.
            return pdf.NextDouble(rng) < p;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Next(this IRandomNumberGenerator rng, int maxExclusive)
        {
            return rng.Next(0, maxExclusive);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Next(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, int maxExclusive)
        {
            return pdf.Next(rng, 0, maxExclusive);
        }

        public static IEnumerable<double> Generate(this IRandomNumberGenerator rng, int iterations)
        {
            // Lazy iterator: no value is drawn until the sequence is enumerated, each new
            // enumeration draws a fresh sequence, and iterations of zero or less yield nothing.
            int i = 0;
            while (i < iterations)
            {
                yield return rng.NextDouble();
                i++;
            }
        }

        public static IEnumerable<double> Generate(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, int iterations)
        {
            int i = 0;
            while (i < iterations)
            {
                yield return pdf.NextDouble(rng);
                i++;
            }
        }

        public static IEnumerable<int> Generate(this IRandomNumberGenerator rng, int iterations, int minInclusive, int maxExclusive)
        {
            int i = 0;
            while (i < iterations)
            {
                yield return rng.Next(minInclusive, maxExclusive);
                i++;
            }
        }

        public static IEnumerable<int> Generate(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, int iterations, int minInclusive, int maxExclusive)
        {
            int i = 0;
            while (i < iterations)
            {
                yield return pdf.Next(rng, minInclusive, maxExclusive);
                i++;
            }
        }

        public static int[] GetDistribution(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, int range, int iterations)
        {
            // Each draw is used directly as an array index, so Next must return values in [0,
            // range). If iterations is zero or below, every bucket stays at 0.
            int[] results = new int[range];
            while (iterations-- > 0)
            {
                results[pdf.Next(rng, 0, range)]++;
            }
            return results;
        }

        public static int?[] GetDistributionOrNull(this IProbabilityDistributionFunction pdf, IRandomNumberGenerator rng, int range, int iterations)
        {
            var results = pdf.GetDistribution(rng, range, iterations);
            // Buckets with no hits become null and counts above zero are kept, so {0, 3, 0}
            // becomes {null, 3, null}.
            int?[] plotResults = new int?[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                var v = results[i];
                if (v > 0) plotResults[i] = v;
            }
            return plotResults;
        }

        public static int[] GetDistribution(this IRandomNumberGenerator rng, int range, int iterations)
        {
            int[] results = new int[range];
            while (iterations-- > 0)
            {
                // Same counting as the distribution overload, but the draws come straight from the
                // generator.
                results[rng.Next(0, range)]++;
            }
            return results;
        }

        public static int?[] GetDistributionOrNull(this IRandomNumberGenerator rng, int range, int iterations)
        {
            var results = rng.GetDistribution(range, iterations);
            // Same mapping as the distribution overload: an empty bucket becomes null.
            int?[] plotResults = new int?[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                var v = results[i];
                if (v > 0) plotResults[i] = v;
            }
            return plotResults;
        }
    }
}
