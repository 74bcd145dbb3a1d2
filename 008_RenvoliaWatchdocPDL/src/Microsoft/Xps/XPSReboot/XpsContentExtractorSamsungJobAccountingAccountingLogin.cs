/*
 * Uses the value of a JobAccountingAccountingLogin ParameterInit element as the job's user name
 * and stores it under the same username metadata key as the other user-name extractors.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorSamsungJobAccountingAccountingLogin : XpsContentExtractor<XpsParameterInitContent> {
        public  XpsContentExtractorSamsungJobAccountingAccountingLogin() : base("JobAccountingAccountingLogin") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsParameterInitContent xpsContentElement) {
            var value = LoadValue(xpsContentElement);
            if (string.IsNullOrWhiteSpace(value))
                return;

            jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_USERNAME", value);
            jobDocument.UserName = value;
        }
    }
}
