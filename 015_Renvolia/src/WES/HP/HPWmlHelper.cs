/*
 * Supplies WML language packs from the "wes" resolver. All supported packs are loaded once per
 * instance on first use, and the default pack is picked from the session culture, falling back to
 * the resolver's default culture.
 */
using System;
using System.Collections.Generic;
using Renvolia.Globalization.Wml;

namespace Renvolia.WES.HP
{
	public class HPWmlHelper
	{
		private readonly string DefaultCultureInfoName;
		private readonly Lazy<WmlLanguagePack> DefaultLanguagePackLazy;
		/// <summary>
		/// Built on the first read of either property. Dictionary.Add throws if the resolver
		/// returns the same culture twice.
		/// </summary>
		private readonly Lazy<Dictionary<string, WmlLanguagePack>> SupportedLanguagePacksLazy = new Lazy<Dictionary<string, WmlLanguagePack>>(BuildSupportedLanguagePacks);

		public HPWmlHelper(HPSessionHandler session)
		{
			DefaultCultureInfoName = session.Culture;
			DefaultLanguagePackLazy = new Lazy<WmlLanguagePack>(SearchDefaulLanguagePack);
		}

		static Dictionary<string, WmlLanguagePack> BuildSupportedLanguagePacks()
		{
			var resolver = WmlMessages.GetResolver("wes");
			var supportedLanguagePacks = new Dictionary<string, WmlLanguagePack>();
			foreach (var content in resolver.GetSupportedCultures(false))
			{
				var languagePack = resolver.GetLanguagePack(content, false);
				supportedLanguagePacks.Add(content, languagePack);
			}
			return supportedLanguagePacks;
		}

		WmlLanguagePack SearchDefaulLanguagePack()
		{
			// For example, if the session culture "fr-FR" is missing or empty, the resolver's
			// default culture is used instead. That key must exist in the dictionary, or the
			// indexer throws KeyNotFoundException.
			if (!string.IsNullOrEmpty(DefaultCultureInfoName) && SupportedLanguagePacksLazy.Value.ContainsKey(DefaultCultureInfoName)) {
				return SupportedLanguagePacksLazy.Value[DefaultCultureInfoName];
			}
			var resolver = WmlMessages.GetResolver("wes");
			return SupportedLanguagePacksLazy.Value[resolver.DefaultCulture];
		}

		public IEnumerable<WmlLanguagePack> SupportedLanguagePacks
		{
			get { return SupportedLanguagePacksLazy.Value.Values; }
		}

		public WmlLanguagePack DefaultLanguagePack
		{
			get { return DefaultLanguagePackLazy.Value; }
		}
	}
}
