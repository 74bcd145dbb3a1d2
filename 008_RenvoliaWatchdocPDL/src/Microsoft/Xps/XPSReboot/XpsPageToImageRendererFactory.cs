using Renvolia.Configuration;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Fabrique servant  la construction de <see cref="XpsPageToImageRenderer"/>
    /// en fonction de la configuration du systme.
    /// </summary>
    public static class XpsPageToImageRendererFactory
    {
        #region Static Constructor(s)

        /// <summary>
        /// Initializes the <see cref="XpsPageToImageRendererFactory" /> class.
        /// </summary>
        static XpsPageToImageRendererFactory()
        {
            XpsResourceWebRequest.RegisterPrefixes();
        }
        #endregion Static Constructor(s)

        #region Method(s)

        private static int PreviewMode
        {
            // Read on every Create call. The default 0 selects the in-memory renderer.
            get { return Config.GetInt(@"languages/languages-config/xps/preview-mode", 0); }
        }

        /// <summary>
        /// Creates the XPS page to image renderer.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        /// <returns>
        ///   A new instance of <see cref="XpsPageToImageRenderer" />
        /// </returns>
        public static XpsPageToImageRenderer Create(JobDocument jobDocument)
        {
            //Par dfaut on prend la configuration.
            return Create(jobDocument, PreviewMode);
        }

        /// <summary>
        /// Creates the XPS page to image renderer.
        /// </summary>
        /// <param name="jobDocument">The job document.</param>
        /// <param name="previewMode">Preview mode.</param>
        /// <returns>
        ///    A new instance of <see cref="XpsPageToImageRenderer" />
        /// </returns>
        public static XpsPageToImageRenderer Create(JobDocument jobDocument, int previewMode)
        {
            // 1 selects WPF, 2 selects the file system, and 0 or any other value selects memory.
            switch (previewMode)
            {
                case 1:
                    return new XpsPageToImageRendererWPF(jobDocument);
                case 2:
                    return new XpsPageToImageRendererWDUsingFileSystem(jobDocument);
                case 0:
                default:
                    return new XpsPageToImageRendererWDUsingMemory(jobDocument);
            }
        }

        #endregion Method(s)
    }
}
