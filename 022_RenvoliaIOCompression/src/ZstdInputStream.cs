namespace Renvolia.IO.Compression
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;

#pragma warning disable CA1001 // 'ZstdInputStream' défini un champ qui est un type libérable, mais ne l'implémente pas lui-même
	/// <summary>Stream de décompression au format ZStd</summary>
	public sealed class ZstdInputStream : Stream
	{

		private readonly Stream m_inner;
		private readonly bool m_leaveOpen;
		private IntPtr m_dctx;

		/// <summary>Input buffer</summary>
		private readonly byte[] m_input;
		/// <summary>Offset in the input buffer of the next byte to consume</summary>
		private int m_inputPos;
		/// <summary>Number of bytes currently in the input buffer</summary>
		private int m_inputFill;
		/// <summary>Next hint for the size of data need to decompress the current frame</summary>
		private uint m_readNextHint;
		/// <summary>Set to true when the inner stream has reached EOF</summary>
		private bool m_innerEof;

		private const int DEFAULT_BUFFER_SIZE = 80 << 10; // 80Ko

		/// <summary>Create a new zstd decompression stream</summary>
		public ZstdInputStream(Stream inner, int bufferSize = DEFAULT_BUFFER_SIZE, bool leaveOpen = false)
			: this(inner, new byte[bufferSize], leaveOpen)
		{ }

		/// <summary>Create a new zstd decompression stream that use an existing buffer</summary>
		public ZstdInputStream(Stream inner, byte[] buffer, bool leaveOpen = false)
		{
			Contract.NotNull(inner);
			Contract.NotNullOrEmpty(buffer);
			if (!inner.CanRead) throw new ArgumentException("Input stream must be readable", nameof(inner));

			m_inner = inner;
			m_leaveOpen = leaveOpen;

			m_input = buffer;
			// Starting the hint at the buffer length makes the first Read try to fill the whole
			// input buffer before decompressing.
			m_readNextHint = (uint) buffer.Length;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{ // Dispose managed resources
				if (!m_leaveOpen)
					m_inner.Dispose();

				m_inputFill = 0;
				m_inputPos = 0;
			}

			// free unmanaged resources
			ZStd.NativeLib.FreeBufferingDecompressionContext(ref m_dctx);
		}

		~ZstdInputStream()
		{
			Dispose(false);
		}

		#region Stream Facade...

		public override void Flush()
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override bool CanWrite => false;

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override bool CanSeek => false;

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override bool CanRead => true;

		public override unsafe int Read(byte[] buffer, int offset, int count)
		{
			Contract.DoesNotOverflow(buffer, offset, count);

			// The native context is created on the first Read, not in the constructor, so a stream
			// that is never read allocates nothing native.
			if (m_dctx == IntPtr.Zero)
			{
				ZStd.NativeLib.CreateBufferingDecompressionContext(out m_dctx);
				ZStd.NativeLib.BufferingDecompressInit(m_dctx);
			}

			var readCount = 0;

			// Taking the address of element 0 needs a non-empty input buffer, which the
			// constructor enforces.
			fixed (byte* pIn = &m_input[0])
			fixed (byte* pOut = &buffer[offset])
			{
				// input
				int fill = m_inputFill;
				byte* buffIn = pIn;
				byte* inp = pIn + m_inputPos;
				byte* inpEnd = pIn + fill;

				// output
				byte* buffOut = pOut;
				byte* outp = pOut;
				byte* outEnd = outp + count;

				while (outp < outEnd)
				{
					// Refill when the decoder wants more bytes than are buffered, or when the
					// buffer is empty and the inner stream may still have data.
					if ((m_readNextHint > (inpEnd - inp) || (inpEnd == inp && !m_innerEof)))
					{ // need to read more

						// compact
						if (inp - buffIn > inpEnd - inp)
						{ // move
							var rem = inpEnd - inp;
							Buffer.MemoryCopy(inp, buffIn, m_input.Length, rem);
							inp = buffIn;
							inpEnd = (byte*) ((nint) buffIn + rem);
							m_inputPos = 0;
							m_inputFill = (int) rem;
						}

						if (!m_innerEof && m_inputFill < m_input.Length)
						{
							readCount = m_inner.Read(m_input, m_inputFill, m_input.Length - m_inputFill);
							if (readCount == 0) m_innerEof = true;
						}
						else
						{ // inner has reached EOF or buffer is full, we may want to decompress from buffered data
							readCount = 0;
						}
						m_inputFill += readCount;
						inpEnd += readCount;

						// The hint counts down by what was just read, so it reaches 0 once the
						// requested amount has arrived.
						m_readNextHint -= (uint) readCount;
					}

					// Stop when the decoder wants nothing, no bytes are buffered and the inner
					// stream is exhausted.
					if (m_readNextHint == 0 && inp == inpEnd && m_innerEof)
					{ // we can't decompress anything else!
						break;
					}

					var srcLeft = checked((uint) (inpEnd - inp));
					var dstLeft = checked((uint) (outEnd - outp));

					// dstLeft and srcLeft go in as capacities and come back as the bytes produced
					// and consumed.
					var ret = ZStd.NativeLib.BufferingDecompressContinue(
						m_dctx,
						outp,
						ref dstLeft,
						inp,
						ref srcLeft
					);

					// Neither consuming nor producing anything would loop forever, so it is
					// treated as corrupt input.
					if (dstLeft == 0 && srcLeft == 0)
					{
						throw new InvalidDataException("Decompressor has stalled!");
					}

					m_readNextHint = ret;

					outp += dstLeft;
					inp += srcLeft;

					// A return of 0 ends the frame, so Read can return fewer than count bytes even
					// though more input may follow.
					if (ret == 0)
					{ // end of frame
						break;
					}
				}

				// Positions are saved so the next Read resumes at the same point in the buffer.
				m_inputFill = checked((int) (inpEnd - buffIn));
				m_inputPos = checked((int) (inp - buffIn));

				readCount = (int) (outp - buffOut);
			}

			return readCount;
		}

		#endregion

		[Conditional("FULLDEBUG")]
		private static void Log(string msg)
		{
			Debug.WriteLine($"Renvolia.Compression.ZstdInputStream.{msg}");
		}

	}
}
