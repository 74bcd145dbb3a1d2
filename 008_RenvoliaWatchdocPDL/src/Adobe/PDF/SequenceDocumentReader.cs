/*
 * Serves byte windows from a ReadOnlySequence. When the segment at the offset already covers the
 * size, its memory is returned directly (the whole segment unless exactly is set). Otherwise the
 * bytes are copied across segments into a new array.
 */
using System;
using System.Buffers;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	public sealed class SequenceDocumentReader : IDocumentReader
	{
		public ReadOnlySequence<byte> Sequence;

		public long Length => this.Sequence.Length;

		public bool IsSingleSegment => this.Sequence.IsSingleSegment;

		public SequenceDocumentReader(ReadOnlySequence<byte> sequence)
		{
			this.Sequence = sequence;
		}

		public ReadOnlyMemory<byte> GetWindow(long offset, int size, bool exactly)
		{
			var pos = this.Sequence.GetPosition(offset);
			if (!this.Sequence.TryGet(ref pos, out var segment, advance: true))
			{
				if (size == 0) return default;
				throw new FormatException("Not enough bytes in the document");
			}

			if (segment.Length >= size)
			{
				return exactly ? segment.Slice(0, size) : segment;
			}

			var buf = new byte[size];
			segment.Span.CopyTo(buf);
			var x = buf.AsSpan(segment.Length);

			while (x.Length > 0)
			{
				if (!this.Sequence.TryGet(ref pos, out segment, advance: true))
				{
					throw new FormatException("Not enough bytes in the document");
				}

				// Copies only the needed prefix of the last segment: for size 10 over segments of
				// 4, 3 and 8 bytes, it copies 4, then 3, then 3 bytes.
				if (segment.Length > x.Length)
				{
					var existing = segment.Slice(0, x.Length);
					existing.Span.CopyTo(x);
					break;
				}

				segment.Span.CopyTo(x);
				x = x.Slice(segment.Length);
			}

			return buf;
		}
	}
}
