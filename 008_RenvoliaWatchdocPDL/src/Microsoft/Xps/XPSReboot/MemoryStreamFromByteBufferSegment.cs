/*
 * Exposes a ByteBufferSegment as a MemoryStream over the segment's own array, limited to its
 * offset and count. When the stream owns the segment, disposing the stream also disposes the
 * segment's underlying buffer.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Renvolia.Serialization.Json;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public class MemoryStreamFromByteBufferSegment : MemoryStream
	{
		private ByteBufferSegment m_byteBufferSegment;

		/// <summary>
		/// The base stream covers only Offset to Offset + Count of the shared array, so position 0
		/// of the stream is the segment's first byte.
		/// </summary>
		public MemoryStreamFromByteBufferSegment(ByteBufferSegment byteBufferSegment, bool isByteBufferSegmentOwner) : base(byteBufferSegment.Array, byteBufferSegment.Offset, byteBufferSegment.Count)
		{
			m_byteBufferSegment = byteBufferSegment;
			IsByteBufferSegmentOwner = isByteBufferSegmentOwner;
		}

		public MemoryStreamFromByteBufferSegment(ByteBufferSegment byteBufferSegment, bool isByteBufferSegmentOwner, bool writable) : base(byteBufferSegment.Array, byteBufferSegment.Offset, byteBufferSegment.Count, writable)
		{
			m_byteBufferSegment = byteBufferSegment;
			IsByteBufferSegmentOwner = isByteBufferSegmentOwner;
		}

		public ByteBufferSegment ByteBufferSegment
		{
			get { return m_byteBufferSegment; }
		}

		public bool IsByteBufferSegmentOwner { get; private set; }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The buffer is released only on an explicit Dispose and only when this stream
				// owns it. The field is then cleared so a second Dispose does nothing, and
				// ByteBufferSegment returns null from then on.
				if (IsByteBufferSegmentOwner && m_byteBufferSegment != null && m_byteBufferSegment.Buffer != null)
				{
					m_byteBufferSegment.Buffer.Dispose();
					m_byteBufferSegment = null;
				}
			}
			base.Dispose(disposing);
		}
	}

}
