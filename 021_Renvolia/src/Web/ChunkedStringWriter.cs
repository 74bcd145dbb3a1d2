using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Threading.Tasks;
using JetBrains.Annotations;

namespace Renvolia.Web
{
	/// <summary>
	/// Extremely simple object writer that is just a wrapper around a byte[] buffer
	/// </summary>
	[DebuggerDisplay("Length={m_chunksLength + m_pos}, Offset={m_pos}, Chunks={m_chunks.Count}, BufferSize={m_bufferSize}")]
	[PublicAPI]
	public sealed class ChunkedStringWriter : ChunkedWriterBase
	{

		#region Private Fields...

		/// <summary>
		/// Little-endian UTF-16 with no byte order mark, shared by every instance.
		/// </summary>
		private static readonly Encoding s_unicodeEncoding = new UnicodeEncoding(false, false); // cache the string encoding

		/// <summary>Contains all the chunnks that are full</summary>
		private readonly List<string> m_chunks = [ ];
		#endregion

		#region Constructors...

		/// <summary>Create a new ChunkedStringWriter using the Unicode format, and the default buffer capacity.</summary>
		public ChunkedStringWriter()
			: base(null, s_unicodeEncoding, 0, null)
		{ }

		/// <summary>Create a new ChunkedStringWriter using the Unicode format, and a custom buffer capacity.</summary>
		/// <param name="bufferSize">Size of th buffer used to concatenate small chunks into bigger ones</param>
		public ChunkedStringWriter(int bufferSize)
			: base(null, s_unicodeEncoding, bufferSize, null)
		{ }

		/// <summary>Create a new ChunkedStringWriter using the Unicode format, with a custom buffer capacity and number formatter.</summary>
		/// <param name="formatProvider"></param>
		/// <param name="bufferSize"></param>
		/// <param name="converter"></param>
		public ChunkedStringWriter(IFormatProvider formatProvider, int bufferSize = 0, Func<object, string> converter = null)
			: base(formatProvider, s_unicodeEncoding, bufferSize, converter)
		{ }

		/// <summary>Clone de content of a StringWriter into a new ChunkedString writer</summary>
		/// <param name="writer"></param>
		public ChunkedStringWriter(ChunkedStringWriter writer)
			: base(writer.FormatProvider, writer.Encoding, writer.Capacity, writer.Converter)
		{
			if (writer != null)
			{ // copy the state of the object
				// Full chunks are shared by reference; strings are immutable, so neither writer
				// can change the other's text.
				m_chunks.AddRange(writer.Chunks);
				m_chunksLength = writer.Length;

				// Copy the content of the buffer ...
				if (writer.Offset > 0)
				{ // Write what's left in the buffer
					// Text still pending in the source buffer is written through this writer
					// rather than copied as a chunk.
					this.Write(writer.Buffer, 0, writer.Offset);
					m_chunksLength -= writer.Offset;
				}
			}
		}

		#endregion

		/// <summary>Chunks list (used internaly only)</summary>
		/// <remarks>Do not modify directly</remarks>
		internal IList<string> Chunks => m_chunks;

		/// <summary>Save the content of the buffer into the list of chunks</summary>
		/// <param name="chunk">Chunk to save</param>
		protected override void AddChunk(string chunk)
		{
			Contract.Debug.Requires(chunk != null);

			m_chunks.Add(chunk);
		}

		/// <summary>Reset the writer</summary>
		public override void Clear()
		{
			base.Clear();
			m_chunks.Clear();
		}

		/// <summary>Write the content of the chunks to another TextWriter instance</summary>
		/// <param name="writer"></param>
		public void Replay([NotNull] TextWriter writer)
		{
			if (this.Length == 0)
			{ // Empty
				return;
			}

			// Pending buffered text must become a chunk first, since only m_chunks is copied
			// below.
			Flush();

			if (writer is ChunkedStringWriter cs)
			{ // Another ChunkedStringWriter instance: Ok but does the allocations zzz.....
				// The target receives the same string instances, with no re-encoding.
				cs.AddRange(m_chunks);
			}
			else if (writer is StringWriter sw)
			{ // Another StringWriter instance: I can work with that!
				// Appends straight into the StringWriter's builder, avoiding one Write call per
				// chunk.
				this.AppendTo(sw.GetStringBuilder());
			}
			else
			{ // everything else. We'll do it manually zzz...
				WriteAllChunks(writer);
			}
		}

		public Task ReplayAsync([NotNull] TextWriter writer, CancellationToken cancellationToken)
		{
			if (this.Length == 0)
			{ // Empty
				return Task.CompletedTask;
			}

			Flush();

			if (writer is ChunkedStringWriter cs)
			{ // Another ChunkedStringWriter instance: Ok but does the allocations zzz.....
				cs.AddRange(m_chunks);
				return Task.CompletedTask;
			}

			if (writer is StringWriter sw)
			{ // Another StringWriter instance: I can work with that!
				this.AppendTo(sw.GetStringBuilder());
				return Task.CompletedTask;
			}

			// everything else. We'll do it manually zzz...

			return WriteAllChunksAsync(writer, cancellationToken);
		}

		private void WriteAllChunks(TextWriter writer)
		{
			foreach (var chunk in m_chunks)
			{
				writer.Write(chunk);
			}
		}

		private async Task WriteAllChunksAsync(TextWriter writer, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();
			foreach(var chunk in m_chunks)
			{
				await writer.WriteAsync(chunk).ConfigureAwait(false);
			}
		}

		public long WriteTo([NotNull] Stream stream, Encoding? encoding = null, int bufferSize = 0, CancellationToken cancellationToken = default)
		{
			// Blocks the calling thread until the asynchronous write completes.
			return TaskHelpers.AwaitResult(this.WriteToAsync(stream, encoding, bufferSize, cancellationToken));
		}

		public Task<long> WriteToAsync([NotNull] Stream stream, Encoding? encoding = null, int bufferSize = 0, CancellationToken cancellationToken = default)
		{
			if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();

			// Zero or a negative size falls back to 4096 bytes.
			if (bufferSize <= 0)
			{
				bufferSize = 4096;
			}
			// This adapter ignores the completion and flush flags; each block goes to the stream
			// as is.
			return WriteToAsync(
				(bytes, offset, count, queryComplete, queryFlush, ct) => stream.WriteAsync(bytes, offset, count, ct),
				encoding, new byte[bufferSize], cancellationToken);
		}

		/// <summary>
		/// Write the content of this writer to a binary stream using a delegate
		/// </summary>
		/// <param name="writer">Delegate called for each block of encoded text</param>
		/// <param name="encoding">Encoding to use (default is UTF8)</param>
		/// <param name="buffer">Optional buffer used to store incremental text encoding (default is a buffer of 4096 bytes)</param>
		/// <param name="ct"><see cref="CancellationToken"/> that can be used to cancel the write operation as needed</param>
		public async Task<long> WriteToAsync([NotNull] Func<byte[], int, int, bool, bool, CancellationToken, Task> writer, Encoding? encoding = null, byte[]? buffer = null, CancellationToken ct = default)
		{
			// Returns the number of bytes passed to writer. With no text it returns zero and
			// writer is never called.
			if (this.Length == 0)
			{ // Empty
				return 0;
			}

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			encoding ??= Encoding.UTF8;
			if (buffer == null)
			{
				buffer = new byte[4096];
			}
			else if (buffer.Length == 0)
			{
				throw new ArgumentException("Cannot use an empty buffer");
			}

			// Buffered text must join m_chunks so the loop below sees all of it.
			Flush();

			var bytesCount = 0L;

			var pos = 0;
			foreach(string chunk in m_chunks)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				int size = encoding.GetByteCount(chunk);
				// Chunks are packed into the buffer until the next one no longer fits. The packed
				// bytes are then sent and packing restarts at offset 0.
				if (pos + size > buffer.Length)
				{
					if (pos > 0)
					{
						await writer(buffer, 0, pos, false, false, ct).ConfigureAwait(false);
						bytesCount += pos;
						pos = 0;
					}
					// A single chunk larger than the buffer needs a bigger array, or GetBytes
					// would throw. The caller's array is left as is, and the larger one is used
					// from here on.
					if (size > buffer.Length)
					{ // chunk is too big for the buffer
						buffer = new byte[BitHelpers.Align(size, 4096)];
					}
				}
				pos += encoding.GetBytes(chunk, 0, chunk.Length, buffer, pos);
			}

			if (pos > 0)
			{
				// Last block, so both flags are true.
				await writer(buffer, 0, pos, true, true, ct).ConfigureAwait(false);
				bytesCount += pos;
			}

			return bytesCount;
		}

		/// <summary>Return the total number of bytes that would be needed to encode all the chunks.</summary>
		/// <param name="encoding">Encoding to use for encoding the string chunks into bytes (UTF-8 if null)</param>
		/// <returns>Total number of bytes in the encoded string</returns>
		public long GetBytesCount(Encoding? encoding = null)
		{
			encoding ??= Encoding.UTF8;

			// Does not flush. Full chunks and pending buffered chars are counted separately, so
			// the writer's state is unchanged.
			long count = 0;
			if (m_chunks.Count > 0)
			{
				foreach(string chunk in m_chunks)
				{
					count += encoding.GetByteCount(chunk);
				}
			}
			if (m_pos > 0)
			{
				count += encoding.GetByteCount(m_chars, 0, m_pos);
			}
			return count;
		}

		public byte[] GetBytes(Encoding? encoding = null)
		{
			if (this.Length == 0)
			{ // Empty
				return [ ];
			}

			encoding ??= Encoding.UTF8;

			// ensure the rest of the chars are flushed
			Flush();

			// compute the required length of the resulting buffer
			int count = 0;
			foreach (string chunk in m_chunks)
			{
				count += encoding.GetByteCount(chunk);
			}

			// encode each chunk
			byte[] res = new byte[count];
			// Two passes: sizes first, so the result array is allocated once with its exact
			// length.
			int offset = 0;
			foreach (string chunk in m_chunks)
			{
				offset += encoding.GetBytes(chunk, 0, chunk.Length, res, offset);
			}

			return res;
		}


		/// <summary>Append the content of this writer at the end of a buffer</summary>
		/// <param name="builder">Destination buffer</param>
		/// <returns>Reference to the destination buffer</returns>
		public StringBuilder AppendTo(StringBuilder builder)
		{
			if (this.Length != 0)
			{
				// Length is in chars, so one reservation covers both the chunks and the pending
				// buffer.
				builder.EnsureCapacity(builder.Length + this.Length);
				if (m_chunks.Count > 0)
				{
					foreach (string chunk in m_chunks)
					{
						builder.Append(chunk);
					}
				}
				// Pending chars are read from the buffer directly, without flushing.
				if (m_pos > 0)
				{
					builder.Append(m_chars, 0, m_pos);
				}
			}
			return builder;
		}

		/// <summary>Return the content of the writer into a new string builder.</summary>
		/// <returns>Content of the writer</returns>
		[Pure, NotNull, MustUseReturnValue]
		public StringBuilder GetStringBuilder()
		{
			return AppendTo(new StringBuilder());
		}

		/// <summary>Return the content of the writer into a new string.</summary>
		/// <returns>Content of the writer</returns>
		[Pure, NotNull, MustUseReturnValue]
		public override string ToString()
		{
			if (this.Length == 0)
			{ // Empty
				return string.Empty;
			}
			return AppendTo(new StringBuilder()).ToString();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_chunks.Clear();
			}
			base.Dispose(disposing);
		}

	}

	/// <summary>Writer used to send incremental strings to a http stream</summary>
	/// <remarks>
	/// The content is usually encoded to the response's stream using UTF-8
	/// </remarks>
	[PublicAPI]
	public sealed class DspHttpWriter : ChunkedWriterBase
	{

		/// <summary>
		/// Chunk size in chars for the base buffer, not bytes.
		/// </summary>
		private const int DEFAULT_BUFFER_SIZE = 32 * 1024;
		/// <summary>
		/// Shared zero-length array, so the first non-empty chunk always allocates a real buffer.
		/// </summary>
		private static readonly byte[] s_emptyBuffer = [ ];

		/// <summary>Destination stream</summary>
		private Stream? m_stream;
		/// <summary>Temporary buffer used to encoded chunk of chars into bytes (pre-encoding)</summary>
		private byte[] m_buffer = s_emptyBuffer;

		/// <summary>
		/// Create a new writer using a specific encoding
		/// </summary>
		/// <param name="stream">Destination stream</param>
		/// <param name="encoding">Encoding used to encode each cunk. By default, the stream is encoded using Utf-8</param>
		public DspHttpWriter([NotNull] Stream stream, Encoding? encoding = null)
			: base(null, encoding ?? Encoding.UTF8, DEFAULT_BUFFER_SIZE, null)
		{
			Contract.NotNull(stream);

			m_stream = stream;
		}

		public Stream BaseStream => m_stream!;

		public override void Clear()
		{
			// Chunks are written to the stream as soon as they are added, so they cannot be
			// withdrawn.
			throw new NotSupportedException();
		}

		protected override void AddChunk(string chunk)
		{
			// Each chunk is encoded on its own and written synchronously.
			int bytesCount = m_encoding.GetByteCount(chunk);

			// Grows to fit the largest chunk so far and is never shrunk.
			if (bytesCount > m_buffer.Length)
			{
				m_buffer = new byte[BitHelpers.Align(bytesCount, 1024)];
			}

			int count = m_encoding.GetBytes(chunk, 0, chunk.Length, m_buffer, 0);

			if (count > 0)
			{
				m_stream!.Write(m_buffer, 0, count);
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Pending chars go out before the stream is flushed. The stream is flushed but
					// not closed.
					var stream = m_stream;
					if (stream != null)
					{
						// flush the rest of the content to the stream
						Flush();
						stream.Flush();
					}
				}
				// Cleared in both disposal modes; BaseStream returns null afterwards.
				m_stream = null;
			}
			finally
			{
				// Runs even when flushing throws.
				base.Dispose(disposing);
			}
		}

	}

	/// <summary>
	/// Text is appended as raw HTML; nothing here encodes it.
	/// </summary>
	[PublicAPI]
	public class DspHtmlStringBuilder : IHtmlString, IHtmlStringWriter
	{
		private readonly StringBuilder m_buffer;

		public DspHtmlStringBuilder()
		{
			m_buffer = new StringBuilder();
		}

		public DspHtmlStringBuilder(string prefix)
		{
			m_buffer = new StringBuilder(prefix);
		}

		/// <summary>Access to the underlying StringBuilder</summary>
		public StringBuilder Buffer => m_buffer;

		public DspHtmlStringBuilder Append(string value)
		{
			m_buffer.Append(value);
			return this;
		}

		public DspHtmlStringBuilder AppendLine(string value)
		{
			m_buffer.AppendLine(value);
			return this;
		}


		public string ToHtmlString()
		{
			return m_buffer.Length != 0 ? m_buffer.ToString() : string.Empty;
		}

		public void WriteHtmlTo(TextWriter writer)
		{
			if (m_buffer.Length > 0)
			{
				writer.Write(m_buffer.ToString());
			}
		}

	}

	[PublicAPI]
	public class DspHtmlString : HtmlString, IHtmlStringWriter
	{
		public DspHtmlString([CanBeNull] string value)
			: base(value)
		{ }

		/// <summary>Prebuilt empty IHtmlString instance</summary>
		public static readonly DspHtmlString Empty = new DspHtmlString(string.Empty);

		public void WriteHtmlTo(TextWriter writer)
		{
			string encoded = this.ToHtmlString();
			if (!string.IsNullOrEmpty(encoded))
			{
				writer.Write(encoded);
			}
		}

		/// <summary>
		/// Null and empty both return the shared Empty instance.
		/// </summary>
		public static DspHtmlString Create([CanBeNull] string htmlString)
		{
			return string.IsNullOrEmpty(htmlString) ? Empty : new DspHtmlString(htmlString);
		}

		/// <summary>Shortcut method that checks if it is null, empty, or contains only an empty string</summary>
		public static bool IsNullOrEmpty(DspHtmlString? value)
		{
			return value == null || string.IsNullOrEmpty(value.ToHtmlString());
		}

	}

	/// <summary>Basic implementation of a IHtmlString</summary>
	[DebuggerDisplay("{m_generator}")]
	[PublicAPI]
	public class HelperResult : IHtmlString, IHtmlStringWriter
	{

		/// <summary>Empty result</summary>
		public static readonly HelperResult Empty = new HelperResult(_ => { });

		/// <summary>Delegate used to lazy compute the value of the content</summary>
		private readonly Action<TextWriter> m_generator;

		/// <summary>
		/// Create a new HTML result fom a delegate
		/// </summary>
		/// <param name="generator">Generator used to compute the value of the content</param>
		public HelperResult([NotNull] Action<TextWriter> generator)
		{
			Contract.NotNull(generator);

			m_generator = generator;
		}

		/// <summary>
		/// Write the content directly to the destination TextWriter
		/// </summary>
		/// <param name="writer"></param>
		public void WriteHtmlTo(TextWriter writer)
		{
			// The generator runs again on every call; its output is not cached.
			m_generator(writer);
		}


		/// <summary>
		/// Return the content as a HTML string
		/// </summary>
		/// <returns></returns>
		public string ToHtmlString()
		{
			return this.ToString();
		}

		/// <summary>
		/// Return the content as a string
		/// </summary>
		/// <returns>Computed result</returns>
		[NotNull]
		public override string ToString()
		{
			// Rendered into a temporary writer, which is disposed once the string is taken.
			using (var writer = new ChunkedStringWriter())
			{
				m_generator(writer);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Creates a new <see cref="HelperResult"/> instance with the specified <paramref name="action"/>.
		/// </summary>
		/// <param name="action">The <see cref="Action"/> to use for the new <see cref="HelperResult"/> instance.</param>
		/// <remarks> This API supports the WebPages infrastructure.</remarks>
		[NotNull]
		public static HelperResult Defer([NotNull] Action<TextWriter> action)
		{
			return new HelperResult(action);
		}

		/// <summary>
		/// Generate the result from the delegate, and return it as an <see cref="IHtmlString"/>
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		[NotNull]
		public static IHtmlString Execute([NotNull] Action<TextWriter> action)
		{
			// Unlike Defer, runs the action immediately and keeps only the resulting text.
			using (var writer = new ChunkedStringWriter())
			{
				action(writer);
				return DspHtmlString.Create(writer.ToString());
			}
		}

	}

}
