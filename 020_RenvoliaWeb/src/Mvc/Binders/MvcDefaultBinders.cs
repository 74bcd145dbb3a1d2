/*
 * Converts request string tokens into typed values for MVC binding. A static table maps common
 * primitives, their nullable forms, byte arrays and Color to converter delegates. For any other
 * type an enum or Nullable<T> converter is built on demand; otherwise the lookup returns null,
 * which Bind turns into InvalidOperationException. Non-nullable converters map null or empty
 * tokens to the type's default and nullable ones map them to null; numbers are parsed with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Web.Mvc.Binders
{
	internal static class MvcDefaultBinders
	{

		/// <summary>
		/// Written only by this initializer and afterwards only read. For byte[], null gives null
		/// while an empty token decodes to an empty array. For Color, empty gives Color.Empty, and
		/// a value such as "#FF0000" goes through ColorTranslator.FromHtml.
		/// </summary>
		private static readonly Dictionary<Type, Func<string, object>> s_binders = new Dictionary<Type, Func<string, object>>(TypeEqualityComparer.Default)
		{
			{ typeof(string), ToString },
			{ typeof(bool), ToBoolean },
			{ typeof(int), ToInt32 },
			{ typeof(long), ToInt64 },
			{ typeof(float), ToSingle },
			{ typeof(double), ToDouble },
			{ typeof(decimal), ToDecimal },
			{ typeof(DateTime), ToDateTime },
			{ typeof(Guid), ToGuid },
			{ typeof(uint), ToUInt32 },
			{ typeof(ulong), ToUInt64 },

			// Nullable variants

			{ typeof(bool?), ToNullableBoolean },
			{ typeof(int?), ToNullableInt32 },
			{ typeof(long?), ToNullableInt64 },
			{ typeof(float?), ToNullableSingle },
			{ typeof(double?), ToNullableDouble },
			{ typeof(decimal?), ToNullableDecimal },
			{ typeof(DateTime?), ToNullableDateTime },
			{ typeof(Guid?), ToNullableGuid },
			{ typeof(uint?), ToNullableUInt32 },
			{ typeof(ulong?), ToNullableUInt64 },
			{ typeof(byte[]), t => t == null ? null : Convert.FromBase64String(t) },

			// Special

			{ typeof(Color), t => String.IsNullOrEmpty(t) ? Color.Empty : ColorTranslator.FromHtml(t) },
		};

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToString(string token) => token;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToBoolean(string token) => String.IsNullOrEmpty(token) ? false : StringConverters.ToBoolean(token, defaultValue: false);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableBoolean(string token) => StringConverters.ToBoolean(token);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToInt32(string token) => String.IsNullOrEmpty(token) ? 0 : Convert.ToInt32(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableInt32(string token) => !String.IsNullOrEmpty(token) ? Convert.ToInt32(token, NumberFormatInfo.InvariantInfo) : (int?) null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToUInt32(string token) => String.IsNullOrEmpty(token) ? 0U : Convert.ToUInt32(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableUInt32(string token) => !String.IsNullOrEmpty(token) ? Convert.ToUInt32(token, NumberFormatInfo.InvariantInfo) : (uint?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToInt64(string token) => String.IsNullOrEmpty(token) ? 0L : Convert.ToInt64(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableInt64(string token) => !String.IsNullOrEmpty(token) ? Convert.ToInt64(token, NumberFormatInfo.InvariantInfo) : (long?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToUInt64(string token) => String.IsNullOrEmpty(token) ? 0UL : Convert.ToUInt64(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableUInt64(string token) => !String.IsNullOrEmpty(token) ? Convert.ToUInt64(token, NumberFormatInfo.InvariantInfo) : (ulong?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToSingle(string token) => String.IsNullOrEmpty(token) ? 0f : Convert.ToSingle(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableSingle(string token) => !String.IsNullOrEmpty(token) ? Convert.ToSingle(token, NumberFormatInfo.InvariantInfo) : (float?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToDouble(string token) => String.IsNullOrEmpty(token) ? 0.0 : Convert.ToDouble(token, NumberFormatInfo.InvariantInfo);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableDouble(string token) => !String.IsNullOrEmpty(token) ? Convert.ToDouble(token, NumberFormatInfo.InvariantInfo) : (double?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToDecimal(string token) => String.IsNullOrEmpty(token) ? 0.0M : Convert.ToDecimal(token, NumberFormatInfo.InvariantInfo);
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableDecimal(string token) => !String.IsNullOrEmpty(token) ? Convert.ToDecimal(token, NumberFormatInfo.InvariantInfo) : (decimal?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToDateTime(string token) => String.IsNullOrEmpty(token) ? DateTime.MinValue : StringConverters.ParseDateTime(token);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableDateTime(string token) => !String.IsNullOrEmpty(token) ? StringConverters.ParseDateTime(token) : (DateTime?)null;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToGuid(string token) => String.IsNullOrEmpty(token) ? Guid.Empty : Guid.Parse(token);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static object ToNullableGuid(string token) => !String.IsNullOrEmpty(token) ? Guid.Parse(token) : (Guid?)null;

		/// <summary>
		/// Table hits return a shared delegate. Runtime binders are not stored, so each call for an
		/// enum or a Nullable of a type missing from the table builds a new delegate.
		/// </summary>
		public static Func<string, object> GetBinderForType(Type type)
		{
			if (s_binders.TryGetValue(type, out var binder)) return binder;

			return TryCreateRuntimeBinder(type);
		}

		private static Func<string, object> TryCreateRuntimeBinder(Type type)
		{

			// Enum.Parse ignores case here, accepts numeric strings, and throws ArgumentException
			// for names it does not define.
			if (type.IsEnum)
			{
				var binder = CreateEnumBinder(type);
				if (binder != null) return binder;
			}

			if (type.IsGenericType)
			{
				// For a Nullable<MyEnum>, GetUnderlyingType returns MyEnum, whose enum binder is
				// then wrapped to map empty tokens to null.
				var underlyingType = Nullable.GetUnderlyingType(type);
				if (underlyingType != null)
				{
					var binder = CreateNullableBinder(type, underlyingType);
					if (binder != null) return binder;
				}
			}

			// no conversion possible
			return null;
		}

		private static Func<string, object> CreateEnumBinder(Type enumType)
		{
			// Computed once when the binder is built; the lambda returns this boxed default for
			// every null or empty token.
			object defaultValue = TypeHelper.GetDefaultValue(enumType);
			return token => String.IsNullOrEmpty(token) ? defaultValue : Enum.Parse(enumType, token, ignoreCase: true);
		}

		private static Func<string, object> CreateNullableBinder(Type nullableType, Type valueType)
		{
			// Recursing through GetBinderForType lets the inner type come from the table or from
			// the enum path.
			var valueBinder = GetBinderForType(valueType);
			if (valueBinder == null) return null;

			return token => !String.IsNullOrEmpty(token) ? valueBinder.Invoke(token) : null;
		}

		public static object Bind(string token, Type type)
		{
			var binder = GetBinderForType(type);
			if (binder == null)
			{
				// FailNoBinderForType always throws, so the call below only runs with a non-null
				// binder.
				FailNoBinderForType(type);
			}
			return binder(token);
		}

		private static void FailNoBinderForType(Type type)
		{
			throw new InvalidOperationException($"Cannot bind to type '{TypeHelper.GetFriendlyName(type)}'");
		}

		/// <summary>
		/// Typed convenience over Bind(string, Type); the result is still boxed as object.
		/// </summary>
		public static object Bind<T>(string token)
		{
			return Bind(token, typeof(T));
		}

	}

}
