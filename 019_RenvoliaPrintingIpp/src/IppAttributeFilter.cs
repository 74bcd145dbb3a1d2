namespace Renvolia.Printing.Ipp
{
	using System.Diagnostics;
	using System.Runtime.CompilerServices;

	/// <summary>Filter for a list of attribute names to include in a response</summary>
	[DebuggerDisplay("Count={Count}")]
	public readonly struct IppAttributeFilter
	{

		/// <summary>
		/// All holds a null set. ShouldInclude then accepts every name, and Filter returns the
		/// source.
		/// </summary>
		public static readonly IppAttributeFilter All = new(default(HashSet<string>));

		/// <summary>Set of fully-qualified attribute names to include in a response (only if present in the original collection)</summary>
		/// <remarks>Will be null or empty if <see cref="All"/></remarks>
		public readonly HashSet<string>? Names;

		public IppAttributeFilter(int capacity)
		{
			this.Names = new HashSet<string>(capacity, StringComparer.Ordinal);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IppAttributeFilter(HashSet<string>? names)
		{
			this.Names = names;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool ShouldInclude(string name) => this.Names?.Contains(name) ?? true;

		public int Count => this.Names?.Count ?? 0;

		public override string ToString()
		{
			return this.Names is not { Count: > 0} ? "all" : string.Join(", ", this.Names);
		}

		/// <summary>Construct a filter from an array of "requested-attributes" names</summary>
		public static IppAttributeFilter Return(params string[]? names)
		{
			// "all" only counts as the first name. For example, ["all"] gives All, while
			// ["job-id", "all"] filters on both as literal names.
			if (names is null or [] or [ "all", .. ]) return All;
			var set = new HashSet<string>(names, StringComparer.Ordinal);
			return new IppAttributeFilter(set);
		}

		/// <summary>Construct a filter from a sequence of "requested-attributes" names</summary>
		public static IppAttributeFilter Return(IReadOnlyList<string>? names)
		{
			if (names is null or { Count: 0 } or [ "all", .. ]) return All;
			var set = new HashSet<string>(names, StringComparer.Ordinal);
			return new IppAttributeFilter(set);
		}

		/// <summary>Parse an attribute value as an IPP Collection</summary>
		/// <param name="value">Either a string or a sequence of strings</param>
		public static IppAttributeFilter? Return(IppValue? value)
		{
			// No value or an empty array returns null, which is distinct from All.
			if (value.IsNull()) return null;

			string name;
			var array = value as IppArray;
			if (array is not null)
			{
				if (array.Count == 0) return null;
				// With several names, "all" is kept as a literal name and does not turn into All.
				if (array.Count > 1)
				{ // multiple values
					var set = new HashSet<string>(array.Count, StringComparer.Ordinal);
					foreach (var attr in array)
					{
						set.Add(attr.TryDecodeAsString() ?? throw IppCollection.ErrorNotAValidKeyword("requested-attributes", attr));
					}
					return new IppAttributeFilter(set);
				}
				name = array[0].TryDecodeAsString() ?? throw IppCollection.ErrorNotAValidKeyword("requested-attributes", array[0]);
			}
			else
			{
				name = value.TryDecodeAsString() ?? throw IppCollection.ErrorNotAValidKeyword("requested-attributes", value);
			}

			if (name == "all") return All;

			return new IppAttributeFilter(new HashSet<string>(1, StringComparer.Ordinal) { name });
		}

		/// <summary>Filter a collection of attributes to only include the requested set of names</summary>
		/// <remarks>If the filter is <see cref="All"/>, the original set is returned, or a copy, depending on <see cref="alwaysCopy"/> parameter.</remarks>
		public IppCollection Filter(IppCollection source, bool alwaysCopy = false)
		{
			var set = this.Names;
			// A null or empty set passes everything. Without alwaysCopy the caller gets the source
			// instance itself, so changes to the result also change the source.
			if (set is null or { Count: 0 }) return alwaysCopy ? new IppCollection(source) : source;

			var result = new IppCollection(set.Count);
			// Output order follows the set's enumeration, not the order of the source. Requested
			// names missing from the source are skipped.
			foreach (var name in set)
			{
				if (source.TryGetValue(name, out var value))
				{
					result[name] = value;
				}
			}

			return result;
		}

		/// <summary>Filter a collection of attributes to only include the requested set of names</summary>
		/// <remarks>If the filter is <see cref="All"/>, the original set is returned, or a copy, depending on <see cref="alwaysCopy"/> parameter.</remarks>
		public IppCollection Filter(IppCollection source, out IppCollection? unsupported, bool alwaysCopy = false)
		{
			unsupported = null;
			var set = this.Names;
			if (set is null or { Count: 0 }) return alwaysCopy ? new IppCollection(source) : source;

			var result = new IppCollection(set.Count);
			foreach (var name in set)
			{
				if (source.TryGetValue(name, out var value))
				{
					result[name] = value;
				}
				else
				{
					(unsupported ??= new IppCollection())[name] = IppValues.NoValue;
				}
			}

			return result;
		}
	}

}
