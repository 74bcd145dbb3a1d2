/*
 * Parses the first option name of the JobDuplexAllDocumentsContiguously feature as a Duplexing
 * value, records it as metadata, and marks the job as duplex for either two-sided mode.
 */
using System.Printing;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorDuplexMode : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorDuplexMode() : base("JobDuplexAllDocumentsContiguously") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var duplexing = LoadOptionEnum<Duplexing>(xpsContentElement);
            if (!duplexing.HasValue)
                return;

            jobDocument.MetaSet("$XPS_PRINT_TICKET_DUPLEX_MODE", duplexing.Value);
            // Any other mode, such as one-sided, sets no value on Duplex and leaves it as it was.
            if (duplexing.Value == Duplexing.TwoSidedLongEdge || duplexing.Value == Duplexing.TwoSidedShortEdge) {
                jobDocument.Duplex = true;
            }
        }
    }
}
