namespace Renvolia.Web
{
	using System;
	using System.Linq;

	/// <summary>Language tag of the Accept-Language header ("fr-FR", "en", ...), compared without case</summary>
	public readonly struct HttpLanguageTag : IEquatable<HttpLanguageTag>
	{
		public static readonly HttpLanguageTag EnUs = new HttpLanguageTag("en-US");
		public static readonly HttpLanguageTag EnGb = new HttpLanguageTag("en-GB");
		public static readonly HttpLanguageTag FrFr = new HttpLanguageTag("fr-FR");
		public static readonly HttpLanguageTag EsEs = new HttpLanguageTag("es-ES");
		public static readonly HttpLanguageTag DeDe = new HttpLanguageTag("de-DE");
		public static readonly HttpLanguageTag ItIt = new HttpLanguageTag("it-IT");
		public static readonly HttpLanguageTag PtPt = new HttpLanguageTag("pt-PT");
		public static readonly HttpLanguageTag ZhCn = new HttpLanguageTag("zh-CN");
		public static readonly HttpLanguageTag BgBg = new HttpLanguageTag("bg-BG");

		public HttpLanguageTag(string value)
		{
			this.Value = value;
		}

		/// <summary>Text of the tag, or null for the default (empty) tag</summary>
		public string Value { get; }

		/// <summary>Primary language ("fr" for "fr-FR")</summary>
		public string Language
		{
			get
			{
				if (this.Value == null) return null;
				int p = this.Value.IndexOf('-');
				return p < 0 ? this.Value : this.Value.Substring(0, p);
			}
		}

		/// <summary>Tag of a culture code, or the default tag if the code is empty</summary>
		public static HttpLanguageTag ParseOrDefault(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? default(HttpLanguageTag) : new HttpLanguageTag(value.Trim());
		}

		/// <summary>Returns the supported tag that best matches an Accept-Language header, or the default tag if none does</summary>
		/// <remarks>Languages are tried by decreasing weight: a tag equal to the requested one, else the first supported tag of the same primary language ("fr" or "fr-CA" gives "fr-FR"). "*" gives the first supported tag.</remarks>
		public static HttpLanguageTag FindBestMatch(string acceptLanguage, params HttpLanguageTag[] supported)
		{
			if (supported == null || supported.Length == 0) return default(HttpLanguageTag);

			var requested = HttpAcceptToken.ParseList(acceptLanguage, s => s)
				.Where(token => token.IsValid)
				.Select((token, index) => (token, index))
				.OrderByDescending(x => x.token.Score).ThenBy(x => x.index)
				.Select(x => x.token.Token);

			foreach (var value in requested)
			{
				if (value == "*") return supported[0];
				var tag = new HttpLanguageTag(value);
				foreach (var candidate in supported)
				{
					if (candidate.Equals(tag)) return candidate;
				}
				foreach (var candidate in supported)
				{
					if (string.Equals(candidate.Language, tag.Language, StringComparison.OrdinalIgnoreCase)) return candidate;
				}
			}
			return default(HttpLanguageTag);
		}

		public bool Equals(HttpLanguageTag other) => string.Equals(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);

		public override bool Equals(object obj) => obj is HttpLanguageTag other && Equals(other);

		public override int GetHashCode() => this.Value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);

		public override string ToString() => this.Value ?? string.Empty;
	}

}
