namespace Renvolia.Collections
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;

	/// <summary>Base class for representing a slice of a pooled <typeparamref name="T"/>[]</summary>
	/// <typeparam name="T">Type of the buffer items</typeparam>
	/// <typeparam name="TBuffer">Type of buffer class</typeparam>
	[DebuggerDisplay("Offset={Offset}, Count={Count} Size={Buffer.Size}, State={Buffer.State}")]
	public abstract class BufferSegmentBase<T, TBuffer> : IEnumerable<T>
		where TBuffer : BufferBase<T>
	{

		/// <summary>Buffer that is owned by this segment</summary>
		private TBuffer m_buffer;
		/// <summary>Offset of the segment in the underlying buffer</summary>
		private readonly int m_offset;
		/// <summary>Number of items in the segment data</summary>
		private readonly int m_count;

		/// <summary>Init a new BufferSegment for a "virgin" buffer taken from the pool</summary>
		/// <param name="buffer">Buffer from which this segment was taken</param>
		protected BufferSegmentBase(TBuffer buffer)
		{
			// A segment built this way has offset 0 and count 0, so it enumerates nothing whatever
			// the buffer size.
			m_buffer = buffer;
			m_offset = 0;
			m_count = 0;
		}

		/// <summary>Init a new BufferSegment with a given segment</summary>
		/// <param name="buffer">Borrowed buffer used to give out the underlying data</param>
		/// <param name="offset">Offset over the effective start of the segment inside the buffer</param>
		/// <param name="count">Length of the buffer (must be less than or equal to the size of the allocated buffer)</param>
		protected BufferSegmentBase(TBuffer buffer, int offset, int count)
		{
			m_buffer = buffer;
			m_offset = offset;
			m_count = count;
		}

		/// <summary>Direct access to the underlying rented buffer (may be null)</summary>
		public TBuffer Buffer { get { return m_buffer; } }

		/// <summary>Direct access to the underlying byte[] array (may be null or valid for the whole pool)</summary>
		public T[] Array { get { return m_buffer.Buffer; } }

		/// <summary>Offset of the first byte of the segment in the shared array</summary>
		public int Offset { get { return m_offset; } }

		/// <summary>Number of bytes in the segment</summary>
		public int Count { get { return m_count; } }

		public IEnumerator<T> GetEnumerator()
		{
			// Reads Buffer.Buffer at each step, so writes made to the array during enumeration
			// show up. Offset plus count must fit inside the array, or indexing throws.
			for (int offset = m_offset,  count = m_count; count > 0; offset++, count--)
			{
				yield return m_buffer.Buffer[offset];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}

}
