/*
 * Builds a print ticket analyser that declares one extra XML namespace and uses a single user-name
 * extractor. The namespace and extractor finder are created once in the static constructor and
 * shared by all instances, and each GetVisitor call wraps that shared finder in a new visitor.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public class XpsPrintTicketAnalyserKyocera : XpsPrintTicketAnalyser {
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        private static readonly XmlNamespaceDeclaration NS1;

        static XpsPrintTicketAnalyserKyocera() {
            NS1 = new XmlNamespaceDeclaration() { Prefix = "NS1", Value = XpsNameTable.NSKyocera1 };

            var xpsContentExtractors = new List<XpsContentExtractor>() {
                new XpsContentExtractorKyoceraJobUserName(),
            };
            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(xpsContentExtractors);
        }

        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations() {
            yield return NS1;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor() {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }
    }
}
