namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Security;
	using System.Security.Authentication;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Memory;
	using Renvolia.Tools;
	using Renvolia.Serialization;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Time;
	using Renvolia.Web.Hosting.Profiling;

	/// <summary>
	/// One client connection. A single instance serves successive requests while keep-alive lasts.
	/// </summary>
	[DebuggerDisplay("Id={Id}, RemoteHost={RemoteEndPoint.ToString()}, State={m_state}")]
	public class DspWebConnection : IDisposable
	{
		// This class represents an active connection from a client (browser)

		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "DspWebConnection");

		private static readonly byte[] s_emptyBuffer = [ ];
		public static readonly int DefaultBufferSize = 4096;

		private static long s_requestCounter;

		private Socket? m_socket;
		private DspWebConnectionState m_state;
		private bool m_abortRequested;
		private CancellationToken m_cancellation;
		private Stream? m_clientStream;

		private ByteBuffer? m_buffer;
		private int m_bufferPos;
		private TimeoutTokenSource? m_sendTimeout;

		private Dictionary<string, IDisposable>? m_attachedItems;

		internal MetricsData Metrics;

		private ByteBuffer? m_nextBytes;
		private int m_nextBytesOffset;
		private int m_nextBytesSize;
		private readonly byte[] m_oneByte = new byte[1];

		/// <summary>
		/// Cached once, so each read, receive or write passes an existing delegate instead of
		/// creating one per call.
		/// </summary>
		private static readonly Func<DspWebConnection, Socket, Slice, AsyncCallback?, object?, IAsyncResult> s_beginReceiveCallback = OnSocketBeginReceive;
		private static readonly Func<DspWebConnection, Socket, bool, IAsyncResult, int> s_endReceiveCallback = OnSocketEndReceive;
		private static readonly Action<DspWebConnection, Socket> s_abortReceiveCallback = OnSocketAbortReceive;

		private static readonly Func<DspWebConnection, Stream, ReadWriteParameters, AsyncCallback?, object?, IAsyncResult> s_beginReadCallback = OnStreamBeginRead;
		private static readonly Func<DspWebConnection, Stream, bool, IAsyncResult, int> s_endReadCallback = OnStreamEndRead;
		private static readonly Action<DspWebConnection, Stream> s_abortReadCallback = OnStreamAbortRead;

		private static readonly Func<DspWebConnection, Stream, Slice, AsyncCallback?, object?, IAsyncResult> s_beginWriteCallback = OnStreamBeginWrite;
		private static readonly Action<DspWebConnection, Stream, bool, IAsyncResult> s_endWriteCallback = OnStreamEndWrite;
		private static readonly Action<DspWebConnection, Stream> s_abortWriteCallback = OnStreamAbortWrite;

		internal DspWebConnection(DspWebServer server, IDspServerEndPoint endPoint, Socket socket)
		{
			Contract.NotNull(server);
			Contract.NotNull(socket);

			var now = server.Clock ?? GlobalTime.Default;
			var ts = now.Ticks;

			this.Metrics.Initialize(ts);
			this.Date = now.ToTime(ts);

			this.Server = server;
			this.Clock = now;
			m_cancellation = server.GlobalCancellationToken;
			this.EndPoint = endPoint;

			m_socket = socket;
			this.RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint!;
			this.LocalEndPoint = (IPEndPoint)socket.LocalEndPoint!;

			var timeout = server.ClientReceiveTimeout;
			if (timeout > TimeSpan.Zero)
			{
				// Rounded up to whole milliseconds: 1.5 ms becomes 2. A zero or negative timeout
				// leaves the socket default unchanged.
				socket.ReceiveTimeout = (int) Math.Ceiling(timeout.TotalMilliseconds);
			}
			timeout = server.ClientSendTimeout;
			if (timeout > TimeSpan.Zero)
			{
				socket.SendTimeout = (int) Math.Ceiling(timeout.TotalMilliseconds);
			}

			// The counter is shared by all connections, so SerialId is unique across the process
			// until ResetSerialCounter runs.
			this.SerialId = Interlocked.Increment(ref s_requestCounter);
		}

		internal DspWebConnection(DspWebServer? server, Stream stream)
		{
			Contract.NotNull(stream);

			var now = server?.Clock ?? GlobalTime.Default;
			var ts = now.Ticks;

			this.Metrics.Initialize(ts);
			this.Date = now.ToTime(ts);

			this.Server = server;
			this.Clock = now;
			m_cancellation = server?.GlobalCancellationToken ?? CancellationToken.None;
			this.EndPoint = server?.PrimaryEndPoint;
			this.InMemory = true;

			m_clientStream = stream;
			this.SerialId = Interlocked.Increment(ref s_requestCounter);

			this.RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
			this.LocalEndPoint = new IPEndPoint(IPAddress.Loopback, this.EndPoint?.ListeningPort ?? 0);
		}

		internal static void ResetSerialCounter()
		{
			Interlocked.Exchange(ref s_requestCounter, 0);
		}

		internal static DspWebConnection DummyConnection(DspWebServer server)
		{
			var cnx = new DspWebConnection(server, new MemoryStream(DefaultBufferSize));
			cnx.Context = new DspWebContext(cnx);
			return cnx;
		}

		internal DspWebContext CreateDummyContext(string method, string uri, string queryString, string[] headers, byte[]? body = null)
		{
			var context = new DspWebContext(this);
			context.Request.ConfigureDummy(method, uri, queryString, headers, body);
			this.Context = context;
			return context;
		}

		~DspWebConnection()
		{
			Dispose(false);
		}

		#region Identity...

		/// <summary>Live context tied to this socket, or null if already completed</summary>
		public DspWebContext? Context { get; private set; }

		/// <summary>Web server that owns this connection</summary>
		public DspWebServer? Server { get; private set; }

		/// <summary>Endpoint that generated this connection</summary>
		public IDspServerEndPoint? EndPoint { get; private set; }

		/// <summary>Global unique serial id for this socket</summary>
		public long SerialId { get; }

		/// <summary>Returns a more unique id for this socket</summary>
		/// <remarks>In the form "Address#Serial.Usage"</remarks>
		public string Id => (this.InMemory ? "MEMORY#" : this.RemoteEndPoint?.ToString() + "#") + this.SerialId.ToString(CultureInfo.InvariantCulture) + "." + StringConverters.ToString(this.UsageCount);

		/// <summary>True if this connection was explicitly created in-memory</summary>
		private bool InMemory { get; }

		#endregion

		#region Runtime State...

		public DspWebConnectionState State => m_state;

		private void SetState(DspWebConnectionState state)
		{
			m_state = state;
		}

		public CancellationToken Cancellation => m_cancellation;

		#endregion

		#region Stats...

		/// <summary>Address of the remote client</summary>
		public IPEndPoint RemoteEndPoint { get; }

		/// <summary>Address of the local host</summary>
		public IPEndPoint LocalEndPoint { get; }

		/// <summary>Address of the remote host</summary>
		public IPAddress RemoteAddress => this.RemoteEndPoint.Address;

		/// <summary>Address of the local host</summary>
		public IPAddress LocalAddress => this.LocalEndPoint.Address;

		/// <summary>Date and time of the creation of this connection</summary>
		public DateTime Date { get; private set; }

		/// <summary>Source of the current time</summary>
		public ITimeProvider Clock { get; }

		/// <summary>Lifetime (duration) of this connection (since request was received by the server)</summary>
		public TimeSpan DurationLifetime => this.Clock.ElapsedSince(this.Metrics.Created);

		/// <summary>Time interval separating the queuing of the request and the start of its processing</summary>
		public Timestamp TicksQueued => (this.Metrics.ProcessStart == Timestamp.Zero ? this.Clock.Ticks : this.Metrics.ProcessStart) - this.Metrics.RequestStart;

		/// <summary>Time interval separating the queuing of the request and the start of its processing</summary>
		public TimeSpan DurationQueued => this.Clock.ElapsedTime(this.TicksQueued);

		/// <summary>Time interval separating the start of the processing of the request and the start of its execution</summary>
		public Timestamp TicksProcessed => this.Metrics.ProcessStart == Timestamp.Zero ? Timestamp.Zero
			: (this.Metrics.ExecutionStart == Timestamp.Zero ? this.Clock.Ticks : this.Metrics.ExecutionStart) - this.Metrics.ProcessStart;

		/// <summary>Time interval separating the start of the processing of the request and the start of its execution</summary>
		public TimeSpan DurationProcessed => this.Clock.ElapsedTime(this.TicksProcessed);

		/// <summary>Time interval separating the start of the processing of the request and the end of its execution</summary>
		public Timestamp TicksExecution => this.Metrics.ExecutionStart == Timestamp.Zero ? Timestamp.Zero
			: (this.Metrics.Completed == Timestamp.Zero ? this.Clock.Ticks : this.Metrics.Completed) - this.Metrics.ExecutionStart;

		/// <summary>Time interval separating the start of the processing of the request and the end of its execution</summary>
		public TimeSpan DurationExecution => this.Clock.ElapsedTime(this.TicksExecution);

		/// <summary>Total time interval since the request has been received</summary>
		public Timestamp TicksTotal => this.TicksQueued + this.TicksProcessed + this.TicksExecution;

		/// <summary>Total time interval since the request has been received</summary>
		public TimeSpan DurationTotal => this.Clock.ElapsedTime(this.TicksTotal);

		/// <summary>Time interval since this connection was kept alive</summary>
		public TimeSpan KeptAliveDuration
		{
			get
			{
				if (this.KeptAlive && this.Metrics.KeepAliveStart != Timestamp.Zero)
				{
					return this.Clock.ElapsedSince(this.Metrics.KeepAliveStart);
				}
				return TimeSpan.Zero;
			}
		}

		/// <summary>True if this connection was kept alive</summary>
		public bool KeptAlive { get; private set; }

		/// <summary>Number of times this connection has been reused</summary>
		public int UsageCount { get; private set; }

		#endregion

		#region Flags...

		/// <summary>True if this connection was initiated from the same machine</summary>
		public bool IsLocal
		{
			get
			{
				var addr = this.RemoteEndPoint?.Address;
				// Also true when the client uses the machine's own non-loopback address.
				return addr != null && (IPAddress.IsLoopback(addr) || this.LocalEndPoint.Address.Equals(addr));
			}
		}

		/// <summary>True if this connection is using a secure stream</summary>
		/// <remarks>Should be able to answer true BEFORE the stream is negociated.</remarks>
		public bool IsSecure => this.EndPoint?.Secure ?? false;

		#endregion

		#region Request Processing...

		internal string GetLogFilePrefix()
		{
			var ip = this.RemoteEndPoint.Address;
			var sb = ip.ToString();
			if (ip.AddressFamily == AddressFamily.InterNetworkV6)
			{ // IPV6 addresses contain ":" and "%" that cannot be part of file name
				// Each ':' becomes '-' and each '%' becomes 's', so the address fits in a single
				// path segment of the prefix.
				sb = sb.Replace(':', '-').Replace('%', 's');
			}

			return (
				sb +
				"/" + StringConverters.ToDateString(this.Date) +
				"/" + StringConverters.ToTimeString(this.Date) +
				"_" + StringConverters.ToString(this.SerialId) +
				"_" + StringConverters.ToString(this.UsageCount)
			);
		}

		/// <summary>Schedule the processing of this request</summary>
		public Task ExecuteAsync()
		{
			this.CheckCanExecute();
			this.SetState(DspWebConnectionState.Pending);
			return this.Server!.ScheduleRequest(this);
		}

		internal Task ResumeExecutionAsync()
		{
			// update the dates
			var ts = this.Clock.Ticks;
			// Date and RequestStart are reset, so the metrics and log prefix of a resumed request
			// refer to this request, not to the connection's creation.
			this.Date = this.Clock.ToTime(ts);

			// update the metrics
			this.Metrics.ResumeFromKeepAlive(ts);

			this.KeptAlive = false;
			return this.ExecuteAsync();
		}

		internal void Abort()
		{
			m_abortRequested = true;

			switch(m_state)
			{
				case DspWebConnectionState.Disposed:
				{
					return;
				}
				case DspWebConnectionState.KeptAlive:
				{
					// ABORT socket & context
					if (Sioux.IsDebug) Sioux.Debug("Aborting sleeping connection for " + this.Id + "...");
					// the request is currently sleeping
					this.AbortKeepAlive();
					break;
				}
				case DspWebConnectionState.Pending:
				{
					// ABORT socket & context
					if (Sioux.IsDebug) Sioux.Debug("Aborting unprocessed connection for " + this.Id + "...");
					// Set before Dispose so the stream is closed with the abort flag.
					SetState(DspWebConnectionState.Aborted);
					this.Dispose();
					break;
				}
				case DspWebConnectionState.Executing:
				{
					// ABORT socket & context
					if (Sioux.IsDebug) Sioux.Debug("Trying to abort executing request for " + this.Id + "...");
					// close our stream
					this.Dispose();
					break;
				}
				default:
				{
					this.Dispose();
					break;
				}
			}
		}

		internal void AbortKeepAlive()
		{
			if (m_state == DspWebConnectionState.KeptAlive)
			{
				this.SetState(DspWebConnectionState.Aborted);
				this.Dispose();
			}
		}

		/// <summary>Start the processing of this connection</summary>
		internal async Task ProcessRequestAsync()
		{
			CheckCanExecute();

			// record time of query start
			var ts = this.Clock.Ticks;

			// cache active context
			var ctx = this.Context = new DspWebContext(this);

			// the request is now ours
			this.SetState(DspWebConnectionState.Executing);

			// update the metrics
			this.Metrics.StartProcessing(ts);

			this.Server!.OnRequestStarted(this);

			bool profileRequestHandling = ctx.Profiler.Enabled;
			if (profileRequestHandling)
			{ // log bubble for how long we were queued
				ctx.Profiler.Report("Scheduler.Waiting", this.Metrics.RequestStart, this.TicksQueued, ProfiledAction.Wait);
			}

			bool canKeepAlive = this.Server.AllowKeepAlive;
			var connectionMode = canKeepAlive ? DspConnectionMode.KeepAlive : DspConnectionMode.Close;
			Func<DspWebConnection, bool>? upgradeCallback = null;
			bool failed = true;

			try
			{
				#region Receive Client Request...

				if (m_socket == null && m_clientStream == null)
				{ // already closed?
					return;
				}

				if (Sioux.IsProfile) Sioux.Profile("Processing DSP web request for " + this.Id);

				try
				{
					Stream? clientStream = null;
					try
					{
						int b;
						using (var connectionTimeout = new TimeoutTokenSource(this.Server == null ? TimeoutQueue.Infinite : this.Server.ClientConnectTimeoutQueue, this.Cancellation))
						{
							clientStream = m_clientStream;
							// note: if we receive an SSL request on a none-SSL socket, the line may block until the client gives up on us...
							if (clientStream == null)
							{
								using (ctx.Profiler.Step(profileRequestHandling, this.EndPoint!.Secure ? "Connection.SslHandshake" : "Connection.GetStream", ProfiledAction.IO))
								{
									try
									{
										clientStream = await this.EndPoint.GetConnectionStreamAsync(m_socket, connectionTimeout).ConfigureAwait(false);
										m_clientStream = clientStream;
									}
									catch (TimeoutException)
									{
										if (Sioux.IsDebug) Sioux.Debug("Aborted ghost connection " + this.Id + " after initial " + this.Clock.ElapsedSince(this.Metrics.ProcessStart) + " timeout");
										ctx.Response.SetStatus(HttpStatusCode.RequestTimeout, "Request Timeout");
										if (profileRequestHandling) ctx.Profiler.Stop(true);
										return;
									}
									catch (IOException)
									{
										if (Sioux.IsDebug) Sioux.Debug("Aborted ghost connection " + this.Id + " after initial " + this.Clock.ElapsedSince(this.Metrics.ProcessStart) + " timeout");
										ctx.Response.SetStatus(HttpStatusCode.RequestTimeout, "Request Timeout");
										if (profileRequestHandling) ctx.Profiler.Stop(true);
										return;
									}
									catch (AuthenticationException x)
									{
										// On a non-secure endpoint the exception is not a
										// handshake failure and goes to the outer handlers.
										if (!this.EndPoint.Secure) throw;
										var ex = x.InnerException ?? x;
										if (Sioux.IsWarning) Sioux.Warning("Aborted secure connection " + this.Id + " during initial SSL handshake after " + this.Clock.ElapsedSince(this.Metrics.ProcessStart) + ": [" + ex.GetType().Name + "] " + ex.Message);
										ctx.Response.SetStatus(HttpStatusCode.BadRequest, "SSL Handshake Failed");
										if (profileRequestHandling) ctx.Profiler.Stop(true);
										return;
									}
								}
							}

							//note: we need to use a dedicated connectionTimeout while listening for the client because we will need a different timeout for receiving the rest of the request !

							// we are waiting for the next request
							using (ctx.Profiler.Step(profileRequestHandling, "Connection.WaitForClient", ProfiledAction.IO))
							{
								try
								{
									// if we are in Keep-Alive mode, we are going to wait here for the client to send us something
									// if that connection is still there, this should not return anything
									// if it returns 0, we have been disconnected / timed out
									b = await ReadFromStreamAsync(connectionTimeout, clientStream, m_oneByte, 0, 1).ConfigureAwait(false) != 0 ? m_oneByte[0] : -1;
								}
								catch (IOException x)
								{
									if (x.InnerException is NotSupportedException)
									{
										// We probably received a SSLv2 handshake, which is not supported by the .NET framework (not from version 4.0 either)
										throw new ProtocolViolationException("The server only supports SSL 3.0 and TLS 1.0 or higher. SSL 2.0 is NOT supported");
									}
									var sockEx = x.InnerException as SocketException;
									if (sockEx != null)
									{ // disconnected
										// Reset and aborted connections surface as the bare
										// SocketException. Any other I/O failure rethrows the
										// IOException and forces Close.
										if (sockEx.SocketErrorCode == SocketError.ConnectionAborted
											|| sockEx.SocketErrorCode == SocketError.ConnectionReset)
										{
											throw sockEx;
										}
									}
									connectionMode = DspConnectionMode.Close;
									throw;
								}
								catch (AuthenticationException x)
								{
									if (!this.EndPoint!.Secure) throw;
									var ex = x.InnerException ?? x;
									if (Sioux.IsWarning) Sioux.Warning("Aborted secure connection " + this.Id + " during SSL body read after " + this.Clock.ElapsedSince(this.Metrics.ProcessStart) + ": [" + ex.GetType().Name + "] " + ex.Message);
									ctx.Response.SetStatus(HttpStatusCode.BadRequest, "SSL Read Failed");
									if (profileRequestHandling) ctx.Profiler.Stop(true);
									connectionMode = DspConnectionMode.Close;
									return;
								}
							}
						} // dispose the connection timeout since we are going to need another one (for the client's requests)

						// A read of zero bytes means the client closed the connection. After at
						// least one served request this is a normal end of keep-alive. On a fresh
						// connection it counts as an abort.
						if (b < 0)
						{ // Nothing to read !

							if (this.UsageCount > 0)
							{ // nothing wrong with that
								this.SetState(DspWebConnectionState.Complete);
								if (Sioux.IsDebug) Sioux.Debug("Inactive connection " + this.Id + " was closed");
							}
							else
							{
								this.SetState(DspWebConnectionState.Aborted);
								if (Sioux.IsDebug) Sioux.Debug(string.Format("EOF while reading first byte from {0}", this.RemoteAddress));
							}

							if (profileRequestHandling) ctx.Profiler.Stop(true);
							this.Dispose();
							return;
						}

						#endregion

						try
						{
							if (this.Server != null && this.Server.ServerIsBusy)
							{ // Deny by default
								await ctx.Response.SendSimpleResultAsync(HttpStatusCode.ServiceUnavailable, "Server is busy").ConfigureAwait(false);
								return;
							}

							#region Parse and process the client's request...

							using (ctx.Profiler.Step(profileRequestHandling, "Connection.ParseRequest", ProfiledAction.Server))
							{
								DspWebRequest.ParseResult parseResult;
								// The receive timeout runs from here. The wait for the first byte
								// used the connect timeout instead.
								using (var connectionTimeout = new TimeoutTokenSource(this.Server == null ? TimeoutQueue.Infinite : this.Server.ClientReceiveTimeoutQueue, this.Cancellation))
								{
									// Get the HttpRequest
									parseResult = await ctx.Request.ParseAsync(clientStream, (byte) b, connectionTimeout).ConfigureAwait(false);
								}

								this.Metrics.ReadBytes(parseResult.BytesRead);

								if (!parseResult.IsValid)
								{
									connectionMode = DspConnectionMode.Close;
									await ctx.Response.SendSimpleResultAsync(parseResult.ErrorCode, parseResult.ErrorCode.ToString()).ConfigureAwait(false);
									return;
								}
							}

							CheckCanContinue();

							this.Metrics.StartExecuting(this.Clock.Ticks);

							#region Headers validation...

							if (!ctx.Request.IsHttp11 && ctx.Request.Protocol != "HTTP/1.0")
							{ // let the server know we don't support this version...
								await ctx.Response.SendSimpleResultAsync(HttpStatusCode.HttpVersionNotSupported, "HTTP Version Not Supported").ConfigureAwait(false);
								return;
							}

							#endregion

							// X-Forwarded-For:
							// 
							//  Use the presence of the X-Forwarded-For header to figure out if we are hosted behind a proxy.
							//  If it's the case, then use that IP to be the client's address !
							DecodeClientOrigin(ctx);

							// Connection: 
							// 
							//  KeepAlive = allow persistent connections
							//  Close = force the server to close the connection after the response has been received
							//  Upgrade = the client wants to upgrade the socket to a separate protocol (ex: WebSocket)
							string connectionText = ctx.Request.Headers.GetAsString("Connection", string.Empty);
							// Only a header equal to "upgrade" as a whole, ignoring case, selects
							// Upgrade. A list such as "keep-alive, Upgrade" does not.
							if (string.Equals(connectionText, "upgrade", StringComparison.OrdinalIgnoreCase))
							{
								connectionMode = DspConnectionMode.Upgrade;
							}
							else if (canKeepAlive)
							{
								if (!ctx.Request.IsHttp11)
								{ // HTTP ver 1.0
									// default = close
									if (!string.Equals(connectionText, "keep-alive", StringComparison.OrdinalIgnoreCase))
									{ // if client does not explicitly requested a Keep-Alive, then we will stop after this response
										connectionMode = DspConnectionMode.Close;
									}
								}
								else
								{ // HTTP ver 1.1 or +
									// default = keep-alive
									if (string.Equals(connectionText, "close", StringComparison.OrdinalIgnoreCase))
									{ // if client explicitly requested a Close, we will honor this request
										connectionMode = DspConnectionMode.Close;
									}
								}
								// The response mode is set here only when keep-alive is allowed
								// and no upgrade was asked for.
								ctx.Response.ConnectionMode = connectionMode;
							}

							#region Validate the requested URi...

							if (!string.IsNullOrEmpty(ctx.Request.Uri) && ctx.Request.Uri[0] != '/')
							{ // This can only be a proxy request which we don't support

								if (!ctx.Request.ExtractHostFromAbsoluteUri())
								{
									await ctx.Response.SendSimpleResultAsync(HttpStatusCode.BadRequest, "Invalid URI").ConfigureAwait(false);
									return;
								}
							}

							#endregion

							#region Decide if we can apply dynamic gzip/deflate compression of the content...

							var mode = this.Server?.DynamicContentCompression ?? DspDynamicCompressionMode.None;
							if (mode != DspDynamicCompressionMode.None)
							{
								// we will allow gzip/deflate compression only if the client has explicitly stated it supports it
								// see how this is actually applied in DspWebResponse
								ctx.Response.Vary = "Accept-Encoding";
								var acceptEncoding = ctx.Request.AcceptEncoding;
								// Preference order is gzip, then deflate, then zstd. The first one
								// the client accepts wins.
								if (DspWebRequest.IsEncodingAccepted(acceptEncoding, "gzip"))
								{
									ctx.Response.ContentEncoding = "gzip";
								}
								else if (DspWebRequest.IsEncodingAccepted(acceptEncoding, "deflate"))
								{
									ctx.Response.ContentEncoding = "deflate";
								}
								else if (DspWebRequest.IsEncodingAccepted(acceptEncoding, "zstd"))
								{
									ctx.Response.ContentEncoding = "zstd";
								}
								else
								{
									mode = DspDynamicCompressionMode.None;
								}
							}
							ctx.Response.DynamicCompression = mode;

							#endregion

							#region Check Client Content-Encoding header...

							var clientEncoding = ctx.Request.ContentEncoding;
							if (!string.IsNullOrEmpty(clientEncoding))
							{
								// A compressed request body is refused with 415 and the connection
								// closes, either because no server allows decompression or because
								// the encoding is unknown.
								if (this.Server == null || !this.Server.AllowRequestDecompression)
								{
									ctx.Response.ConnectionMode = connectionMode = DspConnectionMode.Close;
									await ctx.Response.SendSimpleResultAsync(HttpStatusCode.UnsupportedMediaType, "Content-Encoding Not Allowed").ConfigureAwait(false);
									return;
								}

								if (!string.Equals("gzip", clientEncoding, StringComparison.OrdinalIgnoreCase) &&
								    !string.Equals("deflate", clientEncoding, StringComparison.OrdinalIgnoreCase) &&
								    !string.Equals("zstd", clientEncoding, StringComparison.OrdinalIgnoreCase))
								{
									ctx.Response.ConnectionMode = connectionMode = DspConnectionMode.Close;
									await ctx.Response.SendSimpleResultAsync(HttpStatusCode.UnsupportedMediaType, "Content-Encoding Not Supported").ConfigureAwait(false);
									return;
								}

								ctx.Request.HandleAutoDecompression(clientEncoding, this.Cancellation);
							}

							#endregion

							CheckCanContinue();

							#region Process the request...

							IDspWebApplication? application = null;

							if (this.Server != null)
							{
								// see if the request can be processed by one of the current applications hosted on this HttpServer
								using (ctx.Profiler.Step(profileRequestHandling, "RouteRequest", ProfiledAction.Server))
								{
									application = this.Server.FindApplicationForRequest(ctx.Request);
								}
							}

							CheckCanContinue();

							if (application != null)
							{ // the application can handle the specified request
								ctx.SetApplication(application, force: true);
								DspResult? result = null;
								try
								{
									using (ctx.Profiler.Step(profileRequestHandling, "ProcessRequest", ProfiledAction.Server))
									{
										result = await application.ProcessRequestAsync(ctx).ConfigureAwait(false);
									}
								}
								catch (DspRequestAbortException abort)
								{
									if (Sioux.IsProfile) Sioux.Profile("Request #" + this.Id + " aborted [" + ctx.Request.Uri + "]");
									result = abort.Result;
									if (abort.ForceClose)
									{
										ctx.Response.ConnectionMode = DspConnectionMode.Close;
									}
								}

								// Abort may have disposed the connection while the application
								// ran. Then no result is sent.
								if (m_state == DspWebConnectionState.Disposed)
								{
									if (Sioux.IsDebug) Sioux.Debug("Request " + ctx.Request.Uri + " has already been cancelled");
								}
								else if (result == null)
								{
									if (Sioux.IsDebug) Sioux.Debug("Request " + ctx.Request.Uri + " returned an empty result");
									await SendErrorToClientAsync(ctx, HttpStatusCode.InternalServerError, "Request was not handled properly").ConfigureAwait(false);
								}
								else
								{
									if (Sioux.IsProfile) Sioux.Profile(string.Format("Request {0} returned a {1} result ({2})", ctx.Request.Uri, TypeHelper.GetFriendlyName(result.GetType()), this.State));

									// send result to client
									SetState(DspWebConnectionState.SendingResponse);

									ctx.OnBeforeSendingResult(result);
									using (ctx.Profiler.Step(profileRequestHandling, "ExecuteResult", ProfiledAction.Server))
									{
										await result.ExecuteAsync(ctx.Response, this.Cancellation).ConfigureAwait(false);
									}

									// failed stays true on every path except a result executed
									// here or the default behaviour. It decides between Failed and
									// Complete in the final state.
									failed = false;
								}
							}
							else
							{ // we will let the next entry point handle this request...
								using (ctx.Profiler.Step(profileRequestHandling, "DefaultBehaviour", ProfiledAction.Server))
								{
									await this.PerformDefaultBehaviourAsync(ctx, ctx.Request, ctx.Response).ConfigureAwait(false);
									failed = false;
								}
								return;
							}

							#endregion
						}
						catch (ThreadAbortException)
						{
							connectionMode = DspConnectionMode.Close;
							Sioux.Warning("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' thread aborted for " + this.Id);
							throw;
						}
						catch (Exception failure)
						{
							connectionMode = DspConnectionMode.Close;

							var x = failure.Unwrap();
							HttpStatusCode status;
							string msg;
							if (failure is IOException)
							{ // context is likely to be not connected. Only print error for debugging
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' I/O error for " + this.Id + " : " + failure.Message);
								if (failure is FileNotFoundException)
								{
									status = HttpStatusCode.NotFound;
									msg = "File Not Found";
									// Clearing x keeps the exception details out of the error sent
									// to the client.
									x = null;
								}
								else
								{
									status = HttpStatusCode.InternalServerError;
									msg = "An I/O exception occurred";
								}
							}
							else if (failure is SocketException)
							{
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' Network error " + ((SocketException) failure).SocketErrorCode + " for " + this.Id + " : " + failure.Message);
								status = HttpStatusCode.BadRequest;
								msg = "A network error occurred";
							}
							else if (failure is NotImplementedException)
							{
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' failed for " + this.Id + " : " + failure.Message);
								status = HttpStatusCode.NotImplemented;
								msg = failure.Message;
							}
							else if (failure is ArgumentException)
							{
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' failed for " + this.Id, failure);
								// ArgumentNullException maps to 500. Every other argument error
								// maps to 400.
								status = failure is ArgumentNullException ? HttpStatusCode.InternalServerError : HttpStatusCode.BadRequest;
								msg = failure.Message;
							}
							else if (failure is SecurityException)
							{
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' access denied for " + this.Id + " : " + failure.Message);
								status = HttpStatusCode.Forbidden;
								msg = failure.Message;
							}
							else
							{
								Sioux.Error("DSP web request '" + ctx.Request.HttpMethod + " " + ctx.Request.Uri + "' failed for " + this.Id, failure);
								status = HttpStatusCode.InternalServerError;
								msg = "An internal error occurred";
							}

							// An in-memory connection has no socket, so only the status code is
							// recorded and no body is sent.
							if (m_socket != null && m_socket.Connected)
							{ // send the error message
								await SendErrorToClientAsync(ctx, status, msg, x).ConfigureAwait(false);
							}
							else
							{
								ctx.Response.StatusCode = status;
							}
						}

						#endregion

						#region Post processing

						// Reached only when the inner try falls through. The response's mode wins
						// here, so a handler or SendErrorToClientAsync can force Close. The early
						// returns above keep the local connectionMode instead.
						connectionMode = ctx.Response.ConnectionMode;
						upgradeCallback = ctx.Response.UpgradeCallback;

						#endregion
					}
					finally
					{
						ctx.OnExecutionComplete(failed);

						#region Finalize HTTP method...

						// KeepAlive and Upgrade only flush what is still buffered and leave the
						// stream open. Every other outcome closes the stream and clears
						// m_clientStream, which forces Close in the outer finally.
						if (m_state != DspWebConnectionState.Disposed && m_clientStream != null)
						{
							if (connectionMode == DspConnectionMode.KeepAlive && this.Server.AllowKeepAlive && !this.Cancellation.IsCancellationRequested)
							{
								await OnCompleteSending().ConfigureAwait(false);
							}
							else if (connectionMode == DspConnectionMode.Upgrade && upgradeCallback != null && this.Server.AllowConnectionUpgrade && !this.Cancellation.IsCancellationRequested)
							{
								await OnCompleteSending().ConfigureAwait(false);
							}
							else
							{
								if (m_sendTimeout != null)
								{
									await OnCompleteSending().ConfigureAwait(false);
								}
								// close the stream
								clientStream.Dispose();
								// no socket
								connectionMode = DspConnectionMode.Close;
								this.KeptAlive = false;
								m_clientStream = null;
							}
						}

						#endregion
					}
				}
				finally
				{
					this.Metrics.Done(this.Clock.Ticks);
					this.Server?.OnRequestCompleted(this);
				}
			}
			catch (IOException x)
			{
				if (Sioux.IsWarning) Sioux.Warning("IO error while processing request #" + Id + ": [" + x.GetType().Name + "] " + x.Message);
			}
			catch (TaskCanceledException)
			{
				if (Sioux.IsProfile) Sioux.Profile("Request #" + Id + " canceled [" + ctx.Request.Uri + "]");
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("Failed while processing request #" + Id, x);
			}
			finally
			{
				#region Keep Alive...

				// This also covers a failed handshake, since m_clientStream was never assigned
				// then.
				if (m_clientStream == null)
				{ // connection was not passed to client (probably TimeOut)...
					connectionMode = DspConnectionMode.Close;
				}

				// UsageCount is incremented only after this check. With KeepAliveMaxCount = 3, the
				// requests served at UsageCount 0 to 3 may stay open. The one at 4 closes the
				// connection after its response. A value of 0 or less disables the limit.
				if (connectionMode == DspConnectionMode.KeepAlive && this.Server.KeepAliveMaxCount > 0 && this.UsageCount > this.Server.KeepAliveMaxCount)
				{ // Too many reuses of this connection
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Reject Keep Alive attempt on {Id} because we have exceeded the maximum number of reuse for this connection ({this.Server.KeepAliveMaxCount} !");
					}
					connectionMode = DspConnectionMode.Close;
				}

				if (connectionMode == DspConnectionMode.KeepAlive)
				{
					this.Metrics.EnterKeepAlive(this.Clock.Ticks);
					this.KeptAlive = true;
					this.SetState(DspWebConnectionState.KeptAlive);

					// save log
					this.Server?.LogRequest(ctx);
					// Incremented before the wait starts, so a resumed request reports the next
					// usage number in Id and in the log prefix.
					this.UsageCount++;
					this.Context = null;

					try
					{
						// Fire and forget: the wait runs on its own, and this method returns while
						// the connection sleeps.
						TaskHelpers.Observed(WaitForInactiveConnectionToResume());
					}
					catch (Exception x)
					{
						this.KeptAlive = false;
						this.SetState(DspWebConnectionState.Failed);
						if (x.IsFatalError()) throw;
						if (Sioux.IsDebug) Sioux.Debug("Failed to keep alive Request #" + Id + ": " + x.Message);
						this.Dispose();
					}
				}
				else if (connectionMode == DspConnectionMode.Upgrade)
				{ // we may have to transfer control...
					try
					{
						if (upgradeCallback != null && upgradeCallback(this))
						{ // Upgraded !

							if (Sioux.IsDebug) Sioux.Debug("Control of upgraded connection #" + this.Id + " has been transfered to someone else");
							// The callback now owns the socket and stream. Clearing the fields
							// before the Dispose in the finally stops Dispose from closing them.
							m_socket = null;
							m_clientStream = null;
							SetState(DspWebConnectionState.Upgraded);
						}
						else
						{
							if (Sioux.IsDebug) Sioux.Debug("Could not transfer control of upgraded connection #" + this.Id);
							this.SetState(DspWebConnectionState.Aborted);
						}
					}
					catch (Exception x)
					{
						this.SetState(DspWebConnectionState.Failed);
						if (x.IsFatalError()) throw;
						if (Sioux.IsWarning) Sioux.Warning("Failed to transfer control of upgraded connection #" + this.Id + " : [" + x.GetType().Name + "] " + x.Message);
					}
					finally
					{
						this.Server?.LogRequest(ctx);
						this.Dispose();
					}
				}
				else
				{
					this.SetState(failed ? DspWebConnectionState.Failed : DspWebConnectionState.Complete);
					this.Server?.LogRequest(ctx);
					this.Context = null;
					this.Dispose();
				}

				#endregion
			}
		}

		#region Selection Heuristic ...

		/// <summary>
		/// The returned code is diagnostic only; ProcessRequestAsync ignores it.
		/// </summary>
		private string DecodeClientOrigin(DspWebContext ctx)
		{
			var server = this.Server;
			var mode = server?.ReverseProxyingMode ?? DspReverseProxyMode.Disabled;
			switch (mode)
			{
				case DspReverseProxyMode.OnlyForTrustedProxy:
				case DspReverseProxyMode.TrustAlways:
					break;

				default:
					return "TRUST_NO_ONE";
			}

			// If the proxy mode is set to "OnlyForTrustedProxy" then we should verify that our connection is coming from a trusted source !
			IPAddress remoteEP = ctx.Connection.RemoteAddress;
			// In OnlyForTrustedProxy mode, the forwarded headers are honoured only when
			// VerifyProxyOrigin accepts the direct peer.
			if (mode != DspReverseProxyMode.TrustAlways && !server!.VerifyProxyOrigin(remoteEP, ctx.Connection.IsSecure, ctx, 0))
			{
				return "PROXY_NOT_TRUSTED";
			}

			var addr = ctx.Request.Headers.GetTokens("X-Forwarded-For").LastOrDefault();
			if (string.IsNullOrEmpty(addr))
			{ // missing or did not contain the originating IP
				return "NO_XFF_HEADER";
			}

			// some proxies can add a list of proxies in the chain, so we only keep the first one...
			int p = addr.IndexOf(',');
			if (p >= 0) addr = addr.Substring(0, p);

			// make sure the value is valid !
			if (!IPAddress.TryParse(addr, out remoteEP))
			{ // malformed or spoofed address ?
				return "INVALID_HOST_ADDRESS";
			}

			// Only the last header token of each of X-Forwarded-For, X-Forwarded-Proto and
			// X-Forwarded-Port is used.
			string? proto = (ctx.Request.Headers.GetTokens("X-Forwarded-Proto").LastOrDefault() ?? string.Empty).ToLowerInvariant();
			var port = StringConverters.ToInt32(ctx.Request.Headers.GetTokens("X-Forwarded-Port").LastOrDefault());
			// A port outside this list leaves the protocol empty, which counts as plain HTTP
			// below.
			if (string.IsNullOrEmpty(proto) && port is not null)
			{
				// if the client did not specify which protocol was used, deduce it from the port number... 
				switch (port.Value)
				{
					case 80:
					case 5754:
					case 8080:
					case 8888:
						proto = Uri.UriSchemeHttp;
						break;
					case 443:
					case 5753:
					case 8443:
						proto = Uri.UriSchemeHttps;
						break;
				}
			}

			// Any protocol other than http or https rejects the forwarded origin and keeps the
			// socket's address.
			if (!string.IsNullOrEmpty(proto) && proto != Uri.UriSchemeHttp && proto != Uri.UriSchemeHttps)
			{
				return "INVALID_FORWARDED_PROTO";
			}

			// use this as the remote IP address
			bool ssl = proto == Uri.UriSchemeHttps;

			// With no X-Forwarded-Port header the endpoint gets port 0.
			ctx.Request.AssumeClientOrigin(new IPEndPoint(remoteEP, port.GetValueOrDefault()), ssl);
			return "PROXIED";
		}

		#endregion

		private Task PerformDefaultBehaviourAsync(IDspWebContext context, DspWebRequest request, DspWebResponse response)
		{
			// send basic HTML pages to the browser...

			if (request.HttpVerb == HttpVerb.OPTIONS)
			{
				// Only "OPTIONS *" gets the list of verbs. OPTIONS answers are sent before the
				// state moves to SendingResponse.
				if (request.Uri == "*")
				{ // return the list of allowed verbs
					response.Headers.Set("Accept-Ranges", "none");
					response.Headers.Set("Allow", "OPTIONS, GET, HEAD, DELETE, PUT, POST");
					return response.SendSimpleResultAsync(HttpStatusCode.OK, null);
				}

				// only "OPTIONS *" is potentially valid
				return response.SendSimpleResultAsync(HttpStatusCode.MethodNotAllowed, null);
			}

			this.SetState(DspWebConnectionState.SendingResponse);

			if (this.Server != null && string.Equals(request.Uri, "/favicon.ico", StringComparison.OrdinalIgnoreCase))
			{ // browser asking for file
				return this.SendDefaultFaviconAsync(context);
			}
			if (request.IsGetOrPost)
			{ // Generate a fake 404 error for all GET and POST requests
				return this.SendErrorToClientAsync(context, HttpStatusCode.NotFound, "The requested page was not found on this server.");
			}
			// Only valid verbs are GET and POST
			return this.SendErrorToClientAsync(context, HttpStatusCode.MethodNotAllowed, "Method Not Allowed");
		}

		internal async Task SendErrorToClientAsync(IDspWebContext context, HttpStatusCode statusCode, string statusMessage, Exception? exception = null)
		{
			var response = context.Response;
			try
			{
				if (context.Request.IsHtmlRequest)
				{ // this looks like a link from a browser: do an "pretty" HTML result
					await response.SendFormattedErrorAsync(statusCode, statusMessage, exception).ConfigureAwait(false);
				}
				else
				{
					// A response that is already handled gets only its status and Close, so no
					// second body is written.
					if (!response.Handled)
					{ // simply send the error code and a copy of the status
						await response.SendSimpleResultAsync(statusCode, statusMessage).ConfigureAwait(false);
					}
					else
					{ // Don't send back any content
						response.SetStatus(statusCode, statusMessage);
						// the connection will be close by caller
						response.ConnectionMode = DspConnectionMode.Close;
					}
				}
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug(exception == null
						? string.Format("Failed to send {0} error to client {1}: [{2}] {3}", statusCode, this, x.GetType().Name, x.Message)
						: string.Format("Failed to send {0} error with message '{1}' to client {2}: [{3}] {4}", statusCode, exception.Message, this, x.GetType().Name, x.Message));
				}
			}
		}

		internal Task SendDefaultFaviconAsync(IDspWebContext context)
		{
			// Send the default Favicon (if any)

			context.Profiler.Stop(true);

			if (!context.Request.IsGet)
			{ // the file is supposed to be static
				return this.SendErrorToClientAsync(context, HttpStatusCode.MethodNotAllowed, "Method Not Allowed");
			}

			byte[]? data = this.Server!.DefaultFavicon;
			if (data == null || data.Length == 0)
			{
				// No default icon
				return this.SendErrorToClientAsync(context, HttpStatusCode.NotFound, "Page Not Found");
			}

			// send it
			var response = context.Response;
			response.ContentType = "image/x-icon";
			return response.SendResultAsync(data);
		}

		public IDisposable? GetItem(string key)
		{
			// fast-path: null if no matching collection, or null if not found, otherwise value
			var items = Volatile.Read(ref m_attachedItems);
			if (items == null) return null;

			lock (items)
			{
				return items.TryGetValue(key, out var value) ? value : null;
			}
		}

		public bool TryGetItem<T>(string key, [NotNullWhen(true)] out T? value)
			where T : IDisposable
		{
			value = default;

			// fast-path: null if no matching collection, or null if not found, otherwise value
			var items = Volatile.Read(ref m_attachedItems);
			if (items == null) return false;

			lock (items)
			{
				if (!items.TryGetValue(key, out var item)) return false;
				if (item is not T tValue) return false;
				value = tValue;
				return true;
			}
		}

		private Dictionary<string, IDisposable> GetOrCreateItemsCollection()
		{
			var items = Volatile.Read(ref m_attachedItems);

			while (items == null)
			{
				items = new Dictionary<string, IDisposable>(StringComparer.Ordinal);
				// Lock-free creation: when two threads race, the loser discards its dictionary and
				// uses the one that was published.
				if (Interlocked.CompareExchange(ref m_attachedItems, items, null) == null)
				{
					break;
				}
				items = Volatile.Read(ref m_attachedItems);
			}
			return items;
		}

		public T GetOrAdd<T>(string key, Func<T> generator)
			where T : IDisposable
		{
			Contract.NotNullOrEmpty(key);
			Contract.NotNull(generator);

			CheckCanExecute();
			var items = GetOrCreateItemsCollection();

			// The generator runs while the lock is held, so concurrent GetOrAdd calls on this
			// connection wait for it, whatever their key.
			lock (items)
			{ // only one item will be generator at a time...
				if (items.TryGetValue(key, out var value))
				{
					// A stored null is treated as missing and gets replaced by a generated item.
					if (value != null)
					{
						return (T) value;
					}
				}

				var actualValue = generator();
				if (actualValue == null) throw new InvalidOperationException("Cannot add null items");
				items[key] = actualValue;
				return actualValue;
			}
		}

		public void AttachItem(string key, IDisposable item)
		{
			// CAUTION: if the collection already contains an item with the same key (!= item) the previous one will be disposed !
			Contract.NotNullOrEmpty(key);
			Contract.NotNull(item);

			var items = GetOrCreateItemsCollection();
			IDisposable? prev = null;
			lock (items)
			{
				if (items.TryGetValue(key, out var value) && value != null && !ReferenceEquals(item, value))
				{
					prev = value;
				}
				items[key] = item;
			}
			// The replaced item is disposed outside the lock. Attaching the same instance again
			// disposes nothing.
			prev?.Dispose();
		}

		public bool DetachItem(string key, bool dispose)
		{
			Contract.NotNullOrEmpty(key);

			var items = Volatile.Read(ref m_attachedItems);

			// no connection, or no items => FALSE!
			if (items == null)
			{
				return false;
			}

			IDisposable? value;
			lock (items)
			{
				if (!items.TryGetValue(key, out value))
				{ // If item was not attached at all, return false...
					return false;
				}
				// The key is removed even when its value is null. True means the key was present,
				// not that anything was disposed.
				items.Remove(key);
			}

			// return value
			if (dispose && value != null)
			{
				value.Dispose();
			}

			return true;
		}

		public bool TryDetachItem(string key, IDisposable value, bool dispose)
		{
			var items = Volatile.Read(ref m_attachedItems);

			// no connection, or no items => FALSE!
			if (items == null)
			{
				return false;
			}

			IDisposable? removed;
			lock (items)
			{
				if (!items.TryGetValue(key, out removed))
				{ // If item was not attached at all, return false...
					return false;
				}
				// Removes only when the stored instance is the given one, so an item that replaced
				// it stays attached.
				if (!ReferenceEquals(removed, value))
				{ // has been already replaced by some other item...
					return false;
				}
				items.Remove(key);
			}

			// return value
			if (dispose && removed != null)
			{
				removed.Dispose();
			}

			return true;
		}

		private void ClearAttachedItems()
		{
			var items = Volatile.Read(ref m_attachedItems);
			if (items != null) DisposeItems(items);
		}

		private void DisposeItems(Dictionary<string, IDisposable> items)
		{

			List<KeyValuePair<string, IDisposable>> list;
			lock (items)
			{
				if (items.Count == 0)
				{ // nothing to do!
					return;
				}
				// keep the list for later
				list = [ ..items ];
				items.Clear();
			}

			foreach (var item in list)
			{
				try
				{
					item.Value.Dispose();
				}
				catch (Exception x) when (!x.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to cleanup attached item '" + item.Key + "' of type " + TypeHelper.GetFriendlyName(item.Value.GetType()) + " on HTTP connection " + this.Id + ": [" + x.GetType().Name + "] " + x.Message);
				}
			}
		}

		private static IAsyncResult OnSocketBeginReceive(DspWebConnection cnx, Socket socket, Slice prm, AsyncCallback? callback, object? state)
		{
			return socket.BeginReceive(prm.Array!, prm.Offset, prm.Count, SocketFlags.Peek, callback, state);
		}

		private static int OnSocketEndReceive(DspWebConnection cnx, Socket socket, bool aborted, IAsyncResult ar)
		{
			try
			{
				return socket.EndReceive(ar);
			}
			catch (Exception) when (aborted)
			{ // ignore error
				return 0;
			}
		}

		private static void OnSocketAbortReceive(DspWebConnection cnx, Socket socket)
		{
			// just kill the socket!
			socket.Close();
		}

		private static IAsyncResult OnStreamBeginRead(DspWebConnection cnx, Stream stream, ReadWriteParameters prm, AsyncCallback? callback, object? state)
		{
			return stream.BeginRead(prm.Buffer, prm.Offset, prm.Count, callback, state);
		}

		private static int OnStreamEndRead(DspWebConnection cnx, Stream stream, bool aborted, IAsyncResult ar)
		{
			try
			{
				return stream.EndRead(ar);
			}
			catch (Exception) when (aborted)
			{ // ignore error
				return 0;
			}
		}

		private static void OnStreamAbortRead(DspWebConnection cnx, Stream stream)
		{
			cnx.m_socket!.Close();
		}

		internal void PushBytes(byte[] buffer, int offset, int count)
		{
			if (count <= 0)
			{ // do not push empty slices
				return;
			}

			// Only one pushed-back slice can be pending. It must be fully read before another
			// push.
			if (m_nextBytes != null)
			{
				throw new InvalidOperationException("There are already data pushed back on this HTTP connection ");
			}

			// extract next bytes from the buffer
			var intro = GetPooledBuffer(count);
			Array.Copy(buffer, offset, intro.Bytes, 0, count);

			m_nextBytesOffset = 0;
			m_nextBytesSize = count;
			m_nextBytes = intro;
		}

		private Task<int> WaitForClientActivityAsync(TimeoutTokenSource timeoutSource)
		{
			// Bytes pushed back with PushBytes count as client activity, so the wait completes at
			// once with 1 without touching the socket.
			if (m_nextBytes != null && m_nextBytesSize > 0)
			{ // already have data
				return TaskHelpers.One;
			}

			try
			{
				// Receives with SocketFlags.Peek, so the byte that wakes the connection stays in
				// the socket buffer. The next request's parse reads it again through the client
				// stream. With TLS this only detects activity on the raw socket; the stream still
				// decrypts later.
				return timeoutSource.ExecuteAsync<DspWebConnection, Socket, Slice, int>(
					this,
					m_socket!,
					Slice.CreateUnsafe(m_oneByte, 0, 1),
					s_beginReceiveCallback,
					s_endReceiveCallback,
					s_abortReceiveCallback,
					TaskCreationOptions.None
				);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return Task.FromException<int>(e);
			}
		}

		internal void AssumeWasKeptAlive()
		{
			this.SetState(DspWebConnectionState.KeptAlive);
			// Counts the idle time from the start of the last request.
			this.Metrics.KeepAliveStart = this.Metrics.RequestStart;
			this.KeptAlive = true;
		}

		internal Task WaitForInactiveConnectionToResume()
		{
			var timeouts = this.Server!.KeepAliveTimeoutQueue;

			if (Sioux.IsProfile) Sioux.Profile($"Switch client {this.Id} to inactive state. Will expire in {timeouts.Duration}");
			return WaitForClientActivityAsync(new TimeoutTokenSource(timeouts)).ContinueWith((t) =>
			{
				if (t.IsCanceled)
				{ // whatever...
					m_state = DspWebConnectionState.Aborted;
					if (Sioux.IsDebug) Sioux.Debug("Inactive client " + this.Id + " connection was aborted after " + this.KeptAliveDuration);
					this.Dispose();
					return;
				}

				if (t.IsFaulted)
				{
					m_state = DspWebConnectionState.Failed;
					var ex = t.Exception!.GetFirstConcreteException();
					if (ex is SocketException or ObjectDisposedException)
					{
						if (Sioux.IsDebug) Sioux.Debug("Inactive client " + this.Id + " connection failed after " + this.KeptAliveDuration + " : " + ex.Message);
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning("Inactive client " + this.Id + " connection failed after " + this.KeptAliveDuration + " : " + ex.Message);
					}
					this.Dispose();
					return;
				}

				// A peek that completes with zero bytes means the remote side closed the idle
				// connection, so there is no next request to resume.
				if (t.Result == 0)
				{
					if (Sioux.IsProfile) Sioux.Profile("Remote inactive client " + this.Id + " has disconnected after " + this.KeptAliveDuration);
					m_state = DspWebConnectionState.Aborted;
					this.Dispose();
					return;
				}

				// should we wake up the previously kept-alive socket connection ?
				if (m_state == DspWebConnectionState.KeptAlive)
				{
					if (Sioux.IsProfile) Sioux.Profile("Inactive client " + this.Id + " woke up after " + this.KeptAliveDuration);
					// Recreate context
					try
					{
						_ = ResumeExecutionAsync()
							.Catch((ex) =>
							{
								if (Sioux.IsDebug) Sioux.Debug("Unhandled exception while resuming execution on HTTP request: " + ex.Message);
							});
					}
					catch (Exception x)
					{
						m_state = DspWebConnectionState.Failed;
						this.Dispose();
						if (x.IsFatalError()) throw;
					}
				}
			});
		}

		public Socket? Socket => m_socket;

		internal Stream? ClientStream => m_clientStream;

		public Stream? GetClientStreamUnsafe()
		{
			return m_clientStream;
		}

		/// <summary>Gets whether this socket is connected to the remote endpoint</summary>
		/// <param name="force">If false, the method will only return false if the underlying socket has been closed. If true, we will issue a small packet to the remote host to determine if anything comes back.</param>
		/// <returns>
		///	<p>If <paramref name="force"/> is false returns false only if the underlying socket has been explicitly close. True otherwise.</p>
		///	<p>If <paramref name="force"/> is true, return false if the underlying socket has been closed, or something went wrong while sending the testo packet. True otherwise.</p>
		///	</returns>
		public bool IsStillConnected(bool force)
		{
			if (this.InMemory)
			{ // Memory Stream
				return m_clientStream != null;
			}

			var socket = m_socket;
			if (socket == null || !socket.Connected)
			{ // socket was lost / closed ?
				return false;
			}

			if (!force)
			{
				// Without force, a request that started less than one second ago is assumed
				// connected and no probe is sent.
				if (this.Clock.ElapsedSince(this.Metrics.RequestStart).Ticks < TimeSpan.TicksPerSecond)
				{ // less than 1s elapsed since the client did send a request => it's ok for now...
					return true;
				}
			}

			// Send an invalid empty buffer to the remote host, to see if we receive an exception or not.
			// This is not foolprof but this does provides at least SOME guaranties...
			bool blocking = socket.Blocking;
			try
			{
				// The probe is sent in non-blocking mode. The original mode is restored in the
				// finally whatever the outcome.
				socket.Blocking = false;
				socket.Send(s_emptyBuffer, 0, SocketFlags.None);
				// no exception ... the remote endpoint might still be there... but if it went away, Windows will only send the exception in the next send or receive...
				return true;
			}
			catch (ObjectDisposedException)
			{
				return false;
			}
			catch (SocketException e)
			{
				if (e.NativeErrorCode == 10035)
				{ // this happens when we try to send w/o blocking, which is actually expected aqnd there must still be something in the buffer...
					return true;
				}

				// otherwise, we must be dead...
				return false;
			}
			finally
			{
				socket.Blocking = blocking;
			}
		}

		internal async Task WriteAsync(byte[]? buffer, int offset, int count, bool lastChunk, bool flush, TimeoutTokenSource? timeoutSource = null)
		{
			if (buffer == null && count > 0) throw new ArgumentNullException(nameof(buffer));

			timeoutSource ??= m_sendTimeout ?? TimeoutTokenSource.None;

			var client = m_clientStream;
			var socket = m_socket;

			if (client == null || !client.CanWrite)
			{ // connection was closed/endpoint is no longer writable
				throw new IOException("Client has already disconnected?");
			}

			// Counted before the connection check below, so bytes given to a socket that is no
			// longer connected still appear in the metrics.
			this.Metrics.WriteBytes(count);

			// A socket that is no longer connected makes the call return without writing.
			// In-memory connections have no socket and always write.
			if (socket != null && !socket.Connected)
			{
				return;
			}

			// simple algorithm:
			// - on first write:
			//   * if lastChunk = true OR (count > DefaultBufferSize) : write through
			//   * if lastChunk = false AND count <= DefaultBufferSize: create a buffer and copy bytes
			// - on the next chunk:
			//   * if count = 0 and lastChunk = true and we have something in the buffer: write the whole buffer through
			//   * if count > 0 and lastChunk = false and we don't overflow the buffer: copy to buffer
			//   * else if overflow (or last chunk)
			//     - write through all buffered bytes (if any)
			//     - if( overflow ) copy to empty buffer
			//     - else write through passed bytes

			if (m_buffer == null)
			{ // first write
				// On the first write, a last chunk or anything larger than DefaultBufferSize
				// bypasses buffering. An empty first chunk allocates nothing.
				if ((lastChunk && count > 0) || count > DefaultBufferSize)
				{ // General case: sending a lot of data, or client requested fragmentation
					await this.WriteToStreamAsync(timeoutSource, client, buffer.AsSlice(offset, count)).ConfigureAwait(false);
				}
				else if (count > 0)
				{ // data is likely to fit in a buffer
					// allocate a (pooled?) buffer and store it there
					m_buffer = GetPooledBuffer(DefaultBufferSize);
					Array.Copy(buffer!, offset, m_buffer.Bytes, 0, count);
					m_bufferPos = count;
				}
			}
			else if (count == 0)
			{
				if ((lastChunk | flush) && m_bufferPos > 0)
				{ // user want to close the connection, or flush the buffer: flush the internal buffer and send everything...
					await this.WriteToStreamAsync(timeoutSource, client, m_buffer.Bytes.AsSlice(0, m_bufferPos)).ConfigureAwait(false);
					m_bufferPos = 0;
				}
			}
			else if (m_bufferPos + count < m_buffer.Size)
			{ // data would fit in a buffer
				Array.Copy(buffer!, offset, m_buffer.Bytes, m_bufferPos, count);
				m_bufferPos += count;
				if (lastChunk)
				{ // last chunk
					await this.WriteToStreamAsync(timeoutSource, client, m_buffer.Bytes.AsSlice(0, m_bufferPos)).ConfigureAwait(false);
					m_bufferPos = 0;
				}
			}
			else if (lastChunk)
			{ // overflow
				await this.WriteToStreamAsync(timeoutSource, client, m_buffer.Bytes.AsSlice(0, m_bufferPos)).ConfigureAwait(false);
				m_bufferPos = 0;
				await this.WriteToStreamAsync(timeoutSource, client, buffer.AsSlice(offset, count)).ConfigureAwait(false);
			}
			else
			{
				// Worked example with Size = 4096, m_bufferPos = 1000, count = 10000. First n =
				// 3096 fills the buffer, which is sent whole and leaves 6904. The loop sends one
				// 4096 slice straight from the caller's array and leaves 2808. Those 2808 bytes
				// are copied to the start of the buffer, and m_bufferPos becomes 2808.
				int remaining = count;
				int n = m_buffer.Size - m_bufferPos;

				// copy as much as possible to the buffer
				Array.Copy(buffer!, offset, m_buffer.Bytes, m_bufferPos, n);
				await this.WriteToStreamAsync(timeoutSource, client, m_buffer.GetBuffer()).ConfigureAwait(false);
				remaining -= n;
				int p = offset + n;

				while (remaining > m_buffer.Size)
				{
					n = m_buffer.Size;
					await this.WriteToStreamAsync(timeoutSource, client, buffer.AsSlice(p, n)).ConfigureAwait(false);
					p += n;
					remaining -= n;
				}
				Array.Copy(buffer!, p, m_buffer.Bytes, 0, remaining);
				m_bufferPos = remaining;
			}

			if (lastChunk | flush)
			{ // fush the data
				await client.FlushAsync(timeoutSource.Token).ConfigureAwait(false);

				// Only the last chunk releases the buffer. A plain flush keeps it for further
				// writes.
				if (lastChunk)
				{ // reset the socket
					m_buffer?.Dispose();
					m_buffer = null;
					m_bufferPos = 0;
				}
			}
		}

		private static IAsyncResult OnStreamBeginWrite(DspWebConnection cnx, Stream stream, Slice prm, AsyncCallback? callback, object? state)
		{
			return stream.BeginWrite(prm.Array!, prm.Offset, prm.Count, callback, state);
		}

		public static void OnStreamEndWrite(DspWebConnection cnx, Stream stream, bool aborted, IAsyncResult ar)
		{
			try
			{
				stream.EndWrite(ar);
			}
			catch (Exception) when (aborted)
			{ // ignore error
			}
		}

		public static void OnStreamAbortWrite(DspWebConnection cnx, Stream stream)
		{
			cnx.m_socket!.Close();
		}

		internal Task WriteToStreamAsync(TimeoutTokenSource timeoutSource, Stream clientStream, Slice bytes)
		{
			return timeoutSource.StartNewAsync<DspWebConnection, Stream, Slice>(this, clientStream, bytes, s_beginWriteCallback, s_endWriteCallback, s_abortWriteCallback);
		}

		internal void OnBeginSending()
		{
			// Only one send timeout may exist per response. OnCompleteSending must clear it before
			// the next response can start.
			if (m_sendTimeout != null)
			{
				throw new InvalidOperationException("Already started sending a response on this connection, or did not stop the previous one");
			}
			// use a new timeout for the content (some responses can be quite longs...)

			m_sendTimeout = this.Server == null
				? TimeoutTokenSource.None
				: new TimeoutTokenSource(this.Server.ClientSendTimeoutQueue, this.Cancellation);
		}

		internal async Task OnCompleteSending()
		{
			var timeoutSource = m_sendTimeout;
			if (timeoutSource != null)
			{ // always flush the rest of the data
				try
				{
					if (m_clientStream != null) await WriteAsync(null, 0, 0, lastChunk: true, flush: true, timeoutSource).ConfigureAwait(false);
				}
				finally
				{
					timeoutSource.Dispose();
					// The field is cleared only if it still holds this source, so a source
					// installed meanwhile by OnBeginSending is not dropped.
					Interlocked.CompareExchange(ref m_sendTimeout, null, timeoutSource);
				}
			}
		}

		/// <summary>Return a pooled buffer of at least a specified size</summary>
		internal ByteBuffer GetPooledBuffer(int atLeastBytes)
		{
			// The pool is used only for sizes up to DefaultBufferSize and only when a server
			// exists.
			if (atLeastBytes <= DefaultBufferSize && this.Server != null) return this.Server.BufferPools.TakeBuffer(atLeastBytes);
			return ByteBuffer.Create(BitHelpers.AlignPowerOfTwo(atLeastBytes, 64));
		}

		public X509Certificate2? GetClientCertificate()
		{
			if (this.EndPoint == null || !this.EndPoint.Secure) return null;

			var cert = this.EndPoint.GetClientSslCertificate(m_clientStream);
			if (cert == null) return null;

			// A certificate of another type is wrapped in a new X509Certificate2.
			return cert as X509Certificate2 ?? new X509Certificate2(cert);
		}

		private void CheckCanExecute()
		{
			if (m_state == DspWebConnectionState.Disposed) ThrowHelper.ThrowObjectDisposedException(this, "Web Connection {0} has already been disposed", this.Id);
			// A connection already in the Aborted state passes this check. Any other state after
			// an abort request throws OperationCanceledException.
			if (m_abortRequested && m_state != DspWebConnectionState.Aborted) ThrowHelper.ThrowOperationCanceledException("Web Connection {0} has been aborted", this.Id);
		}

		private void CheckCanContinue()
		{
			CheckCanExecute();
			this.Cancellation.ThrowIfCancellationRequested();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The Disposed state is the only guard against running twice. Every other state,
			// including Aborted and Failed, still releases the resources.
			if (m_state == DspWebConnectionState.Disposed) return; // already disposed

			var stream = m_clientStream;
			var socket = m_socket;
			// The fields are cleared before closing, so code reading m_socket or m_clientStream
			// from here on sees null instead of a closing handle.
			m_socket = null;
			m_clientStream = null;

			try
			{
				// From the finalizer only the fields below are reset. The socket, stream, buffers
				// and items are not touched.
				if (disposing)
				{ // dispose all managed handles
					#region IDisposable Members...

					ClearAttachedItems();
					Volatile.Write(ref m_attachedItems, null);

					if (this.EndPoint != null && (socket != null || stream != null))
					{
						// Passes whether the connection ended as Failed or Aborted. This is why
						// Abort sets Aborted before calling Dispose.
						this.EndPoint.CloseConnectionStream(socket!, stream, m_state is DspWebConnectionState.Failed or DspWebConnectionState.Aborted);
					}

					m_buffer?.Dispose();
					m_nextBytes?.Dispose();

					this.Server?.RemoveClient(this);

					#endregion
				}
			}
			finally
			{ // dispose all native handles
				#region Fields...

				m_state = DspWebConnectionState.Disposed;
				this.KeptAlive = false;

				this.EndPoint = null;

				m_buffer = null;
				m_bufferPos = 0;

				this.Context = null;
				this.Server = null;

				#endregion
			}
		}

		public override string ToString() { return this.Id + "[" + this.State.ToString() + "]"; }

		#endregion

		#region Read/Write Helpers...

		/// <summary>Attempts to read bytes from the client's input stream</summary>
		internal ValueTask<int> ReadFromStreamAsync(TimeoutTokenSource timeoutSource, Stream clientStream, byte[] buffer, int offset, int count)
		{
			Contract.NotNull(buffer);
			Contract.Positive(offset);
			Contract.Positive(count);

			if (timeoutSource.IsCancellationRequested)
			{
				return new ValueTask<int>(Task.FromCanceled<int>(timeoutSource.Token));
			}

			// A zero count returns 0 without starting a read on the stream.
			if (count == 0)
			{
				return new ValueTask<int>(0);
			}

			// Pushed-back bytes are always served before the stream is read again.
			if (m_nextBytes != null && m_nextBytesSize > 0)
			{
				return new ValueTask<int>(ReadFromNextBytes(buffer, offset, count));
			}

			return new ValueTask<int>(timeoutSource.StartNewAsync<DspWebConnection, Stream, ReadWriteParameters, int>(this, clientStream, new ReadWriteParameters(buffer, offset, count), s_beginReadCallback, s_endReadCallback, s_abortReadCallback));
		}

		private int ReadFromNextBytes(byte[] buffer, int offset, int count)
		{
			var nextBytes = m_nextBytes;
			if (nextBytes == null) return 0;

			// add some data that we saw on the socket (when sniffing...)
			int countRead = Math.Min(m_nextBytesSize, count);
			Array.Copy(nextBytes.Bytes, m_nextBytesOffset, buffer, offset, countRead);

			m_nextBytesOffset += countRead;
			m_nextBytesSize -= countRead;

			if (m_nextBytesSize <= 0)
			{ // that was the last pending buffered byte...
				Interlocked.Exchange(ref m_nextBytes, null);
				nextBytes.Dispose();
				m_nextBytesOffset = 0;
				m_nextBytesSize = 0;
			}

			return countRead;
		}

		#endregion

		#region Metrics

		/// <summary>
		/// Timestamps of one request's stages plus byte counters. The Ticks and Duration properties
		/// of the connection are derived from it.
		/// </summary>
		internal struct MetricsData
		{
			public Timestamp Created;         // Time the connexion was created
			public Timestamp RequestStart;    // Time the (first) request on this connection was initiated
			public Timestamp ProcessStart;    // Time the response was first processed
			public Timestamp ExecutionStart;  // Time the response started executing
			public Timestamp Completed;       // Time the response completed executing
			public Timestamp KeepAliveStart;  // Time the request was asleep

			public long SentBytesLast;        // Bytes sent on last request
			public long RecvBytesLast;        // Bytes received on last request
			public long SentBytesTotal;       // Total bytes sent on this connection
			public long RecvBytesTotal;       // Total bytes received on this connection

			internal void Initialize(Timestamp created)
			{
				this.Created = created;
				this.RequestStart = created;
			}

			public void StartProcessing(Timestamp ts)
			{
				this.ProcessStart = ts;
				// The per-request byte counters are reset for each request. The totals keep
				// growing over the connection's lifetime.
				this.SentBytesLast = 0;
				this.RecvBytesLast = 0;
			}

			public void StartExecuting(Timestamp ts)
			{
				this.ExecutionStart = ts;
				// Clearing Completed makes TicksExecution measure up to the current clock while
				// the request runs.
				this.Completed = Timestamp.Zero;
			}

			public void Done(Timestamp ts)
			{
				this.Completed = ts;
			}

			internal void ReadBytes(long bytes)
			{
				this.RecvBytesLast += bytes;
				this.RecvBytesTotal += bytes;
			}

			internal void WriteBytes(long bytes)
			{
				this.SentBytesLast += bytes;
				this.SentBytesTotal += bytes;
			}

			public void ResumeFromKeepAlive(Timestamp ts)
			{
				this.RequestStart = ts;
				// Clearing KeepAliveStart makes KeptAliveDuration return zero while a request is
				// being served.
				this.KeepAliveStart = Timestamp.Zero;
			}

			internal void EnterKeepAlive(Timestamp ts)
			{
				this.KeepAliveStart = ts;
			}
		}
		#endregion
	}

}
