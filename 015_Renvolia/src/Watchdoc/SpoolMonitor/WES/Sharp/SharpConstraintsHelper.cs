/*
 * Defines a fixed list of named rules that link settings of a Sharp scan job, plus the model those
 * rules read. GetSharpConstraints yields one Constraint per rule, each built by Constraint.Make
 * from a name and two predicates over a SharpScanModel, whose properties are bound to kebab-case
 * JSON keys. The rule names read as "trigger imposes requirement", and the code fits that reading:
 * the second predicate tests the triggering setting (for example OriginalSize == "LONG"), and the
 * first tests the required value. The rules share no state.
 */
using System.Collections.Generic;

using Renvolia.Serialization.Json;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;


namespace Renvolia.Watchdoc.SpoolMonitor.WES.Sharp
{
	/// <summary>
	/// Holds the rule list as a static iterator and the nested model type, and has no instance
	/// state of its own.
	/// </summary>
	public class SharpConstraintsHelper
	{
		/// <summary>
		/// Being an iterator, the body runs only while the result is enumerated, and each new
		/// enumeration calls Constraint.Make again, producing new Constraint objects in the listed
		/// order. Tests written with == and != compare exact text, so "monochrome" in lower case
		/// would not equal "MONOCHROME".
		/// </summary>
		public static IEnumerable<Constraint> GetSharpConstraints()
		{
			// ExposureLevel is an int?, so NoneOf(null, 0) excludes both an unset level and an
			// explicit 0. The trigger only checks that ExposureMode, a JsonValue, is non-null.
			yield return Constraint.Make<SharpScanModel>("ExposureModeRequiresExposureLevel", x => x.ExposureLevel.NoneOf(null, 0), x => (x.ExposureMode != null));
			// The colour rules and the monochrome rules split on ColorMode. When ColorMode is
			// null, != "MONOCHROME" is true, so an unset colour mode falls under these
			// non-monochrome rules rather than the monochrome ones below.
			yield return Constraint.Make<SharpScanModel>("NotMonochromeImposeFileFormat", x => x.FileFormat.AnyOf("JPEG", "PDF", "PDFA", "PDFA_1A", "ENCRYPT_PDF", "TIFF", "XPS", "TXT", "RTF", "DOCX", "XLSX", "PPTX", "COMPACT_PDF", "COMPACT_PDFA", "COMPACT_PDFA_1A", "COMPACT_PDF_ULTRA_FINE", "COMPACT_PDFA_ULTRA_FINE", "COMPACT_PDFA_1A_ULTRA_FINE", "ENCRYPT_COMPACT_PDF", "ENCRYPT_COMPACT_PDF_ULTRA_FINE", "JPEG HIGH", "MIDDLE", "LOW", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "PRIORITY_BLACK_PDFA_1A", "ENCRYPT_PRIORITY_BLACK_PDF"), x => x.ColorMode != "MONOCHROME");
			yield return Constraint.Make<SharpScanModel>("NotMonochromeImposeCompressionJpeg", x => x.Compression == "JPEG", x => x.ColorMode != "MONOCHROME");
			yield return Constraint.Make<SharpScanModel>("NotMonochromeImposeCompressionRatio", x => x.CompressionRatio.AnyOf("HIGH", "MIDDLE", "LOW"), x => x.ColorMode != "MONOCHROME");
			// For monochrome, the accepted formats narrow to the PDF, PDFA, TIFF and XPS family,
			// and compression narrows to the four codes on the next rule.
			yield return Constraint.Make<SharpScanModel>("MonochromeImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "PDFA_1A", "ENCRYPT_PDF", "TIFF", "XPS", "PDF", "PDFA", "PDFA_1A", "ENCRYPT_PDF", "TIFF", "XPS"), x => x.ColorMode == "MONOCHROME");
			yield return Constraint.Make<SharpScanModel>("MonochromeImposeCompression", x => x.Compression.AnyOf("NONE", "MH", "MR", "MMR"), x => x.ColorMode == "MONOCHROME");
			// This rule and the ones after it, through UseOcr, share the trigger OriginalSize ==
			// "LONG". Null is listed beside AUTO, so it sits among the accepted send-size values.
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeSendSizeAuto", x => x.SendSize.AnyOf(null, "AUTO"), x => x.OriginalSize == "LONG");
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeOriginalSourceAutoORFeeder", x => x.OriginalSource.AnyOf(null, "AUTO", "FEEDER"), x => x.OriginalSize == "LONG");
			// A LONG original must be MONOCHROME. The LONG compression rule lists the same four
			// codes as the monochrome compression rule, so those two rules agree.
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeMonochrome", x => x.ColorMode == "MONOCHROME", x => x.OriginalSize == "LONG");
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeCompression", x => x.Compression.AnyOf("NONE", "MH", "MR", "MMR"), x => x.OriginalSize == "LONG");
			// Preview and UseOcr are plain bool, so != true here means the same as == false in the
			// special-mode rules below. A value that is never set stays false and satisfies both
			// forms.
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeNoPreview", x => (x.Preview != true), x => x.OriginalSize == "LONG");
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeSimplex", x => x.DuplexMode != "DUPLEX", x => x.OriginalSize == "LONG");
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeSpecialMode", x => x.SpecialMode.AnyOf("NONE", "JOB_BUILD", "JOB_BUILD_MIXED_SOURCE"), x => x.OriginalSize == "LONG");
			yield return Constraint.Make<SharpScanModel>("OriginalSizeLongImposeNoUseOcr", x => (x.UseOcr != true), x => x.OriginalSize == "LONG");
			// PagePerFile is a non-nullable int, so any positive count, for example 1, triggers
			// the ban on JPEG. A count of 0 or less leaves the format free.
			yield return Constraint.Make<SharpScanModel>("PagesPerFileImposeNoJpeg", x => x.FileFormat != "JPEG", x => x.PagePerFile > 0);
			// These two rules split formats into those that forbid OCR and those that require it.
			// A format in neither list, such as PDF, gets no OCR requirement from them.
			yield return Constraint.Make<SharpScanModel>("FileFormatImposeNoUseOcr", x => (x.UseOcr != true), x => x.FileFormat.AnyOf("TIFF", "JPEG", "XPS"));
			yield return Constraint.Make<SharpScanModel>("FileFormatImposeUseOcr", x => (x.UseOcr == true), x => x.FileFormat.AnyOf("PDFA_1A", "COMPACT_PDFA_1A", "COMPACT_PDFA_1A_ULTRA_FINE", "PRIORITY_BLACK_PDFA_1A", "RTF", "TXT", "DOCX", "XLSX", "PPTX"));
			// Each OCR language group allows only its own font set. A language found in none of
			// the lists triggers none of these font rules.
			yield return Constraint.Make<SharpScanModel>("LanguageImposeFont", x => x.OcrOutputFont.AnyOf("ARIAL", "TIMES_NEW_ROMAN"), x => x.OcrLanguage.AnyOf("EN", "DE", "FR", "ES", "IT", "NL", "CA_ES", "SV", "NO", "FI", "DA", "CS", "PL", "HU", "EL", "RU", "PT", "TR", "SK"));
			yield return Constraint.Make<SharpScanModel>("LanguageJAImposeFont", x => x.OcrOutputFont.AnyOf("MS_GOTHIC", "MS_MINCHO", "MS_PGOTHIC", "MS_PMINCHO"), x => x.OcrLanguage == "JA");
			yield return Constraint.Make<SharpScanModel>("LanguageZHCNImposeFont", x => x.OcrOutputFont.AnyOf("SIMSUM", "SIMHEI"), x => x.OcrLanguage == "ZH_CN");
			yield return Constraint.Make<SharpScanModel>("LanguageZHTWImposeFont", x => x.OcrOutputFont.AnyOf("MINGLIU", "PMINGLIU"), x => x.OcrLanguage == "ZH_TW");
			yield return Constraint.Make<SharpScanModel>("LanguageKOImposeFont", x => x.OcrOutputFont.AnyOf("DOTUM", "DATANG", "MALGUN_GOTHIC"), x => x.OcrLanguage == "KO");
			// The crop and card modes (MULTI_CROP, BUSINESS_CARD_SCAN, PHOTO_CROP,
			// CARD_SHOT_MULTI) each limit the original source to AUTO or PLATEN, with null listed
			// as well, and each forbids preview. All of them except BUSINESS_CARD_SCAN also forbid
			// OCR.
			yield return Constraint.Make<SharpScanModel>("SpecialModeMultiCropImposeOriginalSource", x => x.OriginalSource.AnyOf(null, "AUTO", "PLATEN"), x => x.SpecialMode == "MULTI_CROP");
			// Resolution is held as a string, so the accepted values are compared as text such as
			// "300".
			yield return Constraint.Make<SharpScanModel>("SpecialModeMultiCropImposeResolution", x => x.Resolution.AnyOf(null, "100", "150", "200", "300", "400"), x => x.SpecialMode == "MULTI_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModeMultiCropImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "ENCRYPT_PDF", "TIFF", "JPEG", "XPS", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "ENCRYPT_PRIORITY_BLACK_PDF"), x => x.SpecialMode == "MULTI_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModeMultiCropImposeNoPreview", x => (x.Preview == false), x => x.SpecialMode == "MULTI_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModeMultiCropImposeNoUseOcr", x => (x.UseOcr == false), x => x.SpecialMode == "MULTI_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModeBusinessCardImposeOriginalSource", x => x.OriginalSource.AnyOf(null, "AUTO", "PLATEN"), x => x.SpecialMode == "BUSINESS_CARD_SCAN");
			// BUSINESS_CARD_SCAN narrows resolution to "300" or "400" and, unlike the multi-crop
			// list, does not list null.
			yield return Constraint.Make<SharpScanModel>("SpecialModeBusinessCardImposeResolution", x => x.Resolution.AnyOf("300", "400"), x => x.SpecialMode == "BUSINESS_CARD_SCAN");
			yield return Constraint.Make<SharpScanModel>("SpecialModeBusinessCardImposeNoPreview", x => (x.Preview == false), x => x.SpecialMode == "BUSINESS_CARD_SCAN");
			// These two rules trigger on BusinessCardFormat rather than SpecialMode. VCF or CSV
			// requires SendBusinessCardImage to be non-null, and any non-null format limits
			// FileFormat to the same list the crop modes use.
			yield return Constraint.Make<SharpScanModel>("BusinessCardFormatImposeSendBusinessCardImage", x => (x.SendBusinessCardImage != null), x => x.BusinessCardFormat.AnyOf("VCF", "CSV"));
			yield return Constraint.Make<SharpScanModel>("BusinessCardFormatImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "ENCRYPT_PDF", "TIFF", "JPEG", "XPS", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "ENCRYPT_PRIORITY_BLACK_PDF"), x => (x.BusinessCardFormat != null));
			yield return Constraint.Make<SharpScanModel>("SpecialModePhotoCropImposeOriginalSource", x => x.OriginalSource.AnyOf(null, "AUTO", "PLATEN"), x => x.SpecialMode == "PHOTO_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModePhotoCropImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "ENCRYPT_PDF", "TIFF", "JPEG", "XPS", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "ENCRYPT_PRIORITY_BLACK_PDF"), x => x.SpecialMode == "PHOTO_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModePhotoCropImposeNoPreview", x => (x.Preview == false), x => x.SpecialMode == "PHOTO_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModePhotoCropImposeNoUseOcr", x => (x.UseOcr == false), x => x.SpecialMode == "PHOTO_CROP");
			yield return Constraint.Make<SharpScanModel>("SpecialModeCardShotMultiImposeOriginalSource", x => x.OriginalSource.AnyOf(null, "AUTO", "PLATEN"), x => x.SpecialMode == "CARD_SHOT_MULTI");
			yield return Constraint.Make<SharpScanModel>("SpecialModeCardShotMultiImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "ENCRYPT_PDF", "TIFF", "JPEG", "XPS", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "ENCRYPT_PRIORITY_BLACK_PDF"), x => x.SpecialMode == "CARD_SHOT_MULTI");
			yield return Constraint.Make<SharpScanModel>("SpecialModeCardShotMultiImposeNoPreview", x => (x.Preview == false), x => x.SpecialMode == "CARD_SHOT_MULTI");
			yield return Constraint.Make<SharpScanModel>("SpecialModeCardShotMultiImposeNoUseOcr", x => (x.UseOcr == false), x => x.SpecialMode == "CARD_SHOT_MULTI");
			// The exclusion of LONG originals under ADJUST_SKEW is enforced from both sides,
			// because the LONG special-mode list also omits ADJUST_SKEW.
			yield return Constraint.Make<SharpScanModel>("SpecialModeAdjustSkewImposeNoSizeLong", x => x.OriginalSize != "LONG", x => x.SpecialMode == "ADJUST_SKEW");
			// ADJUST_SKEW accepts only the PDF-based formats, which rules out TIFF, JPEG, XPS and
			// the text and office formats.
			yield return Constraint.Make<SharpScanModel>("SpecialModeAdjustSkewImposeFileFormat", x => x.FileFormat.AnyOf("PDF", "PDFA", "PDFA_1A", "ENCRYPT_PDF", "COMPACT_PDF", "COMPACT_PDF_ULTRA_FINE", "COMPACT_PDFA", "COMPACT_PDFA_ULTRA_FINE", "COMPACT_PDFA_1A", "COMPACT_PDFA_1A_ULTRA_FINE", "ENCRYPT_COMPACT_PDF", "ENCRYPT_COMPACT_PDF_ULTRA_FINE", "PRIORITY_BLACK_PDF", "PRIORITY_BLACK_PDFA", "PRIORITY_BLACK_PDFA_1A", "ENCRYPT_PRIORITY_BLACK_PDF"), x => x.SpecialMode == "ADJUST_SKEW");
		}

		/// <summary>
		/// Binds the scan settings to JSON keys through JsonProperty. Most settings are strings
		/// compared against fixed codes. Every setting kept as a JsonValue is either checked by the
		/// rules for presence only or not read by them at all.
		/// </summary>
		public sealed class SharpScanModel
		{
			[JsonProperty("color-mode")]
			public string ColorMode { get; set; }

			[JsonProperty("original-source")]
			public string OriginalSource { get; set; }

			[JsonProperty("original-size")]
			public string OriginalSize { get; set; }

			[JsonProperty("send-size")]
			public string SendSize { get; set; }

			[JsonProperty("resolution")]
			public string Resolution { get; set; }

			[JsonProperty("exposure-mode")]
			public JsonValue ExposureMode { get; set; }

			[JsonProperty("moire-reduction")]
			public JsonValue MoireReduction { get; set; }

			/// <summary>
			/// Nullable so that a missing level can be told apart from 0; the exposure rule rejects
			/// both.
			/// </summary>
			[JsonProperty("exposure-level")]
			public int? ExposureLevel { get; set; }

			[JsonProperty("duplex-mode")]
			public string DuplexMode { get; set; }

			[JsonProperty("duplex-dir")]
			public JsonValue DuplexDir { get; set; }

			[JsonProperty("compression")]
			public string Compression { get; set; }

			[JsonProperty("compression-ratio")]
			public string CompressionRatio { get; set; }

			[JsonProperty("rotation")]
			public JsonValue Rotation { get; set; }

			[JsonProperty("file-format")]
			public string FileFormat { get; set; }

			[JsonProperty("pdf-password")]
			public JsonValue PdfPassword { get; set; }

			/// <summary>
			/// Non-nullable, so when it is never set it stays false, which satisfies every preview
			/// rule.
			/// </summary>
			[JsonProperty("preview")]
			public bool Preview { get; set; }

			[JsonProperty("special-mode")]
			public string SpecialMode { get; set; }

			[JsonProperty("business-card-language")]
			public JsonValue BusinessCardLanguage { get; set; }

			[JsonProperty("business-card-format")]
			public string BusinessCardFormat { get; set; }

			[JsonProperty("send-business-card-image")]
			public JsonValue SendBusinessCardImage { get; set; }

			[JsonProperty("extract-business-card-filename")]
			public JsonValue ExtractBusinessCardFilename { get; set; }

			/// <summary>
			/// The JSON key is pages-per-file while the property is PagePerFile. An unset count
			/// stays 0 and so never triggers the JPEG ban.
			/// </summary>
			[JsonProperty("pages-per-file")]
			public int PagePerFile { get; set; }

			/// <summary>
			/// As with Preview, a value that is never set stays false. That passes every no-OCR
			/// rule but fails the rule that requires OCR for formats such as DOCX or PDFA_1A.
			/// </summary>
			[JsonProperty("use-ocr")]
			public bool UseOcr { get; set; }

			[JsonProperty("ocr-language")]
			public string OcrLanguage { get; set; }

			[JsonProperty("ocr-output-font")]
			public string OcrOutputFont { get; set; }

			[JsonProperty("correct-image-rotation")]
			public JsonValue CorrectImageRotation { get; set; }

			[JsonProperty("extract-filename")]
			public JsonValue ExtractFilename { get; set; }

			[JsonProperty("ocr-accuracy")]
			public JsonValue OcrAccuracy { get; set; }

			[JsonProperty("next-scan-dialog")]
			public JsonValue NextScanDialog { get; set; }
		}
	}
}
