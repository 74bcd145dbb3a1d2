using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Renvolia.Mathematics.Statistics
{
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
    using Renvolia.Diagnostics.Contracts;
    using NodaTime;
    using NodaTime.Text;

    /// <summary>Représente un ensemble d'élements pouvant être sélectionnés et répétés aléatoirement chacun avec une probabilité différente</summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class RandomItemSelector<T>
    {
        /// <summary>
        /// The list is stored as given, not copied, and every draw re-reads Count, so changing it
        /// outside changes the pool.
        /// </summary>
        public readonly List<T> Items;
        public readonly IProbabilityDistributionFunction Function;

        public RandomItemSelector(List<T> items, IProbabilityDistributionFunction function)
        {
            this.Items = items;
            this.Function = function;
        }

        /// <summary>Choose an item from the pool, using the specified random number generator</summary>
        public T ChooseOne(IRandomNumberGenerator rng)
        {
            // Function.Next must return an index in [0, Count); any other value makes the list
            // indexer throw.
            return this.Items[this.Function.Next(rng, 0, this.Items.Count)];
        }

        /// <summary>Choose multiple items from the pool, using the specified random number generator</summary>
        public T[] ChooseMany(IRandomNumberGenerator rng, int count)
        {
            // A zero count gives an empty array, and a negative count makes the array allocation
            // throw.
            var res = new T[count];
            var items = this.Items;
            var func = this.Function;
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = items[func.Next(rng, 0, items.Count)];
            }
            return res;
        }

        /// <summary>Simulate the evolution of the pool with the specified number of randomly choosen items</summary>
        public int[] GetDistribution(IRandomNumberGenerator rng, int iterations)
        {
            return this.Function.GetDistribution(rng, this.Items.Count, iterations);
        }

        /// <summary>Simulate the evolution of the pool with the specified number of randomly choosen items</summary>
        public int?[] GetDistributionOrNull(IRandomNumberGenerator rng, int iterations)
        {
            return this.Function.GetDistributionOrNull(rng, this.Items.Count, iterations);
        }

        /// <summary>
        /// Pairs the items with values by position: item i goes with the i-th value, in the order
        /// the collection enumerates.
        /// </summary>
        public List<(T, TValue)> Zip<TValue>(ICollection<TValue> values)
        {
            Contract.NotNull(values, nameof(values));
            var items = this.Items;
            // Sizes must match exactly, so no item is left unpaired and no value is dropped.
            if (values.Count != this.Items.Count) throw new InvalidOperationException("The collection must have the same size as the number of items in the pool.");
            var tuples = new List<(T, TValue)>(items.Count);
            int i = 0;
            foreach (var x in values)
            {
                tuples.Add((items[i++], x));
            }
            return tuples;
        }

        public override string ToString()
        {
            return $"Items={this.Items.Count}, PDF={this.Function}";
        }
    }
}
