using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>
/// Top-level printer part of the description. Container sections are arrays of units, each
/// identified by its own vendor id. Picker sections hold one object per print option. Every section
/// is nullable and none is checked here, so a caller fills in only the parts it wants published. As
/// a record, equality compares each property with its default comparer. Array properties therefore
/// match only when they are the same array instance, and two descriptions with equal content in
/// separate arrays are not equal. A with-expression copies references, so the copy shares arrays
/// and unit objects with the original.
/// </summary>
public sealed record CddPrinterDescriptionSection
{

	/// <summary><reference kind="type" cref="CddSupportedContentType"/> supported by the printer.</summary>
	[JsonProperty("supported_content_type")]
	public CddSupportedContentType[]? SupportedContentTypes { get; set; }

	/// <summary>The printer's printing speed in pages per minute.</summary>
	[JsonProperty("printing_speed")]
	public CddPrintingSpeed? PrintingSpeed { get; set; }

	/// <summary>Raster image configuration settings of the printer.</summary>
	[JsonProperty("pwg_raster_config")]
	public CddPwgRasterConfig? PwgRasterConfig { get; set; }

	// Container Sections ------------------------

	/// <summary><reference kind="type" cref="CddInputTrayUnit"/> of the printer.
	/// Unique entity withing a printer. Only the <code>input_tray_unit</code> array forms a group that is uniquely identified by the <code>vendor_id</code>.</summary>
	[JsonProperty("input_tray_unit")]
	public CddInputTrayUnit[]? InputTrayUnits { get; set; }

	/// <summary><reference kind="type" cref="CddOutputBinUnit"/> of the printer.</summary>
	[JsonProperty("output_bin_unit")]
	public CddOutputBinUnit[]? OutputBinUnits { get; set; }

	/// <summary><reference kind="type" cref="CddMarker"/> of the printer.</summary>
	[JsonProperty("marker")]
	public CddMarker[]? Markers { get; set; }

	/// <summary><reference kind="type" cref="CddCover"/> of the printer.</summary>
	[JsonProperty("cover")]
	public CddCover[]? Covers { get; set; }

	/// <summary><reference kind="type" cref="CddMediaPath"/> of the printer.</summary>
	[JsonProperty("media_path")]
	public CddMediaPath[]? MediaPaths { get; set; }

	/// <summary>Printer vendor <reference kind="type" cref="CddVendorCapability" />.
	/// Defines printer-specific capabilities that can be published to the client.</summary>
	[JsonProperty("vendor_capability")]
	public CddVendorCapability[]? VendorCapabilities { get; set; }

	// Picker Sections ------------------------

	/// <summary><reference kind="type" cref="CddColor"/> feature.</summary>
	[JsonProperty("color")]
	public CddColor? Color { get; set; }

	/// <summary><reference kind="type" cref="CddDuplex"/> feature.</summary>
	[JsonProperty("duplex")]
	public CddDuplex? Duplex { get; set; }

	/// <summary><reference kind="type" cref="CddPageOrientation"/> feature.</summary>
	[JsonProperty("page_orientation")]
	public CddPageOrientation? PageOrientation { get; set; }

	/// <summary><reference kind="type" cref="CddCopies"/> feature.</summary>
	[JsonProperty("copies")]
	public CddCopies? Copies { get; set; }

	/// <summary><reference kind="type" cref="CddMargins"/> feature.</summary>
	[JsonProperty("margins")]
	public CddMargins? Margins { get; set; }

	/// <summary><reference kind="type" cref="CddDpi"/> feature.</summary>
	[JsonProperty("dpi")]
	public CddDpi? Dpi { get; set; }

	/// <summary><reference kind="type" cref="CddFitToPage"/> feature.</summary>
	[JsonProperty("fit_to_page")]
	public CddFitToPage? FitToPage { get; set; }

	/// <summary><reference kind="type" cref="CddPageRange"/> feature.</summary>
	[JsonProperty("page_range")]
	public CddPageRange? PageRange { get; set; }

	/// <summary><reference kind="type" cref="CddMediaSize"/> feature.</summary>
	[JsonProperty("media_size")]
	public CddMediaSize? MediaSize { get; set; }

	/// <summary><reference kind="type" cref="CddCollate"/> feature.</summary>
	[JsonProperty("collate")]
	public CddCollate? Collate { get; set; }

	/// <summary><reference kind="type" cref="CddReverseOrder"/> feature.</summary>
	[JsonProperty("reverse_order")]
	public CddReverseOrder? ReverseOrder { get; set; }

}
