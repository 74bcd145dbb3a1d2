/*
 * Switches fixed pages and resource dictionaries to Microsoft document mode when
 * ForceMicrosoftNamespaces is true. NeedToModify picks those two element types. Transform walks
 * their parsed content with ForceMicrosoftNamespacesVisitor, which sets DocumentMode to
 * XpsDocumentMode.Microsoft on every fixed-page and resource-dictionary content node it reaches.
 * The content is changed in place, and the same object is returned.
 */
using System;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceMicrosoftNamespaces : IXpsTransformationElementClassifierRule, IXpsElementTransformationDOMBased
    {
        #region IXpsTransformationElementClassifierRule

        public IEnumerable<Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof (XpsFixedPage);
            yield return typeof (XpsResourceDictionary);
        }


        public bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (!transformationParams.ForceMicrosoftNamespaces.GetValueOrDefault(false))
            {
                return false;
            }

            if (xpsElement is XpsFixedPage)
            {
                return true;
            }
            else if (xpsElement is XpsResourceDictionary)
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
            // No element type is checked here, so the visitor runs over whatever content is
            // passed; it changes only fixed-page and resource-dictionary content nodes.
            var visitor = new ForceMicrosoftNamespacesVisitor();
            visitor.Visit(xpsStructuralElement, input);
            return input;
        }

        #endregion

        #region ForceMicrosoftNamespaces


        private class ForceMicrosoftNamespacesVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Shared static set passed to the base visitor, built once.
            /// </summary>
            private static HashSet<int> ForceMicrosoftNamespacesSet =
                CreateSet(
                    23,
                    16);

            public ForceMicrosoftNamespacesVisitor()
                : base(ForceMicrosoftNamespacesSet)
            {
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsFixedPageContent xpsContentElement)
            {
                // Only the mode flag is set, and the node's children are not touched; Continue
                // keeps the visit going.
                xpsContentElement.DocumentMode = XpsDocumentMode.Microsoft;
                return VisitorResult.Continue;
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsResourceDictionaryContent xpsContentElement)
            {
                // Resource dictionary content gets the same mode, so a dictionary matches the
                // pages that use the same setting.
                xpsContentElement.DocumentMode = XpsDocumentMode.Microsoft;
                return VisitorResult.Continue;
            }
        }

        #endregion
    }
}
