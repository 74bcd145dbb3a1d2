using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Renvolia.Diagnostics;
using Image = System.Drawing.Image;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Objet charg du rendu d'une page XPS.
    /// Utilisation de l'API <see cref="System.Windows.Xps.Packaging.XpsDocument"/> de WPF.
    /// </summary>
    public class XpsPageToImageRendererWPF : XpsPageToImageRenderer
    {
        #region Field(s)

        private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsPageToImageRendererWPF");

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="XpsPageToImageRendererWPF"/> class.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        public XpsPageToImageRendererWPF(JobDocument jobDocument) : base(jobDocument)
        {
        }

        #endregion

        #region Override(s)


        /// <summary>
        /// Renders the image.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>
        ///   <see cref="Image" /> correpondant au thumbnail de la page XPS.
        /// </returns>
        public override Image RenderImage(Context context)
        {
            //En mode WPF, le process DOIT tre en multi-threading sous peine de bloquer le thread.
            //Les diffrentes resources utilises par WPF ncessitent l'utilisation de cette faon de travailler.
            //Aucune autres solutions disponibles.
            var apartmentState = Thread.CurrentThread.GetApartmentState();

            // WPF objects can only be created on an STA thread. On any other thread this logs and
            // returns null instead of throwing, so callers must treat null as "no image".
            if (apartmentState != ApartmentState.STA)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Can't generate image from XPS spool in a thread not in STA apartment state");
                }

                return null;
            }

            try
            {
                //Ouverture des diffrents objets WPF grce au flux.
                var jobPage = context.Document.Pages[context.Page];
                var packageName = NETPackageFactory.GetOrDefineNETPackageName(m_jobDocument);
                var package = NETPackageFactory.GetOrOpenNETPackage(m_jobDocument, context.Stream);
                // The package comes from NETPackageFactory per job document and is removed only
                // after the image has been built.
                var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(package, CompressionOption.Normal, packageName);
                var fixedDocumentSequence = xpsDocument.GetFixedDocumentSequence();
                // context.Page is a zero-based index. The same index selects the page in
                // context.Document.Pages inside FromVisual.
                var documentPage = fixedDocumentSequence.DocumentPaginator.GetPage(context.Page);

                //On cre l'image
                var image = FromDocumentPage(context, documentPage);

                //On supprime le package 
                NETPackageFactory.RemoveNETPackage(m_jobDocument);

                return image;
            }
            catch (Exception ex)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Error during preview rendering", ex);
                }

                return null;
            }
        }

        #endregion Override(s)

        #region Method(s)

        /// <summary>
        /// Creates the image result with the content of the document page.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="documentPage">The document page.</param>
        /// <returns>Image result.</returns>
        public static Image FromDocumentPage(Context context, DocumentPage documentPage)
        {
            // DocumentPage.Size is in WPF device-independent units (1/96 inch), which matches the
            // 96 DPI target bitmap in FromVisual.
            var width = documentPage.Size.Width;
            var height = documentPage.Size.Height;

            return FromVisual(context, documentPage.Visual, width, height);
        }

        /// <summary>
        /// Creates the image result with the content of the fixed page.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="fixedPage">The fixed page.</param>
        /// <returns>Image result.</returns>
        public static Image FromFixedPage(Context context, FixedPage fixedPage)
        {
            // An unattached FixedPage has no layout until it is measured and arranged. Without
            // these calls it renders empty.
            fixedPage.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
            fixedPage.Arrange(new Rect(fixedPage.DesiredSize));
            fixedPage.UpdateLayout();

            // The page's declared Width and Height are used, not DesiredSize.
            var width = fixedPage.Width;
            var height = fixedPage.Height;

            var image = FromVisual(context, fixedPage, width, height);

            return image;
        }

        /// <summary>
        /// Creates the image result with the visual.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="visual">The visual.</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns>Image result.</returns>
        public static Image FromVisual(Context context, Visual visual, double width, double height)
        {
            //Rcupration des informations de la page
            var jobPage = context.Document.Pages[context.Page];
            // Format is treated as centimetres. With 21 cm at DpiX 96: 21 / 2.54 * 96 = 793.7,
            // which rounds to 794 px.
            var pageWidth = Math.Round(jobPage.Format.Width / 2.54 * context.DpiX);
            var pageHeight = Math.Round(jobPage.Format.Height / 2.54 * context.DpiY);

            //On calcul le ratio d'homothtie
            var scaleRatio = 1d;
            // The ratio starts at 1, so content is only ever shrunk to fit the page box, never
            // enlarged. A 1000-unit-wide visual on a 794 px box gives 0.794.
            scaleRatio = Math.Min(scaleRatio, pageWidth / width);
            scaleRatio = Math.Min(scaleRatio, pageHeight / height);

            // Construct the visual tree.
            var containerVisual = new ContainerVisual
            {
                // apply the transform
                Transform = new ScaleTransform(scaleRatio, scaleRatio),
                Children = { visual }
            };

            const int dpi = 96;
            // At 96 DPI one unit equals one pixel, so the scale alone sets the pixel size. The
            // cast truncates, so 793.7 becomes 793.
            var renderTargetBitmap = new RenderTargetBitmap((int)(width * scaleRatio),
                                                            (int)(height * scaleRatio),
                                                            dpi,
                                                            dpi,
                                                            PixelFormats.Default);

            // The visual is now a child of containerVisual. A WPF Visual can have only one parent,
            // so this same visual cannot be added to another container.
            renderTargetBitmap.Render(containerVisual);

            // Create a new PngBitmapEncoder and add the bitmap as a new frame.
            BitmapEncoder encoder = new PngBitmapEncoder();
            var newFrame = BitmapFrame.Create(renderTargetBitmap);
            encoder.Frames.Add(newFrame);

            //Cration du flux
            using (var stream = new MemoryStream())
            {
                //Enregistrement du Png
                encoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);

                //Retour de l'image
                using (var source = new Bitmap(stream))
                {
                    return new Bitmap(source);
                }
            }
        }

        #endregion
    }
}
