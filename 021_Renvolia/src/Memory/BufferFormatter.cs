using System;
using System.Buffers;
using System.Buffers.Binary;

namespace Renvolia.Memory
{

	/// <summary>Writes binary data into an <see cref="IBufferWriter{T}"/></summary>
	/// <remarks>Each write goes straight to the underlying writer: a span returned by <see cref="EnsureBytes"/> or <see cref="GetSpanWriter"/> is only valid until the next call.</remarks>
	public struct BufferFormatter
	{

		private readonly IBufferWriter<byte> m_writer;

		public BufferFormatter(IBufferWriter<byte> writer)
		{
			m_writer = writer ?? throw new ArgumentNullException(nameof(writer));
		}

		/// <summary>Returns a span of <paramref name="count"/> bytes to fill, to be followed by <see cref="Advance"/></summary>
		public Span<byte> EnsureBytes(int count) => m_writer.GetSpan(count).Slice(0, count);

		/// <summary>Returns a writer over the next <paramref name="count"/> bytes, to be followed by <see cref="Advance"/></summary>
		public SpanWriter GetSpanWriter(int count) => new SpanWriter(EnsureBytes(count));

		/// <summary>Commits <paramref name="count"/> bytes filled since the last call to <see cref="EnsureBytes"/> or <see cref="GetSpanWriter"/></summary>
		public void Advance(int count) => m_writer.Advance(count);

		public void WriteByte(byte value)
		{
			EnsureBytes(1)[0] = value;
			Advance(1);
		}

		public void WriteBytes(ReadOnlySpan<byte> bytes)
		{
			bytes.CopyTo(EnsureBytes(bytes.Length));
			Advance(bytes.Length);
		}

		public void WriteUInt16BE(ushort value)
		{
			BinaryPrimitives.WriteUInt16BigEndian(EnsureBytes(2), value);
			Advance(2);
		}

		public void WriteUInt32BE(uint value)
		{
			BinaryPrimitives.WriteUInt32BigEndian(EnsureBytes(4), value);
			Advance(4);
		}

		/// <summary>Ends the writing; as every write already went to the underlying writer, there is nothing left to push</summary>
		public void Flush()
		{ }

	}

}
