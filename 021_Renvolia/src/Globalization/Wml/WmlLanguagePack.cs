/*
 * Holds one application's translations for one culture: a flat dictionary from path keys to
 * messages, plus metadata read from @ properties. Load compiles the pack through WmlCompiler,
 * merges missing keys from the parent pack named by @OVERRIDES via the resolver, and then expands
 * variables. Refresh clears the dictionary and reloads when the files are newer than
 * LastModifiedUtc. The Lazy holding the dictionary doubles as the lock for compilation, lookups
 * and the XML, JSON and JSONP exports; those exports are cached until a refresh request or Refresh
 * drops them.
 */
namespace Renvolia.Globalization.Wml
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Hashing;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;
	using Renvolia.Tools;

    [DebuggerDisplay("Application={Application}, Culture={Culture}")]
	public sealed class WmlLanguagePack
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new SiouxSink("WML", nameof(WmlLanguagePack));

		private const string CODE = "@CODE";
		private const string CULTURE = "@CULTURE";
		private const string NAME = "@NAME";
		private const string APPLICATION = "@APPLICATION";
		private const string OVERRIDES = "@OVERRIDES";
		private const string COPY = "@COPY";
		private const string REPLACE = "@REPLACE";
		private const string ALIAS = "@ALIAS";

		/// <summary>
		/// This Lazy instance is the lock used by Load, Refresh, the exports and GetMessage. It is
		/// created without its own thread safety.
		/// </summary>
		private readonly Lazy<Dictionary<string, string>> m_wmlDictionary = new(() => new Dictionary<string, string>(StringComparer.Ordinal), false);

		/// <summary>
		/// Filled once by EnumCultureCodes and never recomputed, so later changes to Aliases are
		/// not reflected.
		/// </summary>
		private List<string> m_cultureCodes;
		private XmlDocument m_xmlCache;
		private JsonObject m_jsonCache;
		private Dictionary<string, string> m_jsonPCache;

		public string Culture { get; set; }

		/// <summary>Reference to this WML Language Pack resolver</summary>
		public WmlResolver Resolver { get; }

		public string Code { get; set; }

		public string Name { get; set; }

		public string Application { get; set; }

		public string DateFormat => CurrentCultureInfo.DateTimeFormat.ShortDatePattern;

		public string TimeFormat => CurrentCultureInfo.DateTimeFormat.LongTimePattern;

		public string Path { get; }

		public string OverridePath { get; }

		public string OemPath { get; }

		/// <summary>
		/// Set only by UpdateMetadata, to the later of the main and override files' write times.
		/// </summary>
		public DateTime? LastModifiedUtc { get; private set; }

		public string ETag { get; private set; }

		public string[] Aliases { get; set; }

		private Dictionary<string, string> Variables { get; }

		public RegexChain Keywords { get; set; }

		public string Overrides { get; set; }

		public bool Copy { get; set; }

		public bool IsCompiled { get; private set; }

		public Dictionary<string, string> WmlDictionary => m_wmlDictionary.Value;

		public CultureInfo CurrentCultureInfo { get; }

		/// <summary>
		/// Any other name unknown to CultureInfo.GetCultureInfo makes it throw
		/// CultureNotFoundException, which propagates out of the constructors.
		/// </summary>
		private static CultureInfo GetCultureFromCode(string code)
		{
			//HACKHACK: no native way to get a CultureInfo for codes like "notes", which happens in WML files
			return code == "notes" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(code);
		}

		/// <summary>
		/// This overload reads variables from oemPath during compilation; Variables stays null.
		/// </summary>
		public WmlLanguagePack(WmlResolver resolver, string culture, string path, string overridePath, string oemPath)
		{
			this.Resolver = resolver;
			this.Culture = culture;
			this.Path = path;
			this.OverridePath = overridePath;
			this.OemPath = oemPath;
			this.CurrentCultureInfo = GetCultureFromCode(this.Culture);
			this.IsCompiled = false;
		}

		/// <summary>
		/// This overload takes variables directly; OemPath stays null, so no OEM file is read.
		/// </summary>
		public WmlLanguagePack(WmlResolver resolver, string culture, string path, string overridePath,
			Dictionary<string, string> variables = null)
		{
			this.Resolver = resolver;
			this.Culture = culture;
			this.Path = path;
			this.OverridePath = overridePath;
			this.CurrentCultureInfo = GetCultureFromCode(this.Culture);
			this.IsCompiled = false;
			this.Variables = variables;
		}

		public XmlDocument GetXml(char separator = '.', bool refresh = false)
		{
			lock (m_wmlDictionary)
			{
				// The separator only matters when the cache is built. A later call with another
				// separator returns the cached document unless refresh is set.
				if (m_xmlCache == null | refresh) m_xmlCache = ToXml(separator);
				return m_xmlCache;
			}
		}

		public string GetXmlAsString(char separator = '.', bool refresh = false)
		{
			return GetXml(separator, refresh).OuterXml;
		}

		public JsonObject GetJson(char separator = '.', bool refresh = false)
		{
			lock (m_wmlDictionary)
			{
				// Same caching rule as GetXml: the separator is used only when the cache is
				// rebuilt.
				if (m_jsonCache == null | refresh) m_jsonCache = ToJson(separator);
				return m_jsonCache;
			}
		}

		public Dictionary<string, string> GetJsonP(char separator = '.', bool refresh = false)
		{
			lock (m_wmlDictionary)
			{
				if (m_jsonPCache == null | refresh) m_jsonPCache = ToJsonP(separator);
				return m_jsonPCache;
			}
		}

		private XmlDocument ToXml(char separator)
		{
			var doc = new XmlDocument();
			// The root carries an xml-stylesheet instruction pointing at wml.xslt, and the pack's
			// properties become attributes of the WML element.
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<?xml-stylesheet type=\"text/xsl\" href=\"wml.xslt\"?>\r\n<WML/>");
			var root = doc.DocumentElement;
			Contract.Debug.Assert(root != null);
			root.SetAttribute("CODE", this.Code);
			root.SetAttribute("CULTURE", this.Culture);
			root.SetAttribute("NAME", this.Name);
			root.SetAttribute("APPLICATION", Application);
			root.SetAttribute("OVERRIDES", this.Overrides);
			root.SetAttribute("COPY", this.Copy.ToString().ToLowerInvariant());
			if (Aliases != null)
			{
				root.SetAttribute("ALIAS", String.Join("|", this.Aliases));
			}

			foreach (var kv in this.WmlDictionary)
			{
				// Each key is split on separator into nested elements that hold the value as text.
				WmlCompiler.AddNodeToWmlTree(root, kv.Key, kv.Value, separator);
			}
			return doc;
		}

		private JsonObject ToJson(char separator)
		{
			var parent = JsonObject.Empty;
			parent
				.GetOrCreateObject("Properties")
					.Set("Code", Code)
					.Set("Culture", Culture)
					.Set("Name", Name)
					.Set("Application", Application)
					.Set("Copy", Copy)
					.Set("Overrides", Overrides)
					.Set("Alias", Aliases);
			var msg = new JsonObject();
			// The flat dictionary is converted using the same separator and stored under Wml, next
			// to Properties.
			CrystalJsonVisitor.ConvertDictionaryToJson(msg, this.WmlDictionary, separator);
			parent.Set("Wml", msg);
			return parent;
		}

		private Dictionary<string, string> ToJsonP(char separator)
		{
			// Copies every entry and then adds the metadata keys. Because the initializer uses
			// Add, a message key named exactly Code, Culture, Name, Application, Copy, Overrides
			// or Alias makes it throw ArgumentException.
			var data = new Dictionary<string, string>(this.WmlDictionary, StringComparer.Ordinal)
			{
				{ "Code", this.Code }, // default entries
				{ "Culture", this.Culture },
				{ "Name", this.Name },
				{ "Application", this.Application },
				{ "Copy", this.Copy.ToString() },
				{ "Overrides", this.Overrides },
				{ "Alias", String.Join(",", this.Aliases ?? Array.Empty<string>()) },
			};
			return data;
		}

		public Exception LastLoadError { get; set; }

		public bool Load(bool forceRefresh)
		{
			this.LastLoadError = null;
			// A pack without a path counts as compiled with whatever the dictionary holds.
			if (String.IsNullOrEmpty(Path)) return (this.IsCompiled = true);
			try
			{
				lock (m_wmlDictionary)
				{
					// Without forceRefresh, an already compiled pack returns at once. With it, the
					// pack is recompiled into the existing dictionary, which Load itself does not
					// clear.
					if (this.IsCompiled)
					{
						if (!forceRefresh)
						{
							return true;
						}
						this.IsCompiled = false;

						if (Sioux.IsInfo)
						{
							Sioux.Info($"Re-compiling WML language pack: '{this.Path}'");
						}
					}
					else
					{
						if (Sioux.IsVerbose)
						{
							Sioux.Verbose($"Compiling WML language pack: '{this.Path}'");
						}
					}

					// Order matters: the pack's own files first, then parent keys only where
					// missing, then variable expansion over both own and inherited values.
					using (var compiler = new WmlCompiler(this, this.Variables))
					{
						compiler.ParseWmlFromFile();

						if (!String.IsNullOrEmpty(this.Overrides))
						{
							var parent = Resolver.GetLanguagePack(this.Overrides, true);
							// A missing parent is only logged; the pack keeps its own keys and is
							// still marked compiled.
							if (parent == null)
							{
								Sioux.Error(
									$"The {Application} pack for culture '{Code}' references parent culture '{Overrides}' that was not found! The pack will be incomplete!");
							}
							else
							{
								WmlCompiler.MergeWithParent(this.WmlDictionary, parent.WmlDictionary, this.Copy, this.Keywords);
							}
						}

						compiler.ExpandVariables(this.WmlDictionary);
					}

					this.IsCompiled = true;
				}
			}
			catch (Exception e)
			{
				this.LastLoadError = e;
				// Fatal errors are rethrown. Any other failure is kept in LastLoadError and
				// logged, and makes Load return false.
				if (e.IsFatalError()) throw;

				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Fail to compile WML language pack '{this.Path}'", e);
				}

				this.IsCompiled = false;
			}
			return this.IsCompiled;
		}

		public void Refresh()
		{
			// Does nothing until the pack has compiled once.
			if (this.IsCompiled)
			{
				// check if our reference is out of date
				if (!this.LastModifiedUtc.HasValue
				    || (File.GetLastWriteTimeUtc(this.Path) > this.LastModifiedUtc.Value
				        || (File.Exists(this.OverridePath) && File.GetLastWriteTimeUtc(this.OverridePath) > this.LastModifiedUtc.Value)))
				{
					// While LastModifiedUtc has no value, every call reloads. The dictionary is
					// cleared first because parsing adds to it and the parent merge only fills
					// missing keys, so removed keys would otherwise survive. The caches are
					// dropped so the exports are rebuilt. Load takes this same lock again, which
					// is allowed for the owning thread.
					lock (m_wmlDictionary)
					{
						m_wmlDictionary.Value.Clear();
						m_jsonCache = null;
						m_xmlCache = null;
						m_jsonPCache = null;
						Load(true);
					}
				}
			}
		}

		internal void UpdateMetadata()
		{
			var pf = new FileInfo(this.Path);
			if (pf.Exists)
			{
				var fi = new FileInfo(this.OverridePath);
				// Example: a main file written at T1 and an override written later at T2 give T2;
				// a missing override leaves T1.
				this.LastModifiedUtc = fi.Exists && fi.LastWriteTimeUtc > pf.LastWriteTimeUtc ? fi.LastWriteTimeUtc : pf.LastWriteTimeUtc;
				// The ETag comes from the main file only, so a change to the override alone leaves
				// it unchanged.
				this.ETag = this.ComputeUniqueSerial(pf);
			}
			else
			{
				this.LastModifiedUtc = null;
				this.ETag = null;
			}
		}

		/// <summary>Parse properties of a WML, SVAL or SCRIPT file</summary>
		/// <param name="xpath">Property name, with the ascii '@' character at the start.</param>
		/// <param name="value">Property value</param>
		internal void ParseProperties(string xpath, string value)
		{
			switch (xpath)
			{
				case CODE:
				{
					this.Code = value;
					break;
				}
				case CULTURE:
				{
					// Must match the culture given at construction, ignoring case; the file's
					// spelling is then kept.
					if (!String.Equals(this.Culture, value, StringComparison.OrdinalIgnoreCase))
						throw new ArgumentException($"Property '{CULTURE}' {value} does not match the current Culture {this.Culture} in wml file {this.Path} !");
					this.Culture = value;
					break;
				}
				case NAME:
				{
					this.Name = value;
					break;
				}
				case APPLICATION:
				{
					this.Application = value;
					break;
				}
				case OVERRIDES:
				{
					// Both must already be set, so @APPLICATION has to appear before @OVERRIDES in
					// the file.
					if (String.IsNullOrEmpty(this.Culture) || String.IsNullOrEmpty(this.Application))
						throw new ArgumentException($"You must specify '{CULTURE}' and '{APPLICATION}' before the key/values in wml file {this.Path}");
					this.Overrides = value;
					break;
				}
				case COPY:
				{
					// false is passed as the default value for ToBoolean.
					this.Copy = StringConverters.ToBoolean(value, false);
					break;
				}
				case REPLACE:
				{
					// Expects at least three '|'-separated parts, e.g. a|b|c compiles a as a Regex
					// and passes b and c as the other arguments of RegexChain.Add. The chain is
					// created on first use, and each line adds one rule.
					string[] param = value.Split('|');
					this.Keywords ??= new RegexChain("KEYWORDS");
					this.Keywords.Add(true, new Regex(param[0]), param[1], param[2]);
					break;
				}

				case ALIAS:
				{
					if (String.IsNullOrEmpty(this.Culture))
						throw new ArgumentException($"You must specify '{CULTURE}' before the key/values in wml file {this.Path}");
					// Aliases are '|'-separated, e.g. xx|yy gives two aliases, which
					// EnumCultureCodes lists after Culture.
					this.Aliases = value.Split('|');
					break;
				}
				default:
					// Any other @ key makes the whole compile fail.
					throw new ArgumentException($"Unknown property name: '{xpath}' in WML file {this.Path}");
			}
		}

		public override string ToString()
		{
			return this.Application + ":" + this.Culture;
		}

		private string ComputeUniqueSerial(FileInfo fi)
		{
			// A change to the file's size or write time, or to the application or culture, changes
			// the hash input.
			string s = this.Application + ":" + this.Culture + ":" + fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
			var u = Fnv1aHash64.FromString(s, false, default(Encoding));
			return u.ToString("X");
		}

		public IEnumerable<string> EnumCultureCodes(bool includeAliases = true)
		{
			if (!includeAliases)
			{
				// Returns a fresh single-item list each time, bypassing the cache.
				return new List<string> {this.Culture};
			}

			if (m_cultureCodes == null)
			{
				m_cultureCodes = ComputeCultureCodes();
			}
			return m_cultureCodes;
		}

		private List<string> ComputeCultureCodes()
		{
			var codes = new List<string>();
			codes.Add(this.Culture);
			if (this.Aliases != null && this.Aliases.Length > 0)
			{
				foreach (string alias in this.Aliases)
				{
					codes.Add(alias);
				}
			}
			return codes;
		}

		/// <summary>Return the message associated with the specified path, or the path if not found.</summary>
		public string GetMessage(string path)
		{
			return GetMessage(path, path);
		}

		/// <summary>Return the message associated with the specified path, or the specified default message if not found.</summary>
		public string GetMessage(string path, string defaultValue)
		{
			// Null or empty paths return the default without a lookup.
			if (string.IsNullOrEmpty(path)) return defaultValue;
			string value;
			lock (m_wmlDictionary)
			{
				if (!this.WmlDictionary.TryGetValue(path, out value)) return defaultValue;
			}
			return value;
		}

		public string FormatDate(DateTime date)
		{
			return date.ToString(this.DateFormat);
		}

		public string FormatTime(DateTime date)
		{
			return date.ToString(this.TimeFormat);
		}

		public string FormatMessage(string path, string arg0)
		{
			// A missing key falls back to a pattern showing the path and its arguments, e.g. path
			// a.b with argument x gives a.b:x.
			return string.Format(GetMessage(path, path + ":{0}"), arg0);
		}

		public string FormatMessage(string path, string arg0, string arg1)
		{
			return string.Format(GetMessage(path, path + ":{0}:{1}"), arg0, arg1);
		}

		public string FormatMessage(string path, params object[] args)
		{
			// Here the fallback is the bare path, so the arguments are not shown when the key is
			// missing.
			return string.Format(GetMessage(path), args);
		}

		/// <summary>Translates a '$WML{...}' token, or return the '$WML(...}' passed in parameter.</summary>
		public string Translate(string value)
		{
			// Six is the length of $WML{}. That token has an empty path, so GetMessage returns the
			// token itself.
			if (value == null || value.Length < 6) return value;
			if (!value.StartsWith("$WML{", StringComparison.Ordinal)) return value;
			if (!value.EndsWith("}", StringComparison.Ordinal)) return value;

			// Strips the five-character $WML{ prefix and the closing brace, e.g. $WML{menu.open}
			// looks up menu.open and falls back to the whole token.
			string path = value.Substring(5, value.Length - 6);
			return GetMessage(path, value);
		}
	}
}
