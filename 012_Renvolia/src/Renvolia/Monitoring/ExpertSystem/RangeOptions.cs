/*
 * Plain holder of range metadata that IpRange imports and exports. It offers a string hash over
 * its descriptive fields and a comparer that decides whether two option sets count as the same.
 * Subnet hands that comparer to its range dictionary as the value comparer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;

namespace Renvolia.Monitoring.ExpertSystem
{
	/// <summary>Options API for the module contract of IpRanges</summary>
	[DebuggerDisplay("Name = {Name}, Description = {Description}, IsBlackList = {IsBlackList}")]
	public sealed class RangeOptions
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string GeoSite { get; set; }
		public HashSet<string> CustomSnmpKeys { get; set; }
		public IList<string> Tags { get; set; }
		public Guid? LocationId { get; set; }
		public bool IsBlackList { get; set; }

		public override string ToString()
		{
			return "Name = " + this.Name + " Description = " + this.Description + " IsBlackList = " + this.IsBlackList;
		}

		/// <summary>
		/// Joins Name, Description, GeoSite, the SNMP keys and the tags with "-" and hashes the
		/// result with 32-bit FNV-1a; null fields and null collections join as empty text. Id,
		/// LocationId and IsBlackList do not affect the hash.
		/// </summary>
		public uint GetHash()
		{
			string communityParam = null;
			string tagsParam = null;
			if (this.CustomSnmpKeys != null)
			{
				communityParam = string.Join("-", this.CustomSnmpKeys);
			}

			if (this.Tags != null)
			{
				tagsParam = string.Join("-", this.Tags);
			}

			return Fnv1aHash32.FromString(string.Join("-", this.Name, this.Description, this.GeoSite, communityParam, tagsParam));
		}

		/// <summary>Compare RangeOptions based on their Name and Description.</summary>
		public sealed class Comparer : IComparer<RangeOptions>, IEqualityComparer<RangeOptions>
		{
			/// <summary>
			/// Private, so Default is the only instance.
			/// </summary>
			private Comparer()
			{
			}
			public bool Equals(RangeOptions x, RangeOptions y)
			{
				return Compare(x, y) == 0;
			}

			/// <summary>
			/// Hashes only the name, ignoring case, returning -1 for a null name or null options.
			/// This stays consistent with Equals, because equal options always have names that are
			/// equal ignoring case.
			/// </summary>
			public int GetHashCode(RangeOptions obj)
			{
				var name = obj?.Name;
				return name == null ? -1 : StringComparer.OrdinalIgnoreCase.GetHashCode(name);
			}

			/// <summary>
			/// Returns only 0 or -1, so it acts as an equality test rather than an ordering.
			/// Strings compare ignoring case, tags must match position by position, and SNMP keys
			/// must match as sets ignoring case. Id and LocationId are not compared.
			/// </summary>
			public int Compare(RangeOptions x, RangeOptions y)
			{
				var comparer = StringComparer.OrdinalIgnoreCase;

				//fast fail on same black list option
				//we dont want to merge any ranges together if one is blacklisted and the other not.
				if (x.IsBlackList != y.IsBlackList)
					return -1;

				if (comparer.Compare(x.Name, y.Name) != 0 ||
					comparer.Compare(x.Description, y.Description) != 0 ||
					comparer.Compare(x.GeoSite, y.GeoSite) != 0)
					return -1;

				if ((x.Tags == null && y.Tags != null) || (x.Tags != null && y.Tags == null))
					return -1;

				if (x.Tags != null && y.Tags != null)
				{
					if (x.Tags.Count != y.Tags.Count)
						return -1;

					for (var i = 0; i < x.Tags.Count; i++)
					{
						if (comparer.Compare(x.Tags[i], y.Tags[i]) != 0)
							return -1;
					}
				}

				if ((x.CustomSnmpKeys == null && y.CustomSnmpKeys != null) || (x.CustomSnmpKeys != null && y.CustomSnmpKeys == null))
					return -1;

				if (x.CustomSnmpKeys != null && y.CustomSnmpKeys != null)
				{
					var newSet = new HashSet<string>(x.CustomSnmpKeys, StringComparer.OrdinalIgnoreCase);
					if (!newSet.SetEquals(y.CustomSnmpKeys))
						return -1;
				}

				return 0;
			}

			public static readonly Comparer Default = new Comparer();
		}
	}
}
