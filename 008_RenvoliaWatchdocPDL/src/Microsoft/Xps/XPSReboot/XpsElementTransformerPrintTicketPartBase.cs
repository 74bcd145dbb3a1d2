/*
 * Shared base for transformers that edit the print ticket through a visitor. It declares
 * XpsPrintTicket as the only concerned element type and acts as its own DOM-based transformation.
 * NeedToDelete, NeedToModify and GetVisitor are left to subclasses. Transform checks that it holds
 * a print ticket with parsed print ticket content, asks the subclass for a visitor, and runs it
 * over the content, which is edited in place.
 */
using System;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public abstract class XpsElementTransformerPrintTicketPartBase : IXpsTransformationElementClassifierRule, IXpsElementTransformationDOMBased
    {
        #region IXpsTransformationElementClassifierRule

        public IEnumerable<Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof (XpsPrintTicket);
        }


        public abstract bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams);


        public abstract bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams);

        #endregion

        #region IXpsElementTransformation

        public IXpsElementTransformation Transformation
        {
            get { return this; }
        }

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
            // Any other element or content type is returned unchanged, so a mismatched pair is
            // never cast.
            if (xpsStructuralElement is XpsPrintTicket && input is XpsPrintTicketContent)
            {
                return Transform((XpsPrintTicket) xpsStructuralElement, transformationParams,
                    (XpsPrintTicketContent) input);
            }

            // Else: nothing to do
            return input;
        }


        private XpsContentElement Transform(XpsPrintTicket xpsPrintTicket, XpsTransformationParams transformationParams,
            XpsPrintTicketContent xpsPrintTicketContent)
        {
            XpsContentElementVisitor visitor = GetVisitor(transformationParams, xpsPrintTicketContent);
            // A subclass may return null to leave the ticket untouched.
            if (visitor == null)
            {
                return xpsPrintTicketContent;
            }

            // The visitor mutates the content tree it is given, and the same instance is returned
            // to the caller.
            visitor.Visit(xpsPrintTicket, xpsPrintTicketContent);
            return xpsPrintTicketContent;
        }

        #endregion

        #region New Virtual Members

        /// <summary>
        /// Called on each print ticket transform. Subclasses may read both the parameters and the
        /// ticket content, as the toner-save transformer does for its namespace prefix.
        /// </summary>
        protected abstract XpsContentElementVisitor GetVisitor(XpsTransformationParams transformationParams,
            XpsPrintTicketContent xpsPrintTicketContent);

        #endregion
    }
}
