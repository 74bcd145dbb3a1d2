/*
 * Models a job ticket as JSON-mapped classes. The root holds a version string and optional print
 * and scan sections, and the print section holds one optional item per setting. A setting that is
 * not given can be left as a null item. Value fields inside items, such as Copies, Collate or the
 * margins, start at 0 or false on a new instance. Lengths are in microns, as in the capability
 * types.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;
	using System;

	public sealed class CjtCloudJobTicket
	{
		[JsonProperty("version")]
		public string Version { get; set; }
		[JsonProperty("print")]
		public CjtPrintTicketSection Print { get; set; }
		[JsonProperty("scan")]
		public CjtScanTicketSection Scan { get; set; }
	}

	public sealed class CjtPrintTicketSection
	{
		/// <summary>
		/// These are free-form id and value pairs, and neither string is checked.
		/// </summary>
		[JsonProperty("vendor_ticket_item")]
		public CjtVendorTicketItem[] VendorTicketItems { get; set; }
		[JsonProperty("color")]
		public CjtColorTicketItem Color { get; set; }
		[JsonProperty("duplex")]
		public CjtDuplexTicketItem Duplex { get; set; }
		[JsonProperty("page_orientation")]
		public CjtPageOrientationTicketItem PageOrientation { get; set; }
		[JsonProperty("copies")]
		public CjtCopiesTicketItem Copies { get; set; }
		/// <summary>
		/// All four sides are non-nullable ints, so an item always carries every margin, with 0 for
		/// any side that was not set.
		/// </summary>
		[JsonProperty("margins")]
		public CjtMarginsTicketItem Margins { get; set; }
		[JsonProperty("dpi")]
		public CjtDpiTicketItem Dpi { get; set; }
		[JsonProperty("fit_to_page")]
		public CjtFitToPageTicketItem FitToPage { get; set; }
		/// <summary>
		/// This reuses the interval type nested in CddPageRange instead of declaring its own.
		/// </summary>
		[JsonProperty("page_range")]
		public CjtPageRangeTicketItem PageRange { get; set; }
		[JsonProperty("media_size")]
		public CjtMediaSizeTicketItem MediaSize { get; set; }
		[JsonProperty("collate")]
		public CjtCollateTicketItem Collate { get; set; }
		[JsonProperty("reverse_order")]
		public CjtReverseOrderTicketItem ReverseOrder { get; set; }
	}

	public sealed class CjtScanTicketSection
	{

	}
	public sealed class CjtVendorTicketItem
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("value")]
		public string Value { get; set; }
	}
	public sealed class CjtColorTicketItem
	{
		[JsonProperty("type")]
		public string Type { get; set; }
		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }
	}
	public sealed class CjtDuplexTicketItem
	{
		[JsonProperty("type")]
		public string Type { get; set; }
	}
	public sealed class CjtPageOrientationTicketItem
	{
		[JsonProperty("type")]
		public string Type { get; set; }
	}
	/// <summary>
	/// The count is non-nullable, so a new item holds 0 copies until it is set.
	/// </summary>
	public sealed class CjtCopiesTicketItem
	{
		[JsonProperty("copies")]
		public int Copies { get; set; }
	}
	public sealed class CjtMarginsTicketItem
	{
		[JsonProperty("top_microns")]
		public int TopMicrons { get; set; }
		[JsonProperty("right_microns")]
		public int RightMicrons { get; set; }
		[JsonProperty("bottom_microns")]
		public int BottomMicrons { get; set; }
		[JsonProperty("left_microns")]
		public int LeftMicrons { get; set; }
	}
	public sealed class CjtDpiTicketItem
	{
		/// <summary>
		/// Both DPI values are plain ints that default to 0, and the vendor id is optional.
		/// </summary>
		[JsonProperty("horizontal_dpi")]
		public int HorizontalDpi { get; set; }
		[JsonProperty("vertical_dpi")]
		public int VerticalDpi { get; set; }
		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }
	}
	public sealed class CjtFitToPageTicketItem
	{
		[JsonProperty("type")]
		public string Type { get; set; }
	}
	public sealed class CjtPageRangeTicketItem
	{
		[JsonProperty("interval")]
		public CddPageRange.CddPageRangeInterval[] Intervals { get; set; }
	}
	/// <summary>
	/// Unlike CddMediaSizeOption, this item has dimensions but no name. Each dimension is nullable,
	/// so either one may be left unset.
	/// </summary>
	public sealed class CjtMediaSizeTicketItem
	{
		[JsonProperty("width_microns")]
		public int? WidthMicrons { get; set; }
		[JsonProperty("height_microns")]
		public int? HeightMicrons { get; set; }
		[JsonProperty("is_continuous_feed")]
		public bool? IsContinuousFeed { get; set; }
		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }
	}
	public sealed class CjtCollateTicketItem
	{
		[JsonProperty("collate")]
		public bool Collate { get; set; }
	}
	/// <summary>
	/// This has the same shape as CjtCollateTicketItem: one bool that starts as false.
	/// </summary>
	public sealed class CjtReverseOrderTicketItem
	{
		[JsonProperty("reverse_order")]
		public bool ReverseOrder { get; set; }
	}
}
