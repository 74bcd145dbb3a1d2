/*
 * Maps MAC address prefixes and free-form manufacturer names to vendor information. A prefix table
 * is built once, under a lock, by decompressing CompressedVendorsTable and parsing it into a
 * case-insensitive dictionary. PreLoad and GetMacAddressVendor both trigger that build, and the
 * raw table is released afterwards. GetMacAddressVendor normalizes an address to dash form and
 * looks up its first three octets. Separately, GetCanonicalVendorId maps spelled-out company names
 * to short lowercase vendor IDs through a lazily built dictionary. CompressedVendorsTable has to
 * be assigned before the first lookup or PreLoad, since the build happens only once.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Renvolia.Monitoring.ExpertSystem
{
	public static class MacAddressHelper
	{
		/// <summary>
		/// Guards the one-time build in Init; lookups read MacVendorsLookup without taking it.
		/// </summary>
		private static readonly object s_lock = new object();
		/// <summary>
		/// Stays null until Init publishes a fully populated dictionary; once set it is never
		/// replaced, so a non-null value means the table is ready for readers.
		/// </summary>
		private static Dictionary<string, string> MacVendorsLookup;

		public static void PreLoad()
		{
			// Unlocked fast check; Init repeats the test under the lock so that concurrent callers
			// build the table only once.
			if (MacVendorsLookup == null)
			{
				Init();
			}
		}

		private static void Init()
		{
			lock(s_lock)
			{
				// Another thread may have finished the build while this one waited for the lock.
				if (MacVendorsLookup != null) return;

				// Filled in a local and published only at the end, so readers that skip the lock
				// never see a half-built dictionary; keys compare case-insensitively, so lowercase
				// hex input matches whatever case the table stores.
				var lookup = new Dictionary<string,string>(16384, StringComparer.OrdinalIgnoreCase);
				// With no table assigned, an empty dictionary is still published, so every later
				// lookup returns null and the table is never loaded afterwards.
				if (CompressedVendorsTable != null)
				{
					byte[] buff = GZipHelper.DecompressBuffer(CompressedVendorsTable);
					// Drops this class's reference to the compressed bytes once decoded; a later
					// Init never reaches this point because of the early return above.
					CompressedVendorsTable = null;
					// Each record is an 8-byte prefix key, one length byte, then that many bytes
					// of vendor name; a record with a 3-byte name takes 8 + 1 + 3 = 12 bytes, and
					// p advances by exactly that.
					int p = 0;
					var encoding = System.Text.Encoding.Default;
					while (p < buff.Length)
					{
						// To be found, a key must equal the first 8 characters of a dash-separated
						// address, such as 00-11-22.
						var mac = encoding.GetString(buff, p, 8);
						p += 8;
						// A single byte, so a vendor name is at most 255 bytes; a buffer that ends
						// mid-record makes this read or GetString throw.
						int len = buff[p++];
						var vendor = encoding.GetString(buff, p, len);
						p += len;
						// Uses the indexer rather than Add, so a repeated prefix keeps the last
						// vendor instead of throwing.
						lookup[mac] = vendor;
					}
					// Forces a collection so that the decompressed buffer, now unreferenced, can
					// be reclaimed right away.
					GC.Collect();
				}
				MacVendorsLookup = lookup;
			}
		}

		/// <summary>
		/// Lookup the hardware vendor for a MAC address
		/// </summary>
		/// <param name="macAddress">MAC Address: either 00-11-22-33-44-55 (Windows-style) or 00:11:22:33:44:55 (Linux-style)</param>
		/// <returns>Name of the hardware vendor, according to the MAC registration authority, or null if manufacturer is not found (cf http://standards.ieee.org/regauth/oui/oui.txt)</returns>
		public static string GetMacAddressVendor(string macAddress)
		{
			Contract.NotNull(macAddress, nameof(macAddress));
			// 17 characters is six two-digit octets plus five separators.
			if (macAddress.Length != 17) throw new ArgumentException("Invalid MAC Address length: expecting 17 characters!", nameof(macAddress));

			// Any dash means the address is taken as-is; only colon-separated input is rewritten,
			// e.g. 00:11:22:33:44:55 becomes 00-11-22-33-44-55.
			if (macAddress.IndexOf('-') < 0)
			{
				// A string with no separator at all, or whose first colon sits at index 0, falls
				// to the error branch.
				if (macAddress.IndexOf(':') > 0)
				{
					macAddress = macAddress.Replace(':', '-');
				}
				else
				{
					throw new ArgumentException("Invalid MAC Address format for '" + macAddress + "' : you must use '-' as separator", nameof(macAddress));
				}
			}

			// Builds the table on first use, the same path PreLoad takes.
			if (MacVendorsLookup == null) Init();

			// Takes the first three octets, e.g. 00-11-22; the last three octets play no part in
			// the lookup.
			var prefix = macAddress.Substring(0, 8);
			// Unknown prefixes give null, and so does every address when no table was loaded.
			return MacVendorsLookup.TryGetValue(prefix, out string vendor) ? vendor : null;
		}

		#region Vendor IDs...

		/// <summary>
		/// Canonical IDs returned by GetCanonicalVendorId; all are lowercase, and some are
		/// abbreviations rather than full names (Konica Minolta maps to km).
		/// </summary>
		private const string VENDOR_AKCP = "akcp";
		private const string VENDOR_APC = "apc";
		private const string VENDOR_APPLE = "apple";
		private const string VENDOR_BROTHER = "brother";
		private const string VENDOR_CANON = "canon";
		private const string VENDOR_CISCO = "cisco";
		private const string VENDOR_DATACARD = "datacard";
		private const string VENDOR_DELL = "dell";
		private const string VENDOR_DLINK = "dlink";
		private const string VENDOR_EFI = "efi";
		private const string VENDOR_EPSON = "epson";
		private const string VENDOR_IBM = "ibm";
		private const string VENDOR_INTERMEC = "intermec";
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
		private const string VENDOR_RISO = "riso";
		private const string VENDOR_SAMSUNG = "samsung";
		private const string VENDOR_SHARP = "sharp";
		private const string VENDOR_TALLY = "tally";
		private const string VENDOR_TOSHIBA = "toshiba";
		private const string VENDOR_XEROX = "xerox";
		private const string VENDOR_ZEBRA = "zebra";

		#endregion


		/// <summary>Dictionary of names coming from <![CDATA[<EnterpriseSpecific> tags</EnterpriseSpecific>]]> in d-Monitor Knowledge XMLs</summary>
		/// <remarks>Values are the canonical IDs for the Vendors, which much match the filenames used for Icons and device manifests</remarks>
		private static readonly Lazy<Dictionary<string, string>> CanonicalVendorNames = new Lazy<Dictionary<string, string>>(ComputeCanonicalVendorNames);

		/// <summary>
		/// Keys compare OrdinalIgnoreCase, so mixed-case entries such as Datacard Group match any
		/// casing. The collection initializer calls Add, so two keys differing only in case would
		/// throw on the first access to CanonicalVendorNames.Value. Several unrelated-looking names
		/// share an ID: nrg systems inc maps to ricoh and genicom corporation to tally.
		/// </summary>
		private static Dictionary<string, string> ComputeCanonicalVendorNames()
		{
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ "akcp", VENDOR_AKCP },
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
				{ "cisco", VENDOR_CISCO },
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
				{ "Datacard Group", VENDOR_DATACARD },
				{ "dell", VENDOR_DELL },
				{ "dell emc", VENDOR_DELL },
				{ "dell inc.", VENDOR_DELL },
				{ "d-link", VENDOR_DLINK },
				{ "d-link corporation", VENDOR_DLINK },
				{ "d-link international", VENDOR_DLINK },
				{ "d-link international pte limited", VENDOR_DLINK },
				{ "d-link systems, inc.", VENDOR_DLINK },
				{ "electronics for imaging, inc.", VENDOR_EFI },
				{ "seiko epson corporation", VENDOR_EPSON },
				{ "hewlett packard", VENDOR_HP },
				{ "hewlett-packard", VENDOR_HP },
				{ "hewlett-packard co.", VENDOR_HP },
				{ "hewlett-packard company", VENDOR_HP },
				{ "hewlett-packard company - standards", VENDOR_HP },
				{ "hewlett-packard enterprise", VENDOR_HP },
				{ "ibm", VENDOR_IBM },
				{ "ibm corp", VENDOR_IBM },
				{ "ibm corporation", VENDOR_IBM },
				{ "ibm japan, fujisawa mt+d", VENDOR_IBM },
				{ "international business machines", VENDOR_IBM },
				{ "intermec corporation", VENDOR_INTERMEC },
				{ "konica minolta holdings, inc.", VENDOR_KONICAMINOLTA },
				{ "kyocera corporation", VENDOR_KYOCERA },
				{ "kyocera mita corporation", VENDOR_KYOCERA },
				{ "kyocera wireless corp.", VENDOR_KYOCERA },
				{ "kyocera display corporation", VENDOR_KYOCERA },
				{ "lexmark international inc.", VENDOR_LEXMARK },
				{ "lexmark international, inc.", VENDOR_LEXMARK },
				{ "microsoft", VENDOR_MICROSOFT },
				{ "microsoft corporation", VENDOR_MICROSOFT },
				{ "microsoft corp.", VENDOR_MICROSOFT },
				{ "microsoft xcg", VENDOR_MICROSOFT },
				{ "oce printing systems, gmbh", VENDOR_OCE },
				{ "océ document technologies gmbh", VENDOR_OCE },
				{ "oki electric industry co., ltd", VENDOR_OKI },
				{ "oki electric industry co., ltd.", VENDOR_OKI },
				{ "olivetti", VENDOR_OLIVETTI },
				{ "olivetti north america", VENDOR_OLIVETTI },
				{ "printronix, inc.", VENDOR_PRINTRONIX },
				{ "raritan computer, inc", VENDOR_RARITAN },
				{ "ricoh company,ltd.", VENDOR_RICOH },
				{ "ricoh company, ltd.", VENDOR_RICOH },
				{ "ricoh company ltd.", VENDOR_RICOH },
				{ "nrg systems inc", VENDOR_RICOH },
				{ "riso kagaku corporation", VENDOR_RISO },
				{ "samsung electonics digital video system division", VENDOR_SAMSUNG },
				{ "samsung electro mechanics", VENDOR_SAMSUNG },
				{ "samsung electro mechanics co.,ltd.", VENDOR_SAMSUNG },
				{ "samsung electro-mechanics", VENDOR_SAMSUNG },
				{ "samsung electro-mechanics co., ltd.", VENDOR_SAMSUNG },
				{ "samsung electro mechanics co., ltd.", VENDOR_SAMSUNG },
				{ "samsung electro-mechanics(thailand)", VENDOR_SAMSUNG },
				{ "samsung electronics", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd.", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd. artik", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd., memory division", VENDOR_SAMSUNG },
				{ "samsung electronics co., ltd., storage system Division", VENDOR_SAMSUNG },
				{ "samsung electronics co.,ltd", VENDOR_SAMSUNG },
				{ "samsung electronics. co. ltd", VENDOR_SAMSUNG },
				{ "samsung eletronics co., ltd", VENDOR_SAMSUNG },
				{ "samsung heavy industries co., ltd.", VENDOR_SAMSUNG },
				{ "samsung semiconductor Inc.", VENDOR_SAMSUNG },
				{ "samsung techwin co.,ltd", VENDOR_SAMSUNG },
				{ "samsung thales", VENDOR_SAMSUNG },
				{ "sharp corporation", VENDOR_SHARP },
				{ "sharp corporation.", VENDOR_SHARP },
				{ "mannesmann tally corporation", VENDOR_TALLY },
				{ "mannesmann scangraphic gmbh", VENDOR_TALLY },
				{ "genicom corporation", VENDOR_TALLY },
				{ "dascom europe gmbh", VENDOR_TALLY },
				{ "toshiba", VENDOR_TOSHIBA },
				{ "toshiba corporation", VENDOR_TOSHIBA },
				{ "xerox corporation", VENDOR_XEROX },
				{ "fuji-xerox co. ltd.", VENDOR_XEROX },
				{ "fuji-xerox co., ltd.", VENDOR_XEROX },
				{ "zebra technologies corp.", VENDOR_ZEBRA },
				{ "zebra technologies inc", VENDOR_ZEBRA },
				{ "zebra technologies inc.", VENDOR_ZEBRA },
				{ "zebra information tech co. ltd", VENDOR_ZEBRA },
			};
		}

		/// <summary>Returns the canonical ID of a vendor, that is used in Icons, Device Manifest and Knowledge</summary>
		public static string GetCanonicalVendorId(string vendorName)
		{
			// Null and empty both give null without building the lazy dictionary.
			if (string.IsNullOrEmpty(vendorName))
				return null;

			// Value runs the factory on its first call, and Lazy's default mode runs it only once
			// even with concurrent callers. The match is exact apart from case, with no trimming
			// or punctuation folding, so "Cisco Systems, Inc." gives cisco while "Cisco Systems,
			// Inc" without the period gives null.
			return CanonicalVendorNames.Value.TryGetValue(vendorName, out string vendorId) ? vendorId : null;
		}

		/// <summary>
		/// The compressed prefix table read by Init; it is consumed by the first build and set to
		/// null, so assignments made after the first lookup or PreLoad have no effect.
		/// </summary>
		public static byte[] CompressedVendorsTable;
	}
}
