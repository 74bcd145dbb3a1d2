/*
 * Wraps another stream so that a caller-supplied callback runs when the wrapper is closed or
 * disposed, just before the wrapped stream itself is disposed. Every read, write, seek, flush,
 * copy, timeout and capability member forwards straight to the wrapped stream, so apart from
 * disposal the wrapper behaves exactly like it.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// Stream that performs some action on Dispose() and then dispose the parent stream
	/// </summary>
	public sealed class ActOnDisposeStream : Stream, IDisposable
	{
		/// <summary>
		/// Wrapped stream that receives every forwarded call; this wrapper disposes it, so the
		/// wrapper owns it once constructed.
		/// </summary>
		private readonly Stream m_parentStream;
		/// <summary>
		/// Callback that is handed the wrapped stream while it is still open, so it can still
		/// flush, write or read it before disposal.
		/// </summary>
		private readonly Action<Stream> m_onDispose;

		public ActOnDisposeStream(Stream parentStream, Action<Stream> onDispose)
		{
			// Both arguments are required, so a null one fails here rather than on first use or at
			// disposal.
			Contract.NotNull(parentStream, nameof(parentStream));
			Contract.NotNull(onDispose, nameof(onDispose));

			this.m_parentStream = parentStream;
			this.m_onDispose = onDispose;
		}

		/// <inheritdoc />
		public override void Flush()
		{
			this.m_parentStream.Flush();
		}

		/// <inheritdoc />
		public override Task FlushAsync(CancellationToken cancellationToken)
		{
			return m_parentStream.FlushAsync(cancellationToken);
		}

		/// <inheritdoc />
		public override long Seek(long offset, SeekOrigin origin)
		{
			return m_parentStream.Seek(offset, origin);
		}

		/// <inheritdoc />
		public override void SetLength(long value)
		{
			m_parentStream.SetLength(value);
		}

		/// <inheritdoc />
		public override int Read(byte[] buffer, int offset, int count)
		{
			return m_parentStream.Read(buffer, offset, count);
		}

		/// <inheritdoc />
		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return m_parentStream.ReadAsync(buffer, offset, count, cancellationToken);
		}

		/// <inheritdoc />
#pragma warning disable CS0672 // Le membre remplace un membre obsolète
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
#pragma warning restore CS0672 // Le membre remplace un membre obsolète
		{
			return m_parentStream.BeginRead(buffer, offset, count, callback, state);
		}

		/// <inheritdoc />
#pragma warning disable CS0672 // Le membre remplace un membre obsolète
		public override int EndRead(IAsyncResult asyncResult)
#pragma warning restore CS0672 // Le membre remplace un membre obsolète
		{
			return m_parentStream.EndRead(asyncResult);
		}

		/// <inheritdoc />
		public override void Write(byte[] buffer, int offset, int count)
		{
			m_parentStream.Write(buffer, offset, count);
		}

		/// <inheritdoc />
		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return m_parentStream.WriteAsync(buffer, offset, count, cancellationToken);
		}

		/// <inheritdoc />
#pragma warning disable CS0672 // Le membre remplace un membre obsolète
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
#pragma warning restore CS0672 // Le membre remplace un membre obsolète
		{
			return m_parentStream.BeginWrite(buffer, offset, count, callback, state);
		}

		/// <inheritdoc />
#pragma warning disable CS0672 // Le membre remplace un membre obsolète
		public override void EndWrite(IAsyncResult asyncResult)
#pragma warning restore CS0672 // Le membre remplace un membre obsolète
		{
			m_parentStream.EndWrite(asyncResult);
		}

		/// <inheritdoc />
		public override void Close()
		{
			// Close is routed to Dispose so that closing, or Stream.Dispose() (which calls Close),
			// still runs the callback instead of only disposing the wrapped stream.
			this.Dispose();
		}

		/// <inheritdoc />
		public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
		{
			// Copying reads from the wrapped stream directly, not through this wrapper's
			// ReadAsync.
			return m_parentStream.CopyToAsync(destination, bufferSize, cancellationToken);
		}

		/// <inheritdoc />
		public override int ReadByte()
		{
			return m_parentStream.ReadByte();
		}

		/// <inheritdoc />
		public override void WriteByte(byte value)
		{
			m_parentStream.WriteByte(value);
		}

		/// <inheritdoc />
		public new void Dispose()
		{
			// Declared with new and listed again through IDisposable on the class, so a using
			// block on this type calls it; the callback runs first while the wrapped stream is
			// still usable, and if the callback throws the wrapped stream is not disposed.
			m_onDispose(this.m_parentStream);
			this.m_parentStream.Dispose();
		}

		/// <inheritdoc />
		public override int ReadTimeout
		{
			get => this.m_parentStream.ReadTimeout;
			set => this.m_parentStream.ReadTimeout = value;
		}

		/// <inheritdoc />
		public override int WriteTimeout
		{
			get => this.m_parentStream.WriteTimeout;
			set => this.m_parentStream.WriteTimeout = value;
		}

		/// <inheritdoc />
		public override bool CanTimeout => this.m_parentStream.CanTimeout;

		/// <inheritdoc />
		public override bool CanRead => this.m_parentStream.CanRead;

		/// <inheritdoc />
		public override bool CanSeek => this.m_parentStream.CanSeek;

		/// <inheritdoc />
		public override bool CanWrite => this.m_parentStream.CanWrite;

		/// <inheritdoc />
		public override long Length => this.m_parentStream.Length;

		/// <inheritdoc />
		public override long Position { get => this.m_parentStream.Position; set => this.m_parentStream.Position = value; }
	}
}
