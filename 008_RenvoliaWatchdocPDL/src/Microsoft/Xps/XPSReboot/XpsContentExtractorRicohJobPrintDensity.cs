/*
 * Records the first option name of the JobPrintDensity feature and sets EconoMode from it. This
 * runs even when the option is missing.
 */
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorRicohJobPrintDensity : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorRicohJobPrintDensity() : base("JobPrintDensity") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var jobPrintDensity = LoadOptionString(xpsContentElement);
            // There is no blank check, so a null result is still written to metadata.
            jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_PRINT_DENSITY", jobPrintDensity);
            // Only the exact, case-sensitive text "ON" gives true. A missing option or any other
            // text sets EconoMode to false.
            jobDocument.EconoMode = string.Equals(jobPrintDensity, "ON", StringComparison.Ordinal);
        }
    }
}
