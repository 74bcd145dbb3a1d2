/*
 * Reads the DomainName and UserName properties from the JobAuthentication feature. Each one
 * independently fills its own metadata entry and JobDocument field. A blank or missing value
 * leaves that field unchanged and does not stop the other one from being read.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorToshibaOkiJobAuthentication : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorToshibaOkiJobAuthentication() : base("JobAuthentication") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var domain = LoadValueFromProperty(xpsContentElement, "DomainName");
            if (!string.IsNullOrWhiteSpace(domain)) {
                jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_DOMAINNAME", domain);
                jobDocument.UserDomain = domain;
            }

            var user = LoadValueFromProperty(xpsContentElement, "UserName");
            if (!string.IsNullOrWhiteSpace(user)) {
                jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_USERNAME", user);
                jobDocument.UserName = user;
            }
        }
    }
}
