/*
 * Overrides the job copy count in the print ticket when ForceCopyNumber has a value. The
 * print-ticket base class runs the visitor built in GetVisitor over the ticket content. The
 * visitor finds the JobCopiesAllDocuments parameter initializer and overwrites its value with the
 * forced count. Nothing is ever deleted.
 */
using System.Linq;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceCopyNumber : XpsElementTransformerPrintTicketPartBase
    {
        #region IXpsTransformationElementClassifierRule :

        public override bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public override bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.ForceCopyNumber.HasValue)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region XpsElementTransformerPrintTicketPartBase:

        protected override XpsContentElementVisitor GetVisitor(XpsTransformationParams transformationParams, XpsPrintTicketContent xpsPrintTicketContent)
        {
            // NeedToModify already requires ForceCopyNumber to have a value, so the default of 1
            // serves only as a fallback.
            var visitor = new ForceCopyNumberVisitor
            {
                CopyNumber = transformationParams.ForceCopyNumber.GetValueOrDefault(1)
            };

            return visitor;
        }

        #endregion

        #region ForceCopyNumberVisitor


        private class ForceCopyNumberVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Built once and shared by every visitor instance; it is the set handed to the base
            /// visitor.
            /// </summary>
            private static HashSet<int> ForceCopyNumberSet = 
                CreateSet(
                    75);

            public ForceCopyNumberVisitor() : base(ForceCopyNumberSet)
            {
            }

            public int CopyNumber { get; set; }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsParameterInitContent xpsContentElement)
            {
                // The forced count goes through SetOverrideFullValue on the initializer's first
                // XpsValueContent child, so the other children are kept and the visit stops once
                // it is set. If the initializer has no value child, the visit continues and the
                // ticket keeps its original count.
                if (xpsContentElement.Name.ValueEqualsTo("JobCopiesAllDocuments"))
                {
                    XpsValueContent valueContent =
                        xpsContentElement.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
                    if (valueContent != null)
                    {
                        valueContent.Value.SetOverrideFullValue(CopyNumber.ToString());
                        return VisitorResult.Break;
                    }
                }

                // Nothing to do: keep on visiting
                return VisitorResult.Continue;
            }
        }

        #endregion
    }
}
