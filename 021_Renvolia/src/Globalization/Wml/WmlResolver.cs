namespace Renvolia.Globalization.Wml
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	/// <summary>Language packs of an application, one per culture, read from the files "{Application}.{culture}.wml" of <see cref="BasePath"/> (and their "{Application}.{culture}.override.wml" overrides)</summary>
	[DebuggerDisplay("Application={Application}, DefaultCulture={DefaultCulture}")]
	public sealed class WmlResolver
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WML", nameof(WmlResolver));

		/// <summary>Packs by culture code and alias</summary>
		private readonly Dictionary<string, WmlLanguagePack> m_packs = new Dictionary<string, WmlLanguagePack>(StringComparer.OrdinalIgnoreCase);

		private readonly Dictionary<string, string>? m_variables;

		public WmlResolver(string application, string basePath, string defaultCulture, IEnumerable<string>? optionalCultures, Dictionary<string, string>? variables = null)
		{
			Contract.NotNullOrEmpty(application);
			Contract.NotNull(basePath);
			this.Application = application;
			this.BasePath = basePath;
			this.DefaultCulture = WmlMessages.MapCodeToCulture(defaultCulture ?? WmlMessages.DefaultCultureCode);
			this.OptionalCultures = (optionalCultures ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).Select(WmlMessages.MapCodeToCulture).ToArray();
			m_variables = variables;
		}

		/// <summary>Name of the application</summary>
		public string Application { get; }

		/// <summary>Folder of the WML files ("%data%" by default)</summary>
		public string BasePath { get; }

		/// <summary>Culture used when a pack is asked for no culture, or for one that does not exist</summary>
		public string DefaultCulture { get; }

		/// <summary>Cultures loaded besides the default one</summary>
		public string[] OptionalCultures { get; }

		/// <summary>Pack of the default culture</summary>
		public WmlLanguagePack DefaultLanguagePack => GetLanguagePack(this.DefaultCulture)!;

		/// <summary>Path of the WML file of a culture</summary>
		public string GetPath(string culture, string? suffix = null)
		{
			return Path.Combine(PathEnv.MapPath(this.BasePath), this.Application + "." + culture + suffix + ".wml");
		}

		/// <summary>Reads the packs of the default and optional cultures</summary>
		public void Init()
		{
			lock (m_packs)
			{
				m_packs.Clear();
				foreach (var culture in new[] { this.DefaultCulture }.Concat(this.OptionalCultures).Distinct(StringComparer.OrdinalIgnoreCase))
				{
					var path = GetPath(culture);
					if (!File.Exists(path))
					{
						if (Sioux.IsWarning) Sioux.Warning($"The {this.Application} pack for culture '{culture}' was not found: '{path}'");
						continue;
					}
					// registered before it loads, so that a pack that overrides another one finds it
					m_packs[culture] = new WmlLanguagePack(this, culture, path, GetPath(culture, ".override"), m_variables);
				}
				foreach (var pack in m_packs.Values.Distinct().ToList())
				{
					pack.Load(false);
					foreach (var code in pack.EnumCultureCodes())
					{
						if (!m_packs.ContainsKey(code)) m_packs[code] = pack;
					}
				}
			}
		}

		/// <summary>Cultures of the packs read</summary>
		/// <param name="onlyPublic">If true, the "notes" pack, that holds no language, is left out</param>
		public IEnumerable<string> GetSupportedCultures(bool onlyPublic)
		{
			lock (m_packs)
			{
				return m_packs.Values.Distinct().Select(p => p.Culture).Where(c => !onlyPublic || !string.Equals(c, "notes", StringComparison.OrdinalIgnoreCase)).ToList();
			}
		}

		/// <summary>Lists the packs read as &lt;WML APPLICATION=".."&gt;&lt;LANGUAGE CODE=".." CULTURE=".." NAME=".." ALIAS="a|b"/&gt;...&lt;/WML&gt;, with the attributes of a pack's own XML</summary>
		public string GetLanguagesCodesAsXml()
		{
			var doc = new System.Xml.XmlDocument();
			var root = doc.AppendChild(doc.CreateElement("WML")) as System.Xml.XmlElement;
			root!.SetAttribute("APPLICATION", this.Application);
			lock (m_packs)
			{
				foreach (var pack in m_packs.Values.Distinct())
				{
					var node = (System.Xml.XmlElement) root.AppendChild(doc.CreateElement("LANGUAGE"));
					node.SetAttribute("CODE", pack.Code);
					node.SetAttribute("CULTURE", pack.Culture);
					node.SetAttribute("NAME", pack.Name);
					if (pack.Aliases != null) node.SetAttribute("ALIAS", string.Join("|", pack.Aliases));
				}
			}
			return doc.OuterXml;
		}

		/// <summary>Returns the pack of a culture</summary>
		/// <param name="culture">Culture code or alias ("fr-FR", "FR"...), or null for the default culture</param>
		/// <param name="throwIfNotFound">If false, null is returned instead of a <see cref="KeyNotFoundException"/> when no pack is found</param>
		/// <param name="failIfNotFound">Same as <paramref name="throwIfNotFound"/></param>
		/// <param name="throwIfMissing">Same as <paramref name="throwIfNotFound"/></param>
		/// <param name="throwOnNotFound">Same as <paramref name="throwIfNotFound"/></param>
		/// <param name="useNeutralCultureFallback">If true, a culture without a pack gets the pack of another culture of the same language ("fr-CA" gets "fr-FR")</param>
		/// <param name="allowDefault">If true, a culture without a pack gets the pack of the <see cref="DefaultCulture"/></param>
		public WmlLanguagePack? GetLanguagePack(string? culture = null, bool throwIfNotFound = true, bool failIfNotFound = true, bool throwIfMissing = true, bool throwOnNotFound = true, bool useNeutralCultureFallback = true, bool allowDefault = true)
		{
			culture = string.IsNullOrEmpty(culture) ? this.DefaultCulture : WmlMessages.MapCodeToCulture(culture!);
			WmlLanguagePack? pack;
			lock (m_packs)
			{
				if (!m_packs.TryGetValue(culture, out pack) && useNeutralCultureFallback)
				{
					string language = culture.Split('-')[0];
					pack = m_packs.Values.FirstOrDefault(p => string.Equals(p.Culture.Split('-')[0], language, StringComparison.OrdinalIgnoreCase));
				}
				if (pack == null && allowDefault)
				{
					m_packs.TryGetValue(this.DefaultCulture, out pack);
				}
			}

			if (pack == null)
			{
				if (throwIfNotFound && failIfNotFound && throwIfMissing && throwOnNotFound) throw new KeyNotFoundException($"No {this.Application} language pack was found for culture '{culture}'");
				return null;
			}
			if (!pack.IsCompiled) pack.Load(false);
			return pack;
		}
	}
}
