// ReSharper disable RedundantNameQualifier
namespace Renvolia.Mathematics.Statistics
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.Metrics.Simulation.Tests;

	/// <summary>
	/// Pairs a list of items with a probability distribution function to build a
	/// RandomItemSelector. Each overload null-checks items, turns the input into a list, derives or
	/// takes a function, and passes both to the constructor.
	/// </summary>
	public static class RandomItemSelector
    {
        public static Renvolia.Mathematics.Statistics.RandomItemSelector<T> FromClosedSet<T>(System.Collections.Generic.IEnumerable<T> items, Renvolia.Mathematics.Statistics.IProbabilityDistributionFunction function)
        {
			Contract.NotNull(items);
			Contract.NotNull(function);
            // A List<T> argument is passed on without copying; any other sequence is enumerated
            // once into a new list.
            return new Renvolia.Mathematics.Statistics.RandomItemSelector<T>(items as System.Collections.Generic.List<T> ?? items.ToList<T>(), function);
        }

        public static Renvolia.Mathematics.Statistics.RandomItemSelector<T> FromClosedSet<T>(System.Collections.Generic.IEnumerable<T> items, Func<T, double> probability)
        {
			Contract.NotNull(items);
			Contract.NotNull(probability);
            var list = items as System.Collections.Generic.List<T> ?? items.ToList<T>();
            // The weights are derived from the same list instance that the selector receives,
            // keeping the items and their probabilities aligned.
            var function = Renvolia.Monitoring.Metrics.Simulation.Tests.CustomProbabilityDistributionFunction.FromClosedSet(list, probability);
            return new Renvolia.Mathematics.Statistics.RandomItemSelector<T>(list, function);
        }

        public static Renvolia.Mathematics.Statistics.RandomItemSelector<TValue> FromClosedSet<TElement, TValue>(System.Collections.Generic.IEnumerable<TElement> items, Func<TElement, TValue> selector, Func<TElement, double> probability)
        {
			Contract.NotNull(items);
			Contract.NotNull(probability);
            var list = items as System.Collections.Generic.List<TElement> ?? items.ToList<TElement>();
            // Weights and projected values are both produced from the same list in the same order.
            // The weight at position i therefore belongs to the value at position i.
            var function = Renvolia.Monitoring.Metrics.Simulation.Tests.CustomProbabilityDistributionFunction.FromIndexedValues(list.Select<TElement, double>(probability).ToList<double>());
            return new Renvolia.Mathematics.Statistics.RandomItemSelector<TValue>(list.Select<TElement, TValue>(selector).ToList<TValue>(), function);
        }

        public static Renvolia.Mathematics.Statistics.RandomItemSelector<int> FromIndexedValues(System.Collections.Generic.IEnumerable<double> items, int start = 0)
        {
			Contract.NotNull(items);
			var list = items as System.Collections.Generic.List<double> ?? items.ToList<double>();
            var function = Renvolia.Monitoring.Metrics.Simulation.Tests.CustomProbabilityDistributionFunction.FromIndexedValues(list);
            // The items are consecutive integers beginning at start. For example, weights {0.2,
            // 0.5, 0.3} with start 1 give items {1, 2, 3}, and position i is paired with start +
            // i.
            return new Renvolia.Mathematics.Statistics.RandomItemSelector<int>(System.Linq.Enumerable.Range(start, list.Count).ToList<int>(), function);
        }

        public static Renvolia.Mathematics.Statistics.RandomItemSelector<int> FromIndexedValues(System.Collections.Generic.IEnumerable<int> items, int start = 0)
        {
			Contract.NotNull(items);
			// Integer weights are widened to double so they can go through the same function
			// builder as the double overload.
			var list = items.Select<int, double>(x => x).ToList<double>();
            var function = Renvolia.Monitoring.Metrics.Simulation.Tests.CustomProbabilityDistributionFunction.FromIndexedValues(list);
            return new Renvolia.Mathematics.Statistics.RandomItemSelector<int>(System.Linq.Enumerable.Range(start, list.Count).ToList<int>(), function);
        }
    }
}
