using System;
using System.Drawing;
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Classe de base pour le rendu d'une page XPS dans une image (thumbnail).
    /// </summary>
    public abstract class XpsPageToImageRenderer: IDisposable
    {
        #region Field(s)

        /// <summary>
        /// This flag is set once by Dispose(bool). The base holds no resources, so it only makes
        /// repeated Dispose calls no-ops.
        /// </summary>
        private bool  m_isDisposed;
        /// <summary>
        /// Subclasses pass this to the package factories, which key their packages by job document.
        /// </summary>
        protected readonly JobDocument   m_jobDocument;

        #endregion

        #region Class(es)

        /// <summary>
        /// Contexte du rendu de la page.
        /// </summary>
        public class Context
        {
            /// <summary>
            /// Gets the size.
            /// </summary>
            /// <value>The size.</value>
            public System.Drawing.Size Size
            {
                // Built from Width and Height on every read, so it never goes out of step with
                // them. No DPI or ratio is applied here.
                get { return new System.Drawing.Size(Width, Height); }
            }

            /// <summary>
            /// Gets or sets the watchdoc job.
            /// </summary>
            /// <value>The watchdoc job.</value>
            public JobDocument Document { get; set; }

            /// <summary>
            /// Gets or sets the stream.
            /// </summary>
            /// <value>The stream.</value>
            public BufferedBinaryStream Stream { get; set; }

            /// <summary>
            /// Gets or sets the page.
            /// </summary>
            /// <value>The page.</value>
            public int Page { get; set; }

            /// <summary>
            /// Gets or sets the width.
            /// </summary>
            /// <value>The width.</value>
            public int Width { get; set; }

            /// <summary>
            /// Gets or sets the height.
            /// </summary>
            /// <value>The height.</value>
            public int Height { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [keep ratio].
            /// </summary>
            /// <value><c>true</c> if [keep ratio]; otherwise, <c>false</c>.</value>
            public bool KeepRatio { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [show margins].
            /// </summary>
            /// <value><c>true</c> if [show margins]; otherwise, <c>false</c>.</value>
            public bool ShowMargins { get; set; }

            /// <summary>
            /// Gets or sets the quality.
            /// </summary>
            /// <value>
            /// The quality.
            /// </value>
            public PageRenderingQuality Quality { get; set; }

            /// <summary>
            /// Gets or sets the dpi X.
            /// </summary>
            /// <value>
            /// The dpi X.
            /// </value>
            public double DpiX { get; set; }

            /// <summary>
            /// Gets or sets the dpi Y.
            /// </summary>
            /// <value>
            /// The dpi Y.
            /// </value>
            public double DpiY { get; set; }
        }

        #endregion

        #region Constructeur(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="XpsPageToImageRenderer" /> class.
        /// </summary>
        /// <param name="jobDocument">The watchdoc job document.</param>
        protected XpsPageToImageRenderer(JobDocument jobDocument)
        {
            // Stored without a null check. A null document only fails later, inside RenderImage.
            m_jobDocument = jobDocument;
        }

        #endregion


        #region Abstract Method(s)


        /// <summary>
        /// Renders the image.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>
        ///   <see cref="Image" /> correspondant au thumbnail de la page XPS.
        /// </returns>
        public abstract Image RenderImage(Context context);

        #endregion

        #region IDisposable Interface Implementation

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // No finalizer is declared here. The call matters only for a derived class that adds
            // one.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Effectue l'implmentation du pattern IDisposeable.
        /// </summary>
        /// <param name="disposing">Lors de la libration des objets managers, mettre  <code>true</code>. </param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose can be called any number of times, and only the first call does anything.
            if (m_isDisposed)
                return;

            m_isDisposed = true;
        }

        #endregion
    }
}
