/*
 * Removes pages the caller did not ask to keep. When KeepAllPages is explicitly false,
 * NeedToDelete marks fixed pages, and relationship descriptors owned by a page, for deletion if
 * KeepPage rejects that page's number. NeedToModify flags the fixed document, so Transform
 * rebuilds its page-content list without the same pages. Both paths share KeepPage, which checks
 * the 1-based page number against the zero-based PageKeepFlags array. This keeps the deleted page
 * parts and the document's references to them consistent. The object is its own DOM-based
 * transformation, so it receives parsed content rather than a raw stream.
 */
using System;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerDeletePages : IXpsTransformationElementClassifierRule, IXpsElementTransformationDOMBased
    {
        #region IXpsTransformationElementClassifierRule
        /// <summary>
        /// Fixed documents are listed so their page list can be rewritten; pages and relationship
        /// descriptors are listed so they can be deleted.
        /// </summary>
        public IEnumerable<Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof (XpsFixedDocument);
            yield return typeof (XpsFixedPage);
            yield return typeof (XpsRelationshipDescriptor);
        }


        public bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            // A null KeepAllPages counts as true, so page removal happens only when the caller
            // sets it to false explicitly.
            if (transformationParams.KeepAllPages.GetValueOrDefault(true))
            {
                // Nothing to do
                return false;
            }

            if (xpsElement is XpsFixedPage)
            {
                var fixedPage = (XpsFixedPage) xpsElement;
                return !KeepPage(fixedPage.PageNumber, transformationParams);
            }
            else if (xpsElement is XpsRelationshipDescriptor)
            {
                XpsRelationshipDescriptor r = (XpsRelationshipDescriptor) xpsElement;
                XpsFixedPage fixedPage;
                // Only descriptors that belong to a fixed page are judged; a descriptor with no
                // page owner falls through and is not deleted here.
                if (r.TryGetOwner(out fixedPage))
                {
                    return !KeepPage(fixedPage.PageNumber, transformationParams);
                }
            }


            return false;
        }


        public bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.KeepAllPages.GetValueOrDefault(true))
            {
                // Nothing to do
                return false;
            }

            // Any fixed document is flagged, even one without page contents; Transform then hands
            // it back unchanged.
            if (xpsElement is XpsFixedDocument)
            {
                return true;
            }

            return false;
        }


        public IXpsElementTransformation Transformation
        {
            get { return this; }
        }

        #endregion

        #region IXpsElementTransformation

        public bool IsDOMBased
        {
            get { return true; }
        }

        public bool IsStreamBased
        {
            get { return false; }
        }

        public XpsContentElement Transform(XpsStructuralElement xpsStructuralElement,
            XpsTransformationParams transformationParams, XpsContentElement input)
        {
            if (xpsStructuralElement is XpsFixedDocument && input is XpsFixedDocumentContent)
            {
                return Transform((XpsFixedDocument) xpsStructuralElement, transformationParams,
                    (XpsFixedDocumentContent) input);
            }

            // Else: nothing to do
            return input;
        }


        private XpsContentElement Transform(XpsFixedDocument xpsFixedDocument,
            XpsTransformationParams transformationParams, XpsFixedDocumentContent input)
        {
            // A document without page contents has nothing to filter and is returned as is.
            if (!input.HavePageContents)
            {
                return input;
            }

            // The old list is captured before PageContents is replaced, so the loop walks the
            // original entries while the new list is filled.
            List<XpsPageContentContent> pageContents = input.PageContents;
            int nbPages = pageContents.Count;
            int pageNumber = 0;
            // Initialize a new list of PageContents to store only the PageContents we need
            input.PageContents = new List<XpsPageContentContent>();

            for (int i = 0; i < nbPages; ++i)
            {
                XpsPageContentContent p = pageContents[i];

                // An entry whose Source yields no page number is left out, just like a page whose
                // keep flag is false.
                if (XpsFixedPage.TryGetPageNumber(p.Source.GetFullValue(), out pageNumber) &&
                    KeepPage(pageNumber, transformationParams))
                {
                    input.PageContents.Add(p);
                }
            }

            return input;
        }


        /// <summary>
        /// Example: with PageKeepFlags {true, false, true}, page 1 maps to index 0 and is kept, and
        /// page 2 maps to index 1 and is dropped. Page 4 maps to index 3, past the array end, and
        /// is dropped. Page 0 or a negative number gives a negative index and is dropped too.
        /// </summary>
        private bool KeepPage(int pageNumber, XpsTransformationParams transformationParams)
        {
            int pageIndex = pageNumber - 1;
            return (pageIndex >= 0 && pageIndex < transformationParams.PageKeepFlags.Length &&
                    transformationParams.PageKeepFlags[pageIndex]);
        }

        #endregion
    }
}
