using System;
using System.IO;
using System.Diagnostics;

using ThrowHelper = Renvolia.Diagnostics.Contracts.ThrowHelper;


namespace Renvolia.IO
{
	/// <summary>
	/// This stream will mask a part of another read-only, seekable stream as if it was a whole stream
	/// </summary>
	[DebuggerDisplay("Start={m_start}, Size={m_size}, Position={m_baseStream.Position}")]
	public sealed class PartialRealOnlyStream : Stream
	{
		/// <summary>
		/// The slice keeps no position of its own. Its position is the base stream's position minus
		/// m_start, so moving the base stream moves this stream too.
		/// </summary>
		private Stream m_baseStream;
		private long m_start;
		private long m_size;

		/// <summary>
		/// Contruit un Stream sur une partie de la zone mémoire d'un autre stream seekable,
		/// à partir de la position courante de <paramref name="stream"/> et de taille <paramref name="size"/>
		/// </summary>
		/// <param name="stream">Stream original</param>
		/// <param name="size">Taille de la zone à partir de la position courante du stream</param>
		public PartialRealOnlyStream(Stream stream, long size)
			: this(stream, stream.Position, size)
		{ }

		/// <summary>
		/// Contruit un Stream sur une partie de la zone mémoire d'un autre stream seekable,
		/// à partir d'une position de départ <paramref name="start"/> et de taille <paramref name="size"/>
		/// </summary>
		/// <param name="stream">Stream original</param>
		/// <param name="start">Position de départ de la zone dans le stream original</param>
		/// <param name="size">Taille de la zone à partir de la position courante du stream</param>
		public PartialRealOnlyStream(Stream stream, long start, long size)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			if (!stream.CanRead) throw new ArgumentException("Specified stream must be readable", "stream");
			if (!stream.CanSeek) throw new ArgumentException("Specified stream must be seekable", "stream");
			if (start < 0) throw new ArgumentException("Starting offset cannot be below zero", "start");
			if (size < 0) throw new ArgumentException("Size cannot be below zero", "size");

			m_baseStream = stream;
			m_start = start;
			m_size = size;

			// Places the base stream at the start of the slice, so Position begins at 0.
			stream.Position = start;
		}

		protected override void Dispose(bool disposing)
		{
			// Only the reference is dropped; the base stream stays open for its owner.
			m_baseStream = null;
			m_start = m_size = 0;
			base.Dispose(disposing);
		}

		/// <summary>
		/// Taille restante dans ce stream, à partir de la position courante du curseur
		/// </summary>
		public long Remaining { get { return m_baseStream != null ? (m_size + m_start) - m_baseStream.Position : 0; } }

		/// <summary>
		/// Retourne le stream de base
		/// </summary>
		public Stream BaseStream { get { return m_baseStream; } }

		/// <summary>
		/// Retourne le curseur (virtuel) courant sur le stream de base
		/// </summary>
		public long RealPosition { get { return m_baseStream.Position; } }

		public override bool CanRead { get { return m_baseStream != null; } }

		public override bool CanSeek { get { return m_baseStream != null; } }

		public override bool CanWrite { get { return false; } }

		public override long Length { get { return m_size; } }

		public override long Position
		{
			get { return m_baseStream != null ? (m_baseStream.Position - m_start) : 0; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var baseStream = m_baseStream;
			if (baseStream == null) ThrowHelper.ThrowObjectDisposedException<PartialRealOnlyStream>(this);

			long pos = baseStream.Position - m_start;
			// This catches the base stream having been moved before the slice by other code.
			if (pos < 0) throw new InvalidOperationException("Base stream has been seeked out of range!");
			if (pos >= m_size) return 0; // eof
			// Clamps the request to the slice: with size 100, position 90 and count 20, only 10
			// bytes are requested.
			if (pos + count >= m_size) count = (int)(m_size - pos);

			return baseStream.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			var baseStream = m_baseStream;
			if (baseStream == null) ThrowHelper.ThrowObjectDisposedException<PartialRealOnlyStream>(this);

			// From the end, a negative offset counts backwards: offset -10 on size 100 lands at 90.
			if (origin == SeekOrigin.End)
				offset = m_size + offset;
			else if (origin == SeekOrigin.Current)
				offset = baseStream.Position + offset - m_start;
			// The target must stay within 0..size; size itself, the end position, is allowed.
			if (offset < 0) throw new ArgumentException("Cannot seek before the start of the stream", "offset");
			if (offset > m_size) throw new ArgumentException("Cannot seek after the end of the stream", "offset");

			// The base position is converted back to a slice-relative one.
			return baseStream.Seek(m_start + offset, SeekOrigin.Begin) - m_start;
		}

		public override void Flush()
		{
			throw new NotSupportedException("Stream is not writable");
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("Cannot sent stream length");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("Stream is not writable");
		}

	}
}
