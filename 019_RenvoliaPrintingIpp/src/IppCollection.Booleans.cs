/*
 * Reads and writes boolean attributes of the collection. Each reader looks the name up in Members
 * and treats a missing member, or one whose value IsNull, as absent. It then decodes with
 * TryDecodeAsBoolean and throws a FormatException from ErrorNotAValidBoolean when decoding yields
 * nothing. The list writer stores IppValues.NoValue for null or empty input, a bare scalar for one
 * item and an IppArray for several, so the list reader accepts both a scalar and an array.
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

		/// <summary>Return the value of an attribute that is encoded as a boolean value</summary>
		public bool? Boolean(string name)
		{
			// For a bool? return type, default is null, so an absent member and a null-valued
			// member both read as null, not false.
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return default;
			return attr.TryDecodeAsBoolean() ?? throw ErrorNotAValidBoolean(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of boolean values</summary>
		public IReadOnlyList<bool>? Booleans(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member comes back as a one-element list. This is what lets a value written
			// by the one-item branch of Booleans(name, values) read back as a list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsBoolean() ?? throw ErrorNotAValidBoolean(name, attr) ];
			var values = new bool[arr.Count];
			// Every element must decode. The first one that fails aborts the whole read, and the
			// error reports that element's own tag.
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsBoolean() ?? throw ErrorNotAValidBoolean(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an boolean value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Boolean(string name, bool value)
		{
			// Uses the indexer rather than Set, so the member is always overwritten and never
			// removed; the indexer setter throws on a null value.
			this[name] = IppValues.Boolean(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Boolean(string name, bool? value)
		{
			Set(name, IppValues.Boolean(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Boolean(string name, IppBoolean? value)
		{
			Set(name, value ?? IppValues.NoValue);
		}

		public void Booleans(string name, IEnumerable<bool>? values)
		{
			// Reuses the caller's list when it already is one. Otherwise it enumerates the
			// sequence exactly once, so Count and the loop below see the same items.
			IList<bool>? items = values as IList<bool> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Example: [true] stores the scalar IppValues.True, while [true, false] falls
				// through to the branch below and stores a two-element IppArray.
				this[name] = items[0] ? IppValues.True : IppValues.False;
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// p runs from 0 to items.Count - 1, which matches the length of arr.
				foreach (var item in items)	arr[p++] = item ? IppValues.True : IppValues.False;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendBoolean(string name, bool value)
		{
			Append(name, IppBoolean.Return(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendBoolean(string name, bool? value)
		{
			// A null value appends IppValues.NoValue, so the slot still gets an element.
			Append(name, value.HasValue ? IppBoolean.Return(value.Value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendBoolean(string name, IppBoolean? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// The NoInlining attribute keeps the exception construction out of callers' bodies. A null
		/// attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidBoolean(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected boolean value");

		#endregion
	}

}
