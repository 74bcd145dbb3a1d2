using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Web.Client;
using JetBrains.Annotations;

namespace Renvolia.Printing.Ipp
{

	/// <summary>Supports sending IPP request over the network, using the HTTP or HTTPS protocol</summary>
	[PublicAPI]
	public sealed class IppHttpTransport : IIppTransport
	{

		public string Name => "IPP";

		/// <summary>
		/// Owned by this transport and disposed with it.
		/// </summary>
		public DspWebClient Client { get; }

		public IppHttpTransport(DspWebClient client)
		{
			this.Client = client;
		}

		private MemoryStream PrepareFrameData(IppRequestFrame request)
		{
			using var writer = new PooledBufferWriter();
			var formatter = new BufferFormatter(writer);
			IppFrameWriter.RenderFrame(ref formatter, request);
			var encodedFrame = writer.WrittenSlice;
			var ms = new MemoryStream(encodedFrame.Count);
			ms.Write(encodedFrame.Array, encodedFrame.Offset, encodedFrame.Count);
			ms.Position = 0;
			return ms;
		}

		/// <summary>
		/// Only the ipp and ipps schemes are rewritten, to http and https. Other URIs pass through
		/// unchanged. StrongPort keeps the port even when it is the scheme default, and Unescaped
		/// decodes escaped characters before the new URI is parsed.
		/// </summary>
		private static Uri RemapIppUri(Uri uri)
		{
			// Convert IPP/IPPS URI to HTTP/HTTPS URI
			return uri.Scheme switch
			{
				"ipp" => new Uri("http://" + uri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.StrongPort, UriFormat.Unescaped)),
				"ipps" => new Uri("https://" + uri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.StrongPort, UriFormat.Unescaped)),
				_ => uri
			};
		}

		/// <summary>
		/// Send an IPP request to a printer object
		/// </summary>
		/// <param name="uri">Address of the printer URI</param>
		/// <param name="request">Request IPP frame to send</param>
		/// <param name="data">Optional print data</param>
		/// <param name="ct"></param>
		/// <returns>Response from the remote printer</returns>
		/// <exception cref="InvalidOperationException">If the <paramref name="request"/> does not specify an operation or version</exception>
		/// <exception cref="NotSupportedException">If the <paramref name="request"/> uses a version that is not known to this client</exception>
		public async Task<IppResponseFrame> QueryAsync(Uri uri, IppRequestFrame request, Stream data, IppClientOptions options, CancellationToken ct)
		{
			Contract.NotNull(uri, nameof(uri));
			Contract.NotNull(request, nameof(request));

			ct.ThrowIfCancellationRequested();

			// The frame is checked before any network I/O. Operation id, version and request id
			// must be non-zero, and only versions 1.0, 1.1 and 2.0 are accepted.
			if (request.OperationId == 0) throw new InvalidOperationException("IPP request operation id field must be set.");	
			switch (request.Version)
			{
				case 0: throw new InvalidOperationException("IPP request version field must be set.");
				case IppVersion.Ipp10: case IppVersion.Ipp11: case IppVersion.Ipp20: break;
				default: throw new NotSupportedException("IPP request version is unsupported.");
			}
			if (request.RequestId == 0) throw new InvalidOperationException("IPP request must have a valid Request Id.");

			var settings = new DspSettings.Ipp();

			// Stays null unless credentials are sent in a header, which selects the 401 message
			// below.
			string credsProvided = null;

			switch (options.UseDefaultAuthenticationMode)
			{
				case IppAuthenticationMode.None:
				{
					break;
				}
				case IppAuthenticationMode.RequestingUserName:
				{
					// => goes out as an attribute in the request
					break;
				}
				case IppAuthenticationMode.Basic:
				{
					if (options.Credentials == null)
					{
						throw new InvalidOperationException("You must pass valid credentials when using Basic authentication");
					}
					// GetCredential may return null for this URI and scheme, which is rejected
					// rather than sending an empty header.
					var basic = options.Credentials.GetCredential(uri, "Basic");
					if (basic == null)
					{
						throw new InvalidOperationException("The specified credentials are not usable with Basic authentication.");
					}
					// The header value is the Base64 of UTF-8 "user:password", e.g. "a:b" becomes
					// "Basic YTpi".
					settings.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basic.UserName + ":" + basic.Password));
					credsProvided = "Basic";
					break;
				}
				case IppAuthenticationMode.Digest:
				{
					if (options.Credentials == null)
					{
						throw new InvalidOperationException("You must pass valid credentials when using Digest authentication");
					}

					var digest = options.Credentials.GetCredential(uri, "Digest");
					if (digest == null)
					{
						throw new InvalidOperationException("The specified credentials are not usable with Digest authentication.");
					}

					throw new NotImplementedException("Digest authentication is not yet implemented!");
				}
				case IppAuthenticationMode.Negotiate:
				{
					if (options.Credentials == null)
					{
						throw new InvalidOperationException("You must pass valid credentials when using Negociate authentication");
					}

					var negotiate = options.Credentials.GetCredential(uri, "Negociate");
					if (negotiate == null)
					{
						throw new InvalidOperationException("The specified credentials are not usable with Negociate authentication.");
					}

					throw new NotImplementedException("Negociate authentication is not yet implemented!");
				}
				default:
				{
					throw new InvalidOperationException($"Unsupported default authentication mode '{options.UseDefaultAuthenticationMode}'.");
				}
			}

			// remap the URI
			var actualUri = RemapIppUri(uri);

			// configure the client
			var query = this.Client.CreatePostQuery(actualUri, settings);

			// The encoded frame and the print data are streamed as one body without copying data.
			// Disposing the wrapper releases its frame buffer and leaves the data stream open.
			using (var postData = new IppMagicStream(request, data))
			{
				await this.Client.SendAsync(query, postData, ct);
			}

			// Every non-200 status throws, so the body is only parsed for 200 responses.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				// IPP over HTTP will use regular HTTP status codes to report errors
				// => try to map them back to identifiable IPP errors
				switch (query.Response.StatusCode)
				{
					case HttpStatusCode.NotFound:
						{
							throw new IppException(IppStatusCode.ClientErrorNotFound, $"IPP request {request.OperationId.GetName()} to {uri} failed with 404 {query.Response.ReasonPhrase}.", "The specified printer-uri may not exist on this server", query.GetWebException());
						}

					// Redirects are surfaced as ClientErrorGone, and the Location header is put in
					// the message so the caller can see the new address.
					case HttpStatusCode.Found:
					case HttpStatusCode.MovedPermanently:
						{
							throw new IppException(IppStatusCode.ClientErrorGone, $"IPP request {request.OperationId.GetName()} to {uri} failed with {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}: {query.Response.Headers["Location"]}", "The printer-uri for this device has changed", query.GetWebException());
						}

					case HttpStatusCode.Unauthorized:
						{
							if (credsProvided != null)
							{
								throw new IppException(IppStatusCode.ClientErrorNotAuthenticated, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 401 {query.Response.ReasonPhrase} because the IPP server rejected the {credsProvided} credentials that were provided.", "Client must provide valid credentials for this request", query.GetWebException());
							}
							else
							{
								throw new IppException(IppStatusCode.ClientErrorNotAuthenticated, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 401 {query.Response.ReasonPhrase} because we did not provide any credential.", "Client must provide credentials for this request", query.GetWebException());
							}
						}
					case HttpStatusCode.Forbidden:
						{
							throw new IppException(IppStatusCode.ClientErrorNotAuthorized, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 403 {query.Response.ReasonPhrase} because the IPP server the {credsProvided} credentials don't have sufficient access rights.", "Client is not allowed to access this device", query.GetWebException());
						}
					case HttpStatusCode.InternalServerError:
						{
							throw new IppException(IppStatusCode.ServerErrorInternalError, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 500 {query.Response.ReasonPhrase}.", "Remote server failed while processing the request", query.GetWebException());
						}
					case HttpStatusCode.NotImplemented:
						{
							throw new IppException(IppStatusCode.ServerErrorOperationNotSupported, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 501 {query.Response.ReasonPhrase}.", "Remote server does not support this operation", query.GetWebException());
						}
					case HttpStatusCode.ServiceUnavailable:
						{
							throw new IppException(IppStatusCode.ServerErrorBusy, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error 503 {query.Response.ReasonPhrase}.", "Remote server is busy and cannot process the request at this time", query.GetWebException());
						}
					default:
						{
							throw new IppException(IppStatusCode.ServerErrorInternalError, $"IPP request {request.OperationId.GetName()} to {uri} failed with HTTP error {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}.", "Remote server returned an unexpected HTTP status code", query.GetWebException());
						}
				}
			}

			// Verify content-type of the response
			// => Usually "application/ipp" for most version, but some old legacy devices may have used "application/octet-stream" (used by Linksys and others)
			if (query.Response.ContentType != "application/ipp" && query.Response.ContentType != "application/octet-stream")
			{
				// Special error for login page
				if (query.Response.ContentType.StartsWith("text/html", StringComparison.Ordinal))
				{
					// Probably a sign that the URI did not exist and is serving a web page (or login page?)
					throw new DspWebException($"IPP request {request.OperationId.GetName()} to {uri} returned an HTML page instead of expected IPP response. Either the URI points to a regular web page, or the local proxy has inserted a web portal login page.");
				}
				else
				{
					throw new DspWebException($"IPP request {request.OperationId.GetName()} to {uri} returned an unexpected response with Content-Type {query.Response.ContentType} instead of expected 'application/ipp'.");
				}
			}

			using (var response = query.Response.Body.ToStream())
			{
				return await IppFrameReader.ParseResponse(response, ct);
			}
		}

		public void Dispose()
		{
			this.Client.Dispose();
		}

		/// <summary>
		/// A read-only stream made of the encoded IPP frame followed by the optional data stream.
		/// Split is the frame length, and offsets at or past it map to data position Offset -
		/// Split; e.g. with a 100-byte frame, Offset 130 reads data at position 30.
		/// </summary>
		private sealed class IppMagicStream : Stream
		{

			/// <summary>IPP frame that will be sent by this Stream (before passing to the stream again)</summary>
			private IppRequestFrame? Frame { get; set; }

			/// <summary>Data that will be after the IPP frame</summary>
			private Stream? Data { get; set; }

			/// <summary>Memory that will be used for the encoded IPP frame</summary>
			private IMemoryOwner<byte>? FrameBuffer { get; set; }
			
			/// <summary>Encoded IPP frame</summary>
			private Memory<byte> EncodedFrame { get; set; }
			
			/// <summary>Combined length of the encoded frame + data stream, if known</summary>
			private long? CombinedLength { get; set; }

			/// <summary>Current position in the stream (encoded frame + data, or only data if the initial payload has been consumed)</summary>
			private long Offset { get; set; }
			
			/// <summary>Position of the split point between the encoded frame and data</summary>
			private int Split { get; set; }

			/// <summary>
			/// The frame is rendered eagerly. The memory taken from the writer is kept in
			/// FrameBuffer, and this stream releases it on Dispose.
			/// </summary>
			public IppMagicStream(IppRequestFrame frame, Stream? data, MemoryPool<byte>? pool = null)
			{
				this.Frame = frame;
				this.Data = data;
				using (var writer = new PooledBufferWriter(pool))
				{
					PrepareContent(writer, frame, data);
				}
			}

			[MemberNotNull(nameof(FrameBuffer))]
			private void PrepareContent(PooledBufferWriter buffer, IppRequestFrame frame, Stream? data)
			{
				var formatter = new BufferFormatter(buffer);
				IppFrameWriter.RenderFrame(ref formatter, frame);
				this.FrameBuffer = buffer.AcquireMemory(out int count);
				this.EncodedFrame = this.FrameBuffer.Memory.Slice(start: 0, length: count);
				this.Offset = 0;
				this.Split = count;
				if (data == null)
				{
					this.CombinedLength = count;
				}
				else if (data.CanSeek)
				{
					// checked makes an oversized data length throw OverflowException instead of
					// wrapping.
					this.CombinedLength = checked(data.Length + count);
				}
				else
				{
					// The total is unknown, so CanSeek is false and Length throws.
					this.CombinedLength = null;
				}
			}

			/// <summary>
			/// Frame doubles as the disposed flag, so a second Dispose does nothing. Data is only
			/// dropped, not disposed, since the caller owns it.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (this.Frame != null)
					{
						this.FrameBuffer!.Dispose();
						this.EncodedFrame = default;
						this.CombinedLength = default;
						this.Offset = 0;
						this.Split = 0;
						this.Data = null;
						this.Frame = null;
					}
				}
			}

			public override bool CanRead => this.Frame != null;

			public override bool CanSeek => this.CombinedLength != null;

			public override long Length => this.CombinedLength ?? throw new InvalidOperationException("Cannot determine length of data stream");

			public override long Position
			{
				get => this.Offset;
				set
				{
					// No upper bound is enforced. Positions past the frame are applied to the data
					// stream on the next read.
					if (value < 0) throw new InvalidOperationException("Cannot seek before the start of the stream.");
					this.Offset = value;
				}
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				if (this.Frame == null) throw ThrowHelper.ObjectDisposedException(this);
				switch (origin)
				{
					case SeekOrigin.Begin:
					{
						this.Position = offset;
						return this.Position;
					}
					case SeekOrigin.Current:
					{
						this.Position = this.Position + offset;
						return this.Position;
					}
					// End-relative seeks are rejected even when the combined length is known.
					case SeekOrigin.End:
					default:
					{
						throw new NotSupportedException();
					}
				}
			}

			/// <summary>
			/// A read that starts in the frame returns at most the remaining frame bytes and never
			/// spans into the data. E.g. with Split 100, Offset 90 and count 50, it returns 10.
			/// </summary>
			public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
			{
				if (this.Frame == null) throw ThrowHelper.ObjectDisposedException(this);

				ct.ThrowIfCancellationRequested();

				long start = this.Offset;
				int split = this.Split;
				if (start < split)
				{ // Consume the frame part first

					var chunk = (int) start;

					// number of bytes between the read offset and the end of the frame
					var available = split - chunk;
					var lenLeft = Math.Min(available, count);
					this.EncodedFrame.Span.Slice(chunk, lenLeft).CopyTo(buffer.AsSpan(offset, count));
					this.Offset = start + lenLeft;
					return lenLeft;
				}

				var payload = this.Data;
				// With no data stream, the end of the frame is the end of the stream.
				if (payload == null)
				{ // no payload
					return 0;			
				}

				// The data stream is repositioned only when it is out of step with Offset, so
				// purely sequential reads need no seek on it.
				if (payload.CanSeek && payload.Position != (start - split))
				{ // seek to the start position
					payload.Position = start - split;
				}

				var read = await payload.ReadAsync(buffer, offset, count, ct).ConfigureAwait(false);
				// Advances by what the data stream actually returned. 0 means end of data and
				// leaves Offset unchanged.
				this.Offset = checked(start + read);
				return read;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				if (this.Frame == null) throw ThrowHelper.ObjectDisposedException(this);

				long start = this.Offset;
				int split = this.Split;
				if (start < split)
				{ // Consume the frame part first

					// start is below Split, an int, so the cast cannot truncate.
					var chunk = (int) start;

					// number of bytes between the read offset and the end of the frame
					var available = split - chunk;
					var lenLeft = Math.Min(available, count);
					this.EncodedFrame.Span.Slice(chunk, lenLeft).CopyTo(buffer.AsSpan(offset, count));
					this.Offset = start + lenLeft;
					return lenLeft;
				}

				var payload = this.Data;
				if (payload == null)
				{ // no payload
					return 0;			
				}

				if (payload.CanSeek && payload.Position != (start - split))
				{ // seek to the start position
					payload.Position = start - split;
				}

				var read = payload.Read(buffer, offset, count);
				this.Offset = checked(start + read);
				return read;
			}

			public override int ReadByte()
			{
				if (this.Frame == null) throw ThrowHelper.ObjectDisposedException(this);

				long start = this.Offset;
				int split = this.Split;
				if (start < split)
				{ // Consume the frame part first
						// Widened from byte, so frame bytes come back as 0 to 255 and never
						// collide with -1.
						var b = this.EncodedFrame.Span[(int) start];
						this.Offset = start + 1;
						return b;
				}

				var payload = this.Data;
				if (payload == null)
				{ // no payload
					return -1;
				}

				if (payload.CanSeek && payload.Position != start - this.Split)
				{ // seek to the start position
					payload.Position = start - split;
				}
				var value = payload.ReadByte();
				if (value >= 0) this.Offset = start + 1;
				return value;
			}

			public override bool CanWrite => false;
			public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
			/// <summary>
			/// Flush throws as well, so writers that flush unconditionally cannot wrap this stream.
			/// </summary>
			public override void Flush() => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();

		}

	}

}
