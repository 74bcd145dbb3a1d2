namespace Renvolia.Collections.Caching
{
	using System;

	/// <summary>Cache of values by key, that may forget any entry to stay within its bounds</summary>
	public interface ICache<TKey, TValue>
	{
		/// <summary>Returns the cached value of <paramref name="key"/>, if it is still in the cache</summary>
		bool TryGetValue(TKey key, out TValue value);

		/// <summary>Returns the cached value of <paramref name="key"/>, or creates it with <paramref name="factory"/> and caches it</summary>
		TValue GetOrAdd(TKey key, Func<TKey, TValue> factory);
	}
}
