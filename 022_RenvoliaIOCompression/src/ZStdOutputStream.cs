/*
 * Compresses the bytes written to it into zstd and sends the result to an inner stream, using a
 * native buffering compression context that is created on the first compression. Write fills a
 * fixed input buffer; each time the buffer is full, CompressInputBlock passes it to the context
 * and stages the output in a second buffer, which EmitCompressedBlock writes to the inner stream.
 * Flush makes the context release its buffered data so that everything written so far can be
 * decoded. Dispose ends the frame, flushes, optionally disposes the inner stream, and frees the
 * native context even if finishing throws.
 */
namespace Renvolia.IO.Compression
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia;

	/// <summary>Stream de compression au format ZStd</summary>
#pragma warning disable CA1001 // 'ZStdOutputStream' défini un champ qui est un type libérable, mais ne l'implémente pas lui-même
	public sealed class ZStdOutputStream : Stream
	{

		private readonly int m_compressionLevel;
		private readonly bool m_leaveOpen;

		private Stream? m_inner;

		/// <summary>
		/// Stays zero until the first CompressInputBlock; Flush uses it to tell whether a frame has
		/// been started.
		/// </summary>
		private IntPtr m_cctx;

		private byte[]? m_input;
		/// <summary>Number of bytes currently in the input buffer</summary>
		private int m_inputFill;

		private byte[]? m_output;
		/// <summary>Remaining number of bytes in the output buffer before it must be flushed</summary>
		private int m_outputFill;

		private const int DEFAULT_BUFFER_SIZE = 64 << 10; // 64 Ko

		public ZStdOutputStream(Stream output, int compressionLevel, int inputBufferSize = DEFAULT_BUFFER_SIZE, int outputBufferSize = DEFAULT_BUFFER_SIZE, bool leaveOpen = false)
		{
			Contract.NotNull(output);
			Contract.Between(compressionLevel, ZStd.NativeLib.MinCompressionLevel, ZStd.NativeLib.MaxCompressionLevel);
			Contract.GreaterThan(inputBufferSize, 0);

			m_inner = output;
			m_leaveOpen = leaveOpen;
			m_compressionLevel = compressionLevel;
			m_input = new byte[inputBufferSize];
			m_output = new byte[outputBufferSize];
		}

		public override bool CanRead => false;

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override bool CanSeek => false;

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override bool CanWrite => true;

		public override void Write(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
#pragma warning disable CA1826 // On peut utiliser la propriété au lieu d'appeler une méthode LINQ
				var left = m_input!.Length - m_inputFill;
#pragma warning restore CA1826
				// Strictly less, so a write that exactly fills the buffer compresses it at once.
				// Example: with 65536-byte buffers and 1000 bytes held, a 70000-byte write copies
				// 64536 bytes and compresses, then keeps the last 5464 bytes.
				if (count < left)
				{
					Buffer.BlockCopy(buffer, offset, m_input, m_inputFill, count);
					m_inputFill += count;
					break;
				}

				Buffer.BlockCopy(buffer, offset, m_input, m_inputFill, left);
				m_inputFill += left;
				offset += left;
				count -= left;

				CompressInputBlock(WriteMode.NoFlush);
			}
		}

		public override void Flush()
		{
			// With no pending input and no context, nothing is emitted, so flushing before any
			// write produces no output.
			if (m_inputFill > 0 || m_cctx != IntPtr.Zero)
			{
				CompressInputBlock(WriteMode.ForceFlush);
			}
			EmitCompressedBlock();
			m_inner!.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{ // Dispose managed resources
					if (m_inner != null)
					{

						// Runs even when nothing was written, because CompressInputBlock creates
						// the context if it is missing.
						CompressInputBlock(WriteMode.FinalBlock);
						m_inner.Flush();
						if (!m_leaveOpen)
						{
							m_inner.Dispose();
						}

					}
				}
				// With m_inner cleared, a second Dispose skips the finishing step.
				m_inner = null;
				m_input = null;
				m_output = null;
			}
			finally
			{ // free unmanaged resources
				ZStd.NativeLib.FreeBufferingCompressionContext(ref m_cctx);
			}
		}

		private unsafe void CompressInputBlock(WriteMode writeMode)
		{
			bool init = false;
			if (m_cctx == IntPtr.Zero)
			{
				ZStd.NativeLib.CreateBufferingCompressionContext(out m_cctx);
				init = true;
			}

			// Pins both buffers so their addresses can be passed to the native calls.
			fixed (byte* pIn = &m_input![0])
			fixed (byte* pOut = &m_output![0])
			{
				// input
				byte* inp = pIn;
				byte* buffIn = pIn;
				byte* inpEnd = pIn + m_inputFill;

				// output
				byte* buffOut = pOut;
				byte* outp = pOut + m_outputFill;
				byte* outEnd = pOut + m_output!.Length;

				if (init)
				{
					ZStd.NativeLib.BufferingCompressInit(m_cctx, m_compressionLevel);
				}

				uint ret;
				while (inp < inpEnd)
				{
					// When the output buffer is full, its bytes go to the inner stream and writing
					// restarts at the buffer's beginning.
					if (outp == outEnd)
					{ // top el bichone!
						m_outputFill = (int) (outp - buffOut);
						EmitCompressedBlock();
						outp = buffOut;
					}

					uint dstLeft = (uint) (outEnd - outp);
					uint srcLeft = (uint) (inpEnd - inp);
					ret = ZStd.NativeLib.BufferingCompressContinue(
						m_cctx,
						outp,
						ref dstLeft,
						inp,
						ref srcLeft
					);
					// On return, dstLeft and srcLeft hold the bytes actually produced and
					// consumed, so the pointers advance by those amounts.
					outp += dstLeft;
					inp += srcLeft;
				}

				// All input has been consumed at this point, so the buffer can be refilled from
				// its start.
				m_inputFill = 0;

				if (writeMode > 0)
				{ // flush the compression context to ensure current buffer is decompressible
					// Repeats until the native call returns 0, which means the context holds no
					// more data, and empties the output buffer whenever it fills.
					do
					{

						if (outp == outEnd)
						{ // top el bichone!
							m_outputFill = (int) (outp - buffOut);
							EmitCompressedBlock();
							outp = buffOut;
						}

						uint dstLeft = (uint) (outEnd - outp);
						if (writeMode == WriteMode.FinalBlock)
						{ // BufferingCompressEnd() should move the remaining data from the internal buffer to the dest and finalize the frame
							ret = ZStd.NativeLib.BufferingCompressEnd(m_cctx, outp, ref dstLeft);
						}
						else
						{ // BufferingCompressFlush() should move the remaining data from the internal buffer to the dest
							ret = ZStd.NativeLib.BufferingCompressFlush(m_cctx, outp, ref dstLeft);
						}
						outp += dstLeft;

					} while (ret > 0);
				}

				m_outputFill = (int) (outp - buffOut);
				// In NoFlush mode the output stays staged until the buffer is full, so the inner
				// stream receives large chunks.
				if (writeMode != WriteMode.NoFlush || outp == outEnd)
				{

					EmitCompressedBlock();
				}
			}

		}

		private void EmitCompressedBlock()
		{
			var size = m_outputFill;
			if (size > 0)
			{
				m_inner!.Write(m_output!, 0, size);
				m_outputFill = 0;
			}
		}

		/// <summary>
		/// Because of Conditional, calls to this method are dropped unless FULLDEBUG is defined.
		/// </summary>
		[Conditional("FULLDEBUG")]
		private static void Log(string msg)
		{
			Debug.WriteLine($"Renvolia.Compression.ZStdOutputStream.{msg}");
		}

		/// <summary>
		/// The values are ordered so that writeMode &gt; 0 selects both flushing modes.
		/// </summary>
		private enum WriteMode
		{
			NoFlush = 0,
			ForceFlush = 1,
			FinalBlock = 2,
		}
	}

}
