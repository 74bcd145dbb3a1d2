/*
 * Serves reads and searches over a file whose original content is split into chunks listed in a
 * SecureFileTracker's offset table. Each chunk is loaded on demand through a caller-supplied read
 * delegate and then cached. FindChunks maps a byte range to a first and last chunk plus positions
 * inside them, and the read and search overrides walk those chunks, trimming the first and the
 * last. The pattern searches carry partial matches across chunk boundaries.
 */
using System;
using System.IO;
using Renvolia.Crypto;
using Renvolia.Memory;

namespace Renvolia.Spooling.FileAccess
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.HAL.FileAccess;
	using Renvolia.IO;

	public class SecuredEditableFile : NoWriteEditableFile
	{
		private SecureFileTracker m_fileTracker;
		/// <summary>
		/// Called as m_read(tracker, offset, length) to load one chunk's bytes from the original
		/// file.
		/// </summary>
		private readonly Func<SecureFileTracker, long, long, Slice> m_read;
		/// <summary>
		/// Per-chunk cache indexed by chunk number, holding the loaded bytes and the chunk's start
		/// offset; an entry stays null until it is first loaded under m_readLock.
		/// </summary>
		private readonly (Slice Content, long Offset)?[] m_originalFileParts;

		public override NoWriteEditableFileType Type => NoWriteEditableFileType.SecuredEditable;

		private object m_readLock = new object();

		public SecuredEditableFile(SecureFileTracker tracker, Func<SecureFileTracker, long, long, Slice> read)
		{
			Contract.NotNull(tracker, nameof(tracker));
			Contract.NotNull(read, nameof(read));

			Length = tracker.Header.TotalLength;
			m_fileTracker = tracker;
			m_read = read;
			m_indexes = new[] { 0L };
			// A new file starts as one part spanning the whole length, with Data null and
			// DataOffset 0.
			m_parts = new[]
			{
				new FilePart
				{
					Begin = 0L,
					Length = Length,
					Data = null,
					DataLength = Length,
					DataOffset = 0L,
				}
			};

			m_originalFileParts = new (Slice, long)?[tracker.Header.ChunkCount];
		}

		public SecuredEditableFile(SerializableNWE serializable, SecureFileTracker tracker, Func<SecureFileTracker, long, long, Slice> read)
		{
			Contract.NotNull(tracker, nameof(tracker));
			Contract.NotNull(read, nameof(read));

			m_fileTracker = tracker;
			m_read = read;
			long len = 0;
			m_indexes = new long[serializable.Parts.Count];
			m_parts = new FilePart[serializable.Parts.Count];
			int i = 0;
			foreach (var part in serializable.Parts)
			{
				len += part.Length;
				m_indexes[i] = part.Begin;
				m_parts[i] = part;
				i++;
			}

			// The length is the sum of the restored parts' lengths, and m_indexes holds each
			// part's Begin.
			Length = len;
			m_originalFileParts = new (Slice, long)?[tracker.Header.ChunkCount];
		}

		protected override unsafe void ReadFromOriginalFile(byte* buffer, long from, int length)
		{
			var (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk) = FindChunks(from, length);

			// end bounds every copy, and CopyToUnsafe returns the advanced write pointer that the
			// next chunk continues from.
			var end = buffer + length;
			for (int i = chunkBegin; i < chunkEnd + 1; i++)
			{
				var content = this.GetChunkContent(i).Content;

				// Only the first chunk's head and the last chunk's tail are trimmed, and both
				// trims apply when the range lies in one chunk.
				if (i == chunkBegin && i == chunkEnd)
				{
					content = content.Substring(positionInChunk, length);
				}
				else if (i == chunkBegin)
				{
					content = content.Substring(positionInChunk);
				}
				else if (i == chunkEnd)
				{
					content = content.Substring(0, lastPositionInChunk);
				}

				buffer = content.CopyToUnsafe(buffer, end);
			}
		}

		/// <summary>
		/// Walks the offset table, summing each chunk's original length. For chunks of 100, 100 and
		/// 100 bytes with from 150 and length 100, offset 150 is position 50 of chunk 1, and the
		/// end 250 is position 50 of chunk 2, giving (1, 50, 2, 50).
		/// </summary>
		private (int ChunkBegin, int PositionInChunk, int ChunkEnd, int LastPositionInChunk) FindChunks(long from, int length)
		{
			long to = from + length;
			int chunkBegin = -1;
			int positionInChunk = -1;
			int chunkEnd = -1;
			int lastPositionInChunk = -1;
			long originalFileLength = 0;
			int chunk = 0;

			foreach (var (_, _, originalPartLength, _) in m_fileTracker.OffsetTable.Offsets)
			{
				var limit = originalFileLength + originalPartLength;
				if (from >= originalFileLength && from < limit)
				{
					chunkBegin = chunk;
					positionInChunk = (int) (from - originalFileLength);
				}

				// Checked in the same pass as the start, so a one-chunk range resolves at once. An
				// end exactly on a boundary, such as 200, belongs to the earlier chunk at position
				// 100.
				if (to <= limit && to > originalFileLength)
				{
					chunkEnd = chunk;
					lastPositionInChunk = (int) (to - originalFileLength);
					break;
				}

				originalFileLength = limit;
				chunk++;
			}

			if (chunkEnd < 0 && lastPositionInChunk < 0)
			{
				chunkEnd = chunk - 1;
				lastPositionInChunk = (int) originalFileLength;
			}

			// A start outside every chunk, at or past the summed length, throws.
			if (chunkBegin < 0 && positionInChunk < 0)
			{
				throw new InvalidOperationException($"Cannot read from offset {from} in file file size is {originalFileLength}");
			}

			return (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk);
		}

		private (Slice Content, long Offset) GetChunkContent(int chunkPos)
		{
			lock(m_readLock)
			{
				if (m_originalFileParts[chunkPos] is {} res) return res;

				long originalFileOffset = 0;
				// A chunk's start offset is the sum of the original lengths of all chunks before
				// it.
				for (int i = 0; i < chunkPos; i++)
				{
					var originalPart = m_fileTracker.OffsetTable.Offsets[i];
					originalFileOffset += originalPart.Item3;
				}

				var content = m_read(m_fileTracker, originalFileOffset, m_fileTracker.OffsetTable.Offsets[chunkPos].Item3);
				m_originalFileParts[chunkPos] = (content, originalFileOffset);
				return (content, originalFileOffset);
			}
		}

		protected override long SearchInOriginalFile(byte pattern, long fromIndex, long toIndex)
		{
			// this will return the first occurence of a byte inside the file.
			var countToRead = (int) (toIndex - fromIndex);
			var (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk) = FindChunks(fromIndex, countToRead);

			// countRead starts at fromIndex and grows by each trimmed chunk's length, so a slice
			// index plus countRead is a file position. In the example above, a hit at index 10 of
			// chunk 1 returns 160.
			long countRead = fromIndex;
			for (int i = chunkBegin; i < chunkEnd + 1; i++)
			{
				var content = this.GetChunkContent(i).Content;

				if (i == chunkBegin && i == chunkEnd)
				{
					content = content.Substring(positionInChunk, countToRead);
				}
				else if (i == chunkBegin)
				{
					content = content.Substring(positionInChunk, content.Count - positionInChunk);
				}
				else if (i == chunkEnd)
				{
					content = content.Substring(0, lastPositionInChunk);
				}

				var indexOf = content.IndexOf(pattern);
				if (indexOf >= 0)
				{
					return indexOf + countRead;
				}

				countRead += content.Count;
			}

			return -1;
		}

		protected override unsafe long ReverseSearchInOriginalFile(byte pattern, long fromIndex, long toIndex)
		{
			var countToRead = (int) (toIndex - fromIndex);
			var (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk) = FindChunks(fromIndex, countToRead);

			for (int i = chunkEnd; i > chunkBegin - 1; i--)
			{
				// offset is the chunk's file start, moved past the trimmed head for the first
				// chunk so that pointer differences become file positions.
				var (content, offset) = GetChunkContent(i);
				if (i == chunkBegin && i == chunkEnd)
				{
					content = content.Substring(positionInChunk, countToRead);
					offset += positionInChunk;
				}
				else if (i == chunkBegin)
				{
					content = content.Substring(positionInChunk, content.Count - positionInChunk);
					offset += positionInChunk;
				}
				else if (i == chunkEnd)
				{
					content = content.Substring(0, lastPositionInChunk);
				}

				fixed (byte* tmp = &content.DangerousGetPinnableReference())
				{
					int countRead = content.Count;
					// Scanning backward from the last byte, and visiting chunks from the end,
					// makes the first hit the last occurrence.
					byte* buffer = tmp + countRead - 1; // we must consider only really read bytes!
					while (countRead-- > 0)
					{
						if (*buffer == pattern)
						{
							return checked((int) (buffer - tmp) + offset);
						}
						buffer--;
					}
				}
			}

			return -1;
		}

		protected override unsafe long SearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex)
		{
			// this will return the first occurence of the pattern inside the file.
			var countToRead = (int) (toIndex - fromIndex);
			var (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk) = FindChunks(fromIndex, countToRead);
			long countRead = fromIndex;
			int byteFound = -1;
			for (int i = chunkBegin; i < chunkEnd + 1; i++)
			{
				var content = this.GetChunkContent(i).Content;

				if (i == chunkBegin && i == chunkEnd)
				{
					content = content.Substring(positionInChunk, countToRead);
				}
				else if (i == chunkBegin)
				{
					content = content.Substring(positionInChunk);
				}
				else if (i == chunkEnd)
				{
					content = content.Substring(0, lastPositionInChunk);
				}

				// overlap with previous buffer
				if (byteFound >= 0)
				{
					// Start comparing the pattern with buffer's content.
					int j;
					// The previous chunk ended with the first byteFound bytes of the pattern, so
					// the rest must open this chunk. For pattern ABCD, a chunk ending in AB and
					// the next starting with CD returns countRead - 2.
					for (j = byteFound; j < pattern.Length && j - byteFound < content.Count; j++)
					{
						// If pattern doesn't match, break the loop.
						if (content[j - byteFound] != pattern.PPattern[j])
							break;
					}

					// If pattern matched at position <pos>, return <pos>
					if (j == pattern.Length)
						return countRead - byteFound;

					byteFound = -1;
				}

				fixed (byte* tmp = &content.DangerousGetPinnableReference())
				{
					// A non-negative result is an index inside this chunk, turned into a file
					// position with countRead.
					long indexOf = BinarySearcher.Search(pattern, tmp, content.Count);
					if (indexOf >= 0)
					{
						return indexOf + countRead;
					}
				}

				// we only search first bytes of pattern in any chunk except last
				if (chunkBegin != chunkEnd && i <= chunkEnd - 1)
				{
					// Full matches were already searched, so only the last pattern.Length - 1
					// bytes can start a match running past the chunk end; the start is clamped to
					// 0.
					int baseOverlapSearch = Math.Max(content.Count - pattern.Length + 1, 0);
					while (baseOverlapSearch < content.Count)
					{
						var patternFirstByteIndex = content.IndexOf(pattern.PPattern[0], baseOverlapSearch);
						if (patternFirstByteIndex < 0)
							break;

						// Start comparing the pattern with buffer's content.
						int j;
						for (j = patternFirstByteIndex; j < content.Count; j++)
						{
							// If pattern doesn't match, break the loop.
							if (pattern.PPattern[j - patternFirstByteIndex] != content[j])
								break;
						}

						// If pattern matched at position <pos>, return <pos>
						if (j == content.Count)
						{
							// The chunk's tail matched the pattern's head, so the count of matched
							// bytes is carried into the next chunk.
							byteFound = j - patternFirstByteIndex;
							break;
						}

						baseOverlapSearch = patternFirstByteIndex + 1;
					}
				}

				countRead += content.Count;
			}

			return -1;
		}

		protected override unsafe long ReverseSearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex)
		{
			// this will return the last occurence of the pattern inside the file.
			var countToRead = (int) (toIndex - fromIndex);
			var (chunkBegin, positionInChunk, chunkEnd, lastPositionInChunk) = FindChunks(fromIndex, countToRead);

			int lastByteFound = -1;
			for (int i = chunkEnd; i > chunkBegin - 1; i--)
			{
				var (content, offset) = GetChunkContent(i);
				if (i == chunkBegin && i == chunkEnd)
				{
					content = content.Substring(positionInChunk, countToRead);
					offset += positionInChunk;
				}
				else if (i == chunkBegin)
				{
					content = content.Substring(positionInChunk);
					offset += positionInChunk;
				}
				else if (i == chunkEnd)
				{
					content = content.Substring(0, lastPositionInChunk);
				}

				// The later chunk began with the pattern's tail, so this chunk must end with the
				// lastByteFound head bytes, and the match starts that many bytes before this
				// chunk's end.
				if (lastByteFound > -1)
				{
					if (content.EndsWith(pattern.SPattern.Substring(0, lastByteFound)))
					{
						return offset + content.Count - lastByteFound;
					}
					lastByteFound = -1;
				}

				fixed (byte* tmp = &content.DangerousGetPinnableReference())
				{
					long indexOf = BinarySearcher.ReverseSearch(pattern, tmp, content.Count);
					if (indexOf >= 0)
					{
						return indexOf + offset;
					}
				}

				// we only search first bytes of pattern in chunk before any chunk
				if (chunkBegin != chunkEnd && i >= chunkBegin)
				{
					var patternSlice = pattern.SPattern;
					// Starting at j = 1 tries the longest proper suffix first, and j becomes the
					// count of head bytes still needed; pattern ABCD with a chunk starting CD
					// gives 2.
					for (var j = 1; j < patternSlice.Count; j++)
					{
						if (content.StartsWith(patternSlice.Substring(j)))
						{
							lastByteFound = j;
							break;
						}
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// The field is cleared before disposing, so a second Dispose does nothing.
		/// </summary>
		public override void Dispose()
		{
			var tracker = m_fileTracker;
			if (tracker != null)
			{
				m_fileTracker = null;
				tracker.Dispose();
			}
		}
	}
}
