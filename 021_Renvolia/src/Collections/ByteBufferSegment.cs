using System;

namespace Renvolia.Collections
{
	/// <summary>Represents a rented segment of a larger byte[] buffer</summary>
	/// <remarks>You should get an instance of <see cref="ByteBuffer"/> from a <see cref="BufferPool{T}"/>, and wrap it in a segment.</remarks>
	public sealed class ByteBufferSegment : BufferSegmentBase<byte, ByteBuffer>
	{
		/// <summary>Singleton instance for empty slices</summary>
		public static readonly ByteBufferSegment Empty = new ByteBufferSegment();

		/// <summary>
		/// Every empty segment shares one zero-length, unpooled buffer and has a count of 0.
		/// </summary>
		private ByteBufferSegment()
			: base(ByteBuffer.Create(0))
		{ }

		/// <summary>Init a new LargeBuffer segment</summary>
		/// <param name="buffer">Buffer from which this segment was taken</param>
		/// <param name="offset">Offset over the effective start of the segment inside the underlying large buffer</param>
		/// <param name="count">Length of the buffer (must be less than or equal to the size of the underlying large buffer)</param>
		public ByteBufferSegment(ByteBuffer buffer, int offset, int count)
			: base(buffer, offset, count)
		{ }

	}

}
