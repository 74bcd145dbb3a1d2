/*
 * Walks a tree of content elements breadth-first from one root and calls a typed hook for each
 * element whose content number is in a set fixed at construction. A subclass chooses the numbers,
 * usually through CreateSet, and overrides the hooks it needs. Hooks can read the current
 * structural element from a property that is set at the start of each walk. Each hook returns
 * Continue or Break, and Break ends the whole walk at once. Children of every non-null element are
 * queued whether or not it was selected, so unselected elements are still traversed to reach their
 * descendants.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public abstract class XpsContentElementVisitor
    {
        /// <summary>
        /// Returned by every hook; the loop in Visit keeps going only while the value is Continue.
        /// </summary>
        protected enum VisitorResult
        {
            // Continue with another element of the visited Queue
            Continue = 0,
            
            // Abort the visit
            Break = 1,
        }

        /// <summary>
        /// Collects content numbers into a set, collapsing duplicates: CreateSet(12, 12, 13) holds
        /// two numbers. A null or empty argument gives an empty set, under which Visit calls no
        /// hook but still walks the whole tree.
        /// </summary>
        protected static HashSet<int> CreateSet(params int[] xpsContentElementUniqueNumbers)
        {
            var hashSet = new HashSet<int>();

            if (xpsContentElementUniqueNumbers != null && xpsContentElementUniqueNumbers.Length > 0)
            {
                for (int nbNumbers = xpsContentElementUniqueNumbers.Length, i = 0; i < nbNumbers; i++)
                {
                    hashSet.Add(xpsContentElementUniqueNumbers[i]);
                }
            }

            return hashSet;
        }

        /// <summary>
        /// Held by reference, not copied, so changes the caller makes to the set after construction
        /// affect later visits. A null set throws on the first non-null element dequeued.
        /// </summary>
        private readonly HashSet<int> m_xpsContentElementUniqueNumbers;

        protected XpsContentElementVisitor(HashSet<int> xpsContentElementUniqueNumbersSet)
        {
            m_xpsContentElementUniqueNumbers = xpsContentElementUniqueNumbersSet;
        }


        /// <summary>
        /// Set by Visit before the walk and left in place afterwards, so a hook sees the element
        /// passed to the visit that called it. A nested or overlapping visit on the same instance
        /// would overwrite it.
        /// </summary>
        protected XpsStructuralElement XpsStructuralElement { get; set; }
        

        /// <summary>
        /// Starts with the root alone in the queue; a null root is dequeued and ignored, so nothing
        /// is visited.
        /// </summary>
        public void Visit(XpsStructuralElement xpsStructuralElement, XpsContentElement xpsContentElement)
        {
            var queue = new Queue<XpsContentElement>(new[] { xpsContentElement });
            var result = VisitorResult.Continue;

            XpsStructuralElement = xpsStructuralElement;

            // Ends when the queue drains or a hook has returned Break.
            while (queue.Count > 0 && result == VisitorResult.Continue)
            {
                var content = queue.Dequeue();

                // Null children are dropped here with no hook call and no expansion.
                if (content != null)
                {
                    // An element whose number is outside the set skips dispatch but still falls
                    // through to the child expansion below.
                    if (m_xpsContentElementUniqueNumbers.Contains(content.ContentNumber))
                    {
                        // Each number is paired with one content type, and the cast assumes the
                        // element is of that type. An element reporting a number paired with
                        // another type throws InvalidCastException. For example, with 13 in the
                        // set, an element reporting 13 goes to the XpsPathContent hook.
                        switch (content.ContentNumber)
                        {
                            case 20:
                                // The hook's return replaces the loop flag; the default case
                                // leaves it at Continue.
                                result = VisitContentElement((XpsArcSegmentContent) content);
                                break;
                            // Cases are ordered by type name, not by number. Adding a type means
                            // adding one case anywhere here plus a matching virtual hook below.
                            case 14:
                                result = VisitContentElement((XpsCanvasContent) content);
                                break;
                            // Canvas itself is 14, and its property elements are 43, 46, 37 and
                            // 51. Selecting only 14 still walks those children without calling
                            // their hooks.
                            case 43:
                                result = VisitContentElement((XpsCanvasClipContent) content);
                                break;
                            case 46:
                                result = VisitContentElement((XpsCanvasOpacityMaskContent) content);
                                break;
                            case 37:
                                result = VisitContentElement((XpsCanvasRenderTransformContent) content);
                                break;
                            case 51:
                                result = VisitContentElement((XpsCanvasResourcesContent) content);
                                break;
                            case 2:
                                result = VisitContentElement((XpsDefaultContent) content);
                                break;
                            case 27:
                                result = VisitContentElement((XpsDocumentReferenceContent) content);
                                break;
                            case 72:
                                result = VisitContentElement((XpsFeatureContent) content);
                                break;
                            case 24:
                                result = VisitContentElement((XpsFixedDocumentContent) content);
                                break;
                            case 26:
                                result = VisitContentElement((XpsFixedDocumentSequenceContent) content);
                                break;
                            case 23:
                                result = VisitContentElement((XpsFixedPageContent) content);
                                break;
                            case 52:
                                result = VisitContentElement((XpsFixedPageResourcesContent) content);
                                break;
                            // Glyphs is 12, with property elements 41, 47, 44 and 35, each needing
                            // its own number in the set to be visited.
                            case 12:
                                result = VisitContentElement((XpsGlyphsContent) content);
                                break;
                            case 41:
                                result = VisitContentElement((XpsGlyphsClipContent) content);
                                break;
                            case 47:
                                result = VisitContentElement((XpsGlyphsFillContent) content);
                                break;
                            case 44:
                                result = VisitContentElement((XpsGlyphsOpacityMaskContent) content);
                                break;
                            case 35:
                                result = VisitContentElement((XpsGlyphsRenderTransformContent) content);
                                break;
                            case 15:
                                result = VisitContentElement((XpsGradientStopContent) content);
                                break;
                            case 8:
                                result = VisitContentElement((XpsImageBrushContent) content);
                                break;
                            case 30:
                                result = VisitContentElement((XpsImageBrushTransformContent) content);
                                break;
                            // The linear gradient brush is 10, its gradient stops 39 and its
                            // transform 32. The radial counterparts further down are 11, 40 and
                            // 33.
                            case 10:
                                result = VisitContentElement((XpsLinearGradientBrushContent) content);
                                break;
                            case 39:
                                result = VisitContentElement((XpsLinearGradientBrushGradientStopsContent) content);
                                break;
                            case 32:
                                result = VisitContentElement((XpsLinearGradientBrushTransformContent) content);
                                break;
                            case 28:
                                result = VisitContentElement((XpsLinkTargetContent) content);
                                break;
                            case 6:
                                result = VisitContentElement((XpsMatrixTransformContent) content);
                                break;
                            case 73:
                                result = VisitContentElement((XpsOptionContent) content);
                                break;
                            case 3:
                                result = VisitContentElement((XpsOverrideContent) content);
                                break;
                            case 25:
                                result = VisitContentElement((XpsPageContentContent) content);
                                break;
                            case 29:
                                result = VisitContentElement((XpsPageContentLinkTargetsContent) content);
                                break;
                            case 75:
                                result = VisitContentElement((XpsParameterInitContent) content);
                                break;
                            case 76:
                                result = VisitContentElement((XpsParameterRefContent) content);
                                break;
                            // Path is 13, with property elements 42, 49, 48, 45, 36 and 50. Its
                            // geometry, figure and segment types are 17, 18, 20, 19, 21 and 22.
                            case 13:
                                result = VisitContentElement((XpsPathContent) content);
                                break;
                            case 42:
                                result = VisitContentElement((XpsPathClipContent) content);
                                break;
                            case 49:
                                result = VisitContentElement((XpsPathDataContent) content);
                                break;
                            case 48:
                                result = VisitContentElement((XpsPathFillContent) content);
                                break;
                            case 45:
                                result = VisitContentElement((XpsPathOpacityMaskContent) content);
                                break;
                            case 36:
                                result = VisitContentElement((XpsPathRenderTransformContent) content);
                                break;
                            case 50:
                                result = VisitContentElement((XpsPathStrokeContent) content);
                                break;
                            case 18:
                                result = VisitContentElement((XpsPathFigureContent) content);
                                break;
                            case 17:
                                result = VisitContentElement((XpsPathGeometryContent) content);
                                break;
                            case 34:
                                result = VisitContentElement((XpsPathGeometryTransformContent) content);
                                break;
                            case 21:
                                result = VisitContentElement((XpsPolyBezierSegmentContent) content);
                                break;
                            case 19:
                                result = VisitContentElement((XpsPolyLineSegmentContent) content);
                                break;
                            case 22:
                                result = VisitContentElement((XpsPolyQuadraticBezierSegmentContent) content);
                                break;
                            // 81, 72, 73 and 75 to 79 each have a case like the rest and follow
                            // the same cast and flag rules.
                            case 81:
                                result = VisitContentElement((XpsPrintTicketContent) content);
                                break;
                            case 77:
                                result = VisitContentElement((XpsPropertyContent) content);
                                break;
                            case 11:
                                result = VisitContentElement((XpsRadialGradientBrushContent) content);
                                break;
                            case 40:
                                result = VisitContentElement((XpsRadialGradientBrushGradientStopsContent) content);
                                break;
                            case 33:
                                result = VisitContentElement((XpsRadialGradientBrushTransformContent) content);
                                break;
                            // The single relationship is 5, the relationships list is 4, and 1
                            // selects the types content.
                            case 5:
                                result = VisitContentElement((XpsRelationshipContent) content);
                                break;
                            case 4:
                                result = VisitContentElement((XpsRelationshipsContent) content);
                                break;
                            case 16:
                                result = VisitContentElement((XpsResourceDictionaryContent) content);
                                break;
                            case 78:
                                result = VisitContentElement((XpsScoredPropertyContent) content);
                                break;
                            case 7:
                                result = VisitContentElement((XpsSolidColorBrushContent) content);
                                break;
                            case 1:
                                result = VisitContentElement((XpsTypesContent) content);
                                break;
                            case 79:
                                result = VisitContentElement((XpsValueContent) content);
                                break;
                            case 9:
                                result = VisitContentElement((XpsVisualBrushContent) content);
                                break;
                            case 31:
                                result = VisitContentElement((XpsVisualBrushTransformContent) content);
                                break;
                            case 38:
                                result = VisitContentElement((XpsVisualBrushVisualContent) content);
                                break;
                            // Reached for a number in the set that no case handles. It throws, so
                            // putting an unhandled number in a set stops the walk with
                            // InvalidOperationException at the first matching element.
                            default:
                                VisitUnmanagedContentElement(content);
                                break;
                        }
                    }

                    // Only after Continue: once a hook returns Break, the current element's
                    // children are not queued and the loop ends.
                    if (content is IXpsContentWithChildrenElement && result == VisitorResult.Continue)
                    {
                        var parentContentElement = (IXpsContentWithChildrenElement) content;

                        // HaveChildren is checked before enumeration, so an element reporting
                        // false has its children, special ones included, skipped entirely.
                        if (parentContentElement.HaveChildren)
                        {
                            foreach (var childContent in parentContentElement.EnumerateChildren())
                            {
                                // Appending to the tail gives level order: a root R with children
                                // A and B, where A has child C, is visited R, A, B, C.
                                queue.Enqueue(childContent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The null guard never fires from Visit, which passes only non-null elements.
        /// </summary>
        private void VisitUnmanagedContentElement(XpsContentElement xpsContentElement)
        {
            if (xpsContentElement == null)
            {
                return;
            }

            // The message names the runtime type of the element that had no case.
            throw new System.InvalidOperationException(string.Format("Type '{0}' of XpsContentElement is not managed in visitor", xpsContentElement.GetType()));
        }


        /// <summary>
        /// Every hook defaults to Continue, so a subclass overrides only those for numbers placed
        /// in its set. A hook whose number is not in the set is never called.
        /// </summary>
        protected virtual VisitorResult VisitContentElement(XpsArcSegmentContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsCanvasContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsCanvasClipContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsCanvasOpacityMaskContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsCanvasRenderTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsCanvasResourcesContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsDefaultContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsDocumentReferenceContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsFeatureContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsFixedDocumentContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsFixedDocumentSequenceContent xpsContentElement) { return VisitorResult.Continue; }
        /// <summary>
        /// Reached only through number 23. Returning Break here stops the walk before any child of
        /// the page is queued.
        /// </summary>
        protected virtual VisitorResult VisitContentElement(XpsFixedPageContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsFixedPageResourcesContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGlyphsContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGlyphsClipContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGlyphsFillContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGlyphsOpacityMaskContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGlyphsRenderTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsGradientStopContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsImageBrushContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsImageBrushTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsLinearGradientBrushContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsLinearGradientBrushGradientStopsContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsLinearGradientBrushTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsLinkTargetContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsMatrixTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsOptionContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsOverrideContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPageContentContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPageContentLinkTargetsContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsParameterInitContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsParameterRefContent xpsContentElement) { return VisitorResult.Continue; }
        /// <summary>
        /// Reached only through number 13. Its clip, fill, stroke and data children come later in
        /// the queue, after the path's siblings.
        /// </summary>
        protected virtual VisitorResult VisitContentElement(XpsPathContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathClipContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathDataContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathFillContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathOpacityMaskContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathRenderTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathStrokeContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathFigureContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathGeometryContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPathGeometryTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPolyBezierSegmentContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPolyLineSegmentContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPolyQuadraticBezierSegmentContent xpsContentElement) { return VisitorResult.Continue; }
        /// <summary>
        /// Reached only through number 81.
        /// </summary>
        protected virtual VisitorResult VisitContentElement(XpsPrintTicketContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsPropertyContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsRadialGradientBrushContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsRadialGradientBrushGradientStopsContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsRadialGradientBrushTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsRelationshipContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsRelationshipsContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsResourceDictionaryContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsScoredPropertyContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsSolidColorBrushContent xpsContentElement) { return VisitorResult.Continue; }
        /// <summary>
        /// Reached only through number 1.
        /// </summary>
        protected virtual VisitorResult VisitContentElement(XpsTypesContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsValueContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsVisualBrushContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsVisualBrushTransformContent xpsContentElement) { return VisitorResult.Continue; }
        protected virtual VisitorResult VisitContentElement(XpsVisualBrushVisualContent xpsContentElement) { return VisitorResult.Continue; }
    }
}
