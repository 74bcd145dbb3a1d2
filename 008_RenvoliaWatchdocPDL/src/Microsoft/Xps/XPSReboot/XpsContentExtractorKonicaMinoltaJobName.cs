/*
 * Copies the first value of a JobName property into metadata and into the job's Title, ignoring
 * blank values.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorKonicaMinoltaJobName : XpsContentExtractor<XpsPropertyContent> {
        public  XpsContentExtractorKonicaMinoltaJobName() : base("JobName") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsPropertyContent xpsContentElement) {
            var value = LoadValue(xpsContentElement);
            if (string.IsNullOrWhiteSpace(value))
                return;

            jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_NAME", value);
            jobDocument.Title = value;
        }
    }
}
