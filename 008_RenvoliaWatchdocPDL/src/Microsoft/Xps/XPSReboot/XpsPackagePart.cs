/*
 * Represents one named part of an XPS package, assembled from pieces sorted by index. Pieces are
 * registered while the package loads, adding to the part's size. Content is read by copying each
 * piece in index order into a pooled buffer, and text content is decoded after detecting a
 * byte-order mark. Static helpers split package entry names into part name and piece index.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Text;

using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[System.Diagnostics.DebuggerDisplay("XpsPackagePart[Name={Name} / Package={Package.Id}]")]
	public sealed class XpsPackagePart
	{
		private bool m_isDisposed;
		private readonly string m_name;
		private readonly XpsPackage m_xpsPackage;
		/// <summary>
		/// Sum of the registered piece sizes; sets the length of the segment LoadContent returns.
		/// </summary>
		private uint m_size;

		private readonly SortedList<int, XpsPackagePartPiece> m_pieces = new SortedList<int, XpsPackagePartPiece>();

		public XpsPackagePart(string name, XpsPackage xpsPackage)
		{
			m_name = name;
			m_xpsPackage = xpsPackage;
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public XpsPackage Package
		{
			get
			{
				return m_xpsPackage;
			}
		}

		public uint Size
		{
			get
			{
				return m_size;
			}
		}

		public void RegisterPiece(XpsPackagePartPiece xpsPackagePartPiece)
		{
			// SortedList keeps pieces in index order; a duplicate index throws ArgumentException.
			m_pieces.Add(xpsPackagePartPiece.Index, xpsPackagePartPiece);

			m_size += xpsPackagePartPiece.Size;
		}

		public Stream GetStream()
		{
			var content = GetContent();

			return new MemoryStreamFromByteBufferSegment(content, true);
		}

		public ByteBufferSegment GetContent()
		{
			return LoadContent();
		}

		/// <summary>
		/// Each call reads all pieces again into a buffer taken from XpsBufferManager. Example:
		/// pieces of 10 and 6 bytes fill offsets 0–9 and 10–15 of a 16-byte segment.
		/// </summary>
		private ByteBufferSegment LoadContent()
		{
			var bytes = XpsBufferManager.Take(m_size);

			IList<XpsPackagePartPiece> pieces = m_pieces.Values;
			int count = pieces.Count;
			var totalCount = 0;

			for (var i = 0; i < count; ++i)
			{
				XpsPackagePartPiece piece = pieces[i];
				var content = piece.GetContent();
				Buffer.BlockCopy(content.Array, 0, bytes.Bytes, totalCount, content.Count);
				totalCount += content.Count;
			}

			return new ByteBufferSegment(bytes, 0, Convert.ToInt32(m_size));
		}

		public CharBufferSegment GetCharContent()
		{
			return LoadCharContent();
		}

		private CharBufferSegment LoadCharContent()
		{
			var bytes = LoadContent();

			int startIndex;
			// The detected byte-order mark is skipped; for a UTF-8 mark, decoding starts at offset
			// 3.
			Encoding encoding = GuessEncoding(bytes.Array, out startIndex);

			int count = encoding.GetMaxCharCount(bytes.Count - bytes.Offset);
			CharBuffer chars = XpsBufferManager.TakeCharBuffer(count);

			int actualCount = encoding.GetChars(bytes.Array, bytes.Offset + startIndex, bytes.Count - startIndex, chars.Chars, 0);

			return new CharBufferSegment(chars, 0, actualCount);
		}

		/// <summary>
		/// The UTF-32 little-endian mark FF FE 00 00 is tested before the UTF-16 mark FF FE, which
		/// is its prefix. Each mark is accepted only when the array is longer than it. With no mark
		/// matched, UTF-8 from offset 0 is used.
		/// </summary>
		private static Encoding GuessEncoding(byte[] content, out int startIndex)
		{
			//
			// Note: UTF32 => UTF32 with Little Endian, test it first
			//

			if (content.Length > 4 && content[0] == 0xFF && content[1] == 0xFE && content[2] == 0x00 && content[3] == 0x00)
			{
				startIndex = 4;
				return Encoding.UTF32;
			}

			if (content.Length > 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
			{
				startIndex = 3;
				return Encoding.UTF8;
			}

			if (content.Length > 2)
			{
				if (content[0] == 0xFF && content[1] == 0xFE)
				{
					startIndex = 2;
					return Encoding.Unicode;
				}

				if (content[0] == 0xFE && content[1] == 0xFF)
				{
					startIndex = 2;
					return Encoding.BigEndianUnicode;
				}
			}

			startIndex = 0;
			return Encoding.UTF8;
		}

		/// <summary>
		/// Example: "Fixed/a.fpage/[2].piece" gives part name "Fixed/a.fpage", piece "[2].piece"
		/// and index 2. A name without the ".piece" extension returns false with index -1. A
		/// ".piece" name without a numeric bracketed index returns false with index 0.
		/// </summary>
		public static bool TryParsePartPiece(string input, out string partName, out string partPieceName, out int pieceIndex)
		{
			string extension = Path.GetExtension(input);
			if (!string.Equals(extension, ".piece", StringComparison.InvariantCultureIgnoreCase))
			{
				pieceIndex = -1;
				partName = null;
				partPieceName = null;
				return false;
			}

			ExtractDirectoryAndFilename(input, out partName, out partPieceName);
			return TryExtractIndex(partPieceName, out pieceIndex);
		}

		/// <summary>
		/// Splits at the last '/' only; a name without '/' gets an empty directory.
		/// </summary>
		public static void ExtractDirectoryAndFilename(string fullFilename, out string directory, out string filename)
		{
			int index = fullFilename.LastIndexOf('/');
			if (index > -1)
			{
				directory = fullFilename.Substring(0, index);
				filename = fullFilename.Substring(index + 1);
			}
			else
			{
				directory = string.Empty;
				filename = fullFilename;
			}
		}

		/// <summary>
		/// Parses the text between the first '[' and the first ']' of the file name as the index.
		/// </summary>
		private static bool TryExtractIndex(string name, out int index)
		{
			string filename = Path.GetFileName(name);
			int startIndex = filename.IndexOf('[');
			int endIndex = filename.IndexOf(']');

			if (startIndex > -1 && endIndex > -1)
			{
				string indexLiteral = filename.Substring(startIndex + 1, endIndex - startIndex - 1);
				if (int.TryParse(indexLiteral, out index))
				{
					return true;
				}
			}

			index = 0;
			return false;
		}
	}
}
