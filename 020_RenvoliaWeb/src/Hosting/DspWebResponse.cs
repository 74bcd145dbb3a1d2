using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.IO.Compression;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web.Hosting.Profiling;

namespace Renvolia.Web.Hosting
{

	[System.Diagnostics.DebuggerDisplay("Status={StatusCode}, ContentType={ContentType}, ContentLength={ContentLength}, HeaderSent={m_headerSent}")]
	public sealed class DspWebResponse
	{

		/// <summary>We don't want to buffer stream larger than 1 MB, as it is pretty ineffective at that size anyway</summary>
		public const long MaximumBufferableStreamSize = 1024 * 1024;

		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "DspWebResponse");

		private DspWebContext m_context;
		private readonly DspWebConnection m_cnx;
		private bool m_headerSent;
		private DspResponseCookieCollection? m_cookies;
		private string? m_contentEncoding;
		private string? m_vary;
		private string? m_etag;
		private bool m_chunked;
		private bool m_disableBuffering;
		private string? m_dumpPath;

		private Encoding m_encoding = Encoding.UTF8;

		private Stack<SendingHeaderRegistration>? m_onSendingHeaders;

		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

		internal DspWebResponse(DspWebContext context)
		{
			Contract.NotNull(context);

			this.Date = DateTime.UtcNow;
			m_context = context;
			m_cnx = context.Connection;
			this.Headers = new DspResponseHeaderCollection();
		}

		public DspResponseHeaderCollection Headers { get; }

		/// <summary>
		/// Created on first use, with the secure flag taken from the connection.
		/// </summary>
		public DspResponseCookieCollection Cookies => m_cookies ??= new DspResponseCookieCollection(m_cnx.IsSecure);

		public void SetExpiration(TimeSpan? expires)
		{
			// A null value leaves all caching headers untouched.
			if (expires is { } exp)
			{
				// expire the resource ?
				if (exp <= TimeSpan.Zero)
				{
					this.CacheControl = "max-age=0";
					if (m_context.Request.IsHttp10) this.Pragma = "no-cache"; // add a pragma if we are in HTTP 1.0 (not supported by 1.1)
					// An Expires one day in the past, together with max-age=0, makes clients treat
					// the resource as stale right away.
					this.Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)); // Past!
				}
				else
				{ // let the resource be cached a long time, highly encouraged for static files
					// Seconds are rounded up, so 1.2 seconds becomes max-age=2 and a tiny positive
					// span never turns into 0.
					this.CacheControl = "max-age=" + ((int) Math.Ceiling(exp.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
					this.Expires = DateTime.Now.Add(exp);
				}
			}
		}

		internal DspWebContext Context
		{
			get => m_context;
			set => m_context = Contract.ValueNotNull(value);
		}

		public DateTime Date { get; set; }

		public string? ContentType { get; set; }

		public void SetStatus(HttpStatusCode code, string? description)
		{
			// A zero code leaves the status unchanged. A null description keeps the current
			// description.
			if (code != 0)
			{ // else assume its an handler that did not set the result status... eg. OPTIONS or TRACE
				this.StatusCode = code;
				this.StatusDescription = description ?? this.StatusDescription;
			}
		}

		public DspResult? Result { get; set; }

		[Obsolete("Do not use this, set directly with 'response.ContentType'!")]
		public string? SetContentType(string? contentType, string? defaultIfNotSpecified)
		{
			SetContentTypeAndEncoding(contentType ?? this.ContentType ?? defaultIfNotSpecified, null);
			return this.ContentType;
		}

		[Obsolete("Do not use this, set directly with 'response.BodyEncoding'!")]
		public Encoding? SetEncoding(Encoding? encoding, Encoding? defaultIfNotSpecified)
		{
			SetContentTypeAndEncoding(null, encoding ?? m_encoding ?? defaultIfNotSpecified);
			return m_encoding;
		}

		public void SetContentTypeAndEncoding(string? contentType, Encoding? encoding)
		{
			contentType = contentType ?? this.ContentType;

			// A charset is only appended when the content type has none. An existing charset is
			// left as is, even though BodyEncoding still changes below.
			if (encoding != null && contentType != null)
			{ // override the 'charset' value of the content type
				if (contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) < 0)
				{ // add the charset
					contentType = HttpParser.CombineContentTypeAndEncoding(contentType, encoding);
				}
			}

			this.ContentType = contentType;

			m_encoding = encoding ?? m_encoding;
		}

		public string ContentEncoding
		{
			get => m_contentEncoding ?? string.Empty;
			internal set => m_contentEncoding = value;
		}

		public string Vary
		{
			get => m_vary ?? string.Empty;
			internal set => m_vary = value;
		}

		/// <summary>Controls the policy for compressing the response (usually HTML, JSON)</summary>
		public DspDynamicCompressionMode DynamicCompression { get; set; }

		/// <summary>If true, the body is considered as already compressed, and will not be compressed again in automatic mode.</summary>
		/// <remarks>This should not be set for images, or data that will never benefit from compression. When in doubt, leave it to the default</remarks>
		public bool HintBodyAlreadyCompressed { get; set; }

		public Encoding BodyEncoding
		{
			get => m_encoding;
			set => m_encoding = Contract.ValueNotNull(value);
		}

		public long? ContentLength { get; set; }

		internal long? OriginalSize { get; set; }

		public DateTimeOffset? LastModified { get; set; }

		public DateTimeOffset? Expires { get; set; }

		public string? ETag
		{
			get => m_etag;
			set => m_etag = value;
		}

		public string CacheControl
		{
			get => this.Headers.GetAsString("Cache-Control", string.Empty);
			set => this.Headers.Set("Cache-Control", value);
		}

		public string Pragma
		{
			get => this.Headers.GetAsString("Pragma", string.Empty);
			set => this.Headers.Set("Pragma", value);
		}

		public string? StatusDescription { get; set; }

		public DspConnectionMode ConnectionMode { get; set; }

		internal Func<DspWebConnection, bool>? UpgradeCallback { get; set; }

		public bool KeepAlive => this.ConnectionMode == DspConnectionMode.KeepAlive;

		public string? Label { get; set; }

		/// <summary>Flag if the response has already been sent to the client</summary>
		public bool Handled => m_headerSent;

		public string RemoteAddress => m_cnx?.RemoteAddress.ToString() ?? "?";

		/// <summary>Raw output stream to the client</summary>
		/// <remarks>
		/// <para>Beware, this stream gives you a direct access to the client stream, and doesn't obey chunk encoding! If you use it to send data, you'll be on your own!</para>
		/// <para>If you want to send a raw stream, you should either buffer it manually to a byte[], then call one of the other Send* methods, or use SendStreamAsync !</para>
		/// </remarks>
		public Stream OutputStream => m_cnx?.ClientStream!;

		public bool Chunked => m_chunked;

		public async Task<ChunkedTransferCodingOutputStream> StartChunkedStream(bool disableBuffering = false, string? contentType = null)
		{
			if (m_headerSent)
			{
				throw new InvalidOperationException("Headers have already been sent");
			}

			// This must be set before the headers are packed, because PackHeaders emits
			// Transfer-Encoding: chunked instead of Content-Length whenever it is true.
			m_chunked = true;

			if (contentType != null) this.ContentType = contentType;
			// The chunked stream writes the bytes it is given unchanged, so no Content-Encoding
			// header may be announced.
			m_contentEncoding = null;

			await SendHeadersAsync(lastChunk: true).ConfigureAwait(false);

			// KeepOpened leaves the connection stream open when the caller disposes the chunked
			// stream. AutoFlush pushes each write out without waiting for more data.
			var stream = new ChunkedTransferCodingOutputStream(m_cnx!.ClientStream, null)
			{
				AutoFlush = true,
				KeepOpened = true,
				DisableBuffering = disableBuffering
			};

			if (m_cnx.Server?.PacketDumpEnabled == true)
			{
				// The chunk logger is attached only when packet dumping is on, the same condition
				// the direct writes use.
				stream.DataLogger = DumpToDiskAsync;
			}

			return stream;
		}

		public void OnSendingHeaders(Action<IDspWebContext, object?> callback, object? state)
		{
			(m_onSendingHeaders ??= new()).Push(new(callback, state));
		}

		public void OnSendingHeaders(Action<object?> callback, object? state)
		{
			(m_onSendingHeaders ??= new()).Push(new(callback, state));
		}

		public void OnSendingHeaders(Func<IDspWebContext, object?, Task> callback, object? state)
		{
			(m_onSendingHeaders ??= new()).Push(new(callback, state));
		}

		public void OnSendingHeaders(Func<object?, Task> callback, object? state)
		{
			(m_onSendingHeaders ??= new()).Push(new(callback, state));
		}

		internal async Task BeforeSendingHeaders()
		{
			// The stack is detached before any handler runs, so each registration fires at most
			// once. A handler that registers another one during this pass will not see it run.
			var stack = m_onSendingHeaders;
			// executed only once!
			m_onSendingHeaders = null;
			if (stack != null && stack.Count > 0)
			{
				// call the handlers LIFO
				foreach (var registration in stack)
				{
					await registration.Invoke(m_context).ConfigureAwait(false);
				}
			}
		}

		private bool HasNoMessageBody(HttpStatusCode status)
		{ // NOTE: response body must be emptied for all 1xx informational responses !
			switch ((int) status)
			{
				case (int) HttpStatusCode.NoContent: // No Content
				case (int) HttpStatusCode.NotModified: // Not Modified
					return true;
			}
			if ((int) status >= 100 && (int) status < 200)
			{ // informational
				return true;
			}
			if (m_context.Request.HttpVerb == HttpVerb.HEAD)
			{ // HEAD must not return a body!
				return true;
			}
			return false;
		}

		/// <summary>Send an error page to the client (soft error)</summary>
		/// <param name="status">HTTP status code of the error message</param>
		/// <param name="message">Error message to display</param>
		/// <param name="exception">Optional exception that has caused the error</param>
		public Task SendFormattedErrorAsync(HttpStatusCode status, string message, Exception? exception = default)
		{
			if (Sioux.IsWarning) Sioux.Warning($"Web client {RemoteAddress} soft error {status} : {message}");
			// When the client is gone, only the status is recorded so that later logging sees it.
			if (m_cnx == null || !m_cnx.IsStillConnected(true))
			{ // request already disconnected!
				if (Sioux.IsProfile) Sioux.Profile("Cannot send error because client " + this.RemoteAddress + " is not connected anymore!");
				this.StatusCode = status;
				return Task.CompletedTask;
			}
			if (m_headerSent)
			{ // too late for a clean message, just add some text to the body
				return WriteStringAsync(string.Format(CultureInfo.InvariantCulture, "\r\nServer Error {0} ({1}) : {2}\r\n", (int) status, status, message), m_encoding, lastChunk: true);
			}

			// An image or XML request gets just the status with an empty body, not an HTML page.
			if (this.ContentType != null && (this.ContentType.StartsWith("image/", StringComparison.Ordinal) || this.ContentType == "text/xml" /* flash loader, flex, ... */))
			{ // if the client was requesting an image then we will simply send """NULL""", so that it does not show up as broken link ( :( )
				return SendSimpleResultAsync(status);
			}

			if (m_cnx.Server!.IsLowProfile)
			{ // only send the bare minimum
				this.StatusCode = status;
				this.ContentType = HttpParser.CombineContentTypeAndEncoding("text/html", m_encoding);
				return SendTextAsync(string.Format(CultureInfo.InvariantCulture, "{0} {1}", (int) status, message), m_encoding);
			}

			this.StatusCode = status;
			this.ContentType = HttpParser.CombineContentTypeAndEncoding("text/html", m_encoding);

			return SendTextAsync(CreateHtmlErrorReport(m_cnx.Server!, m_encoding!, status, message, exception, partial: false), m_encoding);
		}

		internal static string CreateHtmlErrorReport(DspWebServer server, Encoding encoding, HttpStatusCode status, string message, Exception? exception, bool partial = false)
		{
			var msg = new StringBuilder(256);
			if (!partial)
			{
				msg.Append("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 3.2 Final//EN\">\r\n<html>\r\n\t<head>\r\n\t\t<title>")
					.Append((int) status).Append(" - ").Append(status)
					.Append("</title>\r\n\t\t<META NAME=\"ROBOTS\" CONTENT=\"NOINDEX\">\r\n\t\t<META http-equiv=\"Content-Type\" content=\"text/html; charset=")
					.Append((encoding ?? Encoding.UTF8).WebName)
					.Append("\">\r\n\t</head>\r\n");
				msg.Append("\t<body style=\"font-family:Verdana;\">\r\n");
			}
			HtmlEncoder.AppendHtmlEncoded(msg.Append("\t\t<h1 style=\"color:red;\">").Append((int) status).Append(" ").Append(status).Append("</h1>\r\n\t\t<h3>"), message).Append("</h3>\r\n");
			if (exception != null)
			{
				msg.Append("\t\t<pre style=\"font-size:8pt;\">");
				// Outside release mode the full exception text, including the stack trace, is
				// shown. In release mode only the type and message are.
				if (server.RuntimeMode != DspRuntimeMode.Release)
				{
					HtmlEncoder.AppendTo(msg, exception.ToString());
				}
				else
				{ // Be carefull!
					HtmlEncoder.AppendTo(msg, exception.GetType().FullName + ": " + exception.Message);
				}
				msg.Append("</pre><br/>\r\n");
			}
			// The footer naming the server agent is left out in low-profile mode.
			if (server != null && !server.IsLowProfile)
			{
				HtmlEncoder
					.AppendHtmlEncoded(
						HtmlEncoder
							.AppendHtmlEncoded(msg.Append("\t\t<hr color=\"#e0e0e0\"/><address style=\"font-size:9pt\">"), server.ServerAgent)
							.Append(" Server at "), server.ServerName
					)
					.Append(" - ").Append(DateTime.Now).Append("</address>\r\n");
			}
			if (!partial)
			{
				msg.Append("\t</body>\r\n</html>");
			}
			return msg.ToString();
		}

		public Task SendTextAsync(string body, Encoding? encoding = null)
		{
			Contract.NotNull(body);
			if (m_headerSent) throw new InvalidOperationException("Headers already sent");
			// The chosen encoding becomes the response's BodyEncoding.
			encoding ??= m_encoding;
			m_encoding = encoding;
			return SendResultAsync(encoding!.GetBytes(body));
		}

		public Task SendResultAsync(byte[] body)
		{
			Contract.NotNull(body);
			return SendResultAsync(body.AsSlice());
		}

		public async Task SendResultAsync(Slice body)
		{
			if (m_headerSent) throw new InvalidOperationException("HTTP Headers have already been sent");

			// The compression choice is made on the uncompressed size, and OriginalSize keeps that
			// size. ContentLength is only set after compression, so the header matches the bytes
			// on the wire. For example, a 10,000 byte body that compresses to 2,000 bytes is sent
			// with Content-Length 2000 while OriginalSize stays 10000.
			m_contentEncoding = ComputeContentEncoding(body.Count, this.ContentType);
			this.OriginalSize = body.Count;

			body = ProcessContentEncoding(body);

			this.ContentLength = body.Count;

			// With an empty body the header block is the last write of the response.
			await SendHeadersAsync(lastChunk: body.Count <= 0).ConfigureAwait(false);

			if (body.Count > 0)
			{
				await WriteToStreamAsync(body.Array!, body.Offset, body.Count, lastChunk: true).ConfigureAwait(false);
			}

			// clean up and return...
			await m_cnx!.OnCompleteSending().ConfigureAwait(false);
		}

		/// <summary>Send a simple message with specific HTTP status code</summary>
		public Task SendSimpleResultAsync(HttpStatusCode status, string? description = null)
		{
			SetStatus(status, description);
			return SendSimpleResultAsync();
		}

		/// <summary>Send a simple message with already HTTP status code</summary>
		public Task SendSimpleResultAsync()
		{
			// For 204, 304, 1xx and HEAD no Content-Length header is sent at all. Every other
			// status gets "Content-Length: 0".
			this.ContentLength = HasNoMessageBody(this.StatusCode) ? null : 0;
			this.ContentType = null;
			m_contentEncoding = null;
			return SendHeadersAsync(lastChunk: true)
				.Then(() => m_cnx!.OnCompleteSending());
		}

		public async Task SendFileAsync(FileInfo file)
		{
			Contract.NotNull(file);
			if (m_headerSent) throw new InvalidOperationException("HTTP Headers have already been sent");

			if (!file.Exists)
			{
				await SendSimpleResultAsync(HttpStatusCode.NotFound, "File Not Found").ConfigureAwait(false);
				return;
			}

			// A LastModified set by the caller wins over the file's timestamp.
			if (!this.LastModified.HasValue)
			{
				this.LastModified = file.LastWriteTimeUtc;
			}

			using var fs = File.OpenRead(file.FullName);
			await SendStreamAsync(fs).ConfigureAwait(false);
		}

		public Task SendFileAsync(string path)
		{
			Contract.NotNull(path);

			var fi = new FileInfo(path);
			return SendFileAsync(fi);
		}

		/// <summary>Send the content of a stream to the client</summary>
		/// <param name="stream">Stream that contains the bytes to send (will copy all remaining bytes)</param>
		public Task SendStreamAsync(Stream stream)
		{
			Contract.NotNull(stream);
			if (!stream.CanRead) throw new InvalidOperationException("Cannot read from stream");

			// Length throws NotSupportedException on a stream that cannot seek, so only seekable
			// streams get past this point.
			var totalLength = stream.Length;
			if (totalLength == 0)
			{ // special case where there is nothing to send back...
				return this.SendSimpleResultAsync();
			}

			// The limit is inclusive: 1,048,576 bytes are buffered and sent in one shot, while
			// 1,048,577 bytes take the streaming path.
			if (totalLength <= MaximumBufferableStreamSize)
			{ // we will copy the stream to a buffer in order to send it in one shot, allowing clients to keep pipelining connections
				return BufferAndSendStreamAsync(stream);
			}

			// stream will be transfered in "close connection" (one-shot) mode
			return SendNonBufferableStreamAsync(stream);
		}

		private async Task BufferAndSendStreamAsync(Stream stream)
		{
			// we are checking for supported sizes betore, so cast to int should be safe now
			int length = checked((int) stream.Length);

			byte[]? buffer;
			if (stream is MemoryStream inMemoryStream)
			{
				buffer = inMemoryStream.ToSlice().Array;
			}
			else if (stream is UnmanagedMemoryStream)
			{
				buffer = BufferNonBlockingStreamInMemory(stream, length);
			}
			else
			{
				buffer = await BufferAsyncStreamInMemory(stream, length);
			}

			if (buffer == null)
			{
				await SendSimpleResultAsync(HttpStatusCode.InternalServerError, "Failed to buffer stream into memory");
				return;
			}

			// forward to the byte[] version of result...
			await SendResultAsync(buffer.AsSlice(0, length));
		}

		private static async Task<byte[]?> BufferAsyncStreamInMemory(Stream stream, int length)
		{
			var buffer = new byte[length.AlignPowerOfTwo(4096)];
			int left = length;
			int p = 0;
			while (left > 0)
			{ //note: we are *not* guaranteed to read 65536 bytes!
				int r = await stream.ReadAsync(buffer, p, left).ConfigureAwait(false);
				// A read of 0 means the stream ended before length bytes arrived. The method then
				// returns null, and the caller turns that into a 500.
				if (r == 0) break;
				left -= r;
				p += r;
			}

			// we may have read less if the stream is on a network...
			if (left != 0)
			{ // bad bad bad!
				return null;
			}

			return buffer;
		}

		private static byte[]? BufferNonBlockingStreamInMemory(Stream stream, int length)
		{
			var buffer = new byte[length.AlignPowerOfTwo(4096)];
			int left = length;
			int p = 0;
			while (left > 0)
			{ //note: we are *not* guaranteed to read 65536 bytes!
				int r = stream.Read(buffer, p, left);
				if (r == 0) break;
				left -= r;
				p += r;
			}

			// we may have read less if the stream is on a network...
			if (left != 0)
			{ // bad bad bad!
				return null;
			}

			return buffer;
		}

		private async Task SendNonBufferableStreamAsync(Stream stream)
		{
			if (!stream.CanRead) throw new InvalidOperationException("Cannot read from stream");

			// The whole stream length is announced, so the bytes must go out uncompressed.
			// Clearing the encoding also keeps Content-Encoding out of the headers.
			this.ContentLength = stream.Length;
			m_contentEncoding = null!;

			await SendHeadersAsync(lastChunk: false).ConfigureAwait(false);

			// gets a chunk from the client pool to transmit the content of the stream
			using (var chunk = m_cnx!.GetPooledBuffer(4096))
			{
				while (true)
				{
					int r = await stream.ReadAsync(chunk.Bytes, 0, chunk.Size).ConfigureAwait(false);
					if (r == 0) break;

					await WriteToStreamAsync(chunk.Bytes, 0, r, lastChunk: false).ConfigureAwait(false);
				}
			}

			// clean up and return...
			await m_cnx.OnCompleteSending().ConfigureAwait(false);
		}

		public async Task SendWriterResultAsync(ChunkedStringWriter writer, Encoding encoding)
		{
			Contract.NotNull(writer);
			await SendHeadersAsync(lastChunk: false).ConfigureAwait(false);

			await writer.WriteToAsync(WriteToStreamAsync, encoding).ConfigureAwait(false);

			// clean up and return...
			await m_cnx!.OnCompleteSending().ConfigureAwait(false);
		}

		public Task RedirectAsync(string location, string? message = null, bool permanent = false)
		{
			// The Location header must be set before SendSimpleResultAsync sends the headers.
			this.Headers.Set("Location", location);
			return SendSimpleResultAsync(permanent ? HttpStatusCode.MovedPermanently : HttpStatusCode.Redirect, message);
		}

		/// <summary>Returns or sets the buffering mode for the response header and body</summary>
		public bool Buffering
		{
			get => !m_disableBuffering;
			set
			{
				// Once headers are out, the write mode for the body can no longer change.
				if (m_headerSent) throw new InvalidOperationException("Cannot enable or disable buffering because headers have already been sent");
				m_disableBuffering = !value;
			}
		}

		/// <summary>Disable Buffering for the response.</summary>
		/// <remarks>
		/// <para>This will force the server to send each response as a new network packet, without waiting for the TCP backlog to fill up, or for pipelined requests to complete.</para>
		/// Beware: this may lower the total throughput of the server and increase latency.
		/// </remarks>
		internal void DisableBuffering() => Buffering = false;

		/// <summary>
		/// This yields the same headers in the same order as PackHeaders, minus the status line, so
		/// the two methods must be changed together.
		/// </summary>
		public IEnumerable<(string Name, string Value)> GetSynthesizedHeaders()
		{
			var server = m_cnx.Server;
			if (server is { IsLowProfile: false })
			{ // the version of the web server can be grabbed by any integriste wanting to find security flav in our code
				yield return ("Server", server.ServerAgent);
			}
			// Setting Date to DateTime.MinValue suppresses the Date header.
			if (this.Date != DateTime.MinValue)
			{
				yield return ("Date", HttpParser.ToRfc1123Date(this.Date));
			}

			switch (this.ConnectionMode)
			{
				case DspConnectionMode.Close: yield return ("Connection", "close"); break;
				case DspConnectionMode.KeepAlive: yield return ("Connection", "keep-alive"); break;
				case DspConnectionMode.Upgrade: yield return ("Connection", "upgrade"); break;
				// Any unknown connection mode is reported as close.
				default: yield return ("Connection", "close"); break;
			}

			// custom headers (don't sort them, to game out stress tests)
			if (this.Headers.Count > 0)
			{
				foreach (var hdr in this.Headers)
				{
					yield return (hdr.Name, hdr.Value);
				}
			}
			if (m_cookies?.Count > 0)
			{
				foreach (var item in m_cookies.GetItems().Values)
				{
					yield return ("Set-Cookie", item);
				}
			}

			if (!string.IsNullOrEmpty(this.ContentType))
			{
				yield return ("Content-Type", HttpHeader.SanitizeValue(this.ContentType!));
			}

			if (m_chunked)
			{
				yield return ("Transfer-Encoding", "chunked");
			}
			else if (this.ContentLength.HasValue)
			{
				// A negative ContentLength produces no length header at all.
				if (this.ContentLength.Value > 0)
				{
					yield return ("Content-Length", this.ContentLength.Value.ToString(CultureInfo.InvariantCulture));
				}
				else if (this.ContentLength.Value == 0)
				{
					yield return ("Content-Length", "0");
				}
			}
			if (!string.IsNullOrEmpty(m_contentEncoding))
			{
				yield return ("Content-Encoding", HttpHeader.SanitizeValue(m_contentEncoding!));
			}
			if (!string.IsNullOrEmpty(m_vary))
			{
				yield return ("Vary", HttpHeader.SanitizeValue(m_vary!));
			}
			if (this.LastModified.HasValue)
			{
				yield return ("Last-Modified", HttpParser.ToRfc1123Date(this.LastModified.Value));
			}
			if (this.Expires.HasValue)
			{
				yield return ("Expires", HttpParser.ToRfc1123Date(this.Expires.Value));
			}
			if (m_etag != null)
			{
				yield return ("ETag", HttpHeader.SanitizeValue(m_etag));
			}
		}

		private void PackHeaders(HttpHeadersBuilder builder)
		{
			// pre-computed HTTP result codes
			if (string.IsNullOrEmpty(this.StatusDescription))
			{
				switch (this.StatusCode)
				{
					case HttpStatusCode.OK:
						builder.Append(HeaderTokens.StatusLine200Ok);
						break;

					case HttpStatusCode.Unauthorized:
						builder.Append(HeaderTokens.StatusLine401Unauthorized);
						break;

					case HttpStatusCode.Forbidden:
						builder.Append(HeaderTokens.StatusLine403Forbidden);
						break;

					case HttpStatusCode.NotFound:
						builder.Append(HeaderTokens.StatusLine404NotFound);
						break;

					case HttpStatusCode.ServiceUnavailable:
						builder.Append(HeaderTokens.StatusLine503ServiceUnavailable);
						break;

					default:
						// need to build manually
						builder.Append(HeaderTokens.Http11).AppendHttpStatus(this.StatusCode).AppendLine(this.StatusCode.ToString());
						break;
				}
			}
			else
			{ // message contains something like "200 OK"
				builder.Append(HeaderTokens.Http11).AppendHttpStatus(this.StatusCode).AppendLine(HttpHeader.SanitizeValue(this.StatusDescription!));
			}

			var server = m_cnx.Server;
			if (server is { IsLowProfile: false })
			{ // the version of the web server can be grabbed by any integriste wanting to find security flav in our code
				builder.Append(HeaderTokens.Server).Append(server.ServerAgent).NewLine();
			}
			if (this.Date != DateTime.MinValue)
			{
				builder.Append(HeaderTokens.Date).AppendRfc1123Date(this.Date).NewLine();
			}

			switch (this.ConnectionMode)
			{
				case DspConnectionMode.Close: builder.Append(HeaderTokens.ConnectionClose); break;
				case DspConnectionMode.KeepAlive: builder.Append(HeaderTokens.ConnectionKeepAlive); break;
				case DspConnectionMode.Upgrade: builder.Append(HeaderTokens.ConnectionUpgrade); break;
				default: builder.Append(HeaderTokens.ConnectionClose); break;
			}

			// custom headers
			if (this.Headers.Count > 0)
			{
				this.Headers.AppendTo(builder);
			}
			if (m_cookies?.Count > 0)
			{
				m_cookies.AppendTo(builder);
			}

			if (!string.IsNullOrEmpty(this.ContentType))
			{
				// Content-Type: type/subtype
				builder.Append(HeaderTokens.ContentType).AppendLine(HttpHeader.SanitizeValue(this.ContentType!));
			}

			if (m_chunked)
			{
				builder.Append(HeaderTokens.TransferEncodingChunked);
			}
			else if (this.ContentLength.HasValue)
			{
				if (this.ContentLength.Value > 0)
				{
					builder.Append(HeaderTokens.ContentLength).Append(this.ContentLength.Value).NewLine();
				}
				else if (this.ContentLength.Value == 0)
				{
					builder.Append(HeaderTokens.ContentLengthZero);
				}
			}
			if (!string.IsNullOrEmpty(m_contentEncoding))
			{
				builder.Append(HeaderTokens.ContentEncoding).AppendLine(HttpHeader.SanitizeValue(m_contentEncoding!));
			}
			if (!string.IsNullOrEmpty(m_vary))
			{
				builder.Append(HeaderTokens.Vary).AppendLine(HttpHeader.SanitizeValue(m_vary!));
			}
			if (this.LastModified.HasValue)
			{
				builder.Append(HeaderTokens.LastModified).AppendRfc1123Date(this.LastModified.Value).NewLine();
			}
			if (this.Expires.HasValue)
			{
				builder.Append(HeaderTokens.Expires).AppendRfc1123Date(this.Expires.Value).NewLine();
			}
			if (m_etag != null)
			{
				builder.Append(HeaderTokens.ETag).AppendLine(HttpHeader.SanitizeValue(m_etag));
			}

			// end of headers
			builder.NewLine();
		}

		internal async Task SendHeadersAsync(bool lastChunk)
		{
			if (m_headerSent)
			{
				throw new InvalidOperationException("Headers already sent");
			}

			// The flag is raised before the callbacks run, so a callback that tries to send a
			// response hits the "already sent" check. A failed send also cannot be retried on the
			// same response.
			m_headerSent = true;

			// A failing header callback does not stop the send. The status becomes 500, but any
			// body already prepared is still written after these headers.
			try
			{
				await BeforeSendingHeaders().ConfigureAwait(false);
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // make sure to change to an error answer.
				this.SetStatus(HttpStatusCode.InternalServerError, null);
			}

			using (var chunk = m_cnx.GetPooledBuffer(256))
			{
				var builder = new HttpHeadersBuilder(chunk.Bytes);
				PackHeaders(builder);

				// if builder had to allocate a new byte[], dispose the original one
				if (!ReferenceEquals(builder.Bytes, chunk.Bytes))
					chunk.Dispose();

				// The connection is told that sending has begun before the first byte, the header
				// block, is written.
				m_cnx!.OnBeginSending();
				await WriteToStreamAsync(builder.Bytes, 0, builder.Length, lastChunk).ConfigureAwait(false);
			}
		}

		private Task WriteStringAsync(string text, Encoding encoding, bool lastChunk)
		{
			var chunk = encoding.GetBytes(text);
			return WriteToStreamAsync(chunk, 0, chunk.Length, lastChunk);
		}

		internal Task WriteToStreamAsync(byte[] bytes, int offset, int count, bool lastChunk, bool flush = false, CancellationToken ct = default)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled(ct);

			// send the data to the client...
			Task res = m_cnx.WriteAsync(bytes, offset, count, lastChunk, flush | m_disableBuffering, null);

			// The disk dump runs alongside the network write, and both are awaited together.
			// DumpToDiskAsync logs and swallows its own non-fatal errors, so a dump failure does
			// not normally fail the send.
			if (count > 0 && m_cnx.Server?.PacketDumpEnabled == true)
			{ // log the data
				res = Task.WhenAll(res, DumpToDiskAsync(bytes.AsSlice(offset, count), ct));
			}

			return res.Catch(error => throw new IOException("Failed to send data to the client", error));
		}

		internal void WriteToStreamBlocking(byte[] bytes, int offset, int count, bool lastChunk, bool flush = false, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			try
			{ // send the data to the client...
				// The dump is started before the blocking socket write so the two overlap, and it
				// is only waited on afterwards.
				Task? dump = null;
				if (count > 0 && m_cnx.Server is { PacketDumpEnabled: true })
				{ // log the data

					dump = DumpToDiskAsync(bytes.AsSlice(offset, count), ct);
				}

				m_cnx.WriteAsync(bytes, offset, count, lastChunk, flush || m_disableBuffering, null).GetAwaiter().GetResult();
				if (dump != null) dump.GetAwaiter().GetResult();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new IOException("Failed to send data to the client", e);
			}
		}

		private string? ComputeContentEncoding(int contentLength, string? contentType)
		{
			// Compression only happens when an encoding was already assigned through the internal
			// ContentEncoding setter. This method can only keep it or drop it. Only gzip and
			// deflate survive, and anything else means the body is sent as is.
			if (string.IsNullOrEmpty(m_contentEncoding)) return null;

			if (!CanCompress(contentLength, contentType)) return null;

			switch (m_contentEncoding)
			{
				case "gzip":
				case "deflate":
					return m_contentEncoding;
				default:
					return null;
			}
		}

		private Slice ProcessContentEncoding(Slice data)
		{
			if (data.Count == 0) return data;
			Contract.NotNull(data.Array, "data");

			if (string.IsNullOrEmpty(m_contentEncoding)) return data;

			// "zstd" passes this check but is rejected in the switch below.
			if (m_contentEncoding != "gzip" && m_contentEncoding != "deflate" && m_contentEncoding != "zstd")
			{
				throw new NotSupportedException("Content Encoding '" + m_contentEncoding + "' not implemented!");
			}

			using (m_context.Profiler.Step("Response.CompressBody", ProfiledAction.IO, null))
			using (var output = new MemoryStream(data.Count >> 1))
			{
				Stream compressor;
				switch (m_contentEncoding)
				{
					case "gzip":
						compressor = new GZipStream(output, CompressionMode.Compress, leaveOpen: true);
						break;
					case "deflate":
						compressor = new DeflateStream(output, CompressionMode.Compress, leaveOpen: true);
						break;
					case "zstd":
						throw new NotSupportedException("Zstandard body compression is not supported!");
					default:
						return output.ToArray().AsSlice();
				}

				// Disposing the compressor writes its final block, and for gzip its trailer, into
				// output. That is why ToArray must come after this block. leaveOpen keeps output
				// usable once the compressor is closed.
				using (compressor)
				{
					// Bodies up to 64 KB go to the compressor in one write. Larger ones are
					// wrapped in a read-only MemoryStream over the same array, without copying it,
					// so CopyTo feeds them in pieces.
					if (data.Count <= 65536)
					{
						compressor.Write(data.Array!, data.Offset, data.Count);
					}
					else
					{
						using (var source = new MemoryStream(data.Array!, data.Offset, data.Count, writable: false))
						{
							source.CopyTo(compressor);
						}
					}
				}

				return output.ToArray().AsSlice();
			}
		}

		/// <summary>
		/// The server-wide mode must be enabled first, then the per-response mode decides. A length
		/// of -1 counts as unknown and is allowed. For example, a 100 byte body is compressed in
		/// Enabled mode (at least 32) but not in Auto mode (at least 128).
		/// </summary>
		private bool CanCompress(int contentLength, string? contentType)
		{
			if (contentType != null && contentType.StartsWith("image/", StringComparison.Ordinal))
			{ // images are already compressed
				return false;
			}

			var serverMode = m_context?.Server?.DynamicContentCompression;
			if ((serverMode ?? DspDynamicCompressionMode.None) == DspDynamicCompressionMode.None)
			{
				return false;
			}

			switch (this.DynamicCompression)
			{
				case DspDynamicCompressionMode.None:
					return false;
				case DspDynamicCompressionMode.Enabled:
					return contentLength == -1 || contentLength >= 32;
				case DspDynamicCompressionMode.Auto:
					return (contentLength == -1 || contentLength >= 128) && !this.HintBodyAlreadyCompressed;
				default:
					return false;
			}
		}

		private async Task DumpToDiskAsync(Slice chunk, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				// The dump file name is fixed on the first chunk and includes the status code as
				// it is at that moment. A later status change does not rename the file.
				if (m_dumpPath == null)
				{
					string label = string.IsNullOrEmpty(this.Label) ? string.Empty : "_" + KTL.SanitizeFileName(this.Label!);
					m_dumpPath = Path.Combine(m_cnx.Server!.LogPath!, string.Format(CultureInfo.InvariantCulture, "{0}_res_{1}{2}.log", m_cnx.GetLogFilePrefix(), (int) this.StatusCode, label));
					var path = Path.GetDirectoryName(m_dumpPath)!;
					if (!Directory.Exists(path)) Directory.CreateDirectory(path);
				}

				if (chunk.Count > 0)
				{
					// The file is reopened in append mode for each chunk. FileShare.Read lets the
					// log be read while it is still being written.
					using (var fs = File.Open(m_dumpPath!, FileMode.Append, FileAccess.Write, FileShare.Read))
					{
						await fs.WriteAsync(chunk.Array!, chunk.Offset, chunk.Count, ct).ConfigureAwait(false);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to dump HTTP response to disk: " + e.Message);
			}
		}

		internal struct SendingHeaderRegistration
		{
			public readonly Delegate Handler;
			public readonly object? State;

			public SendingHeaderRegistration(Func<IDspWebContext, object?, Task> callback, object? state)
			{
				this.Handler = callback;
				this.State = state;
			}

			public SendingHeaderRegistration(Func<object?, Task> callback, object? state)
			{
				this.Handler = callback;
				this.State = state;
			}

			public SendingHeaderRegistration(Func<Task> callback)
			{
				this.Handler = callback;
				this.State = null;
			}

			public SendingHeaderRegistration(Action<IDspWebContext, object?> callback, object? state)
			{
				this.Handler = callback;
				this.State = state;
			}

			public SendingHeaderRegistration(Action<object?> callback, object? state)
			{
				this.Handler = callback;
				this.State = state;
			}

			public SendingHeaderRegistration(Action callback)
			{
				this.Handler = callback;
				this.State = null;
			}

			/// <summary>
			/// A Task-returning handler that returns null counts as completed. A delegate of any
			/// other type throws here, when headers are about to be sent.
			/// </summary>
			public Task Invoke(IDspWebContext context)
			{
				switch (Handler)
				{
					case Func<IDspWebContext, object?, Task> handler: return (handler(context, this.State) ?? Task.CompletedTask)!;
					case Func<object?, Task> handler: return (handler(this.State) ?? Task.CompletedTask)!;
					case Func<Task> handler: return (handler() ?? Task.CompletedTask)!;
					case Action<IDspWebContext, object?> handler: { handler(context, this.State); return Task.CompletedTask; }
					case Action<object?> handler: { handler(this.State); return Task.CompletedTask; }
					case Action handler: { handler(); return Task.CompletedTask; }
					default: throw new InvalidOperationException("Invalid Delegate type for headers callback");
				}
			}
		}

		/// <summary>
		/// Complete lines end with CRLF. The prefixes end with ": ", and the caller appends the
		/// value and the line break.
		/// </summary>
		private static class HeaderTokens
		{
			public static readonly AsciiString Http11 = AsciiString.FromString("HTTP/1.1 ", noPadding: false);
			public static readonly AsciiString StatusLine200Ok = AsciiString.FromString("HTTP/1.1 200 OK\r\n", noPadding: false);
			public static readonly AsciiString StatusLine401Unauthorized = AsciiString.FromString("HTTP/1.1 401 Unauthorized\r\n", noPadding: false);
			public static readonly AsciiString StatusLine403Forbidden = AsciiString.FromString("HTTP/1.1 403 Forbidden\r\n", noPadding: false);
			public static readonly AsciiString StatusLine404NotFound = AsciiString.FromString("HTTP/1.1 404 Not Found\r\n", noPadding: false);
			public static readonly AsciiString StatusLine503ServiceUnavailable = AsciiString.FromString("HTTP/1.1 503 Service Unavailable\r\n", noPadding: false);

			public static readonly AsciiString Server = AsciiString.FromString("Server: ", noPadding: false);

			public static readonly AsciiString Date = AsciiString.FromString("Date: ", noPadding: false);

			public static readonly AsciiString ConnectionKeepAlive = AsciiString.FromString("Connection: keep-alive\r\n", noPadding: false);
			public static readonly AsciiString ConnectionClose = AsciiString.FromString("Connection: close\r\n", noPadding: false);
			public static readonly AsciiString ConnectionUpgrade = AsciiString.FromString("Connection: upgrade\r\n", noPadding: false);

			public static readonly AsciiString ContentType = AsciiString.FromString("Content-Type: ", noPadding: false);
			public static readonly AsciiString ContentLength = AsciiString.FromString("Content-Length: ", noPadding: false);
			public static readonly AsciiString ContentLengthZero = AsciiString.FromString("Content-Length: 0\r\n", noPadding: false);
			public static readonly AsciiString ContentEncoding = AsciiString.FromString("Content-Encoding: ", noPadding: false);
			public static readonly AsciiString Vary = AsciiString.FromString("Vary: ", noPadding: false);

			public static readonly AsciiString LastModified = AsciiString.FromString("Last-Modified: ", noPadding: false);
			public static readonly AsciiString Expires = AsciiString.FromString("Expires: ", noPadding: false);
			public static readonly AsciiString ETag = AsciiString.FromString("ETag: ", noPadding: false);
			public static readonly AsciiString TransferEncodingChunked = AsciiString.FromString("Transfer-Encoding: chunked\r\n", noPadding: false);
		}

	}

}
