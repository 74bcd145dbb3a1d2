/*
 * Reads and writes date-time attributes as DateTimeOffset. Readers skip missing or null-valued
 * members and decode with TryDecodeAsDateTime, throwing a FormatException when that yields
 * nothing. Writers wrap values with IppDateTime.Return or IppValues.DateTime. The list writers
 * store IppValues.NoValue for null or empty input, a scalar for one item and an IppArray for
 * several. The nullable list writer turns each null entry into IppValues.NoValue.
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

		/// <summary>Return the value of an attribute that is encoded as a DateTime value</summary>
		public DateTimeOffset? DateTime(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// null is returned only for an absent or null-valued member; any other member that
			// does not decode throws.
			return attr.TryDecodeAsDateTime() ?? throw ErrorNotAValidDateTime(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of DateTime values</summary>
		public IReadOnlyList<DateTimeOffset>? DateTimes(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsDateTime() ?? throw ErrorNotAValidDateTime(name, attr) ];
			var values = new DateTimeOffset[arr.Count];
			// The first element that fails to decode aborts the read.
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsDateTime() ?? throw ErrorNotAValidDateTime(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an DateTime value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void DateTime(string name, DateTimeOffset value)
		{
			// Set removes the member if the value it is given is null.
			Set(name, IppValues.DateTime(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void DateTime(string name, DateTimeOffset? value)
		{
			Set(name, IppValues.DateTime(value));
		}

		public void DateTimes(string name, IEnumerable<DateTimeOffset>? values)
		{
			// The input is materialized once, so the count and the loop agree.
			IList<DateTimeOffset>? items = values as IList<DateTimeOffset> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Example: a single date is stored as one IppDateTime, not as a one-element array.
				this[name] = IppDateTime.Return(items[0]);
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items) arr[p++] = IppDateTime.Return(item);
				this[name] = new IppArray(arr);
			}
		}

		public void DateTimes(string name, IEnumerable<DateTimeOffset?>? values)
		{
			// Same shape as the non-nullable overload, except that null entries are allowed.
			IList<DateTimeOffset?>? items = values as IList<DateTimeOffset?> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				var item = items[0];
				// A single null entry stores IppValues.NoValue rather than removing the member.
				this[name] = item.HasValue ? IppDateTime.Return(item.Value) : IppValues.NoValue;
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// Nulls keep their position, so array index i matches input index i.
				foreach (var item in items) arr[p++] = item.HasValue ? IppDateTime.Return(item.Value) : IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendDateTime(string name, DateTimeOffset value)
		{
			Append(name, IppDateTime.Return(value));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendDateTime(string name, DateTimeOffset? value)
		{
			// A null value appends IppValues.NoValue so the slot still exists.
			Append(name, value.HasValue ? IppDateTime.Return(value.Value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendDateTime(string name, IppDateTime? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidDateTime(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected date-like value");

		#endregion
	}

}
