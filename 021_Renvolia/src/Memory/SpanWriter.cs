using System;
using System.Buffers.Binary;

namespace Renvolia.Memory
{

	/// <summary>Writes binary data into a span of a fixed size, moving forward</summary>
	/// <remarks>Writing past the end of the span throws an <see cref="ArgumentOutOfRangeException"/>.</remarks>
	public ref struct SpanWriter
	{

		private readonly Span<byte> m_buffer;

		private int m_position;

		public SpanWriter(Span<byte> buffer)
		{
			m_buffer = buffer;
			m_position = 0;
		}

		private Span<byte> Next(int count)
		{
			var span = m_buffer.Slice(m_position, count);
			m_position += count;
			return span;
		}

		/// <summary>Writes the low 8 bits of <paramref name="value"/> (a byte, or an ASCII char)</summary>
		public void WriteByte(int value) => Next(1)[0] = unchecked((byte) value);

		public void WriteUInt16BE(ushort value) => BinaryPrimitives.WriteUInt16BigEndian(Next(2), value);

		public void WriteInt32BE(int value) => BinaryPrimitives.WriteInt32BigEndian(Next(4), value);

	}

}
