using System;
using System.Buffers.Binary;

namespace Renvolia.Memory
{

	/// <summary>Reads binary data from a span, moving forward</summary>
	/// <remarks>Reading past the end throws a <see cref="FormatException"/> and leaves the position where it was.</remarks>
	public ref struct SpanReader
	{

		/// <summary>Bytes read by this reader</summary>
		public readonly ReadOnlySpan<byte> Buffer;

		/// <summary>Position of the next byte to read, from the start of <see cref="Buffer"/></summary>
		public int Position;

		public SpanReader(ReadOnlySpan<byte> buffer)
		{
			this.Buffer = buffer;
			this.Position = 0;
		}

		public SpanReader(ReadOnlyMemory<byte> buffer) : this(buffer.Span)
		{ }

		/// <summary>Number of bytes left to read</summary>
		public int Remaining => this.Buffer.Length - this.Position;

		/// <summary>Returns the next <paramref name="count"/> bytes, and moves forward</summary>
		/// <exception cref="FormatException">If the buffer is too short</exception>
		public ReadOnlySpan<byte> ReadBytes(int count)
		{
			if (count < 0 || count > this.Remaining) throw new FormatException($"Cannot read {count} byte(s) at offset {this.Position}: only {this.Remaining} byte(s) left in the buffer.");
			var bytes = this.Buffer.Slice(this.Position, count);
			this.Position += count;
			return bytes;
		}

		/// <summary>Moves the position forward by <paramref name="count"/> bytes</summary>
		public void Skip(int count) => ReadBytes(count);

		public byte ReadByte() => ReadBytes(1)[0];

		/// <summary>Returns the next byte without moving forward, or -1 at the end</summary>
		public int PeekByte() => this.Position < this.Buffer.Length ? this.Buffer[this.Position] : -1;

		public ushort ReadUInt16BE() => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(2));

		public uint ReadUInt32BE() => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(4));

		public int ReadInt32BE() => BinaryPrimitives.ReadInt32BigEndian(ReadBytes(4));

	}

}
