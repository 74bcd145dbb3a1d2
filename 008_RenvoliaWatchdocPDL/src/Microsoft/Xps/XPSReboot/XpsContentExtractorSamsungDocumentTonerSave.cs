/*
 * Records the first option name of the DocumentTonerSave feature and turns EconoMode on only when
 * that name is exactly "On".
 */
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsContentExtractorSamsungDocumentTonerSave : XpsContentExtractor<XpsFeatureContent> {
        public  XpsContentExtractorSamsungDocumentTonerSave() : base("DocumentTonerSave") { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsFeatureContent xpsContentElement) {
            var documentTonerSave = LoadOptionString(xpsContentElement);
            if (string.IsNullOrWhiteSpace(documentTonerSave))
                return;

            jobDocument.MetaSet("$XPS_PRINT_TICKET_TONER_SAVE", documentTonerSave);
            // This comparison is ordinal and case-sensitive, so "ON" or "on" sets EconoMode to
            // false.
            jobDocument.EconoMode = string.Equals(documentTonerSave, "On", StringComparison.Ordinal);
        }
    }
}
