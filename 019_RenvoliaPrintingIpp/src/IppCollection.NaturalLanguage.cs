/*
 * Reads and writes natural-language attributes as IppNaturalLanguage. Readers skip missing or
 * null-valued members and decode with TryDecodeAsNaturalLanguage, throwing a FormatException when
 * that fails. Writers store the given objects directly, mapping null to IppValues.NoValue. A list
 * becomes a scalar for one item and an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as an IppNaturalLanguage</summary>
		public IppNaturalLanguage? NaturalLanguage(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A member that exists but cannot be decoded throws; it does not read as null.
			return attr.TryDecodeAsNaturalLanguage() ?? throw ErrorNotAValidNaturalLanguage(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of IppNaturalLanguage</summary>
		public IReadOnlyList<IppNaturalLanguage>? NaturalLanguages(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsNaturalLanguage() ?? throw ErrorNotAValidNaturalLanguage(name, attr) ];
			var values = new IppNaturalLanguage[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsNaturalLanguage() ?? throw ErrorNotAValidNaturalLanguage(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an NaturalLanguage</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void NaturalLanguage(string name, IppNaturalLanguage? value)
		{
			// A null value stores IppValues.NoValue rather than removing the member.
			Set(name, value ?? IppValues.NoValue);
		}

		public void NaturalLanguages(string name, IEnumerable<IppNaturalLanguage>? values)
		{
			// Materializes the input once; null or empty input stores IppValues.NoValue.
			IList<IppNaturalLanguage>? items = values as IList<IppNaturalLanguage> ?? values?.ToList();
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

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendNaturalLanguage(string name, IppNaturalLanguage? value)
		{
			// Appends to an existing array, turns a scalar into an array, or sets the value when
			// the member is absent.
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidNaturalLanguage(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected natural language value");

		#endregion
	}

}
