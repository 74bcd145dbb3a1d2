/*
 * Reads and writes integer attributes. Readers skip missing or null-valued members and decode with
 * TryDecodeAsInteger, throwing a FormatException when that fails. Writers wrap values with
 * IppInteger.Return or IppValues.Integer, and map a null IppInteger to IppValues.NoValue. The list
 * writer stores IppValues.NoValue for null or empty input, a scalar for one item and an IppArray
 * for several.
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
		public int? Integer(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A member that exists but does not decode as a number throws; it does not read as
			// null.
			return attr.TryDecodeAsInteger() ?? throw ErrorNotAValidNumber(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of integer values</summary>
		public IReadOnlyList<int>? Integers(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member comes back as a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsInteger() ?? throw ErrorNotAValidNumber(name, attr) ];
			var values = new int[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsInteger() ?? throw ErrorNotAValidNumber(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an integer value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Integer(string name, int value)
		{
			// Writes through the indexer, so the member is always overwritten.
			this[name] = IppValues.Integer(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Integer(string name, int? value)
		{
			// Set removes the member if IppValues.Integer returns null for this input.
			Set(name, IppValues.Integer(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Integer(string name, IppInteger? value)
		{
			Set(name, value ?? IppValues.NoValue);
		}

		public void Integers(string name, IEnumerable<int>? values)
		{
			// The input is materialized once, so Count and the loop agree.
			IList<int>? items = values as IList<int> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Example: [7] stores one IppInteger; [7, 8] would store a two-element IppArray.
				this[name] = IppInteger.Return(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// p fills arr from 0 to items.Count - 1.
				foreach (var item in items)	arr[p++] = IppInteger.Return(item);
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendInteger(string name, int value)
		{
			Append(name, IppInteger.Return(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendInteger(string name, int? value)
		{
			// A null value appends IppValues.NoValue so the slot is still created.
			Append(name, value.HasValue ? IppInteger.Return(value.Value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendInteger(string name, IppInteger? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidNumber(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected number-like value");

		#endregion
	}

}
