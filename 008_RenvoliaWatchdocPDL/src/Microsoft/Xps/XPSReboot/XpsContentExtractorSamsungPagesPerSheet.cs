/*
 * Reads the integer under the first option's first scored property of the DocumentNUp feature and
 * stores it only as metadata; no JobDocument field changes.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorSamsungPagesPerSheet : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorSamsungPagesPerSheet() : base("DocumentNUp") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var pagesPerSheet = LoadScorePropertyInt(xpsContentElement);
            if (!pagesPerSheet.HasValue)
                return;

            jobDocument.MetaSetInt64("$XPS_PRINT_TICKET_PAGES_PER_SHEET", pagesPerSheet.Value);
        }
    }
}
