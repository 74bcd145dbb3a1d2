/*
 * Reads and writes charset attributes of the collection. Readers skip missing or null-valued
 * members, decode with TryDecodeAsCharset and throw a FormatException when decoding fails. Writers
 * store the given IppCharset objects directly, using IppValues.NoValue in place of null. A list is
 * collapsed to a scalar when it has one item and becomes an IppArray when it has several.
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

		/// <summary>Return the value of an attribute that is encoded as an IppCharset</summary>
		public IppCharset? Charset(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// The ?? throw turns a failed decode into an exception, so null is returned only for a
			// missing or null-valued member.
			return attr.TryDecodeAsCharset() ?? throw ErrorNotAValidCharset(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of IppCharset</summary>
		public IReadOnlyList<IppCharset>? Charsets(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsCharset() ?? throw ErrorNotAValidCharset(name, attr) ];
			var values = new IppCharset[arr.Count];
			// The first element that fails to decode stops the read with an error naming that
			// element's tag.
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsCharset() ?? throw ErrorNotAValidCharset(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an Charset</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Charset(string name, IppCharset? value)
		{
			Set(name, value ?? IppValues.NoValue);
		}

		public void Charsets(string name, IEnumerable<IppCharset>? values)
		{
			// The sequence is materialized at most once, so the count checks and the loop agree.
			IList<IppCharset>? items = values as IList<IppCharset> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// A null entry becomes IppValues.NoValue rather than being passed to the indexer,
				// whose setter throws on null.
				this[name] = items[0] ?? IppValues.NoValue;
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// Null entries keep their position as IppValues.NoValue, so the array length
				// always equals items.Count.
				foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendCharset(string name, IppCharset? value)
		{
			// Adds to an existing array, turns a scalar into an array, or sets the value when the
			// member is absent; see Append.
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidCharset(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected charset value");

		#endregion
	}

}
