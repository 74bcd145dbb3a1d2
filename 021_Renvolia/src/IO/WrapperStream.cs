using System;
using System.IO;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.IO
{
	/// <summary>
	/// Passes every call to another stream, and decides whether closing this stream closes the other one
	/// </summary>
	public sealed class WrapperStream : Stream
	{
		private Stream? m_stream;
		private readonly StreamClosingMode m_mode;
		private IDisposable? m_owner;

		/// <param name="stream">Wrapped stream</param>
		/// <param name="leaveOpen">If true, closing this stream leaves <paramref name="stream"/> open</param>
		public WrapperStream(Stream stream, bool leaveOpen)
			: this(stream, leaveOpen ? StreamClosingMode.LeaveOpen : StreamClosingMode.CloseUnderlying, null)
		{ }

		/// <param name="stream">Wrapped stream</param>
		/// <param name="mode">What closing this stream does to <paramref name="stream"/></param>
		/// <param name="owner">Object that holds <paramref name="stream"/> (ex: its archive), disposed with this stream</param>
		public WrapperStream(Stream stream, StreamClosingMode mode, IDisposable? owner)
		{
			Contract.NotNull(stream);
			m_stream = stream;
			m_mode = mode;
			m_owner = owner;
		}

		private Stream Inner => m_stream ?? throw new ObjectDisposedException(nameof(WrapperStream));

		public override bool CanRead => m_stream?.CanRead ?? false;
		public override bool CanSeek => m_stream?.CanSeek ?? false;
		public override bool CanWrite => m_stream?.CanWrite ?? false;
		public override long Length => Inner.Length;

		public override long Position
		{
			get => Inner.Position;
			set => Inner.Position = value;
		}

		public override void Flush() => Inner.Flush();
		public override int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);
		public override long Seek(long offset, SeekOrigin origin) => Inner.Seek(offset, origin);
		public override void SetLength(long value) => Inner.SetLength(value);
		public override void Write(byte[] buffer, int offset, int count) => Inner.Write(buffer, offset, count);

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_stream != null)
			{
				var stream = m_stream;
				m_stream = null;
				if (m_mode == StreamClosingMode.CloseUnderlying) stream.Dispose(); else stream.Flush();
				m_owner?.Dispose();
				m_owner = null;
			}
			base.Dispose(disposing);
		}
	}
}
