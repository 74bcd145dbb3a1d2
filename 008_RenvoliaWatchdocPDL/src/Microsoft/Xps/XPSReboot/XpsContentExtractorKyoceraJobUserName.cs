/*
 * Copies the first value of a JobUserName property into the username metadata entry and into the
 * job's UserName, ignoring blank values.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorKyoceraJobUserName : XpsContentExtractor<XpsPropertyContent> {
        public  XpsContentExtractorKyoceraJobUserName() : base("JobUserName") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsPropertyContent xpsContentElement) {
            var value = LoadValue(xpsContentElement);
            if (string.IsNullOrWhiteSpace(value))
                return;

            jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_USERNAME", value);
            jobDocument.UserName = value;
        }
    }
}
