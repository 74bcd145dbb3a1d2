/*
 * Reads the integer value of a ParameterInit element registered as JobCopiesAllDocuments and
 * stores it as a metadata entry and as the job's copy count.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorCopyCount : XpsContentExtractor<XpsParameterInitContent> {
        public  XpsContentExtractorCopyCount() : base("JobCopiesAllDocuments") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsParameterInitContent xpsContentElement) {
            var copyCount = LoadValueInt(xpsContentElement);
            // With no value, NbCopies keeps whatever it held before.
            if (!copyCount.HasValue)
                return;

            jobDocument.MetaSetInt64("$XPS_PRINT_TICKET_COPY_COUNT", copyCount.Value);
            jobDocument.NbCopies = copyCount.Value;
        }
    }
}
