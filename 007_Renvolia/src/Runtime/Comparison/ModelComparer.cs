namespace Renvolia.Runtime.Comparison
{
	using Renvolia.Serialization.Json;

	/// <summary>Compares models by value, through the JSON that each one gives</summary>
	public static class ModelComparer
	{

		/// <summary>True when both models are null, or when both give the same JSON value</summary>
		public static bool Equals<T>(T x, T y)
		{
			if (x == null || y == null) return x == null && y == null;
			return JsonValue.FromValue(x).Equals(JsonValue.FromValue(y));
		}
	}
}
