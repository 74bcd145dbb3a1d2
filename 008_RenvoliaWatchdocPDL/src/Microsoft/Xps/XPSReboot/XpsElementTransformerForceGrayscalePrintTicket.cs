/*
 * Sets the print ticket's page output color to grayscale when ForceBlack is true. It plugs
 * ForceBlackVisitor into the print-ticket base class. The visitor finds the PageOutputColor
 * feature and replaces its option with a single Grayscale option. It complements the DOM and image
 * transformers, which gray the page content itself.
 */
using System.Collections.Generic;
using XpsStructures = System.Printing;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceGrayscalePrintTicket : XpsElementTransformerPrintTicketPartBase
    {
        #region IXpsTransformationElementClassifierRule :

        public override bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public override bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.ForceBlack.GetValueOrDefault(false))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region XpsElementTransformerPrintTicketPartBase:

        protected override XpsContentElementVisitor GetVisitor(XpsTransformationParams transformationParams, XpsPrintTicketContent xpsPrintTicketContent)
        {
            return new ForceBlackVisitor();
        }

        #endregion

        #region ForceBlackVisitor


        private class ForceBlackVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Text of the System.Printing OutputColor.Grayscale enum member, computed once and
            /// used as the option name.
            /// </summary>
            private static readonly string ForceBlackValue = XpsStructures.OutputColor.Grayscale.ToString();

            /// <summary>
            /// Shared static set passed to the base visitor.
            /// </summary>
            private static HashSet<int> ForceBlackVisitorSet =
                CreateSet(
                    72);

            public ForceBlackVisitor()
                : base(ForceBlackVisitorSet)
            {
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsFeatureContent xpsContentElement)
            {
                if (xpsContentElement.Name.ValueEqualsTo("PageOutputColor"))
                {
                    // All existing children of PageOutputColor are discarded and replaced by one
                    // option named with the feature's own prefix. The visit stops after the first
                    // PageOutputColor feature.
                    var list = new List<XpsContentElement>();
                    list.Add(new XpsOptionContent
                    {
                        Name = XpsAttributeValue.Create(xpsContentElement.Name.GetPrefix(), ForceBlackValue)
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
