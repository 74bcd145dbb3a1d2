/*
 * Declares the attributes a get-printer-attributes response may carry. There is an operation group
 * with the two status texts, an empty unsupported group, and one printer group. The printer group
 * merges job-template attributes from PrtJobTemplatesAttributes (mostly Default and Supported
 * pairs) with attributes from PrinterDescriptionAttributes. Every entry in the operation and
 * printer dictionaries is built with required: false, so the set only types and bounds whatever
 * values appear. The dictionaries are handed to the IppMessageConstraint base once, when Instance
 * is first read, and that object is reused afterwards.
 */
using System;
using System.Collections.Generic;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
    #region Responses...

    /// <summary>
    /// No job dictionary is passed here, and all printer attributes go in through the printer
    /// argument. A Default and its matching Supported entry often use different constraint kinds.
    /// CopiesDefault is a single Int from 1 up, while CopiesSupported is a RangeOfInt over the same
    /// bounds. NumberUpDefault is an Int, while NumberUpSupported is an IntOrKeyword with range:
    /// true. Editing one half of a pair leaves the other unchanged. FinishingsDefault and
    /// FinishingsSupported are both Enum with range: true, whereas OrientationRequestedDefault and
    /// PrintQualityDefault use range: false.
    /// </summary>
    public class GetPrinterAttributesResponseConstraint : IppMessageConstraint
    {

        /// <summary>
        /// Null until Instance is first read; after that it holds the single cached constraint set.
        /// </summary>
        private static GetPrinterAttributesResponseConstraint s_instance;

        /// <summary>
        /// The constructor is private, so this property is the only way to reach the constraint
        /// set. Keyword entries carry a model type argument such as Sides, MultipleDocHandling,
        /// PrinterStateReasons or IppOperationId.
        /// </summary>
        public static GetPrinterAttributesResponseConstraint Instance
        {
            // The assignment sits on the right-hand side of ??, so the large printer dictionary is
            // built on the first read only and shared by every later caller.
            get { return s_instance ?? (s_instance = new GetPrinterAttributesResponseConstraint()); }
        }
        /// <summary>
        /// Both keyword sources feed one Dictionary through Add, so a PrtJobTemplatesAttributes
        /// value and a PrinterDescriptionAttributes value with equal AsciiString keys would throw
        /// here. JobPriorityDefault and JobPrioritySupported are held to 0..100, so 101 is out of
        /// bounds. PrtUptime and MultipleOperationTimeout start at 1. QueuedJobCount, the
        /// pages-per-minute values and the job size, media-sheet and impression ranges start at 0.
        /// Text is capped at 127 for location, info and make-and-model, and at 1023 for
        /// PrtStateMessage and PrtMessageFromOperator. PdlOverrideSupported is the only Keyword
        /// entry given no range argument.
        /// </summary>
        private GetPrinterAttributesResponseConstraint()
            :
                base(
                    operation: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                   {
                                       //IppTags.Operation
                                       { IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(required: false, maxLength: 255 ) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(required: false, maxLength: 1023) },
                                   },
                    unsupported: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal),
                    printer: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                 {
                                     //IppTags.Printer
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobPriorityDefault), IppConstraint.Int(required: false, min: 0, max: 100) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobPrioritySupported), IppConstraint.Int(required: false, min: 0, max: 100) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobHoldUntilDefault), IppConstraint.NameOrKeyword(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobHoldUntilSupported), IppConstraint.NameOrKeyword(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobSheetsDefault), IppConstraint.NameOrKeyword(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.JobSheetsSupported), IppConstraint.NameOrKeyword(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.MultipleDocHandlingDefault), IppConstraint.Keyword<MultipleDocHandling>(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.MultipleDocHandlingSupported), IppConstraint.Keyword<MultipleDocHandling>(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.CopiesDefault), IppConstraint.Int(required: false, min: 1, max: Int32.MaxValue ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.CopiesSupported), IppConstraint.RangeOfInt(required: false, min: 1, max: Int32.MaxValue ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.FinishingsDefault), IppConstraint.Enum(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.FinishingsSupported), IppConstraint.Enum(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.PageRangesSupported), IppConstraint.Bool(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.SidesDefault), IppConstraint.Keyword<Sides>(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.SidesSupported), IppConstraint.Keyword<Sides>(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.NumberUpDefault), IppConstraint.Int(required: false, min: 1, max: Int32.MaxValue ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.NumberUpSupported), IppConstraint.IntOrKeyword(required: false, min: 1, max: Int32.MaxValue, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.OrientationRequestedDefault), IppConstraint.Enum(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.OrientationRequestedSupported), IppConstraint.Enum(required: false, range: true )},
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.MediaDefault), IppConstraint.NameOrKeyword( required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.MediaSupported), IppConstraint.NameOrKeyword( required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.MediaReady), IppConstraint.NameOrKeyword( required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.PrinterResolutionDefault), IppConstraint.Resolution(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.PrinterResolutionSupported), IppConstraint.Resolution(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.PrintQualityDefault), IppConstraint.Enum(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrtJobTemplatesAttributes.PrintQualitySupported), IppConstraint.Enum(required: false, range: true)},
                                     
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtUriSupported), IppConstraint.Uri(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.UriSecuritySupported), IppConstraint.Keyword<UriSecuSupported>(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.UriAuthSupported), IppConstraint.Keyword<UriAuthSupported>(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtName), IppConstraint.Name(required: false, range: false, maxLength: 127) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtLocation), IppConstraint.Text(required: false, maxLength: 127) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtInfo), IppConstraint.Text(required: false, maxLength: 127) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtMoreInfo), IppConstraint.Uri(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtDriverInstaller), IppConstraint.Uri(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtMakeAndModel), IppConstraint.Text(required: false, maxLength: 127) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtMoreInfoManufacturer), IppConstraint.Uri(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtState), IppConstraint.Enum(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtStateReason), IppConstraint.Keyword<PrinterStateReasons>(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtStateMessage), IppConstraint.Text(required: false, maxLength: 1023) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.IppVersionsSupported), IppConstraint.Keyword<IppVersions>(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.OperationsSupported), IppConstraint.Keyword<IppOperationId>(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.MultDocsJobsSupported), IppConstraint.Bool(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.CharsetConfigured), IppConstraint.Charset(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.CharsetSupported), IppConstraint.Charset(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.LanguageConfigured), IppConstraint.LangCode(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.GeneratedLanguageSupported), IppConstraint.LangCode(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.DocFormatDefault), IppConstraint.MimeType(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.DocFormatSupported), IppConstraint.MimeType(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtIsAcceptingJobs), IppConstraint.Bool(required: false, range: false ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.QueuedJobCount), IppConstraint.Int(required: false, min: 0, max: Int32.MaxValue) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtMessageFromOperator), IppConstraint.Text(required: false, maxLength: 1023) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.ColorSupported), IppConstraint.Bool(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.RefUriSchemesSupported), IppConstraint.UriScheme(required: false, range: true) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PdlOverrideSupported), IppConstraint.Keyword<PdlOverrideSupported>(required: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtUptime), IppConstraint.Int(required: false, min: 1, max: Int32.MaxValue) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PrtCurrentTime), IppConstraint.Date(required: false, range: false) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.MultipleOperationTimeout), IppConstraint.Int(required: false, min: 1, max: int.MaxValue ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.CompressionSupported), IppConstraint.Keyword<Compression>(required: false, range: true ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.JobSizeKoSupported), IppConstraint.RangeOfInt(required: false, min: 0, max: Int32.MaxValue) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.JobMediaSheetsSupported), IppConstraint.RangeOfInt(required: false, min: 0, max: Int32.MaxValue) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.JobImpressionsSupported), IppConstraint.RangeOfInt(required: false, min: 0, max: int.MaxValue ) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PagesPerMinute), IppConstraint.Int(required: false, min: 0, max: Int32.MaxValue) },
                                     { IppKeywords.AsAsciiString(PrinterDescriptionAttributes.PagePerMinuteColor), IppConstraint.Int(required: false, min: 0, max: Int32.MaxValue) },
                                 }
                )
        {
        }
    }

    #endregion
}
