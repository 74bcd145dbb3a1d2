namespace Renvolia.Web.Client
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.IO.Compression;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;

	[DebuggerDisplay("Connection={ToString()}, Connected={this.Connected}, State={m_state}")]
	public class DspWebClient : IDisposable
	{

		#region Private Members

		/// <summary>
		/// Shared by every instance. Each log call below is guarded by IsProfile, IsInfo or
		/// IsDebug, so the interpolated message is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", nameof(DspWebClient));

		/// <summary>
		/// The one connection this client uses. It is replaced when the target changes and set to
		/// null on dispose. Before a replaced connection is disposed, its byte counters are saved
		/// into m_totalBytesSent and m_totalBytesReceived.
		/// </summary>
		private DspClientConnection? m_connection;

		/// <summary>
		/// Given as the denied list to every request header collection built in PrepareNewQuery, so
		/// Content-Length and Host values from caller settings are not carried over as they are.
		/// </summary>
		private static readonly string[] DeniedRequestHeaders = new[] { "Content-Length", "Host" };

		/// <summary>
		/// Starting size of the header send buffer. HttpHeadersBuilder may hand back a bigger
		/// array, which is kept only while it stays within MaxSendBufferSize.
		/// </summary>
		private int m_sendBufferSize = DefaultSendBufferSize;
		/// <summary>
		/// Size of the scratch array used by SendStreamAsync for streamed uploads. Changing
		/// BodyBufferSize drops the array so that it is reallocated at the new size on the next
		/// streamed send.
		/// </summary>
		private int m_sendBodyBufferSize = DefaultSendBodyBufferSize;
		/// <summary>
		/// Starting receive buffer size. ReadDataAsync doubles the buffer when it is full of unread
		/// data, and DownloadChunkAsync may swap in a 64 KiB one for large bodies.
		/// </summary>
		private int m_recvBufferSize = DefaultReceiveBufferSize;

		/// <summary>
		/// Both send arrays are allocated lazily on first use and then reused. STATE_BUSY lets only
		/// one send run at a time, so two requests never write into them together.
		/// </summary>
		private byte[]? m_sendBuffer;
		private byte[]? m_sendBodyBuffer;

		/// <summary>
		/// 128 * 1024 * 1024 = 134,217,728 bytes. This is the default cap checked against
		/// Content-Length and against the running total of a chunked body.
		/// </summary>
		private const int DefaultMaxResponseBodySize = /*128 MiB*/ 128 * 1024 * 1024;
		private const int DefaultSendBufferSize = /*1 KiB*/ 1024;
		private const int DefaultSendBodyBufferSize = /*4 KiB*/ 4096;
		/// <summary>
		/// A header buffer grown past this size is used for that one request and then dropped, so
		/// one huge request does not keep a large array alive.
		/// </summary>
		private const int MaxSendBufferSize = /*64 KiB*/ 64 * 1024;

		private const int DefaultReceiveBufferSize = /*4 KiB*/ 4096;
		/// <summary>
		/// Ceiling for doubling the receive buffer: 4096 → 8192 → 16384 → 32768 → 65536, then no
		/// more growth.
		/// </summary>
		private const int MaxReceiveBufferSize = /*64 KiB*/ 64 * 1024;

		/// <summary>
		/// Only the HTTP/1.1 or HTTP/1.0 token is accepted by the Protocol setter.
		/// UpgradeProtocolAsync replaces it with the upgraded protocol name after a 101 reply.
		/// </summary>
		private string m_protocol = DspQuery.HeaderTokens.Http11Protocol;

		/// <summary>
		/// The setters reject zero for the connection and request timeouts but accept zero for
		/// upload, send, download and packet timeouts.
		/// </summary>
		private TimeSpan m_connectionTimeout = TimeSpan.FromSeconds(20);
		private TimeSpan m_requestTimeout = TimeSpan.FromSeconds(30);
		private TimeSpan m_uploadTimeout = TimeSpan.Zero;
		private TimeSpan m_sendTimeout = TimeSpan.Zero;
		private TimeSpan m_downloadTimeout = TimeSpan.Zero;
		private TimeSpan m_packetTimeout = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Each queue is built on first use by the matching private *TimeoutQueue property. It is
		/// set back to null when its timeout changes, so the next use builds a queue with the new
		/// value.
		/// </summary>
		private TimeoutQueue? m_connectionTimeoutQueue;
		private TimeoutQueue? m_requestTimeoutQueue;
		private TimeoutQueue? m_uploadTimeoutQueue;
		private TimeoutQueue? m_sendTimeoutQueue;
		private TimeoutQueue? m_downloadTimeoutQueue;
		private TimeoutQueue? m_packetTimeoutQueue;

		/// <summary>
		/// Its token is the one passed down into each request. Abort cancels it, ResetAbort
		/// replaces it before the next request, and Dispose cancels and disposes it.
		/// </summary>
		private CancellationTokenSource m_cts = new CancellationTokenSource();

		// synchronization objects
		private const int STATE_BUSY = 0x0001;            // if this flag is ON then the client is currently sending a request, or waiting for a response
		/// <summary>
		/// Set after a request completes on a connection that stays open. InternalConnectAsync
		/// clears it, so a freshly opened connection is not probed before its first request.
		/// </summary>
		private const int STATE_KEPT_ALIVE = 0x0002;      // if this flag is ON then the client can prepare a new HTTP request. May be OFF if connection was closed after last request
		/// <summary>
		/// Stays set after an abort until the next Connect or send calls ResetAbort. While it is
		/// set, further Abort calls skip cancelling the source again.
		/// </summary>
		private const int STATE_REQUEST_ABORT = 0x0080;   // if an abort was requested for this connection (should cancel any in-progress requests)
		private const int STATE_UPGRADED = 0x0100;        // if the connection was upgraded
		/// <summary>
		/// CONNECTING, DISCONNECTING and CONNECTED are separate bits. A connect attempt, for
		/// example, refuses to start while DISCONNECTING is on.
		/// </summary>
		private const int STATE_CONNECTING = 0x1000;      // The socket is currently being connected or authenticated (may be slow..)
		private const int STATE_DISCONNECTING = 0x2000;   // The socket is currently being disconnected (may be slow...)
		private const int STATE_CONNECTED = 0x4000;       // if this flag is ON then the client is connected. 
		/// <summary>
		/// Once set, this bit is never cleared in this class. It is in the illegal mask of almost
		/// every state change, so those changes fail after dispose.
		/// </summary>
		private const int STATE_DISPOSED = 0x8000;        // if this flag is ON then the client has already been disposed, and should not be used anymore

		/// <summary>
		/// Every change goes through AtomicStateUpdate or AtomicStateClear. The field is volatile
		/// so that properties such as Connected read the latest value. Example: connected and kept
		/// alive is 0x4000 | 0x0002 = 0x4002, and while a request runs it becomes 0x4003.
		/// </summary>
		private volatile int m_state = 0x0000;
		#endregion

		#region Constructors...

		/// <summary>
		/// The order matters: ConfigureEndPoint sets BaseUri, Secure and Host before the proxy and
		/// defaults are set, and later checks in PrepareNewQuery and PrepareConnection compare
		/// against Secure.
		/// </summary>
		public DspWebClient(string host, int port, bool secure, IWebProxy? proxy = null)
		{
			Contract.NotNullOrEmpty(host);

			ConfigureEndPoint(host, port, secure);
			ConfigureProxy(proxy);
			ConfigureDefaultSettings();
		}

		public static DspWebClient Create(string host, int port, bool secure, IWebProxy? proxy = null)
		{
			return new DspWebClient(host, port, secure, proxy);
		}

		public static DspWebClient Create(string host, int port, bool secure, SslProtocols secureProtocols, IWebProxy? proxy = null)
		{
			// The object initializer sets SecureProtocols after the constructor has run. It is
			// read only when PrepareConnection later builds a DspClientConnection.
			return new DspWebClient(host, port, secure, proxy) { SecureProtocols = secureProtocols };
		}

		/// <summary>
		/// Same setup as the host-name constructor, except that the BaseUri authority is written
		/// from the address literal.
		/// </summary>
		public DspWebClient(IPAddress address, int port, bool secure, IWebProxy? proxy = null)
		{
			Contract.NotNull(address);

			ConfigureEndPoint(address, port, secure);
			ConfigureProxy(proxy);
			ConfigureDefaultSettings();
		}

		public static DspWebClient Create(IPAddress address, int port, bool secure, IWebProxy? proxy = null)
		{
			return new DspWebClient(address, port, secure, proxy);
		}

		/// <summary>
		/// The scheme check happens in ConfigureEndPoint(Uri), so an unsupported scheme throws
		/// ArgumentException before any proxy or default is set.
		/// </summary>
		public DspWebClient(Uri uri, IWebProxy? proxy = null)
		{
			Contract.NotNull(uri);

			ConfigureEndPoint(uri);
			ConfigureProxy(proxy);
			ConfigureDefaultSettings();
		}

		public static DspWebClient Create(Uri uri, IWebProxy? proxy = null)
		{
			return new DspWebClient(uri, proxy);
		}

		/// <summary>
		/// new Uri(string) requires an absolute URI here and throws UriFormatException for a
		/// relative or malformed string.
		/// </summary>
		public DspWebClient(string uri, IWebProxy? proxy = null)
			: this(new Uri(uri), proxy)
		{
		}

		public static DspWebClient Create(string uri, IWebProxy? proxy = null)
		{
			// Parses with new Uri(uri), so unlike the GET and POST helpers, a relative string is
			// not accepted.
			return Create(new Uri(uri), proxy);
		}

		/// <summary>
		/// Runs only if Dispose was not called. Dispose(false) skips the state change and the
		/// connection disposal, and only clears the field.
		/// </summary>
		~DspWebClient()
		{
			Dispose(false);
		}

		private void ConfigureEndPoint(Uri uri)
		{
			string tmpScheme = uri.Scheme;
			if (tmpScheme != Uri.UriSchemeHttp
				&& tmpScheme != Uri.UriSchemeHttps
				&& tmpScheme != "ipp"
				&& tmpScheme != "ipps"
				)
			{
				throw new ArgumentException("Uri scheme '" + tmpScheme + "' is not supported.", nameof(uri));
			}

			this.BaseUri = uri;
			this.Secure = tmpScheme == Uri.UriSchemeHttps || tmpScheme == "ipps";
			this.Host = uri.Authority;
		}

		private void ConfigureEndPoint(string host, int port, bool secure)
		{
			Contract.NotNullOrWhiteSpace(host, nameof(host), "Host name must be specified");
			Contract.GreaterThan(port, 0, nameof(port), "Port must be greater than zero");

			this.BaseUri = new Uri(GetScheme(secure) + "://" + host + ":" + port.ToString(CultureInfo.InvariantCulture));
			this.Secure = secure;
			this.Host = this.BaseUri.Authority;
		}

		private void ConfigureEndPoint(IPAddress address, int port, bool secure)
		{
			// The broadcast and unspecified IPv4 addresses are refused because a connection cannot
			// target them.
			if (address.Equals(IPAddress.None) || address.Equals(IPAddress.Any))
			{
				throw new ArgumentException("Address is invalid", nameof(address));
			}
			Contract.GreaterThan(port, 0, nameof(port), "Port must be greater than zero");

			switch (address.AddressFamily)
			{
				case AddressFamily.InterNetwork:
				{
					this.BaseUri = new Uri(GetScheme(secure) + "://" + address + ":" + port.ToString(CultureInfo.InvariantCulture));
					break;
				}
				case AddressFamily.InterNetworkV6:
				{
					this.BaseUri = new Uri(GetScheme(secure) + "://[" + address + "]:" + port.ToString(CultureInfo.InvariantCulture));
					break;
				}
				default:
				{
					throw new ArgumentException($"Unsupported address familly {address.AddressFamily} for '{address}'", nameof(address));
				}
			}
			this.Secure = secure;
			this.Host = this.BaseUri.Authority;
		}

		private void ConfigureProxy(IWebProxy? proxy)
		{
			// With no proxy supplied, a WebProxy with no address is used. Its GetProxy returns the
			// destination itself, so PrepareConnection takes the direct path.
			this.Proxy = proxy ?? new WebProxy();
		}

		private void ConfigureDefaultSettings()
		{
			// Responses are decoded automatically by default, while request bodies go out
			// uncompressed until RequestCompressionMode is changed.
			this.ResponseCompressionMode = DspDynamicCompressionMode.Auto;
			this.RequestCompressionMode = DspDynamicCompressionMode.None;
		}

		public override string ToString()
		{
			// Gives the connection's own text, or "<not-connected>" before the first connection is
			// built.
			return m_connection?.ToString() ?? "<not-connected>";
		}

		#endregion

		#region Properties...

		public IWebProxy? Proxy { get; set; }

		public Uri BaseUri { get; private set; }

		/// <summary>
		/// Used as the User-Agent only when neither the settings nor the settings headers supply
		/// one; see PrepareNewQuery.
		/// </summary>
		public string? UserAgent { get; set; }

		/// <summary>
		/// Used as the Host of a request with a relative URL when its settings give no Host. An
		/// absolute URL uses its own authority instead.
		/// </summary>
		public string? Host { get; set; }

		/// <summary>
		/// When false, EnsureConnectedAsync throws instead of opening a connection, so Connect or
		/// ConnectAsync must be called first.
		/// </summary>
		public bool AutoConnect { get; set; } = true;

		/// <summary>
		/// When false, PrepareNewQuery adds "Connection: Close" to requests that do not set
		/// Connection themselves, and CONNECT requests send "Proxy-Connection: Close".
		/// </summary>
		public bool KeepAlive { get; set; } = true;

		public DspClientConnection? Connection => m_connection;

		public bool Connected => (m_state & DspWebClient.STATE_CONNECTED) != 0;

		/// <summary>
		/// Both bits are needed. 0x4002 gives true, while 0x4000 (connected but not yet kept alive
		/// after a request) gives false.
		/// </summary>
		public bool StillAlive => (m_state & (DspWebClient.STATE_CONNECTED | DspWebClient.STATE_KEPT_ALIVE)) == (DspWebClient.STATE_CONNECTED | DspWebClient.STATE_KEPT_ALIVE);

		public bool Upgraded => (m_state & DspWebClient.STATE_UPGRADED) != 0;

		/// <summary>
		/// The setter rejects changes after dispose or after an upgrade, and accepts only the two
		/// HTTP/1.x tokens.
		/// </summary>
		public string Protocol
		{
			get => m_protocol;
			set
			{
				ThrowIfDisposed();

				if (this.Upgraded)
				{
					throw new InvalidOperationException("Cannot change protocol for already upgraded connection");
				}
				if (value != DspQuery.HeaderTokens.Http11Protocol && value != DspQuery.HeaderTokens.Http10Protocol)
				{
					throw new ArgumentException("Unsupported HTTP protocol", nameof(value));
				}
				m_protocol = value;
			}
		}

		public DspDynamicCompressionMode ResponseCompressionMode { get; set; }

		/// <summary>
		/// Checked before a Content-Length download and against the running total of a chunked
		/// body. A body read until close is not measured against it.
		/// </summary>
		public long MaxResponseBodySize { get; set; } = DefaultMaxResponseBodySize;

		public DspDynamicCompressionMode RequestCompressionMode { get; set; }

		/// <summary>
		/// Read only by the streamed-body send path. SendRequestToServer passes "gzip" directly
		/// whatever this holds.
		/// </summary>
		public string? RequestCompressionAlgorithm { get; set; } = "gzip";

		#region Timeouts...

		/// <summary>
		/// Must be strictly positive. A new value drops the cached queue so that the next connect
		/// builds one with that length.
		/// </summary>
		public TimeSpan ConnectionTimeout
		{
			get => m_connectionTimeout;
			set
			{
				if (value <= TimeSpan.Zero)
				{
					throw new ArgumentException("Connection timeout must be greater than zero", nameof(value));
				}
				if (value != m_connectionTimeout)
				{
					m_connectionTimeout = value;
					m_connectionTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Zero is accepted. The upload queue is linked with the request timeout only while the
		/// part of a body that did not fit in the header buffer is sent.
		/// </summary>
		public TimeSpan UploadTimeout
		{
			get => m_uploadTimeout;
			set
			{
				if (value < TimeSpan.Zero)
				{
					throw new ArgumentException("Upload timeout must be greater than or equal to zero", nameof(value));
				}
				if (value != m_uploadTimeout)
				{
					m_uploadTimeout = value;
					m_uploadTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Used only by the streamed-body path, linked with the request timeout around
		/// SendStreamAsync.
		/// </summary>
		public TimeSpan SendTimeout
		{
			get => m_sendTimeout;
			set
			{
				if (value < TimeSpan.Zero)
				{
					throw new ArgumentException("Upload timeout must be greater than or equal to zero", nameof(value));
				}
				if (value != m_sendTimeout)
				{
					m_sendTimeout = value;
					m_sendTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Covers sending a request and reading its status line and headers. The body is read
		/// afterwards under the download timeout.
		/// </summary>
		public TimeSpan RequestTimeout
		{
			get => m_requestTimeout;
			set
			{
				if (value <= TimeSpan.Zero)
				{
					throw new ArgumentException("Receive timeout must be greater than zero", nameof(value));
				}
				if (value != m_requestTimeout)
				{
					m_requestTimeout = value;
					m_requestTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Applied to each single read during body download, linked with the overall download
		/// timeout.
		/// </summary>
		public TimeSpan PacketTimeout
		{
			get => m_packetTimeout;
			set
			{
				if (value < TimeSpan.Zero)
				{
					throw new ArgumentException("Receive timeout must be greater than or equal to zero", nameof(value));
				}
				if (value != m_packetTimeout)
				{
					m_packetTimeout = value;
					m_packetTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Covers the whole body read. A new TimeoutTokenSource is built from this queue for each
		/// body that is downloaded.
		/// </summary>
		public TimeSpan DownloadTimeout
		{
			get => m_downloadTimeout;
			set
			{
				if (value < TimeSpan.Zero)
				{
					throw new ArgumentException("Receive timeout must be greater than or equal to zero", nameof(value));
				}
				if (value != m_downloadTimeout)
				{
					m_downloadTimeout = value;
					m_downloadTimeoutQueue = null;
				}
			}
		}

		/// <summary>
		/// Updated with local time after each connect attempt and each keep-alive check, whether it
		/// succeeded or failed.
		/// </summary>
		public DateTime LastRequest { get; private set; }

		#endregion

		#region Authentication...

		/// <summary>
		/// Called at the start of every SendAsync and PrepareSendChunked, before the connection is
		/// chosen, with the client's abort token rather than the caller's token.
		/// </summary>
		public Action<DspQuery, CancellationToken>? AuthenticationHandler { get; set; }

		/// <summary>
		/// Called after the connection is ensured and before headers are packed. SendInternalAsync
		/// fills it automatically after a 407 from a plain-http proxy when credentials are found.
		/// </summary>
		public Action<DspQuery>? ProxyAuthenticationHandler { get; set; }

		#endregion

		#region Preparing Headers...

		/// <summary>Callback that is invoked to customize HTTP headers sent with each request</summary>
		public Action<DspQuery, CancellationToken>? PrepareHeadersHandler { get; set; }

		#endregion

		#region Stats...

		/// <summary>
		/// Incremented with Interlocked at the start of each send, and the new value becomes the
		/// query's Index.
		/// </summary>
		private long m_requestCount;
		private long m_totalBytesSent;
		private long m_totalBytesReceived;

		/// <summary>
		/// Adds what the live connection has sent to what was saved from the last connection
		/// replaced by ClosePreviousConnectionIfDifferentTarget.
		/// </summary>
		public long TotalBytesSent
		{
			get => m_totalBytesSent + (m_connection?.TotalBytesSent ?? 0);
		}

		public long TotalBytesReceived
		{
			get => m_totalBytesReceived + (m_connection?.TotalBytesReceived ?? 0);
		}

		/// <summary>
		/// A volatile read pairs with the Interlocked increment done by the send paths.
		/// </summary>
		public long TotalRequestCount
		{
			get => Volatile.Read(ref m_requestCount);
		}

		/// <summary>
		/// Only the live connection's counters are reset. The saved totals and the request count
		/// keep their values.
		/// </summary>
		public void ResetCounters()
		{
			m_connection?.ResetCounters();
		}

		#endregion

		#region SSL (HTTPS)...

		public bool Secure { get; private set; }

		public SslProtocols SecureProtocols { get; set; }

		/// <summary>Callback that is invoked to select a client certificate when needed</summary>
		public Func<System.Security.Cryptography.X509Certificates.X509Certificate2?>? OnClientCertificateSelection { get; set; }

		/// <summary>
		/// The certificate must carry a private key. It is wrapped in a callback that
		/// PrepareConnection calls each time it builds a new secure connection.
		/// </summary>
		public void UseClientCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate)
		{
			Contract.NotNull(clientCertificate);
			if (!clientCertificate.HasPrivateKey)
			{
				throw new InvalidOperationException("The provided client certificate must have a private key attached.");
			}

			this.OnClientCertificateSelection = () => clientCertificate;
		}

		#endregion

		#region Misc...

		/// <summary>
		/// The floor is DefaultSendBufferSize, so 1024 is the smallest value accepted. Setting a
		/// different size discards the current array.
		/// </summary>
		public int BodyBufferSize
		{
			get => m_sendBodyBufferSize;
			set
			{
				if (value < DefaultSendBufferSize)
				{
					throw new ArgumentException("Body buffer size cannot be less than a kilobyte", nameof(value));
				}
				if (value != m_sendBodyBufferSize)
				{
					m_sendBodyBufferSize = value;
					m_sendBodyBuffer = null;
				}
			}
		}

		#endregion

		#endregion

		#region Public Methods...

		#region Connect / Disconnect...

		/// <summary>
		/// A zero timeout means no caller timeout source. InternalConnectAsync then builds one from
		/// ConnectionTimeoutQueue.
		/// </summary>
		public Task ConnectAsync(CancellationToken cancellationToken)
		{
			return ConnectAsync(TimeSpan.Zero, cancellationToken);
		}

		/// <summary>
		/// Builds a query with HttpMethod.None only to carry state, timings and any failure through
		/// the connect path. It then checks Connected because InternalConnectAsync can return
		/// without throwing when it did not connect.
		/// </summary>
		public async Task ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			using (var timeoutSource = timeout == TimeSpan.Zero ? null : new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), cancellationToken))
			{
				var query = PrepareNewQuery(DspQuery.HttpMethod.None, this.BaseUri, raw: null, new DspSettings.Empty());
				PrepareConnection(query);

				query.State = DspQueryState.Connecting;

				await this.EstablishConnectionAsync(query, timeoutSource, cancellationToken).ConfigureAwait(false);
				if (!this.Connected)
				{
					// The failure recorded on the query is preferred. A plain ConnectFailure is
					// raised only when nothing more specific was recorded.
					if (query.HasFailed) query.ThrowIfFailed();
					throw new DspWebException(query, WebExceptionStatus.ConnectFailure);
				}

				query.State = DspQueryState.Completed;
			}
		}

		/// <summary>
		/// Sends the CONNECT request with prepared set to true, so PrepareHeadersHandler is not
		/// called. The proxy reply is read through the same status, header and body parsing as a
		/// normal response.
		/// </summary>
		private async Task SendProxyConnectAsync(DspClientConnection cnx, DspQuery proxyQuery, TimeoutTokenSource? timeoutSource, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			await SendRequestToServer(cnx, proxyQuery, prepared: true, timeoutSource, ct).ConfigureAwait(false);
			await ReadResponseFromServer(cnx, proxyQuery, timeoutSource, ct, fromContinue: false).ConfigureAwait(false);
			await ReadResponseBody(cnx, proxyQuery, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// HTTPS through a proxy needs a CONNECT tunnel before the TLS handshake. Plain HTTP
		/// through a proxy sends the full URL instead, which SetupProxiedConnection arranged.
		/// </summary>
		internal Task EstablishConnectionAsync(DspQuery query, TimeoutTokenSource? timeoutSource, CancellationToken ct)
		{
			if (query.HasProxy && this.Secure)
			{
				return EstablishConnectionWithSslProxyAsync(query, timeoutSource, ct);
			}
			else
			{
				return InternalConnectAsync(query, null, timeoutSource, ct);
			}
		}

		/// <summary>
		/// When the first CONNECT gets a 407 and proxy credentials yield a handler, the loop
		/// connects again with that handler. On the second pass authHandler is already set, so
		/// another 407 is copied to the query and the loop ends.
		/// </summary>
		private async Task EstablishConnectionWithSslProxyAsync(DspQuery query, TimeoutTokenSource? timeoutSource, CancellationToken ct)
		{
			Action<DspQuery>? authHandler = null;
			bool shouldRetry = false;

			do
			{
				// This callback runs on the opened socket before the TLS handshake. Its bool
				// result goes back to the connection and is true only when the proxy accepted the
				// tunnel.
				await InternalConnectAsync(query, async (cnx, tts) =>
				{
					query.State = DspQueryState.ProxyConnect;

					var connectTarget = this.BaseUri.Host + ":" + this.BaseUri.Port.ToString(CultureInfo.InvariantCulture);
					var proxyQuery = CreateConnectQuery(connectTarget);

					// Let the caller add it's own headers
					authHandler?.Invoke(proxyQuery);

					// Before sending, authHandler adds the Proxy-Authorization header when a
					// previous pass found Basic credentials.
					await SendProxyConnectAsync(cnx, proxyQuery, tts, ct).ConfigureAwait(false);

					// Copying the proxy's response into the caller's query lets the caller see the
					// proxy's status instead of an empty response.
					if (proxyQuery.Response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
					{
						// the server requires authentication...
						if (authHandler is null && TryResponseProxyAuthChallenge(proxyQuery, out authHandler))
						{
							// retry with that handler
							shouldRetry = true;
						}
						else
						{
							// copy the 407 response, and report the error
							proxyQuery.Response.CopyTo(query.Response);
							shouldRetry = false;
						}
						return false;
					}

					// Any other non-success reply from the proxy also ends the attempt, and its
					// response is handed to the caller.
					if (!proxyQuery.Response.IsSuccessStatusCode)
					{
						proxyQuery.Response.CopyTo(query.Response);
						shouldRetry = false;
						return false;
					}

					ct.ThrowIfCancellationRequested();
					shouldRetry = false;
					return true;
				}, timeoutSource, ct).ConfigureAwait(false);
			}
			while (shouldRetry);
		}

		/// <summary>Connect this instance.</summary>
		[Obsolete("This API will be removed soon!")]
		public void Connect()
		{
			// Delegates with a zero timeout and no cancellation.
			Connect(TimeSpan.Zero, CancellationToken.None);
		}

		[Obsolete("This API will be removed soon!")]
		public void Connect(TimeSpan timeout, CancellationToken cancellationToken = default)
		{
			ThrowIfDisposed();

			int oldFlags = 0;
			// Takes CONNECTING and drops KEPT_ALIVE unless the client is disposed or already
			// connected, so a second call while connected does nothing. InternalConnectAsync sets
			// CONNECTING again further down, which its own illegal mask allows.
			if (AtomicStateUpdate(STATE_CONNECTING, STATE_KEPT_ALIVE, STATE_DISPOSED | STATE_CONNECTED, ref oldFlags))
			{
				try
				{
					// oldFlags is the state seen by the successful update, so an abort still
					// pending from earlier is cleared and a new cancellation source is made before
					// connecting.
					if ((oldFlags & STATE_REQUEST_ABORT) != 0) ResetAbort();

					var query = PrepareNewQuery(DspQuery.HttpMethod.None, this.BaseUri, raw: null, settings: new DspSettings.Empty());
					PrepareConnection(query);

					query.State = DspQueryState.Connecting;

					using (var timeoutSource = (timeout == TimeSpan.Zero ? null : new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), cancellationToken)))
					{
						// Blocks the calling thread on the async connect.
						EstablishConnectionAsync(query, timeoutSource, cancellationToken).GetAwaiter().GetResult();
					}

					// Turns CONNECTING into CONNECTED. It is skipped only if the client was
					// disposed meanwhile.
					AtomicStateUpdate(STATE_CONNECTED, STATE_CONNECTING, STATE_DISPOSED);
					query.State = DspQueryState.Completed;
				}
				catch (Exception e)
				{
					// Clears both bits so that a later call can try to connect again. The error is
					// then mapped to a DspWebException without a query when a mapping applies.
					AtomicStateClear(STATE_CONNECTED | STATE_CONNECTING);
					var mapped = e;
					if (MapException(query: null, ref mapped)) throw mapped;
					throw;
				}
			}
		}

		public Task DisconnectAsync(TimeoutTokenSource timeoutSource)
		{
			// Uses only the token of the timeout source. The source is neither disposed nor linked
			// here.
			return DisconnectAsync(timeoutSource.Token);
		}

		/// <summary>
		/// Returns quietly when not connected. Otherwise it sets DISCONNECTING and clears CONNECTED
		/// and KEPT_ALIVE in one update, so Connected is already false while the socket closes.
		/// </summary>
		public async Task DisconnectAsync(CancellationToken ct)
		{
			ThrowIfDisposed();
			if (!this.Connected)
			{
				return;
			}

			if (AtomicStateUpdate(STATE_DISCONNECTING, STATE_CONNECTED | STATE_KEPT_ALIVE, STATE_DISPOSED))
			{
				try
				{
					var cnx = m_connection;
					if (cnx is null)
					{
						return;
					}

					// The connection stays in m_connection after disconnecting, so a later connect
					// can reuse the same DspClientConnection.
					await cnx.DisconnectAsync(ct).ConfigureAwait(false);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// failure during disconnect is usually caused by previous error... and can be ignored!
					return;
				}
				finally
				{
					// Runs even when the disconnect failed or returned early, so DISCONNECTING
					// never stays set.
					AtomicStateClear(STATE_CONNECTED | STATE_DISCONNECTING);
				}
			}
		}

		/// <summary>
		/// Synchronous form of DisconnectAsync. It bounds the close with ConnectionTimeout rather
		/// than a token.
		/// </summary>
		public void Disconnect()
		{
			ThrowIfDisposed();

			if (!this.Connected)
				return;

			if (AtomicStateUpdate(STATE_DISCONNECTING, STATE_CONNECTED | STATE_KEPT_ALIVE, STATE_DISPOSED))
			{
				try
				{
					m_connection?.Disconnect(this.ConnectionTimeout);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// failure during disconnect is usually caused by previous error... and can be ignored!
					return;
				}
				finally
				{
					AtomicStateClear(STATE_CONNECTED | STATE_DISCONNECTING);
				}
			}
		}

		/// <summary>
		/// Runs the connect attempt under the state flags. It returns without error when another
		/// connect is already done or the client is disposing. An SSL handshake failure is reported
		/// through the connection state instead of an exception, so callers check Connected
		/// afterwards.
		/// </summary>
		private async Task InternalConnectAsync(DspQuery query, Func<DspClientConnection, TimeoutTokenSource?, Task<bool>>? onBeforeSslHandshake, TimeoutTokenSource? timeout, CancellationToken ct)
		{
			ThrowIfDisposed();

			// check/update the current state
			if (!AtomicStateUpdate(STATE_CONNECTING, STATE_KEPT_ALIVE, STATE_CONNECTED | STATE_DISCONNECTING | STATE_DISPOSED))
			{
				return;
			}

			// A timeout source created here is disposed here. A source passed in belongs to the
			// caller.
			bool owner = timeout == null;
			try
			{
				if (timeout == null)
				{
					timeout = new TimeoutTokenSource(this.ConnectionTimeoutQueue, ct);
				}

				await m_connection!.InternalConnectAsync(query, onBeforeSslHandshake, timeout).ConfigureAwait(false);

				// After a handshake failure both bits are cleared, so Connected is false and
				// callers such as ConnectAsync raise the error.
				if (m_connection.State == DspClientConnection.ConnectionState.HandshakeFailed)
				{
					// There was a SSL error.
					AtomicStateUpdate(0, STATE_CONNECTING | STATE_CONNECTED, STATE_DISPOSED);
					return;
				}

				// connection OK
				AtomicStateUpdate(STATE_CONNECTED, STATE_CONNECTING, STATE_DISPOSED);
			}
			catch (Exception e)
			{
				// Clearing CONNECTING lets a later attempt start again after a failure.
				AtomicStateClear(STATE_CONNECTING);

				// When MapException replaced the error, the replacement is thrown. Otherwise the
				// original is rethrown with its stack intact.
				if (MapException(query, ref e)) throw e;
				throw;
			}
			finally
			{
				// Set in the finally block, so the time is recorded even when the connect failed.
				LastRequest = DateTime.Now;

				// dispose the socket timeout (if we own it)
				if (owner) timeout?.Dispose();
			}
		}

		/// <summary>Closes any current connection, if it was targetting a different server</summary>
		private void ClosePreviousConnectionIfDifferentTarget(Uri uri)
		{
			// if we already have a previous connection that have to be reused
			var cnx = m_connection;
			// A connection to a different endpoint cannot be reused. It is disposed after its
			// counters are saved, and a new one is built by the caller.
			if (cnx != null)
			{
				if (cnx.Uri != uri)
				{
					if (DspWebClient.Sioux.IsProfile) DspWebClient.Sioux.Profile($"Cannot reuse previous connection because uri {uri} is different from previous {cnx.Uri}");
					m_totalBytesSent = cnx.TotalBytesSent;
					m_totalBytesReceived = cnx.TotalBytesReceived;
					cnx.Dispose();
					m_connection = null;
				}
			}
		}

		/// <summary>
		/// Builds the connection before sending. The proxy is asked for the query's own URI,
		/// falling back to BaseUri when no query is given. On the direct path the connection is
		/// keyed and built on BaseUri.
		/// </summary>
		private void PrepareConnection(DspQuery? query)
		{
			var targetUri = query?.Uri ?? this.BaseUri;
			var proxyUri = this.Proxy?.GetProxy(targetUri) ?? targetUri;

			if (proxyUri != targetUri)
			{
				SetupProxiedConnection(query, targetUri, proxyUri);
				return;
			}

			ClosePreviousConnectionIfDifferentTarget(this.BaseUri);

			// A connection survives between requests to the same target. The client certificate
			// callback is only consulted when a new connection is built.
			if (m_connection == null)
			{
				// prepare a new connection
				m_connection = new DspClientConnection(this.BaseUri.Scheme, this.BaseUri, this.SecureProtocols);
				if (this.Secure && OnClientCertificateSelection != null)
				{
					var certificate = OnClientCertificateSelection();
					m_connection.SetClientCertificate(certificate);
				}
			}
		}

		/// <summary>
		/// Opens the connection to the proxy's address while keeping the target's scheme, so a
		/// secure target still does TLS through the tunnel. The query records the proxy it goes
		/// through.
		/// </summary>
		private void SetupProxiedConnection(DspQuery? query, Uri targetUri, Uri proxyUri)
		{
			ClosePreviousConnectionIfDifferentTarget(proxyUri);

			if (m_connection == null)
			{
				// prepare a new connection
				m_connection = new DspClientConnection(targetUri.Scheme, proxyUri, this.SecureProtocols);
				if (this.Secure && this.OnClientCertificateSelection != null)
				{
					var certificate = this.OnClientCertificateSelection();
					m_connection.SetClientCertificate(certificate);
				}
			}

			if (query != null)
			{
				// Records the proxy address on the query for this request.
				query.ProxyUri = proxyUri;

				if (!this.Secure)
				{
					// the query must access the full remote url (including host)
					query.Request.Url = targetUri.AbsoluteUri;
				}
			}
		}

		/// <summary>
		/// Makes sure a usable connection exists before sending. When not connected it opens one,
		/// which needs AutoConnect. When connected and kept alive from an earlier request, it asks
		/// the connection whether it is still open and reconnects if not. When connected but not
		/// yet kept alive, nothing is checked.
		/// </summary>
		private async Task EnsureConnectedAsync(DspQuery query, TimeoutTokenSource? timeout)
		{
			int flags = m_state;
			if ((flags & STATE_DISPOSED) != 0)
			{ // already disposed???
				// The disposed bit was read from the snapshot, so this throws
				// ObjectDisposedException. The return after it is not reached.
				ThrowIfDisposed();
				return;
			}

			long t;
			// If we aren't connected, or if our connection is not Keep-Alive
			if ((flags & STATE_CONNECTED) == 0)
			{
				// With AutoConnect off, the caller has to connect explicitly before the first
				// request.
				if (!this.AutoConnect)
				{
					throw new InvalidOperationException("You must first call Connect(), or set AutoConnect to true");
				}

				query.State = DspQueryState.Connecting;
				t = HiPerfTimer.Ticks;
				try
				{
					// No caller token is passed here. The connect is bounded by the given timeout,
					// or by ConnectionTimeoutQueue inside InternalConnectAsync when the timeout is
					// null.
					await EstablishConnectionAsync(query, timeout, CancellationToken.None).ConfigureAwait(false);
				}
				finally
				{
					// The connect time is stored on the query even when the connect throws.
					query.ConnectionTicks = HiPerfTimer.Ticks - t;
					LastRequest = DateTime.Now;
				}
			}
			else if ((flags & STATE_KEPT_ALIVE) != 0)
			{
				query.State = DspQueryState.Connecting;
				//ASSERT: We *might* still be connected, but we can't be sure...
				bool owner = timeout == null;

				if (timeout == null)
				{
					// This timeout is not linked to any caller token, so only ConnectionTimeout
					// bounds the probe and any reconnect.
					timeout = new TimeoutTokenSource(ConnectionTimeoutQueue);
				}

				t = HiPerfTimer.Ticks;
				try
				{
					// ask the connection to test itself and tell us if it is still connected
					bool stillConnected = await m_connection!.CheckIfStillConnected(timeout).ConfigureAwait(false);
					if (!stillConnected)
					{
						// Disconnecting first clears CONNECTED, which lets the following connect
						// pass the state check in InternalConnectAsync.
						await this.DisconnectAsync(timeout).ConfigureAwait(false);
						await EstablishConnectionAsync(query, timeout, CancellationToken.None).ConfigureAwait(false);
					}
				}
				finally
				{
					query.ConnectionTicks = HiPerfTimer.Ticks - t;
					LastRequest = DateTime.Now;

					// dispose the socket timeout (if we own it)
					if (owner) timeout?.Dispose();
				}
			}

		}

		#endregion

		#region Download Data...

		/// <summary>Download binary data from a remote URL</summary>
		public async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
		{
			// The body is read only after query.ExpectSuccess() returns, and the bytes come from
			// the response body slice.
			var query = await GetAsync(url, ct).ConfigureAwait(false);
			query.ExpectSuccess();
			return query.Response.Body.GetBytes();
		}

		/// <summary>Download text data from a remote URL</summary>
		public Task<string?> DownloadTextAsync(string url, CancellationToken ct)
		{
			// The continuation checks success and then decodes the body as text.
			return GetAsync(url, ct).Then((query) =>
			{
				query.ExpectSuccess();
				return query.Response.GetBodyAsText();
			}, ct);
		}

		#endregion

		#region GET...

		/// <summary>
		/// A relative string is kept as written and used as the request path; see ParseUri and
		/// PrepareNewQuery.
		/// </summary>
		public DspQuery CreateGetQuery(string url, DspSettings.Get? settings = null)
		{
			Contract.NotNullOrEmpty(url);
			return CreateGetQuery(ParseUri(url), settings);
		}

		public DspQuery CreateGetQuery(Uri url, DspSettings.Get? settings = null)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Get();
			}

			// OriginalString becomes the path when the URL is relative. An absolute URL uses its
			// PathAndQuery instead.
			var query = PrepareNewQuery(DspQuery.HttpMethod.Get, url, url.OriginalString, settings);

			// An ETag is sent as If-None-Match only when it is non-empty.
			if (!string.IsNullOrEmpty(settings.IfNoneMatch))
			{ // cache etag
				query.Request.IfNoneMatch = settings.IfNoneMatch;
			}

			if (settings.IfModifiedSince.HasValue)
			{ // Cached data timestamp
				// DateTime.MaxValue => cache entry exist (but without timestamp)
				if (settings.IfModifiedSince.Value != DateTime.MaxValue)
				{
					query.Request.IfModifiedSince = settings.IfModifiedSince.Value;
				}
			}

			return query;
		}

		/// <summary>Sends an HTTP GET request synchronously</summary>
		[Obsolete("Use GetAsync() instead")]
		public DspQuery Get(string url, DspSettings.Get? settings = null, CancellationToken token = default)
		{
			// Uses the legacy synchronous Send, which blocks until the whole response has been
			// read.
			var query = CreateGetQuery(url, settings);
			return Send(query, token);
		}

		public Task<DspQuery> GetAsync(string url, CancellationToken token)
		{
			return GetAsync(ParseUri(url), settings: null, token);
		}

		public Task<DspQuery> GetAsync(Uri url, CancellationToken token)
		{
			return GetAsync(url, settings: null, token);
		}

		public Task<DspQuery> GetAsync(string url, DspSettings.Get? settings, CancellationToken token)
		{
			return GetAsync(ParseUri(url), settings, token);
		}

		public Task<DspQuery> GetAsync(Uri url, DspSettings.Get? settings, CancellationToken token)
		{
			var query = CreateGetQuery(url, settings);
			// A null body stream means the request body, if any, comes from query.Request.Body.
			return SendAsync(query, null, token);
		}

		[Obsolete("Use GetJsonAsync() instead")]
		public DspQuery GetJson(string url, DspSettings.GetJson? settings = null, CancellationToken token = default)
		{
			// Only the settings type differs from Get, and the JSON-specific behavior comes from
			// DspSettings.GetJson.
			if (settings == null)
			{
				settings = new DspSettings.GetJson();
			}
			return Get(url, settings, token);
		}

		public Task<DspQuery> GetJsonAsync(string url, CancellationToken token)
		{
			return GetJsonAsync(ParseUri(url), settings: null, token);
		}

		public Task<DspQuery> GetJsonAsync(Uri url, CancellationToken token)
		{
			return GetJsonAsync(url, settings: null, token);
		}

		public Task<DspQuery> GetJsonAsync(string url, DspSettings.GetJson? settings, CancellationToken token)
		{
			return GetJsonAsync(ParseUri(url), settings, token);
		}

		public Task<DspQuery> GetJsonAsync(Uri url, DspSettings.GetJson? settings, CancellationToken token)
		{
			// Falls back to default GetJson settings and sends through the normal GET path.
			return GetAsync(url, settings ?? new DspSettings.GetJson(), token);
		}

		#endregion

		#region POST...

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public DspQuery CreatePostQuery(string url, string? body = null, DspSettings.Post? settings = null)
		{
			return CreatePostQuery(ParseUri(url), body, settings);
		}

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public DspQuery CreatePostQuery(Uri url, string? body = null, DspSettings.Post? settings = null)
		{
			// A string body is encoded with settings.Encoding, or UTF-8 when none is set, and is
			// offered "text/plain" as Content-Type. A Content-Type from the settings was already
			// applied by PrepareNewQuery.
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Post();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Post, url, url.OriginalString, settings);

			// set content
			if (body != null)
			{
				var encoding = settings.Encoding ?? Encoding.UTF8;
				query.Request.Body = encoding.GetBytes(body).AsSlice();
				query.Request.EnsureHeader("Content-Type", "text/plain");
			}
			return query;
		}

		public DspQuery CreatePostQuery(string url, DspSettings.Post? settings)
		{
			// Slice.Nil carries no value, so PreparePostBody attaches no body.
			return CreatePostQuery(url, Slice.Nil, settings);
		}

		public DspQuery CreatePostQuery(Uri url, DspSettings.Post? settings)
		{
			return CreatePostQuery(url, Slice.Nil, settings);
		}

		/// <summary>
		/// Unlike the Uri overload, the raw url string is passed as the path used for relative
		/// URLs.
		/// </summary>
		public DspQuery CreatePostQuery(string url, Slice body, DspSettings.Post? settings = null)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Post();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Post, ParseUri(url), url, settings);
			PreparePostBody(query, body);
			return query;
		}

		public DspQuery CreatePostQuery(Uri url, Slice body, DspSettings.Post? settings = null)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Post();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Post, url, url.OriginalString, settings);
			PreparePostBody(query, body);
			return query;
		}

		/// <summary>
		/// Only a slice with HasValue is attached. It is offered "application/octet-stream" as
		/// Content-Type.
		/// </summary>
		private void PreparePostBody(DspQuery query, Slice body)
		{
			if (body.HasValue)
			{
				query.Request.Body = body;
				query.Request.EnsureHeader("Content-Type", "application/octet-stream");
			}
		}

		/// <summary>
		/// The Transfer-Encoding header goes into the settings headers so that PrepareNewQuery
		/// copies it into the request. No body is attached, because the caller writes it through
		/// the stream returned by PrepareSendChunked.
		/// </summary>
		public DspQuery CreateChunkedPostQuery(string url, DspSettings.Post? settings = null)
		{
			if (settings == null)
			{
				settings = new DspSettings.Post();
			}
			(settings.Headers ??= new HttpHeaderCollection()).Add(new HttpHeader("Transfer-Encoding", "chunked"));

			// Returns the prepared query without sending it.
			return PrepareNewQuery(DspQuery.HttpMethod.Post, ParseUri(url), url, settings);
		}

		public DspQuery CreateChunkedPostQuery(Uri url, DspSettings.Post? settings = null)
		{
			if (settings == null)
			{
				settings = new DspSettings.Post();
			}
			(settings.Headers ??= new HttpHeaderCollection()).Add(new HttpHeader("Transfer-Encoding", "chunked"));

			// Same as the string overload, with the URL's OriginalString used as the path when it
			// is relative.
			return PrepareNewQuery(DspQuery.HttpMethod.Post, url, url.OriginalString, settings);
		}

		/// <summary>Sends an HTTP POST request synchronously</summary>
		[Obsolete("Use PostAsync() instead")]
		public DspQuery Post(string url, string? body = null, DspSettings.Post? settings = null, CancellationToken token = default)
		{
			// Builds a query with a string body and runs it through the blocking legacy Send.
			var query = CreatePostQuery(url, body, settings);
			return Send(query, token);
		}

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public Task<DspQuery> PostAsync(string url, string? body, CancellationToken token)
		{
			return PostAsync(ParseUri(url), body, token);
		}

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public Task<DspQuery> PostAsync(Uri url, string? body, CancellationToken token)
		{
			// Builds the query with default POST settings and sends it without a body stream.
			var query = CreatePostQuery(url, body);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PostAsync(string url, Stream body, CancellationToken ct)
		{
			return PostAsync(ParseUri(url), body, ct);
		}

		public Task<DspQuery> PostAsync(Uri url, Stream body, CancellationToken ct)
		{
			// The query carries no body; the stream is passed to SendAsync and streamed after the
			// headers by SendRequestWithBodyStreamToServer.
			var query = CreatePostQuery(url, null);
			return SendAsync(query, body, ct);
		}

		public Task<DspQuery> PostAsync(string url, Stream body, DspSettings.Post? settings, CancellationToken ct)
		{
			return PostAsync(ParseUri(url), body, settings, ct);
		}

		public Task<DspQuery> PostAsync(Uri url, Stream body, DspSettings.Post? settings, CancellationToken ct)
		{
			// The settings shape the headers, and the body comes from the stream.
			var query = CreatePostQuery(url, settings);
			return SendAsync(query, body, ct);
		}

		public Task<(DspQuery Query, ChunkedTransferCodingOutputStream BodyWriter)> PrepareToPostChunkedDataAsync(string url, CancellationToken ct, DspSettings.Post? settings = null)
		{
			return PrepareToPostChunkedDataAsync(ParseUri(url), ct, settings);
		}

		public Task<(DspQuery Query, ChunkedTransferCodingOutputStream BodyWriter)> PrepareToPostChunkedDataAsync(Uri url, CancellationToken ct, DspSettings.Post? settings = null)
		{
			// Only the headers are sent before this returns. The caller writes the chunks and the
			// response is read when the stream's callback runs.
			var query = CreateChunkedPostQuery(url, settings);
			return PrepareSendChunked(query, ct);
		}

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public Task<DspQuery> PostAsync(string url, string? body, DspSettings.Post? settings, CancellationToken token)
		{
			return PostAsync(ParseUri(url), body, settings, token);
		}

		[Obsolete("Please convert the text manually into bytes, instead of relying on the default UTF-8 behavior")]
		public Task<DspQuery> PostAsync(Uri url, string? body, DspSettings.Post? settings, CancellationToken token)
		{
			// Encodes the string body as in CreatePostQuery and sends it without a body stream.
			var query = CreatePostQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PostAsync(string url, Slice body, CancellationToken token)
		{
			return PostAsync(ParseUri(url), body, settings: null, token);
		}

		public Task<DspQuery> PostAsync(Uri url, Slice body, CancellationToken token)
		{
			return PostAsync(url, body, settings: null, token);
		}

		public Task<DspQuery> PostAsync(string url, Slice body, DspSettings.Post settings, CancellationToken token)
		{
			return PostAsync(ParseUri(url), body, settings, token);
		}

		public Task<DspQuery> PostAsync(Uri url, Slice body, DspSettings.Post? settings, CancellationToken token)
		{
			// The body slice is attached by PreparePostBody, and the query is sent without a body
			// stream.
			var query = CreatePostQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		/// <summary>Sends an HTTP POST request synchronously</summary>
		[Obsolete("Use async PostJsonAsync<TBody>() instead")]
		public DspQuery PostJson<TBody>(string url, TBody data, DspSettings.PostJson? settings = null, CancellationToken token = default)
		{
			if (settings == null)
			{
				settings = new DspSettings.PostJson();
			}
			// Serializes to a string first, then goes through the synchronous Post, which encodes
			// the text as UTF-8 unless settings.Encoding is set.
			return Post(url, CrystalJson.Serialize(data, settings.JsonSettings, settings.JsonResolver), settings, token);
		}

		public Task<DspQuery> PostJsonAsync(string url, object? data, Type? declaredType, DspSettings.PostJson? settings, CancellationToken token)
		{
			return PostJsonAsync(ParseUri(url), data, declaredType, settings, token);
		}

		public Task<DspQuery> PostJsonAsync(Uri url, object? data, Type? declaredType, DspSettings.PostJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PostJson();
			}
			// The declared type is passed to CrystalJson alongside the value, and the resulting
			// buffer is posted as a binary slice body.
			return PostAsync(url, CrystalJson.ToBuffer(data, declaredType, settings.JsonSettings, settings.JsonResolver), settings, token);
		}

		public Task<DspQuery> PostJsonAsync<TBody>(string url, TBody? data, CancellationToken token)
		{
			return PostJsonAsync(ParseUri(url), data, null, token);
		}

		public Task<DspQuery> PostJsonAsync<TBody>(Uri url, TBody? data, CancellationToken token)
		{
			return PostJsonAsync(url, data, null, token);
		}

		public Task<DspQuery> PostJsonAsync<TBody>(string url, TBody? data, DspSettings.PostJson? settings, CancellationToken token)
		{
			return PostJsonAsync(ParseUri(url), data, settings, token);
		}

		public Task<DspQuery> PostJsonAsync<TBody>(Uri url, TBody? data, DspSettings.PostJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PostJson();
			}
			// The value is serialized to a buffer with the JsonSettings and JsonResolver from the
			// settings, then posted as a binary slice body.
			return PostAsync(url, CrystalJson.ToBuffer(data, settings.JsonSettings, settings.JsonResolver), settings, token);
		}

		public Task<DspQuery> PostJsonAsync(string url, JsonValue? data, CancellationToken token)
		{
			return PostJsonAsync(ParseUri(url), data, settings: null, token);
		}

		public Task<DspQuery> PostJsonAsync(Uri url, JsonValue? data, CancellationToken token)
		{
			return PostJsonAsync(url, data, settings: null, token);
		}

		public Task<DspQuery> PostJsonAsync(string url, JsonValue? data, DspSettings.PostJson? settings, CancellationToken token)
		{
			return PostJsonAsync(ParseUri(url), data, settings, token);
		}

		public Task<DspQuery> PostJsonAsync(Uri url, JsonValue? data, DspSettings.PostJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PostJson();
			}
			// Serialized with the settings' JSON options and posted as a binary slice body.
			return PostAsync(url, data.ToJsonBuffer(settings.JsonSettings), settings, token);
		}

		#endregion

		#region PUT...

		public DspQuery CreatePutQuery(string url, string? body = null, DspSettings.Put? settings = null)
		{
			return CreatePutQuery(ParseUri(url), body, settings);
		}

		/// <summary>
		/// Same rules as CreatePostQuery with a string body: the encoding comes from settings or
		/// UTF-8, and "text/plain" is offered as Content-Type.
		/// </summary>
		public DspQuery CreatePutQuery(Uri url, string? body = null, DspSettings.Put? settings = null)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Put();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Put, url, url.OriginalString, settings);

			// set content
			if (body != null)
			{
				var encoding = settings.Encoding ?? Encoding.UTF8;
				query.Request.Body = encoding.GetBytes(body).AsSlice();
				query.Request.EnsureHeader("Content-Type", "text/plain");
			}

			return query;
		}

		public DspQuery CreatePutQuery(string url, Slice body, DspSettings.Put? settings = null)
		{
			return CreatePutQuery(ParseUri(url), body, settings);
		}

		/// <summary>
		/// A binary slice body is also offered "text/plain" as Content-Type, whereas the POST slice
		/// path offers "application/octet-stream".
		/// </summary>
		public DspQuery CreatePutQuery(Uri url, Slice body, DspSettings.Put? settings = null)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.Put();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Put, url, url.OriginalString, settings);

			if (body.HasValue)
			{
				query.Request.Body = body;
				query.Request.EnsureHeader("Content-Type", "text/plain");
			}
			return query;
		}

		public Task<DspQuery> PutAsync(string url, string? body, CancellationToken token)
		{
			return PutAsync(ParseUri(url), body, token);
		}

		public Task<DspQuery> PutAsync(Uri url, string? body, CancellationToken token)
		{
			var query = CreatePutQuery(url, body);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PutAsync(string url, string? body, DspSettings.Put? settings, CancellationToken token)
		{
			// Calls the string overload of CreatePutQuery directly, so the raw url string is used
			// as the path when it is relative.
			var query = CreatePutQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		[Obsolete("Use PutAsync(..., Slice, ...) instead")]
		public Task<DspQuery> PutAsync(string url, byte[] body, CancellationToken token)
		{
			// The byte array is wrapped as a slice without a settings object, so default PUT
			// settings apply.
			var query = CreatePutQuery(url, body.AsSlice());
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PutAsync(string url, Slice body, CancellationToken token)
		{
			return PutAsync(ParseUri(url), body, token);
		}

		public Task<DspQuery> PutAsync(Uri url, Slice body, CancellationToken token)
		{
			var query = CreatePutQuery(url, body);
			return SendAsync(query, null, token);
		}

		[Obsolete("Use PutAsync(..., Slice, ..., ...) instead")]
		public Task<DspQuery> PutAsync(string url, byte[] body, DspSettings.Put? settings, CancellationToken token)
		{
			var query = CreatePutQuery(url, body.AsSlice(), settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PutAsync(string url, Slice body, DspSettings.Put? settings, CancellationToken token)
		{
			return PutAsync(ParseUri(url), body, settings, token);
		}

		public Task<DspQuery> PutAsync(Uri url, Slice body, DspSettings.Put? settings, CancellationToken token)
		{
			var query = CreatePutQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PutJsonAsync(string url, object? data, Type? declaredType, DspSettings.PutJson? settings, CancellationToken token)
		{
			return PutJsonAsync(ParseUri(url), data, declaredType, settings, token);
		}

		public Task<DspQuery> PutJsonAsync(Uri url, object? data, Type? declaredType, DspSettings.PutJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PutJson();
			}
			// The declared type is handed to CrystalJson together with the value, and the buffer
			// becomes a slice body.
			var buffer = CrystalJson.ToBuffer(data, declaredType, settings.JsonSettings, settings.JsonResolver);
			var query = CreatePutQuery(url, buffer, settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PutJsonAsync<TBody>(string url, TBody? data, CancellationToken token)
		{
			return PutJsonAsync(ParseUri(url), data, token);
		}

		public Task<DspQuery> PutJsonAsync<TBody>(Uri url, TBody? data, CancellationToken token)
		{
			return PutJsonAsync(url, data, null, token);
		}

		public Task<DspQuery> PutJsonAsync<TBody>(string url, TBody? data, DspSettings.PutJson? settings, CancellationToken token)
		{
			return PutJsonAsync(ParseUri(url), data, settings, token);
		}

		public Task<DspQuery> PutJsonAsync<TBody>(Uri url, TBody? data, DspSettings.PutJson? settings, CancellationToken token)
		{
			Contract.NotNull(url);

			if (settings == null)
			{
				settings = new DspSettings.PutJson();
			}
			// Serialized with the settings' JSON options, then sent like any slice PUT.
			var buffer = CrystalJson.ToBuffer(data, settings.JsonSettings, settings.JsonResolver);
			var query = CreatePutQuery(url, buffer, settings);
			return SendAsync(query, null, token);
		}

		#endregion

		#region PATCH...

		/// <summary>
		/// Unlike the PUT helpers, only a string URL is taken. ParseUri parses it and the raw
		/// string becomes the path when it is relative.
		/// </summary>
		public DspQuery CreatePatchQuery(string url, string? body = null, DspSettings.Patch? settings = null)
		{
			if (settings == null)
			{
				settings = new DspSettings.Patch();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Patch, ParseUri(url), url, settings);

			// set content
			if (body != null)
			{
				var encoding = settings.Encoding ?? Encoding.UTF8;
				query.Request.Body = encoding.GetBytes(body).AsSlice();
				query.Request.EnsureHeader("Content-Type", "text/plain");
			}

			return query;
		}

		/// <summary>
		/// Same as the string-body form, except that the slice is attached only when it HasValue.
		/// </summary>
		public DspQuery CreatePatchQuery(string url, Slice body, DspSettings.Patch? settings = null)
		{
			if (settings == null)
			{
				settings = new DspSettings.Patch();
			}

			var query = PrepareNewQuery(DspQuery.HttpMethod.Patch, ParseUri(url), url, settings);

			if (body.HasValue)
			{
				query.Request.Body = body;
				query.Request.EnsureHeader("Content-Type", "text/plain");
			}

			return query;
		}

		public Task<DspQuery> PatchAsync(string url, string? body, CancellationToken token)
		{
			var query = CreatePatchQuery(url, body);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchAsync(string url, string? body, DspSettings.Patch? settings, CancellationToken token)
		{
			var query = CreatePatchQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchAsync(string url, byte[] body, CancellationToken token)
		{
			// The byte array is wrapped as a slice, so it follows the same rules as the Slice
			// overloads.
			var query = CreatePatchQuery(url, body.AsSlice());
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchAsync(string url, Slice body, CancellationToken token)
		{
			var query = CreatePatchQuery(url, body);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchAsync(string url, byte[] body, DspSettings.Patch? settings, CancellationToken token)
		{
			var query = CreatePatchQuery(url, body.AsSlice(), settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchAsync(string url, Slice body, DspSettings.Patch? settings, CancellationToken token)
		{
			var query = CreatePatchQuery(url, body, settings);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> PatchJsonAsync(string url, object? data, CancellationToken token)
		{
			return PatchJsonAsync(url, data, null, token);
		}

		public Task<DspQuery> PatchJsonAsync(string url, object? data, DspSettings.PatchJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PatchJson();
			}

			// The object is serialized and sent through the byte-array PatchAsync overload with
			// the JSON settings.
			var buffer = CrystalJson.ToBuffer(data, settings.JsonSettings, settings.JsonResolver);
			return PatchAsync(url, buffer, settings, token);
		}

		public Task<DspQuery> PatchJsonAsync(string url, object? data, Type? declaredType, DspSettings.PatchJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PatchJson();
			}
			// Same as the overload without a declared type, except that the declared type is
			// passed to CrystalJson.
			var buffer = CrystalJson.ToBuffer(data, declaredType, settings.JsonSettings, settings.JsonResolver);
			return PatchAsync(url, buffer, settings, token);
		}

		public Task<DspQuery> PatchJsonAsync<TBody>(string url, TBody? data, CancellationToken token)
		{
			return PatchJsonAsync(url, data, null, token);
		}

		public Task<DspQuery> PatchJsonAsync<TBody>(string url, TBody? data, DspSettings.PatchJson? settings, CancellationToken token)
		{
			if (settings == null)
			{
				settings = new DspSettings.PatchJson();
			}

			var buffer = CrystalJson.ToBuffer(data, settings.JsonSettings, settings.JsonResolver);
			return PatchAsync(url, buffer, settings, token);
		}

		#endregion

		#region DELETE...

		/// <summary>
		/// A DELETE query carries no body. The URL's OriginalString is the path when it is
		/// relative.
		/// </summary>
		public DspQuery CreateDeleteQuery(Uri url, DspSettings.Delete? settings = null)
		{
			if (settings == null)
			{
				settings = new DspSettings.Delete();
			}

			return PrepareNewQuery(DspQuery.HttpMethod.Delete, url, url.OriginalString, settings);
		}

		public Task<DspQuery> DeleteAsync(string url, CancellationToken token)
		{
			return DeleteAsync(ParseUri(url), null, token);
		}

		public Task<DspQuery> DeleteAsync(Uri url, CancellationToken token)
		{
			return DeleteAsync(url, null, token);
		}

		public Task<DspQuery> DeleteAsync(string url, DspSettings.Delete? settings, CancellationToken token)
		{
			return DeleteAsync(ParseUri(url), settings, token);
		}

		public Task<DspQuery> DeleteAsync(Uri url, DspSettings.Delete? settings, CancellationToken token)
		{
			var query = CreateDeleteQuery(url, settings);
			return SendAsync(query, null, token);
		}

		#endregion

		#region HEAD...

		/// <summary>
		/// Builds the same conditional headers as GET. For HEAD, ReadResponseBody records
		/// Content-Length but leaves the body empty.
		/// </summary>
		public DspQuery CreateHeadQuery(string url, DspSettings.Head? settings = null)
		{
			settings ??= new DspSettings.Head();

			var query = PrepareNewQuery(DspQuery.HttpMethod.Head, ParseUri(url), url, settings);

			if (!string.IsNullOrEmpty(settings.IfNoneMatch))
			{ // cache etag
				query.Request.IfNoneMatch = settings.IfNoneMatch;
			}
			// DateTime.MaxValue marks a cache entry without a timestamp, so If-Modified-Since is
			// only sent for a real date.
			if (settings.IfModifiedSince.HasValue)
			{ // Cached data timestamp
				// DateTime.MaxValue => cache entry exist (but without timestamp)
				if (settings.IfModifiedSince.Value != DateTime.MaxValue)
				{
					query.Request.IfModifiedSince = settings.IfModifiedSince.Value;
				}
			}

			return query;
		}

		public Task<DspQuery> HeadAsync(string url, CancellationToken token)
		{
			var query = CreateHeadQuery(url);
			return SendAsync(query, null, token);
		}

		public Task<DspQuery> HeadAsync(string url, DspSettings.Head? settings, CancellationToken token)
		{
			var query = CreateHeadQuery(url, settings);
			return SendAsync(query, null, token);
		}

		#endregion

		#region CONNECT...

		/// <summary>
		/// Passes a null URI and the authority as the raw path, so PrepareNewQuery takes its
		/// relative branch. For example "example.org:443" becomes the request target, and the Host
		/// comes from settings.Host or the client's Host.
		/// </summary>
		public DspQuery CreateConnectQuery(string authority, DspSettings.Connect? settings = null)
		{
			settings ??= new DspSettings.Connect();
			var query = PrepareNewQuery(DspQuery.HttpMethod.Connect, uri: null, authority, settings);
			// Adds a DNT value of "1" to every CONNECT request.
			query.Request.EnsureHeader("DNT", "1");
			// Follows the client's KeepAlive setting so the proxy knows whether the tunnel
			// connection should stay open.
			query.Request.EnsureHeader("Proxy-Connection", this.KeepAlive ? "Keep-Alive" : "Close");
			return query;
		}

		#endregion

		#region UPGRADE...

		public Task<bool> UpgradeProtocolAsync(string protocol, DspQuery query, CancellationToken cancellationToken)
		{
			return UpgradeProtocolAsync(protocol, query, onUpgraded: null, onError: null, cancellationToken);
		}

		/// <summary>
		/// Sends the query as a normal request with Connection: Upgrade and the requested protocol.
		/// On a 101 reply the UPGRADED bit is set, after which SendAsync and PrepareSendChunked
		/// refuse further HTTP requests on this client.
		/// </summary>
		public async Task<bool> UpgradeProtocolAsync(string protocol, DspQuery query, Action<DspQuery>? onUpgraded, Action<DspQuery>? onError, CancellationToken cancellationToken)
		{
			ThrowIfDisposed();
			Contract.NotNullOrEmpty(protocol);
			Contract.NotNull(query);
			// The query must be fresh because its headers are changed here and it is then sent
			// once.
			if (query.State != DspQueryState.Initialized) throw new ArgumentException("Query has already been used", nameof(query));
			cancellationToken.ThrowIfCancellationRequested();

			if (this.Upgraded) throw new InvalidOperationException("This connection has already been upgraded");

			// need to add a few customer headers
			query.Request.Headers.SetUnsafe("Connection", "Upgrade", overwrite: true);
			// overwrite: true replaces any Connection or Upgrade header that the caller already
			// put on the query.
			query.Request.Headers.SetUnsafe("Upgrade", protocol, overwrite: true);

			await SendAsync(query, null, cancellationToken).ConfigureAwait(false);

			if (query.Response.StatusCode == HttpStatusCode.SwitchingProtocols)
			{
				// The update fails only when the client is disposed or disconnecting. The
				// connection is then closed and onError runs instead.
				if (AtomicStateUpdate(STATE_UPGRADED, 0, STATE_DISPOSED | STATE_DISCONNECTING))
				{
					m_protocol = protocol;
					onUpgraded?.Invoke(query);
					return true;
				}

				// failed to upgrade the connection
				await DisconnectAsync(cancellationToken).ConfigureAwait(false);
			}

			// Reached for any status other than 101, or after a failed state update, and the
			// method returns false.
			onError?.Invoke(query);
			return false;
		}

		#endregion

		#endregion

		#region Internal Methods...

		internal static string GetScheme(bool secure)
		{
			return secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
		}

		/// <summary>
		/// Compare-and-swap loop. Example: m_state 0x4002 with newBits 0x0001 and clearBits 0
		/// becomes 0x4003. It returns false without changing anything when any illegal bit is on,
		/// and spins and retries when another thread changed the field in between.
		/// </summary>
		internal bool AtomicStateUpdate(int newBits, int clearBits, int illegalBits)
		{
			var spinner = default(SpinWait);
			while (true)
			{
				int oldFlags = m_state;
				if ((oldFlags & illegalBits) != 0) return false;
				// newBits are set first and clearBits are then removed, so a bit given in both
				// ends up cleared.
				int newFlags = (oldFlags | newBits) & ~clearBits;
				if (Interlocked.CompareExchange(ref m_state, newFlags, oldFlags) == oldFlags) return true;
				spinner.SpinOnce();
			}
		}

		/// <summary>
		/// Same loop, but it reports the flags it saw on its last attempt. Callers use them to tell
		/// why the update failed (disposed, upgraded or busy) or to notice a pending abort.
		/// </summary>
		internal bool AtomicStateUpdate(int newBits, int clearBits, int illegalBits, ref int oldFlags)
		{
			var spinner = default(SpinWait);
			while (true)
			{
				oldFlags = m_state;
				if ((oldFlags & illegalBits) != 0) return false;
				int newFlags = (oldFlags | newBits) & ~clearBits;
				if (Interlocked.CompareExchange(ref m_state, newFlags, oldFlags) == oldFlags) return true;
				spinner.SpinOnce();
			}
		}

		/// <summary>
		/// Clears bits without any illegal check. The loop stops at once when none of the bits were
		/// set, because start equals end. Example: 0x4001 with BUSY cleared becomes 0x4000.
		/// </summary>
		internal void AtomicStateClear(int clearBits)
		{
			int end, start;
			do
			{
				start = m_state;
				end = m_state & ~clearBits;
			} while (start != end && Interlocked.CompareExchange(ref m_state, end, start) != start);
		}

		/// <summary>
		/// Turns low-level failures into DspWebException with a WebExceptionStatus and returns true
		/// when the error was replaced. Fatal errors are never touched. Unwrapping an
		/// AggregateException also counts as a replacement, so the caller throws the inner
		/// exception even when no branch below matched.
		/// </summary>
		private static bool MapException(DspQuery? query, ref Exception error)
		{
			Contract.NotNull(error);

			if (error.IsFatalError()) return false;

			var original = error;

			if (error is AggregateException aggre)
			{
				error = aggre.GetFirstConcreteException();
			}

			// An IOException around a SocketException is replaced by the socket error so that the
			// switch below can map it by error code.
			if (error is IOException io && error.InnerException is SocketException se)
			{
				error = se;
			}

			if (error is DspWebException wex)
			{
				// A DspWebException raised without a query is rebuilt with the current query and
				// keeps its status, message and inner exception.
				if (wex.Query == null && query != null) error = new DspWebException(query, wex.Status, wex.Message, wex.InnerException);
			}
			else if (error is TimeoutException
			         || error is TaskCanceledException)
			{
				// Without a query, a timeout or cancellation can only have happened while
				// connecting, so it maps to ConnectFailure. With a query, an error already
				// recorded on the query wins over a generic Timeout.
				if (query == null)
				{
					error = new DspWebException(null, WebExceptionStatus.ConnectFailure, error.Message, error);
				}
				else
				{
					error = query.GetWebException()
					        ?? new DspWebException(query, WebExceptionStatus.Timeout, error.Message, error);
				}
			}
			else if (error is SocketException sx)
			{
				// HostNotFound and NoData become name-resolution failures, reported as the proxy's
				// when the query goes through a proxy. TimedOut becomes Timeout, and any other
				// socket error becomes ConnectFailure.
				switch (sx.SocketErrorCode)
				{
					case SocketError.HostNotFound:
					{
						error = new DspWebException(query, query != null && query.HasProxy ? WebExceptionStatus.ProxyNameResolutionFailure : WebExceptionStatus.NameResolutionFailure, error.Message, error);
						break;
					}
					case SocketError.NoData:
					{
						error = new DspWebException(query, query != null && query.HasProxy ? WebExceptionStatus.ProxyNameResolutionFailure : WebExceptionStatus.NameResolutionFailure, error.Message, error);
						break;
					}
					case SocketError.TimedOut:
					{
						error = new DspWebException(query, WebExceptionStatus.Timeout, error.Message, error);
						break;
					}
					default:
					{
						error = new DspWebException(query, WebExceptionStatus.ConnectFailure, error.Message, error);
						break;
					}
				}
			}
			else if (error is IOException ioe && ioe.InnerException is ObjectDisposedException)
			{
				// A disposed socket seen through an IOException is attributed to the phase the
				// query was in: the connect phases give ConnectFailure, the send phases
				// SendFailure and the read phases ReceiveFailure.
				switch (query?.State)
				{
					case DspQueryState.Connecting:
					case DspQueryState.ProxyConnect:
					{
						error = new DspWebException(query, WebExceptionStatus.ConnectFailure, error.Message, error);
						break;
					}
					case DspQueryState.SendingHeaders:
					case DspQueryState.SendingBody:
					{
						error = new DspWebException(query, WebExceptionStatus.SendFailure, error.Message, error);
						break;
					}
					case DspQueryState.WaitingForReply:
					case DspQueryState.ReadingResponse:
					case DspQueryState.ReadingBody:
					{
						error = new DspWebException(query, WebExceptionStatus.ReceiveFailure, error.Message, error);
						break;
					}
					default:
					{
						error = new DspWebException(query, WebExceptionStatus.UnknownError, error.Message, error);
						break;
					}
				}
			}
			// Reference equality tells whether any step above produced a new exception.
			return !ReferenceEquals(error, original);
		}

		#endregion

		#region Private Methods...

		/// <summary>
		/// Built lazily. The name includes the connection's text at creation time and is not
		/// refreshed when the connection later changes, because the queue stays cached until
		/// ConnectionTimeout changes.
		/// </summary>
		private TimeoutQueue ConnectionTimeoutQueue
		{
			get
			{
				var queue = m_connectionTimeoutQueue;
				if (queue is null)
				{
					queue = m_connectionTimeoutQueue = TimeoutManager.CreateQueue(m_connectionTimeout, $"{nameof(DspWebClient)}:Connect:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		private TimeoutQueue UploadTimeoutQueue
		{
			get
			{
				var queue = m_uploadTimeoutQueue;
				if (queue is null)
				{
					queue = m_uploadTimeoutQueue = TimeoutManager.CreateQueue(m_uploadTimeout, $"{nameof(DspWebClient)}:Upload:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		private TimeoutQueue SendTimeoutQueue
		{
			get
			{
				var queue = m_sendTimeoutQueue;
				if (queue is null)
				{
					queue = m_sendTimeoutQueue = TimeoutManager.CreateQueue(m_sendTimeout, $"{nameof(DspWebClient)}:Send:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		private TimeoutQueue RequestTimeoutQueue
		{
			get
			{
				var queue = m_requestTimeoutQueue;
				if (queue is null)
				{
					queue = m_requestTimeoutQueue = TimeoutManager.CreateQueue(m_requestTimeout, $"{nameof(DspWebClient)}:Request:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		private TimeoutQueue PacketTimeoutQueue
		{
			get
			{
				var queue = m_packetTimeoutQueue;
				if (queue is null)
				{
					queue = m_packetTimeoutQueue = TimeoutManager.CreateQueue(m_packetTimeout, $"{nameof(DspWebClient)}:Packet:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		private TimeoutQueue DownloadTimeoutQueue
		{
			get
			{
				var queue = m_downloadTimeoutQueue;
				if (queue is null)
				{
					queue = m_downloadTimeoutQueue = TimeoutManager.CreateQueue(m_downloadTimeout, $"{nameof(DspWebClient)}:Download:{m_connection?.ToString() ?? "<not-connected>"}");
				}
				return queue;
			}
		}

		#region Read...

		/// <summary>
		/// The unread bytes are always the range from m_recvPos up to m_recvAvail. Header parsing
		/// and body download share this buffer, so bytes received together with the headers are
		/// consumed first by the body reader.
		/// </summary>
		private byte[]? m_recvBuffer;
		private int m_recvPos;
		private int m_recvAvail;

		/// <summary>
		/// Appends more bytes from the connection to the receive buffer. It returns false when the
		/// connection gave 0 bytes, or when the buffer is full of unread data and already at its
		/// maximum size.
		/// </summary>
		private async Task<bool> ReadDataAsync(DspClientConnection cnx, TimeoutTokenSource timeout)
		{
			// Read more data from the server
			if (m_recvBuffer == null)
			{
				m_recvBuffer = new byte[m_recvBufferSize];
				m_recvPos = 0;
				m_recvAvail = 0;
			}
			else if (m_recvPos > 0)
			{
				if (m_recvPos < m_recvAvail)
				{ // move the remaining data to the start of the buffer
					// Example: length 4096, m_recvPos 1000, m_recvAvail 1500. The 500 unread bytes
					// move to offset 0, m_recvAvail becomes 500, and up to 3596 bytes can then be
					// read.
					Array.Copy(m_recvBuffer, m_recvPos, m_recvBuffer, 0, m_recvAvail - m_recvPos);
				}
				m_recvAvail = m_recvAvail - m_recvPos;
				m_recvPos = 0;
			}
			// Reached only when unread data fills the whole buffer, such as a single header line
			// longer than the buffer. The buffer then doubles until it reaches
			// MaxReceiveBufferSize.
			if (m_recvAvail >= m_recvBuffer.Length)
			{ // need to grow the recv buffer ?? VERY UNLIKELY !!!

				// try to make it bigger, but give up after a certain limit
				if (m_recvBuffer.Length < MaxReceiveBufferSize)
				{
					CollectionHelper<byte>.GrowBuffer(ref m_recvBuffer, m_recvBuffer.Length * 2);
				}
			}

			int max = m_recvBuffer.Length - m_recvAvail;
			if (max <= 0)
			{
				// can't read more data ???
				return false;
			}

			// After compaction m_recvPos is 0, so the read lands right after the unread data.
			int n = await cnx.ReceiveAsync(m_recvBuffer, m_recvPos + m_recvAvail, max, timeout).ConfigureAwait(false);
			m_recvAvail += n;
			return n > 0;
		}

		/// <summary>
		/// Returns the next line without its CRLF and moves m_recvPos past it. A bare CRLF gives an
		/// empty string, which marks the end of headers. If the connection ends first, it returns
		/// the remaining bytes without a terminator, or null when nothing is left.
		/// </summary>
		private async Task<string?> ReadLineAsync(DspClientConnection cnx, TimeoutTokenSource? timeout)
		{
			//Read data until we can get a code
			while (true)
			{
				// The bound stops one byte early so that m_recvBuffer[i + 1] stays in range. After
				// each refill the scan starts again from m_recvPos.
				for (var i = m_recvPos; i < m_recvAvail - 1; i++)
				{
					if (m_recvBuffer![i] == '\r' && m_recvBuffer[i + 1] == '\n')
					{
						var s = HttpParser.GetHeaderString(m_recvBuffer, m_recvPos, i - m_recvPos);
						m_recvPos = i + 2;
						return s;
					}
				}

				// The timeout is passed on as given. Each refill may compact the buffer, which is
				// why the scan restarts from the new m_recvPos.
				if (!await ReadDataAsync(cnx, timeout!).ConfigureAwait(false))
				{
					break;
				}
			}

			// we didn't find a newline before hitting the end of the connection or the maximum capacity
			if (m_recvPos < m_recvAvail)
			{
				var s = HttpParser.GetHeaderString(m_recvBuffer!, m_recvPos, m_recvAvail - m_recvPos);
				m_recvPos = m_recvAvail;
				return s;
			}

			// nothing left
			return null;
		}

		#endregion

		#region Send...

		private void ThrowIfDisposed()
		{
			if ((m_state & STATE_DISPOSED) != 0) throw ThrowHelper.ObjectDisposedException(this);
		}

		#endregion

		#endregion

		private static Uri ParseUri(string url)
		{
			// a path from the root is relative (Mono would take "/path" for an absolute file:// URI)
			if (!Uri.TryCreate(url, url.StartsWith("/", StringComparison.Ordinal) ? UriKind.Relative : UriKind.RelativeOrAbsolute, out var uri))
			{
				throw new ArgumentException("The specified URL is valid", nameof(url));
			}
			return uri;
		}

		/// <summary>
		/// Builds a query for the method and URL. An absolute URL gives the host and path directly
		/// and must match the client's security. A relative one keeps its raw text as the path and
		/// takes the host from settings or the client. Settings then fill Date, Accept,
		/// Content-Type, Authorization and User-Agent.
		/// </summary>
		private DspQuery PrepareNewQuery(DspQuery.HttpMethod method, Uri? uri, string? raw, DspSettings.Base settings)
		{
			// inherit from grand parent settings
			var requestHeaders = new HttpHeaderCollection(settings.Headers, DeniedRequestHeaders, false);

			string host, path;

			if (uri is not null && uri.IsAbsoluteUri)
			{ // store as-is
				if ((uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "ipps") != this.Secure)
				{ // bad, could be used to sniff data on http...
					throw new InvalidOperationException("Request URL must use the same HTTP scheme security as the client");
				}

				host = uri.Authority;
				path = uri.PathAndQuery;
			}
			else
			{
				// raw is what the caller passed; for CONNECT it is the "host:port" authority. When
				// raw is null, the relative URI's original text is used.
				path = raw ?? uri!.OriginalString;
				host = settings.Host ?? this.Host!;
			}

			var query = new DspQuery(this, method, host, path, requestHeaders);
			var request = query.Request;

			// An explicit Connection header from the settings wins over the client's KeepAlive
			// setting.
			if (!this.KeepAlive && !requestHeaders.Has("Connection"))
			{
				requestHeaders.SetUnsafe("Connection", "Close", overwrite: true);
			}

			// If-Modified-Since is added later

			if (settings.Date.HasValue)
			{ // Set "Date" header
				request.Date = settings.Date.Value;
			}

			if (settings.Accept != null)
			{ // Set "Accept" header
				request.Accept = settings.Accept;
			}
			if (settings.ContentType != null)
			{ // Set "Content-Type" header
				request.ContentType = settings.ContentType;
			}
			if (settings.Authorization != null)
			{ // Set "Authorization" header
				request.Authorization = settings.Authorization;
			}

			// Order of precedence: settings.UserAgent, then a User-Agent already in the settings
			// headers, then the client's UserAgent. Nothing is set when all three are empty.
			var userAgent = settings.UserAgent ?? (requestHeaders.GetAsString("User-Agent") ?? this.UserAgent);
			if (!string.IsNullOrEmpty(userAgent))
			{ // Set "User-Agent" header
				request.UserAgent = userAgent;
			}

			return query;
		}

		#region Abort...

		/// <summary>Abort the current request</summary>
		public async Task AbortAsync(CancellationToken ct = default)
		{
			// Does nothing before any connection exists. The first abort sets the flag and cancels
			// the request source. Later aborts skip the cancel but still disconnect, which makes
			// any pending I/O fail.
			if (m_connection != null)
			{
				if (AtomicStateUpdate(STATE_REQUEST_ABORT, 0, STATE_DISPOSED | STATE_REQUEST_ABORT))
				{
					m_cts?.SafeCancel();
				}

				if (DspWebClient.Sioux.IsProfile) DspWebClient.Sioux.Profile($"Disconnecting {nameof(DspWebClient)} {this} after an abort request");
				await this.DisconnectAsync(ct).ConfigureAwait(false);
			}
		}

		/// <summary>Abort the current request</summary>
		public void Abort()
		{
			// Synchronous form of AbortAsync. It ends with Disconnect, which uses
			// ConnectionTimeout.
			if (m_connection != null)
			{
				if (AtomicStateUpdate(STATE_REQUEST_ABORT, 0, STATE_DISPOSED | STATE_REQUEST_ABORT))
				{
					m_cts?.SafeCancel();
				}

				if (DspWebClient.Sioux.IsProfile) DspWebClient.Sioux.Profile($"Disconnecting {nameof(DspWebClient)} {this} after an abort request");
				this.Disconnect();
			}
		}

		/// <summary>
		/// Clears the abort flag and installs a new cancellation source, disposing the one it
		/// replaced, so the next request gets a token that has not been cancelled.
		/// </summary>
		private void ResetAbort()
		{
			if (AtomicStateUpdate(0, STATE_REQUEST_ABORT, STATE_DISPOSED))
			{
				Interlocked.Exchange(ref m_cts, new CancellationTokenSource())?.Dispose();
			}
		}

		/// <summary>
		/// A single static delegate is shared by every token registration in the send paths.
		/// </summary>
		private static readonly Action<object> AbortQueryCallback = AbortQueryHandler;

		/// <summary>
		/// Runs when a caller's token is cancelled during a send. A query that has already
		/// completed is left alone. Otherwise the whole client is aborted, because a request cannot
		/// be cut off while keeping the connection usable.
		/// </summary>
		private static void AbortQueryHandler(object? state)
		{
			var query = (DspQuery?) state;
			if (query != null && query.State != DspQueryState.Completed)
			{
				if (DspWebClient.Sioux.IsProfile) DspWebClient.Sioux.Profile($"Aborting {nameof(DspWebClient)} for HTTP query {query.Id}");
				query.Client.Abort();
			}
		}

		#endregion

		#region Authentication helpers...

		/// <summary>
		/// Encodes "login:pwd", or "domain\login:pwd" when a domain is given, as UTF-8 and then
		/// Base64. Example: login "a" and password "b" give "a:b", so the header value is "Basic
		/// YTpi". headerName lets the proxy path send Proxy-Authorization instead of Authorization.
		/// </summary>
		public Action<DspQuery> GetBasicAuthenticationHandler(string login, string pwd, string? domain = null, string? headerName = null)
		{
			// Basic Auth: Base64 encode "login:pwd" or "domain\\login:pwd"
			string namePwd = string.IsNullOrEmpty(domain) ? login + ":" + pwd : domain + "\\" + login + ":" + pwd;
			string headerValue = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(namePwd));

			return (q) =>
			{
				// we need to send the auth on every request, so that there is no need
				// to prepare the next request while we wait for the 401
				q.Request.Headers.Add(headerName ?? "Authorization", headerValue);
			};
		}

		#endregion

		#region Main Pipeline...

		/// <summary>
		/// Runs the same guards as SendAsync, then sends only the headers and returns the query
		/// with a chunked writer on the connection. STATE_BUSY is cleared in the finally block when
		/// this method returns, so the flag is no longer held while the caller writes the body.
		/// </summary>
		public async Task<(DspQuery Query, ChunkedTransferCodingOutputStream BodyWriter)> PrepareSendChunked(DspQuery query, CancellationToken ct)
		{
			Contract.NotNull(query);

			if (query.State != DspQueryState.Initialized)
			{
				throw new InvalidOperationException("A query can only be executed once");
			}

			ct.ThrowIfCancellationRequested();

			// alows only one connection at a time !
			int oldFlags = 0;
			// Only one request at a time: the update fails while another send holds BUSY, after an
			// upgrade, or after dispose, and oldFlags tells which case it was.
			if (!AtomicStateUpdate(newBits: STATE_BUSY, clearBits: 0, illegalBits: STATE_DISPOSED | STATE_UPGRADED | STATE_BUSY, ref oldFlags))
			{
				if ((oldFlags & STATE_DISPOSED) != 0) ThrowIfDisposed();
				if ((oldFlags & STATE_UPGRADED) != 0) throw new InvalidOperationException("Cannot send HTTP requests on upgraded connection");
				throw new InvalidOperationException("Cannot send HTTP requests on a connection that is already in use");
			}

			var token = CancellationToken.None;
			var ctr = default(CancellationTokenRegistration);
			long tStart = HiPerfTimer.Ticks;

			try
			{
				// mark as the current query
				query.Index = Interlocked.Increment(ref m_requestCount);

				// if an abort was requested, (re)create the source now
				if ((oldFlags & STATE_REQUEST_ABORT) != 0) ResetAbort();

				// The query's Index is the new request count. A pending abort is cleared above, so
				// the token taken from m_cts here is not already cancelled.
				token = m_cts!.Token;

				// Registering the caller's token makes its cancellation abort the whole client
				// through AbortQueryHandler.
				if (ct.CanBeCanceled)
				{
					ct.ThrowIfCancellationRequested();
					ctr = ct.CanBeCanceled
						? ct.Register(AbortQueryCallback, query, useSynchronizationContext: false)
						: default;
				}

				if (token.IsCancellationRequested)
				{
					token.ThrowIfCancellationRequested();
				}

				// The authentication handler runs before the connection is chosen and can still
				// change the query.
				AuthenticationHandler?.Invoke(query, token);

				PrepareConnection(query);

				query.State = DspQueryState.Started;
				return await PrepareSendChunkedInternalAsync(query, token).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// After a failure the connection is in an unknown state, so it is closed unless a
				// dispose or disconnect is already running.
				int newState = m_state;
				// unless already disposed or disconnecting, force a disconnect because the connection is in an unknown state
				if ((newState & (STATE_DISPOSED | STATE_DISCONNECTING)) == 0)
				{
					await DisconnectAsync(ct).ConfigureAwait(false);
				}

				// if we were aborted, we should ensure that the error is an OCE instead of a network error
				if (e is TimeoutException && (newState & STATE_REQUEST_ABORT) != 0)
				{
					// A timeout seen while the abort flag is set is reported as cancellation,
					// because the abort caused the failure.
					throw new OperationCanceledException("The HTTP request has been aborted", token);
				}

				var mapped = e;
				if (MapException(query, ref mapped))
				{
					throw mapped;
				}

				throw;
			}
			finally
			{
				// BUSY is cleared whether the send succeeded or not, so the client is usable again
				// after a failed request.
				AtomicStateClear(STATE_BUSY);

				// Update Stats...
				query.TotalTicks = HiPerfTimer.Ticks - tStart;

				ctr.Dispose();
			}
		}

		public Task<DspQuery> SendAsync(DspQuery query, CancellationToken ct)
		{
			return SendAsync(query, null, ct);
		}

		/// <summary>
		/// Runs one query on the client: it claims BUSY, flows the client's abort token, ties the
		/// caller's token to an abort, prepares the connection and runs SendInternalAsync. Failures
		/// close the connection and are mapped to DspWebException when a mapping applies.
		/// </summary>
		public async Task<DspQuery> SendAsync(DspQuery query, Stream? bodyStream, CancellationToken ct)
		{
			Contract.NotNull(query);

			if (query.State != DspQueryState.Initialized)
			{
				throw new InvalidOperationException("A query can only be executed once");
			}

			ct.ThrowIfCancellationRequested();

			// alows only one connection at a time !
			int oldFlags = 0;
			// Example: with m_state 0x4003 a second request finds BUSY set and gets "already in
			// use". With 0x4102 it gets the upgraded-connection error.
			if (!AtomicStateUpdate(newBits: STATE_BUSY, clearBits: 0, illegalBits: STATE_DISPOSED | STATE_UPGRADED | STATE_BUSY, ref oldFlags))
			{
				if ((oldFlags & STATE_DISPOSED) != 0) ThrowIfDisposed();
				if ((oldFlags & STATE_UPGRADED) != 0) throw new InvalidOperationException("Cannot send HTTP requests on upgraded connection");
				throw new InvalidOperationException("Cannot send HTTP requests on a connection that is already in use");
			}

			var token = CancellationToken.None;
			var ctr = default(CancellationTokenRegistration);
			long tStart = HiPerfTimer.Ticks;
			try
			{
				// mark as the current query
				query.Index = Interlocked.Increment(ref m_requestCount);

				// if an abort was requested, (re)create the source now
				if ((oldFlags & STATE_REQUEST_ABORT) != 0) ResetAbort();

				// This token is the client's abort token. The caller's token reaches the pipeline
				// only through the abort registration below.
				token = m_cts!.Token;

				if (ct.CanBeCanceled)
				{
					ct.ThrowIfCancellationRequested();
					ctr = ct.CanBeCanceled
						? ct.Register(AbortQueryCallback, query, useSynchronizationContext: false)
						: default;
				}

				if (token.IsCancellationRequested)
				{
					token.ThrowIfCancellationRequested();
				}

				AuthenticationHandler?.Invoke(query, token);

				PrepareConnection(query);

				query.State = DspQueryState.Started;
				// SendInternalAsync returns the same query object once its response has been read.
				return await SendInternalAsync(query, bodyStream, token).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				int newState = m_state;
				// unless already disposed or disconnecting, force a disconnect because the connection is in an unknown state
				if ((newState & (STATE_DISPOSED | STATE_DISCONNECTING)) == 0)
				{
					// Passes the caller's token, so a cancelled caller token can cut the
					// disconnect short.
					await DisconnectAsync(ct).ConfigureAwait(false);
				}

				// if we were aborted, we should ensure that the error is an OCE instead of a network error
				if (e is TimeoutException && (newState & STATE_REQUEST_ABORT) != 0)
				{
					throw new OperationCanceledException("The HTTP request has been aborted", token);
				}

				var mapped = e;
				if (MapException(query, ref mapped))
				{
					throw mapped;
				}

				throw;
			}
			finally
			{
				// Also records the total request time on the query and removes the abort
				// registration.
				AtomicStateClear(STATE_BUSY);

				// Update Stats...
				query.TotalTicks = HiPerfTimer.Ticks - tStart;

				ctr.Dispose();
			}
		}

		/// <summary>
		/// Sends the headers, then the body from a stream. Stream.Length and Position are read, so
		/// the stream must support seeking. The header buffer's free space is filled from the
		/// stream first, and the rest goes out through SendStreamAsync under upload and send
		/// timeouts linked to the request timeout.
		/// </summary>
		private async Task SendRequestWithBodyStreamToServer(DspClientConnection cnx, DspQuery query, Stream? bodyStream, bool prepared, TimeoutTokenSource requestTimeout, CancellationToken ct)
		{
			long tsSend = HiPerfTimer.Ticks;
			try
			{
				// Apply client side compression
				if (query.Request.HasBody && this.RequestCompressionMode != DspDynamicCompressionMode.None)
				{
					// Compression applies to query.Request's own body, not to the stream. The
					// algorithm falls back to "gzip" when none is configured.
					string? encoding = this.RequestCompressionAlgorithm ?? "gzip";

					HandleRequestCompression(query, encoding, onlyIfSmaller: this.RequestCompressionMode == DspDynamicCompressionMode.Auto, ct);
				}

				// Compression runs before this state change, so a compression failure is reported
				// while the query is still in its previous state.
				query.State = DspQueryState.SendingHeaders;

				if (!prepared)
				{
					this.PrepareHeadersHandler?.Invoke(query, ct);
				}

				var buf = m_sendBuffer ??= new byte[m_sendBufferSize];
				var hdr = new HttpHeadersBuilder(buf);

				// The stream length is passed so PackHeaders can take it into account. PackHeaders
				// may also swap in a larger array when the headers do not fit, and that array is
				// kept only while it stays within MaxSendBufferSize.
				query.PackHeaders(hdr, bodyStream?.Length);

				// make a note of the buffer, if it was "upgraded" to a larger one...
				if (!ReferenceEquals(hdr.Bytes, m_sendBuffer) && hdr.Bytes.Length <= MaxSendBufferSize)
				{
					m_sendBuffer = hdr.Bytes;
				}

				// after appending the body (which cloud be a stream and not a slice) it is possible the body fits in the headers buffer
				if (bodyStream != null && bodyStream.Length > 0)
				{
					// Example: buffer 1024 and headers 300 give a 724-byte read. A single
					// ReadAsync may return fewer, and whatever was not read stays in the stream
					// for the loop below.
					var tmp = new byte[hdr.Capacity - hdr.Length];
					int r = await bodyStream.ReadAsync(tmp, 0, tmp.Length, ct);
					hdr.Append(tmp, 0, r);
				}

				// The headers and the first part of the body go out in one send.
				await cnx.SendAsync(hdr.Bytes, 0, hdr.Length, requestTimeout).ConfigureAwait(false);

				// send the body "stream" if not everything was sent in the headers buffer
				if (bodyStream != null && bodyStream.Position < bodyStream.Length)
				{
					// Position < Length means part of the stream is still unsent after the first
					// read.
					query.State = DspQueryState.SendingBody;
					ct.ThrowIfCancellationRequested();
					using (var uploadTimeout = TimeoutTokenSource.CreateLinkedTimeoutSource(UploadTimeoutQueue, requestTimeout))
					{
						using (var sendTimeout = TimeoutTokenSource.CreateLinkedTimeoutSource(SendTimeoutQueue, requestTimeout))
						{
							// The scratch array is reused across requests and reallocated when
							// BodyBufferSize changes.
							var bodyBuffer = m_sendBodyBuffer ??= new byte[m_sendBodyBufferSize];
							await cnx.SendStreamAsync(bodyStream, bodyBuffer, uploadTimeout, sendTimeout).ConfigureAwait(false);
						}
					}
				}
			}
			finally
			{
				// The send time is recorded on the query even when sending fails.
				query.SendTicks = HiPerfTimer.Ticks - tsSend;
			}
		}

		/// <summary>
		/// Sends a request whose body, if any, is a slice in memory. The body is packed into the
		/// header buffer as far as it fits and the rest is sent separately. Compression, when
		/// enabled, always uses "gzip" here.
		/// </summary>
		private async Task SendRequestToServer(DspClientConnection cnx, DspQuery query, bool prepared, TimeoutTokenSource? requestTimeout, CancellationToken ct)
		{
			long tsSend = HiPerfTimer.Ticks;
			try
			{
				// Apply client side compression
				if (query.Request.HasBody && this.RequestCompressionMode != DspDynamicCompressionMode.None)
				{
					// With Auto mode the compressed body is kept only when it is smaller than the
					// original.
					HandleRequestCompression(query, "gzip", onlyIfSmaller: this.RequestCompressionMode == DspDynamicCompressionMode.Auto, ct);
				}

				query.State = DspQueryState.SendingHeaders;

				if (!prepared)
				{
					this.PrepareHeadersHandler?.Invoke(query, ct);
				}

				// PackHeaders may replace the array when headers do not fit, and the larger array
				// is kept only while it stays within MaxSendBufferSize.
				var buf = m_sendBuffer ??= new byte[m_sendBufferSize];
				var hdr = new HttpHeadersBuilder(buf);

				query.PackHeaders(hdr);

				// Save the new buffer if it was grown by the packer
				if (!ReferenceEquals(hdr.Bytes, m_sendBuffer) && hdr.Bytes.Length <= MaxSendBufferSize)
				{
					m_sendBuffer = hdr.Bytes;
				}

				// We send the body together with the headers for requests that we always sync
				var body = query.Request.HasBody ? query.Request.Body : default;
				// With no body the default slice has Count 0, so nothing is appended.
				int bodyOffset = body.Offset;
				int bodyRemaining = body.Count;

				if (bodyRemaining > 0)
				{ // try to fit in the request buffer
					// Example: capacity 1024 with 400 bytes of headers lets 624 body bytes go in
					// the first send. With a 3000-byte body, 2376 bytes are left for the second
					// send.
					int n = Math.Min(bodyRemaining, hdr.Capacity - hdr.Length);
					hdr.Append(body.Array!, bodyOffset, n);
					bodyOffset += n;
					bodyRemaining -= n;
				}

				// send the headers (+ body if < buffer size)
				await cnx.SendAsync(hdr.Bytes, 0, hdr.Length, requestTimeout).ConfigureAwait(false);

				// send the body if we couldn't fit everything in the request buffer...
				if (bodyRemaining > 0)
				{
					// The remainder goes out under an upload timeout linked with the request
					// timeout.
					query.State = DspQueryState.SendingBody;
					ct.ThrowIfCancellationRequested();
					using (var uploadTimeout = TimeoutTokenSource.CreateLinkedTimeoutSource(UploadTimeoutQueue, requestTimeout))
					{
						await cnx.SendAsync(body.Array!, bodyOffset, body.Count - bodyOffset, uploadTimeout).ConfigureAwait(false);
					}
				}

				// This flush is done only after we have sent the headers AND the data
				cnx.Flush();
			}
			finally
			{
				query.SendTicks = HiPerfTimer.Ticks - tsSend;
			}
		}

		/// <summary>
		/// Reads the status line and headers of the reply. Unread bytes left from before are
		/// discarded first, and the first read must return data or the server is treated as having
		/// closed. A 100 Continue is followed once by reading the next status block.
		/// </summary>
		private async Task ReadResponseFromServer(DspClientConnection cnx, DspQuery query, TimeoutTokenSource? requestTimeout, CancellationToken ct, bool fromContinue = false)
		{
			long tsWait = HiPerfTimer.Ticks;
			try
			{
				query.State = DspQueryState.WaitingForReply;

				// abort ASAP
				ct.ThrowIfCancellationRequested();

				// Make sure to discard any and all pending data before reading the response...
				m_recvPos = 0;
				// Resetting both fields empties the receive buffer so the status line is read from
				// fresh data.
				m_recvAvail = 0;
				// this will block until we the first few bytes of reponse
				if (!await ReadDataAsync(cnx, requestTimeout!).ConfigureAwait(false))
				{
					// The server closed the connection or sent zero bytes before any reply.
					throw new DspWebException(query, WebExceptionStatus.ReceiveFailure, "The remote server closed the connection without sending any data", null);
				}

				query.State = DspQueryState.ReadingResponse;

				bool isHttp11 = false;
				bool connectionClose = false;
				var responseHeaders = new HttpHeaderCollection(null, true);

				// We should get the status line first
				string? line = await ReadLineAsync(cnx, requestTimeout).ConfigureAwait(false);
				// The status line must parse into a protocol, a code and an optional reason.
				if (!HttpParser.ParseStatusLine(line, out var protocol, out int statusCode, out var statusDescription))
				{
					throw new DspWebException(query, WebExceptionStatus.ServerProtocolViolation, "Invalid Status Line received from server", null);
				}
				// Example: "HTTP/1.1 404" with no reason gives ReasonPhrase "NotFound", the name
				// of the enum value.
				query.Response.StatusCode = (HttpStatusCode)statusCode;
				query.Response.ReasonPhrase = !string.IsNullOrEmpty(statusDescription) ? statusDescription : query.Response.StatusCode.ToString();
				query.Response.Protocol = protocol;
				// Only HTTP/1.1 and HTTP/1.0 replies are accepted. Any other version throws before
				// the headers are read.
				if (protocol == "HTTP/1.1")
				{
					isHttp11 = true;
				}
				else if (protocol != "HTTP/1.0")
				{
					throw new DspWebException(query, WebExceptionStatus.ServerProtocolViolation, "Unsupported HTTP protocol version", null);
				}

				// read headers
				string? headerState = null;
				// Stops at the empty line that ends the headers, or at null when the connection
				// ends first; the null case is rejected below.
				while ((line = await ReadLineAsync(cnx, requestTimeout).ConfigureAwait(false)) != null)
				{
					if (string.IsNullOrEmpty(line))
					{
						// marks the end of headers
						break;
					}

					// Continue processing that header's data...
					if (!responseHeaders.ParseHeaderLine(line, ref headerState))
					{
						// A header line that ParseHeaderLine rejects fails the whole response as a
						// protocol violation.
						throw new DspWebException(query, WebExceptionStatus.ServerProtocolViolation, "Invalid Header received from server", null);
					}
				}
				query.Response.Headers = responseHeaders;

				// We need to check whether the server told us if this connection will be persistent
				if (isHttp11)
				{
					// HTTP/1.1 keeps the connection open unless the server says "Connection:
					// Close", compared without regard to case.
					if (String.Equals(responseHeaders["Connection"], "Close", StringComparison.OrdinalIgnoreCase))
					{
						connectionClose = true;
					}
				}
				else if (protocol == "HTTP/1.0")
				{
					// HTTP/1.0 closes the connection unless the server says "Connection:
					// Keep-Alive".
					if (!string.Equals(responseHeaders["Connection"], "Keep-Alive", StringComparison.OrdinalIgnoreCase))
					{
						connectionClose = true;
					}
				}
				else
				{
					// We don't support this protocol..
					connectionClose = true;
				}
				// SendInternalAsync reads this flag to disconnect after the body is read, and
				// ReadResponseBody reads it to decide whether to read until close.
				query.Response.IsConnectionClose = connectionClose;

				if (line == null)
				{
					// A null line means the connection ended before the blank line, so the header
					// block is incomplete.
					throw new DspWebException(query, WebExceptionStatus.ReceiveFailure, "Incomplete headers received from server", null);
				}

				// Handle 100 Continue by waiting for the next response...
				// Right now, we simply discard the 100 and move on to read the real status
				// that should come afterwards...
			}
			finally
			{
				// The wait time is stored on the query even when parsing throws.
				query.WaitTicks = HiPerfTimer.Ticks - tsWait;
			}

			// fromContinue limits this to one extra round, so a second 100 in a row is returned to
			// the caller as the final status.
			if (query.Response.StatusCode == HttpStatusCode.Continue && !fromContinue)
			{
				await ReadResponseFromServer(cnx, query, requestTimeout, ct, fromContinue: true);
			}
		}

		/// <summary>
		/// Picks how to read the body, in this order: Content-Length, then Transfer-Encoding, then
		/// Content-Type with the connection closing. Without any of these the response has no body.
		/// A decoded body is then decompressed according to Content-Encoding.
		/// </summary>
		private async Task ReadResponseBody(DspClientConnection cnx, DspQuery query, CancellationToken ct)
		{
			var responseHeaders = query.Response.Headers;

			// Is there any response data???
			long? contentLength = responseHeaders.GetAsLong("Content-Length");
			// Content-Length is stored both as the body length and as OriginalSize. Decompression
			// later changes ContentLength but leaves OriginalSize.
			if (contentLength.HasValue)
			{
				query.Response.ContentLength = contentLength.Value;
				query.Response.OriginalSize = contentLength.Value;

				// A length of 0, or any HEAD reply, gives an empty body without reading from the
				// socket.
				if (contentLength.Value == 0 || query.Request.Method == DspQuery.HttpMethod.Head)
				{ // a HEAD response gives the length of a body that it does not carry
					query.Response.Body = Slice.Empty;
				}
				else
				{
					// The download timeout covers the whole body, and DownloadChunkAsync adds the
					// packet timeout to each read.
					using (var downloadTimeout = new TimeoutTokenSource(DownloadTimeoutQueue, ct))
					{
						await DownloadBodyAsync(cnx, query, downloadTimeout).ConfigureAwait(false);
					}
				}
			}
			else if (responseHeaders.Has("Transfer-Encoding") && query.Request.Method != DspQuery.HttpMethod.Head)
			{
				// Only "chunked" is decoded and "identity" means no coding. Any other value fails
				// the response.
				string? transferEncoding = responseHeaders.GetAsString("Transfer-Encoding");
				if (string.Equals("chunked", transferEncoding, StringComparison.OrdinalIgnoreCase))
				{
					// read chunk until last chunk is received
					using (var downloadTimeout = new TimeoutTokenSource(DownloadTimeoutQueue, ct))
					{
						await DownloadChunkedBodyAsync(cnx, query, downloadTimeout).ConfigureAwait(false);
					}
				}
				else if (!string.Equals("identity", transferEncoding, StringComparison.OrdinalIgnoreCase))
				{ // if it is "identity" it is the same as no Transfer-Encoding
					throw new DspWebException(query, WebExceptionStatus.ReceiveFailure, $"Unsupported Transfer Encoding {transferEncoding}", null);
				}
			}
			else if (responseHeaders.Has("Content-Type"))
			{
				// no content-length, but a content-type. This probably indicats a content until we close the socket (See RFC 2616 - 4.4 Message Length)
				if (query.Response.IsConnectionClose)
				{
					// Without a length or chunking, the body runs until the server closes. This is
					// only attempted when the response said the connection will close.
					using (var downloadTimeout = new TimeoutTokenSource(DownloadTimeoutQueue, ct))
					{
						await DownloadBodyUntilCloseAsync(cnx, query, downloadTimeout).ConfigureAwait(false);
					}
				}
				// else there is no content ?
			}

			// Decompression runs only when the response has a body and names a Content-Encoding.
			if (query.Response.HasBody)
			{
				string? contentEncoding = query.Response.Headers.GetAsString("Content-Encoding");
				if (!string.IsNullOrEmpty(contentEncoding))
				{
					HandleAutoDecompression(query, contentEncoding, ct);
				}
			}

		}

		/// <summary>
		/// Connects, lets the proxy handler add headers, sends only the headers and flushes. It
		/// then hands back a chunked writer over the connection stream whose callback reads the
		/// response. prepared stays false, so PrepareHeadersHandler always runs here.
		/// </summary>
		private async Task<(DspQuery Query, ChunkedTransferCodingOutputStream BodyWriter)> PrepareSendChunkedInternalAsync(DspQuery query, CancellationToken ct)
		{
			bool prepared = false;

			// open connection
			await EnsureConnectedAsync(query, timeout: null).ConfigureAwait(false);

			// if still not connected, stop here...
			if (!this.Connected)
			{
				// Returns a null writer when the connection could not be opened without throwing,
				// so the caller gets the query with no stream.
				return (query, default!);
			}

			// Let the authenticator to inject some customer style
			this.ProxyAuthenticationHandler?.Invoke(query);

			// The request timeout covers only sending the headers. Reading the response gets a new
			// one inside the callback.
			using (var requestTimeout = new TimeoutTokenSource(RequestTimeoutQueue, ct))
			{

				long tsSend = HiPerfTimer.Ticks;
				try
				{
					query.State = DspQueryState.SendingHeaders;

					if (!prepared)
					{
						this.PrepareHeadersHandler?.Invoke(query, ct);
					}

					var buf = m_sendBuffer ??= new byte[m_sendBufferSize];
					var hdr = new HttpHeadersBuilder(buf);

					query.PackHeaders(hdr);

					// Save the new buffer if it was grown by the packer
					if (!ReferenceEquals(hdr.Bytes, m_sendBuffer) && hdr.Bytes.Length <= MaxSendBufferSize)
					{
						m_sendBuffer = hdr.Bytes;
					}

					// Headers are flushed at once so the server sees them before the caller starts
					// writing chunks.
					await m_connection!.SendAsync(hdr.Bytes, 0, hdr.Length, requestTimeout).ConfigureAwait(false);
					await m_connection.FlushAsync();
				}
				finally
				{
					query.SendTicks = HiPerfTimer.Ticks - tsSend;
				}
			}

			// The callback uses m_connection and the client's abort token captured here, and
			// builds a new request timeout each time it runs.
			return (query, new ChunkedTransferCodingOutputStream(m_connection!.Stream, async () =>
			{

				using (var requestTimeout = new TimeoutTokenSource(RequestTimeoutQueue, ct))
				{
					await ReadResponseFromServer(m_connection, query, requestTimeout, ct).ConfigureAwait(false);
					await ReadResponseBody(m_connection, query, ct).ConfigureAwait(false);
				}
			}, 0));
		}

		/// <summary>
		/// Runs the request on the connection: connect, send, read headers, read body, then mark
		/// the query Completed. It loops once more only for a 407 from a plain-http proxy when
		/// Basic credentials were found. On that second pass ProxyAuthenticationHandler is already
		/// set, so the retry condition fails.
		/// </summary>
		private async Task<DspQuery> SendInternalAsync(DspQuery query, Stream? bodyStream, CancellationToken ct)
		{
			bool prepared = false;

			// prepared becomes true after the first send, so a retry skips PrepareHeadersHandler
			// for headers already on the query.
			bool shouldRetry;
			do
			{
				shouldRetry = false;
				// Connects, or checks a kept-alive connection, under ConnectionTimeout rather than
				// the request token.
				await EnsureConnectedAsync(query, timeout: null).ConfigureAwait(false);

				// if still not connected, stop here...
				if (!Connected)
				{
					// Returns the query unsent when the connect path ended without a connection
					// and without an error.
					return query;
				}

				// Let the authenticator to inject some customer style
				this.ProxyAuthenticationHandler?.Invoke(query);

				// Covers sending and reading the status and headers. The body below is read
				// outside this using, under the download timeout.
				using (var requestTimeout = new TimeoutTokenSource(RequestTimeoutQueue, ct))
				{
					if (bodyStream == null)
					{
						await SendRequestToServer(m_connection!, query, prepared: prepared, requestTimeout, ct).ConfigureAwait(false);
					}
					else
					{
						await SendRequestWithBodyStreamToServer(m_connection!, query, bodyStream, prepared: prepared, requestTimeout, ct);
					}

					// For the retry after challenging the proxy...
					prepared = true;

					// The same request timeout source bounds both the send and the wait for the
					// reply.
					await ReadResponseFromServer(m_connection!, query, requestTimeout, ct).ConfigureAwait(false);
				}

				// Reads whatever body the response headers announce, then decompresses it if
				// needed.
				await ReadResponseBody(m_connection!, query, ct).ConfigureAwait(false);

				query.State = DspQueryState.Completed;

				// is the connection done? (daclare like that in headers, or HTTP 1/0)
				if (query.Response.IsConnectionClose)
				{
					// Disconnecting clears CONNECTED, so the kept-alive step that follows does not
					// run for a closing response.
					await this.DisconnectAsync(ct).ConfigureAwait(false);
				}

				// If we were still connected here, then this connection is being kept alive
				if (Connected && AtomicStateUpdate(STATE_KEPT_ALIVE, 0, STATE_DISPOSED | STATE_DISCONNECTING))
				{
					// StillConnected tells the caller that the connection stays open for the next
					// request.
					query.StillConnected = true;
				}

				// Only plain HTTP through a proxy is retried here. HTTPS gets its 407 during the
				// CONNECT tunnel instead, and a handler that is already set means credentials were
				// sent and refused.
				if (query.HasProxy
				    && query.Response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
				    && !this.Secure
				    && this.ProxyAuthenticationHandler == null
				    && this.TryResponseProxyAuthChallenge(query, out var authHandler)
				    )
				{ // For https://, will be handled (and possibly retried) in EstablishConnectionWithSslProxyAsync(..) above...
					// The handler stays on the client, so later requests send Proxy-Authorization
					// from the start.
					this.ProxyAuthenticationHandler = authHandler;
					shouldRetry = true;
				}
			} while (shouldRetry);

			// all done!
			return query;
		}

		/// <summary>Process a 407 response to a request, and give us the authentication handler for the proxy</summary>
		private bool TryResponseProxyAuthChallenge(DspQuery query, out Action<DspQuery>? authHandler)
		{
			// Looks for a "Basic " challenge among the Proxy-Authenticate values and builds a
			// Proxy-Authorization handler from the proxy credentials for BaseUri. It returns false
			// when the proxy has no credentials or offers no Basic scheme.
			authHandler = null;

			var proxy = this.Proxy;
			if (proxy?.Credentials is null)
			{
				if (DspWebClient.Sioux.IsInfo) DspWebClient.Sioux.Info("Response is 407 and no proxy credentials are provided, not retrying...");
				return false;
			}

			var challenges = query.Response.Headers.GetValues("Proxy-Authenticate");

			var rejected = new List<string>();

			// Takes the first Basic challenge and ignores the rest. Other schemes are only
			// collected for the debug message.
			foreach (var challenge in challenges)
			{
				if (challenge.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				{
					// Credentials are looked up for BaseUri with the "Basic" scheme and passed to
					// the same encoder used for server authentication.
					var cred = proxy.Credentials.GetCredential(this.BaseUri, "Basic");
					authHandler = GetBasicAuthenticationHandler(cred.UserName, cred.Password, cred.Domain, "Proxy-Authorization");
					break;
				}
				// The list only fills when debug logging is on, because only the debug message
				// below reads it.
				if (DspWebClient.Sioux.IsDebug) rejected.Add(challenge);
			}

			if (authHandler == null)
			{
				if (DspWebClient.Sioux.IsDebug) DspWebClient.Sioux.Debug("Could not find authentication handler for any of the proxy's proposed schemes: [" + String.Join("|", rejected) + "]");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Replaces a compressed response body with its decoded bytes. gzip, x-gzip and deflate are
		/// decoded, identity is left alone, and zstd, compress and unknown codings throw. Errors
		/// raised inside the try are rethrown as a ReceiveFailure.
		/// </summary>
		private static void HandleAutoDecompression(DspQuery query, string contentEncoding, CancellationToken ct)
		{
			try
			{
				Func<Slice, Stream>? decompress;
				// Lowercased with the invariant culture, so "GZIP" and "gzip" both match.
				switch (contentEncoding.ToLowerInvariant())
				{
					// we MUST accept both "gzip" and "x-gzip" (which is really an alias for "gzip")
					case "gzip":
					case "x-gzip":
					{
						// The stream reads the slice in place, at its offset and count, without
						// copying it first.
						decompress = (input) => new GZipStream(new MemoryStream(input.Array!, input.Offset, input.Count), CompressionMode.Decompress);
						break;
					}
					case "deflate":
					{
						decompress = (input) => new DeflateStream(new MemoryStream(input.Array!, input.Offset, input.Count), CompressionMode.Decompress);
						break;
					}
					case "zstd":
					{
						throw new DspWebException(query, WebExceptionStatus.UnknownError, "The 'zstd' Content-Encoding is not supported by this HTTP client");
					}
					case "identity":
					{ // No compression (but some servers use this as "I don't support compression"...)
						return;
					}
					case "compress":
					case "x-compress":
					{
						throw new DspWebException(query, WebExceptionStatus.UnknownError, "The 'compress' Content-Encoding is not supported by this HTTP client");
					}
					default:
					{
						throw new DspWebException(query, WebExceptionStatus.UnknownError, "The server responded with an unsupported Content-Encoding");
					}
				}

				// change the encoding flag
				query.Response.WasCompressed = true;

				// Cancellation is checked once before decoding, and the decode itself is not
				// interruptible.
				ct.ThrowIfCancellationRequested();

				var input = query.Response.Body;
				// The starting capacity is twice the compressed size with a 1 MiB floor, e.g. 300
				// KB gives 1 MiB and 2 MB gives 4 MB, before alignment to 4096.
				using var output = new MemoryStream(BitHelpers.Align(Math.Max(input.Count << 1, 1 << 20), 4096, 0));
				using (var compressed = decompress(input))
				{
					compressed.CopyTo(output);
					output.Flush();
				}
				// GetBuffer avoids a copy, and the slice is cut to Length because the buffer has
				// spare capacity. The checked cast throws if the output exceeds int range.
				// ContentLength becomes the decoded size while OriginalSize keeps the size on the
				// wire.
				query.Response.Body = output.GetBuffer().AsSlice(0, checked((int)output.Length));
				query.Response.ContentLength = output.Length;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new DspWebException(query, WebExceptionStatus.ReceiveFailure, "An error occurred while decompressing response from server", e);
			}
		}

		/// <summary>
		/// Compresses the request body in place when a supported coding is named. With
		/// onlyIfSmaller, a result that is not smaller leaves the original body and sets an empty
		/// Content-Encoding. Example: a 100-byte body that gzips to 120 bytes is sent as is.
		/// </summary>
		private static void HandleRequestCompression(DspQuery query, string contentEncoding, bool onlyIfSmaller, CancellationToken ct)
		{
			Func<Stream, Stream>? compress = null;
			Func<Slice, Slice>? compress2 = null;
			switch (contentEncoding.ToLowerInvariant())
			{
				// "x-gzip" is an alias for "gzip"
				case "gzip":
				case "x-gzip":
				{
					// leaveOpen is true so that output can still be read after the compressor is
					// disposed.
					compress = (output) => new GZipStream(output, CompressionMode.Compress, true);
					break;
				}
				// standard "deflate"
				case "deflate":
				{
					compress = (output) => new DeflateStream(output, CompressionMode.Compress, true);
					break;
				}
				case "zstd":
				{
					throw new DspWebException(query, WebExceptionStatus.UnknownError, "The 'zstd' Content-Encoding is not supported by this HTTP client");
				}
				case "identity":
				{ // No compression (but some servers use this as "I don't support compression"...)
					// For identity no compressor is chosen, so the body is left as it is.
					contentEncoding = null!;
					break;
				}
				case "compress":
				case "x-compress":
				{
					throw new DspWebException(query, WebExceptionStatus.UnknownError, "The 'compress' Content-Encoding is not supported by this HTTP client");
				}
				default:
				{
					throw new DspWebException(query, WebExceptionStatus.SendFailure, "The specified Content-Encoding is not supported by this HTTP client");
				}
			}

			if (compress != null)
			{
				var body = query.Request.Body;
				// The original length is recorded before the body is replaced.
				query.Request.OriginalContentLength = body.Count;

				ct.ThrowIfCancellationRequested();

				try
				{
					// The starting capacity is half the body, capped at 64 KiB with a 64-byte
					// floor: a 10,000-byte body gives 5,000, a 50-byte body 64, and a 1 MB body
					// 65,536.
					using var output = new MemoryStream(Math.Max(Math.Min(body.Count >> 1, 1 << 16), 64));
					using (var compressor = compress(output))
					{
						// Leaving the using block disposes the compressor, which writes the final
						// compressed block before output.Length is read.
						compressor.Write(body.Array!, body.Offset, body.Count);
					}
					if (!onlyIfSmaller || output.Length < body.Count)
					{
						query.Request.Body = StreamFilter.ToSlice(output);
						// The coding name is stored lowercased, so "GZIP" is sent as "gzip".
						query.Request.ContentEncoding = contentEncoding.ToLowerInvariant();
					}
					else
					{
						// An empty Content-Encoding marks that the body was left uncompressed.
						query.Request.ContentEncoding = String.Empty;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					throw new DspWebException(query, WebExceptionStatus.SendFailure, "An error occurred while compressing the request before sending it to the server", e);
				}
			}
			else if (compress2 != null)
			{
				var body = query.Request.Body;
				query.Request.OriginalContentLength = body.Count;

				ct.ThrowIfCancellationRequested();

				try
				{
					var compressed = compress2(body);
					if (!onlyIfSmaller || compressed.Count < body.Count)
					{
						query.Request.Body = compressed;
						query.Request.ContentEncoding = contentEncoding.ToLowerInvariant();
					}
					else
					{
						query.Request.ContentEncoding = String.Empty;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					throw new DspWebException(query, WebExceptionStatus.SendFailure, "An error occurred while compressing the request before sending it to the server", e);
				}
			}
		}

		/// <summary>
		/// Reads exactly Content-Length bytes into a stream sized for them. The size is checked
		/// against MaxResponseBodySize before any memory is allocated.
		/// </summary>
		private async Task DownloadBodyAsync(DspClientConnection cnx, DspQuery query, TimeoutTokenSource downloadTimeout)
		{
			downloadTimeout.ThrowIfCancellationRequested();

			query.State = DspQueryState.ReadingBody;

			long tDownload = HiPerfTimer.Ticks;
			try
			{
				if (query.Response.ContentLength > MaxResponseBodySize)
				{
					throw ThrowHelper.InvalidOperationException($"Cannot download response body of {query.Response.ContentLength:N0} bytes because it is bigger than maximum allowed ({MaxResponseBodySize:N0} bytes)");
				}

				// The ContentLength should be set before calling this method
				int remaining = (int) query.Response.ContentLength.GetValueOrDefault();
				using (var ms = new MemoryStream(remaining))
				{
					await DownloadChunkAsync(cnx, query, ms, remaining, downloadTimeout).ConfigureAwait(false);
					// GetBuffer avoids a copy, and the slice is cut to the bytes actually written.
					query.Response.Body = ms.GetBuffer().AsSlice(0, checked((int) ms.Length));
				}
			}
			finally
			{
				query.DownloadTicks = HiPerfTimer.Ticks - tDownload;
			}
		}

		/// <summary>
		/// Reads until the server closes the connection, into a stream that grows as needed. The
		/// final length then becomes both ContentLength and OriginalSize.
		/// </summary>
		private async Task DownloadBodyUntilCloseAsync(DspClientConnection cnx, DspQuery query, TimeoutTokenSource downloadTimeout)
		{
			downloadTimeout.ThrowIfCancellationRequested();

			query.State = DspQueryState.ReadingBody;

			long tDownload = HiPerfTimer.Ticks;
			try
			{
				// we don't know the length in advance, so we used a memory stream grow as much as needed...
				using (var ms = new MemoryStream())
				{
					await DownloadChunkAsync(cnx, query, ms, null, downloadTimeout).ConfigureAwait(false);
					query.Response.Body = ms.GetBuffer().AsSlice(0, (int) ms.Length);
					query.Response.ContentLength = query.Response.OriginalSize = query.Response.Body.Count;
				}
			}
			finally
			{
				query.DownloadTicks = HiPerfTimer.Ticks - tDownload;
			}
		}

		/// <summary>
		/// Copies bytes from the shared receive buffer into responseBody until count bytes are
		/// written, refilling from the connection as needed. With count null it reads until the
		/// connection ends. Each refill is bounded by the packet timeout linked with the caller's
		/// timeout.
		/// </summary>
		private async Task DownloadChunkAsync(DspClientConnection cnx, DspQuery query, MemoryStream responseBody, int? count, TimeoutTokenSource timeoutSource)
		{
			bool first = true;
			// A null count becomes int.MaxValue, so the loop only stops when a read returns no
			// data.
			int remaining = count.GetValueOrDefault(int.MaxValue);
			while (remaining > 0)
			{
				int avail = m_recvAvail - m_recvPos;
				if (avail <= 0)
				{
					// Example: count 100,000 with 3,000 unread bytes already in the buffer. Those
					// are written first, and on the next pass the buffer is empty and 97,000 bytes
					// remain, so the 64 KiB buffer is put in place.
					if (first)
					{ // increase the receive buffer to accomodate for large reads
						if (remaining >= 1 << 16) //64K
						{ //ouch, too big! may as well reset the io buffer!
							// The swap happens only while the buffer holds no unread data, so no
							// bytes are lost.
							if (m_recvBuffer == null || m_recvBuffer.Length < 1 << 16)
							{
								m_recvBuffer = new byte[1 << 16]; //64K
							}
							m_recvPos = 0;
							m_recvAvail = 0;
						}
						first = false;
					}

					bool ok;
					using (var receiveTimeout = TimeoutTokenSource.CreateLinkedTimeoutSource(PacketTimeoutQueue, timeoutSource))
					{
						ok = await ReadDataAsync(cnx, receiveTimeout).ConfigureAwait(false);
					}

					if (!ok)
					{
						// For a body read until close, the connection ending is the normal end of
						// the body.
						if (count == null)
						{ // dataset without fixed length, fine (only happens when "Connection: close" header is present, ie: HTTP/1.0)
							break;
						}
						// With a fixed count, an early end of the connection leaves the body
						// incomplete.
						throw new DspWebException(query, WebExceptionStatus.ReceiveFailure, "Response body partially received from the server");
					}
					avail = m_recvAvail - m_recvPos;
				}

				// Capping at remaining leaves any later bytes, such as the next chunk header, in
				// the buffer for ReadLineAsync.
				if (avail > remaining)
				{ // don't read too much !
					avail = remaining;
				}

				responseBody.Write(m_recvBuffer!, m_recvPos, avail);
				m_recvPos += avail;
				remaining -= avail;
			}
		}

		/// <summary>
		/// Decodes a chunked body into one slice and sets ContentLength to its decoded size.
		/// </summary>
		private async Task DownloadChunkedBodyAsync(DspClientConnection cnx, DspQuery query, TimeoutTokenSource downloadTimeout)
		{
			downloadTimeout.ThrowIfCancellationRequested();

			query.State = DspQueryState.ReadingBody;

			long tDownload = HiPerfTimer.Ticks;
			try
			{
				// we don't know in advance how bia the data will be, use a growing memory stream
				var buffer = await DownloadChunkedStreamAsync(cnx, query, downloadTimeout).ConfigureAwait(false);

				query.Response.Body = buffer;
				query.Response.ContentLength = buffer.Count;
			}
			finally
			{
				query.DownloadTicks = HiPerfTimer.Ticks - tDownload;
			}
		}

		/// <summary>
		/// Reads chunk-size lines in hexadecimal followed by that many bytes until a size of zero,
		/// then skips trailer lines up to the empty line. Example: "1a2b" is 6699 bytes.
		/// Convert.ToInt32 with base 16 throws FormatException for a size line with extensions such
		/// as "1a;x=y".
		/// </summary>
		private async Task<Slice> DownloadChunkedStreamAsync(DspClientConnection cnx, DspQuery query, TimeoutTokenSource token)
		{
			// read chunking info line
			using var ms = new MemoryStream(4 * 1024);

			// Cancellation ends the loop quietly, and the check after the loop turns it into an
			// exception.
			while (!token.IsCancellationRequested)
			{
				// Chunk Information

				//Read data until we can get a code
				string? line = await ReadLineAsync(cnx, token).ConfigureAwait(false);

				// Convert hex value
				if (string.IsNullOrEmpty(line))
				{ // bad chunk size ???
					throw new ProtocolViolationException("Empty chunk header line in Chunked body stream");
				}

				// Base-16 parsing reads the full 32-bit pattern, so "ffffffff" gives -1, which the
				// next check rejects.
				int chunkSize = Convert.ToInt32(line, 16);
				if (chunkSize < 0)
				{ // bad chunk size ???
					throw new ProtocolViolationException("Chunk size cannot be negative un Chunked body stream");
				}
				if (chunkSize > 0)
				{
					// The running total is checked before each chunk is read. Example: 120 MiB
					// already read plus an 8 MiB+1 chunk exceeds 128 MiB and throws.
					if (ms.Length + chunkSize > MaxResponseBodySize)
					{
						throw ThrowHelper.InvalidOperationException($"Cannot download chunked response body after {ms.Length + chunkSize:N0} bytes because it is bigger than maximum allowed ({MaxResponseBodySize:N0} bytes)");
					}

					// Chunk data
					await DownloadChunkAsync(cnx, query, ms, chunkSize, token).ConfigureAwait(false);

					//Read the CRLF that marks the end of the chunk
					await ReadLineAsync(cnx, token).ConfigureAwait(false);

					if (string.IsNullOrEmpty(line))
					{
						throw new ProtocolViolationException("Non-empty line after chunk-data in Chunked body stream");
					}
				}

				// A zero-size chunk ends the data, and the trailer section follows it.
				if (chunkSize == 0)
				{
					break;
				}
			}

			// cancellation is the easiest way to exit out of the loop, but we need to bubble that exception...
			token.ThrowIfCancellationRequested();

			// Read till the end of response, for now this ignores the optionally specified footers
			while (!token.IsCancellationRequested)
			{
				// Trailer lines are read and dropped until the empty line that ends the message.
				string? line = await ReadLineAsync(cnx, token).ConfigureAwait(false);
				if (string.IsNullOrEmpty(line))
				{
					break;
				}
			}

			// The array behind ms is taken before ms is disposed at the end of the method, and the
			// slice keeps it in use.
			return ms.GetBuffer().AsSlice(0, (int) ms.Length);
		}
		#endregion

		#region Legacy (old callback-based code)

#pragma warning disable 618

		/// <summary>
		/// Blocking form of SendAsync. It refuses to send on an upgraded client and maps errors
		/// once more before throwing.
		/// </summary>
		[Obsolete("Use SendAsync() instead")]
		private DspQuery Send(DspQuery query, CancellationToken ct)
		{

			if (Upgraded)
			{
				throw new InvalidOperationException("Cannot execute HTTP requests on upgraded connection");
			}

			try
			{
				TaskHelpers.AwaitCompletion(SendAsync(query, bodyStream: null, ct));
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (MapException(query, ref e))
				{
					throw e;
				}

				throw;
			}

			return query;
		}

#pragma warning restore 618

		#endregion

		#region IDisposable...

		/// <summary>
		/// Suppressing finalization keeps the finalizer's Dispose(false) from running later.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose the client asynchronously</summary>
		public virtual Task DisposeAsync()
		{
			// The first dispose sets DISPOSED and clears the connection bits. Later calls only
			// clear the field and return a completed task.
			if (!AtomicStateUpdate(STATE_DISPOSED, STATE_CONNECTED | STATE_CONNECTING | STATE_DISCONNECTING, STATE_DISPOSED))
			{
				m_connection = null;
				return Task.CompletedTask;
			}
			// cancel any pending request
			m_cts.SafeCancelAndDispose();

			var cnx = m_connection;
			m_connection = null;

			// Only a connected connection is disposed here, asynchronously. The field is already
			// cleared, so no other call reaches it afterwards.
			if (cnx == null || !cnx.Connected)
			{
				return Task.CompletedTask;
			}

			return cnx.DisposeAsync();
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only the first explicit dispose changes state, cancels the token source and disposes
			// the connection. The finalizer path only clears the field.
			if (disposing && AtomicStateUpdate(STATE_DISPOSED, STATE_CONNECTED | STATE_CONNECTING | STATE_DISCONNECTING, STATE_DISPOSED))
			{
				// cancel any pending request
				m_cts.SafeCancelAndDispose();

				if (m_connection != null)
				{
					m_connection.Dispose();
				}
			}

			// The field is cleared in every case, so ToString reports "<not-connected>" after
			// dispose.
			m_connection = null;
		}

		#endregion

	}
}
