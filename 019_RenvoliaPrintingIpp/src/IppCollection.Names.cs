/*
 * Reads and writes name attributes as strings or IppName objects. Readers skip missing or
 * null-valued members and call TryDecodeAsName with the strict flag, throwing a FormatException
 * when that yields nothing. The single-value writers can enforce a maximum length before storing.
 * The two list writers store IppValues.NoValue for null or empty input, a scalar for one item and
 * an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as a name string</summary>
		public string? Name(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// strict goes straight to TryDecodeAsName; a failed decode throws instead of returning
			// null.
			return attr.TryDecodeAsName(strict) ?? throw ErrorNotAValidName(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of name strings</summary>
		public IReadOnlyList<string>? Names(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsName(strict) ?? throw ErrorNotAValidName(name, attr) ];
			var values = new string[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsName(strict)?? throw ErrorNotAValidName(name, arr[i]);
			return values;
		}

		public void Name(string name, string value, int? maxLen = null)
		{
			// The length is checked before Set, so an oversized name leaves the member untouched.
			if (maxLen != null) EnsureMaxLength(name, value, maxLen.Value);
			Set(name, IppValues.Name(value));
		}

		public void Name(string name, IppName? value, int? maxLen = null)
		{
			// A null IppName skips the length check and stores IppValues.NoValue.
			if (maxLen != null) EnsureMaxLength(name, value?.Value, maxLen.Value);
			Set(name, value ?? IppValues.NoValue);
		}

		public void Names(string name, IEnumerable<string>? values)
		{
			IList<string>? items = values as IList<string> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Strings go through IppValues.Name; no length limit applies on the list path.
				this[name] = IppValues.Name(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items)	arr[p++] = IppValues.Name(item);
				this[name] = new IppArray(arr);
			}
		}

		public void Names(string name, IEnumerable<IppName>? values)
		{
			// For IppName input, the objects are stored as given.
			IList<IppName>? items = values as IList<IppName> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// A null single entry becomes IppValues.NoValue, because the indexer setter throws
				// on null.
				this[name] = items[0] ?? IppValues.NoValue;
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendName(string name, string value)
		{
			Append(name, IppValues.Name(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendName(string name, IppName? value)
		{
			// A null value appends IppValues.NoValue so the slot still exists.
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...
		
		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception ErrorNotAValidName(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected name-like value.");

		#endregion
	}

}
