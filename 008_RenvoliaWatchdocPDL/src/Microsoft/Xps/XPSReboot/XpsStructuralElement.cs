/*
 * Base of elements backed by one package part, holding its name, its owning document and the part
 * itself. The relationship descriptor for the part is looked up lazily, only once, on first access
 * to either relationship property, and then cached. Subclasses supply TryLoadContent to parse
 * their content.
 */
using System;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public abstract class XpsStructuralElement
    {
        protected readonly string m_name;
        protected readonly XpsDocument m_xpsDocument;

        private readonly XpsPackagePart m_xpsPackagePart;
        /// <summary>
        /// Its value is always true. It exists so that Lazy runs LoadRelationships once in its
        /// default thread-safe mode, and it also caches any exception that method throws.
        /// </summary>
        private readonly Lazy<bool> m_hasLoadedRelationships;

        private XpsRelationshipDescriptor m_xpsRelationshipDescriptor;

        // Might not be implemented for some structural elements but methods exist to check with this method so it's been put here
        public abstract bool TryLoadContent(XpsDOMParserValueCreationStrategy valueCreationStrategy, 
                                            out XpsContentElement xpsContentElement);

        protected XpsStructuralElement(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
        {
            m_name = name;
            m_xpsDocument = xpsDocument;

            m_xpsPackagePart = xpsPackagePart;

            m_hasLoadedRelationships = new Lazy<bool>(LoadRelationships);
        }

        public string Name
        {
            get { return m_name; }
        }

        public XpsDocument Document
        {
            get { return m_xpsDocument; }
        }

        public XpsPackagePart PackagePart
        {
            get { return m_xpsPackagePart; }
        }

        public bool HaveRelationshipDescriptor
        {
            get
            {
                // Forces the one-time lookup before the field is read; without it the field would
                // still be null before loading.
                _ = m_hasLoadedRelationships.Value;

                return m_xpsRelationshipDescriptor != null;
            }
        }

        public XpsRelationshipDescriptor RelationshipDescriptor
        {
            get
            {
                _ = m_hasLoadedRelationships.Value;

                return m_xpsRelationshipDescriptor;
            }
        }

        private bool LoadRelationships()
        {
            var relationshipDescriptorPartName = XpsRelationshipDescriptor.ComputeRelationshipDescriptorPartName(Name);
            // Needs the document to be non-null. A missing part leaves the descriptor null, which
            // HaveRelationshipDescriptor reports as false.
            var xpsPackagePart = m_xpsDocument.XpsPackage.GetPart(relationshipDescriptorPartName);

            if (xpsPackagePart == null)
            {
                // No relationships
                return true;
            }

            // The descriptor is built from the found part's own name rather than the computed one.
            m_xpsRelationshipDescriptor = XpsStructuralElementFactory.CreateRelationshipDescriptor(xpsPackagePart.Name, m_xpsDocument);

            return true;
        }

        /// <summary>
        /// Needs a non-null package part, because the stream comes straight from it.
        /// </summary>
        public Stream GetStream()
        {
            return PackagePart.GetStream();
        }
    }
}
