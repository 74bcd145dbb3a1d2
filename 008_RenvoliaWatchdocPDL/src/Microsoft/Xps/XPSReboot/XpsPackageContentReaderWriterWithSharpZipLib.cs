/*
 * Reads and writes ZIP-based XPS packages through SharpZipLib's ZipFile. The caller first picks a
 * stream with UseInputStream or UseOutputStream. For reading, EnumerateContents fills the
 * name-to-entry map that the size, stream and content lookups depend on. For writing, Add commits
 * each part as it arrives. Unzip reopens the saved input stream separately to extract to disk, and
 * Zip builds a new archive file from a directory without touching the current ZipFile. Part bytes
 * are copied into buffers taken from XpsBufferManager.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Renvolia.Collections;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    public sealed class XpsPackageContentReaderWriterWithSharpZipLib : IXpsPackageContentReaderWriter {
        private bool m_isDisposed;

        /// <summary>
        /// Filled only while EnumerateContents is iterated. Lookups made before enumeration get 0,
        /// null or an empty segment.
        /// </summary>
        private readonly Dictionary<string, ZipEntry> m_zipEntryByPackagePartPieceName = new Dictionary<string, ZipEntry>();

        /// <summary>
        /// Kept so that Unzip can open the input archive a second time. Only UseInputStream sets
        /// it.
        /// </summary>
        private Stream m_stream;
        private ZipFile m_zipFile;

        #region Dispose

        public void Dispose() {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated Dispose calls do nothing. The zip file is closed only on the
        /// disposing path.
        /// </summary>
        private void Dispose(bool disposing) {
            if (m_isDisposed)
                return;

            if (disposing) {
                if (m_zipFile != null) {
                    m_zipFile.Close();
                    m_zipFile = null;
                }
            }

            m_isDisposed = true;
        }

        #endregion


        #region IXpsPackageContentStreamer Members

        /// <summary>
        /// The cached entries belong to the previous archive, so they are dropped together with it.
        /// </summary>
        public void UseInputStream(Stream stream) {
            if (m_zipFile != null) {
                m_zipFile.Close();
                m_zipFile = null;
                m_zipEntryByPackagePartPieceName.Clear();
            }

            m_stream = stream;
            m_zipFile = new ZipFile(m_stream);
        }

        public void UseOutputStream(Stream stream) {
            if (m_zipFile != null) {
                m_zipFile.Close();
                m_zipFile = null;
                m_zipEntryByPackagePartPieceName.Clear();
            }

            m_zipFile = ZipFile.Create(stream);
        }

        /// <summary>
        /// The method is lazy, so entries are registered only as far as the caller iterates. A
        /// repeated name replaces the earlier entry in the map.
        /// </summary>
        public IEnumerable<string> EnumerateContents() {
            foreach (ZipEntry zipEntry in m_zipFile) {
                string packagePartPieceName = zipEntry.Name;
                m_zipEntryByPackagePartPieceName[packagePartPieceName] = zipEntry;

                yield return packagePartPieceName;
            }
        }

        public void Unzip(DirectoryInfo toDirectory) {
            if (!toDirectory.Exists) {
                toDirectory.Create();
                toDirectory.Refresh();
            }

            // This is a separate ZipFile with IsStreamOwner false, so disposing it leaves m_stream
            // open for the main ZipFile.
            using (var zipFile = new ZipFile(m_stream) { IsStreamOwner = false }) {
                foreach (ZipEntry zipEntry in zipFile) {
                    // Directory entries are skipped, and their folders are created from file paths
                    // instead.
                    if (zipEntry.IsFile) {
                        var packagePartPieceName = XpsPackage.ToRelativePartName(zipEntry.Name);

                        var fileName = Path.Combine(toDirectory.FullName, packagePartPieceName);
                        // Entries whose path resolves outside the target are skipped without any
                        // error.
                        if (!IsWithinDirectory(toDirectory, fileName))
                            continue;

                        var directoryName = Path.GetDirectoryName(fileName);
                        if (directoryName.Length > 0 && !Directory.Exists(directoryName))
                            Directory.CreateDirectory(directoryName);

                        using (var output = File.Create(fileName)) {
                            using (var input = zipFile.GetInputStream(zipEntry)) {
                                input.CopyTo(output);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares absolute paths after adding a trailing separator to the base. For example, with
        /// base C:\out, "C:\out\..\x" resolves to C:\x and is rejected. "C:\outside\a" is also
        /// rejected, because it does not start with "C:\out\". The comparison ignores case.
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
            // Skips the folder path and its separator. For example, "C:\pkg" (length 6) gives an
            // offset of 7, so "C:\pkg\Documents\1.fdoc" becomes "Documents\1.fdoc".
            var indexOffset = sourceFolderName.Length + (sourceFolderName.EndsWith("\\") ? 0 : 1);

            var fileInfoQueue = new Queue<FileInfo>();
            int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];

            foreach (var fileInfo in fromDirectory.EnumerateFiles("*", SearchOption.AllDirectories))
                fileInfoQueue.Enqueue(fileInfo);

            using (var destinationStream = File.Create(toFile.FullName, bufferSize, FileOptions.WriteThrough)) {
                using (var zipOutputStream = new ZipOutputStream(destinationStream, bufferSize)) {
                    // Deflate level 5 on SharpZipLib's 0–9 scale.
                    zipOutputStream.SetLevel(5);

                    while (fileInfoQueue.Count > 0) {
                        var fileInfo = fileInfoQueue.Dequeue();

                        var packagePartPieceName = fileInfo.FullName.Substring(indexOffset);
                        // CleanName normalises the relative path into ZIP entry form.
                        packagePartPieceName = ZipEntry.CleanName(packagePartPieceName);

                        var zipEntry = new ZipEntry(packagePartPieceName) {
                            DateTime = fileInfo.LastWriteTime,
                            Size = fileInfo.Length
                        };
                        zipOutputStream.PutNextEntry(zipEntry);

                        using (var sourceStream = File.OpenRead(fileInfo.FullName))
                            StreamUtils.Copy(sourceStream, zipOutputStream, buffer);

                        zipOutputStream.CloseEntry();
                    }
                    // Owning the stream makes Close also close destinationStream, so all written
                    // data is released before the using blocks end.
                    zipOutputStream.IsStreamOwner = true;
                    zipOutputStream.Close();
                }
            }
        }

        /// <summary>
        /// Convert.ToUInt32 throws OverflowException when the entry size is negative or larger than
        /// uint.MaxValue.
        /// </summary>
        public uint GetPackagePartPieceSize(string packagePartPieceName) {
            ZipEntry zipEntry;
            if (m_zipEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipEntry)) {
                return Convert.ToUInt32(zipEntry.Size);
            }

            return default(uint);
        }

        /// <summary>
        /// The MemoryStream cannot grow past the pooled buffer, so data longer than the buffer
        /// makes the copy throw. The read position after copying gives the real length, because the
        /// pooled buffer may be larger.
        /// </summary>
        public Stream GetPackagePartPieceStream(string packagePartPieceName) {
            ZipEntry zipEntry;
            if (m_zipEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipEntry)) {
                var byteBuffer = XpsBufferManager.Take(zipEntry.Size);
                long length = 0;

                using (var stream = new MemoryStream(byteBuffer.Bytes, true)) {
                    using (var inputStream = m_zipFile.GetInputStream(zipEntry)) {
                        inputStream.CopyTo(stream);
                        length = stream.Position;
                    }
                }

                var byteBufferSegment = new ByteBufferSegment(byteBuffer, 0, Convert.ToInt32(length));

                return new MemoryStreamFromByteBufferSegment(byteBufferSegment, true, false);
            }

            return null;
        }

        /// <summary>
        /// Same extraction as GetPackagePartPieceStream, but returns the bare segment, or
        /// ByteBufferSegment.Empty for a name not seen during enumeration.
        /// </summary>
        public ByteBufferSegment GetPackagePartPieceContent(string packagePartPieceName) {
            ZipEntry zipEntry;
            if (m_zipEntryByPackagePartPieceName.TryGetValue(packagePartPieceName, out zipEntry)) {
                var byteBuffer = XpsBufferManager.Take(zipEntry.Size);
                long length = 0;

                using (var stream = new MemoryStream(byteBuffer.Bytes, true)) {
                    using (var inputStream = m_zipFile.GetInputStream(zipEntry)) {
                        inputStream.CopyTo(stream);
                        length = stream.Position;
                    }
                }

                return new ByteBufferSegment(byteBuffer, 0, Convert.ToInt32(length));
            }

            return ByteBufferSegment.Empty;
        }

        /// <summary>
        /// Each part is committed in its own update, and a failure aborts that update before
        /// rethrowing. Substring(1) drops the leading '/' of the part name, so "/Documents/1.fdoc"
        /// becomes "Documents/1.fdoc". An empty name throws ArgumentOutOfRangeException.
        /// </summary>
        public void Add(string elementName, Stream elementStream) {
            m_zipFile.BeginUpdate();
            try {
                IStaticDataSource dataSource = new StreamAdapter(elementStream);
                string entryName = elementName.Substring(1);
                entryName = ZipEntry.CleanName(entryName);

                m_zipFile.Add(dataSource, entryName, CompressionMethod.Deflated); // Could possibly give sub-optimal compression for small files (http://msdn.microsoft.com/fr-fr/library/system.io.compression.compressionlevel.aspx)
                m_zipFile.CommitUpdate();
            } catch {
                m_zipFile.AbortUpdate();
                throw;
            }
        }

        /// <summary>
        /// Has nothing to do, because Add commits each part immediately.
        /// </summary>
        public void Flush() {
        }

        /// <summary>
        /// Uses m_zipFile without a null check. The entry map is left as it is.
        /// </summary>
        public void Close() {
            m_zipFile.Close();
            m_zipFile = null;
        }

        /// <summary>
        /// Gives SharpZipLib the caller's stream as it is, so reading starts at that stream's
        /// current position.
        /// </summary>
        class StreamAdapter : IStaticDataSource {
            private readonly Stream m_stream;

            public StreamAdapter(Stream stream) {
                m_stream = stream;
            }

            public Stream GetSource() {
                return m_stream;
            }
        }
        #endregion
    }
}
