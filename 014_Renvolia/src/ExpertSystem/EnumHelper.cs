/*
 * Converts an int to a value of enum type T only when Enum.IsDefined finds that value declared in
 * T; any other value yields a default instead.
 */
using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.ExpertSystem
{
	public static class EnumHelper
	{
		public static bool TryCast<T>(int value, out T result)
		{
			result = default(T);

			if (Enum.IsDefined(typeof(T), value))
			{
				// Boxing the int lets it be unboxed as T, which works when T's underlying type is
				// int.
				result = (T)(object)value;
				return true;
			}

			return false;
		}

		[Pure]
		public static T CastOrDefault<T>(int value, T defaultValue = default(T))
		{
			if (!Enum.IsDefined(typeof(T), value))
				return defaultValue;

			return (T)(object)value;
		}

		[Pure]
		public static T TryCastOrDefault<T>(int? nullableValue, T defaultValue = default(T))
		{
			if (!nullableValue.HasValue)
				return defaultValue;

			return CastOrDefault(nullableValue.Value, defaultValue);
		}
	}
}
