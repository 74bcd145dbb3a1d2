/*
 * Accepts clear bytes, buffers them until a full ChunkLength chunk has built up, and hands each
 * chunk to Manager.PrepareChunk, which fills reusable header and protected writers that are
 * appended to the tracker's stream. A session starts at Init, which continues the chunk numbering
 * and total size from the existing header. The session ends at Flush: any partial chunk is
 * written, PackHeader builds the final header plus optional extra data, the extra data goes after
 * the chunks, and the header is written at the offset PackHeader returns. Flush then disposes the
 * tracker, so a later Write opens a new session. Dispose flushes an open session and releases the
 * encryptor.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Memory;

	/// <summary>
	/// Represents a stream that encrypt and compress a clear content.
	/// </summary>
	public class SecuredDataWritableStream : Stream
	{
		private SecureFileTracker m_tracker;
		/// <summary>
		/// Counts the bytes accepted by Write in this instance; SetLength overwrites it and
		/// Position reports it.
		/// </summary>
		private long m_length;
		/// <summary>
		/// Holds the clear bytes of the chunk being filled, never more than ChunkLength.
		/// </summary>
		private SliceWriter m_bufferWriter;
		/// <summary>
		/// Together with the next two, these are scratch writers passed by ref to PrepareChunk and
		/// PackHeader and reused across chunks.
		/// </summary>
		private SliceWriter m_compressedWriter;
		private SliceWriter m_protectedWriter;
		private SliceWriter m_headerWriter;
		private ISecuredDataEncryptor m_encryptor;
		/// <summary>
		/// Passed by ref to PrepareChunk, which may replace it.
		/// </summary>
		private byte[] m_tmpBuffer;
		private bool m_disposed;

		/// <summary>
		/// Both start from the existing header's ChunkCount and TotalLength and grow with each
		/// chunk written; PackHeader receives them.
		/// </summary>
		private int m_currentChunkIndex;
		private long m_totalSize;

		public SecuredDataManager Manager { get; }

		public string Id { get; }

		public SecuredDataWritableStream(SecuredDataManager mngr, string id)
		{
			Manager = mngr;
			Id = id;

			m_bufferWriter = default(SliceWriter);
			m_compressedWriter = default(SliceWriter);
			m_protectedWriter = default(SliceWriter);
			m_headerWriter = default(SliceWriter);
			m_tmpBuffer = null;
		}

		public async Task InitAsync(CancellationToken ct)
		{
			m_tracker = await Manager.CreateOrRetrieveAsync(Id, ct);

			m_encryptor = m_tracker.Protector.CreateEncryptor();
			m_currentChunkIndex = m_tracker.Header.ChunkCount;
			m_totalSize = m_tracker.Header.TotalLength;
		}

		public void Init()
		{
			m_tracker = Manager.CreateAndRetrieve(Id);

			m_encryptor = m_tracker.Protector.CreateEncryptor();
			m_currentChunkIndex = m_tracker.Header.ChunkCount;
			m_totalSize = m_tracker.Header.TotalLength;
		}

		public override bool CanRead => false;

		public override bool CanSeek => false;

		public override bool CanWrite => true;

		public override long Length => m_length;

		public override long Position
		{
			get { return Length; }
			set { throw new InvalidOperationException("SecuredDataWritableStream is not seekable"); }
		}

		public override void SetLength(long value) => m_length = value;

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (m_tracker == null)
			{
				Init();
			}

			var remaining = count;

			while (remaining > 0)
			{
				// With ChunkLength 4096, 4000 bytes buffered and count 200: 96 bytes fill the
				// chunk and it is written, then the next pass puts the remaining 104 into the
				// emptied buffer.
				var available = m_tracker.Header.ChunkLength - m_bufferWriter.Position;
				var write = Math.Min(available, remaining);
				m_bufferWriter.WriteBytes(new ReadOnlySpan<byte>(buffer, offset, write));
				remaining -= write;
				offset += write;
				m_length += write;

				// Only a completely filled buffer is emitted here; a partial chunk waits until
				// Flush.
				if (write == available)
				{
					WriteChunk();
				}
			}
		}

		private void WriteChunk()
		{
			// The chunk is taken before Reset empties the buffer; its Count is added to
			// m_totalSize afterwards.
			var chunk = m_bufferWriter.ToSlice();

			Manager.PrepareChunk(m_tracker, m_encryptor, chunk, m_currentChunkIndex, ref m_tmpBuffer, ref m_compressedWriter, ref m_protectedWriter, ref m_headerWriter);

			m_bufferWriter.Reset();
			// Each chunk is stored as its header bytes followed by its protected bytes, in this
			// order.
			m_tracker.Stream.Write(m_headerWriter.Buffer, 0, m_headerWriter.Position);
			m_tracker.Stream.Write(m_protectedWriter.Buffer, 0, m_protectedWriter.Position);
			m_totalSize += chunk.Count;
			m_currentChunkIndex++;
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
		{
			if (m_tracker == null)
			{
				await InitAsync(ct);
			}

			var remaining = count;

			while (remaining > 0)
			{
				var available = m_tracker.Header.ChunkLength - m_bufferWriter.Position;
				var write = Math.Min(available, remaining);
				m_bufferWriter.WriteBytes(new ReadOnlySpan<byte>(buffer, offset, write));
				remaining -= write;
				offset += write;
				m_length += write;

				if (write == available)
				{
					await WriteChunkAsync(ct);
				}
			}
		}

		private async Task WriteChunkAsync(CancellationToken ct)
		{
			var chunk = m_bufferWriter.ToSlice();

			Manager.PrepareChunk(m_tracker, m_encryptor, chunk, m_currentChunkIndex, ref m_tmpBuffer, ref m_compressedWriter, ref m_protectedWriter, ref m_headerWriter);

			m_bufferWriter.Reset();
			await m_tracker.Stream.WriteAsync(m_headerWriter.Buffer, 0, m_headerWriter.Position, ct);
			await m_tracker.Stream.WriteAsync(m_protectedWriter.Buffer, 0, m_protectedWriter.Position, ct);
			m_totalSize += chunk.Count;
			m_currentChunkIndex++;
		}

		/// <summary>
		/// Flush does nothing without an open tracker. It ends the session by writing the header and disposing
		/// the tracker.
		/// </summary>
		public override void Flush()
		{
			// No tracker means the stream was never initialized or is already flushed, so there is
			// nothing to finish.
			if (m_tracker == null)
			{
				return;
			}

			if (m_bufferWriter.Position > 0)
			{
				WriteChunk();
			}

			// eof marks the end of the last chunk and is handed to PackHeader.
			long eof = m_tracker.Stream.Position;
			var extraWriter = default(SliceWriter);
			int offset = Manager.PackHeader(m_tracker, m_totalSize, m_currentChunkIndex, eof, ref m_headerWriter, ref extraWriter, ref m_protectedWriter, ref m_compressedWriter);

			// Append the extra header data
			if (extraWriter.Position > 0)
			{
				// Extra header data goes after the chunks, and eof moves to its end.
				m_tracker.Stream.Write(extraWriter.Buffer, 0, extraWriter.Position);
				eof = m_tracker.Stream.Position;
			}

			// Write at the beginning of the file
			m_tracker.Stream.Seek(offset, SeekOrigin.Begin);
			m_tracker.Stream.Write(m_headerWriter.Buffer, 0, m_headerWriter.Position);
			m_tracker.Stream.Seek(eof, SeekOrigin.Begin);

			// set the new bytes in the store
			if (m_tracker.Stream is ExpandableMemoryStream ems && Manager.Store is MemorySecuredDataStore mdss)
			{
				mdss.UpdateContent(m_tracker.Identifier, ems.Content);
			}

			// Nulling the tracker ends the session; a later Write calls Init again and rereads the
			// header.
			m_tracker.Dispose();
			m_tracker = null;
		}
		public override async Task FlushAsync(CancellationToken ct)
		{
			if (m_tracker == null)
			{
				return;
			}

			if (m_bufferWriter.Position > 0)
			{
				// Async twin of Flush with the same steps and order.
				await WriteChunkAsync(ct);
			}

			long eof = m_tracker.Stream.Position;
			var extraWriter = default(SliceWriter);
			int headerOffset = Manager.PackHeader(m_tracker, m_totalSize, m_currentChunkIndex, eof, ref m_headerWriter, ref extraWriter, ref m_protectedWriter, ref m_compressedWriter);

			// Append the extra header data
			if (extraWriter.Position > 0)
			{
				await m_tracker.Stream.WriteAsync(extraWriter.Buffer, 0, extraWriter.Position, ct);
				eof = m_tracker.Stream.Position;
			}

			// Write at the beginning of the file
			m_tracker.Stream.Seek(headerOffset, SeekOrigin.Begin);
			await m_tracker.Stream.WriteAsync(m_headerWriter.Buffer, 0, m_headerWriter.Position, ct);
			m_tracker.Stream.Seek(eof, SeekOrigin.Begin);

			// set the new bytes in the store
			if (m_tracker.Stream is ExpandableMemoryStream ems && Manager.Store is MemorySecuredDataStore mdss)
			{
				mdss.UpdateContent(m_tracker.Identifier, ems.Content);
			}

			m_tracker.Dispose();
			m_tracker = null;
		}

		protected override void Dispose(bool disposing)
		{
			// m_disposed makes repeated Dispose calls no-ops.
			if (m_disposed) 
				return;

			if (disposing)
			{
				m_disposed = true;
				if (m_tracker != null)
				{
					// Flush disposes and nulls the tracker, so the next line only acts when no
					// flush ran.
					Flush();
				}
				m_tracker?.Dispose();
				m_tracker = null;

				m_encryptor?.Dispose();
				m_encryptor = null;
			}

			base.Dispose(disposing);
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new InvalidOperationException("SecuredDataWritableStream is not seekable...");

		public override int Read(byte[] buffer, int offset, int count) => throw new InvalidOperationException("SecuredDataWritableStream is not readable...");
	}
}
