/*
 * Builds package objects over a zip backend chosen by the configured zip mode: 1 selects the
 * SharpZipLib reader-writer and any other value selects the ZipStorer one. Open reads an existing
 * stream. Create with a directory zips it to a file and reopens that file for reading, and Create
 * with a stream returns a writer.
 */
using System.IO;
using Renvolia.Configuration;
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public static class XpsPackageFactory
	{
		private static int ZipMode
		{
			get
			{
				return Config.GetInt("languages/languages-config/xps/zip-mode", 0);
			}
		}

		public static XpsPackage Open(JobDocument jobDocument, Stream stream)
		{
			return Open(jobDocument, stream, ZipMode);
		}

		public static XpsPackage Open(JobDocument jobDocument, Stream stream, int zipMode)
		{
			IXpsPackageContentReaderWriter xpsPackageContentReaderWriter;

			switch (zipMode)
			{
				case 1:										
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithSharpZipLib();
					break;

				default:
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithZipStorer();
					break;
			}

			// The backend gets its input stream before the package is built, since the package
			// lists and reads its parts through this backend.
			xpsPackageContentReaderWriter.UseInputStream(stream);

			return new XpsPackage(jobDocument, xpsPackageContentReaderWriter);
		}

		public static XpsPackage Create(JobDocument jobDocument, DirectoryInfo fromDirectory, FileInfo toFile)
		{
			return Create(jobDocument, fromDirectory, toFile, ZipMode);
		}

		public static XpsPackage Create(JobDocument jobDocument, DirectoryInfo fromDirectory, FileInfo toFile, int zipMode)
		{
			IXpsPackageContentReaderWriter xpsPackageContentReaderWriter;

			switch (zipMode)
			{
				case 1:				
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithSharpZipLib();
					break;

				default:
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithZipStorer();
					break;
			}

			// The directory is zipped first and the resulting file is then opened as the new
			// package's input, so the returned package reflects the files as they were zipped.
			xpsPackageContentReaderWriter.Zip(fromDirectory, toFile);

			var stream = new BufferedBinaryStream(toFile.FullName);
			xpsPackageContentReaderWriter.UseInputStream(stream);
				
			return new XpsPackage(jobDocument, xpsPackageContentReaderWriter);
		}

		public static XpsPackageWriter Create(Stream stream)
		{
			return Create(stream, ZipMode);
		}

		public static XpsPackageWriter Create(Stream stream, int zipMode)
		{
			IXpsPackageContentReaderWriter xpsPackageContentReaderWriter;

			switch (zipMode)
			{
				case 1:
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithSharpZipLib();
					break;

				default:
					xpsPackageContentReaderWriter = new XpsPackageContentReaderWriterWithZipStorer();
					break;
			}

			xpsPackageContentReaderWriter.UseOutputStream(stream);

			return new XpsPackageWriter(xpsPackageContentReaderWriter);
		}
	}
}
