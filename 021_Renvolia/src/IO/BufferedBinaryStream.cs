using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.IO
{
	[DebuggerDisplay("FilePos={m_filePos}, Pos={m_pos}/{m_len}, EOF={IsEof}, Blocked={m_isBlocked}, RanOver={m_ranOver}, Path={m_path}")]
	public sealed class BufferedBinaryStream : Stream
		// note: we don't want WriteStream because tons of apps take a Stream as input param, or return a Stream
		// that we do not control, in which case the implementation will assume that the stream is NOT writable
	{
		public const int EOF = -1;
		
		private const int DefaultBufferSize = 81920; // 80k
		private const int MaxLineSize = 2048; // max line size

		#region Private Members...

		private Stream m_stream;
		private bool m_escAware = true; // does the stream do some coding/protocol stuff that should be taken into account?
		private bool m_nullAware = true; // does a lone null byte need to be alone in its line?
		private bool m_postScriptBinaryAware; // does the stream do some coding/protocol stuff that should be taken into account?
		
		private int m_pos; // position in buffer
		
		private int m_len; // buffer length
		private int m_bufferSize = DefaultBufferSize; // allocated buffer size
		
		private long m_filePos; // position in the actual file

		private bool m_blockEof = true; // prevents from fetching more from the stream
		private bool m_blockingStream; // can block while doing blocking read -> requires doing non blocking read (more overhead)
		private bool m_isBlocked; // true if one the previous read returned less bytes than what we asked for : the underlying stream is exhausted
		private bool m_ranOver; // internal flag that says that EOF happened at one point

		private char[] m_line;
		private byte[] m_buffer;

		private string m_path;
		private bool m_ownStream = true; // should we close the stream when disposing?

		// segment support...
		private bool m_segmented;
		private FileSegmentList m_segments;

		private Encoding m_encoding; // default encoding

		private long m_profBufferFillTime;
		private int m_profBufferFillCount;
		private int m_profSeekCount;
		
		#endregion
		
		#region Constructors...

		public BufferedBinaryStream(string path)
			: this(path, DefaultBufferSize)
		{
		}

		public BufferedBinaryStream(string path, int buffersize)
		{
			Contract.NotNullOrEmpty(path, "path");
			FileStream stream = null;

			try
			{
				m_path = path;
				stream = File.OpenRead(path);
				m_stream = stream;
				m_bufferSize = buffersize > 0 ? buffersize : DefaultBufferSize;
				m_buffer = new byte[m_bufferSize];
				m_blockEof = false;
				FillBuffer();
			}
			catch (Exception)
			{
				m_blockEof = true;
				if (stream != null) stream.Dispose();
				m_stream = null;
				throw;
			}
		}

		public BufferedBinaryStream(Stream stream)
			: this(stream, DefaultBufferSize, false, true)
		{ }

		public BufferedBinaryStream(Stream stream, int buffersize)
			: this(stream, buffersize, false, true)
		{ }

		public BufferedBinaryStream(Stream stream, int bufferSize, bool blockingStream, bool ownStream)
		{
			Contract.NotNull(stream, "stream");
			Contract.Positive(bufferSize, "bufferSize");

			try
			{
				m_path = (stream is FileStream) ? ((FileStream)stream).Name : ("[stream]");
				m_blockingStream = blockingStream;
				m_stream = stream;
				m_ownStream = ownStream;
				m_bufferSize = bufferSize;
				m_buffer = new byte[bufferSize];

				if (stream.CanRead)
				{ // read only
					m_blockEof = false;
					if (!blockingStream)
					{
						FillBuffer();
					}
				}
			}
			catch (Exception)
			{
				m_stream = null;
				m_blockEof = true;
			}
		}

		public BufferedBinaryStream(byte[] data)
		{
			Contract.NotNull(data, "data");

			m_path = "[buffer]";
			m_buffer = data;
			m_len = data.Length;
			m_bufferSize = data.Length;
		}
		#endregion

		#region Stream Members

		protected override void Dispose(bool disposing)
		{
			// @note: this dispose() can be called more than once

			if (disposing)
			{
				if (m_stream != null && m_ownStream)
				{
					m_stream.Close();
				}
			}
			m_stream = null;
			m_blockEof = true;
			m_buffer = null;
			m_line = null;
			m_bufferSize = m_len = 0;
			m_segments = null;
			m_encoding = null;
			base.Dispose(disposing);
		}

		/// <summary>gets or sets the name of the file associated with this stream</summary>
		public string Path
		{
			get { return m_path; }
			set { m_path = value; }
		}

		/// <summary>Returns the reference to the stream</summary>
		public Stream InnerStream { get { return m_stream; } }

		public override bool CanRead { get { return m_stream != null ? m_stream.CanRead : m_buffer!=null; } }

		public override bool CanSeek { get { return m_stream != null ? m_stream.CanSeek : m_buffer!=null; } }

		public override bool CanWrite { get { return m_stream != null ? m_stream.CanWrite : m_buffer!=null; } }

		public override void Flush()
		{
			if (m_stream != null) m_stream.Flush();
		}

		/// <summary>Size of the internal buffer</summary>
		public int BufferSize { get { return m_bufferSize; } }

		/// <summary>Total length of the buffer</summary>
		public override long Length { get { return m_stream != null ? m_stream.Length : m_bufferSize; } }

		/// <summary>Current position in the buffer</summary>
		public override long Position
		{
			[DebuggerStepThrough]
			get { return m_filePos; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		/// <summary>Gets the real, underlying position in the stream (In the virtual segmented mode)</summary>
		public long RealPosition { get { return m_segmented ? m_segments.VirtualToReal(m_filePos) : m_filePos; } }

		public override void SetLength(long value)
		{
			if (!m_stream.CanWrite) throw new NotSupportedException("Cannot SetLength on read-only stream");
			m_stream.SetLength(value);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (m_stream == null && m_bufferSize != 0 && origin == SeekOrigin.End) throw new NotImplementedException("SeekOrigin.End not currently supported with in-memory buffers");

			long newPos;
			switch (origin)
			{
				case SeekOrigin.Begin: newPos = offset; break;
				case SeekOrigin.Current: newPos = m_filePos + offset; break;
				case SeekOrigin.End: newPos = (m_segmented ? m_segments.VirtualLength : m_stream.Length) + offset; break;
				default: throw new ArgumentException("Unknown origin '" + origin.ToString() + "'", "origin");
			}

			m_profSeekCount++;

			if (newPos >= (m_filePos - m_pos) && newPos < (m_filePos - m_pos + m_len))
			{ // this is reachable in the buffer
				m_pos += (int)(newPos - m_filePos);
				m_filePos = newPos;
			}
			else
			{
				if (m_segmented)
				{
					long lo = m_filePos - m_pos + m_len;
					if (newPos >= lo)
					{ // skip forward
						m_segments.Skip(m_stream, newPos - lo);
					}
					else
					{ // seek back
						m_segments.Seek(m_stream, m_segments.VirtualToReal(newPos), origin);
					}
					m_filePos = newPos;
				}
				else
				{
					m_filePos = m_stream != null ? m_stream.Seek(newPos, SeekOrigin.Begin) : newPos;
				}
				// the buffer needs refreshing
				m_blockEof = (m_stream == null) ? !(newPos < m_bufferSize) : false;
				m_ranOver = false;
				m_len = 0;
				m_isBlocked = false;
				FillBuffer();
			}
			return m_filePos;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0) return 0;

			int available = m_len - m_pos;

			// is the end of the buffer enough?
			if (available >= count)
			{ // the buffer has enough for us
				Array.Copy(m_buffer, m_pos, buffer, offset, count);
				m_pos += count;
				m_filePos += count;
				if (m_pos >= m_len)
				{ // we are out of buffer
					if (!m_blockingStream) FillBuffer();
				}
				return count;
			}
			else if (m_blockEof)
			{ // end of cached file under memory
				Array.Copy(m_buffer, m_pos, buffer, offset, available);
				m_pos += available;
				m_filePos += available;
				return available;
			}
			else
			{
				int read = 0;
				// we have less in the buffer than what asked, we should do something more intelligent (ie: chunk-based)
				while (count > 0)
				{
					int avail = (available > count ? count : available);
					Array.Copy(m_buffer, m_pos, buffer, offset, avail);
					read += avail;
					m_pos += avail;
					m_filePos += avail;
					count -= avail;
					offset += avail;

					if (m_pos >= m_len)
					{ // we need some data, BUT ... !
						if (m_blockingStream && m_isBlocked) break; // we have to skip it now and cannot wait (telnet): if we're blocked, we're blocked.
						FillBuffer();
					}
					available = m_len - m_pos;

					// we still have 'count' bytes to read!
					if (m_blockEof && count > 0 && available == 0) break; // we're past the previously known eof: don't insist, and don't try to read further
				}
				return read;
			}
		}

		public override int ReadByte()
		{
			if (m_pos >= m_len)
			{ // we need some data, BUT ...
				if (!EnsureRemaining(1, true)) return EOF;
			}
			m_filePos++;
			return m_buffer[m_pos++];
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			m_stream.Write(buffer, offset, count);
			m_filePos += count;
		}

		public void Write(Slice segment)
		{
			m_stream.Write(segment.Array, segment.Offset, segment.Count);
			m_filePos += segment.Count;
		}

		public override void WriteByte(byte value)
		{
			m_stream.WriteByte(value);
			m_filePos++;
		}

		public void WriteByte(char value)
		{
			m_stream.WriteByte((byte)value);
			m_filePos++;
		}

		public void WriteBytes(char[] array)
		{
			Contract.NotNull(array, "array");
			if (array.Length == 0) return;

			foreach (var c in array)
			{
				m_stream.WriteByte((byte)c);
				m_filePos++;
			}
		}

		public void WriteBytes(char[] array, int offset, int length)
		{
			Contract.NotNull(array, "array");
			if (length == 0) return;

			var end = offset + length;
			if (end > array.Length) end = array.Length;
			for (int i = offset; i < array.Length && i < end; i++)
			{
				m_stream.WriteByte((byte)array[i]);
				m_filePos++;
			}
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return m_stream.BeginWrite(buffer, offset, count, callback, state);
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return m_stream.BeginRead(buffer, offset, count, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			m_stream.EndWrite(asyncResult);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return m_stream.EndRead(asyncResult);
		}

		#endregion

		#region Buffer/Streaming Implementation

		private int FillBuffer()
		{
			if (m_blockEof)
			{ // End of data !
				m_ranOver = true;
				return 0;
			}

			if (m_pos >= m_len) m_pos = m_len;

			int n;
			if (m_len > 0 && m_pos > 0)
			{ // not the first Read() and there is some left over -> move to head
				n = m_len - m_pos;
				if (n > 0)
				{ // move data to beginning of buffer to fill it up
					System.Array.Copy(m_buffer, m_pos, m_buffer, 0, n);
				}
			}

			#region profiling

			m_profBufferFillCount++;
			long start = HiPerfTimer.Ticks;

			#endregion

			m_len -= m_pos;
			int toRead = m_bufferSize - m_len;
			if (m_segmented && m_segments != null)
			{ // segmented read
				n = m_segments.ReadNext(m_stream, m_buffer, m_len, toRead);
			}
			else
			{ // normal read
				n = m_stream.Read(m_buffer, m_len, toRead);
			}

			#region profiling

			start = HiPerfTimer.Ticks - start;
			m_profBufferFillTime += start;

			#endregion

			m_isBlocked = (n < toRead); // this tell us wether the underlying stream didn't return as many bytes as we asked, which can only happen when the socket is exhausted. Reading must stop.
			if (n == 0) m_blockEof = true;
			m_len += n;
			m_pos = 0;
			return n;
		}

		/// <summary>Ensures that at least N bytes are available in the buffer, and optionnaly throws an exception if there is not enough data left in the stream</summary>
		/// <param name="n">Number of bytes to ensure</param>
		/// <param name="fatal">If true, an exception will be throw if the stream has to be read</param>
		/// <returns>True if N bytes are available in the buffer, false otherwise</returns>
		public bool EnsureRemaining(int n, bool fatal)
		{
			if ((m_pos + n) <= m_len) return true; // all available
			if (FillBuffer() > 0 && (m_pos + n) <= m_len) return true;
			if (fatal) m_pos = m_len;
			return false;
		}

		/// <summary>Switches binary-Mode awareness ON/OFF</summary>
		public bool BinaryMode
		{
			get { return m_nullAware; }
			set { m_nullAware = value; }
		}

		public bool PostScriptBinaryMode
		{
			get { return m_postScriptBinaryAware; }
			set { m_postScriptBinaryAware = value; }
		}

		public bool EscMode
		{
			get { return m_escAware; }
			set { m_escAware = value; }
		}

		#region Profiling...

		public void ProfilingReset()
		{
			m_profBufferFillTime = 0L;
			m_profBufferFillCount = m_profSeekCount = 0;
		}

		public long ProfilingIoTime { get { return m_profBufferFillTime; } }

		public int ProfilingIoCount { get { return m_profBufferFillCount; } }

		public int ProfilingSeekCount { get { return m_profSeekCount; } }

		#endregion

		#endregion

		#region Lecture Structurée...

		/// <summary>Read a chunk of data as a text line</summary>
		/// <remarks>Ne doit pas être utilisé en mode binaire</remarks>
		unsafe public string ReadLine()
		{
			if (m_pos >= m_len)
			{ //=> need to read some data...
				if (m_blockEof)
				{
					return null;
				}
				if (FillBuffer() == 0)
				{
					// something has gone very wrong...
					return null;
				}
			}

			bool ps = m_postScriptBinaryAware;

			byte check = m_buffer[m_pos];

			#region ESC-aware.

			if (check == 27)
			{
				if (m_escAware)
				{ // next byte is an ESC...

					// check special magic combination that should be alone on a line, since they turn into binary mode

					if (CheckMagic("\x1B%-12345X"))
					{ // HP-GL2 binary mode
						Seek(9, SeekOrigin.Current);
						return ("\x1B%-12345X");
					}

					if (CheckMagic("\x1B\0\x1B\x1\x1B\x2\x1B:WDData Begin"))
					{ // WinBUG binary mode
						Seek(20, SeekOrigin.Current);
						return (""); // empty line (:p)
					}

					// otherwise it means that the command is embeded in a text data flow ...
					m_pos++;
					m_filePos++;
					int n = FindNext((byte)'\x1B', MaxLineSize);
					if (n >= 0 && (m_pos + n) <= m_len)
					{ // this at least have the same size as current buffer
						string s = "\x1B" + Encoding.Default.GetString(m_buffer, m_pos, n);
						Seek(n, SeekOrigin.Current);
						return s;
					}
					else
					{
						return "\x1B"; // return 27
					}
				}
			}

			#endregion

			#region Null-aware.

			else if (check == '\0')
			{
				if (m_nullAware)
				{
					m_pos++;
					m_filePos++;
					return string.Empty;
				}
			}

			#endregion

			#region PS aware.

			else if (check >= 128 && check <= 159)
			{
				if (ps)
				{
					ps = false;
				}
			}

			#endregion

			// search for end of line ...
			int idx = 0;
			if (m_line == null) m_line = new char[MaxLineSize];
			bool found = false;

			fixed (byte* buf1 = m_buffer)
			{
				fixed (char* buf2 = m_line)
				{
					char* p2 = buf2;

					do
					{ // read up to 2048 bytes or until EOL (stop as soon as an ESC is found)
						byte* p1 = buf1 + m_pos; // will ptr to next available data in buffer
						while (m_pos < m_len)
						{ // parse the buffer for a EOL
							char v = (char)*p1;

							#region ESC Detection

							if (v == '\x1B')
							{
								if (!m_escAware) goto some_char; // not esc aware
								found = true; break; // ESC-aware
							}

							#endregion

							#region null detection

							if (v == '\0')
							{
								if (!m_nullAware) goto some_char; // not null aware
								found = true; break; // null-aware ...
							}

							#endregion

							#region PostScript-Binary detection

							if (ps && (v >= 128 && v <= 159))
							{ // HFA
								found = true; break;
							}

							#endregion

						some_char: // normal text data

							if (v >= 16)
							{ // display character
								*p2++ = v; idx++; p1++; m_pos++; m_filePos++;
								if (idx < MaxLineSize) continue;
								found = true; break;
							}
							else
							{ // non-displayable character

								p1++; m_pos++; m_filePos++;
								if (v == '\n')
								{ // it was an EOL (\n), maybe preceded with \r
									if (m_pos < m_len && *p1 == '\r') { p1++; m_pos++; m_filePos++; }
									found = true; break;
								}

								else if (v == '\r')
								{ // it was an EOL (\r), maybe followed by \n
									if (m_pos < m_len && *p1 == '\n') { p1++; m_pos++; m_filePos++; }
									found = true; break;
								}
							}
						}
						// if the end of the buffer was reached: refresh it
						if (m_pos >= m_len)
						{
							if (m_blockingStream && m_isBlocked) break; // we have to skip it now and cannot wait (telnet): if we're blocked, we're blocked.

							if (FillBuffer() == 0)
							{
								found = true; //< \o/ !!!!
							}
						}
					} while (!found);
				}
			}

			return new string(m_line, 0, idx);
		}

		#endregion

		#region Lecture de types binaires

		/// <summary>Read 1 unsigned byte (0-255) and advance the stream</summary>
		public byte ReadUByte()
		{
			if (m_pos >= m_len)
			{
				if (!EnsureRemaining(1, true)) return 0xFF; // eof, just in case
			}

			m_filePos++;
			return m_buffer[m_pos++];
		}

		/// <summary>Read 2 Bytes as an unsigned 16-bit number, and advance the stream</summary>
		public int ReadWord()
		{
			if ((m_pos + 2) > m_len)
			{
				if (!EnsureRemaining(2, true)) return -1;
			}

			int r = m_pos;
			m_pos += 2;
			m_filePos += 2;

			return BitFlobuler.ToUInt16(m_buffer, r);
		}

		public int ReadWordBE()
		{
			if ((m_pos + 2) > m_len)
			{
				if (!EnsureRemaining(2, true)) return -1;
			}

			int r = m_pos;
			m_pos += 2;
			m_filePos += 2;

			return BitFlobuler.ToUInt16BE(m_buffer, r);
		}

		public int ReadSWordBE()
		{
			if ((m_pos + 2) > m_len)
			{
				if (!EnsureRemaining(2, true)) return -1;
			}

			int r = m_pos;
			m_pos += 2;
			m_filePos += 2;

			return BitFlobuler.ToInt16BE(m_buffer, r);
		}

		/// <summary>Read 4 bytes as an unsigned 32-bit number, and advance the stream</summary>
		public long ReadDWord()
		{
			if ((m_pos + 4) > m_len)
			{
				if (!EnsureRemaining(4, true)) return -1;
			}

			int r = m_pos;
			m_pos += 4;
			m_filePos += 4;

			return BitFlobuler.ToUInt32(m_buffer, r);
		}

		public long ReadDWordBE()
		{
			if ((m_pos + 4) > m_len)
			{
				if (!EnsureRemaining(4, true)) return -1;
			}

			int r = m_pos;
			m_pos += 4;
			m_filePos += 4;

			return BitFlobuler.ToUInt32BE(m_buffer, r);
		}

		public ulong ReadQWord()
		{
			if ((m_pos + 8) > m_len)
			{
				if (!EnsureRemaining(8, true)) return ulong.MaxValue;
			}

			int r = m_pos;
			m_pos += 8;
			m_filePos += 8;

			return BitFlobuler.ToUInt64(m_buffer, r);
		}

		public ulong ReadQWordBE()
		{
			if ((m_pos + 8) > m_len)
			{
				if (!EnsureRemaining(8, true)) return ulong.MaxValue;
			}

			int r = m_pos;
			m_pos += 8;
			m_filePos += 8;

			return BitFlobuler.ToUInt64BE(m_buffer, r);
		}

		/// <summary>Read 4 bytes as a 32-bit floating point number, and advance the stream</summary>
		unsafe public float ReadFloat()
		{
			if ((m_pos + 4) > m_len)
			{
				if (!EnsureRemaining(4, true)) return float.NaN;
			}

			int r = m_pos;
			m_pos += 4;
			m_filePos += 4;

			var u = BitFlobuler.ToUInt32(m_buffer, r);
			return *(float*)&u;
		}

		unsafe public float ReadFloatBE()
		{
			if ((m_pos + 4) > m_len)
			{
				if (!EnsureRemaining(4, true)) return float.NaN;
			}

			int r = m_pos;
			m_pos += 4;
			m_filePos += 4;

			var u = BitFlobuler.ToUInt32BE(m_buffer, r);
			return *(float*)&u;
		}

		/// <summary>Read 2 bytes as an unsigned 16-bit number, and advance the stream</summary>
		public ushort ReadFixed16()
		{
			if ((m_pos + 2) > m_len)
			{
				if (!EnsureRemaining(2, true)) throw new InvalidOperationException("trying to read out of bounds!");
			}

			int r = m_pos;
			m_pos += 2;
			m_filePos += 2;

			return BitFlobuler.ToUInt16(m_buffer, r);
		}

		public ushort ReadFixed16BE()
		{
			if ((m_pos + 2) > m_len)
			{
				if (!EnsureRemaining(2, true)) throw new InvalidOperationException("trying to read out of bounds!");
			}

			int r = m_pos;
			m_pos += 2;
			m_filePos += 2;

			return BitFlobuler.ToUInt16BE(m_buffer, r);
		}


		unsafe public double ReadDouble()
		{
			if ((m_pos + 8) > m_len)
			{
				if (!EnsureRemaining(8, true)) return Double.NaN;
			}

			int r = m_pos;
			m_pos += 8;
			m_filePos += 8;

			var u = BitFlobuler.ToUInt64(m_buffer, r);
			return *(double*)&u;
		}

		unsafe public double ReadDoubleBE()
		{
			if ((m_pos + 8) > m_len)
			{
				if (!EnsureRemaining(8, true)) return Double.NaN;
			}

			int r = m_pos;
			m_pos += 8;
			m_filePos += 8;

			var u = BitFlobuler.ToUInt64BE(m_buffer, r);
			return *(double*)&u;
		}

		/// <summary>Skip 1 byte to move forward by 1 byte exactly (IMPORTANT: Call this instead of .SkipBytes(1) !)</summary>
		/// <remarks>SkipBytes() is a little bit slower than SkipByte()</remarks>
		public void SkipByte()
		{
			if (m_pos >= m_len)
			{ // we need some data, BUT ...
				if (!EnsureRemaining(1, true)) return;
			}
			m_pos++;
			m_filePos++;
		}

		/// <summary>Efficiently skip some bytes after the current position. Only safe for few forward bytes !</summary>
		public void SkipFast(int offset)
		{
			if (offset < 0 || offset >= 4096 || (m_pos + offset + 4096) > m_len)
			{ // we won't slide over buffer or move backwards: use slow seek
				Seek(offset, SeekOrigin.Current);
				return;
			}

			m_pos += offset;
			m_filePos += offset;
		}

		/// <summary>Read a buffer (will advance the stream by 'count' bytes)</summary>
		public byte[] ReadBuffer(int count)
		{
			if (count < 0) throw new ArgumentException("count cannot be < 0", "count");
			if (count == 0) return Array.Empty<byte>();

			var b = new byte[count];
			int actual = Read(b, 0, count);

			if (actual == count) return b;

			var buffer = new byte[actual];
			if (actual > 0) Array.Copy(b, 0, buffer, 0, actual);

			return buffer;
		}

		/// <summary>Reads a Pascal-like String (with a 'Word' length marker)</summary>
		public string ReadPascalString()
		{
			return ReadPascalString(Encoding.UTF8);
		}

		public string ReadPascalString(Encoding encoding)
		{
			Contract.NotNull(encoding, "encoding");
			int l = ReadWord();
			if (l == 0) return null;
			var t = ReadBuffer(l);
			return encoding.GetString(t);
		}
		#endregion

		#region Ecriture de types binaires

		/// <summary>Write a unsigned 16bits integer</summary>
		public void WriteWord(ushort value)
		{
			m_stream.WriteByte((byte)value);
			m_stream.WriteByte((byte)(value >> 8));
			m_filePos += 2;
		}

		/// <summary>Write a unsigned 16bits integer</summary>
		public void WriteWord(int value)
		{
			m_stream.WriteByte((byte)(value & 0xFF));
			m_stream.WriteByte((byte)(value >> 8));
			m_filePos += 2;
		}

		/// <summary>Write a unsigned 32bits integer</summary>
		public void WriteDWord(uint value)
		{
			m_stream.WriteByte((byte)value);
			m_stream.WriteByte((byte)(value >> 8));
			m_stream.WriteByte((byte)(value >> 16));
			m_stream.WriteByte((byte)(value >> 24));
			m_filePos += 4;
		}

		/// <summary>Write a unsigned 32bits integer</summary>
		public void WriteDWord(long value)
		{
			m_stream.WriteByte((byte)(value & 0xFF));
			m_stream.WriteByte((byte)((value >> 8) & 0xFF));
			m_stream.WriteByte((byte)((value >> 16) & 0xFF));
			m_stream.WriteByte((byte)(value >> 24));
			m_filePos += 4;
		}

		/// <summary>Write a unsigned 64bits integer</summary>
		public void WriteQWord(ulong value)
		{
			var buf = BitConverter.GetBytes(value);
			m_stream.Write(buf, 0, 8);
			m_filePos += 8;
		}

		/// <summary>Write a 32bit signed floating point number</summary>
		public void WriteFloat(float value)
		{
			var buf = BitConverter.GetBytes(value);
			m_stream.Write(buf, 0, 4);
			m_filePos += 4;
		}

		/// <summary>Write a 64bit signed floating point number</summary>
		public void WriteDouble(double value)
		{
			var buf = BitConverter.GetBytes(value);
			m_stream.Write(buf, 0, 8);
			m_filePos += 8;
		}

		/// <summary>Writes a Pascal-like String (with a UWord length marker)</summary>
		public int WritePascalString(string value)
		{
			return WritePascalString(value, this.Encoding);
		}

		public int WritePascalString(string value, Encoding encoding)
		{
			Contract.NotNull(encoding, "encoding");

			if (string.IsNullOrEmpty(value))
			{ // special case for null (or empty) string
				WriteWord(0);
				return 2;
			}

			byte[] buffer = encoding.GetBytes(value);

			if (buffer.Length > 65535) throw new ArgumentException("String size exceeds 64K limit!", "value");

			// write length (UWORD)
			WriteWord(buffer.Length);

			// write buffer
			Write(buffer, 0, buffer.Length);

			return buffer.Length + 2;
		}

		#endregion

		#region Ecriture de chaines de textes

		public void WriteLine(string value)
		{
			WriteLine(value, Encoding);
		}

		public void WriteLine(string value, Encoding encoding)
		{
			Contract.NotNull(value, "value");
			value += Environment.NewLine;
			byte[] data = encoding.GetBytes(value);
			m_stream.Write(data, 0, data.Length);
			m_filePos += data.Length;
		}

		#endregion

		#region Encodage

		/// <summary>Gets the encoding used ot read and write strings</summary>
		public Encoding Encoding
		{
			get { return m_encoding ?? Encoding.Default; }
			set
			{
				Contract.NotNull(value, "value");
				m_encoding = value;
			}
		}

		#endregion

		#region stream copy

		/// <summary>Copie un chunk de données de la stream vers un autre stream</summary>
		/// <param name="count">Nb d'octets copiés</param>
		/// <param name="stream">Stream de sortie</param>
		/// <returns>Nb d'octets réellement copies (peut être inferieur à 'count' => EOF)</returns>
		public int Copy(int count, Stream stream)
		{
			Contract.NotNull(stream, "stream");
			byte[] buf = new byte[count];
			int res = Read(buf, 0, count);
			stream.Write(buf, 0, res);
			return res;
		}

		#endregion

		#region Alias...

		/// <summary>Vrai si le curseur actuel atteint la fin du buffer</summary>
		/// <remarks>Sur un stream bloquant, la fin du buffer atteinte n'est pas equivalent à une fin de stream.</remarks>
		public bool IsEof
		{
			get { return m_pos >= m_len && (m_blockEof || (m_blockingStream && m_isBlocked) || FillBuffer() == 0); }
		}

		/// <summary>Indique si un EOF a eu lieu pour ce stream</summary>
		public bool RanOver
		{
			get { return m_ranOver; }
		}

		/// <summary>Tell us if the underlying stream is blocked</summary>
		/// <remarks>IsBlocked == true means that wecannot read further from this stream</remarks>
		public bool IsBlocked { get { return m_isBlocked; } }

		/// <summary>Gets or sets the Blocking mode of this stream.</summary>
		/// <remarks>Type d'attente:
		/// False (default) = does a non-blocking read, and blocks on buffer EOF
		/// True = does a blocking read, so FillBuffer() might wait for much longer (socket timeout, etc...)</remarks>
		public bool IsBlockingStream { set { m_blockingStream = value; } get { return m_blockingStream; } }

		/// <summary>Gets or sets the internal Bool flag that tells us if we're responsible for closing the stream when we are closed</summary>
		public bool IsStreamOwner
		{
			get { return m_ownStream; }
			set { m_ownStream = value; }
		}

		/// <summary>Lit le prochain octet dans le stream, mais <u>ne l'avance pas</u></summary>
		/// <returns>Retourne l'octet ou <token>EOF</token> si end-of-file</returns>
		public int PeekByte()
		{
			if (m_pos >= m_len)
			{ //=> need to read some data...
				if (FillBuffer() == 0)
				{
					return EOF;
				}
			}
			return m_buffer[m_pos];
		}

		/// <summary>Lit un chunk d'octets dans le stream, sans l'avancer</summary>
		public byte[] PeekBytes(int count)
		{
			if ((m_pos + count) > m_len)
			{
				if (FillBuffer() == 0) return null;
				if ((m_pos + count) > m_len) return null;
			}

			byte[] buf = new byte[count];
			int p = m_pos;
			int q = 0;
			for (; count > 0; count--)
			{
				buf[q++] = m_buffer[p++];
			}
			return buf;
		}

		/// <summary>Lit un Word à l'offset courant, sans le considerer comme consommé</summary>
		public int PeekWordAt(int offset)
		{
			int p = m_pos + offset;
			if ((p + 2) > m_len)
			{
				if (FillBuffer() == 0) return EOF;
				p = m_pos + offset;
				if ((p + 2) > m_len) return EOF;
			}
			return BitFlobuler.ToUInt16(m_buffer, p);
		}

		/// <summary>Lit un Word Big_Endian à l'offset courant, sans le considerer comme consommé</summary>
		public int PeekWordBEAt(int offset)
		{
			int p = m_pos + offset;
			if ((p + 2) > m_len)
			{
				if (FillBuffer() == 0) return EOF;
				p = m_pos + offset;
				if ((p + 2) > m_len) return EOF;
			}
			return BitFlobuler.ToUInt16BE(m_buffer, p);
		}

		/// <summary>Lit un DWord à l'offset courant, sans l'avancer</summary>
		public long PeekDWordAt(int offset)
		{
			int p = m_pos + offset;
			if ((p + 4) > m_len)
			{
				if (FillBuffer() == 0) return EOF;
				p = m_pos + offset;
				if ((p + 4) > m_len) return EOF;
			}
			return (uint)(m_buffer[p + 0] | (m_buffer[p + 1] << 8) | (m_buffer[p + 2] << 16) | (m_buffer[p + 3] << 24));
		}

		/// <summary>Lit un octet à l'offset courant, sans l'avancer</summary>
		public int PeekAt(int offset)
		{
			if ((m_pos + offset) >= m_len)
			{
				if (FillBuffer() == 0) return EOF;
				if ((m_pos + offset) >= m_len) return EOF;
			}
			return m_buffer[m_pos + offset];
		}

		/// <summary>Vérifie si le prochain chunk de données dans le stream correspond à la chaine en paramètre</summary>
		/// <returns>Retourne 'true' si les premiers octet du stream sont ceux du paramètre, 'false' si non.</returns>
		public bool CheckMagic(string magic)
		{
			Contract.NotNull(magic, "magic");

			int n = magic.Length;
			if (n == 0) return false;

			if ((m_pos + n) > m_len && FillBuffer() == 0) return false;
			if ((m_pos + n) > m_len) return false;

			if (m_buffer[m_pos] != magic[0]) return false;

			if (n == 1) return true;

			int p = m_pos + 1;
			int k = 1;
			while (k < n)
			{
				if (m_buffer[p++] != magic[k++]) return false;
			}
			return true;
		}

		/// <summary>Vérifie si le prochain octet dans le stream correspond à celui en paramètre</summary>
		/// <returns>Retourne 'true' si le premier octet du stream est celui du paramètre, 'false' si non.</returns>
		public bool CheckMagic(char magic)
		{
			if (m_pos >= m_len && FillBuffer() == 0) return false;
			return m_buffer[m_pos] == magic;
		}

		/// <summary>Lit dans le stream jusqu'a trouver un octet différent de celui en paramètre.</summary>
		/// <returns>Retourne la longueur de la séquence répétant l'octet en paramètre, -1 si end-of-file</returns>
		public int FindFirstNot(byte code)
		{
			if (m_pos >= m_len && FillBuffer() == 0) return -1;
			int p = m_pos;
			int r = p;

			int e = m_len;
			var b = m_buffer;

			while (r < e)
			{
				if (b[r] != code) return r - p;
				r++;
			}

			return e - p;
		}

		/// <summary>Cherche l'octet en paramètre, sur une plage défini de N octets, à partir du début du stream</summary>
		/// <returns>Position de l'octet en paramètre à partir de l'offset du curseur, ou -1 si non trouvé</returns>
		public int FindNext(byte code, int range)
		{
			if ((m_pos + range) > m_len)
			{
				FillBuffer();
				if (m_pos >= m_len) return -1;
			}
			int p = m_pos;
			while (p < m_len)
			{
				if (m_buffer[p] == code) return (p - m_pos);
				p++;
				range--;
				if (range == 0) return -1;
			}
			return m_len - m_pos;
		}

		/// <summary>Cherche une chaine en paramètre, sur une plage défini de N octets, à partir du début du stream</summary>
		/// <returns>Position de la chaine en paramètre à partir de l'offset du curseur, ou -1 si non trouvé</returns>
		public int FindNext(byte[] buffer, int range)
		{
			Contract.NotNull(buffer, "buffer");

			int c = buffer.Length; // longueur de la chaine à trouver
			if (c == 0) return -1;
			byte b = buffer[0];
			if (c == 1) return FindNext(b, range);

			if (m_pos + range > m_len)
			{
				FillBuffer();
				if (m_pos >= m_len) return -1;
			}

			int p = m_pos;
			while (p < m_len)
			{
				if ((m_buffer[p] == b) && (p + c) < m_len)
				{
					bool failed = false;
					for (int i = 1; i < c; i++)
					{
						if (m_buffer[p + i] != buffer[i])
						{
							failed = true;
							break;
						}
					}
					if (!failed)
					{
						return (p - m_pos);
					}
				}
				p++;
				range--;
				if (range == 0) return -1;
			}
			return m_len - m_pos;
		}

		/// <summary>Cherche une chaine en paramètre, sur une plage défini de N octets, à partir du début du stream</summary>
		/// <returns>Position de la chaine en paramètre à partir de l'offset du curseur, ou -1 si non trouvé</returns>
		public int FindNext(string token, int range)
		{
			Contract.NotNull(token, "token");
			if (token.Length == 0) return -1;
			return FindNext(Encoding.ASCII.GetBytes(token), range);
		}

		/// <summary>Version bastard du FindNext en RAW pour EPSON ECE: on cherche \XF0\X1D ou \XF0\X0C\X1D</summary>
		public int SpecialFindEpsonEce(int range)
		{
			if ((m_pos + range) > m_len)
			{
				FillBuffer();
				if (m_pos >= m_len) return -1;
			}
			int p = m_pos;
			while (p < (m_len - 1))
			{
				if (m_buffer[p] == 0xF0)
				{
					int c = m_buffer[p + 1];
					if (c == 0x1D)
					{ // A)
						return (p - m_pos);
					}
					if ((c == 0x0C) && (p < (m_len - 2)) && (m_buffer[p + 2] == 0x1D))
					{ // B)
						return (p - m_pos);
					}
				}
				p++;
				range--;
				if (range == 0) return -1;
			}
			return m_len - m_pos;
		}
		#endregion

		#region Segmented Stream Support...

		public bool IsSegmented { get { return m_segmented; } set { m_segmented = value; m_segments = null; } }

		public void AddSegment(long position, long length)
		{
			var list = m_segments;
			if (list == null) m_segments = list = new FileSegmentList();
			list.Add(new Segment(position, length));
		}

		public void CloseSegment()
		{
			if (!m_segmented) throw new InvalidOperationException("Must set IsSegmented to true before closing the segments");
			if (m_segments == null)
			{ // automatically add the whole stream as segment !
				AddSegment(0, m_stream.Length);
				return;
			}
			else
			{
				m_segments.RealLength = m_stream.Length;
				m_segments.Compute();
				m_segments.Reset(m_stream);
			}
			m_filePos = 0;
			m_pos = m_len = 0;
			m_blockEof = false;
			FillBuffer();
		}

		public void SetSegmentList(FileSegmentList segments)
		{
			Contract.NotNull(segments, "segments");
			m_segmented = true;
			m_segments = segments;
			CloseSegment();
		}

		#endregion

		#region Support for Out-Of-Band buffer reads

		/// <summary>Reads a buffer from the stream without modifying the Position, or altering the buffer cache</summary>
		public byte[] ReadOutOfBandBuffer(long position, int length)
		{
			if (position < 0) throw new ArgumentOutOfRangeException("position", position, "Cannot read before the start of the file");
			if (length <= 0) throw new ArgumentException("length must be greater than zero", "length");

			var buffer = new byte[length];
			long oldPosition = m_stream.Position;

			if (position != oldPosition)
				m_stream.Seek(position, SeekOrigin.Begin);
			try
			{
				int read = m_stream.Read(buffer, 0, buffer.Length);

				if (read <= 0) return null;

				if (read != buffer.Length)
				{ // maybe read a bit less ...
					var temp = new byte[read];
					System.Array.Copy(buffer, 0, temp, 0, read);
					buffer = temp;
				}
			}
			finally
			{
				m_stream.Seek(oldPosition, SeekOrigin.Begin);
			}

			return buffer;
		}

		#endregion
	}
}
