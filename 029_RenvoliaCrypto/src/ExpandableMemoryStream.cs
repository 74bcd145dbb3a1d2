/*
 * Keeps a stream's bytes in an inner MemoryStream and hands the final content to a
 * MemorySecuredDataStore under a fixed id when the stream is closed. Reads, writes, seeks and
 * length changes all pass straight to the inner stream. Flush does nothing, so the store sees
 * changes only at Close.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.IO;
using Renvolia.Memory;

namespace Renvolia.Crypto
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.HAL;
	using Renvolia.HAL.FileAccess;
	using Renvolia.Spooling;

	public sealed class ExpandableMemoryStream : Stream
	{
		private readonly MemorySecuredDataStore m_store;
		private readonly string m_id;
		private readonly MemoryStream m_stream;

		public ExpandableMemoryStream(MemorySecuredDataStore store, string id, Slice slice)
		{
			m_store = store;
			m_id = id;
			// Capacity leaves 8192 bytes of room past the seeded data, passed through
			// AlignPowerOfTwo with 16; a 1000-byte slice gives 9192 before alignment.
			m_stream = new MemoryStream(BitHelpers.AlignPowerOfTwo(slice.Count + 8192, 16));
			m_stream.Write(slice.Array, slice.Offset, slice.Count);
			// Rewind after seeding so the first read starts at the seeded content rather than at
			// its end.
			m_stream.Seek(0, SeekOrigin.Begin);
		}

		public ExpandableMemoryStream(MemorySecuredDataStore store, string id)
		{
			m_store = store;
			m_id = id;
			m_stream = new MemoryStream();
		}

		public override bool CanSeek => m_stream.CanSeek;

		public override long Position
		{
			get { return m_stream.Position; }
			set { m_stream.Seek(value, SeekOrigin.Begin); }
		}

		public override long Length => m_stream.Length;

		public override long Seek(long offset, SeekOrigin origin)
		{
			return m_stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			m_stream.SetLength(value);
		}


		public override bool CanRead => m_stream.CanRead;

		public override int ReadByte() => m_stream.ReadByte();

		public override int Read(byte[] buffer, int offset, int count) => m_stream.Read(buffer, offset, count);

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => m_stream.ReadAsync(buffer, offset, count, ct);

		public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken ct) => m_stream.CopyToAsync(destination, bufferSize, ct);

		public override bool CanWrite => true;

		public override void WriteByte(byte value) => m_stream.WriteByte(value);

		public override void Write(byte[] buffer, int offset, int count) => m_stream.Write(buffer, offset, count);

		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => m_stream.WriteAsync(buffer, offset, count, ct);


		/// <summary>
		/// Nothing to flush: content reaches the store only in Close.
		/// </summary>
		public override void Flush()
		{ }

		public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

		/// <summary>
		/// The snapshot is taken from the inner stream, so the store update has to happen before
		/// that stream is disposed.
		/// </summary>
		public override void Close()
		{
			var res = m_stream.ToSlice();
			m_store.UpdateContent(m_id, res);
			m_stream.Dispose();
		}

		/// <summary>
		/// Current bytes, read without notifying the store.
		/// </summary>
		public Slice Content => m_stream.ToSlice();
	}
}
