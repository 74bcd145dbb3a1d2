/*
 * Text writer that gathers output in a fixed-size char buffer and hands it to the subclass as
 * strings through AddChunk whenever the buffer fills or Flush is called. Large strings and char
 * arrays skip the buffer: pending chars are flushed first and the large value then becomes its own
 * chunk, so chunks arrive in the order they were written. m_chunksLength counts chars already
 * handed off and m_pos the chars still buffered, and Length is their sum. An optional Converter
 * turns objects into text, and the async overrides run synchronously and return completed tasks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Renvolia.Web
{
	[DebuggerDisplay("Length={m_chunksLength + m_pos}, Offset={m_pos}, BufferSize={m_bufferSize}")]
	public abstract class ChunkedWriterBase : TextWriter
	{
		protected readonly char[] m_chars;
		protected readonly int m_bufferSize;
		protected int m_pos;
		protected int m_chunksLength;
		protected readonly Encoding m_encoding;

		protected abstract void AddChunk(string chunk);

		const int BUFFER_SIZE = 512;

		protected ChunkedWriterBase(IFormatProvider formatProvider, Encoding encoding, int bufferSize, Func<object, string> converter)
			: base(formatProvider ?? CultureInfo.InvariantCulture)
		{
			// Zero or a negative size selects 512, while a positive size below 16 is rejected: 0
			// becomes 512 and 8 throws.
			if (bufferSize <= 0) bufferSize = BUFFER_SIZE;
			if (bufferSize < 16) throw new ArgumentException("Buffer size is too small (must be at least 16 bytes)", "bufferSize");

			m_bufferSize = bufferSize;
			m_chars = new char[bufferSize];
			m_encoding = encoding;
			m_converter = converter;
		}

		public override Encoding Encoding
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_encoding;
			}
		}

		#region Public Properties...

		public int Length
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_chunksLength + m_pos;
			}
		}

		public int Capacity
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_bufferSize;
			}
		}

		protected Func<object, string> m_converter;

		public Func<object, string> Converter
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_converter;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				m_converter = value;
			}
		}

		internal char[] Buffer
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_chars;
			}
		}

		internal int Offset
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_pos;
			}
		}

		#endregion

		public override void Flush()
		{
			int p = m_pos;
			if (p > 0)
			{
				// Copies the buffered chars into a new string so the buffer can be reused at once;
				// an empty buffer produces no chunk.
				AddChunk(new string(m_chars, 0, p));
				m_chunksLength += p;
				m_pos = 0;
			}
		}

		public virtual void Clear()
		{
			// Resets only the counters; chunks already passed to AddChunk are not removed here.
			m_pos = m_chunksLength = 0;
		}

		public override void Write(object value)
		{
			var converter = m_converter;
			if (converter == null)
			{
				// Without a converter, TextWriter's default formatting applies.
				base.Write(value);
			}
			else
			{
				Write(converter(value));
			}
		}

		unsafe private void CopyChars(char* data, int offset, int count)
		{
			fixed (char* dst = &m_chars[m_pos])
			{
				wstrcpy(dst, data + offset, count);
			}
			m_pos += count;
			// A full buffer is flushed at once, so m_pos stays below m_bufferSize between calls,
			// which Write(char) relies on.
			if (m_pos == m_bufferSize) Flush();
		}

		internal static unsafe void wstrcpy(char* dmem, char* smem, int charCount)
		{
			if (charCount > 0)
			{
				// If the destination address has bit 1 set, one char is copied on its own so that
				// the following 4-byte moves start on a 4-byte boundary.
				if (((int)dmem & 2) != 0)
				{
					*dmem = *smem;
					dmem += 1;
					smem += 1;
					charCount--;
				}
				// Moves 8 chars per pass as four 32-bit copies, then handles the remainder by its
				// 4, 2 and 1 bits; 15 chars take one pass of 8, then 4, 2 and 1.
				while (charCount >= 8)
				{
					*(int*)dmem = *(int*)smem;
					*(int*)(dmem + 2) = *(int*)(smem + 2);
					*(int*)(dmem + 4) = *(int*)(smem + 4);
					*(int*)(dmem + 6) = *(int*)(smem + 6);
					dmem += 8;
					smem += 8;
					charCount -= 8;
				}
				if ((charCount & 4) != 0)
				{
					*(int*)dmem = *(int*)smem;
					*(int*)(dmem + 2) = *(int*)(smem + 2);
					dmem += 4;
					smem += 4;
				}
				if ((charCount & 2) != 0)
				{
					*(int*)dmem = *(int*)smem;
					dmem += 2;
					smem += 2;
				}
				if ((charCount & 1) != 0)
				{
					*dmem = *smem;
				}
			}
		}

		unsafe void WriteChars(char* chars, int count)
		{
			if (count <= 0) return;

			// A run that would overflow is split: the first part fills the buffer, which CopyChars
			// flushes, and the rest starts again at offset 0. With a 512-char buffer, m_pos at 500
			// and count 20, 12 chars are copied and flushed and 8 are left buffered.
			if (m_pos + count > m_bufferSize)
			{
				int partialCount = m_bufferSize - m_pos;
				CopyChars(chars, 0, partialCount);
				CopyChars(chars, partialCount, count - partialCount);
			}
			else
			{
				CopyChars(chars, 0, count);
			}
		}

		public override unsafe void Write(string value)
		{
			int count = value == null ? 0 : value.Length;
			if (count <= 0) return;

			// The threshold is half the buffer: with 512, a 256-char string becomes its own chunk
			// while a 255-char string is copied.
			if (2 * count >= m_bufferSize)
			{ // on a beaucoup de chars, on va plutot les mettre dans leur propres chunks que les copier
				Flush();
				AddChunk(value);
				m_chunksLength += count;
				return;
			}

			fixed (char* p = value)
			{
				WriteChars(p, count);
			}
		}

		public override void Write(char value)
		{
			unchecked
			{
				// Safe without a bounds check because m_pos is below the buffer size on entry.
				m_chars[m_pos++] = value;
				if (m_pos >= m_bufferSize) Flush();
			}
		}

		public override unsafe void Write(char[] buffer, int index, int count)
		{
			if (buffer == null || count <= 0) return;
			if (index < 0 || index + count > buffer.Length)
				throw new ArgumentOutOfRangeException("index", index, "Index is out of range");

			// Unlike strings, arrays are copied whenever they fit in the whole buffer, and only
			// larger arrays become their own chunk.
			if (count > m_bufferSize)
			{ // on va plutot mettre dans son propre chunk
				Flush();
				AddChunk(new string(buffer, index, count));
				m_chunksLength += count;
				return;
			}

			fixed (char* chars = buffer)
			{
				WriteChars(chars + index, count);
			}
		}

		public override void WriteLine(string value)
		{
			// A null value writes only the newline.
			if (value != null) Write(value);
			WriteLine();
		}

		public override void WriteLine(object value)
		{
			Write(value);
			WriteLine();
		}

		#region Async Support...

		public override Task WriteAsync(char[] buffer, int index, int count)
		{
			// Completes synchronously; Write would also ignore a count of zero or less.
			if (count > 0) Write(buffer, index, count);
			return Task.CompletedTask;
		}

		public override Task WriteAsync(char value)
		{
			Write(value);
			return Task.CompletedTask;
		}

		public override Task WriteAsync(string value)
		{
			Write(value);
			return Task.CompletedTask;
		}

		public override Task WriteLineAsync(string value)
		{
			Write(value);
			WriteLine();
			return Task.CompletedTask;
		}

		public override Task WriteLineAsync(char[] buffer, int index, int count)
		{
			Write(buffer, index, count);
			WriteLine();
			return Task.CompletedTask;
		}

		public override Task WriteLineAsync(char value)
		{
			Write(value);
			WriteLine();
			return Task.CompletedTask;
		}

		#endregion

		#region Utilities...

		public void AddRange(System.Collections.Generic.IEnumerable<string> chunks)
		{
			// Flushes first so that the added chunks follow the text already buffered.
			Flush();

			foreach (var chunk in chunks)
			{
				// Null and empty chunks are skipped, and each remaining chunk is added whole
				// without the size thresholds; a null sequence throws when enumerated.
				if (!String.IsNullOrEmpty(chunk))
				{
					AddChunk(chunk);
					m_chunksLength += chunk.Length;
				}
			}
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Counters are reset only on explicit disposal. The converter is dropped
					// either way, and TextWriter's own disposal runs even if that step throws.
					m_chunksLength = m_pos = 0;
				}
				m_converter = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}

}
