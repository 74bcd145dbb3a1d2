/*
 * Abstract base for extracting metadata from an XPS stream into the job document given at
 * construction; subclasses implement Extract and may override Dispose(bool) for cleanup.
 */
using System;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Permet d'extraire les métadonnées d'un flux XPS
    /// </summary>
    public abstract class XpsMetadataExtractor : IDisposable
    {
        bool m_isDisposed;

        protected readonly JobDocument m_jobDocument;

        public abstract bool Extract(Stream stream);

        protected XpsMetadataExtractor(JobDocument jobDocument)
        {
            m_jobDocument = jobDocument;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return early once the flag is set.
            if (m_isDisposed)
                return;

            m_isDisposed = true;
        }
    }
}
