/*
 * Reads and writes URI attributes. Readers skip missing or null-valued members, decode with
 * TryDecodeAsUri and throw a FormatException when that fails. The list reader reports the failing
 * index. Writers accept a string, a System.Uri or an IppUri. The list writers store
 * IppValues.NoValue for null or empty input, a single value through Set, and an IppArray for
 * several. The single-item branch goes through Set rather than the indexer, so a null result from
 * IppValues.Uri removes the member.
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

		/// <summary>
		/// A member that exists but cannot be decoded as a URI throws.
		/// </summary>
		public Uri? Uri(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			return attr.TryDecodeAsUri() ?? throw ErrorNotAValidUri(name, attr);
		}

		/// <summary>
		/// Accepts either shape a writer may have stored: an IppArray, or a single scalar.
		/// </summary>
		public IReadOnlyList<Uri>? Uris(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			if (attr is IppArray arr)
			{
				// An existing but empty array reads as an empty list, not as null.
				if (arr.Count == 0) return Array.Empty<Uri>();
				var values = new Uri[arr.Count];
				// The error names the position of the element that failed. Example: a bad element
				// at index 1 gives "index 1".
				for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsUri()?? throw ErrorNotAValidUriAtIndex(name, arr[i], i);
				return values;
			}
			else
			{
				// A scalar member comes back as a one-element list.
				return [ attr.TryDecodeAsUri() ?? throw ErrorNotAValidUri(name, attr) ];
			}
		}

		/// <summary>Set or update the value of an attribute that is encoded as an URI</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Uri(string name, string value)
		{
			// The string goes to IppValues.Uri, and Set removes the member if that returns null.
			Set(name, IppValues.Uri(value));
		}

		/// <summary>Set or update the value of an attribute that is encoded as an URI</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Uri(string name, Uri? value)
		{
			// Same as the string form, but starting from a System.Uri.
			Set(name, IppValues.Uri(value));
		}

		/// <summary>Set or update the value of an attribute that is encoded as an URI</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Uri(string name, IppUri? value)
		{
			Set(name, value ?? IppValues.NoValue);
		}

		public void Uris(string name, IEnumerable<string>? values)
		{
			// Materializes the input once, so the count checks and the loop agree.
			IList<string>? items = values as IList<string> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Uses Set, so a null result from IppValues.Uri removes the member instead of
				// throwing.
				Set(name, IppValues.Uri(items[0]));
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				// Each string goes through IppValues.Uri; the result is stored at the matching
				// index.
				foreach (var item in items)	arr[p++] = IppValues.Uri(item);
				this[name] = new IppArray(arr);
			}
		}

		public void Uris(string name, IEnumerable<Uri>? values)
		{
			IList<Uri>? items = values as IList<Uri> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// Uses Set here too, so a null item's conversion result can remove the member.
				Set(name, IppValues.Uri(items[0]));
			}
			else
			{
				var arr = new IppValue[items.Count];
				int p = 0;
				foreach (var item in items)	arr[p++] = IppValues.Uri(item);
				this[name] = new IppArray(arr);
			}
		}

		public void Uris(string name, IEnumerable<IppUri>? values)
		{
			IList<IppUri>? items = values as IList<IppUri> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
			}
			else if (items.Count == 1)
			{
				// A null single IppUri stores IppValues.NoValue.
				Set(name, items[0] ?? IppValues.NoValue);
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
		public void AppendUri(string name, string value)
		{
			// A null string appends IppValues.NoValue; otherwise IppUri.Return wraps the string.
			Append(name, value != null ? IppUri.Return(value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendUri(string name, Uri? value)
		{
			// Same null handling as the string overload.
			Append(name, value != null ? IppUri.Return(value) : IppValues.NoValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendUri(string name, IppUri? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidUri(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected URI value");

		/// <summary>
		/// Like ErrorNotAValidUri, but it also reports the element's position within the array.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidUriAtIndex(string name, IppValue? attr, int index) => new FormatException($"IPP value at index {index} of attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected URI value");

		#endregion

	}
}
