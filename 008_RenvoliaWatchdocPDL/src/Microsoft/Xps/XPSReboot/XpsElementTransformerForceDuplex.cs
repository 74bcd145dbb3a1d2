/*
 * Forces two-sided long-edge printing in the print ticket when ForceDuplex is true. Through the
 * print-ticket base class, the visitor finds the JobDuplexAllDocumentsContiguously feature. It
 * swaps whatever option that feature held for a single TwoSidedLongEdge option. Elements are never
 * deleted.
 */
using System.Collections.Generic;
using XpsStructures = System.Printing;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceDuplex : XpsElementTransformerPrintTicketPartBase
    {
        #region IXpsTransformationElementClassifierRule :

        public override bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public override bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.ForceDuplex.GetValueOrDefault(false))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region XpsElementTransformerPrintTicketPartBase:

        protected override XpsContentElementVisitor GetVisitor(XpsTransformationParams transformationParams, XpsPrintTicketContent xpsPrintTicketContent)
        {
            return new ForceDuplexVisitor();
        }

        #endregion

        #region ForceDuplexVisitor


        private class ForceDuplexVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// The option name is the text of the System.Printing Duplexing.TwoSidedLongEdge enum
            /// member, computed once.
            /// </summary>
            private static readonly string ForceDuplexValue = XpsStructures.Duplexing.TwoSidedLongEdge.ToString();

            /// <summary>
            /// Shared static set passed to the base visitor.
            /// </summary>
            private static HashSet<int> ForceDuplexVisitorSet =
                CreateSet(
                    72);

            public ForceDuplexVisitor()
                : base(ForceDuplexVisitorSet)
            {
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsFeatureContent xpsContentElement)
            {
                if (xpsContentElement.Name.ValueEqualsTo("JobDuplexAllDocumentsContiguously"))
                {
                    // ReplaceChildren drops every existing child of the feature, including any
                    // previous option and its properties, and leaves just the new option. The
                    // option name reuses the feature's own namespace prefix, so both resolve to
                    // the same namespace. The visit stops after the first matching feature.
                    var list = new List<XpsContentElement>();
                    list.Add(new XpsOptionContent
                    {
                        Name = XpsAttributeValue.Create(xpsContentElement.Name.GetPrefix(), ForceDuplexValue)
                    });
                    xpsContentElement.ReplaceChildren(list);
                    return VisitorResult.Break;
                }

                // Nothing to do: keep on visiting
                return VisitorResult.Continue;
            }
        }

        #endregion
    }
}
