using System;

namespace Renvolia.Collections
{


	/// <summary>Represents a rented segment of a larger char[] buffer</summary>
	/// <remarks>You should get an instance of <see cref="CharBuffer"/> from a <see cref="BufferPool{T}"/>, and wrap it in a segment.</remarks>
	public sealed class CharBufferSegment : BufferSegmentBase<char, CharBuffer>
	{

		/// <summary>Singleton instance for empty slices</summary>
		public static readonly CharBufferSegment Empty = new CharBufferSegment();

		/// <summary>
		/// Every empty segment shares one zero-length buffer from CharBuffer.Create(0), with a
		/// count of 0.
		/// </summary>
		private CharBufferSegment()
			: base(CharBuffer.Create(0))
		{ }

		/// <summary>Init a new LargeBuffer segment</summary>
		/// <param name="buffer">Buffer from which this segment was taken</param>
		/// <param name="offset">Offset over the effective start of the segment inside the underlying large buffer</param>
		/// <param name="count">Length of the buffer (must be less than or equal to the size of the underlying large buffer)</param>
		public CharBufferSegment(CharBuffer buffer, int offset, int count)
			: base(buffer, offset, count)
		{ }

		/// <summary>Get the string contained in this character span</summary>
		public string GetString()
		{
			// Copies Count characters starting at Offset into a new string. The range must lie
			// inside Array, or the string constructor throws.
			return new string(this.Array, this.Offset, this.Count);
		}

	}

}
