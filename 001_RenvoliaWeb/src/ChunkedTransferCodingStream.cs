namespace Renvolia.Web
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Input Stream that reads "chunked" data (when Transfer-Encoding: chunked is used for both HTTP request and response)</summary>
	public class ChunkedTransferCodingInputStream : Stream
	{
		/// <summary>
		/// States cycle NEED_SIZE -&gt; HAS_DATA -&gt; END_CHUNK -&gt; NEED_SIZE until a zero-size
		/// chunk, a malformed frame or an inner EOF moves to EOF.
		/// </summary>
		private const int STATE_NEED_SIZE = 0;		// Must read a chunk length
		private const int STATE_HAS_DATA = 1;		// Current chunk has data still pending
		private const int STATE_END_CHUNK = 2;		// After chunk data, we must read the remaining CR-LF
		private const int STATE_EOF = 3;			// There is no more data to read

		public ChunkedTransferCodingInputStream(Stream stream, bool keepOpened)
		{
			Contract.NotNull(stream, nameof(stream));
			if (!stream.CanRead) throw new ArgumentException("Inner Stream is not readable or already closed", nameof(stream));

			this.InnerStream = stream;
			this.KeepOpened = keepOpened;
		}

		/// <summary>Underlying stream</summary>
		public Stream InnerStream { get; private set; }

		public bool KeepOpened { get; set; }

		/// <summary>Current state of the decoder</summary>
		private int m_state;
		/// <summary>Total bytes that were read</summary>
		private long m_read;
		/// <summary>Set to true if Dispose() has been called</summary>
		private bool m_disposed;
		/// <summary>Current position in the chunk</summary>
		private int m_chunkPos;
		/// <summary>Size of current chunk</summary>
		private int m_chunkSize;

		#region Stream Implementation

		public override bool CanRead => !m_disposed;

		public override bool CanWrite => false;

		public override bool CanSeek => false;

		private bool ReadCrLf()
		{
			if (this.InnerStream.ReadByte() != '\r') return false;
			return this.InnerStream.ReadByte() == '\n';
		}

		/// <summary>
		/// Parses hex digits up to LF, skipping CR wherever it appears. For example, "1A\r\n" gives
		/// 26. It returns -1 on inner EOF, on any non-hex character (including a ';' extension) or
		/// on overflow.
		/// </summary>
		private int ReadSize()
		{
			int size = 0;
			while (true)
			{
				int ch = this.InnerStream.ReadByte();
				if (ch < 0) return -1; //EOF
				if (ch == '\n') return size;

				if (ch == '\r') continue; //ignore \r

				// This check runs before the shift. Any size above 0x7FFFFFF would overflow an int
				// once shifted left by 4.
				if (size > (int.MaxValue >> 4)) return -1; //chunk size does not fit in an int

				if (ch >= '0' && ch <= '9') //digit
					size = (size << 4) + (ch - '0');
				else if (ch is >= 'A' and <= 'F') //letter hex (upper)
					size = (size << 4) + 10 + (ch - 'A');
				else if (ch is >= 'a' and <= 'f') //letter hex (lower)
					size = (size << 4) + 10 + (ch - 'a');
				else //invalid character
					break;
			}

			return -1;
		}

		/// <summary>Moves to the next chunk if necessary</summary>
		/// <returns>False if we are at EOF</returns>
		private bool EnsureHasChunk()
		{
			switch (m_state)
			{
				case STATE_NEED_SIZE:
				{ // read chunk size from stream
					int sz = this.ReadSize();
					if (sz < 0)
					{ // EOF
						SetEof();
						return false;
					}

					m_chunkPos = 0;
					m_chunkSize = sz;
					// A zero-size chunk ends the body. The CRLF that follows it is consumed so the
					// inner stream is positioned past the body.
					if (sz == 0)
					{
						SetEof();
						//note: there should be one last CrLf after the end chunk (?)
						ReadCrLf();
						return false;
					}
					else
					{
						m_state = STATE_HAS_DATA;
						return true;
					}
				}

				case STATE_HAS_DATA:
				{ // already have data in current chunk  ?
					// Once a chunk is exhausted, the recursion reads its CRLF and the next size.
					// Callers therefore only ever see a chunk with pending data, or EOF.
					if (m_chunkPos >= m_chunkSize)
					{
						this.m_state = STATE_END_CHUNK;
						this.m_chunkPos = this.m_chunkSize = 0;
						return EnsureHasChunk();
					}
					return true;
				}

				case STATE_END_CHUNK:
				{ // read end of last chunk
					// A missing CRLF after chunk data is treated as the end of the stream, not as
					// an error.
					if (!ReadCrLf())
					{
						SetEof();
						return false;
					}
					this.m_state = STATE_NEED_SIZE;
					return EnsureHasChunk();
				}

				default:
				{
					Contract.Debug.Fail();
					return false;
				}
			}

		}

		public void SetEof()
		{
			m_state = STATE_EOF;
			m_chunkSize = m_chunkPos = 0;
		}

		/// <summary>Copy some bytes from an existing array</summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckNotClosed();

			int read = 0;
			while (count > 0 && this.EnsureHasChunk())
			{
				// Reads never go past the current chunk, so the trailing CRLF and the next size
				// line are never returned as data.
				int len = Math.Min(count, m_chunkSize - m_chunkPos);
				int r = this.InnerStream.Read(buffer, offset, len);
				// If the inner stream ends mid-chunk, this stream ends too. Bytes already copied
				// in this call are still returned.
				if (r == 0)
				{
					SetEof();
					break;
				}

				count -= r;
				offset += r;
				m_chunkPos += r;
				read += r;
			}
			// m_read backs Position, counting decoded bytes only.
			m_read += read;

			return read;
		}

		public override int ReadByte()
		{
			if (!EnsureHasChunk()) return -1;

			int res = this.InnerStream.ReadByte();
			if (res >= 0)
			{
				++m_chunkPos;
				++m_read;
			}
			else
			{
				this.SetEof();
			}

			return res;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void WriteByte(byte value)
		{
			throw new NotSupportedException();
		}

		public override bool CanTimeout => this.InnerStream.CanTimeout;

		#region Support...

		/// <summary>Get or set the position, in bytes, in the stream</summary>
		/// <remarks>Only get property is supported, and will returns the number of bytes that were read so far</remarks>
		public override long Position
		{
			get => m_read;
			set => throw new NotSupportedException();
		}

		/// <summary>Not supported for this type of stream</summary>
		public override long Length => throw new NotSupportedException();

		/// <summary>Not supported for this type of stream</summary>
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

		/// <summary>Not supported for this type of stream</summary>
		public override void Flush() { throw new NotSupportedException(); }

		/// <summary>Not supported for this type of stream</summary>
		public override void SetLength(long value) { throw new NotSupportedException(); }
		#endregion

		#region Internal Helpers...

		/// <summary>Throw an exception is the stream is closed</summary>
		private void CheckNotClosed()
		{
			if (m_disposed) throw ThrowHelper.InvalidOperationException("Stream has already been closed");
		}

		/// <summary>Close everything...</summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The inner stream is disposed once at most, and only when KeepOpened is false.
				if (!m_disposed && this.InnerStream != null && !this.KeepOpened) this.InnerStream.Dispose();
			}
			m_disposed = true;
			this.InnerStream = null!;
		}

		#endregion

		#endregion
	}

	/// <summary>Output Stream that encodes data as "chunked" data (when Transfer-Encoding: chunked is used for either a HTTP request or response)</summary>
	/// <remarks>See http://tools.ietf.org/html/rfc2616#section-3.6.1 for more information</remarks>
	[DebuggerDisplay("Buffer={m_offset}/{m_capacity}, Written={m_written}")]
	public sealed class ChunkedTransferCodingOutputStream : Stream
	{
		static readonly byte[] s_hexes = { (byte)'0', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9', (byte)'A', (byte)'B', (byte)'C', (byte)'D', (byte)'E', (byte)'F' };
		static readonly byte[] s_lastChunk = { (byte)'0', (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };

		/// <summary>
		/// Ten bytes are reserved before the data: up to 8 hex digits for an int size plus CRLF.
		/// Two bytes are reserved after the data for its CRLF.
		/// </summary>
		private const int START_OFFSET = 10;
		private const int END_OFFSET = 2;
		private const int DEFAULT_BUFFER_SIZE = 4096;

		#region Private Fields...

		private readonly byte[] m_buffer;
		private int m_offset;
		private readonly int m_capacity;
		private bool m_lastSent;
		private long m_written;
		private int m_chunks;
		private bool m_disposed;
		private bool m_lastIoFailed;

		#endregion

		#region Stream Properties / Methods ...

		public Func<Slice, CancellationToken, Task>? DataLogger { get; set; }

		public bool HasSentData => m_chunks > 0;

		public int ChunksSent => m_chunks;

		public bool LastIoFailed => m_lastIoFailed;

		public ChunkedTransferCodingOutputStream(Stream stream, Func<Task>? onAfterSendLastChunk = null, int bufferSize = 0)
		{
			Contract.NotNull(stream, nameof(stream));
			if (!stream.CanWrite) throw new ArgumentException("Inner Stream is not writable or already closed", nameof(stream));

			if (bufferSize == 0) bufferSize = DEFAULT_BUFFER_SIZE;
			if (bufferSize < 16) throw new ArgumentException("Buffer size must be at least 16 bytes", nameof(bufferSize));

			this.InnerStream = stream;
			// Disposing this stream leaves the inner stream open unless KeepOpened is cleared.
			this.KeepOpened = true; // see http://stackoverflow.com/questions/756298/using-streams-in-net-when-do-i-have-to-close-dispose

			m_buffer = new byte[bufferSize];
			// For example, the default 4096-byte buffer carries at most 4084 data bytes per chunk,
			// and the 16-byte minimum leaves 4.
			m_capacity = bufferSize - START_OFFSET - END_OFFSET;
			m_onAfterSendLastChunk = onAfterSendLastChunk;
		}

		public bool AutoFlush { get; set; }

		public bool DisableBuffering { get; set; }

		private readonly Func<Task>? m_onAfterSendLastChunk;

		public bool KeepOpened { get; set; }

		public Stream InnerStream { get; private set; }

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			if (count <= 0) return;

			if (offset < 0 || offset >= buffer.Length) throw new ArgumentException("Offset must be inside the buffer", nameof(offset));
			if (offset + count > buffer.Length) throw new ArgumentException("Not enough data in the buffer", nameof(count));

			cancellationToken.ThrowIfCancellationRequested();

			CheckNotClosed();

			// A buffer left full by an earlier call is sent before any new bytes are copied.
			if (m_offset >= m_capacity)
			{ // data buffer is already full, send now
				await SendChunkAsync(false, cancellationToken).ConfigureAwait(false);
			}

			int src_pos = offset;
			while (count > 0)
			{
				int len = Math.Min(m_capacity - m_offset, count);

				Buffer.BlockCopy(buffer, src_pos, m_buffer, START_OFFSET + m_offset, len);

				src_pos += len;
				count -= len;
				m_written += len;
				m_offset += len;

				// With DisableBuffering set, every copied piece goes out as its own chunk and is
				// flushed immediately.
				if (DisableBuffering || m_offset >= m_capacity) await SendChunkAsync(DisableBuffering, cancellationToken).ConfigureAwait(false);
			}
		}

		public override unsafe void Write(byte[] buffer, int offset, int count)
		{
			if (count <= 0) return;

			if (offset < 0 || offset >= buffer.Length) throw new ArgumentException("Offset must be inside the buffer", nameof(offset));
			if (offset + count > buffer.Length) throw new ArgumentException("Not enough data in the buffer", nameof(count));

			CheckNotClosed();

			if (m_offset >= m_capacity)
			{ // data buffer is already full, send now
				SendChunk(false);
			}

			int src_pos = offset;
			while (count > 0)
			{
				int len = Math.Min(m_capacity - m_offset, count);

				fixed (byte* src = &buffer[src_pos])
				fixed (byte* dest = &m_buffer[START_OFFSET + m_offset])
				{
					// The data stops at m_capacity, which always leaves END_OFFSET bytes for the
					// trailing CRLF.
					Buffer.MemoryCopy(src, dest, m_buffer.Length - START_OFFSET - m_offset, len);
				}

				src_pos += len;
				count -= len;
				m_written += len;
				m_offset += len;

				// should we send right away ?
				if (DisableBuffering || m_offset >= m_capacity) SendChunk(DisableBuffering);
			}
		}

		public override void Flush()
		{
			CheckNotClosed();

			if (m_offset > 0)
			{ // send pending data, and add flush to the network stream
				SendChunk(true);
			}
			else
			{ // only flush the inner stream
				FlushInner();
			}
		}

		public override Task FlushAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			CheckNotClosed();

			if (m_offset > 0)
			{ // send pending data, and add flush to the network stream
				return SendChunkAsync(true, cancellationToken);
			}
			else
			{ // only flush the inner stream
				return FlushInnerAsync(cancellationToken);
			}
		}

		private Task FlushInnerAsync(CancellationToken cancellationToken)
		{
			// NetworkStream does not support flushing
			if (this.InnerStream is System.Net.Sockets.NetworkStream) return Task.CompletedTask;
			return this.InnerStream.FlushAsync(cancellationToken);
		}

		private void FlushInner()
		{
			// NetworkStream does not support flushing
			if (!(this.InnerStream is System.Net.Sockets.NetworkStream)) this.InnerStream.Flush();
		}

		public override bool CanSeek => false;

		public override bool CanRead => false;

		public override bool CanWrite => !m_disposed;

		public override long Position
		{
			get
			{
				return m_written; 
			}
			set { throw new NotSupportedException(); }
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override int ReadByte()
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int WriteTimeout
		{
			get { return this.InnerStream.WriteTimeout; }
			set { this.InnerStream.WriteTimeout = value; }
		}

		public override bool CanTimeout => this.InnerStream.CanTimeout;

		#endregion

		/// <summary>Encode the size of the current chunk</summary>
		private void PackChunkBuffer(out int offset, out int count)
		{
			// Marker at the end of the chunk
			// - \r\n
			m_buffer[m_offset + START_OFFSET + 0] = 13;
			m_buffer[m_offset + START_OFFSET + 1] = 10;

			// Header at the start of the chunk

			const int S = START_OFFSET - 3;

			// S is 7, so the header's CRLF sits at indexes 8 and 9, directly before the data at
			// index 10.
			m_buffer[S + 1] = 13;
			m_buffer[S + 2] = 10;

			// The Hexadecimal representation of the chunk length
			int pos = S;
			// Digits are written backwards from index 7. For example, 300 bytes (0x12C) put
			// '1','2','C' at 5..7, so offset is 5 and count is 300 + 12 - 5 = 307.
			int value = m_offset;
			do
			{
				m_buffer[pos--] = s_hexes[value & 0xF];
				value >>= 4;
			} while (value > 0);

			offset = pos + 1;
			count = m_offset + (START_OFFSET + END_OFFSET - offset);
		}

		/// <summary>Add a "chunked" encoded packet to the stream</summary>
		/// <param name="forceFlush"></param>
		private async Task SendChunkAsync(bool forceFlush, CancellationToken cancellationToken)
		{
			// An empty buffer sends nothing, because a zero-size chunk would end the body.
			if (m_offset <= 0) return;

			CheckCanStillSend();

			PackChunkBuffer(out int offset, out int count);

			// This'll cause an exception to be thrown if sending a chunk fails in any way...typically they will fail if the client aborts the connection..
			try
			{
				// Send it!
				await this.InnerStream.WriteAsync(m_buffer, offset, count, cancellationToken).ConfigureAwait(false);
				if (forceFlush || this.AutoFlush) await this.FlushInnerAsync(cancellationToken).ConfigureAwait(false);
				// Only chunks written without an exception are counted, and HasSentData depends on
				// this count.
				this.m_chunks++;
			}
			catch (Exception)
			{
				// Any failure latches m_lastIoFailed. After that, every send throws, and Dispose
				// skips the terminating chunk.
				m_lastIoFailed = true;
				throw;
			}

			// trace the encoded data
			var dataLogger = this.DataLogger;
			// The logger sees the encoded chunk, header and CRLF included. It runs before m_offset
			// is reset, so the buffer is still intact.
			if (dataLogger != null) await dataLogger(m_buffer.AsSlice(offset, count), cancellationToken).ConfigureAwait(false);

			// reset the buffer
			m_offset = 0;
		}

		/// <summary>Add a "chunked" encoded packet to the stream</summary>
		/// <param name="forceFlush"></param>
		private void SendChunk(bool forceFlush)
		{
			if (m_offset <= 0) return;

			CheckCanStillSend();

			PackChunkBuffer(out int offset, out int count);

			// This'll cause an exception to be thrown if sending a chunk fails in any way...typically they will fail if the client aborts the connection..
			try
			{
				// Send it!
				this.InnerStream.Write(m_buffer, offset, count);
				if (forceFlush || this.AutoFlush) this.FlushInner();
				this.m_chunks++;
			}
			catch (Exception)
			{
				m_lastIoFailed = true;
				throw;
			}

			// trace the encoded data
			this.DataLogger?.Invoke(m_buffer.AsSlice(offset, count), CancellationToken.None).GetAwaiter().GetResult();

			// reset the buffer
			m_offset = 0;
		}

		private async Task SendLastChunkAsync(CancellationToken cancellationToken)
		{
			CheckCanStillSend();
			if (m_offset > 0)
			{
				//there is still data in the buffer...
				await SendChunkAsync(false, cancellationToken).ConfigureAwait(false);
			}

			// This'll cause an exception to be thrown if sending a chunk fails in any way...typically they will fail if the client aborts the connection..
			try
			{
				// Send it!
				await this.InnerStream.WriteAsync(s_lastChunk, 0, s_lastChunk.Length, cancellationToken).ConfigureAwait(false);
				if (this.AutoFlush) await this.FlushInnerAsync(cancellationToken).ConfigureAwait(false);
				this.m_chunks++;
			}
			catch (Exception)
			{
				m_lastIoFailed = true;
				throw;
			}

			// trace the encoded data
			if (this.DataLogger != null) await this.DataLogger(s_lastChunk.AsSlice(), cancellationToken).ConfigureAwait(false);

			// After this flag is set, every further send throws through CheckCanStillSend.
			m_lastSent = true;
			// The callback runs only after the terminating chunk has been written and logged.
			if (m_onAfterSendLastChunk != null) await m_onAfterSendLastChunk();
		}

		/// <summary>Clear the buffer (only pending data)</summary>
		/// <returns>True if some data on the buffer was cleared, false if the buffer was already empty.</returns>
		public bool Clear()
		{
			CheckNotClosed();
			CheckCanStillSend();

			bool cleared = false;
			if (m_offset > 0)
			{
				// Only unsent bytes are discarded, and Position is rolled back by the same amount.
				// Chunks already sent cannot be withdrawn.
				m_written -= m_offset;
				m_offset = 0;
				cleared = true;
			}
			return cleared;
		}

		#region Internal Helpers...

		/// <summary>Throw an exception is the stream is closed</summary>
		private void CheckNotClosed()
		{
			if (m_disposed) throw new InvalidOperationException("Stream has already been closed");
		}

		/// <summary>Throw an exception is the last chunk has been sent, or if a previous write operation failed</summary>
		private void CheckCanStillSend()
		{
			if (m_lastSent) throw new InvalidOperationException("Last chunk has already been sent");
			if (m_lastIoFailed) throw new InvalidOperationException("Last IO operation has failed");
		}

		/// <summary>Close everything...</summary>
		protected override void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				try
				{
					if (disposing && InnerStream != null)
					{
						// The terminating chunk is written only once, and never after a failed
						// write. Here it runs synchronously over the async path.
						try
						{
							if (!m_lastSent && !m_lastIoFailed)
							{ // flush the last chunk!
								SendLastChunkAsync(CancellationToken.None).GetAwaiter().GetResult();
							}
						}
						finally
						{
							if (!KeepOpened) { InnerStream.Dispose(); }
						}
					}
				}
				finally
				{
					// The stream counts as disposed even if writing the terminating chunk threw.
					m_disposed = true;
					this.InnerStream = null!;
				}
			}
		}

		public async Task CloseAsync(CancellationToken cancellationToken)
		{
			if (!m_disposed)
			{
				try
				{
					// This local copy is needed because the finally block clears InnerStream.
					var stream = this.InnerStream;
					if (stream != null)
					{
						if (!m_lastSent && !m_lastIoFailed)
						{ // flush the last chunk!
							try
							{
								await SendLastChunkAsync(cancellationToken).ConfigureAwait(false);
							}
							catch
							{
								if (!KeepOpened) { stream.Dispose(); }
								throw;
							}
						}

						// dispose only if we decide to
						if (!KeepOpened) { await DisposeInnerStream(stream); }
					}
				}
				finally
				{
					m_disposed = true;
					this.InnerStream = null!;
				}
			}
		}

		private static Task DisposeInnerStream(Stream stream)
		{
			// No token is passed, so a canceled close still disposes the stream.
			return Task.Run(() => stream.Dispose());
		}

		#endregion
	}

}
