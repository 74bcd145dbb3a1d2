/*
 * Reads and writes an attribute whose value is a list of nested arrays. The reader requires the
 * member itself to be an IppArray and each element to be an IppArray as well. The writer always
 * stores an IppArray, even for a single item.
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

		/// <summary>Return the values of an attribute that is encoded as a list of arrays</summary>
		public IReadOnlyList<IppArray>? Collections(string name, bool strict = false)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// Unlike the other list readers, a scalar member is not wrapped into a list; it is
			// rejected with a FormatException.
			if (attr is not IppArray arr) throw ErrorNotAValidArray(name, attr);
			var values = new IppArray[arr.Count];
			// A non-array element throws an error that carries its index. Example: an integer at
			// index 2 throws with "index 2".
			for (int i = 0; i < arr.Count; i++) values[i] = arr[i] as IppArray ?? throw ErrorNotAValidArrayAtIndex(name, arr[i], i);
			return values;
		}

		public void Collections(string name, IEnumerable<IppArray>? values)
		{
			IList<IppArray>? items = values as IList<IppArray> ?? values?.ToList();
			if (items == null || items.Count == 0)
			{
				Set(name, IppValues.NoValue);
				return;
			}
			// There is no one-item branch here, so [x] is stored as an array holding x, not as x
			// itself.
			var arr = new IppValue[items.Count];
			int p = 0;
			// Null entries are kept in place as IppValues.NoValue.
			foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
			this[name] = new IppArray(arr);
		}

		#region Helpers...

		private static Exception ErrorNotAValidArray(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected array value.");

		private static Exception ErrorNotAValidArrayAtIndex(string name, IppValue? attr, int index) => new FormatException($"IPP value at index {index} of attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected array value.");

		#endregion
	}

}
