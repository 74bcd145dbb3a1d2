/*
 * Supplies a built-in table of printer facts, each pairing a key with a boolean value and scoping
 * it by Vendor, ProductVendor and/or Model. GetDefaultFacts builds the whole table on each call,
 * and Version is an integer exposed alongside it. Vendors lists lowercase vendor identifiers whose
 * values match the vendor strings the facts spell out as literals.
 */
namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	public static class FactsInit
	{
		/// <summary>
		/// Integer published with the default facts; a changed table would need a new value here
		/// for anything that compares it.
		/// </summary>
		public static readonly int Version = 2;

		/// <summary>
		/// Identifiers are all lowercase, e.g. "km" or "hp", the same spelling used in the Vendor
		/// and ProductVendor strings of the default facts.
		/// </summary>
		public static class Vendors
		{
			public const string KM = "km";
			public const string Samsung = "samsung";
			public const string Brother = "brother";
			public const string Canon = "canon";
			public const string Datacard = "datacard";
			public const string Dell = "dell";
			public const string Epson = "epson";
			public const string Kyocera = "kyocera";
			public const string Lexmark = "lexmark";
			public const string HP = "hp";
			public const string Oce = "oce";
			public const string Oki = "oki";
			public const string Olivetti = "olivetti";
			public const string Pwg = "pwg";
			public const string Riso = "riso";
			public const string Seine = "seine";
			public const string Sharp = "sharp";
			public const string Toshiba = "toshiba";
			public const string Xerox = "xerox";
			public const string Zebra = "zebra";
		}

		/// <summary>
		/// Builds new fact objects and a new array on every call, so a caller that edits the result
		/// does not change what later callers get.
		/// </summary>
		public static PrinterDbFact[] GetDefaultFacts()
		{
			return new[]
			{
				new PrinterDbFact()
				{
					// A model usually gets one fact per capability key: "t630" has color, fax,
					// scan and mfp all false, while "x466dte" has color false but scan and mfp
					// true and no fax fact. The "ignore.lifecycle.reversewaste" facts set only
					// Vendor or only ProductVendor and leave Model unset, and "xerox" gets one of
					// each. The "bizhub 4020" fact pairs Vendor "km" with ProductVendor "lexmark".
					Key = "temp_fact_is_color_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t630"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_fax_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t630"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_scan_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t630"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_mfp",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t630"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_color_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t640"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_scan_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t640"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_fax_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t640"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_mfp",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "t640"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_color_capable",
					Value = false,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "x466dte"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_scan_capable",
					Value = true,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "x466dte"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_mfp",
					Value = true,
					ProductVendor = "lexmark",
					Vendor = "lexmark",
					Model = "x466dte"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_fax_capable",
					Value = true,
					ProductVendor = "kyocera",
					Vendor = "kyocera",
					Model = "taskalfa 3501i"
				},
				new PrinterDbFact()
				{
					Key = "ignore.lifecycle.reversewaste",
					Value = true,
					Vendor = "sharp"
				},
				new PrinterDbFact()
				{
					Key = "ignore.lifecycle.reversewaste",
					Value = true,
					ProductVendor = "xerox"
				},
				new PrinterDbFact()
				{
					Key = "ignore.lifecycle.reversewaste",
					Value = true,
					Vendor = "xerox"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_color_capable",
					Value = true,
					Vendor = "xerox",
					ProductVendor = "xerox",
					Model = "phaser 8400dx"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_fax_capable",
					Value = true,
					Vendor = "km",
					ProductVendor = "lexmark",
					Model = "bizhub 4020"
				},
				new PrinterDbFact()
				{
					Key = "temp_fact_is_color_capable",
					Value = true,
					ProductVendor = "hp",
					Vendor = "hp",
					Model = "color laserjet flow mfp m880"
				},
			};
		}
	}
}
