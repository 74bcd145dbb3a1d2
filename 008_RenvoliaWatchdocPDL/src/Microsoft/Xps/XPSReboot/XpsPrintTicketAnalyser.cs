/*
 * Picks and runs an analyser that walks an XPS print ticket and copies its settings into a
 * JobDocument. XpsPrintTicketAnalyserChooser tests the ticket's declared XML namespaces against
 * vendor analysers in a fixed order and falls back to the default analyser. Each analyser builds a
 * finder once, in its static constructor, from the shared default extractors plus its
 * vendor-specific ones, indexed by content name in separate tries for features, properties and
 * parameter inits. ExtractDataTo creates a new visitor that sends each visited element to the
 * extractor registered under its name. It then derives the default page format from the size and
 * orientation metadata those extractors stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Collections;
using Renvolia.Watchdoc.Core;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsPrintTicketAnalyserKonicaMinolta : XpsPrintTicketAnalyser
    {
        /// <summary>
        /// Built once in the static constructor and shared by every instance. Nothing changes it
        /// after construction.
        /// </summary>
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        /// <summary>
        /// A ticket that declares either of these namespaces selects this analyser.
        /// </summary>
        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations()
        {
            yield return NS1;
            yield return NS2;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor()
        {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }

        /// <summary>
        /// The vendor extractors are added on top of XpsContentExtractors.Defaults by the finder.
        /// </summary>
        static XpsPrintTicketAnalyserKonicaMinolta()
        {
            List<XpsContentExtractor> specific = new List<XpsContentExtractor>
                                                 {
                                                     new XpsContentExtractorKonicaMinoltaJobName(),
                                                     new XpsContentExtractorKonicaMinoltaJobUserName(),
                                                 };

            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(specific);
        }

        /// <summary>
        /// CanAnalyse matches these by HashSet lookup, so the match rests on
        /// XmlNamespaceDeclaration equality with the ticket's declarations.
        /// </summary>
        private static readonly XmlNamespaceDeclaration NS1 = new XmlNamespaceDeclaration { Prefix = "NS1", Value = XpsNameTable.NSKonicaMinolta1 };
        private static readonly XmlNamespaceDeclaration NS2 = new XmlNamespaceDeclaration { Prefix = "NS2", Value = XpsNameTable.NSKonicaMinolta2 };
    }
    public class XpsPrintTicketAnalyserRicoh : XpsPrintTicketAnalyser
    {
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations()
        {
            yield return NS1;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor()
        {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }

        static XpsPrintTicketAnalyserRicoh()
        {
            List<XpsContentExtractor> specific = new List<XpsContentExtractor>
                                                 {
                                                     new XpsContentExtractorRicohJobPrintDensity(),
                                                 };

            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(specific);
        }

        private static readonly XmlNamespaceDeclaration NS1 = new XmlNamespaceDeclaration { Prefix = "NS1", Value = XpsNameTable.NSRicoh1 };
    }
    public class XpsPrintTicketAnalyserSamsung : XpsPrintTicketAnalyser
    {
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations()
        {
            yield return NS1;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor()
        {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }

        static XpsPrintTicketAnalyserSamsung()
        {
            List<XpsContentExtractor> specific = new List<XpsContentExtractor>
                                                 {
                                                     new XpsContentExtractorSamsungDocumentTonerSave(),
                                                     new XpsContentExtractorSamsungJobAccountingAccountingLogin(),
                                                     new XpsContentExtractorSamsungPagesPerSheet(),
                                                 };

            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(specific);
        }

        private static readonly XmlNamespaceDeclaration NS1 = new XmlNamespaceDeclaration { Prefix = "NS1", Value = XpsNameTable.NSSamsung1 };
    }
    public class XpsPrintTicketAnalyserToshibaOki : XpsPrintTicketAnalyser
    {
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations()
        {
            yield return NS1;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor()
        {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }

        static XpsPrintTicketAnalyserToshibaOki()
        {
            List<XpsContentExtractor> specific = new List<XpsContentExtractor>
                                                 {
                                                     new XpsContentExtractorToshibaOkiJobAuthentication(),
                                                 };

            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(specific);
        }

        private static readonly XmlNamespaceDeclaration NS1 = new XmlNamespaceDeclaration { Prefix = "NS1", Value = XpsNameTable.NSToshibaOki1 };
    }
    public static class XpsPrintTicketAnalyserChooser
    {
        /// <summary>
        /// One instance of each analyser is shared by every call to Choose. Per-call state lives
        /// only in the visitor each analyser creates.
        /// </summary>
        private static readonly XpsPrintTicketAnalyserDefault m_default = new XpsPrintTicketAnalyserDefault();
        private static readonly XpsPrintTicketAnalyserToshibaOki m_toshibaOki = new XpsPrintTicketAnalyserToshibaOki();
        private static readonly XpsPrintTicketAnalyserKonicaMinolta m_konicaMinolta = new XpsPrintTicketAnalyserKonicaMinolta();
        private static readonly XpsPrintTicketAnalyserRicoh m_ricoh = new XpsPrintTicketAnalyserRicoh();
        private static readonly XpsPrintTicketAnalyserSamsung m_samsung = new XpsPrintTicketAnalyserSamsung();
        private static readonly XpsPrintTicketAnalyserKyocera m_kyocera = new XpsPrintTicketAnalyserKyocera();

        /// <summary>
        /// Returns the first vendor analyser that recognises one of the ticket's namespace
        /// declarations, otherwise the default analyser.
        /// </summary>
        public static XpsPrintTicketAnalyser Choose(XpsPrintTicket xpsPrintTicket)
        {
            XpsPrintTicketContent xpsPrintTicketContent = xpsPrintTicket.Content;

            // A ticket with no content or no namespace declarations goes straight to the default
            // analyser, without any vendor tests.
            if (xpsPrintTicketContent == null || xpsPrintTicketContent.NamespaceDeclarations == null || xpsPrintTicketContent.NamespaceDeclarations.Count == 0) { return m_default; }

            // The order of these tests decides ties. For example, a ticket declaring both the
            // Ricoh and the Samsung namespace gets the Ricoh analyser, because it is tested first.
            if (m_toshibaOki.CanAnalyse(xpsPrintTicketContent.NamespaceDeclarations))
            {
                return m_toshibaOki;
            }

            if (m_konicaMinolta.CanAnalyse(xpsPrintTicketContent.NamespaceDeclarations))
            {
                return m_konicaMinolta;
            }

            if (m_ricoh.CanAnalyse(xpsPrintTicketContent.NamespaceDeclarations))
            {
                return m_ricoh;
            }

            if (m_samsung.CanAnalyse(xpsPrintTicketContent.NamespaceDeclarations))
            {
                return m_samsung;
            }

            if (m_kyocera.CanAnalyse(xpsPrintTicketContent.NamespaceDeclarations))
            {
                return m_kyocera;
            }

            // No vendor namespace matched, so only the default extractors apply.
            return m_default;
        }
    }
    public class XpsPrintTicketAnalyserDefault : XpsPrintTicketAnalyser
    {
        private static readonly XpsPrintTicketContentExtractorFinder ContentExtractorFinder;

        protected override IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations()
        {
            // Declares no namespaces, so CanAnalyse always returns false for this analyser. Choose
            // reaches it only as the fallback.
            yield break;
        }

        protected override XpsPrintTicketAnalyseVisitor GetVisitor()
        {
            return new XpsPrintTicketAnalyseVisitor(ContentExtractorFinder);
        }

        static XpsPrintTicketAnalyserDefault()
        {
            // A null vendor list makes the finder use XpsContentExtractors.Defaults alone.
            ContentExtractorFinder = new XpsPrintTicketContentExtractorFinder(null);
        }
    }
    public abstract class XpsPrintTicketAnalyser
    {
        protected abstract IEnumerable<XmlNamespaceDeclaration> EnumerateXmlNamespaceDeclarations();

        /// <summary>
        /// A single matching declaration is enough. An analyser that enumerates no declarations
        /// always gets false.
        /// </summary>
        public bool CanAnalyse(HashSet<XmlNamespaceDeclaration> xmlNamespaceDeclarations)
        {
            foreach (XmlNamespaceDeclaration specificDeclaration in EnumerateXmlNamespaceDeclarations())
            {
                if (xmlNamespaceDeclarations.Contains(specificDeclaration))
                {
                    return true;
                }
            }

            return false;
        }

        protected abstract XpsPrintTicketAnalyseVisitor GetVisitor();

        /// <summary>
        /// A fresh visitor per call keeps the JobDocument reference out of the shared analyser
        /// instance. The visit must run before ExtractDefaultFormat, because that method reads the
        /// metadata the extractors write during the visit.
        /// </summary>
        public void ExtractDataTo(JobDocument jobDocument, XpsPrintTicket xpsPrintTicket)
        {
            XpsPrintTicketAnalyseVisitor visitor = GetVisitor();

            XpsPrintTicketContent xpsPrintTicketContent = xpsPrintTicket.Content;

            visitor.JobDocument = jobDocument;
            visitor.Visit(xpsPrintTicket, xpsPrintTicketContent);

            ExtractDefaultFormat(jobDocument);
        }

        /// <summary>
        /// Virtual so that a subclass can replace how the default page format is derived.
        /// </summary>
        protected virtual void ExtractDefaultFormat(JobDocument jobDocument)
        {
            object pageOrientationObject = jobDocument.MetaGet(XpsContentExtractorPageOrientation.META_KEY);
            object pageMediaSizeObject = jobDocument.MetaGet(XpsContentExtractorPageMediaSize.META_KEY);

            // These defaults apply when the metadata is missing, of the wrong type, or Unknown.
            PageMediaSizeName pageMediaSizeName = PageMediaSizeName.ISOA4;
            Microsoft.Xps.XPSReboot.PageOrientation pageOrientation = Microsoft.Xps.XPSReboot.PageOrientation.Portrait;

            if (pageMediaSizeObject != null && pageMediaSizeObject is PageMediaSizeName)
            {
                PageMediaSizeName size = (PageMediaSizeName)pageMediaSizeObject;
                // An Unknown size leaves the ISOA4 fallback in place.
                if (size != PageMediaSizeName.Unknown) pageMediaSizeName = size;
            }

            if (pageOrientationObject != null && pageOrientationObject is PageOrientation)
            {
                Microsoft.Xps.XPSReboot.PageOrientation orientation = (Microsoft.Xps.XPSReboot.PageOrientation)pageOrientationObject;
                if (orientation != Microsoft.Xps.XPSReboot.PageOrientation.Unknown) pageOrientation = orientation;
            }

            PDL.PageOrientation orientationProduct = PDL.PageOrientation.Portrait;
            // The two orientation enums are matched by member name, ignoring case, and the return
            // value of TryParse is not checked.
            Enum.TryParse(pageOrientation.ToString(), true, out orientationProduct);
            // For example, a ticket with neither page size nor orientation metadata gives
            // PageFormat.FromName("ISOA4", Portrait).
            jobDocument.DefaultFormat = PageFormat.FromName(pageMediaSizeName.ToString(), orientationProduct);
        }

        /// <summary>
        /// Indexes extractors by the name of the content they handle, so the visitor finds each
        /// handler with a single lookup.
        /// </summary>
        protected sealed class XpsPrintTicketContentExtractorFinder
        {
            /// <summary>
            /// There is one trie per content kind, so a feature and a property that share a name
            /// can have different handlers.
            /// </summary>
            private readonly Trie<string, char, XpsContentExtractor> m_featureHandlerByName;
            private readonly Trie<string, char, XpsContentExtractor> m_propertyHandlerByName;
            private readonly Trie<string, char, XpsContentExtractor> m_parameterInitHandlerByName;

            public XpsPrintTicketContentExtractorFinder(IEnumerable<XpsContentExtractor> xpsContentExtractorsSpecifics)
            {
                // The defaults come first and the vendor extractors follow. Union drops any vendor
                // item equal to one already in the sequence.
                var extractors = xpsContentExtractorsSpecifics != null ? XpsContentExtractors.Defaults.Union(xpsContentExtractorsSpecifics) : XpsContentExtractors.Defaults;

                TrieBuilder<string, char, XpsContentExtractor> featureHandlerByNameBuilder = BuildNewTrieBuilder();
                TrieBuilder<string, char, XpsContentExtractor> propertyHandlerByNameBuilder = BuildNewTrieBuilder();
                TrieBuilder<string, char, XpsContentExtractor> parameterInitHandlerByNameBuilder = BuildNewTrieBuilder();

                foreach (XpsContentExtractor xpsContentExtractor in extractors)
                {
                    // Each extractor is placed by its generic base type. An extractor of none of
                    // the three kinds is registered in no trie and is never called.
                    if (xpsContentExtractor is XpsContentExtractor<XpsFeatureContent>)
                    {
                        featureHandlerByNameBuilder.Add(xpsContentExtractor.XpsContentName, xpsContentExtractor);
                    }
                    else if (xpsContentExtractor is XpsContentExtractor<XpsPropertyContent>)
                    {
                        propertyHandlerByNameBuilder.Add(xpsContentExtractor.XpsContentName, xpsContentExtractor);
                    }
                    else if (xpsContentExtractor is XpsContentExtractor<XpsParameterInitContent>)
                    {
                        parameterInitHandlerByNameBuilder.Add(xpsContentExtractor.XpsContentName, xpsContentExtractor);
                    }
                }

                m_featureHandlerByName = featureHandlerByNameBuilder.Build(null);
                m_propertyHandlerByName = propertyHandlerByNameBuilder.Build(null);
                m_parameterInitHandlerByName = parameterInitHandlerByNameBuilder.Build(null);
            }

            /// <summary>
            /// The lookup key is the element's full name value. The method returns false when no
            /// extractor is registered under that name.
            /// </summary>
            public bool TryGetValue(XpsFeatureContent xpsFeatureContent, out XpsContentExtractor xpsContentExtractor)
            {
                return m_featureHandlerByName.TryGetValue(xpsFeatureContent.Name.GetValue(), out xpsContentExtractor);
            }

            public bool TryGetValue(XpsPropertyContent xpsPropertyContent, out XpsContentExtractor xpsContentExtractor)
            {
                return m_propertyHandlerByName.TryGetValue(xpsPropertyContent.Name.GetValue(), out xpsContentExtractor);
            }

            public bool TryGetValue(XpsParameterInitContent xpsParameterInitContent, out XpsContentExtractor xpsContentExtractor)
            {
                return m_parameterInitHandlerByName.TryGetValue(xpsParameterInitContent.Name.GetValue(), out xpsContentExtractor);
            }

            private static TrieBuilder<string, char, XpsContentExtractor> BuildNewTrieBuilder()
            {
                // The key selector hands back the string itself, which the trie walks as its
                // sequence of chars.
                return new TrieBuilder<string, char, XpsContentExtractor>(s => s, null);
            }
        }
        protected sealed class XpsPrintTicketAnalyseVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Created once in the static constructor and passed to the base visitor constructor by
            /// every instance.
            /// </summary>
            private static HashSet<int> XpsPrintTicketAnalyseSet;

            private readonly XpsPrintTicketContentExtractorFinder m_contentExtractorFinder;

            static XpsPrintTicketAnalyseVisitor()
            {
                XpsPrintTicketAnalyseSet = CreateSet(72, 77, 75);
            }

            public XpsPrintTicketAnalyseVisitor(XpsPrintTicketContentExtractorFinder contentExtractorFinder) : base(XpsPrintTicketAnalyseSet)
            {
                m_contentExtractorFinder = contentExtractorFinder;
            }

            /// <summary>
            /// Must be set before Visit, since every extractor call writes into it. ExtractDataTo
            /// sets it right before visiting.
            /// </summary>
            public JobDocument JobDocument { get; set; }

            protected sealed override VisitorResult VisitContentElement(XpsFeatureContent xpsContentElement)
            {
                XpsContentExtractor visitHandler;
                // A feature with no registered extractor is ignored. Both paths return Continue,
                // so the walk never stops early.
                if (!m_contentExtractorFinder.TryGetValue(xpsContentElement, out visitHandler))
                {
                    return VisitorResult.Continue;
                }

                visitHandler.ExtractDataTo(JobDocument, xpsContentElement);
                return VisitorResult.Continue;
            }

            /// <summary>
            /// Same dispatch as for features, using the property trie.
            /// </summary>
            protected override VisitorResult VisitContentElement(XpsPropertyContent xpsContentElement)
            {
                XpsContentExtractor visitHandler;

                if (!m_contentExtractorFinder.TryGetValue(xpsContentElement, out visitHandler))
                {
                    return VisitorResult.Continue;
                }

                visitHandler.ExtractDataTo(JobDocument, xpsContentElement);
                return VisitorResult.Continue;
            }

            /// <summary>
            /// Same dispatch as for features, using the parameter-init trie.
            /// </summary>
            protected override VisitorResult VisitContentElement(XpsParameterInitContent xpsContentElement)
            {
                XpsContentExtractor visitHandler;

                if (!m_contentExtractorFinder.TryGetValue(xpsContentElement, out visitHandler))
                {
                    return VisitorResult.Continue;
                }

                visitHandler.ExtractDataTo(JobDocument, xpsContentElement);
                return VisitorResult.Continue;
            }
        }
    }
}
