/*
 * Copies the first option name of the JobOutputBin feature into metadata and into the job's Tray.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorJobOutputBin : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorJobOutputBin() : base("JobOutputBin") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var requestedOutputBin = LoadOptionString(xpsContentElement);
            // Blank names are skipped, so Tray keeps its earlier value.
            if (string.IsNullOrWhiteSpace(requestedOutputBin))
                return;

            jobDocument.MetaSet("$XPS_PRINT_TICKET_JOB_OUTPUT_BIN", requestedOutputBin);
            jobDocument.Tray = requestedOutputBin;
        }
    }
}
