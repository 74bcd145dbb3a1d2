/*
 * Each extractor class here reads one print ticket feature, chosen by the name passed to the base
 * constructor, and copies its selected option into a JobDocument. The value is stored under a
 * metadata key, and some extractors also set a JobDocument property such as Paper, BlackForced,
 * Stapled or EconoMode. When the base helper yields no value, an extractor returns without writing
 * anything. The page size and orientation values go under public META_KEY constants, which the
 * print ticket analyser reads back after its traversal to build the default page format. Defaults
 * is the shared extractor list that every analyser's finder starts from.
 */
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Core;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsContentExtractorPageMediaSize : XpsContentExtractor<XpsFeatureContent>
    {
        /// <summary>
        /// XpsPrintTicketAnalyser.ExtractDefaultFormat reads this key back and expects a boxed
        /// PageMediaSizeName. Renaming the key or storing another type makes the default format
        /// fall back to ISOA4.
        /// </summary>
        public const string META_KEY = "$XPS_PRINT_TICKET_PAGE_MEDIA_SIZE";

        /// <summary>
        /// The base name is the key the analyser's feature trie uses to dispatch to this extractor,
        /// so it must equal the feature's Name value exactly.
        /// </summary>
        public XpsContentExtractorPageMediaSize()
            : base("PageMediaSize")
        {

        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            // A null result records nothing, so any value already stored under the key stays as it
            // was.
            PageMediaSizeName? value = LoadOptionEnum<PageMediaSizeName>(xpsContentElement);

            if (!value.HasValue) { return; }

            // The enum value itself is stored, not its text, so the type test in
            // ExtractDefaultFormat succeeds.
            jobDocument.MetaSet(META_KEY, value.Value);
        }
    }
    public class XpsContentExtractorPageMediaType : XpsContentExtractor<XpsFeatureContent>
    {
        public XpsContentExtractorPageMediaType()
            : base("PageMediaType")
        {
        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            PageMediaType? value = LoadOptionEnum<PageMediaType>(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSet("$XPS_PRINT_TICKET_PAGE_MEDIA_TYPE", value.Value);
            // Paper receives the enum member's name as text, the same value just stored as
            // metadata.
            jobDocument.Paper = value.Value.ToString();
        }
    }
    public class XpsContentExtractorPageOrientation : XpsContentExtractor<XpsFeatureContent>
    {
        /// <summary>
        /// ExtractDefaultFormat reads this key back and expects a boxed PageOrientation. With any
        /// other value it falls back to Portrait.
        /// </summary>
        public const string META_KEY = "$XPS_PRINT_TICKET_PAGE_ORIENTATION";

        public XpsContentExtractorPageOrientation()
            : base("PageOrientation")
        {
        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            PageOrientation? value = LoadOptionEnum<PageOrientation>(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSet(META_KEY, value.Value);
        }
    }
    public class XpsContentExtractorPageOutputColor : XpsContentExtractor<XpsFeatureContent>
    {
        public XpsContentExtractorPageOutputColor()
            : base("PageOutputColor")
        {

        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            OutputColor? value = LoadOptionEnum<OutputColor>(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSet("$XPS_PRINT_TICKET_OUTPUT_COLOR", value.Value);

            // Only these two values force black. Any other option leaves BlackForced as it was,
            // and this code never sets it back to false.
            if (value.Value == OutputColor.Grayscale || value.Value == OutputColor.Monochrome)
            {
                jobDocument.BlackForced = true;
            }
        }
    }
    public class XpsContentExtractorPageResolutionDetails : XpsContentExtractor<XpsFeatureContent>
    {
        public XpsContentExtractorPageResolutionDetails()
            : base("PageResolution")
        {
        }

        /// <summary>
        /// The name, horizontal DPI and vertical DPI are written independently, so a missing part
        /// skips only its own metadata and property.
        /// </summary>
        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            PageResolutionDetails details = LoadPageResolutionDetails(xpsContentElement);

            // A name that is empty or only whitespace is not recorded.
            if (!string.IsNullOrWhiteSpace(details.Name))
            {
                jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGE_RESOLUTION", details.Name);
            }

            if (details.XDpi.HasValue)
            {
                jobDocument.MetaSetInt64("$XPS_PRINT_TICKET_XDPI", details.XDpi.Value);
                // DefaultXDPI is overwritten only when a ResolutionX value was found, so an
                // earlier default survives otherwise.
                jobDocument.DefaultXDPI = details.XDpi.Value;
            }

            if (details.YDpi.HasValue)
            {
                jobDocument.MetaSetInt64("$XPS_PRINT_TICKET_YDPI", details.YDpi.Value);
                jobDocument.DefaultYDPI = details.YDpi.Value;
            }
        }

        /// <summary>
        /// Finds the selected option of the feature, then takes its first ScoredProperty children
        /// named ResolutionX and ResolutionY, and converts the first Value child of each to an int.
        /// With no option found, the returned object has every field null.
        /// </summary>
        protected static PageResolutionDetails LoadPageResolutionDetails(XpsFeatureContent xpsFeatureContent)
        {
            PageResolutionDetails result = new PageResolutionDetails();

            XpsOptionContent xpsOption = XpsContentExtractor.SearchOptionFromFeature(xpsFeatureContent);

            if (xpsOption == null) { return result; }

            if (xpsOption.Name != null && !xpsOption.Name.IsEmpty)
            {
                result.Name = xpsOption.Name.GetValue();
            }

            // Only the first ScoredProperty with this name counts, and any later duplicate is
            // ignored. The option's children are queried once for each axis.
            XpsScoredPropertyContent resolutionXTemp = xpsOption
                                            .QueryChildren()
                                            .OfType<XpsScoredPropertyContent>()
                                            .FirstOrDefault(s => s.Name.ValueEqualsTo("ResolutionX"));

            XpsScoredPropertyContent resolutionYTemp = xpsOption
                                            .QueryChildren()
                                            .OfType<XpsScoredPropertyContent>()
                                            .FirstOrDefault(s => s.Name.ValueEqualsTo("ResolutionY"));

            if (resolutionXTemp != null)
            {
                XpsValueContent value = resolutionXTemp
                                                .QueryChildren()
                                                .OfType<XpsValueContent>()
                                                .FirstOrDefault();



                if (value != null)
                {
                    // For example, a Value whose text is 600 gives XDpi 600, which ExtractDataTo
                    // stores as Int64 metadata and as DefaultXDPI.
                    result.XDpi = StringConverters.ToInt32(value.Value.GetFullValue());
                }
            }

            if (resolutionYTemp != null)
            {
                XpsValueContent value = resolutionYTemp
                                                .QueryChildren()
                                                .OfType<XpsValueContent>()
                                                .FirstOrDefault();


                if (value != null)
                {
                    result.YDpi = StringConverters.ToInt32(value.Value.GetFullValue());
                }
            }

            return result;
        }

        /// <summary>
        /// A null field means that part was absent from the ticket, and ExtractDataTo then skips
        /// it.
        /// </summary>
        protected class PageResolutionDetails
        {
            public string Name { get; set; }
            public int? XDpi { get; set; }
            public int? YDpi { get; set; }
        }
    }
    public class XpsContentExtractorPagesPerSheet : XpsContentExtractor<XpsFeatureContent>
    {
        /// <summary>
        /// Reads an integer from a scored property of this feature and records it only as metadata,
        /// with no JobDocument property set.
        /// </summary>
        public XpsContentExtractorPagesPerSheet()
            : base("JobNUpAllDocumentsContiguously")
        {

        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            int? value = LoadScorePropertyInt(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSetInt64("$XPS_PRINT_TICKET_PAGES_PER_SHEET", value.Value);
        }
    }
    public static class XpsContentExtractors
    {
        /// <summary>
        /// One shared instance of each extractor serves every analyser, since each analyser's
        /// finder starts from this list. The extractors shown here keep no state of their own,
        /// writing only to the JobDocument they are passed.
        /// </summary>
        public static readonly IEnumerable<XpsContentExtractor> Defaults = new List<XpsContentExtractor>
                                                                {
                                                                    new XpsContentExtractorPageMediaSize(),
                                                                    new XpsContentExtractorPageMediaType(),
                                                                    new XpsContentExtractorPageOrientation(),
                                                                    new XpsContentExtractorPageOutputColor(),
                                                                    new XpsContentExtractorDuplexMode(),
                                                                    new XpsContentExtractorStaplingMode(),
                                                                    new XpsContentExtractorJobOutputBin(),
                                                                    new XpsContentExtractorPageResolutionDetails(),
                                                                    new XpsContentExtractorTonerSave(),
                                                                    new XpsContentExtractorPagesPerSheet(),
                                                                    new XpsContentExtractorCopyCount()
        };
    }
    public class XpsContentExtractorStaplingMode : XpsContentExtractor<XpsFeatureContent>
    {
        public XpsContentExtractorStaplingMode()
            : base("JobStapleAllDocuments")
        {
        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            Stapling? value = LoadOptionEnum<Stapling>(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSet("$XPS_PRINT_TICKET_STAPLING_MODE", value.Value);

            // NoStapling and None both mean no stapling, and any other option marks the job as
            // stapled. Stapled is never reset to false here.
            if (value.Value != Stapling.NoStapling && value.Value != Stapling.None)
            {
                jobDocument.Stapled = true;
            }
        }
    }
    public class XpsContentExtractorTonerSave : XpsContentExtractor<XpsFeatureContent>
    {
        public XpsContentExtractorTonerSave()
            : base("JobTonerSave")
        {

        }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement)
        {
            bool? value = LoadOptionBool(xpsContentElement);

            if (!value.HasValue) { return; }

            jobDocument.MetaSetBool("$XPS_PRINT_TICKET_TONER_SAVE", value.Value);

            // Unlike Stapled and BlackForced, EconoMode follows the ticket both ways, so a false
            // option clears it.
            jobDocument.EconoMode = value.Value;
        }
    }
}
