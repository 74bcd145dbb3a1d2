namespace System.Collections.Generic
{
	/// <summary>
	/// KeyValuePair.Deconstruct, which .NET Framework 4.8 does not provide, so that a pair is taken
	/// apart in a foreach or a deconstruction. Declared internally.
	/// </summary>
	internal static class KeyValuePairExtensions
	{
		public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
		{
			key = pair.Key;
			value = pair.Value;
		}
	}
}
