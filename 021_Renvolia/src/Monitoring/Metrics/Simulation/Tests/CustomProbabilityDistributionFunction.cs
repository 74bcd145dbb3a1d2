namespace Renvolia.Monitoring.Metrics.Simulation.Tests
{
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Mathematics.Statistics;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>
	/// Turns uniform random numbers into draws that follow the piecewise-linear density given by
	/// Points, by sampling the inverse CDF stored in Map.
	/// </summary>
	[DebuggerDisplay("Points={" + nameof(Points) + ".Length}")]
	public sealed class CustomProbabilityDistributionFunction : IProbabilityDistributionFunction
	{

		/// <summary>List of values that define the shape of the function</summary>
		/// <remarks>
		/// The keys MUST be in the [0,1> interval, and be separated from each other by the same distance.
		/// <para>Example: [ (0, 1); (0.25, 2); (0.5, 3); (0.75, 3) ]</para>
		/// <para>TIP: to spread the points evenly, you can use the following formula: <c>key = index / (points - 1)</c></para>
		/// The values MUST be in the [0,1] interval
		/// <para>Example: for a specific closed set of objects, you could quantify with the absolute probability of choosing each object</para>
		/// </remarks>
		public (double Key, double Value)[] Points { get; }

		/// <summary>Map of [0,1) => [0, 1) that correspond to the inverse cumulative probability distribution (CPDF<sup>-1</sup>)</summary>
		/// <remarks>Cannot be null or empty</remarks>
		public double[] Map { get; }

		/// <summary>Create a custom PDF from a list of arbitrary values that define the probability of distribution</summary>
		/// <param name="points">List of points that define the shape of the distribution. The keys MUST have been normalized between [0, 1).</param>
		/// <param name="resolution">Resolution of the map. Must be greater than 1</param>
		/// <example><c>new CustomProbabilityDistributionFunction([ (0.0, 1), (0.2, 5), (0.6, 2), (1, 10) ], 1000)</c></example>
		public CustomProbabilityDistributionFunction(IEnumerable<(double Key, double Value)> points, int resolution)
		{
			Contract.NotNull(points);
			Contract.GreaterOrEqual(resolution, 1);

			var p = Normalize(points);
			if (resolution < p.Length)
			{ // Map MUST have at least enough as many point as there are discontinuities in the probability fonction, otherwise it will be wrong!
				resolution = p.Length;
			}

			this.Points = p;
			// Map always has exactly resolution entries, never fewer than the normalized point
			// count.
			this.Map = GenerateMap(p, resolution);
		}

		/// <summary>Build a function based on a closed set of items, with the frequency of appearance of each item</summary>
		/// <param name="items">List of items in the set (this cannot change after calling this method!)</param>
		/// <param name="frequency">Selector that computes the frequency of each item</param>
		/// <remarks>The sum of the frequencies DO NOT have to be normalized (ex: items could have weights of 1, 2 or 3 and it would work)</remarks>
		public static CustomProbabilityDistributionFunction FromClosedSet<T>(ICollection<T> items, Func<T, double> frequency)
		{
			var points = new List<(double Key, double Value)>(items.Count);

			// Each item covers [n/Count, (n+1)/Count] with a flat density equal to its frequency.
			// For example, 4 items start at keys 0, 0.25, 0.5 and 0.75.
			double idx = 1.0 / items.Count;
			int n = 0;

			foreach (var item in items)
			{
				double f = frequency(item);
				points.Add((n * idx, f));
				points.Add(((n + 1) * idx, f));
				++n;
			}

			// At least 50000 map entries keep the inverse CDF fine-grained even for a handful of
			// items.
			return new CustomProbabilityDistributionFunction(points, Math.Max(points.Count, 50000));
		}


		/// <summary>Build a function based from a list of frequencies assigned to their index</summary>
		/// <param name="frequencies">List of frequencies, assigned to increasing indices starting from 0</param>
		public static CustomProbabilityDistributionFunction FromIndexedValues(ICollection<double> frequencies)
		{
			var points = new List<(double Key, double Value)>(frequencies.Count);

			double idx = 1.0 / frequencies.Count;
			int n = 0;

			foreach (var freq in frequencies)
			{
				points.Add((n * idx, freq));
				points.Add(((n + 1) * idx, freq));
				++n;
			}

			return new CustomProbabilityDistributionFunction(points, Math.Max(points.Count, 50000));
		}

		public static CustomProbabilityDistributionFunction FromIndexedValues(ICollection<int> frequencies)
		{
			var points = new List<(double Key, double Value)>(frequencies.Count);

			double idx = 1.0 / frequencies.Count;
			int n = 0;

			foreach (var freq0 in frequencies)
			{
				double freq = freq0;
				points.Add((n * idx, freq));
				points.Add(((n + 1) * idx, freq));
				++n;
			}

			return new CustomProbabilityDistributionFunction(points, Math.Max(points.Count, 50000));
		}

		/// <summary>Validate the list of points, add the missing bounds at 0 and 1, and sort them by key</summary>
		/// <param name="points">List of discreet points that define the PDF</param>
		/// <returns>List of sorted points. The number of entries might not match!</returns>
		public static (double Key, double Value)[] Normalize(IEnumerable<(double Key, double Value)> points)
		{
			// The count is only a capacity hint; sequences that are not collections start at 0.
			int n = (points as ICollection<(double, double)>)?.Count ?? 0;

			var list = new List<(double Key, double Value)>(n + 2);

			foreach (var point in points)
			{
				if (Math.Abs(point.Item1) > 1) throw new ArgumentException("Points must have keys between 0 and 1 (inclusive)");
				if (Math.Abs(point.Item2) < 0) throw new ArgumentException("Points must have positive values");

				list.Add(point);
			}

			// Zero-density padding makes the table span exactly [0, 1], which GetProbabilities
			// relies on. An empty sequence makes list[0] throw ArgumentOutOfRangeException.
			if (list[0].Key > 0) list.Insert(0, (0, 0));
			if (list[list.Count - 1].Key < 1) list.Add((1, 0));

			// OrderBy is stable, so points sharing a key keep their input order, and Interpolate
			// returns the first of such a pair.
			return list.OrderBy(x => x.Key).ToArray();
		}

		private static double Interpolate((double Key, double Value)[] points, int idx, double x)
		{
			// An out-of-range index yields zero density.
			if (idx < 0 || idx >= points.Length) return 0;
			// The last point has no right neighbour, so its value is held.
			if (idx == points.Length - 1)
			{
				return points[points.Length - 1].Value;
			}
			(double k0, double v0) = points[idx];
			(double k1, double v1) = points[idx + 1];
			if (k0 == k1)
			{ // infinite slope => outside of interpolation interval... Return first match
				return v0;
			}

			// f(x)		= (x - x0) / (x1 - x0) * (y1 - y0) + y0
			// let dx	= (x - x0) / (x1 - x0), [0, dx <= 1]
			// f(x)		= dx * (y1 - y0) + y0
			//			= dx * y1 - dx * y0 + y0

			double dx = (x - k0) / (k1 - k0);
			// Example: k0=0.2, v0=5, k1=0.6, v1=2 and x=0.4 give dx=0.5 and a result of 3.5.
			return v0 * (1 - dx) + v1 * dx;
		}

		/// <summary>Map a uniform double value, into a normal double value using a map</summary>
		private static double Translate(double[] points, double x)
		{
			// x = [0, 1] index in MAP table
			double dx = x * points.Length;
			// Expects x in [0,1). Example: Length 4 and x=0.6 give dx=2.4, so the result is 60% of
			// [2] plus 40% of [3].
			int idx = (int)dx;

			if (idx < 0) return points[0];
			if (idx == points.Length - 1) return points[idx];

			// interpolate between [idx] and [idx + 1]
			// dd = [0, 1]=> percent of [idx+1]
			double dd = dx - idx;
			return points[idx] * (1 - dd) + points[idx + 1] * dd;
		}

		private static double[] GetProbabilities((double Key, double Value)[] points, int resolution)
		{
			double[] pdf = new double[resolution];
			double[] xs = points.ToArray(t => t.Key);

			// xs[0] == 0

			double idx = resolution - 1;
			for (int n = 0; n < resolution; n++)
			{
				// Normalize yields at least two points, so resolution is at least 2 and the
				// divisor is never zero. Both 0 and 1 are sampled.
				double x = n / idx;

				// find the bounding points and interpolatethe values

				int i = Array.BinarySearch(xs, x);
				if (i < 0)
				{
					// A miss returns the complement of the next larger index; minus one gives the
					// left bound, so xs[i] <= x < xs[i+1].
					i = ~i - 1;
				}
				pdf[n] = Interpolate(points, i, x);
			}
			return pdf;
		}

		private static double[] GenerateMap((double Key, double Value)[] points, int resolution)
		{
			// Generate a map of PDF => CDF and inverse the mapping (CDF=>PDF)

			// list of probabilities for each index in a regular distribution of mapping [0, 1]
			double[] pdf = GetProbabilities(points, resolution);

			// compute the cumulative probabilities [0, 1] => [0, MAX_PDF]
			double cpdfMax = 0;
			for (int i = 0; i < pdf.Length; i++)
			{
				// pdf becomes the running sum in place. Example: densities 1, 2, 3 become 1, 3, 6,
				// and cpdfMax is 6.
				cpdfMax = (pdf[i] += cpdfMax);
			}

			var map = new double[resolution];

			// find the range of value we can project [0, 1> onto
			// => all x for which CDF(x) is > 0
			int n = 0;
			while (pdf[n] <= 0 && n < pdf.Length) ++n;
			// m backs off the flat tail where the running sum already reached its maximum, so
			// samples are not mapped into trailing zero-density slots.
			int m = pdf.Length - 1;
			while (pdf[m] >= cpdfMax && m > 0) --m;

			// Sample each probability stored in the array, to find the
			// Cumulative probability map map

			for (int i = 0; i < map.Length; i++)
			{
				// i => cdf

				double x = i * cpdfMax / resolution;

				// find the slot in the distribution that CDF(x) = y falls into
				// i.e.: CDF(idx) <= y < CDF(idx+1)
				int idx = Array.BinarySearch(pdf, x);
				// A miss gives the first slot whose running sum exceeds x.
				if (idx < 0)
				{
					idx = ~idx;
				}

				// The match might have more than one value (ex: all items y<.5 have the same frequency)
				// Just return the first matching index to keep the distribution even
				// example:
				// CDF	= 0.0, 0.0, 0.0, 0.0, 0.1, 0.2, 0.3, ...
				// MAP	= 0/11 .. 3/11 map to [0, 0] and [0/10, ..., 9/10] map to [4/11, ...]
				if (idx < n)
					idx = n;
				else if (idx > m)
					idx = m;
				else
				{
					while (idx + 1 < pdf.Length && pdf[idx] == pdf[idx + 1]) idx++;
				}

				// idx is between [0, N[
				// we want a normalized value so we need to divide by N
				map[i] = idx / ((double)resolution);
			}

			// With non-negative densities the running sum never decreases, so map values rise with
			// i, which the interpolation in Translate depends on.
			return map;
		}

		public double NextDouble(IRandomNumberGenerator rng)
		{
			double rnd = rng.NextDouble();

			// The result lies in [0,1) because map entries are idx/resolution with idx below
			// resolution.
			return Translate(this.Map, rnd);
		}

		public int Next(IRandomNumberGenerator rng, int minInclusive, int maxExclusive)
		{
			const int MAX_ATTEMPTS = 32;

			// get a distribution inside the MAP
			int attemps = MAX_ATTEMPTS;
			// When top is zero or negative, no draw passes the range check and all 32 attempts
			// run.
			int top = maxExclusive - minInclusive;
			int res = minInclusive;
			while (attemps-- > 0)
			{
				double rnd = rng.NextDouble();
				double src = Translate(this.Map, rnd);
				// The cast truncates toward zero; the check below catches any result outside the
				// range.
				res = (int)(minInclusive + src * top);
				if (res >= minInclusive && res < maxExclusive) return res;
			}
			// After 32 misses, fall back to an edge: maxExclusive - 1 if the last draw was at or
			// above minInclusive, otherwise minInclusive.
			return res >= minInclusive ? (maxExclusive - 1) : minInclusive;
		}


		public override string ToString()
		{
			return "CustomFunction(" + string.Join("; ", this.Points.Select(pt => $"{pt.Key}: {pt.Value}")) + ")";
		}
	}
}
