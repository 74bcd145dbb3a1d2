/*
 * Contract over the zip entries of an XPS package. A stream is supplied for input or output;
 * entries are listed, sized, opened or read by name, or added, and Flush and Close finish the
 * package. A whole package can also be unzipped to a directory or zipped from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Access to the zip entries of an XPS package, for reading or for writing</summary>
	public interface IXpsPackageContentReaderWriter : IDisposable
	{
		void UseInputStream(Stream stream);
		void UseOutputStream(Stream stream);
		IEnumerable<string> EnumerateContents();
		void Unzip(DirectoryInfo toDirectory);
		void Zip(DirectoryInfo fromDirectory, FileInfo toFile);
		uint GetPackagePartPieceSize(string packagePartPieceName);
		Stream GetPackagePartPieceStream(string packagePartPieceName);
		ByteBufferSegment GetPackagePartPieceContent(string packagePartPieceName);
		void Add(string elementName, Stream elementStream);
		void Flush();
		void Close();
	}
}
