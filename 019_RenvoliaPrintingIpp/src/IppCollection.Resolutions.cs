/*
 * Reads and writes resolution attributes as IppResolution. Readers skip missing or null-valued
 * members and decode with TryDecodeAsResolution, throwing a FormatException when that fails.
 * Writers accept either one value used for both axes, separate x and y values, or an existing
 * IppResolution. In each case the unit defaults to IppResolutionUnit.Dpi. A list becomes a scalar
 * for one item and an IppArray for several.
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

		/// <summary>Return the value of an attribute that is encoded as an IppResolution</summary>
		public IppResolution? Resolution(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// null is returned only for an absent or null-valued member.
			return attr.TryDecodeAsResolution() ?? throw ErrorNotAValidResolution(name, attr);
		}

		/// <summary>Return the values of an attribute that is encoded as a list of IppResolution</summary>
		public IReadOnlyList<IppResolution>? Resolutions(string name)
		{
			if (!this.Members.TryGetValue(name, out var attr) || attr.IsNull()) return null;
			// A scalar member is wrapped into a one-element list.
			if (attr is not IppArray arr) return [ attr.TryDecodeAsResolution() ?? throw ErrorNotAValidResolution(name, attr) ];
			var values = new IppResolution[arr.Count];
			for (int i = 0; i < values.Length; i++) values[i] = arr[i].TryDecodeAsResolution() ?? throw ErrorNotAValidResolution(name, arr[i]);
			return values;
		}

		/// <summary>Set or update the value of an attribute that is encoded as an Resolution</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Resolution(string name, int value, IppResolutionUnit unit = IppResolutionUnit.Dpi)
		{
			// The single-value form hands value and unit to IppValues.Resolution; the unit is Dpi
			// unless given.
			Set(name, IppValues.Resolution(value, unit));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Resolution(string name, int x, int y, IppResolutionUnit unit = IppResolutionUnit.Dpi)
		{
			// Example: Resolution("r", 600, 300) builds a resolution of 600 by 300 in Dpi.
			Set(name, IppValues.Resolution(x, y, unit));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Resolution(string name, IppResolution? value)
		{
			// A null value stores IppValues.NoValue rather than removing the member.
			Set(name, value ?? IppValues.NoValue);
		}

		public void Resolutions(string name, IEnumerable<IppResolution>? values)
		{
			// Materializes the input once; null or empty input stores IppValues.NoValue.
			IList<IppResolution>? items = values as IList<IppResolution> ?? values?.ToList();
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
				foreach (var item in items)	arr[p++] = item ?? IppValues.NoValue;
				this[name] = new IppArray(arr);
			}
		}

		#region Append...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendResolution(string name, int value, IppResolutionUnit unit = IppResolutionUnit.Dpi)
		{
			// Like the setters, the append forms default the unit to Dpi.
			Append(name, IppValues.Resolution(value, unit));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendResolution(string name, int x, int y, IppResolutionUnit unit = IppResolutionUnit.Dpi)
		{
			// Appends the new resolution to an existing array, or starts one from a scalar; see
			// Append.
			Append(name, IppValues.Resolution(x, y, unit));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AppendResolution(string name, IppResolution? value)
		{
			Append(name, value ?? IppValues.NoValue);
		}

		#endregion

		#region Helpers...
		
		/// <summary>
		/// A null attr is reported with the NoValue tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorNotAValidResolution(string name, IppValue? attr) => new FormatException($"IPP Attribute '{name}' was of type {(attr != null ? attr.Tag : IppTag.NoValue)} instead of expected resolution value");

		#endregion
	}

}
