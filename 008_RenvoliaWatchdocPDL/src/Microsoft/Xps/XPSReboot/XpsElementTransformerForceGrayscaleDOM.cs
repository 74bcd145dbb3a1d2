/*
 * Turns vector colors gray on fixed pages and resource dictionaries when ForceBlack is true.
 * NeedToModify selects those two element types. Transform runs ForceBlackVisitor over their parsed
 * content, which rewrites the Fill attribute of each Glyphs and Path element in place through
 * SetOverrideFullValue. ToGrayscale converts only #AARRGGBB colors and passes other color forms
 * through unchanged. Images and the print ticket are handled by the separate image and
 * print-ticket transformers that read the same ForceBlack flag.
 */
using System;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceGrayscaleDOM : IXpsTransformationElementClassifierRule, IXpsElementTransformationDOMBased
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
            if (!transformationParams.ForceBlack.GetValueOrDefault(false))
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
            // The type check mirrors NeedToModify; any other element is returned untouched.
            if (xpsStructuralElement is XpsFixedPage || xpsStructuralElement is XpsResourceDictionary)
            {
                var visitor = new ForceBlackVisitor();
                visitor.Visit(xpsStructuralElement, input);
            }

            // Else: nothing to do
            return input;
        }

        #endregion

        #region ForceBlack


        private class ForceBlackVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Built once and shared by every visitor instance; passed to the base visitor.
            /// </summary>
            private static HashSet<int> ForceBlackSet =
                CreateSet(
                    12,
                    13
                );

            public ForceBlackVisitor()
                : base(ForceBlackSet)
            {
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsGlyphsContent xpsContentElement)
            {
                // Glyphs without a Fill attribute are skipped, and only Fill is rewritten.
                if (xpsContentElement.Fill != null)
                {
                    xpsContentElement.Fill.SetOverrideFullValue(ToGrayscale(xpsContentElement.Fill));
                }

                // Continue keeps the visit going, so every glyph run and path reached is
                // processed, not just the first.
                return VisitorResult.Continue;
            }


            protected override XpsContentElementVisitor.VisitorResult VisitContentElement(
                XpsPathContent xpsContentElement)
            {
                if (xpsContentElement.Fill != null)
                {
                    xpsContentElement.Fill.SetOverrideFullValue(ToGrayscale(xpsContentElement.Fill));
                }

                return VisitorResult.Continue;
            }


            private static string ToGrayscale(XpsAttributeValue color)
            {
                // A null color yields an empty string; both visit methods already skip a null
                // Fill.
                if (color == null)
                {
                    return string.Empty;
                }

                // Only the nine-character #AARRGGBB form is converted. #RRGGBB, scRGB values,
                // resource references and any other text are returned unchanged.
                if (color.IsEmpty ||
                    color.Length != 9 ||
                    color[0] != '#')
                {
                    return color.GetFullValue();
                }
                else if (color[3] == color[5] &&
                         color[3] == color[7] &&
                         color[4] == color[6] &&
                         color[4] == color[8])
                {
                    // Already grayscale
                    return color.GetFullValue();
                }

                // Each channel is two hex digits; a non-hex character makes Convert.ToInt32 throw
                // FormatException.
                int alpha = Convert.ToInt32($"{color[1]}{color[2]}", 16);
                int red = Convert.ToInt32($"{color[3]}{color[4]}", 16);
                int green = Convert.ToInt32($"{color[5]}{color[6]}", 16);
                int blue = Convert.ToInt32($"{color[7]}{color[8]}", 16);

                // According to ITU-R Rec. 601 (same thing for adobe)
                int gray = Convert.ToInt32((0.299 * red) + (0.587 * green) + (0.114 * blue));
                // Example: #FF336699 has red 51, green 102 and blue 153, and 0.299*51 + 0.587*102
                // + 0.114*153 = 92.565, which rounds to 93 (hex 5d), giving #ff5d5d5d. The weights
                // sum to 1, so gray stays within 0 to 255. Alpha is kept, and the x2 format writes
                // lowercase hex.
                return $"#{alpha:x2}{gray:x2}{gray:x2}{gray:x2}";
            }
        }

        #endregion
    }
}
