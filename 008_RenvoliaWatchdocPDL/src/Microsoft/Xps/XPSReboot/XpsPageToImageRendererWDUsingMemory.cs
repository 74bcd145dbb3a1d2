using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Documents;
using System.Windows.Markup;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Objet charg du rendu d'une page XPS.
    /// Utilisation de la mmoire pour excuter les transformations.
    /// </summary>
    public class XpsPageToImageRendererWDUsingMemory : XpsPageToImageRenderer
    {
        #region Field(s)

        private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsPageToImageRendererWDUsingMemory");

        #endregion Field(s)

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="XpsPageToImageRendererWDUsingMemory"/> class.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        public XpsPageToImageRendererWDUsingMemory(JobDocument jobDocument) : base(jobDocument)
        {
        }

        #endregion Constructor(s)

        #region Override(s)

        /// <summary>
        /// Renders the image.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns><see cref="System.Drawing.Image"/> correpondant au thumbnail de la page XPS.</returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public override Image RenderImage(Context context)
        {
            // Unregister in the inner finally runs before this using disposes the package.
            using (var xpsPackage = XpsPackageFactory.Open(m_jobDocument, context.Stream))
            {
                try
                {
                    // Rcupration du document 0 (le seul support actuellement).
                    var xpsDocument = xpsPackage.XpsDocument;
                    var xpsFixedDocumentSequence = xpsDocument.XpsFixedDocumentSequence;
                    if (xpsFixedDocumentSequence == null)
                    {
                        return null;
                    }

                    // Rcupration de la page
                    XpsFixedDocument xpsFixedDocument;
                    // Only fixed document 0 is read. context.Page indexes pages within it.
                    if (!xpsFixedDocumentSequence.TryGetFixedDocument(0, out xpsFixedDocument))
                    {
                        return null;
                    }

                    // Rcupration de la page
                    XpsFixedPage xpsFixedPage;
                    if (!xpsFixedDocument.TryGetFixedPage(context.Page, out xpsFixedPage))
                    {
                        return null;
                    }

                    try
                    {
                        // Cration du flux
                        // On enregistre le package afin de permettre l'accs aux objets lors des transformations (comme les polices d'criture).
                        XpsPackageStore.Register(xpsPackage);

                        // On cre les paramtres de transformations du document (ici la cration du flux source)
                        var xpsTransformationParams = XpsTransformationParams.ForXAMLLoading(xpsPackage, XpsRessourceRewriter.RessourceRewritingModes.Memory);

                        // On transforme le documnet en sous parties 
                        var elementClassifier = new XpsTransformationElementClassifier();
                        var xpsTransformationClassifierResult = elementClassifier.Classify(xpsFixedPage, xpsTransformationParams);

                        // On algo le flux en chane de caractres pour le retour !
                        var xpsTransformer = new XpsTransformer();
                        var stream = xpsTransformer.Transform(xpsTransformationClassifierResult, xpsTransformationParams);

                        // Dump copies the stream and then seeks it back to 0, so XamlReader still
                        // reads the stream from the start.
                        if (XpsStreamContentDumper.IsEnabled)
                        {
                            XpsStreamContentDumper.Dump(xpsFixedPage, stream);
                        }

                        // Lecture du XAML gnr afin de recrer un FixedPage (de WPF)
                        FixedPage fixedPage;
                        using (stream)
                        {
                            // Fonts and images referenced by the XAML are fetched during this
                            // call, so it must run between Register and Unregister.
                            fixedPage = (FixedPage)XamlReader.Load(stream);
                        }

                        if (fixedPage == null)
                        {
                            return null;
                        }

                        var imageResult = XpsPageToImageRendererWPF.FromFixedPage(context, fixedPage);

                        return imageResult;
                    }
                    finally
                    {
                        // On enlve le package avant de fermer la ressource via using.
                        XpsPackageStore.Unregister(xpsPackage.Id);
                    }
                }
                catch (Exception ex) when (!ex.IsFatalError())
                {
                    if (Sioux.IsError)
                    {
                        Sioux.Error("Error during preview rendering", ex);
                    }
                    return null;
                }
            }

           
        }

        #endregion Override(s)
    }
}
