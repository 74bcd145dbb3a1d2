/*
 * Adds parts to an XPS package through an injected reader-writer, rewinding each part stream
 * first. Flush, Close and Dispose are passed on to the same reader-writer.
 */
using System;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public sealed class XpsPackageWriter : IDisposable {
        private bool m_isDisposed;

        private readonly IXpsPackageContentReaderWriter m_packageContentReaderWriter;

        /// <summary>
        /// The reader-writer must already have an output stream selected.
        /// </summary>
        public XpsPackageWriter(IXpsPackageContentReaderWriter packageContentReaderWriter) {
            m_packageContentReaderWriter = packageContentReaderWriter;
        }

        #region Dispose

        public void Dispose() {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            if (m_isDisposed)
                return;

            if (disposing) {
                // Disposing closes the reader-writer, just as Close does.
                m_packageContentReaderWriter.Close();
            }

            m_isDisposed = true;
        }

        #endregion

        public void Add(string partName, Stream xpsStructuralElementStream) {
            // Rewinds so that the whole part is stored even if the stream was just written to. The
            // stream must support seeking.
            xpsStructuralElementStream.Seek(0, SeekOrigin.Begin);
            m_packageContentReaderWriter.Add(partName, xpsStructuralElementStream);
        }

        public void Flush() {
            m_packageContentReaderWriter.Flush();
        }

        public void Close() {
            m_packageContentReaderWriter.Close();
        }
    }
}
