using System;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Documents;
using System.Windows.Markup;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Path = System.IO.Path;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Objet charg du rendu d'une page XPS.
    /// Utilisation de la mmoire pour excuter les transformations.
    /// </summary>
    public class XpsPageToImageRendererWDUsingFileSystem : XpsPageToImageRenderer
    {
        #region Field(s)

        private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsPageToImageRendererWDUsingFileSystem");
        /// <summary>
        /// Read from configuration on every access, with the given path passed as the default, so a
        /// configuration change applies to the next job that unpacks.
        /// </summary>
        private string DirectoryBase
        {
            get { return Config.GetString(@"languages/languages-config/xps/preview/filemode/path", @"C:\temp\xpspreview\"); }
        }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="XpsPageToImageRendererWDUsingFileSystem"/> class.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        public XpsPageToImageRendererWDUsingFileSystem(JobDocument jobDocument)
            : base(jobDocument)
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
        /// <exception cref="InvalidCastException"></exception>
        /// <exception cref="InvalidOperationException">
        /// </exception>
        /// <exception cref="System.Exception">
        /// </exception>
        public override Image RenderImage(XpsPageToImageRenderer.Context context)
        {
            string unzippedDirectory;
            string modifiedFilesDirectory;

            var xpsPackage = XpsPackageFactory.Open(m_jobDocument, context.Stream);
            XpsPackageLocalFileSystem xpsPackageLocalFileSystem = null;

            // Double-checked locking on the job document. The unlocked check lets later pages skip
            // the lock once the keys exist, and the check repeated under the lock makes sure only
            // one thread unpacks the package.
            if (!context.Document.MetaExists("$XPS_UNZIP_LOCAL_DIRECTORY"))
            {
                lock (context.Document)
                {
                    if (!context.Document.MetaExists("$XPS_UNZIP_LOCAL_DIRECTORY"))
                    {
                        var directoryBase = DirectoryBase;
                        // Two separate random names are drawn under the same base, so each job
                        // gets its own pair of directories.
                        unzippedDirectory = Path.Combine(directoryBase, Path.GetRandomFileName());
                        modifiedFilesDirectory = Path.Combine(directoryBase, Path.GetRandomFileName());

                        // The keys are stored once unzipping is done, so another thread never sees
                        // them while the directories are still being filled.
                        xpsPackageLocalFileSystem = new XpsPackageLocalFileSystem(xpsPackage, unzippedDirectory, modifiedFilesDirectory);
                        xpsPackageLocalFileSystem.Unzip();
                        xpsPackageLocalFileSystem.ReassembleAllPieces();

                        context.Document.MetaSetString("$XPS_UNZIP_LOCAL_DIRECTORY", unzippedDirectory);
                        context.Document.MetaSetString("$XPS_MODIFIED_LOCAL_FILE", modifiedFilesDirectory);
                    }
                    else
                    {
                        // Another thread stored the keys between the outer check and taking the
                        // lock, so its directories are reused without unpacking again.
                        unzippedDirectory = context.Document.MetaGetString("$XPS_UNZIP_LOCAL_DIRECTORY", string.Empty);
                        modifiedFilesDirectory = context.Document.MetaGetString("$XPS_MODIFIED_LOCAL_FILE", string.Empty);
                        xpsPackageLocalFileSystem = new XpsPackageLocalFileSystem(xpsPackage, unzippedDirectory, modifiedFilesDirectory);
                    }
                }
            }
            else
            {
                // Fast path without the lock: the keys are written only after unpacking finishes,
                // so these directories are complete.
                unzippedDirectory = context.Document.MetaGetString("$XPS_UNZIP_LOCAL_DIRECTORY", string.Empty);
                modifiedFilesDirectory = context.Document.MetaGetString("$XPS_MODIFIED_LOCAL_FILE", string.Empty);
                xpsPackageLocalFileSystem = new XpsPackageLocalFileSystem(xpsPackage, unzippedDirectory, modifiedFilesDirectory);
            }


            try
            {

                var xpsDocument = xpsPackage.XpsDocument;
                var xpsFixedDocumentSequence = xpsDocument.XpsFixedDocumentSequence;
                if (xpsFixedDocumentSequence == null)
                {
                    return null;
                }

                // Only the fixed document at index 0 is rendered, and context.Page is looked up
                // inside that document.
                if (!xpsFixedDocumentSequence.TryGetFixedDocument(0, out var xpsFixedDocument))
                {
                    return null;
                }

                if (!xpsFixedDocument.TryGetFixedPage(context.Page, out var xpsFixedPage))
                {
                    return null;
                }

                var newFixedPageFilename = xpsPackageLocalFileSystem.ReassemblePieces(xpsFixedPage, true);

                //On supprime les fonts obfusques ici.
                xpsPackageLocalFileSystem.DeobfuscatedFonts(xpsFixedPage);

                // The page file to load is the one returned by RewriteResources, not the file name
                // from the reassembly step above.
                var newFile = xpsPackageLocalFileSystem.RewriteResources(xpsFixedPage);

                FixedPage fixedPage;
                // Opened read-only with FileShare.Read, so other threads rendering from the same
                // directories can read at the same time.
                using (var stream = new FileStream(newFile.FullName, FileMode.Open, FileSystemRights.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
                {
                    // XamlReader.Load returns an object. If the root element is not a FixedPage,
                    // the cast throws InvalidCastException, which the catch below turns into a
                    // logged null result.
                    fixedPage = (FixedPage)XamlReader.Load(stream);
                }

                if (fixedPage == null)
                {
                    return null;
                }

                var imageResult = XpsPageToImageRendererWPF.FromFixedPage(context, fixedPage);

                return imageResult;
            }
            catch (Exception ex) when (!ex.IsFatalError())
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Error during preview rendering", ex);
                }

                return null;
            }
            finally
            {
                // The local directories are deleted only when the last page (index Count - 1) has
                // been processed, under the same lock as their creation.
                if (context.Page == (context.Document.Pages.Count - 1))
                {
                    lock (context.Document)
                    {
                        // Because this sits in finally, cleanup also runs when the last page
                        // returned null early or failed. For example, with 3 pages the directories
                        // are removed after the call for page index 2.
                        xpsPackageLocalFileSystem.CleanupLocalFileSystem();
                    }
                }
            }
        }

        #endregion Override(s)
    }
}
