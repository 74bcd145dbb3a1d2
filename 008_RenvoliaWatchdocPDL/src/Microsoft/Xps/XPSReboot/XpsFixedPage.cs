using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Color detection and the print-ticket lookup both depend on PageNumber, which comes from the
    /// part's file name.
    /// </summary>
    [DebuggerDisplay("XpsFixedPage[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsFixedPage : XpsStructuralElement<XpsFixedPageContent>
    {
        private readonly int m_pageNumber;
        private readonly System.Lazy<bool>                        m_haveColor;

        /// <summary>
        /// Cre une nouvelle instance de la classe <see cref="XpsFixedPage"/>.
        /// </summary>
        /// <param name="name">Nom de la pice XPS (Nom du fichier)</param>
        /// <param name="xpsDocument">Rfrence  l'instance de <see cref="XpsDocument"/> statut comme conteneur du objet</param>
        /// <param name="xpsPackagePart"><see cref="XpsPackagePart"/> associ au flux de la pice XPS</param>
        public XpsFixedPage(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
            // The result is ignored. A null or empty name leaves PageNumber at -1. A name such as
            // "page3.fpage" gives 0, because int.TryParse writes 0 when it fails.
            TryGetPageNumber(name, out m_pageNumber);
            // Color detection runs at most once, on the first HaveColor read. With the default
            // Lazy mode, concurrent readers share that single computation, and an exception is
            // cached and rethrown.
            m_haveColor = new Lazy<bool>(ComputeHaveColor);
        }

        /// <summary>
        /// Numro de page
        /// </summary>
        public int PageNumber { get { return m_pageNumber;} }

        /// <summary>
        /// Gets a value indicating whether this <see cref="XpsFixedPage"/> have at least one pixel in another color than gray.
        /// </summary>
        /// <value><c>true</c> if at least one pixel in another color than gray; otherwise, <c>false</c>.</value>
        public bool HaveColor { get { return m_haveColor.Value; } }

        /// <summary>
        /// Gets a value indicating whether this <see cref="XpsFixedPage"/> have at least one pixel in another color than gray.
        /// </summary>
        /// <value><c>true</c> if at least one pixel in another color than gray; otherwise, <c>false</c>.</value>
        private bool ComputeHaveColor()
        {
            // The content is loaded with the color-detection strategy, so only the attributes this
            // visit needs are parsed.
            var content = LoadContent(XpsDOMParserValueCreationStrategy.ColorDetection);

            var visitor = new DetectColorVisitor();

            visitor.Visit(this, content);

            //Color detected during visit, return.
            if (visitor.HaveColor || visitor.ImagesFound.Count == 0)
            {
                return visitor.HaveColor;
            }

            //At this point no color found during visit, some images found.
            //Browse color images to ensure that they are color images (some images are declared as color)
            foreach (var imageFound in visitor.ImagesFound)
            {
                XpsResourceImage xpsResourceImage;
                
                // An image reference that TryGet cannot resolve is skipped, so a missing image
                // part counts as gray.
                if (m_xpsDocument.TryGet(imageFound, this, out xpsResourceImage))
                {
                    if (xpsResourceImage.HaveColor)
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Essaye de rcuprer le ticket d'impression associ  cette page.
        /// </summary>
        /// <param name="xpsPrintTicket">Dans le cadre de la russite du tests, ce paramtre contient le <see cref="XpsPrintTicket" />.</param>
        /// <returns><c>true</c> si le ticket d'impression est rcuprable, <c>false</c> sinon.</returns>
        public bool TryGetPrintTicket(out XpsPrintTicket xpsPrintTicket)
        {
            // A name declared in the relationship descriptor wins. A null or empty result falls
            // through to a name built from the page's location.
            string printTicketFilename = null;

            // On va essayer de dtrminer quel est le nom du fichier/pice portant le ticket d'impression de la page.
            // S'il est dclar dans le fichier relationals, on le prend.
            if (HaveRelationshipDescriptor)
                printTicketFilename = RelationshipDescriptor.GetNamePartOfPrintTicket();

            // Sinon, on va construire le nom attendue  partir du nom de la page.
            if (string.IsNullOrEmpty(printTicketFilename))
            {
                // On rcupre le path du rpertoire contenant cette page.
                string directoryOfThisPage;
                string unused;
                XpsPackagePart.ExtractDirectoryAndFilename(Name, out directoryOfThisPage, out unused);

                // ON rcupre le path du rpertoire parent : /Documents/1/Metadata/
                directoryOfThisPage = Path.GetDirectoryName(directoryOfThisPage);


                // For PageNumber 3 the file part is "Metadata/Page3_PT.xml". A page whose name did
                // not parse looks up Page0_PT.xml or Page-1_PT.xml instead.
                printTicketFilename = Path.Combine(directoryOfThisPage, string.Format("Metadata/Page{0}_PT.xml", PageNumber));
            }

            return m_xpsDocument.TryGet(printTicketFilename, this, out xpsPrintTicket);
        }
       
        /// <summary>
        /// Determines whether the specified color is grayscale.
        /// </summary>
        /// <param name="color">The color.</param>
        /// <returns>
        ///   <c>true</c> if the specified color is a grayscale color; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsColorGray(XpsAttributeValue color)
        {
            // A missing Fill never marks a page as color.
            if (color == null || color.IsEmpty)
            {
                return true;
            }

            // Only "#" hex colors of 9 characters (#AARRGGBB) or 7 characters (#RRGGBB) can count
            // as gray. Any other syntax counts as color.
            if (color[0] != '#' || (color.Length != 9 && color.Length != 7))
            {
                return false;
            }

            var offset = 0;

            // With an offset of 2, the 7-character form is read with the same indices as the
            // 9-character form, minus the alpha pair. Alpha is never compared.
            if (color.Length == 7)
            {
                offset = 2;
            }

            // Indices 3, 5 and 7 hold the first digit of R, G and B, and indices 4, 6 and 8 hold
            // the second digit. "#FF808080" is gray and "#808081" is not. The comparison is per
            // character, so letter case matters.
            if (color[3 - offset] != color[5 - offset] || color[3 - offset] != color[7 - offset])
            {
                return false;
            }

            if (color[4 - offset] != color[6 - offset] || color[4 - offset] != color[8 - offset])
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Extrait le numro de page  partir d'un nom/pice XPS.
        /// </summary>
        /// <param name="partName">Nom de la pice XPS.</param>
        /// <param name="pageNumber">Dans le cadre de la russite de l'extraction, contiendra le numro de page.</param>
        /// <returns>
        /// <c>true</c> si le numro de page de ce nom de pice est rcuprable; <c>false</c> sinon.
        /// </returns>
        public static bool TryGetPageNumber(string partName, out int pageNumber)
        {
            // The -1 is kept only for a null or empty name. If parsing fails, int.TryParse
            // overwrites it with 0, so "/Documents/1/Pages/3.fpage" gives 3 and "x.fpage" gives 0.
            pageNumber = -1;

            if (string.IsNullOrEmpty(partName))
            {
                return false;
            }

            var filenameOfTheName = Path.GetFileNameWithoutExtension(partName);

            return int.TryParse(filenameOfTheName, out pageNumber);
        }

        #region DetectColorVisitor

        private class DetectColorVisitor : XpsContentElementVisitor
        {
            static private readonly HashSet<int> DetectColorSet = CreateSet(new[] { 12, 13, 8 });

            private readonly HashSet<string> m_imagesFound = new HashSet<string>(); 

            public DetectColorVisitor() : base(DetectColorSet)
            {
            }

            public bool HaveColor { get; set; }

            /// <summary>
            /// Gets the images found.
            /// Reference path of all images found via ImageBrush.
            /// </summary>
            /// <value>The images found.</value>
            public HashSet<string> ImagesFound { get { return m_imagesFound; } }

            /// <summary>
            /// HaveColor only ever turns on. Returning Break once it is set ends the visit, so
            /// later elements are not examined.
            /// </summary>
            protected override VisitorResult VisitContentElement(XpsGlyphsContent xpsContentElement)
            {
                HaveColor |= !IsColorGray(xpsContentElement.Fill);

                if (!HaveColor)
                {
                    return VisitorResult.Continue;
                }

                return VisitorResult.Break;
            }

            protected override VisitorResult VisitContentElement(XpsPathContent xpsContentElement)
            {
                var color = HaveColor;
                var pathFillContent = xpsContentElement.PathFill;

                // A path is color when either its Fill or the "Color" property attached to its
                // PathFill is not gray.
                color |= !IsColorGray(xpsContentElement.Fill) || (pathFillContent != null && !IsColorGray(pathFillContent.AttachedProperties.Where(p => p.Name == "Color").Select(p => p.Value).FirstOrDefault()));
                HaveColor = color;

                if (!HaveColor)
                {
                    return VisitorResult.Continue;
                }

                return VisitorResult.Break;
            }

            /// <summary>
            /// Image brushes never decide color during the visit. Their sources are gathered in a
            /// set, so each image is decoded at most once afterwards.
            /// </summary>
            protected override VisitorResult VisitContentElement(XpsImageBrushContent xpsContentElement)
            {
                if (xpsContentElement.ImageSource != null && !xpsContentElement.ImageSource.IsEmpty)
                {
                    ImagesFound.Add(xpsContentElement.ImageSource.GetFullValue());
                }

                return VisitorResult.Continue;
            }

        }

        #endregion
    }
}
