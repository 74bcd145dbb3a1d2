/*
 * Builds the graphic preview configuration, written as one preview element. It covers thumbnail,
 * large-image, browse and review settings, plus a nested cache section. Sizes are kept as separate
 * width and height numbers and combined into one text value when written. The cache section starts
 * as a default instance and can be configured in place or replaced.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	public class PreviewBuilder : IConfigurationBuilder
	{
		public const string TypeName = "preview";

		public const string QUALITY_ULTRA_HIGH = "ULTRAHIGH";

		public const string QUALITY_HIGH = "HIGH";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => "";

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Graphic preview");

			builder.BeginElement(PreviewBuilder.TypeName);
			// The field order here sets the element's layout: thumbnail fields, large-image
			// fields, the cache section, the browse and review qualities, then the ahead settings.
			builder.WriteField("preview-enabled", this.Enabled);
			builder.WriteField("preview-format", this.Format);
			builder.WriteField("preview-thumb-size", this.ThumbnailSize);
			builder.WriteField("preview-thumbnail-quality", this.ThumbnailQuality);
			builder.WriteField("preview-thumb-ahead", this.ThumbnailAhead);
			builder.WriteField("preview-large-size", this.LargeSize);
			builder.WriteField("preview-large-quality", this.LargeQuality);
			builder.WriteField("preview-large-ahead", this.LargeAhead);

			this.Cache?.AppendXml(builder);

			builder.WriteField("preview-browse-quality", this.BrowseQuality);
			builder.WriteField("preview-review-quality", this.ReviewQuality);

			builder.WriteField("preview-ahead-first", this.AheadFirst);
			builder.WriteField("preview-ahead-all", this.AheadAll);
			builder.WriteField("preview-ahead-dpi", this.AheadDPI);

			builder.EndElement(PreviewBuilder.TypeName);
		}

		public bool Enabled { get; set; }

		public string Format { get; set; }

		public int ThumbnailWidth { get; set; }

		public int ThumbnailHeight { get; set; }

		/// <summary>
		/// Joins width and height with a semicolon using the invariant culture, so 160 and 220 give
		/// 160;220 in any locale.
		/// </summary>
		public string ThumbnailSize => string.Format(CultureInfo.InvariantCulture, "{0};{1}", this.ThumbnailWidth, this.ThumbnailHeight);

		public string ThumbnailQuality { get; set; }

		public bool ThumbnailAhead { get; set; }

		public int LargeWidth { get; set; }

		public int LargeHeight { get; set; }

		public string LargeSize => string.Format(CultureInfo.InvariantCulture, "{0};{1}", this.LargeWidth, this.LargeHeight);

		public string LargeQuality { get; set; }

		public bool LargeAhead { get; set; }

		public string BrowseQuality { get; set; }

		public string ReviewQuality { get; set; }

		public bool AheadFirst { get; set; }

		public bool AheadAll { get; set; }

		public int AheadDPI { get; set; }

		/// <summary>
		/// Runs configure on the current Cache object, changing it in place rather than creating a
		/// new section.
		/// </summary>
		public PreviewBuilder WithCache(Action<PreviewCacheSectionBuilder> configure)
		{
			configure(this.Cache);
			return this;
		}

		/// <summary>
		/// Replaces the whole cache section; a null value is rejected by Contract.NotNull.
		/// </summary>
		public PreviewBuilder WithCache(PreviewCacheSectionBuilder cache)
		{
			Contract.NotNull(cache);

			this.Cache = cache;
			return this;
		}

		/// <summary>
		/// Starts as a default section, so the delegate form of WithCache has an object to
		/// configure.
		/// </summary>
		public PreviewCacheSectionBuilder Cache { get; set; } = new ();
	}

	/// <summary>
	/// Cache settings nested in the preview element, written inside a cache element.
	/// </summary>
	public class PreviewCacheSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "preview-cache";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Enabled { get; set; }

		public string Path { get; set; }

		public int MaxSize { get; set; }

		public string MaxSizeUnit { get; set; }

		public bool DeleteOnStartup { get; set; }

		public bool DeleteOnStop { get; set; }

		public bool DeletePeriodic { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("cache");

			builder.WriteField("cache-enabled", this.Enabled);
			builder.WriteField("cache-path", this.Path);
			// The max-size element is written as raw text with the unit as an attribute. For
			// example, unit MB and size 500 give <cache-maxsize unit="MB">500</cache-maxsize>.
			builder.Write($"<cache-maxsize unit=\"{this.MaxSizeUnit}\">{this.MaxSize}</cache-maxsize>");
			builder.WriteField("cache-delete-onstartup", this.DeleteOnStartup);
			builder.WriteField("cache-delete-onstop", this.DeleteOnStop);
			builder.WriteField("cache-delete-periodic", this.DeletePeriodic);

			builder.EndElement("cache");
		}

	}
}
