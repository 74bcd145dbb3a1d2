/*
 * Holds a device's language, country and charset number from a locale entry and turns them into a
 * culture string, a LocaleLanguage value and an encoding name. Language lookup matches the
 * Language string against LocaleLanguage member names without regard to case, falls back to Other,
 * and caches the result on the instance. Charset names come from a shared QuasiImmutableCache fed
 * by GetEncoding, which reads a fixed charset-to-code-page table.
 */
using System.Diagnostics;
using System.Text;
using Renvolia.Networking.Snmp;
using Renvolia.Collections.Caching;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Renvolia.Watchdoc.NetMon.Models.PrintMib
{
	[DebuggerDisplay("Culture={Culture}, CharSet={CharSet}")]
	public sealed class LocaleInfo
	{
		/// <summary>
		/// Keys are lower-cased member names, and the OrdinalIgnoreCase comparer lets any casing of
		/// a member name find its entry.
		/// </summary>
		private static Dictionary<string, LocaleLanguage> BuildLanguageCache()
		{
			return Enum.GetValues(typeof(LocaleLanguage))
				.Cast<LocaleLanguage>()
				.ToDictionary(x => x.ToString().ToLowerInvariant(), x => x, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Language ID from the General or Console table's Locale member</summary>
		public string Language { get; set; }

		/// <summary>Country ID from the General or Console table's Locale member</summary>
		public string Country { get; set; }

		/// <summary>CharSet index from the General or Console table's Locale member</summary>
		public int CharSet { get; set; }

		/// <summary>
		/// Null until the first GetWellKnownLocaleLanguage call and never reset, so setting
		/// Language afterwards does not change the returned value.
		/// </summary>
		private LocaleLanguage? m_cachedLanguage;

		/// <summary>Returns the well-known <see cref="LocaleLanguage"/> matching <see cref="Language"/>.</summary>
		public LocaleLanguage GetWellKnownLocaleLanguage()
		{
			// Assigns and returns in one step; Other is cached too, so an unmatched language is
			// not looked up again.
			if (m_cachedLanguage == null)
				return (m_cachedLanguage = ComputeWellKnownLanguage(Language)).Value;

			return m_cachedLanguage.Value;
		}

		static LocaleLanguage ComputeWellKnownLanguage(string lang)
		{
			// Handles null or empty input before TryGetValue, which would throw on a null key.
			if (string.IsNullOrEmpty(lang))
				return LocaleLanguage.Other;

			if (!LocaleLanguageCache.TryGetValue(lang, out var value))
				return LocaleLanguage.Other;

			return value;
		}

		static Dictionary<string, LocaleLanguage> LocaleLanguageCache { get; } = BuildLanguageCache();

		/// <summary>
		/// Returns a formatted printMib object identifier describing the preferred locale as a string.
		/// </summary>
		public string Culture
		{
			get
			{
				// A null Language gives a null culture even when Country is set; otherwise "EN"
				// with "us" gives "en-US", and an empty Country gives just "en".
				if (Language == null)
					return null;

				if (!String.IsNullOrEmpty(Country))
					return Language.ToLowerInvariant() + "-" + Country.ToUpperInvariant();

				return Language.ToLowerInvariant();
			}
		}

		public string TryGetCharSetName()
		{
			// Charset 0 is reported as AUTO without touching the encoding cache; the entries built
			// by PrintMibLocale.Auto leave CharSet at 0 and so read this way.
			if (CharSet == 0)
				return "AUTO";

			var encoding = KnownEncodings.Encodings.GetOrAdd(CharSet);
			// A number absent from the table gives a null encoding and a name such as
			// "UNKOWN(999)"; a known number gives the encoding's WebName.
			return encoding == null ? ("UNKOWN(" + CharSet + ")") : encoding.WebName;
		}

		public static class KnownEncodings
		{
			private static ISnmpEncoding GetEncoding(int charSet)
			{
				// Unknown charset numbers return null instead of throwing. The exception fallbacks
				// make unmappable characters throw rather than be replaced, and
				// Encoding.GetEncoding throws if the code page is unavailable on the running
				// platform.
				if (!CharSetToCodePage.TryGetValue(charSet, out var codepage))
					return null;
				return new SnmpEncoding(Encoding.GetEncoding(codepage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback));
			}

			/// <summary>
			/// Keys are charset numbers and values are .NET code page identifiers; several keys map
			/// to the same code page, and lookup needs an exact key.
			/// </summary>
			private static Dictionary<int, int> CharSetToCodePage { get; } = new Dictionary<int, int>
			{
				// cs ==> cp
				{3, 20127}, {106, 65001}, {1012, 65000}, {1013, 1201},
				{1014, 1200}, {1015, 1200}, {1017, 12000}, {1018, 12001},
				{1019, 12000}, {4, 28591}, {5, 28592}, {6, 28593},
				{7, 28594}, {8, 28595}, {9, 28596}, {10, 28597},
				{11, 28598}, {12, 28599}, {109, 28603}, {111, 28605},
				{17, 932}, {18, 20932}, {38, 51949}, {2026, 950},
				{2000, 1252}, {2001, 1252}, {2024, 932}, {2025, 936},
				{2084, 20866}, {2088, 21866}, {2109, 874}, {2250, 1250},
				{2251, 1251}, {2252, 1252}, {2253, 1253}, {2254, 1254},
				{2255, 1255}, {2256, 1256}, {2257, 1257}, {2258, 1258},
				{2009, 850}, {2071, 1147}
			};

			/// <summary>
			/// Shared by all instances; GetEncoding supplies the value for any charset number the
			/// cache has not yet seen.
			/// </summary>
			internal static QuasiImmutableCache<int, ISnmpEncoding> Encodings { get; } = new QuasiImmutableCache<int, ISnmpEncoding>(GetEncoding);
		}
	}
}
