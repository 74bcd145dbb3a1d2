/*
 * Holds a sequence addressed by a 64-bit index as an array of chunks of 2^20 elements each, every
 * chunk full except possibly the last, which is sized to the remainder. The indexer splits an
 * index into a chunk number (high bits) and an offset (low bits); CopyTo and the enumerators walk
 * the chunks in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Collections
{
	[DebuggerDisplay("Length={m_length}, Chunks={m_chunks.Length}")]
	public sealed class BigArray<T> : IEnumerable<T>
	{

		private const int CHUNK_SHIFT = 20;
		private const int CHUNK_SIZE = (1 << CHUNK_SHIFT);
		private const int CHUNK_MASK = CHUNK_SIZE - 1;

		private readonly T[][] m_chunks;
		private readonly UInt64 m_length;

		public BigArray(UInt64 size)
		{
			// For size 2,500,000: two full chunks cover 2,097,152 items, so a third chunk of
			// 402,848 is added; an exact multiple keeps a full-size last chunk.
			var lastChunk = size >> CHUNK_SHIFT;
			var lastSize = size & CHUNK_MASK;
			if (lastSize == 0) lastSize = CHUNK_SIZE;
			else ++lastChunk;

			var chunks = new T[lastChunk][];
			for (ulong i = 0; i < lastChunk - 1; i++)
			{
				chunks[i] = new T[CHUNK_SIZE];
			}
			chunks[lastChunk - 1] = new T[lastSize];

			m_chunks = chunks;
			m_length = size;
		}

		public UInt64 Length { get { return m_length; } }

		public T this[UInt64 index]
		{
			get { return m_chunks[index >> CHUNK_SHIFT][index & CHUNK_MASK]; }
			set { m_chunks[index >> CHUNK_SHIFT][index & CHUNK_MASK] = value; }
		}

		public void CopyTo(T[] destination, int index, int count)
		{
			Contract.DoesNotOverflow(destination, index, count);

			if ((ulong)(index + count) > m_length) throw new ArgumentOutOfRangeException("count", count, "The source array is too small to fill the destination array");

			int chunk = index >> CHUNK_SHIFT;
			int offset = index & CHUNK_MASK;
			T[] src = m_chunks[chunk];
			while (true)
			{
				// Each pass copies at most the rest of the current chunk, then continues at offset
				// 0 of the next one.
				int n = Math.Min(src.Length - offset, count);
				Array.Copy(src, offset, destination, index, n);

				count -= n;
				if (count == 0) break;
				index += n;
				++chunk;
				offset = 0;
				src = m_chunks[chunk];
			}
		}

		public IEnumerable<IEnumerable<T>> SelectMany()
		{
			for (int i = 0; i < m_chunks.Length; i++)
			{
				yield return m_chunks[i];
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			int chunk = 0;
			while (chunk < m_chunks.Length)
			{
				var data = m_chunks[chunk];
				for (int offset = 0; offset < data.Length; offset++)
				{
					yield return data[offset];
				}
				++chunk;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

	}

}
