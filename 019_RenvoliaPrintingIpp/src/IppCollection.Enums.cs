/*
 * Reads and writes enum-valued attributes through a generic struct enum T. Readers skip missing or
 * null-valued members and decode with TryDecodeAsEnum<T>, throwing a FormatException when that
 * fails. Writers build values with IppValues.Enum or take an IppEnum directly. The list writers
 * store IppValues.NoValue for null or empty input, a scalar for one item and an IppArray for
 * several.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime;
	using System.Runtime.CompilerServices;

	public partial class IppCollection
	{

		/// <summary>Return the value of an attribute that is encoded as an integer value</summary>
		public T? Enum<T>(string name) where T : struct, Enum
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// The ?? throw means a present member that cannot be decoded as T raises an error
			// instead of reading as null.
			return attr.TryDecodeAsEnum<T>() ?? throw ErrorNotAValidEnum(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of integer values</summary>
		public IReadOnlyList<T>? Enums<T>(string name) where T : struct, Enum
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list of T.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsEnum<T>() ?? throw ErrorNotAValidEnum(name, attr) ];
			var values = new T[arr.Count];
			// The first element that fails to decode aborts the whole read.
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsEnum<T>() ?? throw ErrorNotAValidEnum(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an integer value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enum<T>(string name, T? value) where T : struct, Enum
		{
			// The nullable value is passed straight to IppValues.Enum; Set removes the member if
			// that call returns null.
			Set(name, IppValues.Enum(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enum(string name, IppEnum? value)
		{
			Set(name, value ?? IppValues.NoValue);
		}

		public void Enums<T>(string name, IEnumerable<T>? values) where T : struct, Enum
		{
			// The input is materialized once, so the count checks and the loop see the same items.
			IList<T>? items = values as IList<T> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// A single item is stored as a scalar, which Enums<T>(name) reads back as a
				// one-element list.
				this[name] = IppValues.Enum(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items)	arr[p++] = IppValues.Enum(item);
				this[name] = new IppArray(arr);
			}
		}

		public void Enums<T>(string name, IEnumerable<T?>? values) where T : struct, Enum
		{
			// The nullable-element overload follows the same empty, one and many rules, and passes
			// each T? to IppValues.Enum unchanged.
			IList<T?>? items = values as IList<T?> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				this[name] = IppValues.Enum(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// Each element, including a null one, goes through IppValues.Enum, so the array
				// length equals items.Count.
				foreach (var item in items)	arr[p++] = IppValues.Enum(item);
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendEnum<T>(string name, T value) where T : struct, Enum
		{
			Append(name, IppValues.Enum(value));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendEnum<T>(string name, T? value) where T : struct, Enum
		{
			// A null value appends IppValues.NoValue.
			Append(name, value.HasValue ? IppValues.Enum(value.Value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendEnum(string name, IppEnum? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidEnum(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected enum-like value");

		#endregion
	}

}
