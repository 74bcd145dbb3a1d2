using System.Collections.Generic;

namespace Renvolia.Collections
{
	/// <summary>Counts how many times each distinct value was seen (null values are not counted)</summary>
	public sealed class DistinctCounterDictionary<TKey> : Dictionary<TKey, int>
	{
		public DistinctCounterDictionary(int capacity) : base(capacity)
		{ }

		/// <summary>Counts one more occurrence of <paramref name="key"/></summary>
		public void Increment(TKey key)
		{
			if (key == null) return;
			TryGetValue(key, out int count);
			this[key] = count + 1;
		}
	}
}
