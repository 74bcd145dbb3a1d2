using System.Linq.Expressions;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Xerox
{
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using Renvolia.WES.Scan;
	using Renvolia.WES.Xerox.Scan;
	using Renvolia.WES.Xerox.Scan.Models;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public static class XeroxConstraintsHelper
	{
		/// <summary>
		/// This holds the deferred iterator from ComputeXeroxConstraints, not a materialized list.
		/// Each enumeration reruns the yield body and builds new Constraint objects.
		/// </summary>
		private static IEnumerable<Constraint> XeroxConstraintsCache { get; set; }

		/// <summary>
		/// Generate the constraints for the Xerox scanner
		/// </summary>
		public static IEnumerable<Constraint> GetXeroxConstraints(bool forceRefresh = false)
		{
			// The cache is filled on first use. forceRefresh only swaps in a new iterator, which
			// is no different in content because the rules are fixed.
			if (XeroxConstraintsCache == null || forceRefresh) XeroxConstraintsCache = ComputeXeroxConstraints();
			return XeroxConstraintsCache;
		}

		/// <summary>
		/// Generate the constraints for the Xerox scanner
		/// </summary>
		private static IEnumerable<Constraint> ComputeXeroxConstraints()
		{
			// In order to use the many-to-many relations we generate a model containing all possibilities.
			// This way we only have to map one time from/to the ScanRequest 

			yield return Constraint.Make<XeroxScanModel>
			(
				"ContrastManualRequiresManualValue",
				x => x.ContrastManualValue != null,
				x => x.ContrastType == Renvolia.WES.Xerox.Scan.Models.ContrastType.Manual
			);

			yield return Constraint.Make<XeroxScanModel>
			(
				"ColorBwForbidSaturation",
				x => x.Saturation == null,
				x => x.ColorMode == Renvolia.WES.Xerox.Scan.Models.ColorMode.BlackAndWhite
			);

			yield return Constraint.Make<XeroxScanModel>
			(
				"MediaSizeValueRequiresXDimension",
				x => x.XDimension != null,
				x => x.MediaSizeType == Renvolia.WES.Xerox.Scan.Models.MediaSizeType.Value
			);

			yield return Constraint.Make<XeroxScanModel>
			(
				"MediaSizeValueRequiresYDimension",
				x => x.YDimension != null,
				x => x.MediaSizeType == Renvolia.WES.Xerox.Scan.Models.MediaSizeType.Value
			);

			yield return Constraint.Make<XeroxScanModel>
			(
				"PDForXPSRequiresSearchableText",
				x => x.SearchableText != null,
				x => x.DocumentFormat == DocumentFormat.Pdf || x.DocumentFormat == DocumentFormat.Xps
			);

			// With the rule above, this ties SearchableText's presence exactly to the format. A
			// null DocumentFormat compares unequal to both Pdf and Xps under lifted comparison, so
			// an unset format lands in this branch.
			yield return Constraint.Make<XeroxScanModel>
			(
				"NotPdfNorXpsForbidSearchableText",
				x => x.SearchableText == null,
				x => x.DocumentFormat != DocumentFormat.Pdf && x.DocumentFormat != DocumentFormat.Xps
			);

			yield return Constraint.Make<XeroxScanModel>
			(
				"OCRRequiresSourceDocumentLanguage",
				x => x.SourceDocumentLanguages != null,
				x => x.SearchableText == SearchableText.SearchableImage
			);

			// A null SearchableText is unequal to SearchableImage, so leaving it unset also falls
			// under this rule.
			yield return Constraint.Make<XeroxScanModel>
			(
				"NoOCRForbidSourceDocumentLanguage",
				x => x.SourceDocumentLanguages == null,
				x => x.SearchableText != SearchableText.SearchableImage
			);

			// A null DocumentFormat is not equal to Pdf, so an unset format does not satisfy this
			// rule.
			yield return Constraint.Make<XeroxScanModel>
			(
				"ColorModeAutoRequiresPDF",
				x => x.DocumentFormat == DocumentFormat.Pdf,
				x => x.ColorMode == ColorMode.Auto
			);

			// null is listed among the values, so an unset Resolution passes alongside the
			// enumerated low values.
			yield return Constraint.Make<XeroxScanModel>
			(
				"OCRRequiresLowResolution",
				x => x.Resolution.AnyOf(null, Resolution.R100X100, Resolution.R150X150, Resolution.R200X100, Resolution.R200X200, Resolution.R300X300),
				x => x.SearchableText == SearchableText.SearchableImage
			);
		}

		/// <summary>
		/// Nullable members stand for settings left unset, which the rules above test with null
		/// comparisons. This one model carries every setting so that relations spanning several
		/// settings can be written against a single type.
		/// </summary>
		public sealed class XeroxScanModel
		{
			//Color Mode
			public ColorMode? ColorMode { get; set; }

			//Simplex, Duplex
			public JsonValue Sides { get; set; }

			//Document Image Mode
			//PhotoText, NewsPublication, Composite, Text
			public JsonValue DocumentImageMode { get; set; }

			//Original Sub Type
			//SheetFed, DocumentFeeder
			public JsonValue OriginalSubType { get; set; }

			//Auto Exposure
			//On OFF
			public JsonValue AutoExposure { get; set; }

			//Contrast type
			public ContrastType? ContrastType { get; set; }

			//Contrast Manual Value
			public JsonValue ContrastManualValue { get; set; }

			//Darkness
			public JsonValue Darkness { get; set; }

			//Resolution
			public Resolution? Resolution { get; set; }

			/// <summary>
			/// Sharpness is allowed only in when PDF, Image color mode Auto
			/// </summary>
			public JsonValue Sharpness { get; set; }

			/// <summary>
			/// Saturation is allowed only in when PDF, Image color mode Color
			/// </summary>
			public JsonValue Saturation { get; set; }

			//Edge Erase Bottom
			public JsonValue EdgeEraseBottom { get; set; }

			//Edge Erase Top
			public JsonValue EdgeEraseTop { get; set; }

			//Edge Erase Right
			public JsonValue EdgeEraseRight { get; set; }

			//Edge Erase Left
			public JsonValue EdgeEraseLeft { get; set; }

			//Side Edge Erase Units
			public JsonValue SideEdgeEraseUnits { get; set; }

			//Media Size Type
			public MediaSizeType? MediaSizeType { get; set; }

			/// <summary>
			/// X Dimension of the media in HundredThousandthsOfInches
			/// Only search to X Dimension when ScanArea is equal to Value
			/// </summary>
			public int? XDimension { get; set; }

			/// <summary>
			/// Y Dimension of the media in HundredThousandthsOfInches
			/// Only search to Y Dimension when ScanArea is equal to Value
			/// </summary>
			public int? YDimension { get; set; }

			//Input Orientation
			public InputOrientation? InputOrientation { get; set; }

			//Bits Per Pixel
			public JsonValue BitsPerPixel { get; set; }

			//Is allowed when (PNG OptionalBlackWhiteBWG) or (TIFF anyoption)
			public JsonValue CompressionCompatibility { get; set; }

			//Is allowed when JPEG
			public JsonValue CompressionQuality { get; set; }

			//Optimized For Fast Web View
			public JsonValue OptimizedForFastWebView { get; set; }

			//Searchable Text
			public SearchableText? SearchableText { get; set; }

			//Source Document Languages
			public JsonValue SourceDocumentLanguages { get; set; }

			/// <summary>
			/// If null, assume tiff
			/// </summary>
			public DocumentFormat? DocumentFormat { get; set; }

			/// <summary>
			/// If null, director will use default password
			/// </summary>
			public JsonValue MasterPassword { get; set; }

		}
	}
}
