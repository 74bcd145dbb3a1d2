using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Web.Mvc;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Hosting;
using Renvolia.Web;

namespace Renvolia.WES.Java
{
	/// <summary>Configuration controller for WES Java</summary>
	[MvcController(ControllerName = "WesJavaConfig10", VirtualPath = "~/1.0")]
	public class WesJavaConfigController : WesJavaControllerBase
	{

		public WesJavaConfigController(Watchdoc.SpoolMonitor.WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		#region Config...

		[HttpGet]
		public virtual DspResult Config()
		{
			var session = this.WesSession;

			//NOTE: the ETag should change each time the list of languages changes
			string etag = ComputeConfigEtag(session);

			DspResult response;
			// The ETag is sent in quotes, as HTTP entity tags require. When the client's tag still
			// matches, the ready response is returned as is and the config below is never built.
			if (this.HttpContext.PerformClientCacheValidation(default(DateTimeOffset?), "\"" + etag + "\"", out response) && response != null)
			{ // optimisatino: cache hit! the client should continue to use it's own in-memory config
				return response;
			}

			var instance = session.WesInstance;
			var nodeCfg = instance.ConfigNode;
			var nodePODCfg = nodeCfg.GetConfigNode("pod");
			var nodeDeviceCfg = nodeCfg.GetConfigNode("device");
			var nodeMiscCfg = nodeCfg.GetConfigNode("misc");

			var lang_code = instance.LanguageCode;
			// With "AUTO", the culture comes from the request's Accept-Language, limited to the
			// list below. With no header or no match, the default culture is used.
			if (String.Equals(instance.LanguageCode, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				lang_code = null;
				string accept = this.Request.AcceptLanguage;
				if (!String.IsNullOrWhiteSpace(accept))
				{
					var supported = new[]
					{
						"fr-FR", "fr-BE", "FR",
						"en-GB", "en-US", "EN",
						"de-DE", "DE",
						"zh-CN", "ZH",
						"pt-PT",
						"es-ES",
						"bg-BG"
					};

					var best = MimeType.FindBestAccept(accept, supported);
					// Two-letter entries such as "FR" or "DE" are bare languages, so they are
					// mapped to a full culture code before use.
					if (best != null && best.Length == 2)
					{ // maybe a 2 Letters code?
						// => mapping required!
						best = WmlMessages.MapCodeToCulture(best);
					}
					lang_code = best;
				}

				if (String.IsNullOrEmpty(lang_code))
				{
					lang_code = WmlMessages.DefaultCultureCode;
				}
			}

			string adminemail = session.Queue.ContactInfos.AdminEmail ?? String.Empty;
			string adminname = session.Queue.ContactInfos.AdminName ?? String.Empty;
			string adminphone = session.Queue.ContactInfos.AdminPhone ?? String.Empty;

			//HACK: pour pouvoir forcer les traces à ALL sur les bornes JDK6...
			// => on prends comme défaut la valeur configurée globalement (profile)
			// => mais, si unrécipiendaire netpod à cette clé de config, on prèferera cette valeur par rapport a la config global!
			ConfigNode globalCfg = this.Queue.ConfigNode;
			// When the queue-level override flag is on (SetDebugLogs writes it), both trace mode
			// and trace level come from the queue config. Otherwise they come from the instance's
			// misc node. Both lines test the same flag, so mode and level always come from the
			// same place.
			string tracemode = globalCfg.GetBoolean("netpod/wes/java-traces/override", false) ? globalCfg.GetString("netpod/wes/java-traces/tracemode", "ALL") : nodeMiscCfg.GetString("tracemode", "ALL");
			int tracelevel = globalCfg.GetBoolean("netpod/wes/java-traces/override", false) ? globalCfg.GetInt("netpod/wes/java-traces/tracelevel", 1) : nodeMiscCfg.GetInt("tracelevel", 1);

			// Pricing
			var pm = this.Watchdoc.Pricings;

			// The ETag covers only queue and instance identity and version. A change made
			// elsewhere, such as pricing or server name, does not reach a client whose ETag still
			// matches. selfreg-timeout is in seconds, so 30 becomes 30000 ms.
			var config = new WesDeviceConfig
			{
				// Misc
				ETag = etag,
				ServerId = this.Watchdoc.ServerId,
				ServerName = this.Watchdoc.ServerName,
				ServerVersion = Renvolia.Watchdoc.SpoolMonitor.AWDSpoolMonitor.ServerVersion,

				// Queue
				QueueId = session.QueueId,
				LicenseValid = this.WesSession.CheckLicenseValidity(),
				PricePrecision = pm.PricePrecision,
				PriceFactor = pm.PriceFactor,
				PriceUnit = pm.PriceUnit,
				CostPrecision = pm.CostPrecision,
				CostUnit = pm.CostUnit,

				// Authentication
				AuthCEnabled = instance.AuthCardEnabled, // is card enabled
				AuthCSelfRegMode = instance.SelfRegMode,
				SelfRegTimeoutMs = nodeCfg.GetInt("auth/card/selfreg-timeout", 30) * 1000,
				AuthCDomain = instance.CardDomain,
				AuthKEnabled = instance.AuthKeybEnabled,
				AuthKDomain = instance.KeyboardDomain,
				AuthKMode = instance.KeyboardMode,

				Culture = lang_code, // la langue php SSL (code ISO 639-1)
				RedirectMode = instance.RedirectMode.ToString(),
				SessionTimeout = nodeCfg.GetInt("auth/sessiontimeout", 300),

				// Job management
				EditPageEnabled = nodePODCfg.GetBoolean("edit-page", true),
				ZoomPageEnabled = nodePODCfg.GetBoolean("zoom-page", true),
				EnablePreview = nodePODCfg.GetBoolean("job-preview", true),
				DebugPageEnabled = nodePODCfg.GetBoolean("debug-page", false),
				OverridePrecision = nodePODCfg.GetBoolean("override-precision", true),
				PriceDisplayMode = instance.MonetaryDisplay,

				// POD management
				PullPrintTimeout = nodeCfg.GetInt("pod/pullprint-timeout", 30),

				// Miscellaneous
				LogoutPolicy = nodeCfg.GetString("auth/logoutpolicy", "WaitForActiveWorkflow"),
				TraceMode = tracemode,
				TraceLevel = tracelevel,
				ConnectionTimeout = nodeDeviceCfg.GetInt("connectiontimeout", 60),
				SocketTimeout = nodeDeviceCfg.GetInt("sockettimeout", 60),
				AdminName = adminname,
				AdminPhone = adminphone,
				AdminMail = adminemail,
				ScanToMode = nodeMiscCfg.GetString("scanToMode", "FREE"),
			};

			string cacheTag = "\"" + etag + "\"";
			// The next request is checked against the same quoted ETag that is sent back here.
			this.SetCacheParameters(null, null, cacheTag);
			return this.Result(config);
		}


		/// <summary>Detect if the configuration has changed (ETag double check)</summary>
		/// <remarks>The client should fetch this url every few minutes, to detect config changes!s</remarks>
		[HttpPost]
		public virtual Task<DspResult> Ping(string etag)
		{
			// An empty etag means the client has no config yet, so it gets plain success and no
			// comparison is made.
			if (String.IsNullOrEmpty(etag))
			{
				return Task.FromResult<DspResult>(this.Success());
			}

			var actualEtag = ComputeConfigEtag(this.WesSession);
			// The comparison is ordinal and case-sensitive. The hex from ComputeConfigEtag is
			// always uppercase, so a client echoing it back unchanged matches.
			bool configHasChanged = !String.Equals(etag, actualEtag);
			return Task.FromResult<DspResult>(this.Result(new
			{
				serverId = this.Watchdoc.ServerId,
				serverName = this.Watchdoc.ServerName,
				serverVersion = Renvolia.Watchdoc.SpoolMonitor.AWDSpoolMonitor.ServerVersion,
				now = DateTime.Now,
				configHasChanged,
				etag = actualEtag
			}));
		}

		/// <summary>
		/// Format is resolved in this order: explicit parameter, then URL extension, then Accept
		/// header. An extension ".JSON" yields "json". The explicit parameter is returned
		/// unchanged, not lowercased. The result is null or empty when nothing applies, and callers
		/// reject that.
		/// </summary>
		private string ComputeFormat(string format)
		{
			// Check format param
			if (!String.IsNullOrEmpty(format))
			{
				return format;
			}
			if (!String.IsNullOrEmpty(this.Request.FileExtension))
			{
				format = this.Request.FileExtension.ToLowerInvariant();
				if (format.StartsWith(".", StringComparison.Ordinal))
				{
					format = format.Substring(1);
				}
			}
			if (String.IsNullOrEmpty(format))
			{
				// This point is reached only when neither the parameter nor the extension gave a
				// format. An Accept header with none of these three types leaves the format empty.
				switch (this.Request.MatchBestMimeType(new[] { "application/json", "text/xml", "text/plain" }))
				{
					case "application/json": return "json";
					case "text/xml": return "xml";
					case "text/plain": return "properties";
				}
			}

			return format;
		}


		[HttpGet]
		public DspResult LangPacks(string format)
		{
			// Check format param
			format = ComputeFormat(format);
			if (String.IsNullOrEmpty(format))
			{
				return this.Error(WesError.InvalidArgument("format", "No compatible format found"));
			}

			var cultures = Wml.GetSupportedCultures(onlyPublic: true);
			string ver = this.WesSession.LangPackVersion;
			var filters = this.WesSession.LangPackFilters;
			// Filters are joined with '+': {"common"} gives "common", and {"common","scan"} gives
			// "common+scan". A null or empty collection gives a null filter.
			string filter = filters != null && filters.Count > 0 ? String.Join("+", filters) : null;
			// Every public culture gets one URL carrying the same format, version and filter, so
			// the client can fetch any pack directly.
			var urls = cultures.ToDictionary(culture => culture, culture => this.ActionUrl("LangPack", new { format, culture, ver, filter }));

			return this.Result(new { format, ver, filters, defaultCulture = WmlMessages.DefaultCultureCode, urls });
		}

		/// <summary>Download a language pack</summary>
		/// <param name="culture">Culture ID (defaults to the cultures found in the device config)</param>
		/// <param name="format">Output format: json | xml | yaml | properties</param>
		/// <param name="sections">Filter list of comma-separated list of the sections to return</param>
		[HttpGet(Extensions = new string[] { ".properties", ".json", ".xml" })]
		public DspResult LangPack(string culture, string format, string sections = null)
		{
			// A missing culture falls back to the session culture. "AUTO" or a still-empty value
			// falls back to the default, and the result is then mapped to a full culture code.
			if (String.IsNullOrEmpty(culture))
			{
				culture = this.WesSession.Culture;
			}
			if (string.Equals("AUTO", culture, StringComparison.OrdinalIgnoreCase))
			{
				culture = null;
			}
			if (string.IsNullOrEmpty(culture))
			{
				culture = WmlMessages.DefaultCultureCode;
			}

			culture = WmlMessages.MapCodeToCulture(culture);

			// Check format param
			format = ComputeFormat(format);
			if (String.IsNullOrEmpty(format))
			{
				return this.Error(WesError.InvalidArgument("format", "No compatible format found"));
			}

			WmlLanguagePack languagePack = Wml.GetLanguagePack(culture);
			if (languagePack == null)
			{
				return this.Error(WesError.ConfigError("InvalidLangPack", "Failed to load language pack"));
			}

			// ETag are surrounded by quotes
			string etag = "\"" + languagePack.ETag + "\"";

			DspResult response;
			// Each language pack has its own ETag, so a cached pack stays valid until that pack
			// changes, whatever happens to the config ETag.
			if (this.HttpContext.PerformClientCacheValidation(default(DateTimeOffset?), etag, out response) && response != null)
			{ // optimisatino: cache hit! the client should continue to use it's own in-memory config
				return response;
			}

            // Content-Language maps culture to HTTP lang codes:
            // - fr-FR => fr
            // - en-US => en, en-GB
            // - zh-Hans-CN => zh-Hans-CN, zh-Hans
            // => see http://www.w3.org/Protocols/rfc2616/rfc2616-sec14.html#sec14.12

            this.Response.Headers.Set("Content-Language", languagePack.Culture);

			// The format is lowercased here because an explicit parameter reaches this point
			// without normalisation.
			switch (format.ToLowerInvariant())
			{
				case "json":
				{
					this.SetCacheParameters(null, languagePack.LastModifiedUtc, etag);

					var json = new JsonObject();
					CrystalJsonVisitor.ConvertDictionaryToJson(json, languagePack.WmlDictionary, '.');
					return this.Json(json, CrystalJsonSettings.JavaScriptIndented);
				}

				case "xml":
				{
					this.SetCacheParameters(null, languagePack.LastModifiedUtc, etag);

					return this.Xml(languagePack.GetXmlAsString('.'));
				}

				case "properties":
				{
					string[] headers = new[]
					{
						"Pack: " + languagePack.Name,
						"Culture: " + languagePack.Culture,
						"Aliases:" + (languagePack.Aliases == null ? "" : String.Join(", ", languagePack.Aliases)),
						"Generated: " + StringConverters.ToDateTimeString(languagePack.LastModifiedUtc.GetValueOrDefault())
					};

					var data = JavaPropertiesFileCompiler.GenerateProperties(headers, languagePack.WmlDictionary);

					this.SetCacheParameters(null, languagePack.LastModifiedUtc, etag);

					//NOTE: by default, java.io.Propperties read file as ISO-8859 unless an UTF-7 BOM is found!
					return new DspBinaryResult(data, "text/plain; charset=iso-8859-1");
				}

				default:
				{
					return Error(WesError.InvalidArgument("format", "Unsupported format: " + format));
				}
			}
		}

		#endregion

		#region Utils...

		/// <summary>
		/// The hash input is "queueGuid:queueVersion", plus ",instanceGuid:instanceVersion" when an
		/// instance exists. It is hashed with 64-bit FNV-1 and written as uppercase hex, so any
		/// version change on the queue or the instance changes the ETag.
		/// </summary>
		protected static string ComputeConfigEtag(WesJavaSessionHandler session)
		{
			var sb = new StringBuilder();

			var queue = session.Queue;
			sb.Append(queue.ItemGUID).Append(':').Append(queue.ItemVersion);

			var instance = session.WesInstance;
			if (instance != null)
			{
				sb.Append(',').Append(instance.ItemGUID).Append(':').Append(instance.ItemVersion);
			}

			// compute the hash of this tag
			string etag = Fnv1Hash64.FromString(sb.ToString(), useLegacyXorProtocol: false).ToString("X");

			return etag;
		}

		#endregion
	}
}
