/*
 * Packs and unpacks bits in byte arrays, filling each byte from its least significant bit first.
 * The buffer constructor makes a read-only cursor over a given number of bits. The parameterless
 * constructor makes a write-only stream: it builds bits in a working byte and appends each full
 * byte to an in-memory stream. Multi-bit values go through the single-bit methods most significant
 * bit first, so bytes written with WriteBits and read back with ReadBits of the same count give
 * the same value. In write mode, call Flush before GetBuffer, or a trailing partial byte is left
 * out.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Renvolia.IO
{
	/// <summary>Stream permettant de lire/écrire des octets bit par bit</summary>
	public sealed class BitStream : IDisposable
	{
		private System.IO.MemoryStream m_stream;

		/// <summary>
		/// In read mode this is the caller's array; in write mode it is only filled by GetBuffer.
		/// </summary>
		private byte[] m_buffer;
		private int m_bitoffset;
		private int m_bitlength;
		private int m_offset;
		/// <summary>
		/// Bit index 0 to 7 inside the current byte; reaching 8 moves on to the next byte.
		/// </summary>
		private int m_shift;
		/// <summary>
		/// Byte count: the buffer length when reading, or the number of bytes started so far when
		/// writing.
		/// </summary>
		private int m_length;

		private bool m_eof;
		/// <summary>
		/// Byte under the cursor, shifted right as bits are read or added; set to -1 once reading
		/// runs past the buffer.
		/// </summary>
		private int m_current;

		private bool m_read;
		private bool m_write;

		private static void FailCannotWriteToReadOnlyStream()
		{
			throw new InvalidOperationException("Cannot write to read-only stream!");
		}

		private static void FailCannotReadFromWriteOnlyStream()
		{
			throw new InvalidOperationException("Cannot read from write-only stream!");
		}

		public BitStream()
		{
			m_stream = new System.IO.MemoryStream();
			m_write = true;
		}

		public BitStream(byte[] buffer, int bits)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");

			m_stream = new System.IO.MemoryStream(buffer);
			m_buffer = buffer;
			m_length = buffer.Length;
			// Each byte holds 8 bits, so a 3-byte buffer accepts at most 24 bits.
			if (bits > (m_length << 3)) throw new ArgumentOutOfRangeException("buffer", "buffer too small for bit length of " + bits.ToString());
			m_bitlength = bits;

			// With zero bits the stream starts at end and m_read stays false, so CanRead reports
			// false.
			if (m_bitlength == 0)
			{
				m_eof = true;
				return;
			}

			m_current = buffer[m_offset];
			m_read = true;
		}

		#region Bit Informations...

		/// <summary> Indique si le curseur est arrivé à la fin du stream</summary>
		public bool IsEOF { get { return m_eof; } }
		public long BitPosition { get { return m_bitoffset; } }
		public long BitLength { get { return m_bitlength; } }

		public long BitsRemaining { get { return m_eof ? 0L : m_bitlength - m_bitoffset; } }

		#endregion

		#region Buffer Informations...

		public long Offset { get { return m_offset; } }
		public long Shift { get { return m_shift; } }

		public long Length { get { return m_length; } }

		public bool CanRead { get { return m_read; } }

		public bool CanWrite { get { return m_write; } }

		#endregion

		/// <summary>Retourne un bit sans avancer le curseur</summary>
		/// <returns>Dernier bit lu, ou -1 si la fin du stream a été atteinte</returns>
		public int PeekBit()
		{
			if (m_eof) return -1;
			if (!m_read) FailCannotReadFromWriteOnlyStream();

			return m_current & 1;
		}

		/// <summary>Lit un bit et avance le curseur</summary>
		/// <returns>Dernier bit lu, ou -1 si la fin du stream a été atteinte</returns>
		public int ReadBit()
		{
			if (m_eof) return -1;
			if (!m_read) FailCannotReadFromWriteOnlyStream();

			int value = m_current & 1;

			m_current >>= 1;
			++m_shift;
			++m_bitoffset;

			// After the eighth bit the next byte is loaded; reaching either the buffer end or the
			// declared bit count sets end of stream.
			if (m_shift >= 8)
			{
				++m_offset;
				m_shift = 0;

				if (m_offset < m_length)
				{
					m_current = m_buffer[m_offset];
				}
				else
				{
					m_current = -1;
					m_eof = true;
				}
			}
			if (m_bitoffset >= m_bitlength)
			{
				m_eof = true;
			}

			return value;
		}

		public ulong ReadBits(int length)
		{
			if (length > 64) throw new ArgumentOutOfRangeException("length", "max read length is 64 bits!");
			if (m_eof) throw new InvalidOperationException("Stream is already at the end!");
			if (!m_read) FailCannotReadFromWriteOnlyStream();

			ulong value = 0;

			// The first bit read becomes the most significant, so bits 1, 0, 1 give 5. If end of
			// stream comes first, the result holds only the bits actually read.
			while (!m_eof && length > 0)
			{
				int x = ReadBit();
				value <<= 1;
				value += (ulong)x;
				--length;
			}

			return value;
		}

		public string ReadBitString(int length)
		{
			if (m_bitoffset + length > m_bitlength) throw new ArgumentOutOfRangeException("length", "Read length exceeds buffer size");
			if (m_eof) throw new InvalidOperationException("Stream is already at the end!");
			if (!m_read) FailCannotReadFromWriteOnlyStream();

			var s = new char[length];
			int k = 0;

			while (!m_eof && length > 0)
			{
				int x = ReadBit();
				s[k++] = x == 0 ? '0' : '1';
				--length;
			}

			return new string(s);
		}

		public void WriteBit(int bit)
		{
			WriteBit((bit & 1) != 0);
		}

		public void WriteBit(bool bit)
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();

			// A new byte counts toward m_length as soon as its first bit is written.
			if (m_shift == 0) ++m_length;
			m_current >>= 1;
			// New bits enter at bit 7 and shift down, so after eight writes the first bit sits at
			// bit 0, matching the order ReadBit consumes them.
			if (bit) m_current |= 1 << 7;
			++m_shift;
			++m_bitoffset;
			++m_bitlength;
			if (m_shift >= 8)
			{
				m_stream.WriteByte((byte)m_current);

				++m_offset;
				m_shift = 0;
				m_current = 0;
			}
		}

		public void WriteByte(byte value)
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();

			// Writes the low bit first, so on a byte boundary the output byte equals value.
			for (int i = 0; i < 8; ++i)
			{
				WriteBit(value & 1);
				value >>= 1;
			}
		}

		public void WriteInt16(short value)
		{
			// The cast sign-extends negative values, but WriteBits keeps only the low 16 bits.
			WriteBits((ulong)value, 16);
		}

		public void WriteUInt16(ushort value)
		{
			WriteBits((ulong)value, 16);
		}

		public void WriteInt32(int value)
		{
			WriteBits((ulong)value, 32);
		}

		public void WriteUInt32(uint value)
		{
			WriteBits((ulong)value, 32);
		}

		public void WriteInt64(long value)
		{
			WriteBits((ulong)value, 64);
		}

		public void WriteUInt32(ulong value)
		{
			WriteBits(value, 64);
		}

		public void WriteBytes(byte[] data)
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();
			if (data == null) throw new ArgumentNullException("data");

			int len = data.Length;
			for (int i = 0; i < len; i++)
			{
				WriteByte(data[i]);
			}
		}

		public void WriteBits(ulong data, int bitlength)
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();

			if (bitlength == 0) return;
			if (bitlength < 0 || bitlength > 64) throw new ArgumentOutOfRangeException("bitlength", bitlength, "Bit count must be between 1 and 64");

			// The mask walks from the top requested bit down, so WriteBits(5, 3) writes 1, 0, 1.
			ulong mask = ((ulong)1) << (bitlength-1);
			while (mask > 0)
			{
				WriteBit((data & mask) != 0);
				mask >>= 1;
			}
		}

		public void WriteBits(uint data, int bitlength)
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();

			if (bitlength == 0) return;
			if (bitlength < 0 || bitlength > 32) throw new ArgumentOutOfRangeException("bitlength", bitlength, "Bit count must be between 1 and 32");

			uint mask = ((uint)1) << (bitlength-1);
			while (mask > 0)
			{
				WriteBit((data & mask) != 0);
				mask >>= 1;
			}
		}

		public int WriteBitString(string buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (!m_write) FailCannotWriteToReadOnlyStream();

			int len = buffer.Length;
			int bit = m_bitoffset;
			for (int i = 0; i < len; i++)
			{
				// Any character other than '0' counts as a 1.
				WriteBit(buffer[i] == '0' ? 0 : 1);
			}
			return m_bitoffset - bit;
		}

		public void Flush()
		{
			if (!m_write) FailCannotWriteToReadOnlyStream();

			if (m_shift == 0) return;

			// write the remaining bits, if any
			while (m_shift < 8)
			{
				m_current >>= 1;

				++m_shift;
			}
			m_stream.WriteByte((byte)m_current);

			++m_offset;
			m_shift = 0;
			m_current = 0;
		}

		public byte[] GetBuffer()
		{
			if (m_read) return m_buffer;

			// MemoryStream.GetBuffer can return an array larger than the bytes written, so it is
			// trimmed to the m_offset completed bytes.
			m_buffer = m_stream.GetBuffer();
			if (m_buffer.Length > m_offset)
			{
				byte[] buf = new byte[m_offset];
				Buffer.BlockCopy(m_buffer, 0, buf, 0, m_offset);
				m_buffer = buf; 
			}
			return m_buffer;
		}

		/// <summary>Libère les ressources allouées par ce stream</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Ferme ce stream et libère les ressources</summary>
		public void Close()
		{
			this.Dispose();
		}

		/// <summary>
		/// The memory stream is disposed only when disposing is true; both references are cleared
		/// either way.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing && m_stream != null)
				m_stream.Dispose();

			m_stream = null;
			m_buffer = null;
		}
	}
}
