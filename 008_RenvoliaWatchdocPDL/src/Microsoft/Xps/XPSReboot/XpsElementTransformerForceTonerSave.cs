/*
 * Turns on toner saving in the print ticket when ForceTonerSave is true. GetVisitor finds the
 * ticket's declaration of the Print Schema keywords namespace and gives it to
 * ForceTonerSaveVisitor. The visitor stops at the first JobTonerSave or JobPrintDensity feature it
 * meets and replaces that feature's option. JobTonerSave gets True, qualified with the keywords
 * prefix, while JobPrintDensity gets ON, qualified with the feature's own prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceTonerSave : XpsElementTransformerPrintTicketPartBase
    {
        #region IXpsTransformationElementClassifierRule :

        public override bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public override bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.ForceTonerSave.GetValueOrDefault(false))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region XpsElementTransformerPrintTicketPartBase:

        protected override XpsContentElementVisitor GetVisitor(XpsTransformationParams transformationParams, XpsPrintTicketContent xpsPrintTicketContent)
        {
            var visitor = new ForceTonerSaveVisitor();
            // Without namespace declarations PrintSchemaKeywords stays null, and the visitor falls
            // back to an empty prefix.
            if (xpsPrintTicketContent.NamespaceDeclarations != null)
            {
                // The first declaration whose URI matches exactly, by ordinal comparison, supplies
                // the prefix; if none matches, FirstOrDefault leaves it null.
                visitor.PrintSchemaKeywords =
                    xpsPrintTicketContent.NamespaceDeclarations.FirstOrDefault(nd =>
                        string.Equals(nd.Value, XpsXmlNamespaces.PrintSchemaKeywords, StringComparison.Ordinal));
            }

            return visitor;
        }

        #endregion

        #region ForceTonerSaveVisitor


        private class ForceTonerSaveVisitor : XpsContentElementVisitor
        {
            private static readonly string ForceTonerSaveValueTrue = "True";
            private static readonly string ForceTonerSaveValueON = "ON";

            private static HashSet<int> ForceTonerSaveSet =
                CreateSet(
                    72);

            public ForceTonerSaveVisitor()
                : base(ForceTonerSaveSet)
            {
            }

            /// <summary>
            /// The ticket's declaration of the Print Schema keywords namespace, or null; its prefix
            /// qualifies the True option.
            /// </summary>
            public XmlNamespaceDeclaration PrintSchemaKeywords { get; set; }

            /// <summary>
            /// Set to true once either feature has been rewritten.
            /// </summary>
            public bool Found { get; private set; }

            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsFeatureContent xpsContentElement)
            {
                // Whichever of the two features the visit reaches first is rewritten and the visit
                // breaks, so the other one is left as it was.
                if (xpsContentElement.Name.ValueEqualsTo("JobTonerSave"))
                {
                    // Change JobTonerSave Option
                    string prefix = PrintSchemaKeywords != null ? PrintSchemaKeywords.Prefix : string.Empty;
                    var list = new List<XpsContentElement>();
                    list.Add(new XpsOptionContent
                    {
                        Name = XpsAttributeValue.Create(prefix, ForceTonerSaveValueTrue)
                    });
                    // ReplaceChildren discards the existing option and anything else under the
                    // feature.
                    xpsContentElement.ReplaceChildren(list);
                    Found = true;
                    return VisitorResult.Break;
                }
                else if (xpsContentElement.Name.ValueEqualsTo("JobPrintDensity"))
                {
                    // Change JobPrintDensity Option
                    var list = new List<XpsContentElement>();
                    list.Add(new XpsOptionContent
                    {
                        Name = XpsAttributeValue.Create(xpsContentElement.Name.GetPrefix(), ForceTonerSaveValueON)
                    });
                    xpsContentElement.ReplaceChildren(list);
                    Found = true;
                    return VisitorResult.Break;
                }

                // Nothing to do: keep on visiting
                return VisitorResult.Continue;
            }
        }

        #endregion
    }
}
