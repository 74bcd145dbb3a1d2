/*
 * Reads and writes integer-range attributes as IppRangeOfInteger. Readers skip missing or
 * null-valued members and decode with TryDecodeAsRange, throwing a FormatException when that
 * fails. Writers take either a from/to pair, which IppValues.Range builds, or an existing range
 * object, with null mapped to IppValues.NoValue. A list becomes a scalar for one item and an
 * IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as an IppRangeOfInteger</summary>
		public IppRangeOfInteger? Range(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// null is returned only for an absent or null-valued member.
			return attr.TryDecodeAsRange() ?? throw ErrorNotAValidRange(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of IppRangeOfInteger</summary>
		public IReadOnlyList<IppRangeOfInteger>? Ranges(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsRange() ?? throw ErrorNotAValidRange(name, attr) ];
			var values = new IppRangeOfInteger[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsRange() ?? throw ErrorNotAValidRange(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an range of integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Range(string name, int from, int to)
		{
			// The bounds are handed to IppValues.Range as given; nothing here checks their order.
			Set(name, IppValues.Range(from, to));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Range(string name, IppRangeOfInteger? value)
		{
			// Passing null stores IppValues.NoValue instead of removing the member.
			Set(name, value ?? IppValues.NoValue);
		}

		public void Ranges(string name, IEnumerable<IppRangeOfInteger>? values)
		{
			// Materializes the input once, so the count and the loop agree; null or empty input
			// stores IppValues.NoValue.
			IList<IppRangeOfInteger>? items = values as IList<IppRangeOfInteger> ?? values?.ToList();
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
				// Null entries keep their position as IppValues.NoValue.
				foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendRange(string name, int from, int to)
		{
			// Adds the new range to an existing array, or starts one from a scalar; see Append.
			Append(name, IppValues.Range(from, to));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendRange(string name, IppRangeOfInteger? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidRange(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected integer range value");

		#endregion
	}

}
