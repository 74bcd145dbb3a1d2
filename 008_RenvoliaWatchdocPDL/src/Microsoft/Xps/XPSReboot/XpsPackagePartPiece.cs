/*
 * Represents one zip entry of a package part by entry name and piece index, holding no data
 * itself. Size, stream and content are fetched from the shared content reader-writer on each call.
 */
using System.IO;

using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[System.Diagnostics.DebuggerDisplay("XpsPackagePartPiece[Name={Name} / Index={Index} / Size={Size}]")]
	public sealed class XpsPackagePartPiece
	{
		private readonly string m_name;
		private readonly int m_index;
		private readonly IXpsPackageContentReaderWriter m_xpsPackageContentReaderWriter;

		public XpsPackagePartPiece(string name, int index, IXpsPackageContentReaderWriter xpsPackageContentReaderWriter)
		{
			m_name = name;
			m_index = index;
			m_xpsPackageContentReaderWriter = xpsPackageContentReaderWriter;
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public int Index
		{
			get
			{
				return m_index;
			}
		}

		/// <summary>
		/// Queried on every read; XpsPackagePart adds it to the part size once, when the piece is
		/// registered.
		/// </summary>
		public uint Size
		{
			get
			{
				return m_xpsPackageContentReaderWriter.GetPackagePartPieceSize(m_name);
			}
		}

		public Stream GetStream()
		{
			return m_xpsPackageContentReaderWriter.GetPackagePartPieceStream(m_name);
		}

		public ByteBufferSegment GetContent()
		{
			return m_xpsPackageContentReaderWriter.GetPackagePartPieceContent(m_name);
		}
	}
}
