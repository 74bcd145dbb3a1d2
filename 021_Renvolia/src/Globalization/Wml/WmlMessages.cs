/*
 * Keeps a static registry of resolvers by application name, along with a current application, a
 * default culture code and a cache of CultureInfo objects. Init clears the registry, normalizes
 * the default culture through MapCodeToCulture, and loads the application, which becomes current;
 * Shutdown resets all three. MapCodeToCulture and MapCultureToCode convert between short codes and
 * culture names.
 */
namespace Renvolia.Globalization.Wml
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Renvolia.Diagnostics.Contracts;

	public static class WmlMessages
	{
		/// <summary>
		/// Keyed by each resolver's Application, using the default case-sensitive comparer.
		/// </summary>
		private static readonly Dictionary<string, WmlResolver> s_resolvers = new Dictionary<string, WmlResolver>();

		/// <summary>
		/// Caches results by the exact string passed, so fr-fr and fr-FR are separate entries;
		/// fallbacks to the invariant culture are cached too.
		/// </summary>
		private static readonly Dictionary<string, CultureInfo> s_cultureInfos = new Dictionary<string, CultureInfo>();

		/// <summary>
		/// InitialDefaultCultureCode is a constant, so this initializer sees its value even though
		/// it is declared further down.
		/// </summary>
		public static string DefaultCultureCode = InitialDefaultCultureCode;
		public static string DefaultBasePath = "%data%";

		public static WmlResolver CurrentApplication { get; private set; }

		private const string InitialDefaultCultureCode = "fr-FR";

		public static string MapCodeToCulture(string code)
		{
			Contract.NotNull(code);
			// Codes longer than three characters return here. Only the "xx-yy" shape is normalized,
			// e.g. "EN-us" becomes "en-US".
			if (code.Length > 3)
			{
				// Normalized only when the first letter is upper case or the fourth is lower case,
				// e.g. en-us becomes en-US, while en-US is left as it is.
				if (code.Length == 5 && code[2] == '-')
				{
					if (Char.IsUpper(code[0]) || Char.IsLower(code[3]))
					{ // cas type "en-us"
						code = code.Substring(0, 2).ToLowerInvariant() + "-" + code.Substring(3).ToUpperInvariant();
					}
				}
				return code;
			}
			// Two- and three-letter codes match case-insensitively. Unknown ones return unchanged.
			switch (code.ToUpperInvariant())
			{
				// UK maps to en-GB; Ukrainian needs the three-letter UKR.
				case "FR"   : return InitialDefaultCultureCode;
				case "BE"   : return "fr-BE";
				case "CA"   : return "fr-CA";
				case "LU"   : return "fr-LU";
				case "EN"   : return "en-US";
				case "UK"   : return "en-GB";
				case "DE"   : return "de-DE";
				case "ES"   : return "es-ES";
				case "SP"   : return "es-ES";
				case "ZH"   : return "zh-CN";
				case "CN"   : return "zh-CN";
				case "NL"   : return "nl-NL";
				case "PT"   : return "pt-PT";
				case "BG"   : return "bg-BG";
				case "UKR"	: return "uk-UA";
				default     : return code;
			}
		}

		public static string MapCultureToCode(string culture)
		{
			if (String.IsNullOrEmpty(culture)) return culture;
			// Not an exact inverse of MapCodeToCulture: apart from the listed cases, a
			// five-character culture keeps only its first two letters, so fr-BE gives FR, not BE.
			if (culture.Length == 2) return culture.ToUpper();
			if (culture == "en-GB") return "UK";
			if (culture == "nl-BE") return "EN";
			if (culture == "zh-CN") return "ZH";
			if (culture == "uk-UA") return "UKR";
			if (culture.Length == 5) return culture.Substring(0, 2).ToUpper();
			return culture;
		}

		public static CultureInfo GetCultureInfo(string culture)
		{
			// A null culture falls back to DefaultCultureCode.
			culture = culture ?? DefaultCultureCode;

			if (!s_cultureInfos.TryGetValue(culture, out var ci))
			{
				try
				{
					ci = CultureInfo.CreateSpecificCulture(culture);
				}
				catch (ArgumentException)
				{
					// Names that CreateSpecificCulture rejects map to the invariant culture. That
					// result is cached, so the same name is not tried again.
					ci = CultureInfo.InvariantCulture;
				}
				s_cultureInfos[culture] = ci;
			}
			return ci;
		}

		public static void Init(string application, string defaultCulture, IEnumerable<string> optionalCultures)
		{
			s_resolvers.Clear();
			DefaultCultureCode = MapCodeToCulture(defaultCulture);
			CurrentApplication = LoadApplication(application, optionalCultures);
		}

		public static void Init(string application, string defaultCulture, IEnumerable<string> optionalCultures, Dictionary<string, string> variables)
		{
			s_resolvers.Clear();
			DefaultCultureCode = MapCodeToCulture(defaultCulture);
			CurrentApplication = LoadApplication(application, optionalCultures, variables);
		}

		public static void Shutdown()
		{
			s_resolvers.Clear();
			DefaultCultureCode = InitialDefaultCultureCode;
			CurrentApplication = null;
		}

		public static WmlResolver LoadApplication(string application, IEnumerable<string> optionalCultures)
		{
			// A duplicate name throws here, whereas AddResolver replaces an existing entry.
			if (s_resolvers.ContainsKey(application)) throw new ArgumentException("Language Pack App '" + application + "' already loaded", nameof(application));

			var resolver = new WmlResolver(application, DefaultBasePath, DefaultCultureCode, optionalCultures);
			// The resolver is registered before its Init runs.
			AddResolver(resolver);
			resolver.Init();

			return resolver;
		}

		public static WmlResolver LoadApplication(string application, IEnumerable<string> optionalCultures,
			Dictionary<string, string> variables)
		{
            if (s_resolvers.ContainsKey(application))
                throw new ArgumentException("Language Pack App '" + application + "' already loaded", nameof(application));

            var resolver = new WmlResolver(application, DefaultBasePath, DefaultCultureCode, optionalCultures, variables);
            AddResolver(resolver);
            resolver.Init();

            return resolver;
        }

		public static WmlResolver GetResolver(string application)
		{
			// An empty name selects the current application; an unknown name throws
			// KeyNotFoundException from the indexer.
			return string.IsNullOrEmpty(application) ? CurrentApplication : s_resolvers[application];
		}

		public static WmlResolver AddResolver(WmlResolver resolver)
		{
			Contract.NotNull(resolver, nameof(resolver));
			s_resolvers[resolver.Application] = resolver;
			return resolver;
		}

		public static bool RemoveResolver(string application)
		{
			Contract.NotNullOrEmpty(application, nameof(application));
			return s_resolvers.Remove(application);
		}

		public static WmlResolver SetCurrentResolver(WmlResolver resolver)
		{
			Contract.NotNull(resolver, nameof(resolver));
			AddResolver(resolver);
			// Registers the resolver, replacing any with the same application name, and makes it
			// current without calling its Init.
			return CurrentApplication = resolver;
		}
	}
}
