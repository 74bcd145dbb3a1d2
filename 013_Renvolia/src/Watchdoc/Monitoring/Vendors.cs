/*
 * Provides a fixed set of printer vendors, each with a lower-cased Id, a display Name and a
 * ModelPrefix, and a case-insensitive lookup table keyed by Id. The table is built from the static
 * fields when the class is first used, so the fields must stay initialized before it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System;
using System.Linq;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.Monitoring
{
	public static class Vendors
	{

		#region Static constructor...

		/// <summary>
		/// Only vendors listed in this array can be found by GetVendorById or GetVendors.
		/// Dictionary.Add throws if two entries share an Id, and the comparer ignores case.
		/// </summary>
		private static ReadOnlyDictionary<string, Vendor> CreateVendorsTable()
		{
			var dic = new Dictionary<string, Vendor>(StringComparer.OrdinalIgnoreCase);
			foreach (var it in new [] { Brother, Canon, Dell, HP, KonicaMinolta, Kyocera, Lexmark, Oce, Seine, Xerox })
			{
				dic.Add(it.Id, it);
			}
			return dic.AsReadOnly();
		}

		#endregion

		public static readonly Vendor Brother = new Vendor("brother", "Brother", null);
		public static readonly Vendor Canon = new Vendor("canon", "Canon", null);
		public static readonly Vendor Dell = new Vendor("dell", "Dell", null);
		public static readonly Vendor HP = new Vendor("hp", "Hewlett-Packard", "HP ");
		public static readonly Vendor KonicaMinolta = new Vendor("km", "Konica Minolta", null);
		public static readonly Vendor Kyocera = new Vendor("kyocera", "Kyocera", null);
		public static readonly Vendor Lexmark = new Vendor("lexmark", "Lexmark", null);
		public static readonly Vendor Oce = new Vendor("oce", "Océ", "Oce ");
		public static readonly Vendor Ricoh = new Vendor("ricoh", "Ricoh", null);
		public static readonly Vendor Samsung = new Vendor("samsung", "Samsung", null);
		public static readonly Vendor Seine = new Vendor("seine", "SEINE Technologies", "Pantum ");
		public static readonly Vendor Xerox = new Vendor("xerox", "Xerox", null);

		/// <summary>
		/// Static initializers run in textual order, so this field must stay below the Vendor
		/// fields; if it were placed above them, CreateVendorsTable would read null entries and
		/// fail on it.Id.
		/// </summary>
		internal static readonly ReadOnlyDictionary<string, Vendor> VendorsById = CreateVendorsTable();

		public static Vendor GetVendorById(string id)
		{
			if (id == null) throw new ArgumentNullException(nameof(id));

			// With the case-insensitive comparer, "HP" and "hp" both find the HP vendor, while an
			// unknown id returns null.
			if (!VendorsById.TryGetValue(id, out var vendor)) return null;
			return vendor;
		}

		public static ICollection<Vendor> GetVendors()
		{
			// ToList copies the values into a new list, so callers can change the result without
			// touching the table.
			return VendorsById.Values.ToList();
		}

	}

	[DebuggerDisplay("Id={Id}, Name={Name}")]
	public sealed class Vendor
	{

		public string Id { get; }
		public string Name { get; }
		public string ModelPrefix { get; }

		public Vendor(string id, string name, string modelPrefix)
		{
			this.Id = id.ToLowerInvariant();
			this.Name = name ?? id;
			// When no prefix is given it becomes the name plus a space, for example "Canon ".
			if (modelPrefix == null) modelPrefix = this.Name + " ";

			this.ModelPrefix = modelPrefix;
		}

		public override string ToString()
		{
			// The doubled braces in the interpolated string are literal braces, so Canon prints as
			// "{canon}".
			return $"{{{this.Id}}}";
		}
	}

}
