// Stand-in for ZipStorer, the one-file zip library that no package registry here serves. Only what
// XpsPackageContentReaderWriterWithZipStorer calls, handed on to System.IO.Compression's ZipArchive,
// which does the reading and writing of the archive.

namespace System.IO.Compression
{
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>Reads or writes one zip archive</summary>
	public sealed class ZipStorer : IDisposable
	{
		/// <summary>Compression of an entry</summary>
		public enum Compression : ushort
		{
			Store = 0,
			Deflate = 8,
		}

		/// <summary>One entry of the central directory</summary>
		public struct ZipFileEntry
		{
			public string FilenameInZip;
			public uint FileSize;
			internal ZipArchiveEntry Entry;
		}

		private ZipArchive m_archive;
		private Stream m_ownedStream;

		public static ZipStorer Open(Stream stream, FileAccess access)
		{
			return new ZipStorer { m_archive = new ZipArchive(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update, leaveOpen: true) };
		}

		public static ZipStorer Create(Stream stream, string comment)
		{
			return new ZipStorer { m_archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true) };
		}

		public static ZipStorer Create(string filename, string comment)
		{
			var file = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
			return new ZipStorer { m_ownedStream = file, m_archive = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true) };
		}

		public List<ZipFileEntry> ReadCentralDir()
		{
			return m_archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName, FileSize = (uint)e.Length, Entry = e }).ToList();
		}

		public bool ExtractFile(ZipFileEntry entry, string filename)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(filename));
			using (var output = File.Create(filename))
			{
				return ExtractFile(entry, output);
			}
		}

		public bool ExtractFile(ZipFileEntry entry, Stream stream)
		{
			using (var input = entry.Entry.Open())
			{
				input.CopyTo(stream);
			}
			return true;
		}

		public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
		{
			using (var input = File.OpenRead(pathname))
			{
				AddStream(method, filenameInZip, input, File.GetLastWriteTime(pathname), comment);
			}
		}

		public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment)
		{
			var entry = m_archive.CreateEntry(filenameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
			entry.LastWriteTime = modTime;
			using (var output = entry.Open())
			{
				source.CopyTo(output);
			}
		}

		/// <summary>Writes the central directory of an archive being created</summary>
		public void Close()
		{
			m_archive?.Dispose();
			m_archive = null;
			m_ownedStream?.Dispose();
			m_ownedStream = null;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
