/*
 * Scans a page's content operators to decide whether the page prints in colour and whether it
 * draws anything visible. OnPageStart resets a small graphics state, and OnCommand receives each
 * operator with its operands on the stack. Colour operators record whether the current stroke and
 * fill colours are chromatic. Text-showing and image operators use that state to report colour and
 * mark visible content. The first hint found is kept and ends the colour search; PdfAnalyser sets
 * SearchForColors before Parse and reads ContainsColor and ColorHint afterwards.
 */
using System.Runtime.CompilerServices;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
    public class PdfPageMetadataParser : PdfPageParser
    {
		/// <summary>
		/// When false, colour operators are not evaluated; PdfAnalyser clears it for black-forced
		/// jobs, and FoundColor clears it once colour is seen.
		/// </summary>
		public bool SearchForColors { get; set; } = true;

		public PdfPageMetadataParser(PdfPage page) : base(page)
        { }

        public bool ContainsColor { get; private set; }

        public string? ColorHint { get; private set; }

        public bool HasVisibleContent { get; private set; }

        private void FoundColor(string hint)
        {
			// Keeps the first hint, so a page that shows coloured text and then an 8-bit image
			// still reports "Text".
			if (!this.ContainsColor)
			{
				this.ContainsColor = true;
				this.ColorHint = hint;
			}
            // On a trouvé une couleur on arrete la recherche
            this.SearchForColors = false;
        }

        /// <summary>
        /// Records only whether the current stroking and non-stroking colours are chromatic; both
        /// are reset to false at each page start.
        /// </summary>
        public struct GraphicState
        {
            public bool CurrentStrokingIsColor;
            public bool CurrentNonStrokingIsColor;
        }

        private GraphicState State;

        protected override void OnPageStart()
        {
            this.State = default;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool TestRgbIsColor(PdfTokenStack stack)
        {
            var red = stack[0].ReadAsDouble();
            var green = stack[1].ReadAsDouble();
            var blue = stack[2].ReadAsDouble();
            // Equal components are gray: 0.5 0.5 0.5 is not colour while 1 0 0 is. Values are
            // compared exactly as doubles.
            return red != green || green != blue;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool TestCmykIsColor(PdfTokenStack stack)
        {
            var cyan = stack[0].ReadAsDouble();
            // Any non-zero cyan, magenta or yellow means colour, and the black component is
            // ignored: 0 0 0 1 is gray while 0.1 0 0 0 is colour.
            if (cyan != 0) return true;
            var magenta = stack[1].ReadAsDouble();
            if (magenta != 0) return true;
            var yellow = stack[2].ReadAsDouble();
            if (yellow != 0) return true;
            return false;
        }

        protected override bool OnCommand(PdfTokenStack stack, PdfOperator op)
        {
            switch (op.Category)
            {
                case PdfOperatorCategory.Color:
                    {
                        if (this.SearchForColors)
                        {
                            switch (op.Op)
                            {
                                case PdfOperatorType.RG:
                                    this.State.CurrentStrokingIsColor = TestRgbIsColor(stack);
                                    break;
                                case PdfOperatorType.rg:
                                    this.State.CurrentNonStrokingIsColor = TestRgbIsColor(stack);
                                    break;
                                // Gray operators always set the matching colour flag to false.
                                case PdfOperatorType.G:
                                    this.State.CurrentStrokingIsColor = false;
                                    break;
                                case PdfOperatorType.g:
                                    this.State.CurrentNonStrokingIsColor = false;
                                    break;
                                case PdfOperatorType.K:
                                    this.State.CurrentStrokingIsColor = TestCmykIsColor(stack);
                                    break;
                                case PdfOperatorType.k:
                                    this.State.CurrentNonStrokingIsColor = TestCmykIsColor(stack);
                                    break;
                                case PdfOperatorType.sc:
                                    // With three operands, sc and SC are treated as RGB; other
                                    // operand counts leave the flag as it was.
                                    if (stack.Count == 3)
                                    {
                                        this.State.CurrentNonStrokingIsColor = TestRgbIsColor(stack);
                                    }
                                    break;
                                case PdfOperatorType.SC:
                                    if (stack.Count == 3)
                                    {
                                        this.State.CurrentStrokingIsColor = TestRgbIsColor(stack);
                                    }
                                    break;
                                case PdfOperatorType.scn:
                                    // With four operands, scn and SCN use the RGB test, which
                                    // compares only the first three operands.
                                    if (stack.Count == 4)
                                    {
                                        this.State.CurrentNonStrokingIsColor = TestRgbIsColor(stack);
                                    }
                                    break;
                                case PdfOperatorType.SCN:
                                    if (stack.Count == 4)
                                    {
                                        this.State.CurrentStrokingIsColor = TestRgbIsColor(stack);
                                    }
                                    break;
                            }
                        }
                        break;
                    }
                case PdfOperatorCategory.TextShowing:
                    {
                        // Text operators are skipped once the page is known to have content and
                        // the colour search has ended.
                        if (!this.HasVisibleContent || this.SearchForColors)
                        {
                            switch (op.Op)
                            {
                                case PdfOperatorType.Tj:
                                case PdfOperatorType.TJ:
                                    // Only Tj and TJ mark content; setting a colour on its own
                                    // does not make the page visible.
                                    this.HasVisibleContent = true;
                                    if (this.SearchForColors)
                                    {
                                        // Only the non-stroking colour state decides whether text
                                        // counts as colour.
                                        if (this.State.CurrentNonStrokingIsColor)
                                        {
                                            this.FoundColor("Text");
                                        }
                                    }
                                    break;
                            }
                        }

                        break;
                    }
                case PdfOperatorCategory.XObjects:
                    {
                        var xobjects = this.Page.GetXObjects();
                        // The first operand names the XObject; an unknown name throws
                        // KeyNotFoundException from the map indexer.
                        var xobject = xobjects[stack[0].Value];
                        if (xobject is PdfImage image)
                        {
                            // An image with 8 bits per component counts as colour whatever its
                            // colour space; any other depth only marks the page as having content.
                            if (image.BitsPerComponent == 8)
                            {
								this.FoundColor("Image_8bpp");
                            }
							this.HasVisibleContent = true;
                        }
                        break;
                    }
                case PdfOperatorCategory.SpecialGraphicsState:
                    {
                        break;
                    }
                case PdfOperatorCategory.TextObjects:
                    {
                        break;
                    }
            }
            return true;
        }
    }
}
