/*
 * Static helpers that turn raw SNMP and Printer MIB readings from a monitored device into
 * normalized values. They cover vendor and OEM detection from descriptions and OIDs, conversions
 * for device types, counter units, locales and supplies, the choice of an SNMP string encoding
 * from a charset number, and cleanup of decoded PDU strings. GetMatchingVendor returns a lowercase
 * canonical vendor name, the form GetRootOidForVendor switches on and TestVendorOidAsync uses to
 * probe the device's enterprise subtree through the HostContext SNMP client. ComputeEncoding maps
 * a charset number to an ISnmpEncoding, GetEncodingForOem may wrap that encoding per OEM, and
 * GetStringValue decodes PDU values with whatever encoding it is handed. The only shared state is
 * the static case-insensitive vendor table, which these methods read and do not modify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.ManagementMib;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp.MIB;
using LocaleLanguage = Renvolia.Watchdoc.NetMon.Models.PrintMib.LocaleLanguage;
using static Renvolia.Watchdoc.NetMon.Helpers.SnmpHelpers;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Tools;
using AgentAndBackendCommons.Shared.Supplies;

namespace Renvolia.Monitoring.ExpertSystem.Models.Bravevo
{
	public static partial class BravevoHelpers
	{

		private static readonly Logger Logger = LogProviders.Default.CreateLogger("BravevoHelpers");

		/// <summary>
		/// Returns the PhysAddress of the first interface, in list order, whose PhysAddress is
		/// non-empty. It returns null for a null or empty list and when no interface carries an
		/// address.
		/// </summary>
		public static string GetMacAddress(List<Interfaces> interfaces)
		{
			if (interfaces == null || interfaces.Count == 0)
			{
				return null;
			}
			var ifWithMac = interfaces.Where(x => !string.IsNullOrEmpty(x.PhysAddress)).ToList();
			switch (ifWithMac.Count)
			{
				case 0: return null;
				case 1: return ifWithMac[0].PhysAddress;
				// With several addressed interfaces the first one still wins, e.g. addresses ["",
				// "A", "B"] filter to ["A", "B"] and give "A".
				default:
					const int nbif = 0;
					return ifWithMac[nbif].PhysAddress;
			}
		}

		/// <summary>Known vendors and their canonical name</summary>
		public static Dictionary<string, string> KnownVendorsCanonicalName { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Brother", "brother" },
			{ "Canon", "canon" },
			{ "Datacard", "datacard" },
			{ "Dell", "dell" },
			{ "Epson", "epson" },
			{ "Hewlett Packard", "hp" },
			{ "Hewlett-Packard", "hp" },
			{ "HP", "hp" },
			{ "IBM", "ibm" },
			{ "Intermec", "intermec" },
			{ "Konica Minolta", "km" },
			{ "KM", "km" },
			{ "Kyocera", "kyocera" },
			{ "Lanier", "lanier" },
			{ "Lexmark", "lexmark" },
			{ "Oce", "oce" },
			{ "Oki", "oki" },
			{ "Olivetti", "olivetti" },
			{ "Pantum", "pantum" },
			{ "Ricoh", "ricoh" },
			{ "Riso", "riso" },
			{ "Samsung", "samsung" },
			{ "Sharp", "sharp" },
			{ "Tally", "tallygenicom" },
			{ "TallyGenicom", "tallygenicom" },
			{ "Tally Genicom", "tallygenicom" },
			{ "Toshiba", "toshiba" },
			{ "Xerox", "xerox" },
			{ "Zebra", "zebra" },
			{ "ZebraNet", "zebra" }
		};

		/// <summary>Returns the name of the matching vendor, or null if no matching vendor was found</summary>
		/// <remarks>The "proper" capitalization of the returned vendor can be different from the searched description. Example: "TALLY" => "tallygenicom"</remarks>
		public static string GetMatchingVendor(string description)
		{
			// Null or empty descriptions give null before any table scan. Otherwise the result is
			// one of the lowercase canonical values of KnownVendorsCanonicalName, e.g. "HP
			// LaserJet 4000" contains only the key "HP" and gives "hp".
			if (string.IsNullOrEmpty(description))
			{ // no string to search
				return null;
			}

			// Step 0: RFC: "it is strongly recommended that the first element returned be enterprise-specific identification of the particular product"
			// => Check for known vendors at beginning of this string
			var detectedVendors = KnownVendorsCanonicalName.Keys.Where(kvp => description.IndexOf(kvp, StringComparison.OrdinalIgnoreCase) >= 0).Distinct().ToList();
			// The whole-string scan is used only when exactly one key occurs anywhere in the
			// description, and even then CheckMatchingVendorFromDescription must confirm the key
			// stands as its own token. Two or more hits, such as "Kyocera" also containing "Oce",
			// fall through to the per-word pass.
			if (detectedVendors.Count == 1)
			{ // one known vendor string found
				var foundVendor = CheckMatchingVendorFromDescription(detectedVendors[0], description);
				if (!string.IsNullOrEmpty(foundVendor))
				{ // Description look like "HP ..."
					return foundVendor;
				}
			}

			// The per-word pass splits on single spaces only, so "HP,LaserJet" stays one word. A
			// word that contains several keys is dropped unless the pair is Kyocera and Oce.
			// Example "Kyocera ECOSYS": the first word hits both keys and adds "Kyocera", the
			// second hits none, and the result is "kyocera".
			var words = description.Split(' ');
			var descrLowerVendors = new List<string>();
			foreach (var word in words)
			{
				detectedVendors = KnownVendorsCanonicalName.Keys.Where(kvp => word.IndexOf(kvp, StringComparison.OrdinalIgnoreCase) >= 0).Distinct().ToList();
				if (detectedVendors.Count == 0)
				{ // no know vendor string match this word, skip it
					continue;
				}
				if (detectedVendors.Count == 1)
				{ // one known vendor string found
					descrLowerVendors.Add(detectedVendors.Single());
				}
				else if (detectedVendors.Count == 2 && detectedVendors.Contains("Kyocera", StringComparer.OrdinalIgnoreCase) && detectedVendors.Contains("Oce", StringComparer.OrdinalIgnoreCase))
				{ // "Kyocera" contains "Oce" => Kyocera matches that word, not Oce
					descrLowerVendors.Add("Kyocera");
				}
			}
			// Each word-level key is confirmed against the whole description. The word "HPx"
			// yields key "HP", but since "x" follows it the check returns null and nothing is
			// kept. For "Tally Genicom" the word "Tally" yields key "Tally", a space follows it,
			// and the result is "tallygenicom".
			var descrLowerVendorsOk = new List<string>();
			foreach(var dlv in descrLowerVendors)
			{
				string foundVendor = CheckMatchingVendorFromDescription(dlv, description);
				if (!string.IsNullOrEmpty(foundVendor))
				{ // Description look like "HP ..."
					descrLowerVendorsOk.Add(foundVendor);
				}
			}
			if (descrLowerVendorsOk.Count == 0)
			{ // no vendor found
				return null;
			}
			// The list holds canonical values. Looking them up again returns the same name because
			// every canonical value is also a key under the case-insensitive comparer, e.g. "hp"
			// finds "HP" and "tallygenicom" finds "TallyGenicom". With several confirmed vendors,
			// the one from the earliest word wins.
			if (descrLowerVendorsOk.Count == 1)
			{ // one vendor found
				return KnownVendorsCanonicalName[descrLowerVendorsOk.Single()];
			}
			// several vendors found
			return KnownVendorsCanonicalName[descrLowerVendorsOk[0]];
		}

		
		/// <summary>
		/// Confirms that the first case-insensitive occurrence of detectedVendor in description is
		/// a standalone token. It must start the string or follow a space. It must end the string
		/// or be followed by a space, a comma, or a ® or © sign that is itself followed by a space.
		/// Returns the canonical name on success, otherwise null.
		/// </summary>
		private static string CheckMatchingVendorFromDescription(string detectedVendor, string description)
		{
			if (string.IsNullOrEmpty(detectedVendor))
			{
				return null;
			}
			if (string.IsNullOrEmpty(description))
			{
				return null;
			}
			// Equal lengths mean the description is taken as the bare vendor name, e.g. key
			// "Ricoh" with description "RICOH" gives "ricoh".
			if (description.Length == detectedVendor.Length)
			{ // vendor = description
				return KnownVendorsCanonicalName[detectedVendor];
			}
			var idx = description.IndexOf(detectedVendor, StringComparison.OrdinalIgnoreCase);
			// Left boundary: the key must start at index 0 or right after a space. In "XHP 1" the
			// key "HP" sits after "X", so the method ends with null.
			if (idx == 0 || description[idx-1] == ' ')
			{
				if (description.Length == idx + detectedVendor.Length)
				{ // "Description = XXx..."
					return KnownVendorsCanonicalName[detectedVendor];
				}
				if (description[idx + detectedVendor.Length] == ' ')
				{ // "Description = XXx ..."
					return KnownVendorsCanonicalName[detectedVendor];
				}
				if (description[idx + detectedVendor.Length] == ',')
				{ // "Description = XXx,..."
					return KnownVendorsCanonicalName[detectedVendor];
				}
				// The ® and © branches need one more character after the sign. "HP® LaserJet"
				// matches, while a description ending in "HP®" does not and returns null.
				if ((description[idx + detectedVendor.Length] == '®' || description[idx + detectedVendor.Length] == '\u00AE') && description.Length > idx + detectedVendor.Length + 1 && description[idx + detectedVendor.Length + 1] == ' ')
				{ // "Description = XXx®..."
					return KnownVendorsCanonicalName[detectedVendor];
				}
				if ((description[idx + detectedVendor.Length] == '©' || description[idx + detectedVendor.Length] == '\u00A9') && description.Length > idx + detectedVendor.Length + 1 && description[idx + detectedVendor.Length + 1] == ' ')
				{ // "Description = XXx©..."
					return KnownVendorsCanonicalName[detectedVendor];
				}
			}
			return null;
		}

		/// <summary>
		/// Combines named identification readings into a (Vendor, OEM) pair, each chosen by a fixed
		/// priority order. "?" marks a side for which no source applied.
		/// </summary>
		public static (string Vendor, string OEM) FindVendorAndOem(Dictionary<string, string> detectedVendors)
		{
			// TryGetValue leaves each local null when its key is absent, so the IsNullOrEmpty
			// checks below treat missing and blank readings alike.
			detectedVendors.TryGetValue("SystemMib.ObjectOid", out var systemObjectOid);
			detectedVendors.TryGetValue("HrDevice.Id", out var hrDeviceId);
			detectedVendors.TryGetValue("SystemMib.Description", out var systemDescr);
			detectedVendors.TryGetValue("HrDevice.Description", out var hrDeviceDescr);
			detectedVendors.TryGetValue("PrinterWorkingGroup.IEEE1284_MANUFACTURER", out var ieee1284Manufacturer);
			detectedVendors.TryGetValue("PrinterWorkingGroup.IEEE1284_MANUFACTURER_SHORT", out var ieee1284ManufacturerShort);

			bool hasEvveTroAsHardwareDevice = false;

			// OEM priority is HrDevice.Id, then SystemMib.ObjectOid, then IEEE1284_MANUFACTURER,
			// then IEEE1284_MANUFACTURER_SHORT, then MacAddress, and finally "?". The first
			// non-empty one wins.
			string oem;
			if (!string.IsNullOrEmpty(hrDeviceId))
			{
				// The flag is set only when a non-empty HrDevice.Id equals SystemMib.ObjectOid. It
				// is what later keeps SystemMib.Description from being used as the vendor.
				hasEvveTroAsHardwareDevice = hrDeviceId == systemObjectOid;
				oem = hrDeviceId; // default oid as OEM produce the best results
			}
			else if (!string.IsNullOrEmpty(systemObjectOid))
			{
				oem = systemObjectOid; // default oid as OEM produce the best results
			}
			else if(!string.IsNullOrEmpty(ieee1284Manufacturer))
			{
				oem = ieee1284Manufacturer;
			}
			else if (!string.IsNullOrEmpty(ieee1284ManufacturerShort))
			{
				oem = ieee1284ManufacturerShort;
			}
			else if (detectedVendors.TryGetValue("MacAddress", out var macAddress) && !string.IsNullOrEmpty(macAddress))
			{
				oem = macAddress;
			}
			else
			{
				oem = "?";
			}

			// Vendor priority is HrDevice.Description, then SystemMib.Description (subject to the
			// hardware device rule), then a lone leftover value, then "?".
			string vendor;
			if (!string.IsNullOrEmpty(hrDeviceDescr))
			{
				vendor = hrDeviceDescr;
			}
			else if(!string.IsNullOrEmpty(systemDescr))
			{
				// When the device id equals the system object OID and the OEM differs from the
				// system description, the system description is skipped for the IEEE1284 fields,
				// or else the OEM. Example: ObjectOid and HrDevice.Id both "X",
				// SystemMib.Description "D", IEEE1284_MANUFACTURER "M" gives ("M", "X").
				if (hasEvveTroAsHardwareDevice
					&& oem != systemDescr)
				{ // EvveTro hardware device. We need a valid OEM
					if (!string.IsNullOrEmpty(ieee1284Manufacturer))
					{
						vendor = ieee1284Manufacturer;
					}
					else if (!string.IsNullOrEmpty(ieee1284ManufacturerShort))
					{
						vendor = ieee1284ManufacturerShort;
					}
					else
					{
						vendor = oem;
					}
				}
				else
				{
					vendor = systemDescr;
				}
			}
			else
			{
				// The last resort looks at every value in the dictionary, whatever its key, that
				// differs from the OEM, and accepts it only if it is the single distinct
				// candidate. Example: {MacAddress:"aa", Other:"V"} gives ("V", "aa"), while two
				// distinct leftovers give "?".
				var others = detectedVendors.Where(x => x.Value != oem).Select(x => x.Value).Distinct().ToList(); // try to find another vendor name
				if (others.Count == 1)
				{
					vendor = others[0];
				}
				else
				{
					vendor = "?";
				}
			}

			return (vendor, oem);
		}

		/// <summary>
		/// Maps a host-resources device type OID to HrDeviceTypes by comparing it with each known
		/// OID in turn. A null input, the Unknown OID and any OID not in the list all give Unknown.
		/// </summary>
		public static HrDeviceTypes ConvertOidToDeviceType(Oid? hrDeviceType)
		{
			if (!hrDeviceType.HasValue)
			{
				return HrDeviceTypes.Unknown;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Other)
			{
				return HrDeviceTypes.Other;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Unknown)
			{
				return HrDeviceTypes.Unknown;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Processor)
			{
				return HrDeviceTypes.Processor;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Network)
			{
				return HrDeviceTypes.Network;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Printer)
			{
				return HrDeviceTypes.Printer;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.DiskStorage)
			{
				return HrDeviceTypes.DiskStorage;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Video)
			{
				return HrDeviceTypes.Video;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Audio)
			{
				return HrDeviceTypes.Audio;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Coprocessor)
			{
				return HrDeviceTypes.Coprocessor;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Keyboard)
			{
				return HrDeviceTypes.Keyboard;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Modem)
			{
				return HrDeviceTypes.Modem;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.ParallelPort)
			{
				return HrDeviceTypes.ParallelPort;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Pointing)
			{
				return HrDeviceTypes.Pointing;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.SerialPort)
			{
				return HrDeviceTypes.SerialPort;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Tape)
			{
				return HrDeviceTypes.Tape;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.Clock)
			{
				return HrDeviceTypes.Clock;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.VolatileMemory)
			{
				return HrDeviceTypes.VolatileMemory;
			}
			if (hrDeviceType == KnownOids.Host.HrDevicesTypes.NonVolatileMemory)
			{
				return HrDeviceTypes.NonVolatileMemory;
			}
			return HrDeviceTypes.Unknown;
		}

		/// <summary>
		/// Only impressions and sheets have a unit of their own. Hours, feet, meters, lines and any
		/// other value keep the initial click unit.
		/// </summary>
		public static CounterUnit ConvertPrtMarkerCounterUnitToBravevoUnit(PrtMarkerCounterUnitTC markerUnit)
		{
			var unit = CounterUnit.click;
			switch (markerUnit)
			{
				case PrtMarkerCounterUnitTC.impressions:
					unit = CounterUnit.click;
					break;
				case PrtMarkerCounterUnitTC.sheets:
					unit = CounterUnit.sheet;
					break;
				case PrtMarkerCounterUnitTC.hours:
					// For hours, an attached debugger breaks here. Without one, execution
					// continues and the result is click, as for the other unmapped units.
					if (System.Diagnostics.Debugger.IsAttached)
					{
						System.Diagnostics.Debugger.Break();
					}
					break;
				case PrtMarkerCounterUnitTC.feet:
				case PrtMarkerCounterUnitTC.meters:
				case PrtMarkerCounterUnitTC.lines:
					break;
			}
			return unit;
		}

		/// <summary>
		/// Builds counters from a lifetime marker count. The result always holds a total click
		/// counter and, for a device that is not color capable, also a total monochrome click
		/// counter with the same value; both are marked calculated. prtMarkerLifeCount.Value is
		/// read directly, so the counter must be non-null.
		/// </summary>
		public static List<Common.Counter> GenerateCountersFromLifeCountAndCapabilities(Common.Counter prtMarkerLifeCount, JsonObject capabilities)
		{
			var result = new List<Common.Counter>();

			var isMfp = capabilities?.Get<bool?>("isMFP") ?? false;
			// A null capabilities object or a missing or null isColorCapable entry counts as
			// false, so such devices get the monochrome counter too.
			var isColorCapable = capabilities?.Get<bool?>("isColorCapable") ?? false;
			var isLargeCapable = capabilities?.Get<bool?>("isLargeCapable") ?? false;

			result.Add(Common.Counter.Make(CounterKey.Clicks.Total(), prtMarkerLifeCount.Value, ValueFiability.calculated));

			if (!isColorCapable)
			{ // the printer is monochrome
				result.Add(Common.Counter.Make(
					CounterKey.Clicks
						.Total()  /* there is only one printhead*/
						.InMonochrome(),
					prtMarkerLifeCount.Value, 
					ValueFiability.calculated
				));
			}
			return result;
		}

		/// <summary>
		/// Resolves general and console locales from the prtGeneral indexes into the localization
		/// table. PrintMibLocale.Auto is returned when general is null, when the table is null or
		/// empty, and when neither index is present and non-negative.
		/// </summary>
		public static PrintMibLocale ComputePrintMibLocale(MiniPrtGeneral general, List<PrtLocalization> localizations)
		{
			if (general == null)
			{
				return PrintMibLocale.Auto;
			}
			if (localizations == null || localizations.Count == 0)
			{
				return PrintMibLocale.Auto;
			}
			bool validGeneral = true;
			bool validConsole = true;
			if (!general.GeneralCurrentLocalization.HasValue)
			{
				if (!general.ConsoleLocalization.HasValue)
				{
					return PrintMibLocale.Auto;
				}
			}
			if (general.GeneralCurrentLocalization.HasValue)
			{
				if (general.GeneralCurrentLocalization.Value < 0)
				{
					validGeneral = false;
				}
			}
			else
			{
				validGeneral = false;
			}
			if (general.ConsoleLocalization.HasValue)
			{
				if (general.ConsoleLocalization.Value < 0)
				{
					validConsole = false;
				}
			}
			else
			{
				validConsole = false;
			}
			if (!validGeneral && !validConsole)
			{
				return PrintMibLocale.Auto;
			}
			// An invalid index borrows the valid one, so both lookups can use the same entry.
			// Example: GeneralCurrentLocalization -1 and ConsoleLocalization 3 take both general
			// and console from the entry with Index 3.
			var generalIdx = validGeneral ? general.GeneralCurrentLocalization.Value : general.ConsoleLocalization.Value;
			var consoleIdx = validConsole ? general.ConsoleLocalization.Value : general.GeneralCurrentLocalization.Value;

			// SingleOrDefault throws InvalidOperationException if two entries share the index. A
			// missing entry falls back to the matching half of PrintMibLocale.Auto, and a null
			// Charset becomes 0, a value ComputeEncoding maps to ASCII.
			var generalLocale = localizations.SingleOrDefault(x => x.Index == generalIdx)
				is { } generalLocalization
					? new LocaleInfo { Language = generalLocalization.Language, Country = generalLocalization.Country, CharSet = generalLocalization.Charset ?? 0 }
					: PrintMibLocale.Auto.General;

			var console = localizations.SingleOrDefault(x => x.Index == consoleIdx)
				is { } consoleLocalization
					? new LocaleInfo { Language = consoleLocalization.Language, Country = consoleLocalization.Country, CharSet = consoleLocalization.Charset ?? 0 }
					: PrintMibLocale.Auto.Console;

			return new PrintMibLocale
			{
				General = generalLocale,
				Console = console
			};
		}

		/// <summary>Compute the SnmpEncoding corresponding to <paramref name="charSet"/></summary>
		/// <param name="charSet">IANA CharacterSet of the pdu to decode value</param>
		/// <returns>SnmpEncoding corresponding to <paramref name="charSet"/></returns>
		/// <remarks>See https://www.iana.org/assignments/character-sets/character-sets.xhtml</remarks>
		/// <remarks>Conversion from art to alt</remarks>
		public static ISnmpEncoding ComputeEncoding(int charSet)
		{
			// charSet : IANA character set

			// Try to find in cache
			var encoding = charSet == 0
				? null
				: LocaleInfo.KnownEncodings.Encodings.GetOrAdd(charSet);

			// Charset 0 skips the KnownEncodings cache, and any other value goes through GetOrAdd.
			// A non-null cached result is returned at once; only a null reaches the fallback table
			// below.
			if (encoding != null)
			{ // wait for cache + nothing more to do for these charSet
				// For charset 2071 the cached encoding is replaced by a new
				// ConditionalSnmpEncoding on every call. It chooses between UTF-8 and code page
				// 1147 through a predicate that is true when any byte of the slice's Offset/Count
				// window is below 40.
				if (charSet == 2071)
				{ // Big5 special case
					bool _Check(Slice buffer) => buffer.Array.Skip(buffer.Offset).Take(buffer.Count).Any(x => x < 40); // http://www.columbia.edu/kermit/big52.html
					encoding = new ConditionalSnmpEncoding(_Check, SnmpEncoding.Utf8, new SnmpEncoding(Encoding.GetEncoding(1147)));
				}
				return encoding;
			}

			// In the fallback table, 0, 1, 2 and 1002 decode as ASCII, 1011 as SCSU and 2004 as
			// Roman8. Any other number yields a NotSupportedSnmpEncoding that carries the number
			// as text.
			encoding =  charSet switch
			{
				0 or 1 or 2 => SnmpEncoding.Ascii,
				1002 => SnmpEncoding.Ascii,
				1011 => new ScsuSnmpEncoding(),
				2004 => SnmpEncoding.Roman8, // hp-roman8
				_ => new NotSupportedSnmpEncoding(charSet.ToString())
			};
			return encoding;
		}
		
		/// <summary>Apply oem-specific encoding logic</summary>
		/// <param name="oem">OEM (from vendor Oid)</param>
		/// <param name="encoding">basic encoding (without any specific logic)</param>
		/// <param name="isEuropeanLanguage">is a European language</param>
		/// <returns>encoding to use</returns>
		/// <remarks>Conversion from art to alt</remarks>
		public static ISnmpEncoding GetEncodingForOem(string oem, ISnmpEncoding encoding, bool isEuropeanLanguage)
		{
			// Both arguments are checked with Contract.NotNull before use. Only the exact,
			// case-sensitive string "hp" changes the result, by wrapping the given encoding in
			// HpAutoDetectEncoding. "lexmark" and every other OEM string get the encoding back
			// unchanged.
			Contract.NotNull(oem, nameof(oem));
			Contract.NotNull(encoding, nameof(encoding));
			switch (oem)
			{
				case "hp":
					encoding = new HpAutoDetectEncoding(encoding);
					break;
				case "lexmark":
					break;
			}
			return encoding;
		}

		/// <summary>Returns TRUE if the language is an European language</summary>
		public static bool IsEuropeanLanguage(LocaleLanguage lang)
		{
			// Exactly eleven LocaleLanguage values count as European; every other value gives
			// false.
			return lang is LocaleLanguage.EN or LocaleLanguage.FR or LocaleLanguage.DE or LocaleLanguage.IT 
				or LocaleLanguage.ES or LocaleLanguage.DK or LocaleLanguage.NO or LocaleLanguage.NL 
				or LocaleLanguage.SE or LocaleLanguage.FI or LocaleLanguage.PT;
		}

		/// <summary>Returns TRUE if the slice contains accents</summary>
		/// <remarks>An accent is not only a multibyte char, so we need to use the encoding</remarks>
		public static bool ContainsEuropeanAccent(Slice data)
		{
			// Returns true only when the slice holds at least one byte 195 and
			// Utf8Encoder.TryGetLength succeeds on the slice. The inner if has no braces, so a
			// failure of either test reaches return false.
			if(data.IndexOf(195) >= 0) // A encoding specific accent must contain 195 and uses TWO bytes
				if (Utf8Encoder.TryGetLength(data, out _))
				{
					return true;
				}
			return false;
		}
		
		/// <summary>
		/// Maps a lowercase canonical vendor name to the root OID of its enterprise subtree.
		/// Matching is case-sensitive, so "HP" gives null. "lanier" shares the Ricoh root, and
		/// "unix", "pantum", "tallygenicom" and any unlisted name give null.
		/// </summary>
		public static Oid? GetRootOidForVendor(string vendor)
		{
			switch (vendor)
			{
				case "brother":
				{
					return KnownOids.Brother.Root;
				}
				case "canon":
				{
					return KnownOids.Canon.Root;
				}
				case "datacard":
				{
					return KnownOids.DataCard.Root;
				}
				case "dell":
				{
					return KnownOids.Dell.Root;
				}
				case "efi":
				{
					return KnownOids.Efi.Root;
				}
				case "epson":
				{
					return KnownOids.Epson.Root;
				}
				case "hp":
				{
					return KnownOids.Hp.Root;
				}
				case "ibm":
				{
					return KnownOids.Ibm.Root;
				}
				case "intermec":
				{
					return KnownOids.Intermec.Root;
				}
				case "km":
				{
					return KnownOids.KonicaMinolta.Root;
				}
				case "kyocera":
				{
					return KnownOids.Kyocera.Root;
				}
				case "lanier":
				{
					return KnownOids.Ricoh.Root;
				}
				case "lexmark":
				{
					return KnownOids.Lexmark.Root;
				}
				case "oce":
				{
					return KnownOids.Oce.Root;
				}
				case "oki":
				{
					return KnownOids.Oki.Root;
				}
				case "olivetti":
				{
					return KnownOids.Olivetti.Root;
				}
				case "ricoh":
				{
					return KnownOids.Ricoh.Root;
				}
				case "riso":
				{
					return KnownOids.Riso.Root;
				}
				case "samsung":
				{
					return KnownOids.Samsung.Root;
				}
				case "sharp":
				{
					return KnownOids.Sharp.Root;
				}
				case "toshiba":
				{
					return KnownOids.Toshiba.Root;
				}
				case "xerox":
				{
					return KnownOids.Xerox.Root;
				}
				case "zebra":
				{
					return KnownOids.Zebra.Root;
				}
				case "unix":
				{
					return null;
				}
				default:
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Resolves the vendor's root OID and probes it. A vendor without a root returns false
		/// before any SNMP request is sent.
		/// </summary>
		public static async Task<bool> TestVendorOidAsync(string vendor, HostContext ctx, System.Threading.CancellationToken ct)
		{
			var oid = GetRootOidForVendor(vendor);
			if (oid is null)
			{
				return false;
			}
			return await TestVendorOidAsync(oid.Value, ctx, ct);
		}

		/// <summary>
		/// Sends one GetNext on the root and returns true only when the reply is valid, non-empty
		/// and its first varbind lies under that root. GetNext yields the next OID after the one
		/// asked for, so a reply from outside the subtree means the device has nothing under it.
		/// Non-fatal exceptions are swallowed and give false.
		/// </summary>
		public static async Task<bool> TestVendorOidAsync(Oid oid, HostContext ctx, System.Threading.CancellationToken ct)
		{
			try
			{
				var pdu = await ctx.Snmp.GetNext(oid, ct);
				if (pdu.IsValid && !pdu.IsEmpty)
				{
					if (pdu[0].Oid.IsChildOf(oid))
					{
						return true;
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// did not work, just catch
			}
			return false;
		}

		/// <summary>Convert char set oid value to string using the encoding</summary>
		public static string GetStringValue(ISnmpDataBlock pdu, ISnmpEncoding encoding, char[] charsToTrim = null)
		{
			// Both arguments must be non-null. A null charsToTrim makes string.Trim remove
			// whitespace instead.
			Contract.NotNull(pdu, nameof(pdu));
			Contract.NotNull(encoding, nameof(encoding));

			if (pdu.TryGetValueAsString(out var str, encoding))
			{
				// Decoded text is trimmed and stripped of formatting characters before
				// CheckDecodedString sees it, and cleaned the same way afterwards. An empty string
				// at either stage gives null.
				var re = string.IsNullOrEmpty(str) ? null : RulesHelpers.EraseFormattingCharacters(str.Trim(charsToTrim))?.Trim();
				if (string.IsNullOrEmpty(re))
				{
					return null;
				}
				re = CheckDecodedString(re, encoding, pdu);
				if (string.IsNullOrEmpty(re))
				{
					return null;
				}
				re = RulesHelpers.EraseFormattingCharacters(re.Trim(charsToTrim))?.Trim();
				return re;
			}
			// When decoding with the encoding fails, the raw StringData is trimmed and stripped of
			// formatting characters, without the final Trim the decoded path applies.
			var raw = pdu.StringData;
			if (!string.IsNullOrEmpty(raw))
			{ // data is not utf8
				return RulesHelpers.EraseFormattingCharacters(raw.Trim(charsToTrim));
			}
			return null; // no raw data
		}

		/// <summary>Convert Bravevo AgentAndBackendCommons.Shared.Supplies.MarkerColor to Common.InkColor</summary>
		public static InkColor ConvertBravevoMarkerColorToInkColor(MarkerColor color)
		{
			// Light and dark variants collapse to their base color, e.g. DarkCyan and LightCyan
			// both give CYAN. Unknown, None, Other, Transparent and any unlisted value give
			// UNKNOWN.
			return color switch
			{
				MarkerColor.Unknown => InkColor.UNKNOWN, 
				MarkerColor.None => InkColor.UNKNOWN, 
				MarkerColor.Other => InkColor.UNKNOWN, 
				MarkerColor.Transparent => InkColor.UNKNOWN, 
				MarkerColor.Black => InkColor.BLACK, 
				MarkerColor.Cyan => InkColor.CYAN, 
				MarkerColor.Magenta => InkColor.MAGENTA, 
				MarkerColor.Yellow => InkColor.YELLOW, 
				MarkerColor.White => InkColor.WHITE,
				MarkerColor.Grey => InkColor.GREY,
				MarkerColor.Red => InkColor.RED,
				MarkerColor.Green => InkColor.GREEN, 
				MarkerColor.Blue => InkColor.BLUE,
				MarkerColor.LightGrey => InkColor.GREY, 
				MarkerColor.LightCyan => InkColor.CYAN, 
				MarkerColor.LightMagenta => InkColor.MAGENTA,
				MarkerColor.LightYellow => InkColor.YELLOW, 
				MarkerColor.DarkGrey => InkColor.GREY, 
				MarkerColor.DarkCyan => InkColor.CYAN, 
				MarkerColor.DarkMagenta => InkColor.MAGENTA, 
				MarkerColor.DarkYellow => InkColor.YELLOW,

				_ => InkColor.UNKNOWN,
			};
		}

		/// <summary>Convert Bravevo SupplyType to STD PrtMarkerSuppliesTypeTC (2017-11-03)</summary>
		public static PrtMarkerSuppliesTypeTC ConvertBravevoTypeToPrintMibType(SupplyType type)
		{
			// NOTE: defaut values fron bravevo are :
			// type is "unknown", that is OK
			return type switch
			{
				SupplyType.Other					=> PrtMarkerSuppliesTypeTC.other, // 1
				SupplyType.Unknown					=> PrtMarkerSuppliesTypeTC.unknown, // 2
				
				SupplyType.Toner					=> PrtMarkerSuppliesTypeTC.toner,
				SupplyType.WasteToner				=> PrtMarkerSuppliesTypeTC.wasteToner,
				SupplyType.Ink						=> PrtMarkerSuppliesTypeTC.ink,
				SupplyType.InkCartridge				=> PrtMarkerSuppliesTypeTC.inkCartridge,
				SupplyType.InkRibbon				=> PrtMarkerSuppliesTypeTC.inkRibbon,
				SupplyType.WasteInk					=> PrtMarkerSuppliesTypeTC.wasteInk,
				SupplyType.Opc						=> PrtMarkerSuppliesTypeTC.opc,
				SupplyType.Developer				=> PrtMarkerSuppliesTypeTC.developer,
				//11
				SupplyType.FuserOil					=> PrtMarkerSuppliesTypeTC.fuserOil,
				SupplyType.SolidWax					=> PrtMarkerSuppliesTypeTC.solidWax,
				SupplyType.RibbonWax				=> PrtMarkerSuppliesTypeTC.ribbonWax,
				SupplyType.WasteWax					=> PrtMarkerSuppliesTypeTC.wasteWax,
				SupplyType.Fuser					=> PrtMarkerSuppliesTypeTC.fuser, //15
				// 16
				SupplyType.CoronaWire				=> PrtMarkerSuppliesTypeTC.coronaWire,
				SupplyType.FuserOilWick				=> PrtMarkerSuppliesTypeTC.fuserOilWick,
				SupplyType.CleanerUnit				=> PrtMarkerSuppliesTypeTC.cleanerUnit,
				SupplyType.FuserCleaningPad			=> PrtMarkerSuppliesTypeTC.fuserCleaningPad,
				SupplyType.TransferUnit				=> PrtMarkerSuppliesTypeTC.transferUnit, // 20
				SupplyType.TonerCartridge			=> PrtMarkerSuppliesTypeTC.tonerCartridge,
				SupplyType.FuserOiler				=> PrtMarkerSuppliesTypeTC.fuserOiler,
				SupplyType.Water					=> PrtMarkerSuppliesTypeTC.water,
				SupplyType.WasteWater				=> PrtMarkerSuppliesTypeTC.wasteWater,
				SupplyType.GlueWaterAdditive		=> PrtMarkerSuppliesTypeTC.glueWaterAdditive, // 25
				SupplyType.WastePaper				=> PrtMarkerSuppliesTypeTC.wastePaper,
				// 27
				SupplyType.BindingSupply			=> PrtMarkerSuppliesTypeTC.bindingSupply,
				SupplyType.BandingSupply			=> PrtMarkerSuppliesTypeTC.bandingSupply,
				SupplyType.StitchingWire			=> PrtMarkerSuppliesTypeTC.stitchingWire,
				SupplyType.ShrinkWrap				=> PrtMarkerSuppliesTypeTC.shrinkWrap, // 30
				SupplyType.PaperWrap				=> PrtMarkerSuppliesTypeTC.paperWrap,
				// 32
				SupplyType.Staples					=> PrtMarkerSuppliesTypeTC.staples,
				SupplyType.Inserts					=> PrtMarkerSuppliesTypeTC.inserts,
				SupplyType.Covers					=> PrtMarkerSuppliesTypeTC.covers, // 31+3
				// Values from 31 to 34 were added in the 40000 version
				SupplyType.InkBottle				=> PrtMarkerSuppliesTypeTC.ink,
				SupplyType.InkPrinthead				=> PrtMarkerSuppliesTypeTC.ink,
				SupplyType.Photoconductor			=> PrtMarkerSuppliesTypeTC.opc,
				SupplyType.TransferModule			=> PrtMarkerSuppliesTypeTC.transferUnit,
				SupplyType.WasteTonerBox			=> PrtMarkerSuppliesTypeTC.wasteToner,
				SupplyType.HolepunchBox				=> PrtMarkerSuppliesTypeTC.wastePaper,
				_ => PrtMarkerSuppliesTypeTC.unknown
			};
		}

		/// <summary>Convert Bravevo SupplyType to SupplyFunction</summary>
		public static SupplyFunction ConvertPrintMibSupplyTypeToSupplyFunction(SupplyType type)
		{
			// Groups supply types by role: marker supplies, waste receptacles, water, auxiliary
			// finishing supplies and maintenance parts. Other, Unknown and unlisted values give
			// none. Ink ribbons and ribbon wax count as maintenance parts here, and glue water
			// additive as water.
			return type switch
			{
				SupplyType.Other					=> SupplyFunction.none, 
				SupplyType.Unknown					=> SupplyFunction.none,
				SupplyType.Toner					=> SupplyFunction.marker,
				SupplyType.WasteToner				=> SupplyFunction.waste,
				SupplyType.Ink						=> SupplyFunction.marker,
				SupplyType.InkCartridge				=> SupplyFunction.marker,
				SupplyType.InkRibbon				=> SupplyFunction.maintenancePart,
				SupplyType.WasteInk					=> SupplyFunction.waste,
				SupplyType.Opc						=> SupplyFunction.maintenancePart,
				SupplyType.Developer				=> SupplyFunction.maintenancePart,
				SupplyType.FuserOil					=> SupplyFunction.maintenancePart,
				SupplyType.SolidWax					=> SupplyFunction.marker,
				SupplyType.RibbonWax				=> SupplyFunction.maintenancePart,
				SupplyType.WasteWax					=> SupplyFunction.maintenancePart,
				SupplyType.Fuser					=> SupplyFunction.maintenancePart,
				SupplyType.CoronaWire				=> SupplyFunction.maintenancePart,
				SupplyType.FuserOilWick				=> SupplyFunction.maintenancePart,
				SupplyType.CleanerUnit				=> SupplyFunction.maintenancePart,
				SupplyType.FuserCleaningPad			=> SupplyFunction.maintenancePart,
				SupplyType.TransferUnit				=> SupplyFunction.maintenancePart, 
				SupplyType.TonerCartridge			=> SupplyFunction.marker,
				SupplyType.FuserOiler				=> SupplyFunction.maintenancePart,
				SupplyType.Water					=> SupplyFunction.water,
				SupplyType.WasteWater				=> SupplyFunction.waste,
				SupplyType.GlueWaterAdditive		=> SupplyFunction.water, 
				SupplyType.WastePaper				=> SupplyFunction.waste,
				SupplyType.BindingSupply			=> SupplyFunction.maintenancePart,
				SupplyType.BandingSupply			=> SupplyFunction.maintenancePart,
				SupplyType.StitchingWire			=> SupplyFunction.maintenancePart,
				SupplyType.ShrinkWrap				=> SupplyFunction.maintenancePart,
				SupplyType.PaperWrap				=> SupplyFunction.maintenancePart,
				SupplyType.Staples					=> SupplyFunction.auxilarySupply,
				SupplyType.Inserts					=> SupplyFunction.auxilarySupply,
				SupplyType.Covers					=> SupplyFunction.auxilarySupply,
				SupplyType.InkBottle				=> SupplyFunction.marker,
				SupplyType.InkPrinthead				=> SupplyFunction.marker,
				SupplyType.Photoconductor			=> SupplyFunction.maintenancePart,
				SupplyType.TransferModule			=> SupplyFunction.maintenancePart,
				SupplyType.WasteTonerBox			=> SupplyFunction.waste,
				SupplyType.HolepunchBox				=> SupplyFunction.waste,
				// Values from 31 to 34 were added in the 40000 version
				_ => SupplyFunction.none
			};

		}

		/// <summary>Convert Bravevo SupplyUnit to STD PrtMarkerSuppliesSupplyUnitTC (2017-11-03)</summary>
		public static PrtMarkerSuppliesSupplyUnitTC ConvertBravevoUnitToPrintMibUnit(SupplyUnit unit)
		{
			// Units with a Printer MIB counterpart map one to one. The further units listed below
			// map to unknown, and any value not named in the switch throws
			// ArgumentOutOfRangeException.
			switch (unit)
			{
				case SupplyUnit.Other: return PrtMarkerSuppliesSupplyUnitTC.other; // = 1
				case SupplyUnit.Unknown: return PrtMarkerSuppliesSupplyUnitTC.unknown; // = 2
				case SupplyUnit.TenThousandthsOfInches: return PrtMarkerSuppliesSupplyUnitTC.tenThousandthsOfInches; // = 3
				case SupplyUnit.Micrometers: return PrtMarkerSuppliesSupplyUnitTC.micrometers; // = 4
				case SupplyUnit.Impressions: return PrtMarkerSuppliesSupplyUnitTC.impressions;
				case SupplyUnit.Sheets: return PrtMarkerSuppliesSupplyUnitTC.sheets;
				case SupplyUnit.Hours: return PrtMarkerSuppliesSupplyUnitTC.hours;
				case SupplyUnit.ThousandthsOfOunces: return PrtMarkerSuppliesSupplyUnitTC.thousandthsOfOunces;
				case SupplyUnit.TenthsOfGrams: return PrtMarkerSuppliesSupplyUnitTC.tenthsOfGrams;
				case SupplyUnit.HundrethsOfFluidOunces: return PrtMarkerSuppliesSupplyUnitTC.hundrethsOfFluidOunces;
				case SupplyUnit.TenthsOfMilliliters: return PrtMarkerSuppliesSupplyUnitTC.tenthsOfMilliliters;
				case SupplyUnit.Feet: return PrtMarkerSuppliesSupplyUnitTC.feet;
				case SupplyUnit.Meters: return PrtMarkerSuppliesSupplyUnitTC.meters;
				case SupplyUnit.Items: return PrtMarkerSuppliesSupplyUnitTC.items;
				case SupplyUnit.Percent: return PrtMarkerSuppliesSupplyUnitTC.percent;
				// value = unknown
				case SupplyUnit.Sides:
				case SupplyUnit.Millimeters:
				case SupplyUnit.Centimeters:
				case SupplyUnit.Inches:
				case SupplyUnit.Grams:
				case SupplyUnit.Ounces:
				case SupplyUnit.Nanoseconds:
				case SupplyUnit.Microseconds:
				case SupplyUnit.Milliseconds:
				case SupplyUnit.Seconds:
				case SupplyUnit.Minutes:
				case SupplyUnit.Days:
				case SupplyUnit.Weeks:
				case SupplyUnit.Months:
				case SupplyUnit.Years:
					// these values were removed in the 37000 version
					return PrtMarkerSuppliesSupplyUnitTC.unknown;
				default:
					throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
			}
		}

		/// <summary>Convert Bravevo SupplyKind to STD SupplyClasses (2017-11-03)</summary>
		public static PrtMarkerSuppliesClassTC ConvertBravevoKindToPrintMibClass(SupplyKind kind)
		{
			// Maps the four supply kinds to their class; any other value gives unknown instead of
			// throwing.
			switch (kind)
			{
				case SupplyKind.Unknown: return PrtMarkerSuppliesClassTC.unknown; // 2
				case SupplyKind.Other: return PrtMarkerSuppliesClassTC.other; // 1
				case SupplyKind.Consumed: return PrtMarkerSuppliesClassTC.supplyThatIsConsumed; // 3
				case SupplyKind.Filled: return PrtMarkerSuppliesClassTC.receptacleThatIsFilled; // 4
				default:
					return PrtMarkerSuppliesClassTC.unknown;
			}
		}

		/// <summary>Convert PrtMarkerSuppliesSupplyUnit to Bravevo SupplyUnit (2017-11-03)</summary>
		public static SupplyUnit ConvertPrintMibSupplyUnitToBravevoSupplyUnit(this PrtMarkerSuppliesSupplyUnitTC supplyUnit)
		{
			// Reverses ConvertBravevoUnitToPrintMibUnit for the fifteen units both enums share;
			// any other Printer MIB unit falls through to Unknown.
			switch (supplyUnit)
			{
				// value = 1
				case PrtMarkerSuppliesSupplyUnitTC.other: return SupplyUnit.Other;
				// value = 2
				case PrtMarkerSuppliesSupplyUnitTC.unknown: return SupplyUnit.Unknown;
				// value = 3
				case PrtMarkerSuppliesSupplyUnitTC.tenThousandthsOfInches: return SupplyUnit.TenThousandthsOfInches;
				// value = 4
				case PrtMarkerSuppliesSupplyUnitTC.micrometers: return SupplyUnit.Micrometers;
				// value = 7
				case PrtMarkerSuppliesSupplyUnitTC.impressions: return SupplyUnit.Impressions;
				// value = 8
				case PrtMarkerSuppliesSupplyUnitTC.sheets: return SupplyUnit.Sheets;
				// value = 11
				case PrtMarkerSuppliesSupplyUnitTC.hours: return SupplyUnit.Hours;
				// value = 12
				case PrtMarkerSuppliesSupplyUnitTC.thousandthsOfOunces: return SupplyUnit.ThousandthsOfOunces;
				// value = 13
				case PrtMarkerSuppliesSupplyUnitTC.tenthsOfGrams: return SupplyUnit.TenthsOfGrams;
				// value = 14
				case PrtMarkerSuppliesSupplyUnitTC.hundrethsOfFluidOunces: return SupplyUnit.HundrethsOfFluidOunces;
				// value = 15
				case PrtMarkerSuppliesSupplyUnitTC.tenthsOfMilliliters: return SupplyUnit.TenthsOfMilliliters;
				// value = 16
				case PrtMarkerSuppliesSupplyUnitTC.feet: return SupplyUnit.Feet;
				// value = 17
				case PrtMarkerSuppliesSupplyUnitTC.meters: return SupplyUnit.Meters;
				// value = 18
				case PrtMarkerSuppliesSupplyUnitTC.items: return SupplyUnit.Items;
				// value = 19
				case PrtMarkerSuppliesSupplyUnitTC.percent: return SupplyUnit.Percent;
			}
			return SupplyUnit.Unknown;
		}


		/// <summary>Convert PrtMarkerSuppliesClass to Bravevo SupplyKind (2017-11-03)</summary>
		public static SupplyKind ConvertPrintMibSupplyClassToBravevoSupplyKind(this PrtMarkerSuppliesClassTC supplyKind)
		{
			// Reverses ConvertBravevoKindToPrintMibClass; unlisted classes give Unknown.
			switch (supplyKind)
			{
				// value = 2
				case PrtMarkerSuppliesClassTC.unknown: return SupplyKind.Unknown;
				// value = 1
				case PrtMarkerSuppliesClassTC.other: return SupplyKind.Other;
				// value = 4
				case PrtMarkerSuppliesClassTC.receptacleThatIsFilled: return SupplyKind.Filled;
				// value = 3
				case PrtMarkerSuppliesClassTC.supplyThatIsConsumed: return SupplyKind.Consumed; 
			}
			return SupplyKind.Unknown;
		}

		/// <summary>Convert PrtMarkerSuppliesType to Bravevo SupplyType (2017-11-03)</summary>
		public static SupplyType ConvertPrintMibSupplyTypeToBravevoSupplyType(this PrtMarkerSuppliesTypeTC supplyType)
		{
			// Maps each listed Printer MIB supply type to the SupplyType of the same name;
			// anything else gives Unknown. Extra SupplyType members have no source value here, so
			// a round trip lands on the standard type, e.g. InkBottle becomes ink and then Ink.
			switch (supplyType)
			{
				// value = 2
				case PrtMarkerSuppliesTypeTC.unknown: return SupplyType.Unknown;
				// value = 1
				case PrtMarkerSuppliesTypeTC.other: return SupplyType.Other;
				// value = 3
				case PrtMarkerSuppliesTypeTC.toner: return SupplyType.Toner;
				// value = 4
				case PrtMarkerSuppliesTypeTC.wasteToner: return SupplyType.WasteToner;
				// value = 5
				case PrtMarkerSuppliesTypeTC.ink: return SupplyType.Ink;
				// value = 6
				case PrtMarkerSuppliesTypeTC.inkCartridge: return SupplyType.InkCartridge;
				// value =7
				case PrtMarkerSuppliesTypeTC.inkRibbon: return SupplyType.InkRibbon;
				// value = 8
				case PrtMarkerSuppliesTypeTC.wasteInk: return SupplyType.WasteInk;
				// value = 9
				case PrtMarkerSuppliesTypeTC.opc: return SupplyType.Opc;
				// value = 10
				case PrtMarkerSuppliesTypeTC.developer: return SupplyType.Developer;
				// value = 11
				case PrtMarkerSuppliesTypeTC.fuserOil: return SupplyType.FuserOil;
				// value = 12
				case PrtMarkerSuppliesTypeTC.solidWax: return SupplyType.SolidWax;
				// value = 13
				case PrtMarkerSuppliesTypeTC.ribbonWax: return SupplyType.RibbonWax;
				// value = 14
				case PrtMarkerSuppliesTypeTC.wasteWax: return SupplyType.WasteWax;
				// value = 15
				case PrtMarkerSuppliesTypeTC.fuser: return SupplyType.Fuser;
				// value = 16
				case PrtMarkerSuppliesTypeTC.coronaWire: return SupplyType.CoronaWire;
				// value = 17
				case PrtMarkerSuppliesTypeTC.fuserOilWick: return SupplyType.FuserOilWick;
				// value = 18
				case PrtMarkerSuppliesTypeTC.cleanerUnit: return SupplyType.CleanerUnit;
				// value = 19
				case PrtMarkerSuppliesTypeTC.fuserCleaningPad: return SupplyType.FuserCleaningPad;
				// value = 20
				case PrtMarkerSuppliesTypeTC.transferUnit: return SupplyType.TransferUnit;
				// value = 21
				case PrtMarkerSuppliesTypeTC.tonerCartridge: return SupplyType.TonerCartridge;
				// value = 22
				case PrtMarkerSuppliesTypeTC.fuserOiler: return SupplyType.FuserOiler;
				// value = 23
				case PrtMarkerSuppliesTypeTC.water: return SupplyType.Water;
				// value = 24
				case PrtMarkerSuppliesTypeTC.wasteWater: return SupplyType.WasteWater;
				// value = 25
				case PrtMarkerSuppliesTypeTC.glueWaterAdditive: return SupplyType.GlueWaterAdditive;
				// value = 26
				case PrtMarkerSuppliesTypeTC.wastePaper: return SupplyType.WastePaper;
				// value = 27
				case PrtMarkerSuppliesTypeTC.bindingSupply: return SupplyType.BindingSupply;
				// value = 28
				case PrtMarkerSuppliesTypeTC.bandingSupply: return SupplyType.BandingSupply;
				// value = 29
				case PrtMarkerSuppliesTypeTC.stitchingWire: return SupplyType.StitchingWire;
				// value = 30
				case PrtMarkerSuppliesTypeTC.shrinkWrap: return SupplyType.ShrinkWrap;
				// value = 31
				case PrtMarkerSuppliesTypeTC.paperWrap: return SupplyType.PaperWrap;
				// value = 32
				case PrtMarkerSuppliesTypeTC.staples: return SupplyType.Staples;
				// value = 33
				case PrtMarkerSuppliesTypeTC.inserts: return SupplyType.Inserts;
				// value = 34
				case PrtMarkerSuppliesTypeTC.covers: return SupplyType.Covers;
				// Values from 31 to 34 were added in the 40000 version
			}
			return SupplyType.Unknown;
		}

	}
}
