/*
 * Describes one paper size option: a name, optional dimensions in microns, and optional flags, all
 * mapped to JSON keys. Factory methods build instances, and the ISO and North American presets are
 * built through them. AsDefault sets the default flag and returns the same object, so calls can be
 * chained, for example CddMediaSizeOption.A4.AsDefault().
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;

	public sealed class CddMediaSizeOption
	{

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("width_microns")]
		public int? WidthMicrons { get; set; }

		[JsonProperty("height_microns")]
		public int? HeightMicrons { get; set; }

		[JsonProperty("is_continuous_feed")]
		public bool? IsContinuousFeed { get; set; }

		[JsonProperty("is_default")]
		public bool? IsDefault { get; set; }

		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }

		[JsonProperty("custom_display_name")]
		public string CustomDisplayName { get; set; }

		[JsonProperty("custom_display_name_localized")]
		public CddLocalizedString[] CustomDisplayNameLocalized { get; set; }

		/// <summary>
		/// Only the name is set, so both dimensions stay null.
		/// </summary>
		public static CddMediaSizeOption Create(string name)
		{
			return new CddMediaSizeOption
			{
				Name = name
			};
		}

		public static CddMediaSizeOption Create(string name, int widthMicrons, int heightMicrons)
		{
			return new CddMediaSizeOption
			{
				Name = name,
				WidthMicrons = widthMicrons,
				HeightMicrons = heightMicrons
			};
		}

		/// <summary>
		/// Changes this instance in place instead of copying it. The other flags are left
		/// untouched.
		/// </summary>
		public CddMediaSizeOption AsDefault()
		{
			IsDefault = true;
			return this;
		}

		/// <summary>
		/// Each preset is an expression-bodied property, so every read builds a new instance, and
		/// calling AsDefault on one read never affects the next. Dimensions are in microns: A4 is
		/// 210000 by 297000, which is 210 mm by 297 mm.
		/// </summary>
		public static CddMediaSizeOption A6 => Create(CddMediaSize.Names.IsoA6, 105000, 148000);
		public static CddMediaSizeOption A5 => Create(CddMediaSize.Names.IsoA5, 148000, 210000);
		public static CddMediaSizeOption A4 => Create(CddMediaSize.Names.IsoA4, 210000, 297000);
		public static CddMediaSizeOption A3 => Create(CddMediaSize.Names.IsoA3, 297000, 420000);
		public static CddMediaSizeOption A2 => Create(CddMediaSize.Names.IsoA2, 420000, 594000);
		/// <summary>
		/// A1 and A0 are created by name only, so their width and height stay null.
		/// </summary>
		public static CddMediaSizeOption A1 => Create(CddMediaSize.Names.IsoA1);
		public static CddMediaSizeOption A0 => Create(CddMediaSize.Names.IsoA0);

		// US sizes
		public static CddMediaSizeOption Letter => Create(CddMediaSize.Names.NaLetter, 215900, 279400);
		public static CddMediaSizeOption Legal => Create(CddMediaSize.Names.NaLegal, 215900, 355600);
		public static CddMediaSizeOption Ledger => Create(CddMediaSize.Names.NaLedger, 279400, 431800);

	}

}
