/*
 * Same package reader-writer contract as the SharpZipLib variant, built on ZipStorer.
 * UseInputStream opens the archive read-only and UseOutputStream creates a new one with an empty
 * comment. EnumerateContents must run before the size, stream or content lookups, because it fills
 * the entry map they read. Unzip opens a second ZipStorer on the saved input stream, and Zip
 * writes a new archive file from a directory tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public sealed class XpsPackageContentReaderWriterWithZipStorer : IXpsPackageContentReaderWriter {
        private bool m_isDisposed;

        /// <summary>
        /// Filled only by EnumerateContents. Until then, lookups return 0, null or an empty
        /// segment.
        /// </summary>
        private readonly Dictionary<string, ZipStorer.ZipFileEntry> m_zipFileEntryByPackagePartPieceName = new Dictionary<string, ZipStorer.ZipFileEntry>();

        /// <summary>
        /// Set only by UseInputStream and reused by Unzip.
        /// </summary>
        private Stream m_stream;
        private ZipStorer m_zipStorer;

        #region Dispose

        public void Dispose() {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls do nothing. The storer is disposed only on the disposing
        /// path.
        /// </summary>
        private void Dispose(bool disposing) {
            if (m_isDisposed)
                return;

            if (disposing) {
                if (m_zipStorer != null) {
                    m_zipStorer.Dispose();
                    m_zipStorer = null;
                }
            }

            m_isDisposed = true;
        }

        #endregion


        #region IXpsPackageContentStreamer Members

        /// <summary>
        /// Entries cached for the old archive are cleared along with it.
        /// </summary>
        public void UseInputStream(Stream stream) {
            if (m_zipStorer != null) {
                m_zipStorer.Dispose();
                m_zipStorer = null;
                m_zipFileEntryByPackagePartPieceName.Clear();
            }

            m_stream = stream;
            m_zipStorer = ZipStorer.Open(stream, FileAccess.Read);
        }

        public void UseOutputStream(Stream stream) {
            if (m_zipStorer != null) {
                m_zipStorer.Dispose();
                m_zipStorer = null;
                m_zipFileEntryByPackagePartPieceName.Clear();
            }

            m_zipStorer = ZipStorer.Create(stream, string.Empty);
        }

        /// <summary>
        /// The central directory is read when iteration starts. Names are added to the map only as
        /// far as the caller iterates, and a repeated name replaces the earlier one.
        /// </summary>
        public IEnumerable<string> EnumerateContents() {
            var zipFileEntries = m_zipStorer.ReadCentralDir();
            for (int zipFileEntriesCount = zipFileEntries.Count, i = 0; i < zipFileEntriesCount; i++) {
                var zipFileEntry = zipFileEntries[i];
                
                string packagePartPieceName = zipFileEntry.FilenameInZip;
                m_zipFileEntryByPackagePartPieceName[packagePartPieceName] = zipFileEntry;

                yield return packagePartPieceName;
            }
        }

        /// <summary>
        /// Opens its own storer on the input stream, separate from m_zipStorer.
        /// </summary>
        public void Unzip(DirectoryInfo toDirectory) {
            if (!toDirectory.Exists) {
                toDirectory.Create();
                toDirectory.Refresh();
            }

            using (var zipStorer = ZipStorer.Open(m_stream, FileAccess.Read)) {
                var zipFileEntries = zipStorer.ReadCentralDir();
                for (int i = 0; i < zipFileEntries.Count; i++) {
                    var zipFileEntry = zipFileEntries[i];

                    var packagePartPieceName = XpsPackage.ToRelativePartName(zipFileEntry.FilenameInZip);

                    var file = Path.Combine(toDirectory.FullName, packagePartPieceName);
                    // Entries whose path resolves outside the target folder are skipped without
                    // any error.
                    if (!IsWithinDirectory(toDirectory, file))
                        continue;

                    zipStorer.ExtractFile(zipFileEntry, file);
                }
            }
        }

        /// <summary>
        /// Compares absolute paths against the base plus a trailing separator. For example,
        /// "C:\out\..\x" resolves to C:\x and fails the "C:\out\" prefix check. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsWithinDirectory(DirectoryInfo directory, string fileName) {
            var basePath = Path.GetFullPath(directory.FullName);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(fileName);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public void Zip(DirectoryInfo fromDirectory, FileInfo toFile) {
            var sourceFolderName = fromDirectory.FullName;
            // For "C:\pkg", the offset is 6 + 1 = 7, leaving the path relative to that folder.
            var indexOffset = sourceFolderName.Length + (sourceFolderName.EndsWith("\\") ? 0 : 1);

            var fileInfoQueue = new Queue<FileInfo>();
            foreach (var fileInfo in fromDirectory.EnumerateFiles("*", SearchOption.AllDirectories))
                fileInfoQueue.Enqueue(fileInfo);

            using (var zipStorer = ZipStorer.Create(toFile.FullName, string.Empty)) {
                while (fileInfoQueue.Count > 0) {
                    var fileInfo = fileInfoQueue.Dequeue();

                    var packagePartPieceName = fileInfo.FullName.Substring(indexOffset);
                    // Converts the path to ZIP form. For example, "Documents\1.fdoc" becomes
                    // "Documents/1.fdoc", and any leading slashes are then removed.
                    packagePartPieceName = packagePartPieceName.Replace('\\', '/');
                    while (packagePartPieceName.Length > 0 && packagePartPieceName[0] == '/')
                        packagePartPieceName = packagePartPieceName.Remove(0, 1);
                    zipStorer.AddFile(ZipStorer.Compression.Deflate, fileInfo.FullName, packagePartPieceName, string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the entry's FileSize, or 0 for a name not seen during enumeration.
        /// </summary>
        public uint GetPackagePartPieceSize(string packagePartPieceName) {
            ZipStorer.ZipFileEntry zipFileEntry;
            if (m_zipFileEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipFileEntry)) {
                return zipFileEntry.FileSize;
            }

            return default(uint);
        }

        /// <summary>
        /// The pooled buffer is sized from FileSize, and the MemoryStream over it cannot grow. The
        /// read position after extraction gives the real length.
        /// </summary>
        public Stream GetPackagePartPieceStream(string packagePartPieceName) {
            ZipStorer.ZipFileEntry zipFileEntry;
            if (m_zipFileEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipFileEntry)) {
                var byteBuffer = XpsBufferManager.Take(zipFileEntry.FileSize);
                long length = 0;
                using (var stream = new MemoryStream(byteBuffer.Bytes, true)) {
                    m_zipStorer.ExtractFile(zipFileEntry, stream);
                    length = stream.Position;
                }

                var byteBufferSegment = new ByteBufferSegment(byteBuffer, 0, Convert.ToInt32(length));

                return new MemoryStreamFromByteBufferSegment(byteBufferSegment, true, false);
            }

            return null;
        }

        /// <summary>
        /// Same extraction, returning the segment itself, or ByteBufferSegment.Empty for an unknown
        /// name.
        /// </summary>
        public ByteBufferSegment GetPackagePartPieceContent(string packagePartPieceName) {
            ZipStorer.ZipFileEntry zipFileEntry;
            if (m_zipFileEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipFileEntry)) {
                var byteBuffer = XpsBufferManager.Take(zipFileEntry.FileSize);
                long length = 0;
                using (var stream = new MemoryStream(byteBuffer.Bytes, true)) {
                    m_zipStorer.ExtractFile(zipFileEntry, stream);
                    length = stream.Position;
                }

                return new ByteBufferSegment(byteBuffer, 0, Convert.ToInt32(length));
            }

            return ByteBufferSegment.Empty;
        }

        /// <summary>
        /// Drops the leading '/' of the part name and stamps the entry with the current local time.
        /// An empty name throws ArgumentOutOfRangeException.
        /// </summary>
        public void Add(string elementName, Stream elementStream) {
            var entryName = elementName.Substring(1);
            m_zipStorer.AddStream(ZipStorer.Compression.Deflate, entryName, elementStream, DateTime.Now, string.Empty);
        }

        /// <summary>
        /// Has nothing to do, because each part is written to the storer as it is added.
        /// </summary>
        public void Flush() {
        }

        /// <summary>
        /// Uses m_zipStorer without a null check.
        /// </summary>
        public void Close() {
            m_zipStorer.Close();
            m_zipStorer = null;
        }
        #endregion
    }
}
