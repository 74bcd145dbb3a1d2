/*
 * Reads and writes MIME media type attributes as IppMimeMediaType. Readers skip missing or
 * null-valued members and decode with TryDecodeAsMimeMediaType, throwing a FormatException when
 * decoding fails. Writers store the given objects directly, with null mapped to IppValues.NoValue.
 * A list becomes a scalar for one item and an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as an IppMimeMediaType</summary>
		public IppMimeMediaType? MimeMediaType(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// null is returned only for an absent or null-valued member.
			return attr.TryDecodeAsMimeMediaType() ?? throw ErrorNotAValidMimeMediaType(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of IppMimeMediaType</summary>
		public IReadOnlyList<IppMimeMediaType>? MimeMediaTypes(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsMimeMediaType() ?? throw ErrorNotAValidMimeMediaType(name, attr) ];
			var values = new IppMimeMediaType[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsMimeMediaType() ?? throw ErrorNotAValidMimeMediaType(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an MimeMediaType</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void MimeMediaType(string name, IppMimeMediaType? value)
		{
			// A null value stores IppValues.NoValue rather than removing the member.
			Set(name, value ?? IppValues.NoValue);
		}

		public void MimeMediaTypes(string name, IEnumerable<IppMimeMediaType>? values)
		{
			// Materializes the input once; null or empty input stores IppValues.NoValue.
			IList<IppMimeMediaType>? items = values as IList<IppMimeMediaType> ?? values?.ToList();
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
				// Null entries keep their position, so the array length equals items.Count.
				foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendMimeMediaType(string name, IppMimeMediaType? value)
		{
			// Joins an existing array, turns a scalar into an array, or sets the value when the
			// member is absent.
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidMimeMediaType(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected MIME media type value");

		#endregion
	}

}
