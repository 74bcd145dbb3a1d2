/*
 * Reads and writes keyword attributes as strings. Readers skip missing or null-valued members and
 * call TryDecodeAsKeyword with the caller's strict flag, throwing a FormatException when that
 * yields nothing. The single-value writers can enforce a maximum length through EnsureMaxLength
 * before anything is stored. The list writer stores IppValues.NoValue for null or empty input, a
 * scalar for one item and an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as a keyword string</summary>
		public string? Keyword(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// strict is passed unchanged to TryDecodeAsKeyword, which decides what it accepts.
			return attr.TryDecodeAsKeyword(strict) ?? throw ErrorNotAValidKeyword(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of keyword strings</summary>
		public IReadOnlyList<string>? Keywords(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsKeyword(strict) ?? throw ErrorNotAValidKeyword(name, attr) ];
			var values = new string[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsKeyword(strict)?? throw ErrorNotAValidKeyword(name, arr[i]);
			return values;
		}

		public void Keyword(string name, string value, int? maxLen = null)
		{
			// The length check runs before Set, so an oversized value throws and leaves the
			// collection unchanged. Example: "abcdef" with maxLen 5 throws because 6 > 5.
			if (maxLen != null) EnsureMaxLength(name, value, maxLen.Value);
			Set(name, IppValues.Keyword(value));
		}

		public void Keyword(string name, IppKeyword? value, int? maxLen = null)
		{
			// For a null IppKeyword the checked string is null, which EnsureMaxLength accepts.
			if (maxLen != null) EnsureMaxLength(name, value?.Value, maxLen.Value);
			Set(name, value ?? IppValues.NoValue);
		}

		public void Keywords(string name, IEnumerable<string>? values)
		{
			IList<string>? items = values as IList<string> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// The list writer applies no length limit.
				this[name] = IppValues.Keyword(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items) arr[p++] = IppValues.Keyword(item);
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendKeyword(string name, string value)
		{
			Append(name, IppValues.Keyword(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendKeyword(string name, IppKeyword? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...
		
		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception ErrorNotAValidKeyword(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected keyword value.");

		#endregion
	}

}
