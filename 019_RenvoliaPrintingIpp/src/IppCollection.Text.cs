/*
 * Reads and writes text attributes as strings or IppText objects. Readers skip missing or
 * null-valued members and call TryDecodeAsText with the strict flag, throwing a FormatException
 * when that yields nothing. The single-value writers can enforce a maximum length through
 * EnsureMaxLength before storing. The list writer stores IppValues.NoValue for null or empty
 * input, a scalar for one item and an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as a text string</summary>
		public string? Text(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// strict goes straight to TryDecodeAsText; a failed decode throws instead of returning
			// null.
			return attr.TryDecodeAsText(strict) ?? throw ErrorNotAValidText(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of text strings</summary>
		public IReadOnlyList<string>? Texts(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsText(strict) ?? throw ErrorNotAValidText(name, attr) ];
			var values = new string[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsText(strict)?? throw ErrorNotAValidText(name, arr[i]);
			return values;
		}

		public void Text(string name, string value, int? maxLen = null)
		{
			// The check happens before Set, so text longer than maxLen throws and nothing is
			// stored.
			if (maxLen != null) EnsureMaxLength(name, value, maxLen.Value);
			Set(name, IppValues.Text(value));
		}

		public void Text(string name, IppText? value, int? maxLen = null)
		{
			// A null IppText passes the check, since only non-null strings are measured, and
			// stores IppValues.NoValue.
			if (maxLen != null) EnsureMaxLength(name, value?.Value, maxLen.Value);
			Set(name, value ?? IppValues.NoValue);
		}

		public void Texts(string name, IEnumerable<string>? values)
		{
			IList<string>? items = values as IList<string> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// No length limit is applied on the list path.
				this[name] = IppValues.Text(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// p fills arr from 0 to items.Count - 1.
				foreach (var item in items)	arr[p++] = IppValues.Text(item);
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendText(string name, string value)
		{
			Append(name, IppValues.Text(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendText(string name, IppText? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...
		
		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception ErrorNotAValidText(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected text-like value.");

		#endregion
	}

}
