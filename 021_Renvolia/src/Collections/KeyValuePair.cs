namespace Renvolia.Collections
{
	using System.Collections.Generic;

	/// <summary>Builds key/value pairs with their types inferred</summary>
	public static class KeyValuePair
	{
		public static KeyValuePair<TKey, TValue> Create<TKey, TValue>(TKey key, TValue value)
		{
			return new KeyValuePair<TKey, TValue>(key, value);
		}
	}
}
