/*
 * Models the PWG raster settings of a print capability description as JSON-mapped properties.
 * Nested classes hold string constants for the values that the sheet-back and document-type fields
 * take. Nullable booleans keep an unset value apart from false. The transformation list is marked
 * obsolete, and the rotate-all-pages flag takes its place.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;
	using System;

	public sealed class CddPwgRasterConfig
	{

		/// <summary>
		/// Each entry holds an optional cross-feed value and an optional feed-direction value. A
		/// null array and an empty array stay distinct states.
		/// </summary>
		[JsonProperty("document_resolution_supported")]
		public CddResolution[] SupportedDocumentResolutions { get; set; }

		/// <summary>
		/// These are plain strings, so any value is accepted. The DocumentTypes constants give the
		/// known names.
		/// </summary>
		[JsonProperty("document_type_supported")]
		public string[] SupportedDocumentTypes { get; set; }

		/// <summary>
		/// This is a plain string, and nothing checks it against DocumentSheetBacks.
		/// </summary>
		[JsonProperty("document_sheet_back")]
		public string DocumentSheetBack { get; set; }

		[JsonProperty("reverse_order_streaming")]
		public bool? ReverseOrderStreaming { get; set; }

		[JsonProperty("rotate_all_pages")]
		public bool? RotateAllPages { get; set; }

		/// <summary>
		/// Any reference to this property is flagged as obsolete when building. RotateAllPages
		/// covers the one transformation that the attribute's message says is still supported.
		/// </summary>
		[Obsolete("Deprecated and only partially supported. Please use the other fields of PwgRasterConfig. Out of all possible transformations GCP will only support rotating all pages, but for that we strongly recommend using the rotate_all_pages boolean field instead.")]
		[JsonProperty("transformation")]
		public CddTransformation[] Transformations { get; set; }


		/// <summary>
		/// The values are const, so they are copied into calling code when that code is built.
		/// Changing one requires rebuilding those callers.
		/// </summary>
		public static class DocumentSheetBacks
		{
			public const string Normal = "NORMAL";
			public const string Rotated = "ROTATED";
			public const string ManualTumble = "MANUAL_TUMBLE";
			public const string Flipped = "FLIPPED";
		}

		/// <summary>
		/// Each name pairs a color space with a bit depth; for example, SGrayDepth8 is "SGRAY_8".
		/// Depth 1 exists only for black and SGray. Depths 8 and 16 cover every space, including
		/// device spaces 1 to 15.
		/// </summary>
		public static class DocumentTypes
		{
			public const string BlackDepth1 = "BLACK_1";
			public const string SGrayDepth1 = "SGRAY_1";

			public const string AdobeRgbDepth8 = "ADOBE_RGB_8";
			public const string BlackDepth8 = "BLACK_8";
			public const string CmykDepth8 = "CMYK_8";
			public const string Device1Depth8 = "DEVICE1_8";
			public const string Device2Depth8 = "DEVICE2_8";
			public const string Device3Depth8 = "DEVICE3_8";
			public const string Device4Depth8 = "DEVICE4_8";
			public const string Device5Depth8 = "DEVICE5_8";
			public const string Device6Depth8 = "DEVICE6_8";
			public const string Device7Depth8 = "DEVICE7_8";
			public const string Device8Depth8 = "DEVICE8_8";
			public const string Device9Depth8 = "DEVICE9_8";
			public const string Device10Depth8 = "DEVICE10_8";
			public const string Device11Depth8 = "DEVICE11_8";
			public const string Device12Depth8 = "DEVICE12_8";
			public const string Device13Depth8 = "DEVICE13_8";
			public const string Device14Depth8 = "DEVICE14_8";
			public const string Device15Depth8 = "DEVICE15_8";
			public const string RgbDepth8 = "RGB_8";
			public const string SGrayDepth8 = "SGRAY_8";
			public const string SRgbDepth8 = "SRGB_8";

			public const string AdobeRgbDepth16 = "ADOBE_RGB_16";
			public const string BlackDepth16 = "BLACK_16";
			public const string CmykDepth16 = "CMYK_16";
			public const string Device1Depth16 = "DEVICE1_16";
			public const string Device2Depth16 = "DEVICE2_16";
			public const string Device3Depth16 = "DEVICE3_16";
			public const string Device4Depth16 = "DEVICE4_16";
			public const string Device5Depth16 = "DEVICE5_16";
			public const string Device6Depth16 = "DEVICE6_16";
			public const string Device7Depth16 = "DEVICE7_16";
			public const string Device8Depth16 = "DEVICE8_16";
			public const string Device9Depth16 = "DEVICE9_16";
			public const string Device10Depth16 = "DEVICE10_16";
			public const string Device11Depth16 = "DEVICE11_16";
			public const string Device12Depth16 = "DEVICE12_16";
			public const string Device13Depth16 = "DEVICE13_16";
			public const string Device14Depth16 = "DEVICE14_16";
			public const string Device15Depth16 = "DEVICE15_16";
			public const string RgbDepth16 = "RGB_16";
			public const string SGrayDepth16 = "SGRAY_16";
			public const string SRgbDepth16 = "SRGB_16";
		}

	}

}
