/*
 * Declares a flat model of scan settings and a list of named rules that relate its fields to each
 * other. KmScanModel holds each setting as a nullable enum, bool, int or raw JSON value, so null
 * stands for a setting that is not given. GetKmConstraints yields one Constraint per rule, each
 * built by Constraint.Make from a name and two predicates on the model. Throughout the list the
 * first predicate tests a dependent setting and the second tests the state it depends on, such as
 * the output file type, an enable flag or a selected mode. The rules come in groups for output
 * format, encryption, signature, PDF options, OCR, scan size, original type, background, density
 * and book scanning.
 */
using System.Collections.Generic;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using Renvolia.WES.Scan;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

namespace Renvolia.WES.KonicaMinolta
{
    /// <summary>
    /// Keeps no state, so GetKmConstraints can be called any number of times and each call builds
    /// its own constraints.
    /// </summary>
    public static class KmConstraintsHelper
    {
        /// <summary>
        /// Property bag the rules are written against. Settings with a closed set of values use
        /// nullable enums, bools or ints so rules can compare them directly; the rest stay
        /// JsonValue or JsonObject, and the rules only ever test those against null, never their
        /// content.
        /// </summary>
        public sealed class KmScanModel
        {
            /// <summary>
            /// Drives most rules: Jpeg triggers the page separation rules, and PDF or CompactPDF is
            /// the file type that the encryption, signature and PDF option rules test for.
            /// </summary>
            public FileTypeValue? OutFileType { get; set; }
            public PageSettingsValue? OutPageSettings { get; set; }
            /// <summary>
            /// The rules test this for exactly 1 when the file type is Jpeg, and for null when
            /// OutPageSettings is anything other than PageSeparation.
            /// </summary>
            public int? OutPageSeparation { get; set; }

            /// <summary>
            /// Master flag for the encryption group: the level, permission, target and type fields
            /// below are tested together with it and with the PDF file type.
            /// </summary>
            public bool? OutPdfEncryptionEnabled { get; set; }
            public int? OutPdfEncryptionLevel { get; set; }
            public bool? OutPrintingPermitted { get; set; }
            public bool? OutExtractionEnabled { get; set; }
            public bool? OutEncryptionTarget { get; set; }
            public JsonValue OutChangePermissionLevel { get; set; }
            public JsonValue OutEncryptionType { get; set; }
            public bool? OutSignatureEnabled { get; set; }
            public JsonValue OutSignatureType { get; set; }
            public JsonValue OutlinePdf { get; set; }
            public bool? OutPdfViewModeEnabled { get; set; }
            /// <summary>
            /// The only setting typed as a JSON object; rules still only test it for null.
            /// </summary>
            public JsonObject OutPdfViewMode { get; set; }
            public JsonValue OutPdfWebOptimisation { get; set; }
            public bool? OutSearchablePdfEnabled { get; set; }
            public JsonValue OutSearchablePdfLangCode { get; set; }
            public JsonValue OutSearchablePdfAdjustRotation { get; set; }
            public JsonValue OutSearchablePdfNameExtraction { get; set; }
            public JsonValue FileNameSetToTile { get; set; }
            public JsonValue Title { get; set; }
            public JsonValue CreatedBy { get; set; }
            public JsonValue Subtitle { get; set; }
            public JsonValue Keyword { get; set; }
            /// <summary>
            /// Separate from OutSearchablePdfEnabled; the OCR rules test only this flag and never
            /// the file type.
            /// </summary>
            public bool? OcrEnabled { get; set; }
            public JsonValue OcrLangCode { get; set; }
            public JsonValue OcrAdjustRotation { get; set; }
            public JsonValue OcrOutputMethod { get; set; }
            /// <summary>
            /// The fixed, custom X/Y and photo size values are each paired with one ScanSizeValue
            /// case by two rules, one asking for a value and one asking for null.
            /// </summary>
            public JsonValue ScanSizeFixedSize { get; set; }
            public ScanSize? ScanSizeValue { get; set; }
            public JsonValue ScanSizeCustomSizeX { get; set; }
            public JsonValue ScanSizeCustomSizeY { get; set; }
            public JsonValue ScanSizePhotoSizeValue { get; set; }
            public OriginalType? ScanOriginalType { get; set; }
            public JsonValue ScanOriginalPhotoType { get; set; }
            public AutoManualEnum? BgRemovalValue { get; set; }
            public JsonValue BgRemovalLevel { get; set; }
            public AutoManualEnum? ScanDensityValue { get; set; }
            public JsonValue ScanDensityLevel { get; set; }
            /// <summary>
            /// Root of the book group: frame erase and center erase depend on it, and the per-side
            /// erase values depend on BookFrameEraseType.
            /// </summary>
            public bool? BookOriginalEnabled { get; set; }
            public JsonValue BookOutputMethod { get; set; }
            public bool? BookFrameEraseEnabled { get; set; }
            public JsonValue BookOpeningMethod { get; set; }
            public FrameEraseType? BookFrameEraseType { get; set; }
            public JsonValue BookSeparateEraseSettingsTop { get; set; }
            public JsonValue BookSeparateEraseSettingsBottom { get; set; }
            public JsonValue BookSeparateEraseSettingsLeft { get; set; }
            public JsonValue BookSeparateEraseSettingsRight { get; set; }
            public bool? BookCenterEraseSettings { get; set; }
            public JsonValue BookCenterEraseAmount { get; set; }
            public JsonValue BookFrameEraseAmount { get; set; }
        }


        /// <summary>
        /// Iterator: nothing is built until the caller enumerates, and each enumeration runs the
        /// body again and creates new Constraint objects in the same fixed order. Comparisons
        /// follow C# lifted operators: == against an enum value is false when the field is null and
        /// != is true, so an unset trigger field never matches a specific value.
        /// </summary>
        public static IEnumerable<Constraint> GetKmConstraints()
        {
            // With OutFileType Jpeg the first predicate asks for OutPageSettings to be
            // PageSeparation; for any other file type, null included, the second predicate is
            // false.
            yield return Constraint.Make<KmScanModel>(
                "JpegImpliesPageSettings",
                x=> x.OutPageSettings == Renvolia.WES.KonicaMinolta.Scan.Models.PageSettingsValue.PageSeparation,
                x => x.OutFileType == Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.Jpeg
            );

            // Companion of the previous rule: under Jpeg the first predicate holds only for
            // OutPageSeparation exactly 1, so 2 or null make it false.
            yield return Constraint.Make<KmScanModel>(
                "JpegImpliesPageSeparation",
                x => x.OutPageSeparation == 1,
                x => x.OutFileType == Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.Jpeg
            );

            // The second predicate is true whenever OutPageSettings is anything but
            // PageSeparation, null included. For a Jpeg model with OutPageSettings null, the
            // second predicates here and in JpegImpliesPageSeparation both hold, while their first
            // predicates (null versus 1) can never both be true.
            yield return Constraint.Make<KmScanModel>(
                "PageSeparationRequiresPageSettings",
                x => x.OutPageSeparation == null,
                x => x.OutPageSettings != Renvolia.WES.KonicaMinolta.Scan.Models.PageSettingsValue.PageSeparation
            );

            // enc
            // if enabled => set to pdf
            yield return Constraint.Make<KmScanModel>(
                "PdfEncryptionRequiresPdfFileType",
                x => x.OutPdfEncryptionEnabled != true,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF
            )
            );

            // The second predicate is an OR: it holds when the file type is neither PDF nor
            // CompactPDF, or when encryption is not exactly true. Example: PDF with the flag true
            // makes it false; PDF with the flag null makes it true, and then OutPdfEncryptionLevel
            // is tested for null.
            yield return Constraint.Make<KmScanModel>(
                "EncryptionLevelRequiresPdfFileTypeAndPdfEncryptionEnabled",
                x => x.OutPdfEncryptionLevel == null,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );

            // Same two-part condition as the level rule. The first predicate uses != true, so
            // printing permitted false and null both satisfy it and only true does not.
            yield return Constraint.Make<KmScanModel>(
                "PrintingRequiresPdfFileTypeAndPfdEncryptionEnabled",
                x => x.OutPrintingPermitted != true,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );

            // Same pattern as the printing rule, applied to the extraction flag.
            yield return Constraint.Make<KmScanModel>(
                "ExtractionRequiresPdfFileTypeAndPdfEncryptionEnabled",
                x => x.OutExtractionEnabled != true,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );

            // The second predicate checks the file type as well as the encryption flag, the same
            // condition as the level, printing and extraction rules.
            yield return Constraint.Make<KmScanModel>(
                "EncryptionTargetRequiresPdfEncryptionEnabled",
                x => x.OutEncryptionTarget == null,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );

            // A JsonValue field, so only its presence is tested; no rule here inspects the
            // permission level's content.
            yield return Constraint.Make<KmScanModel>(
                "ChangePermissionLevelRequiresPdfEncryptionEnabled",
                x => x.OutChangePermissionLevel == null,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );

            // The last of six encryption rules sharing one condition; a change to how encryption
            // gates its options has to be repeated in each of them.
            yield return Constraint.Make<KmScanModel>(
                "EncryptionTypeRequiresPdfEncryptionEnabled",
                x => x.OutEncryptionType == null,
                x => x.OutFileType.NoneOf(
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                        Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfEncryptionEnabled != true
            );


            // sig
            yield return Constraint.Make<KmScanModel>(
                "SignatureRequiresPdf",
                x => x.OutSignatureEnabled != true,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // Like the encryption options, the signature type depends on two things: PDF or
            // CompactPDF output and OutSignatureEnabled exactly true.
            yield return Constraint.Make<KmScanModel>(
                "SignatureTypeRequiresPdfAndSignatureEnabled",
                x => x.OutSignatureType == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutSignatureEnabled != true
            );

            // pdf line options
            yield return Constraint.Make<KmScanModel>(
                "LinePdfRequiresPdf",
                x => x.OutlinePdf == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // pdf view options
            yield return Constraint.Make<KmScanModel>(
                "PdfViewModeEnabledRequiresPdf",
                x => x.OutPdfViewModeEnabled != true,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // The view mode object is tested against both the file type and OutPdfViewModeEnabled;
            // with PDF output and the flag null the second predicate holds, and OutPdfViewMode is
            // tested for null.
            yield return Constraint.Make<KmScanModel>(
                "PdfViewModeRequiresPdfAndViewModeEnabled",
                x => x.OutPdfViewMode == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutPdfViewModeEnabled != true
            );

            // Web optimisation depends on the file type only, not on any enable flag.
            yield return Constraint.Make<KmScanModel>(
                "PdfWebOptimisationRequiresPdf",
                x => x.OutPdfWebOptimisation == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // pdf ocr
            yield return Constraint.Make<KmScanModel>(
                "SearchablePdfEnabledRequiresPdf",
                x => x.OutSearchablePdfEnabled != true,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // The searchable PDF sub-settings depend on PDF or CompactPDF output and
            // OutSearchablePdfEnabled exactly true; false or null on either side makes the second
            // predicate hold.
            yield return Constraint.Make<KmScanModel>(
                "LanguageSelectionRequiresSearchablePdfEnabled",
                x => x.OutSearchablePdfLangCode == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutSearchablePdfEnabled != true
            );

            // Same condition as the language rule, applied to the rotation setting.
            yield return Constraint.Make<KmScanModel>(
                "AdjustRotationRequiresSearchablePdfEnabled",
                x => x.OutSearchablePdfAdjustRotation == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutSearchablePdfEnabled != true
            );

            // Same condition as the language rule, applied to name extraction.
            yield return Constraint.Make<KmScanModel>(
                "DocumentNameAutoExtractionRequiresSearchablePdfEnabled",
                x => x.OutSearchablePdfNameExtraction == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF) || x.OutSearchablePdfEnabled != true
            );

            // pdf option options
            yield return Constraint.Make<KmScanModel>(
                "FileNameSetToTileRequiresPdf",
                x => x.FileNameSetToTile == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // The document property fields (title, author, subtitle, keyword) depend on the file
            // type alone, with no enable flag of their own.
            yield return Constraint.Make<KmScanModel>(
                "TitleRequiresPdf",
                x => x.Title == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // Same file type condition as the title rule.
            yield return Constraint.Make<KmScanModel>(
                "CreatedByRequiresPdf",
                x => x.CreatedBy == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // Same file type condition as the title rule.
            yield return Constraint.Make<KmScanModel>(
                "SubtitleRequiresPdf",
                x => x.Subtitle == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // Same file type condition as the title rule.
            yield return Constraint.Make<KmScanModel>(
                "KeywordRequiresPdf",
                x => x.Keyword == null,
                x => x.OutFileType.NoneOf(
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.CompactPDF,
                    Renvolia.WES.KonicaMinolta.Scan.Models.FileTypeValue.PDF)
            );

            // OCR
            yield return Constraint.Make<KmScanModel>(
                "OcrLangRequiresOcrEnabled",
                x => x.OcrLangCode == null,
                x => x.OcrEnabled != true
            );

            // Like the language rule, tied only to OcrEnabled being exactly true.
            yield return Constraint.Make<KmScanModel>(
                "OcrAdjustRotationRequiresOcrEnabled",
                x => x.OcrAdjustRotation == null,
                x => x.OcrEnabled != true
            );

            // Tied to OcrEnabled in the same way as the other two OCR rules.
            yield return Constraint.Make<KmScanModel>(
                "OcrOutputMethodRequiresOcrEnabled",
                x => x.OcrOutputMethod == null,
                x => x.OcrEnabled != true
            );

            // scan size
            yield return Constraint.Make<KmScanModel>(
                "FixedSizeMandatoryIfScanSizeStandard",
                x => x.ScanSizeFixedSize != null,
                x => x.ScanSizeValue == ScanSize.StandardSize
            );

            // Pairs with the previous rule: one first predicate asks for a value and the other for
            // null, and their second predicates are complements, so for any model exactly one of
            // the two second predicates is true. Example: ScanSizeValue null makes only this one's
            // second predicate true, so ScanSizeFixedSize is tested for null.
            yield return Constraint.Make<KmScanModel>(
                "FixedSizeRequiresScanSizeStandard",
                x => x.ScanSizeFixedSize == null,
                x => x.ScanSizeValue != ScanSize.StandardSize
            );

            // The custom X and Y values are paired with ScanSize.CustomSize in the same
            // mandatory/absent way as the fixed size.
            yield return Constraint.Make<KmScanModel>(
                "CustomSizeXMandatoryIfScanSizeCustom",
                x => x.ScanSizeCustomSizeX != null,
                x => x.ScanSizeValue == ScanSize.CustomSize
            );

            // Complement of the X mandatory rule; null or any other ScanSizeValue makes its second
            // predicate true.
            yield return Constraint.Make<KmScanModel>(
                "CustomSizeXRequiresScanSizeCustom",
                x => x.ScanSizeCustomSizeX == null,
                x => x.ScanSizeValue != ScanSize.CustomSize
            );

            // The Y value follows the X pattern exactly.
            yield return Constraint.Make<KmScanModel>(
                "CustomSizeYMandatoryIfScanSizeCustom",
                x => x.ScanSizeCustomSizeY != null,
                x => x.ScanSizeValue == ScanSize.CustomSize
            );

            // Complement of the Y mandatory rule.
            yield return Constraint.Make<KmScanModel>(
                "CustomSizeYRequiresScanSizeCustom",
                x => x.ScanSizeCustomSizeY == null,
                x => x.ScanSizeValue != ScanSize.CustomSize
            );

            // The photo size value is paired with ScanSize.PhotoSize in the same way.
            yield return Constraint.Make<KmScanModel>(
                "PhotoSizeMandatoryIfScanSizePhoto",
                x => x.ScanSizePhotoSizeValue != null,
                x => x.ScanSizeValue == ScanSize.PhotoSize
            );

            // Complement of the photo size mandatory rule.
            yield return Constraint.Make<KmScanModel>(
                "PhotoSizeRequiresScanSizePhoto",
                x => x.ScanSizePhotoSizeValue == null,
                x => x.ScanSizeValue != ScanSize.PhotoSize
            );

            // Either printed-photo original type calls for ScanOriginalPhotoType; a null
            // ScanOriginalType matches neither comparison.
            yield return Constraint.Make<KmScanModel>(
                "OriginalPhotoTypeMandatoryIfOriginalTypePhoto",
                x => x.ScanOriginalPhotoType != null,
                x => x.ScanOriginalType == OriginalType.TextAndPhotoPrinted || x.ScanOriginalType == OriginalType.PhotoPrinted
            );

            // This condition is the complement of the previous one by De Morgan: with
            // ScanOriginalType null both != comparisons are true, so the photo type is tested for
            // null.
            yield return Constraint.Make<KmScanModel>(
                "OriginalPhotoTypRequiresOriginalTypePhoto",
                x => x.ScanOriginalPhotoType == null,
                x => x.ScanOriginalType != OriginalType.TextAndPhotoPrinted && x.ScanOriginalType != OriginalType.PhotoPrinted
            );

            // Only the Manual choice calls for a background removal level; Auto or null do not.
            yield return Constraint.Make<KmScanModel>(
                "BgRemovalLevelMandatoryIfBgRemovalManual",
                x => x.BgRemovalLevel != null,
                x => x.BgRemovalValue == AutoManualEnum.Manual
            );

            // Complement of the previous rule: Auto or null make the second predicate true, and
            // the level is tested for null.
            yield return Constraint.Make<KmScanModel>(
                "BgRemovalLevelRequiresBgRemovalManual",
                x => x.BgRemovalLevel == null,
                x => x.BgRemovalValue != AutoManualEnum.Manual
            );

            // Density follows the background removal pattern, with its level tied to Manual.
            yield return Constraint.Make<KmScanModel>(
                "DensityLevelMandatoryIfDensityValueManual",
                x => x.ScanDensityLevel != null,
                x => x.ScanDensityValue == AutoManualEnum.Manual
            );

            // Complement of the density mandatory rule.
            yield return Constraint.Make<KmScanModel>(
                "DensityLevelRequiresDensityValueManual",
                x => x.ScanDensityLevel == null,
                x => x.ScanDensityValue != AutoManualEnum.Manual
            );

            // book
            yield return Constraint.Make<KmScanModel>(
                "BookOutputMethodRequiresBookOriginalEnabled",
                x => x.BookOutputMethod == null,
                x => x.BookOriginalEnabled != true
            );
            // Book options are tested only against BookOriginalEnabled being exactly true; false
            // and null both make the second predicate true.
            yield return Constraint.Make<KmScanModel>(
                "BookOpeningMethodRequiresBookOriginalEnabled",
                x => x.BookOpeningMethod == null,
                x => x.BookOriginalEnabled != true
            );

            // Here the dependent setting is itself a flag, so its first predicate accepts false as
            // well as null.
            yield return Constraint.Make<KmScanModel>(
                "BookFrameEraseEnabledRequiresBookOriginalEnabled",
                x => x.BookFrameEraseEnabled != true,
                x => x.BookOriginalEnabled != true
            );

            // The erase type depends on both the book original flag and the frame erase flag being
            // exactly true.
            yield return Constraint.Make<KmScanModel>(
                "BookFrameEraseTypeRequiresBookOriginalEnabled",
                x => x.BookFrameEraseType == null,
                x => x.BookOriginalEnabled != true || x.BookFrameEraseEnabled != true
            );
            // Unlike the type rule above, this one looks only at BookFrameEraseType; with the type
            // null the second predicate is true, and the amount is tested for null.
            yield return Constraint.Make<KmScanModel>(
                "BookFrameEraseAmountRequiresBookFrameEraseTypeEntireFrame",
                x => x.BookFrameEraseAmount == null,
                x => x.BookFrameEraseType != FrameEraseType.EntireFrame
            );

            // Each of the four per-side values has its own rule keyed on FrameEraseType.Separate;
            // EntireFrame or null make their second predicates true.
            yield return Constraint.Make<KmScanModel>(
                "BookSeparateEraseSettingsTopRequiresBookFrameEraseTypeSeparate",
                x => x.BookSeparateEraseSettingsTop == null,
                x => x.BookFrameEraseType != FrameEraseType.Separate
            );
            // Same condition as the top side rule.
            yield return Constraint.Make<KmScanModel>(
                "BookSeparateEraseSettingsBottomRequiresBookFrameEraseTypeSeparate",
                x => x.BookSeparateEraseSettingsBottom == null,
                x => x.BookFrameEraseType != FrameEraseType.Separate
            );
            // Same condition as the top side rule.
            yield return Constraint.Make<KmScanModel>(
                "BookSeparateEraseSettingsLeftRequiresBookFrameEraseTypeSeparate",
                x => x.BookSeparateEraseSettingsLeft == null,
                x => x.BookFrameEraseType != FrameEraseType.Separate
            );
            // Same condition as the top side rule.
            yield return Constraint.Make<KmScanModel>(
                "BookSeparateEraseSettingsRightRequiresBookFrameEraseTypeSeparate",
                x => x.BookSeparateEraseSettingsRight == null,
                x => x.BookFrameEraseType != FrameEraseType.Separate
            );
            // The center erase setting is a bool?, but unlike the frame erase flag its first
            // predicate asks for null, so an explicit false also makes it false while book
            // original is not exactly true.
            yield return Constraint.Make<KmScanModel>(
                "BookCenterEraseRequiresBookOriginalEnabled",
                x => x.BookCenterEraseSettings == null,
                x => x.BookOriginalEnabled != true
            );
            // The amount needs center erase and book original both exactly true; either one false
            // or null makes the second predicate true, and the amount is tested for null.
            yield return Constraint.Make<KmScanModel>(
                "BookCenterEraseAmountRequiresBookOriginalEnabledAndBookCenterEraseEnabled",
                x => x.BookCenterEraseAmount == null,
                x => x.BookCenterEraseSettings != true || x.BookOriginalEnabled != true
            );
        }
    }

}
