/*
 * Treats two configuration builders as the same item when their ItemType and GetItemKey values
 * match, and ignores all other properties.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia;

	public sealed class SameIdBuilderComparer : IEqualityComparer<IConfigurationBuilder>
	{

		public static readonly SameIdBuilderComparer Default = new SameIdBuilderComparer();

		/// <summary>
		/// The constructor is private, so callers use the shared Default instance.
		/// </summary>
		private SameIdBuilderComparer()
		{}

		public bool Equals(IConfigurationBuilder? x, IConfigurationBuilder? y)
		{
			if (x is null) return (y is null);
			if (y is null) return false;
			return x.ItemType == y.ItemType && x.GetItemKey() == y.GetItemKey();
		}

		public int GetHashCode(IConfigurationBuilder? obj)
		{
			if (obj is null) return 0;
			return HashCodes.Combine(obj.ItemType.GetHashCode(), obj.GetItemKey().GetHashCode());
		}
	}

}
