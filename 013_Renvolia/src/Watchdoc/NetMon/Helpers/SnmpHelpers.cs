/*
 * Cleans and decodes text read from SNMP printer data and chooses the character encodings used to
 * decode it. ComputePrintMibLocale builds LocaleInfo values carrying a charset number,
 * ComputeEncoding maps such a number to an ISnmpEncoding, and GetEncodingForOem may wrap that
 * encoding for hp or lexmark devices. GetStringValue decodes a value, strips trim and formatting
 * characters, then lets CheckDecodedString look for signs of a wrong code page and re-decode with
 * UTF-8 or code page 28595. Small checks for MAC addresses, Ethernet interface types and serial
 * numbers share the same whitespace cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Models.PrintMib;

namespace Renvolia.Watchdoc.NetMon.Helpers
{
	/// <summary>Collection of helpers working around SNMP-specific issues</summary>
	public static class SnmpHelpers
	{

		/// <summary>
		/// Every log call here is guarded by IsProfile, so messages are only built when profiling
		/// is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("NETMON", "SnmpHelpers");

		/// <summary>Set of chars we should take of when reading strings from SNMP</summary>
		public static char[] TrimChars { get; } = { ' ', ',', '\r', '\n', '\0', '\t' };

		/// <summary>Set of chars we should take of when reading SERIAL strings from SNMP</summary>
		public static char[] TrimSerialChars { get; } = { '.', ' ', '\0' };

		/// <summary>Tries to extract a string value from an SNMP value, using the specified encoding.</summary>
		/// <param name="pdu">SNMP value</param>
		/// <param name="encoding">Encoding used to decode the bytes from the packet</param>
		/// <param name="charsToTrim">Additionnal set of characters to remove from the start and end of the string. If <see langword="null"/>, white-space characters are removed</param>
		/// <returns>String value, or <see langword="null"/> if the value did not contain any usable bytes.</returns>
		public static string GetStringValue(this ISnmpDataBlock pdu, ISnmpEncoding encoding, char[] charsToTrim = null)
		{
			Contract.NotNull(pdu, nameof(pdu));
			Contract.NotNull(encoding, nameof(encoding));

			if (pdu.TryGetValueAsString(out string value, encoding))
			{
				// Cleaning runs in three steps: trim the given characters (string.Trim with null
				// removes white space), turn formatting characters into single spaces, then trim
				// white space. Text that is empty at this point yields null before any encoding
				// check.
				string res = string.IsNullOrEmpty(value) ? null : EraseFormattingCharacters(value.Trim(charsToTrim))?.Trim();
				if (string.IsNullOrEmpty(res)) return null;

				// This step may replace the text with a fresh decode of the same pdu. That decode
				// uses the default trim set, so the caller's charsToTrim is applied again on the
				// next line.
				res = CheckDecodedString(res, encoding, pdu);

				if (string.IsNullOrEmpty(res)) return null;

				res = EraseFormattingCharacters(res.Trim(charsToTrim))?.Trim();

				return res;
			}

			// This fallback, used when decoding fails, does one cleanup pass with no final
			// white-space trim, and it skips the wrong-encoding check.
			string str = pdu.StringData;
			return string.IsNullOrEmpty(str) ? null : EraseFormattingCharacters(str.Trim(charsToTrim));
		}

		/// <summary>Checks that the specified bytes are a valid MAC address</summary>
		public static bool IsValidMacAddress(Slice mac)
		{
			if (mac.Count != 6) return false;

			// The six bytes are read big-endian into a 48-bit value, so FF:FF:FF:FF:FF:FF becomes
			// 0xFFFFFFFFFFFF.
			long value = mac.ToInt64BE();

			// 00:00:00:00:00:00
			if (value == 0) return false;

			// FF:FF:FF:FF:FF:FF
			if (value == 0xFFFFFFFFFFFFL) return false;

			// 00:4E:4B:4E:4F:57
			if (value == 0x4E4B4E4F57L) return false;

			// 127.0.0.1
			if (value == 0x7F000001L || value == 0x7F0000010000L) return false;

			return true;
		}

		/// <summary>Test if an ifType is a classic Ethernet interface. See IANAifType-MIB.</summary>
		public static bool IsEthernetInterface(int ifType)
		{
			switch (ifType)
			{
				case 6:		// ethernetCsmacd
				case 7:		// iso88023Csmacd
				case 11:	// starLan
				case 62:	// fastEther
				case 69:	// fastEtherFX
				case 117:	// gigabitEthernet
					return true;
			}
			return false;
		}

		public static string CleanupSerialNumber(string serial)
		{
			// Dots, spaces and NULs are removed only at the ends. A serial made up only of those
			// characters comes back as null, while an empty or null input is returned unchanged.
			if (string.IsNullOrEmpty(serial)) return serial;
			return CollapseWhitespaces(serial.Trim(TrimSerialChars));
		}

		/// <summary>Performs the following substitutions on a string: '\r', '\n', '\t', '\0' => ' '</summary>
		public static string EraseFormattingCharacters(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			// Each formatting character becomes a space before the collapse, so "a\r\nb" gives "a
			// b" and then "a b". Input that is only white space returns null.
			return CollapseWhitespaces(value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Replace('\0', ' '));
		}

		/// <summary>Erase all double whitespaces from a string</summary>
		public static string CollapseWhitespaces(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;
			while (true)
			{
				// Each pass halves every run of spaces, so four spaces need two passes before the
				// lengths match. The ends are not trimmed here.
				string res = value.Replace("  ", " ");
				//If no double whitespaces have been removed then it has looped until all
				//done.
				if (res.Length == value.Length) return value;
				value = res;
			}
		}

		/// <summary>Given a PrintMibGeneral and a list of PrtLocalizations, computes the current and console locale.</summary>
		public static PrintMibLocale ComputePrintMibLocale(MiniPrtGeneral general, List<PrtLocalization> localizations)
		{
			if (general == null) return PrintMibLocale.Auto;
			if (localizations == null || localizations.Count == 0) return PrintMibLocale.Auto;
			bool hasCurrentLocalization = true;
			bool hasConsoleLocalization = true;
			if (!general.CurrentLocalization.HasValue && !general.ConsoleLocalization.HasValue) return PrintMibLocale.Auto;
			
			// A negative index counts as absent. When only one of the two indexes is usable, it is
			// used for both locales.
			if (!general.CurrentLocalization.HasValue || general.CurrentLocalization < 0) hasCurrentLocalization = false;
			if (!general.ConsoleLocalization.HasValue || general.ConsoleLocalization < 0) hasConsoleLocalization = false;
			if (!hasCurrentLocalization && !hasConsoleLocalization) return PrintMibLocale.Auto;
			
			//Computing current locale
			int generalIdx = hasCurrentLocalization ? general.CurrentLocalization.Value : general.ConsoleLocalization.Value;
			int consoleIdx = hasConsoleLocalization ? general.ConsoleLocalization.Value : general.CurrentLocalization.Value;
			// SingleOrDefault throws if two localizations share the same Index. A missing match
			// falls back to the Auto locale's General part, and a null Charset becomes 0.
			PrtLocalization current = localizations.SingleOrDefault(x => x.Index == generalIdx);
			LocaleInfo generalLocale = current != null ? new LocaleInfo{Language = current.Language, Country = current.Country, CharSet = current.Charset.GetValueOrDefault()} : PrintMibLocale.Auto.General;

			//Computing console locale
			PrtLocalization console = localizations.SingleOrDefault(x => x.Index == consoleIdx);
			LocaleInfo consoleLocale = console != null ? new LocaleInfo { Language = console.Language, Country = console.Country, CharSet = console.Charset.GetValueOrDefault() } : PrintMibLocale.Auto.Console;

			return new PrintMibLocale { General = generalLocale, Console = consoleLocale };
		}

		public static ISnmpEncoding ComputeEncoding(int charSet)
		{
			// A charSet of 0 skips the known-encodings lookup and reaches the ASCII case below.
			ISnmpEncoding encoding = charSet != 0 ? LocaleInfo.KnownEncodings.Encodings.GetOrAdd(charSet) : null;
			if (encoding != null && charSet == 2071)
			{
				// The threshold is decimal 40. The condition is whether any byte of the slice's
				// window is below it, and it picks between UTF-8 and code page 1147.
				Func<Slice, bool> cond = buffer => buffer.Array.Skip(buffer.Offset).Take(buffer.Count).Any(x => x < 40);
				encoding = new ConditionalSnmpEncoding(cond, SnmpEncoding.Utf8, new SnmpEncoding(Encoding.GetEncoding(1147)));
			}

			if (encoding == null)
			{
				// This switch runs only when the lookup gave nothing. The default case returns a
				// NotSupportedSnmpEncoding named by the number, so this method never returns null.
				switch (charSet)
				{
					case 0:
					case 2:
					case 1:
						//Unspecified
						encoding = SnmpEncoding.Ascii;
						break;

					case 1002: // symbol
						encoding = SnmpEncoding.Ascii;
						break;

					case 1011: // scsu
						encoding = new ScsuSnmpEncoding();
						break;

					case 2000:
					case 2001:
						encoding = SnmpEncoding.Iso8859Latin1;
						break;

					case 2002:
						encoding = SnmpEncoding.Iso8859Latin2;
						break;

					case 2003:
						encoding = SnmpEncoding.Iso8859Latin5;
						break;

					case 2004:
						encoding = SnmpEncoding.Roman8;
						break;

					case 2024:
						encoding = SnmpEncoding.Windows31J;
						break;

					case 2026:
						encoding = SnmpEncoding.Big5;
						break;

					case 2251:
						encoding = SnmpEncoding.Windows1251;
						break;

					case 2252:
						encoding = SnmpEncoding.Windows1252;
						break;

					case 2253:
						encoding = SnmpEncoding.Windows1253;
						break;

					case 2254:
						encoding = SnmpEncoding.Windows1254;
						break;

					case 2255:
						encoding = SnmpEncoding.Windows1255;
						break;

					case 2256:
						encoding = SnmpEncoding.Windows1256;
						break;

					case 2257:
						encoding = SnmpEncoding.Windows1257;
						break;

					case 2258:
						encoding = SnmpEncoding.Windows1258;
						break;

					default:
						//Could not compute encoding. Use a generic one.
						encoding = new NotSupportedSnmpEncoding(charSet.ToString(), null);
						break;
				}
			}

			return encoding;
		}

		public static ISnmpEncoding GetEncodingForOem(string oem, ISnmpEncoding encoding, bool isEuropeanLanguage)
		{
			Contract.NotNull(oem, nameof(oem));
			Contract.NotNull(encoding, nameof(encoding));

			// The match is case-sensitive, so only the lower-case ids "hp" and "lexmark" (as
			// Vendor stores them) change the encoding. Any other oem returns the encoding
			// unchanged.
			switch (oem)
			{
				case "hp":
				{
					// CP 437 has European accents (may be used by not European language)
					if (isEuropeanLanguage)
					{
						Func<Slice, bool> cond = buffer => ContainsEuropeanAccent(buffer);
						encoding = new ConditionalSnmpEncoding(cond, SnmpEncoding.Utf8, encoding);
					}

					// The wrapping order matters: for European languages the conditional UTF-8
					// choice sits inside the HP auto-detect wrapper, and otherwise the wrapper
					// goes directly around the given encoding.
					encoding = new HpAutoDetectEncoding(encoding);
					break;
				}

				case "lexmark":
				{
					// CP 850 may have European accents (may be used by not European language)
					if (isEuropeanLanguage)
					{
						Func<Slice, bool> cond = ContainsEuropeanAccent;
						encoding = new ConditionalSnmpEncoding(cond, SnmpEncoding.Utf8, encoding);
					}
					break;
				}
			}

			return encoding;
		}

		public static bool IsEuropeanLanguage(LocaleLanguage lang)
		{
			return lang == LocaleLanguage.EN || lang == LocaleLanguage.FR || lang == LocaleLanguage.DE || lang == LocaleLanguage.IT
			       || lang == LocaleLanguage.ES || lang == LocaleLanguage.DK || lang == LocaleLanguage.NO || lang == LocaleLanguage.NL
			       || lang == LocaleLanguage.SE || lang == LocaleLanguage.FI || lang == LocaleLanguage.PT;
		}

		public static bool ContainsEuropeanAccent(Slice data)
		{
			// Byte 195 (0xC3) is the UTF-8 lead byte for U+00C0 to U+00FF, which covers most
			// Western European accented letters. The whole slice must also pass
			// Utf8Encoder.TryGetLength. The cheap byte scan runs first and short-circuits the
			// rest.
			return data.IndexOf(195) >= 0 && Utf8Encoder.TryGetLength(data, out _);
		}

		public static string CheckDecodedString(string res, ISnmpEncoding encoding, ISnmpDataBlock pdu)
		{
			// The branch is chosen by the code page that produced res. Each case looks for known
			// marker sequences, compared without regard to case, and re-decodes the whole pdu when
			// one is found. The result can be null.
			switch (encoding.CodePage)
			{
				case 850:
				{
					if (res.IndexOf("├®", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("├¿", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("├¬", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) LogWrongEncodingString(res, encoding);
						// This recursive call runs the full GetStringValue pipeline again with
						// UTF-8, including another pass through this method.
						res = GetStringValue(pdu, SnmpEncoding.Utf8);
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, SnmpEncoding.Utf8);
					}
					break;
				}

				case 2004:
				{
					if (res.IndexOf("û∧", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("û‵", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) LogWrongEncodingString(res, encoding);
						res = GetStringValue(pdu, SnmpEncoding.Utf8);
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, SnmpEncoding.Utf8);
					}
					else if (res.IndexOf("¤¯", StringComparison.OrdinalIgnoreCase) >= 0 ||
					         res.IndexOf("¡Ç", StringComparison.OrdinalIgnoreCase) >= 0 ||
					         res.IndexOf("§¯", StringComparison.OrdinalIgnoreCase) >= 0 ||
					         res.IndexOf("ÅÖ", StringComparison.OrdinalIgnoreCase) >= 0 ||
					         res.IndexOf("åØ", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) Sioux.Profile("Wrong encoding detected ! expected: " + encoding.Name + " and was ISO/IEC 8859-5 (Windows-28595).");
						// This branch re-decodes with code page 28595 rather than UTF-8. When the
						// recursive pass reaches this method, case 28595 makes no change.
						res = GetStringValue(pdu, new SnmpEncoding(Encoding.GetEncoding(28595)));
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, new SnmpEncoding(Encoding.GetEncoding(28595)));
					}
					break;
				}

				case 28592:
				{
					if (res.IndexOf("Ĺ\u009B", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) LogWrongEncodingString(res, encoding);
						res = GetStringValue(pdu, SnmpEncoding.Utf8);
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, SnmpEncoding.Utf8);
					}
					break;
				}

				case 1252:
				{
					if (res.IndexOf("Ã©", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("Â\u00A0", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("Ã®", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("Ã³", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) LogWrongEncodingString(res, encoding);
						res = GetStringValue(pdu, SnmpEncoding.Utf8);
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, SnmpEncoding.Utf8);
					}
					break;
				}

				case 1251:
				{
					if (res.IndexOf("±", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("¶", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("‡", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("№", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("‹", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("»", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("‰", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("Г©", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    res.IndexOf("Г®", StringComparison.OrdinalIgnoreCase) >= 0 ||
						res.IndexOf("Р“РѕС‚РѕРІ", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (Sioux.IsProfile) LogWrongEncodingString(res, encoding);
						res = GetStringValue(pdu, SnmpEncoding.Utf8);
						if (Sioux.IsProfile) LogCorrectedEncodingString(res, SnmpEncoding.Utf8);
					}
					break;
				}

				case 28595:
				{
					// The explicit empty case keeps text decoded with 28595 as it is, including
					// text from the re-decode above.
					break;
				}
			}
			return res;
		}

		private static void LogWrongEncodingString(string message, ISnmpEncoding expectedEncoding)
		{
			// The check repeats the callers' guard, so the helper also stays quiet when called
			// without one.
			if (Sioux.IsProfile) Sioux.Profile($"Encoding issue for string: '{message}' with encoding: [{expectedEncoding.CodePage}:{expectedEncoding.Name}]'");
		}

		private static void LogCorrectedEncodingString(string message, ISnmpEncoding correctEncoding)
		{
			if (Sioux.IsProfile) Sioux.Profile($"Correct string: '{message}' with encoding: [{correctEncoding.CodePage}:{correctEncoding.Name}]'");
		}
	}
}
