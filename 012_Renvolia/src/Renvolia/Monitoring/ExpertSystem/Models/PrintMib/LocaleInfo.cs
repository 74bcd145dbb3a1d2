/*
 * Holds a printer's language, country and numeric character set, and derives three things from
 * them: a culture string, a LocaleLanguage value and an encoding name. Language names are looked
 * up in a case-insensitive table that is built once from the enumeration's member names. Charset
 * numbers become encodings through a cache keyed by charset, which is filled from a fixed
 * charset-to-code-page table.
 */
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using LocaleLanguage = Renvolia.Watchdoc.NetMon.Models.PrintMib.LocaleLanguage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{

	[DebuggerDisplay("Culture={Culture}, CharSet={CharSet}")]
	public sealed class LocaleInfo
	{

		/// <summary>Cache des langues connues</summary>
		private static Dictionary<string, LocaleLanguage> LocaleLanguageCache { get; } = BuildLanguageCache();

		private static Dictionary<string, LocaleLanguage> BuildLanguageCache()
		{
			// Keys are the member names, and the OrdinalIgnoreCase comparer lets a Language in any
			// casing match. ToDictionary throws if two values format to the same name, and that
			// would make the type's static initialization fail.
			return Enum.GetValues(typeof(LocaleLanguage))
				.Cast<LocaleLanguage>()
				.ToDictionary(
					x => x.ToString().ToLowerInvariant(),
					x => x,
					StringComparer.OrdinalIgnoreCase
				);
		}

		public string Language { get; set; }

		public string Country { get; set; }

		public int CharSet { get; set; }

		private LocaleLanguage? m_cachedLanguage;

		public LocaleLanguage GetWellKnownLocaleLanguage()
		{
			// The first computed value is kept in m_cachedLanguage and returned from then on, so
			// changing Language later does not change the result.
			return m_cachedLanguage ?? (m_cachedLanguage = ComputeWellKnownLanguage(this.Language)) ?? 0;
		}

		private static LocaleLanguage ComputeWellKnownLanguage(string lang)
		{
			if (string.IsNullOrEmpty(lang))
			{
				return LocaleLanguage.Other;
			}
			// An unknown name maps to Other, the same as a null or empty one, instead of raising
			// an error.
			if (!LocaleLanguageCache.TryGetValue(lang, out var l))
			{
				return LocaleLanguage.Other;
			}
			return l;
		}

		/// <summary>Renvoie la culture demandée</summary>
		public string Culture
		{
			get
			{
				// Language is lower-cased and Country upper-cased: "FR" with "be" gives "fr-BE",
				// an empty Country gives "fr", and a null Language gives null whatever Country
				// holds.
				return this.Language != null
					? string.IsNullOrEmpty(this.Country)
						? this.Language.ToLowerInvariant()
						: this.Language.ToLowerInvariant() + "-" + this.Country.ToUpperInvariant()
					: null;
			}
		}

		public string TryGetCharSetName()
		{
			// Zero means no charset was set, so it is reported as "AUTO". A charset missing from
			// the table, such as 42, gives "UNKOWN(42)".
			if (this.CharSet == 0) return "AUTO";
			var encoding = KnownEncodings.Encodings.GetOrAdd(this.CharSet);
			return encoding != null ? encoding.WebName : "UNKOWN(" + this.CharSet + ")";
		}

		public static class KnownEncodings
		{
			/// <summary>Cache les encodings connues (lazy thread-safe)</summary>
			internal static QuasiImmutableCache<int, ISnmpEncoding> Encodings { get; } = new QuasiImmutableCache<int, ISnmpEncoding>(GetEncoding);

			/// <summary>
			/// Encodings uses this as its factory, and it reads CharSetToCodePage, which is
			/// declared below and so is initialized after Encodings. The factory therefore must not
			/// run while the cache is being built. Encoding.GetEncoding throws if the runtime
			/// cannot supply the code page.
			/// </summary>
			private static ISnmpEncoding GetEncoding(int charSet)
			{
				if (!CharSetToCodePage.TryGetValue(charSet, out var codePage))
				{
					return null;
				}
				return new SnmpEncoding(Encoding.GetEncoding(codePage));
			}

			/// <summary>Mapping entre les charset SNMP et les CodePages de Windows</summary>
			private static Dictionary<int, int> CharSetToCodePage { get; } = new Dictionary<int, int>
			{
				{ 3, 20127 },
				{ 106, 65001 },
				{ 1012, 65000 },
				{ 1013, 1201 },
				{ 1014, 1200 },
				{ 1015, 1200 },
				{ 1017, 12000 },
				{ 1018, 12001 },
				{ 1019, 12000 },
				{ 4, 28591 },
				{ 5, 28592 },
				{ 6, 28593 },
				{ 7, 28594 },
				{ 8, 28595 },
				{ 9, 28596 },
				{ 10, 28597 },
				{ 11, 28598 },
				{ 12, 28599 },
				{ 109, 28603 },
				{ 111, 28605 },
				{ 17, 932 },
				{ 18, 20932 },
				{ 38, 51949 },
				{ 2026, 950 },
				{ 2000, 1252 },
				{ 2001, 1252 },
				{ 2024, 932 },
				{ 2025, 936 },
				{ 2084, 20866 },
				{ 2088, 21866 },
				{ 2109, 874 },
				{ 2250, 1250 },
				{ 2251, 1251 },
				{ 2252, 1252 },
				{ 2253, 1253 },
				{ 2254, 1254 },
				{ 2255, 1255 },
				{ 2256, 1256 },
				{ 2257, 1257 },
				{ 2258, 1258 },
				{ 2009, 850 },
				{ 2071, 1147 },
			};

		}

	}
}
