namespace Renvolia.Web
{
	using System;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	public abstract class DspContent : IDisposable
	{
		private static readonly string[] InvalidHeaders = new[] { "Content-Length" };

		/// <summary>Headers of the content</summary>
		public HttpHeaderCollection Headers { get; } = new HttpHeaderCollection(InvalidHeaders, false);

		/// <summary>Media Type of the content (default: "application/octet-stream")</summary>
		public string ContentType { get; protected set; }

		private bool m_hasLookedForContentLength;
		private long? m_contentLength;

		/// <summary>Length of the message body, or null if it cannot be computed</summary>
		public long? ContentLength
		{
			get
			{
				// The length is computed once and cached, even when it is null, so a later change
				// to the underlying data is not reflected.
				if (!m_hasLookedForContentLength)
				{
					// attempt to compute the length now
					m_contentLength = this.TryComputeLength(out long len) ? len : null;
					m_hasLookedForContentLength = true;
				}
				return m_contentLength;
			}
		}

		protected abstract bool TryComputeLength(out long length);

		#region Disposable...

		private bool m_disposed;

		public void Dispose()
		{
			// Deterministic cleanup wanted so call dispose on each dependant.
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!m_disposed)
				{
					m_disposed = true; // prevent being called twice
				}
			}
		}

		#endregion

		#region Helpers...

		/// <summary>Create a content from a string buffer</summary>
		public static DspStringContent Create(string content, string contentType, Encoding encoding = null)
		{
			// A null string gives an empty body, a null media type gives "text/plain", and a null
			// encoding gives UTF-8.
			return new DspStringContent(content ?? "", contentType ?? "text/plain", encoding ?? Encoding.UTF8);
		}

		/// <summary>Create a content from a byte array</summary>
		public static DspByteArrayContent Create(byte[] content, string contentType)
		{
			Contract.NotNull(content, nameof(content));
			return new DspByteArrayContent(content.AsSlice(), contentType ?? "application/octet-stream");
		}

		/// <summary>Create a content from a segment of a byte array</summary>
		public static DspByteArrayContent Create(byte[] content, int offset, int count, string contentType)
		{
			Contract.NotNull(content, nameof(content));
			if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), "Offset cannot be less than zero");
			// The selected range [offset, offset + count) must lie inside the array.
			if (count < 0 || offset + count > content.Length) throw new ArgumentOutOfRangeException(nameof(count), "Selected content must fit inside the buffer");

			return new DspByteArrayContent(content.AsSlice(offset, count), contentType ?? "application/octet-stream");
		}

		/// <summary>Create a content from a buffer segment</summary>
		public static DspByteArrayContent Create(Slice content, string contentType)
		{
			Contract.NotNull(content.Array, nameof(content));
			if (content.Offset < 0) throw new ArgumentOutOfRangeException(nameof(content), "Offset of content cannot be less than zero");
			if (content.Count < 0 || content.Offset + content.Count > content.Array.Length) throw new ArgumentOutOfRangeException(nameof(content), "Selected content must fit inside the buffer");

			return new DspByteArrayContent(content, contentType ?? "application/octet-stream");
		}

		/// <summary>Create a content from a stream</summary>
		/// <param name="stream">Stream that will be uploaded in the body of this message</param>
		public static DspStreamContent Create(Stream stream, string contentType)
		{
			Contract.NotNull(stream, nameof(stream));
			return new DspStreamContent(stream, contentType ?? "application/octet-stream");
		}

		#endregion

		/// <summary>Task that gets called to fetch the next batch of data</summary>
		/// <param name="buffer">Already allocated buffer where the content must be copied</param>
		/// <param name="maxSize">Maximum size, in bytes, to return</param>
		/// <param name="ct"></param>
		/// <returns>Actual size read in the context</returns>
		/// <remarks>Must return 0 when end of content is reached</remarks>
		public abstract Task<int> FillBufferAsync(Slice buffer, int maxSize, CancellationToken ct = default);

	}

	/// <summary>Content that returns data from a byte array</summary>
	public class DspByteArrayContent : DspContent
	{
		private readonly Slice m_content;
		private int m_pos;

		internal DspByteArrayContent(Slice content, string contentType)
		{
			if (content.Array == null || content.Offset < 0 || content.Count < 0) throw new ArgumentException("Content is not a valid buffer segment", nameof(content));

			m_content = content;
			this.ContentType = contentType;
		}

		protected override bool TryComputeLength(out long length)
		{
			length = m_content.Count;
			return true;
		}

		public override Task<int> FillBufferAsync(Slice buffer, int maxSize, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// The read is limited by three things: the room in the buffer, the bytes still unread,
			// and maxSize. For example, 100 bytes of content with m_pos at 80, a 64-byte buffer
			// and maxSize 32 give 20. At the end of the content n is 0, which signals end of
			// content.
			int n = Math.Min(Math.Min(buffer.Count, m_content.Count - m_pos), maxSize);
			if (n > 0)
			{
				Buffer.BlockCopy(m_content.Array, m_content.Offset + m_pos, buffer.Array, buffer.Offset, n);
				m_pos += n;
			}
			return Task.FromResult(n);
		}
	}

	/// <summary>Content that returns an immutable string</summary>
	public class DspStringContent : DspByteArrayContent
	{
		/// <summary>
		/// The string is encoded once, at construction time, and later reads copy from those bytes.
		/// </summary>
		internal DspStringContent(string content, string contentType, Encoding encoding) : base(ToBytes(content, encoding), contentType)
		{
		}

		private static Slice ToBytes(string content, Encoding encoding)
		{
			if (encoding == null) encoding = Encoding.UTF8;
			return encoding.GetBytes(content).AsSlice();
		}
	}

	/// <summary>Content that returns data from an existing stream</summary>
	public class DspStreamContent : DspContent
	{
		private readonly Stream m_stream;
		private readonly long m_start;

		#region Constructors...

		internal DspStreamContent(Stream stream, string mediaType = null)
		{
			Contract.NotNull(stream, nameof(stream));

			m_stream = stream;
			// The start position is captured here so the length covers only the bytes after it.
			// For example, Length 1000 and Position 200 give 800.
			m_start = stream.CanSeek ? stream.Position : 0;
			this.ContentType = mediaType;
		}

		#endregion

		protected override bool TryComputeLength(out long length)
		{
			// A non-seekable stream has no known length, so ContentLength reports null.
			if (m_stream != null && m_stream.CanSeek)
			{
				length = m_stream.Length - m_start;
				return true;
			}
			length = 0;
			return false;
		}

		public override Task<int> FillBufferAsync(Slice buffer, int maxSize, CancellationToken ct)
		{
			// The stream's own ReadAsync returns 0 at its end, which doubles as the end-of-content
			// signal.
			return m_stream.ReadAsync(buffer.Array, buffer.Offset, Math.Min(buffer.Count, maxSize), ct);
		}

	}

}
