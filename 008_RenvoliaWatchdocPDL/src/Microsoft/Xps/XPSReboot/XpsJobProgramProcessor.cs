using System;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics;
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Objet charg de transformer le contenu d'un job XPS
    /// en fonction du <see cref="JobProcessingProgram"/>.
    /// </summary>
    public class XpsJobProgramProcessor : IDisposable
    {
        #region Field(s)

        private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsJobProgramProcessor");
        private readonly JobDocument m_jobDocument;
        private bool m_isDisposed;

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="XpsJobProgramProcessor" /> class.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        public XpsJobProgramProcessor(JobDocument jobDocument)
        {
            // Stored without a null check. A null document fails inside Transform, where it is
            // logged.
            m_jobDocument = jobDocument;
        }

        #endregion

        #region IDisposable Interface Implementation

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Effectue l'implmentation du pattern IDisposeable.
        /// </summary>
        /// <param name="disposing">Lors de la libration des objets managers, mettre  <code>true</code>. </param>
        protected virtual void Dispose(bool disposing)
        {
            if (m_isDisposed)
                return;

            m_isDisposed = true;
        }

        #endregion

        #region Method(s)

        /// <summary>
        /// Transforms the specified job processing program.
        /// </summary>
        /// <param name="jobProcessingProgram">The job processing program.</param>
        /// <param name="input">The input.</param>
        /// <param name="output">The output.</param>
        /// <returns><c>true</c> on success; <c>false</c> when an error occurs, which is logged.</returns>
        public bool Transform(JobProcessingProgram jobProcessingProgram, BufferedBinaryStream input, System.IO.Stream output)
        {
            try
            {

                // The package is disposed before output is flushed. Flush runs only when the
                // transform completes.
                using (var xpsPackage = XpsPackageFactory.Open(m_jobDocument, input))
                {
                    var xpsDocument = xpsPackage.XpsDocument;

                    // On initialise les paramtres de transformations
                    var xpsTransformationParams = XpsTransformationParams.FromJobProcessingProgram(m_jobDocument, jobProcessingProgram);

                    // On dtecte les lments modifier/supprimer dans le document XPS
                    var xpsElementClassifier = new XpsTransformationElementClassifier();
                    // The whole document is classified, not a single page as in the preview
                    // renderers.
                    var xpsTransformationClassifierResult = xpsElementClassifier.Classify(xpsDocument, xpsTransformationParams);

                    // On transforme les lments et on les envois dans le flux de sortie
                    var xpsTransformer = new XpsTransformer();
                    xpsTransformer.Transform(xpsTransformationClassifierResult, output, xpsTransformationParams);
                }

                output.Flush();
            }
            catch (Exception ex)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Error during transformation", ex);
                }

                return false;
            }

            return true;
        }

        #endregion Method(s)
    }
}
