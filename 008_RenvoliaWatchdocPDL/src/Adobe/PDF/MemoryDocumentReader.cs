/*
 * Serves byte windows as slices of a buffer already in memory, so the document is a single
 * segment.
 */
using System;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Document held in memory, such as the decoded content of a stream</summary>
	public sealed class MemoryDocumentReader : IDocumentReader
	{
		private readonly ReadOnlyMemory<byte> m_content;

		public MemoryDocumentReader(ReadOnlyMemory<byte> content)
		{
			m_content = content;
		}

		public long Length => m_content.Length;

		public bool IsSingleSegment => true;

		/// <summary>
		/// Without exactly, the whole rest from offset comes back, shorter or longer than size:
		/// with 10 bytes, offset 6 and size 8 gives 4 bytes, while exactly throws instead.
		/// </summary>
		public ReadOnlyMemory<byte> GetWindow(long offset, int size, bool exactly)
		{
			if (offset < 0 || offset > m_content.Length) throw new FormatException("Not enough bytes in the document");
			var window = m_content.Slice((int)offset);
			if (window.Length < size)
			{
				if (exactly) throw new FormatException("Not enough bytes in the document");
				return window;
			}
			return exactly ? window.Slice(0, size) : window;
		}
	}
}
