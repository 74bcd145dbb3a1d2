/*
 * Lazily builds and caches an object model of the parts of an XPS package. XpsDocument turns a
 * part name into an absolute name through the package, finds its content type in the content-types
 * part, and has XpsStructuralElementFactory build the matching element, which it caches per
 * absolute name under one lock. A minimal load reads the root relationships and the start part,
 * the fixed document sequence; a full load visits every package part. Sequence and document
 * elements rewrite their child references to absolute names once parsed, then walk to children and
 * print tickets by index through XpsDocument.TryGet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public sealed class XpsDocument
    {
        /// <summary>
        /// Created on the first cache miss in TryGetInternal, under m_lockObject; stays null if the
        /// package has no content-types part.
        /// </summary>
        private XpsContentTypes m_contentTypes;

        private readonly XpsPackage m_xpsPackage;
        /// <summary>
        /// Lazy&lt;bool&gt; built with its default constructor runs each load once even under
        /// concurrent reads, and the bool result is only a marker that the load ran.
        /// </summary>
        private readonly Lazy<bool> m_hasLoadedMinimalistStructuralElements;
        private readonly Lazy<bool> m_hasLoadedAllStructuralElements;

        /// <summary>
        /// Keyed by absolute part name and holds every element created so far, the content-types
        /// part included; read and written only under m_lockObject.
        /// </summary>
        private readonly Dictionary<string, XpsStructuralElement> m_xpsStructuralElementByPartName = new Dictionary<string, XpsStructuralElement>();

        private readonly object m_lockObject = new object();

        /// <summary>
        /// Both set by LoadMinimalistStructuralElements and left null when the root relationships
        /// part or the start part can't be built.
        /// </summary>
        private XpsRelationshipDescriptor m_relationshipDescriptor;
        private XpsFixedDocumentSequence m_fixedDocumentSequence;

        public XpsDocument(XpsPackage xpsPackage)
        {
            m_xpsPackage = xpsPackage;

            m_hasLoadedMinimalistStructuralElements = new Lazy<bool>(LoadMinimalistStructuralElements);
            m_hasLoadedAllStructuralElements = new Lazy<bool>(LoadAllStructuralElements);
        }

        public XpsPackage XpsPackage => m_xpsPackage;

        /// <summary>
        /// Reading this forces the minimal load, whose first lookup misses the empty cache and so
        /// creates m_contentTypes if the part exists.
        /// </summary>
        XpsContentTypes ContentTypes
        {
            get
            {
                _ = m_hasLoadedMinimalistStructuralElements.Value;
                return m_contentTypes;
            }
        }

        public XpsFixedDocumentSequence XpsFixedDocumentSequence
        {
            get
            {
                _ = m_hasLoadedMinimalistStructuralElements.Value;

                return m_fixedDocumentSequence;
            }
        }

        public int StructuralElementsCount
        {
            get
            {
                _ = m_hasLoadedAllStructuralElements.Value;

                return m_xpsStructuralElementByPartName.Count;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// keep adding elements.
        /// </summary>
        public List<XpsStructuralElement> StructuralElements
        {
            get
            {
                _ = m_hasLoadedAllStructuralElements.Value;

                lock (m_lockObject)
                    return m_xpsStructuralElementByPartName.Values.ToList();
            }
        }

        /// <summary>
        /// Public entry point: forces the minimal load first so that the root relationships,
        /// content types and sequence are cached before any other part is resolved.
        /// </summary>
        public bool TryGet<TXpsElement>(string partName, XpsStructuralElement xpsElementFrom, out TXpsElement xpsElement)
            where TXpsElement : XpsStructuralElement
        {
            _ = m_hasLoadedMinimalistStructuralElements.Value;

            return TryGetInternal(partName, xpsElementFrom, out xpsElement);
        }

        /// <summary>
        /// Returns true only when the element for the resolved name exists or can be built and is
        /// of type TXpsElement; xpsElement is null on any false result.
        /// </summary>
        private bool TryGetInternal<TXpsElement>(string partName, XpsStructuralElement xpsElementFrom, out TXpsElement xpsElement)
            where TXpsElement : XpsStructuralElement
        {
            xpsElement = null;

            XpsStructuralElement structuralElement;

            // partName is resolved against the name of the element that refers to it; with a null
            // xpsElementFrom no base name is passed.
            var absolutePartName = m_xpsPackage.ComputeAbsolutePartName(partName, xpsElementFrom?.Name);

            // The first lookup returns elements already cached. The lookup is repeated
            // inside the lock because another thread may have created the same part in between.
            lock (m_lockObject)
            if (m_xpsStructuralElementByPartName.TryGetValue(absolutePartName, out structuralElement))
            {
                if (structuralElement is TXpsElement)
                {
                    xpsElement = (TXpsElement)structuralElement;
                    return true;
                }

                return false;
            }

            lock (m_lockObject)
            {
                if (m_xpsStructuralElementByPartName.TryGetValue(absolutePartName, out structuralElement))
                {
                    if (structuralElement is TXpsElement)
                    {
                        xpsElement = (TXpsElement)structuralElement;
                        return true;
                    }

                    return false;
                }

                // The content-types part is loaded inside the lock on the first miss and stored
                // under its own fixed name, so a later lookup of that name is a cache hit.
                if (m_contentTypes == null)
                {
                    m_contentTypes = XpsStructuralElementFactory.CreateContentTypes("/[Content_Types].xml", this);

                    if (m_contentTypes != null)
                        m_xpsStructuralElementByPartName["/[Content_Types].xml"] = m_contentTypes;
                }

                // If there is no content-types part, the factory receives an empty content type
                // rather than null.
                var contentType = string.Empty;
                if (m_contentTypes != null)
                    contentType = m_contentTypes.GetContentType(absolutePartName);

                structuralElement = XpsStructuralElementFactory.Create(contentType, absolutePartName, this);

                // An element whose type doesn't match TXpsElement is not stored, so a later call
                // with the matching type builds it again; a null result (no such part) is not
                // stored either.
                if (structuralElement != null && structuralElement is TXpsElement)
                {
                    xpsElement = (TXpsElement)structuralElement;
                    m_xpsStructuralElementByPartName[absolutePartName] = xpsElement;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calls TryGetInternal, not TryGet, because TryGet reads
        /// m_hasLoadedMinimalistStructuralElements.Value, and reading a Lazy's Value from inside
        /// its own factory throws InvalidOperationException.
        /// </summary>
        private bool LoadMinimalistStructuralElements()
        {
            if (m_relationshipDescriptor == null)
                TryGetInternal("/_rels/.rels", null, out m_relationshipDescriptor);

            if (m_relationshipDescriptor != null)
            {
                if (m_fixedDocumentSequence == null)
                {
                    // The start part is found through the root relationships rather than by a
                    // fixed name, and it only fills m_fixedDocumentSequence if the content type it
                    // maps to builds a sequence.
                    var namePartOfStartPart = m_relationshipDescriptor.GetNamePartOfStartPart();

                    TryGetInternal(namePartOfStartPart, null, out m_fixedDocumentSequence);
                }
            }

            return true;
        }

        /// <summary>
        /// Calls the minimal loader directly; if that already ran through its Lazy, the null checks
        /// make this second run skip the parts already found.
        /// </summary>
        private bool LoadAllStructuralElements()
        {
            LoadMinimalistStructuralElements();

            var packageParts = m_xpsPackage.PackageParts;
            var packagePartCount = packageParts.Count;
            // Every package part is looked up for its side effect of filling the cache; results
            // and failures are ignored, so parts that can't be built are simply missing from
            // StructuralElements.
            for (var i = 0; i < packagePartCount; i++)
            {
                var packagePart = packageParts[i];

                XpsStructuralElement xpsStructuralElement;
                TryGetInternal(packagePart.Name, null, out xpsStructuralElement);
            }

            return true;
        }
    }

    public static class XpsStructuralElementFactory
    {
        /// <summary>
        /// Static diagnostic sink shared by all calls; the warning text is only built when
        /// IsWarning is true.
        /// </summary>
        private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("XPS", "XpsStructuralElementFactory");

        /// <summary>
        /// Matches the content type by exact, case-sensitive ordinal comparison; TIFF, JPEG and PNG
        /// all yield an image element, ICC profiles and discard controls yield an ignored element
        /// silently, and any other value yields an ignored element after a warning.
        /// </summary>
        public static XpsStructuralElement Create(string contentType, string name, XpsDocument xpsDocument)
        {
            if (string.Equals(contentType, XpsContentTypes.KnownValues.Relationship, StringComparison.Ordinal))
                return CreateRelationshipDescriptor(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.FixedDocumentSequence, StringComparison.Ordinal))
                return CreateFixedDocumentSequence(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.FixedDocument, StringComparison.Ordinal))
                return CreateFixedDocument(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.FixedPage, StringComparison.Ordinal))
                return CreateFixedPage(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.PrintTicket, StringComparison.Ordinal))
                return CreatePrintTicket(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.ImageTiff, StringComparison.Ordinal))
                return CreateResourceImage(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.ImageJpeg, StringComparison.Ordinal))
                return CreateResourceImage(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.ImagePng, StringComparison.Ordinal))
                return CreateResourceImage(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.ResourceDictionary, StringComparison.Ordinal))
                return CreateResourceDictionary(name, xpsDocument);

            // Font parts of this content type are modelled as font resources.
            if (string.Equals(contentType, XpsContentTypes.KnownValues.ObfuscatedFont, StringComparison.Ordinal))
                return CreateResourceFont(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.IccColorProfile, StringComparison.Ordinal))
                return CreateIgnored(name, xpsDocument);

            if (string.Equals(contentType, XpsContentTypes.KnownValues.DiscardControl, StringComparison.Ordinal))
                return CreateIgnored(name, xpsDocument);

            if (Sioux.IsWarning)
                Sioux.Warning("Structural Ignored Element created: Unknown ContentType '" + contentType + "' for part '" + name + "' ");
            return CreateIgnored(name, xpsDocument);
        }

        /// <summary>
        /// Each Create method below follows the same steps: it asks the package for the named part,
        /// returns null when the package has none, and otherwise wraps the part in the element
        /// type.
        /// </summary>
        public static XpsElementIgnored CreateIgnored(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var element = new XpsElementIgnored(name, xpsDocument, xpsPackagePart);

            return element;
        }

        public static XpsContentTypes CreateContentTypes(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var element = new XpsContentTypes(name, xpsDocument, xpsPackagePart);

            return element;
        }

        public static XpsRelationshipDescriptor CreateRelationshipDescriptor(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsRelationshipDescriptor = new XpsRelationshipDescriptor(name, xpsDocument, xpsPackagePart);

            return xpsRelationshipDescriptor;
        }

        public static XpsFixedDocumentSequence CreateFixedDocumentSequence(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsFixedDocumentSequence = new XpsFixedDocumentSequence(name, xpsDocument, xpsPackagePart);

            return xpsFixedDocumentSequence;
        }

        public static XpsPrintTicket CreatePrintTicket(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsPrintTicket = new XpsPrintTicket(name, xpsDocument, xpsPackagePart);

            return xpsPrintTicket;
        }

        public static XpsFixedDocument CreateFixedDocument(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsFixedDocument = new XpsFixedDocument(name, xpsDocument, xpsPackagePart);

            return xpsFixedDocument;
        }

        public static XpsFixedPage CreateFixedPage(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsFixedPage = new XpsFixedPage(name, xpsDocument, xpsPackagePart);

            return xpsFixedPage;
        }

        public static XpsResourceImage CreateResourceImage(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsResourceImage = new XpsResourceImage(name, xpsDocument, xpsPackagePart);

            return xpsResourceImage;
        }

        public static XpsResourceDictionary CreateResourceDictionary(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsResourceDictionary = new XpsResourceDictionary(name, xpsDocument, xpsPackagePart);

            return xpsResourceDictionary;
        }

        public static XpsResourceFont CreateResourceFont(string name, XpsDocument xpsDocument)
        {
            var xpsPackagePart = xpsDocument.XpsPackage.GetPart(name);
            if (xpsPackagePart == null)
                return null;

            var xpsResourceFont = new XpsResourceFont(name, xpsDocument, xpsPackagePart);

            return xpsResourceFont;
        }
    }

    /// <summary>
    /// Holds parts with no dedicated model; it adds nothing to XpsBinaryStructuralElement.
    /// </summary>
    [Obsolete("Voir pour virer cette classe car il faudra êter capable de comprendre TOUS les éléments de toutes les façons...")]
    [System.Diagnostics.DebuggerDisplay("XpsElementIgnored[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsElementIgnored : XpsBinaryStructuralElement
    {
        public XpsElementIgnored(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
        }
    }

    /// <summary>
    /// A fixed document whose parsed content lists its page references; pages and its print ticket
    /// are reached through the owning XpsDocument so they share its cache.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("XpsFixedDocument[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsFixedDocument : XpsStructuralElementKeepContent<XpsFixedDocumentContent>
    {
        public XpsFixedDocument(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
        }

        /// <summary>
        /// Reading m_hasLoadedContent.Value forces the content to be parsed first; unparsable or
        /// absent content counts as zero pages.
        /// </summary>
        public int PagesContentCount
        {
            get
            {
                _ = m_hasLoadedContent.Value;

                if (Content == null)
                    return 0;

                return Content.PageContentsCount;
            }
        }

        /// <summary>
        /// Rewrites each page source as an absolute part name resolved against this document's
        /// Name, so later lookups no longer depend on where the reference was written.
        /// </summary>
        protected sealed override void AfterContentParsed(XpsFixedDocumentContent content)
        {
            if (content == null || !content.HavePageContents)
                return;

            foreach (var pageContent in content.PageContents)
                pageContent.Source.SetOverrideFullValue(m_xpsDocument.XpsPackage.ComputeAbsolutePartName(pageContent.Source.GetFullValue(), Name));
        }

        /// <summary>
        /// Valid indexes run from 0 to PagesContentCount minus one; with 3 pages, index 3 fails the
        /// range check and returns false with a null page.
        /// </summary>
        public bool TryGetFixedPage(int index, out XpsFixedPage xpsFixedPage)
        {
            xpsFixedPage = null;

            if (index < 0 || index >= PagesContentCount)
                return false;

            var pageContentContent = Content.PageContents[index];
            if (pageContentContent == null)
                return false;

            var sourcefullValue = pageContentContent.Source.GetFullValue();

            // Passing this as the referring element makes any name that is still relative resolve
            // against this document's part.
            return m_xpsDocument.TryGet(sourcefullValue, this, out xpsFixedPage);
        }

        /// <summary>
        /// Prefers the print-ticket part named by this document's relationships and falls back to a
        /// Metadata/Document_PT.xml part under this document's own directory.
        /// </summary>
        public bool TryGetPrintTicket(out XpsPrintTicket xpsPrintTicket)
        {
            string partName = null;

            if (HaveRelationshipDescriptor)
                partName = RelationshipDescriptor.GetNamePartOfPrintTicket();

            if (string.IsNullOrEmpty(partName))
            {
                string directoryName;
                string filename;

                // Splits this document's part name so the fallback ticket is looked for next to
                // it, not at the package root.
                XpsPackagePart.ExtractDirectoryAndFilename(Name, out directoryName, out filename);

                partName = System.IO.Path.Combine(directoryName, "Metadata/Document_PT.xml");
            }

            // Returns false, with a null ticket, when neither candidate part exists or it doesn't
            // build a print ticket.
            return m_xpsDocument.TryGet(partName, this, out xpsPrintTicket);
        }
    }

    /// <summary>
    /// The start part of the package: its parsed content lists the fixed documents, which are
    /// reached by index through the owning XpsDocument.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("XpsFixedDocumentSequence[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsFixedDocumentSequence : XpsStructuralElementKeepContent<XpsFixedDocumentSequenceContent>
    {
        public XpsFixedDocumentSequence(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
        }

        /// <summary>
        /// Forces the content to be parsed and falls back to zero when there is no content.
        /// </summary>
        public int DocumentsReferenceCount
        {
            get
            {
                _ = m_hasLoadedContent.Value;

                return Content?.DocumentReferencesCount ?? 0;
            }
        }

        /// <summary>
        /// Turns each document reference into an absolute part name resolved against this
        /// sequence's Name, before any TryGetFixedDocument call reads it.
        /// </summary>
        protected sealed override void AfterContentParsed(XpsFixedDocumentSequenceContent content)
        {
            if (content == null || !content.HaveDocumentReferences)
                return;

            foreach (var documentReference in content.DocumentReferences)
                documentReference.Source.SetOverrideFullValue(m_xpsDocument.XpsPackage.ComputeAbsolutePartName(documentReference.Source.GetFullValue(), Name));
        }

        /// <summary>
        /// Bounds are 0 to DocumentsReferenceCount minus one; a null entry in the reference list
        /// also gives false.
        /// </summary>
        public bool TryGetFixedDocument(int index, out XpsFixedDocument xpsFixedDocument)
        {
            xpsFixedDocument = null;

            if (index < 0 || index >= DocumentsReferenceCount)
                return false;

            var documentReferenceContent = Content.DocumentReferences[index];
            if (documentReferenceContent == null)
                return false;

            var sourcefullValue = documentReferenceContent.Source.GetFullValue();

            return m_xpsDocument.TryGet(sourcefullValue, this, out xpsFixedDocument);
        }

        /// <summary>
        /// Uses the print ticket named by this sequence's relationships when there is one.
        /// </summary>
        public bool TryGetPrintTicket(out XpsPrintTicket xpsPrintTicket)
        {
            var partName = string.Empty;

            if (HaveRelationshipDescriptor)
                partName = RelationshipDescriptor.GetNamePartOfPrintTicket();

            // The fallback is a fixed absolute name at the package root, unlike the document-level
            // fallback, which is built from the document's own directory.
            if (string.IsNullOrEmpty(partName))
                partName = "/Metadata/Job_PT.xml";

            return m_xpsDocument.TryGet(partName, this, out xpsPrintTicket);
        }
    }
}
