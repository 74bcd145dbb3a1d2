/*
 * Maps a MAC address to a vendor name, and a vendor name to a short canonical id. Init builds the
 * vendor table once, on the first lookup, from s_compressedVendorsTable: a gzip buffer of records
 * that each hold an 8-character prefix, a one-byte length and that many bytes of name.
 * GetMacAddressVendor normalises the separator, takes the first eight characters and looks them up
 * ignoring case. GetCanonicalVendorId folds the many spellings of a vendor name into one of the
 * VENDOR_* ids through a separate, lazily built dictionary. The compressed table must be assigned
 * before the first lookup: Init discards it and is not run again once the table exists.
 */
using System;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using System.Text;

namespace Renvolia.Watchdoc.Monitoring
{
	using Renvolia.IO.Compression;

	/// <summary>Helper methods to identify a device based on its MAC Address</summary>
	public static class MacAddressHelper
	{

		/// <summary>
		/// Guards Init so that concurrent first lookups build the table only once.
		/// </summary>
		static object s_lock = new object();
		/// <summary>
		/// Null until Init finishes. Keys are the first 8 characters of a dashed MAC address, such
		/// as "AA-BB-CC", compared ignoring case, so "0a-1b-2c" and "0A-1B-2C" match.
		/// </summary>
		static Dictionary<string, string> s_macVendorsLookup;
#pragma warning disable SA1201
		/// <summary>
		/// Public and writable; Init reads it once and then sets it back to null, so a value
		/// assigned after the first lookup is never read.
		/// </summary>
		public static byte[] s_compressedVendorsTable;
#pragma warning restore SA1201
		/// <summary>
		/// The early return inside the lock covers a caller that saw a null table before another
		/// thread finished building it.
		/// </summary>
		static void Init()
		{
			lock (s_lock)
			{
				if (s_macVendorsLookup != null) return;
				// Preallocates room for 16384 entries so the dictionary does not rehash repeatedly
				// while it is filled.
				var table = new Dictionary<string, string>(16 * 1024, StringComparer.OrdinalIgnoreCase);

				// Liste complète : http://standards.ieee.org/cgi-bin/ouisearch?
				// Exemple :
				// 00-00-00   (hex)             XEROX CORPORATION
				// 000000     (base 16)                     XEROX CORPORATION
				//                                 M/S 105-50C
				//                                 WEBSTER NY 14580
				//                                 UNITED STATES


				if (s_compressedVendorsTable != null)
				{
					// The decompressed bytes are a flat run of records with no header or count;
					// the loop below reads until the end of the buffer.
					var real = GZipHelper.DecompressBuffer(s_compressedVendorsTable);

					// Drops the compressed bytes so they can be collected; the table cannot be
					// rebuilt from them afterwards.
					s_compressedVendorsTable = null;

					int p = 0;
					// Encoding.Default depends on the platform and runtime, and the record lengths
					// below are byte counts, not character counts.
					var enc = Encoding.Default;
					while (p < real.Length)
					{
						// Trace for a 20-byte name: 8 key bytes at p, then 1 length byte holding
						// 20, then 20 name bytes, so p advances by 29. Because the length fits in
						// one byte, a name is at most 255 bytes.
						string k = enc.GetString(real, p, 8); p += 8;
						int l = real[p]; ++p;
						string v = enc.GetString(real, p, l); p += l;

						// The indexer overwrites, so a repeated key keeps the name from the last
						// record instead of throwing.
						table[k] = v;
					}

					real = null;

					// Forces a full collection so the large decompressed buffer, whose last
					// reference was just cleared, is reclaimed right away.
					GC.Collect();
				}

				// Assigned only after the loop, so the field holds either null or the fully filled
				// dictionary.
				s_macVendorsLookup = table;
			}
		}

		/// <summary>
		/// Returns the vendor name for the first three octets, or null if the prefix is unknown or
		/// no table was supplied. Example: "00:1A:2B:3C:4D:5E" has no '-' and its first ':' is at
		/// index 2, so it becomes "00-1A-2B-3C-4D-5E" and "00-1A-2B" is looked up.
		/// </summary>
		public static string GetMacAddressVendor(string macAddress)
		{
			if (macAddress == null) throw new ArgumentNullException(nameof(macAddress));

			// Only the 17-character form (six pairs and five separators) is accepted;
			// "001A2B3C4D5E" is rejected here.
			if (macAddress.Length != 17)
			{
				throw new ArgumentException("Invalid MAC Address length: expecting 17 caracters!", nameof(macAddress));
			}

			// ensure correct format:
			//  - allow ':' in place of '-' for separator
			int p = macAddress.IndexOf('-');
			// A '-' anywhere skips the remaining format checks. A ':' at index 0, or no separator
			// at all, throws.
			if (p < 0)
			{
				p = macAddress.IndexOf(':');
				if (p > 0)
				{
					macAddress = macAddress.Replace(':', '-');
				}
				else
				{
					throw new ArgumentException(string.Format("Invalid MAC Address format for '{0}' : you must use '-' as separator", macAddress), nameof(macAddress));
				}
			}

			// The unlocked check is the cheap path; Init checks again under the lock.
			if (s_macVendorsLookup == null) Init();

			var vendorCode = macAddress.Substring(0, 8);

			string vendorName;
			if (!s_macVendorsLookup.TryGetValue(vendorCode, out vendorName))
			{
				return null;
			}
			return vendorName;
		}


		/// <summary>
		/// GetCanonicalVendorId returns these lowercase values, such as "km" for
		/// VENDOR_KONICAMINOLTA, not the constant names.
		/// </summary>
		private const string VENDOR_AKCP = "akcp";
		private const string VENDOR_APC = "apc";
		private const string VENDOR_APPLE = "apple";
		private const string VENDOR_BROTHER = "brother";
		private const string VENDOR_CANON = "canon";
		private const string VENDOR_CISCO = "cisco";
		private const string VENDOR_DELL = "dell";
		private const string VENDOR_DLINK = "dlink";
		private const string VENDOR_EPSON = "epson";
		private const string VENDOR_IBM = "ibm";
		private const string VENDOR_KONICAMINOLTA = "km";
		private const string VENDOR_KYOCERA = "kyocera";
		private const string VENDOR_LEXMARK = "lexmark";
		private const string VENDOR_HP = "hp";
		private const string VENDOR_MICROSOFT = "microsoft";
		private const string VENDOR_OCE = "oce";
		private const string VENDOR_OKI = "oki";
		private const string VENDOR_OLIVETTI = "olivetti";
		private const string VENDOR_PRINTRONIX = "printronix";
		private const string VENDOR_RARITAN = "raritan";
		private const string VENDOR_RICOH = "ricoh";
		private const string VENDOR_SAMSUNG = "samsung";
		private const string VENDOR_SHARP = "sharp";
		private const string VENDOR_TALLY = "tally";
		private const string VENDOR_TOSHIBA = "toshiba";
		private const string VENDOR_XEROX = "xerox";
		private const string VENDOR_ZEBRA = "zebra";

		/// <summary>
		/// Built on the first call to GetCanonicalVendorId; Lazy's default mode runs the factory
		/// only once, even when several threads make that first call together.
		/// </summary>
		private static readonly Lazy<Dictionary<string, string>> CanonicalVendorNames = new Lazy<Dictionary<string, string>>(() => ComputeCanonicalVendorNames());

		/// <summary>
		/// Keys are whole vendor strings, matched ignoring case but not trimmed. Several ids also
		/// map to themselves, so a canonical id passed back in returns unchanged. An entry
		/// differing from an existing key only by case makes Add throw when the Lazy is first read.
		/// </summary>
		private static Dictionary<string, string> ComputeCanonicalVendorNames()
		{
			// see https://gitlab.com/wireshark/wireshark/blob/master/manuf for details
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ VENDOR_AKCP, VENDOR_AKCP },

				{ "american power conversion corp", VENDOR_APC },

				{ "apple computer", VENDOR_APPLE },
				{ "apple computer inc", VENDOR_APPLE },
				{ "apple computer inc.", VENDOR_APPLE },
				{ "apple computer, inc.", VENDOR_APPLE },
				{ "apple inc", VENDOR_APPLE },
				{ "apple, inc", VENDOR_APPLE },
				{ "apple, inc.", VENDOR_APPLE },

				{ "brother industries, ltd.", VENDOR_BROTHER },

				{ "canon finetech inc.", VENDOR_CANON },
				{ "canon imaging systems inc.", VENDOR_CANON },
				{ "canon inc.", VENDOR_CANON },
				{ "canon korea business solutions inc.", VENDOR_CANON },

				{ VENDOR_CISCO, VENDOR_CISCO },
				{ "cisco consumer products, llc", VENDOR_CISCO },
				{ "cisco linksys llc", VENDOR_CISCO },
				{ "cisco spvtg", VENDOR_CISCO },
				{ "cisco systems", VENDOR_CISCO },
				{ "cisco systems inc.", VENDOR_CISCO },
				{ "cisco systems, inc.", VENDOR_CISCO },
				{ "cisco, service provider video technology group", VENDOR_CISCO },
				{ "cisco-linksys", VENDOR_CISCO },
				{ "cisco-linksys llc", VENDOR_CISCO },
				{ "cisco-linksys, llc", VENDOR_CISCO },

				{ "dell inc.", VENDOR_DELL },

				{ "d-link", VENDOR_DLINK },
				{ "d-link corporation", VENDOR_DLINK },
				{ "d-link international", VENDOR_DLINK },
				{ "d-link international pte limited", VENDOR_DLINK },
				{ "d-link systems, inc.", VENDOR_DLINK },

				{ "seiko epson corporation", VENDOR_EPSON },

				{ "hewlett packard", VENDOR_HP },
				{ "hewlett-packard", VENDOR_HP },
				{ "hewlett-packard co.", VENDOR_HP },
				{ "hewlett-packard company", VENDOR_HP },
				{ "hewlett-packard company - standards", VENDOR_HP },


				{ VENDOR_IBM, VENDOR_IBM },
				{ "ibm corp", VENDOR_IBM },
				{ "ibm corporation", VENDOR_IBM },
				{ "ibm japan, fujisawa mt+d", VENDOR_IBM },
				{ "international business machines", VENDOR_IBM },

				{ "konica minolta holdings, inc.", VENDOR_KONICAMINOLTA },

				{ "kyocera corporation", VENDOR_KYOCERA },
				{ "kyocera mita corporation", VENDOR_KYOCERA },

				{ "lexmark international inc.", VENDOR_LEXMARK },
				{ "lexmark international, inc.", VENDOR_LEXMARK },

				{ VENDOR_MICROSOFT, VENDOR_MICROSOFT },
				{ "microsoft corporation", VENDOR_MICROSOFT },
				{ "microsoft corp.", VENDOR_MICROSOFT },
				{ "microsoft xcg", VENDOR_MICROSOFT },

				{ "oce printing systems, gmbh", VENDOR_OCE },

				{ "oki electric industry co., ltd", VENDOR_OKI },
				{ "oki electric industry co., ltd.", VENDOR_OKI },

				{ VENDOR_OLIVETTI, VENDOR_OLIVETTI },
				{ "olivetti north america", VENDOR_OLIVETTI },

				{ "printronix, inc.", VENDOR_PRINTRONIX },

				{ "raritan computer, inc", VENDOR_RARITAN },

				{ "ricoh company ltd.", VENDOR_RICOH },
				{ "nrg systems inc", VENDOR_RICOH },

				{ "samsung electonics digital video system division", VENDOR_SAMSUNG },
				{ "samsung electro mechanics", VENDOR_SAMSUNG },
				{ "samsung electro mechanics co.,ltd.", VENDOR_SAMSUNG },
				{ "samsung electro-mechanics", VENDOR_SAMSUNG },
				{ "samsung electro-mechanics co., ltd.", VENDOR_SAMSUNG },
				{ "samsung electronics", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd.", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd., memory division", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd., storage system Division", VENDOR_SAMSUNG },
				{ "samsung electronics co.,ltd", VENDOR_SAMSUNG },
				{ "samsung electronics. co. ltd", VENDOR_SAMSUNG },
				{ "samsung eletronics co., ltd", VENDOR_SAMSUNG },
				{ "samsung heavy industries co., ltd.", VENDOR_SAMSUNG },
				{ "samsung techwin co.,ltd", VENDOR_SAMSUNG },
				{ "samsung thales", VENDOR_SAMSUNG },

				{ "sharp corporation", VENDOR_SHARP },

				{ "mannesmann tally corporation", VENDOR_TALLY },
				{ "mannesmann scangraphic gmbh", VENDOR_TALLY },
				{ "genicom corporation", VENDOR_TALLY },

				{ VENDOR_TOSHIBA, VENDOR_TOSHIBA },
				{ "toshiba corporation", VENDOR_TOSHIBA },

				{ "xerox corporation", VENDOR_XEROX },
				{ "fuji-xerox co. ltd.", VENDOR_XEROX },

				{ "zebra technologies corp.", VENDOR_ZEBRA },
			};
		}

		/// <summary>Normalise le nom d'un constructeur</summary>
		/// <param name="vendorName">Nom d'origine</param>
		/// <returns>Identifiant normalisé, ou null si ce constructeur n'as pas pu être identifié</returns>
		public static string GetCanonicalVendorId(string vendorName)
		{
			// Null or empty input returns null without building the dictionary. An unmatched name,
			// such as "apple" on its own, also gives null, since there is no partial matching.
			if (string.IsNullOrEmpty(vendorName)) return null;

			string id;
			if (CanonicalVendorNames.Value.TryGetValue(vendorName, out id)) return id;
			return null;
		}
	}

}
