/*
 * Wraps one TCP socket to a remote host, optionally secured with TLS through SslStream, and offers
 * timed connect, send, receive and disconnect operations on it. A connection is built from a
 * scheme plus a Uri, host name or IP address, and the scheme string alone decides whether TLS is
 * used. InternalConnectAsync opens the socket, optionally runs a caller hook, performs the TLS
 * handshake, and only then publishes the socket and stream in m_socket and m_stream with state
 * Connected. Sending, receiving and flushing require that Connected state; the timed operations go
 * through a TimeoutTokenSource with cached begin, end and abort callbacks, and the byte counters
 * are updated atomically. DisconnectAsync, Disconnect and Dispose detach the socket and stream
 * before closing them, and the disconnect methods end in Disconnected.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web;

namespace Renvolia.Web.Client
{
	/// <summary>Low-level web client. Holds a socket to an HTTP server, and is able to initiate requests and receive responses.</summary>
	[DebuggerDisplay("Host={m_uri.Host}, Port={m_uri.Port}, SSL={m_sslEnabled}, State={m_state}")]
	public class DspClientConnection : IDisposable
	{

		/// <summary>
		/// Lifecycle of the connection. Only Connected allows sending, receiving and flushing.
		/// HandshakeFailed is set when the hook given to ConnectAsync declines to continue.
		/// </summary>
		internal enum ConnectionState
		{
			Disconnected,
			Disconnecting,
			Connecting,
			Handshaking,
			HandshakeFailed,
			Connected,
			Failed,
		}

		/// <summary>
		/// Every log call below is guarded by the matching Is* flag, so message strings are only
		/// concatenated when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "DspClientConnection");

		/// <summary>
		/// Idle time used once keep-alive is enabled; keep-alive itself stays off until
		/// SetTcpKeepAlive is called with a positive value.
		/// </summary>
		public static readonly TimeSpan DefaultKeepAliveTime = TimeSpan.FromMinutes(30);
		/// <summary>
		/// Interval between keep-alive probes, passed together with the idle time to
		/// SocketHelpers.SetKeepAliveValues.
		/// </summary>
		public static readonly TimeSpan DefaultKeepAliveInterval = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Volatile because the connect and handshake abort callbacks write Failed from the thread
		/// that cancels the operation, while other threads read it through Connected and the send
		/// and receive checks.
		/// </summary>
		private volatile ConnectionState m_state;

		private Uri m_uri;
		private bool m_sslEnabled;
		private X509Certificate m_sslClientCertificate;
		private X509Certificate m_sslServerCertificate;
		private Socket m_socket;
		private Stream m_stream;
		/// <summary>
		/// host:port label used in log messages and ToString, computed once in Initialize.
		/// </summary>
		private string m_id;
		private bool m_enableKeepAlive = false;
		private TimeSpan m_keepAliveTimout = DefaultKeepAliveTime;

		/// <summary>
		/// Protocols offered to BeginAuthenticateAsClient. Every constructor overwrites this
		/// default with its sslProtocols argument, which itself defaults to SslProtocols.None.
		/// </summary>
		public System.Security.Authentication.SslProtocols SupportedSslProtocols { get; set; } = SslProtocols.Tls12;

		/// <summary>
		/// Running totals changed with Interlocked from completion callbacks; read them through
		/// TotalBytesSent and TotalBytesReceived.
		/// </summary>
		private long m_bytesSent;
		private long m_bytesReceived;

		#region Life cycle...

		private void Initialize(Uri uri, bool ssl, SslProtocols sslProtocols)
		{
			m_uri = uri;
			m_sslEnabled = ssl;
			this.SupportedSslProtocols = sslProtocols;
			m_id = m_uri.GetComponents(UriComponents.HostAndPort, UriFormat.Unescaped);
		}

		private static Uri MakeUri(string scheme, string hostName, int port)
		{
			return new Uri(String.Format(CultureInfo.InvariantCulture, "{0}://{1}:{2}", scheme, hostName, port), UriKind.Absolute);
		}

		private static Uri MakeUri(string scheme, IPAddress host, int port)
		{
			if (host.AddressFamily == AddressFamily.InterNetworkV6)
			{
				return new Uri(String.Format(CultureInfo.InvariantCulture, "{0}://[{1}]:{2}", scheme, host, port), UriKind.Absolute);
			}
			else
			{
				return new Uri(String.Format(CultureInfo.InvariantCulture, "{0}://{1}:{2}", scheme, host, port), UriKind.Absolute);
			}
		}

		/// <summary>
		/// Only the scheme argument decides TLS; the Uri's own scheme is not consulted, and a null
		/// scheme gives a plain connection.
		/// </summary>
		public DspClientConnection(string scheme, Uri uri, SslProtocols sslProtocols = SslProtocols.None)
		{
			Contract.NotNull(uri, nameof(uri));

			bool ssl = IsSecureScheme(scheme);
			Initialize(uri, ssl, sslProtocols);
		}

		public DspClientConnection(string scheme, string hostName, int port, SslProtocols sslProtocols = SslProtocols.None)
		{
			Contract.NotNull(scheme, nameof(scheme));
			Contract.NotNull(hostName, nameof(hostName));
			Contract.Positive(port, nameof(port));

			var uri = MakeUri(scheme, hostName, port);
			bool ssl = IsSecureScheme(scheme);
			Initialize(uri, ssl, sslProtocols);
		}

		public DspClientConnection(string scheme, IPAddress address, int port, SslProtocols sslProtocols = SslProtocols.None)
		{
			Contract.NotNull(scheme, nameof(scheme));
			Contract.NotNull(address, nameof(address));
			Contract.Positive(port, nameof(port));

			var uri = MakeUri(scheme, address, port);

			bool ssl = IsSecureScheme(scheme);
			Initialize(uri, ssl, sslProtocols);
		}

		/// <summary>
		/// Exact, case-sensitive match, so "HTTPS" counts as insecure; a null scheme falls through
		/// to false.
		/// </summary>
		public static bool IsSecureScheme(string scheme)
		{
			switch (scheme)
			{
				case "https": return true;
				case "ldaps": return true;
				case "ipps": return true;
				case "ftps": return true;
				case "tcps": return true; //note: ADO.NET encode les connection strings comme uris, y comprit avec le scheme (!)
			}
			return false;
		}

		/// <summary>
		/// Finalizer path: passing false skips any socket I/O and only drops references.
		/// </summary>
		~DspClientConnection()
		{
			Dispose(false);
		}

		#endregion

		#region Public Properties...

		public Uri Uri
		{
			get { return m_uri; }
			// Refused in every state other than Disconnected or Failed, including HandshakeFailed.
			set
			{
				Contract.NotNull(value, nameof(value));
				if (m_state != ConnectionState.Disconnected && m_state != ConnectionState.Failed)
				{
					throw new InvalidOperationException("Cannot change the Uri while the connection is connected to the remote target.");
				}
				m_uri = value;
			}
		}

		public string Host
		{
			get { return m_uri.Host; }
		}

		public int Port
		{
			get { return m_uri.Port; }
		}

		public string HostAndPort
		{
			get { return m_uri.GetComponents(UriComponents.HostAndPort, UriFormat.SafeUnescaped); }
		}

		public bool Ssl
		{
			get
			{
				return m_sslEnabled;
			}
		}

		/// <summary>
		/// Reflects the recorded state, not a live probe of the socket; CheckIfStillConnected does
		/// the probe.
		/// </summary>
		public bool Connected
		{
			get { return m_state == ConnectionState.Connected; }
		}

		public bool KeepAlive
		{
			get { return m_enableKeepAlive; }
		}

		public TimeSpan TcpKeepAliveTimout
		{
			get { return m_keepAliveTimout; }
		}

		/// <summary>
		/// Zero or negative turns keep-alive off and records zero; a positive value turns it on.
		/// The change is applied at once to the current socket if there is one, and the stored
		/// values are applied again to each new socket in InternalConnectAsync.
		/// </summary>
		public void SetTcpKeepAlive(TimeSpan timeout)
		{
			if (timeout <= TimeSpan.Zero)
			{
				m_enableKeepAlive = false;
				m_keepAliveTimout = TimeSpan.Zero;
				// reset the TCP Keep-Alive
				var socket = m_socket;
				if (socket != null)
				{
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
				}
			}
			else
			{
				m_enableKeepAlive = true;
				m_keepAliveTimout = timeout;
				var socket = m_socket;
				if (socket != null)
				{
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
					SocketHelpers.SetKeepAliveValues(socket, true, timeout, DefaultKeepAliveInterval);
				}
			}
		}

		public Socket Socket { get { return m_socket; } }

		/// <summary>
		/// Raw NetworkStream while the pre-handshake hook runs, SslStream after a TLS handshake,
		/// null when not connected.
		/// </summary>
		public Stream Stream { get { return m_stream; } }

		/// <summary>
		/// Read lazily from the SslStream and cached; disconnecting and disposing clear the cache
		/// so the next connection reports its own certificate. Null on plain connections or when
		/// not connected.
		/// </summary>
		public X509Certificate RemoteServerCertificate
		{
			get
			{
				if (!this.Ssl) return null;
				if (m_sslServerCertificate == null)
				{
					if (!this.Connected) return null;
					var ssl = m_stream as SslStream;
					if (ssl == null) return null;
					m_sslServerCertificate = ssl.RemoteCertificate;
				}
				return m_sslServerCertificate;
			}
		}

		public X509Certificate LocalClientCertificate
		{
			get
			{
				return m_sslClientCertificate;
			}
		}

		/// <summary>
		/// Takes effect at the next handshake, where the certificate is put into the collection
		/// passed to the server. An X509Certificate2 without a private key is rejected, other
		/// X509Certificate instances are not checked, and null clears the setting.
		/// </summary>
		public void SetClientCertificate(X509Certificate localCertificate)
		{
			if (!this.Ssl) throw new InvalidOperationException("Can only specify a Client certificate on secure connections");
			if (localCertificate != null)
			{
				var x509 = localCertificate as X509Certificate2;
				if (x509 != null && !x509.HasPrivateKey)
				{
					throw new InvalidOperationException("The specified local X.509 certificate does not have a private key.");
				}
			}
			m_sslClientCertificate = localCertificate;
		}

		public long TotalBytesReceived
		{
			get
			{
				return System.Threading.Interlocked.Read(ref m_bytesReceived);
			}
		}

		public long TotalBytesSent
		{
			get
			{
				return System.Threading.Interlocked.Read(ref m_bytesSent);
			}
		}

		/// <summary>
		/// The counters are reset one after the other, so a concurrent reader may see one reset and
		/// the other not yet.
		/// </summary>
		public void ResetCounters()
		{
			System.Threading.Interlocked.Exchange(ref m_bytesReceived, 0);
			System.Threading.Interlocked.Exchange(ref m_bytesSent, 0);
		}

		#endregion

		internal ConnectionState State
		{
			get => m_state;
			private set => m_state = value;
		}

		/// <summary>
		/// Creates a timeout source linked to ct for this call only and disposes it when connecting
		/// ends; the overloads taking a TimeoutTokenSource leave its lifetime to the caller.
		/// </summary>
		public async Task ConnectAsync(TimeSpan timeout, CancellationToken ct = default)
		{
			using (var cts = new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), ct))
			{
				await InternalConnectAsync(null, null, cts).ConfigureAwait(false);
			}
		}

		public Task ConnectAsync(TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			return InternalConnectAsync(null, null, timeoutSource);
		}

		/// <summary>
		/// The hook runs after the TCP connect and before TLS, and only for secure schemes;
		/// returning false abandons the connection with state HandshakeFailed and no exception.
		/// </summary>
		public Task ConnectAsync(Func<DspClientConnection, TimeoutTokenSource, Task<bool>> onBeforeSslHandshake, TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(onBeforeSslHandshake, nameof(onBeforeSslHandshake));
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			return InternalConnectAsync(null, onBeforeSslHandshake, timeoutSource);
		}

		/// <summary>
		/// Delegates are cached in static fields so each operation does not allocate a new one from
		/// the method group; each begin, end and abort triple is handed to
		/// timeoutSource.StartNewAsync.
		/// </summary>
		static readonly Func<DspClientConnection, Socket, EndPoint, AsyncCallback, object, IAsyncResult> s_beginConnectCallback = OnSocketBeginConnect;
		static readonly Action<DspClientConnection, Socket, bool, IAsyncResult> s_endConnectCallback = OnSocketEndConnect;
		static readonly Action<DspClientConnection, Socket> s_abortConnectCallback = OnSocketAbortConnect;

		static IAsyncResult OnSocketBeginConnect(DspClientConnection client, Socket socket, EndPoint prm, AsyncCallback cb, object state)
		{
			// by host and port: Mono connects an IPv4 socket to no DnsEndPoint
			return prm is DnsEndPoint dns ? socket.BeginConnect(dns.Host, dns.Port, cb, state) : socket.BeginConnect(prm, cb, state);
		}

		/// <summary>
		/// A SocketException seen after an abort becomes a TimeoutException, since the abort closed
		/// the socket; otherwise the original exception propagates.
		/// </summary>
		static void OnSocketEndConnect(DspClientConnection client, Socket socket, bool aborted, IAsyncResult ar)
		{
			try
			{
				socket.EndConnect(ar);
			}
			catch (SocketException)
			{
				if (aborted)
				{
					throw new TimeoutException("Connection attempt has been aborted");
				}
				throw;
			}
		}

		/// <summary>
		/// Setting Failed before closing means the state already shows the abort when EndConnect
		/// throws.
		/// </summary>
		static void OnSocketAbortConnect(DspClientConnection client, Socket socket)
		{
			client.State = ConnectionState.Failed;
			socket.Close();
		}

		static readonly Func<DspClientConnection, SslStream, X509CertificateCollection, AsyncCallback, object, IAsyncResult> s_beginAuthenticateAsClientCallback = OnBeginAuthenticateAsClient;
		static readonly Action<DspClientConnection, SslStream, bool, IAsyncResult> s_endAuthenticateAsClientCallback = OnEndAuthenticateAsClient;
		static readonly Action<DspClientConnection, SslStream> s_abortAuthenticateAsClientCallback = OnAbortAuthenticateAsClient;

		static IAsyncResult OnBeginAuthenticateAsClient(DspClientConnection client, SslStream stream, X509CertificateCollection certColl, AsyncCallback cb, object state)
		{
			// The host name is the target name of the handshake, so default validation checks the
			// server certificate against it.
			return stream.BeginAuthenticateAsClient(client.Host, certColl, client.SupportedSslProtocols, /*checkCertificateRevocation:*/ false, cb, state);
		}

		/// <summary>
		/// Unlike connect, read and write, failures here are not turned into TimeoutException; they
		/// reach the catch block in InternalConnectAsync.
		/// </summary>
		static void OnEndAuthenticateAsClient(DspClientConnection client, SslStream stream, bool aborted, IAsyncResult ar)
		{
			stream.EndAuthenticateAsClient(ar);
		}

		/// <summary>
		/// Disposing the SslStream leaves the socket open, because the SslStream keeps its inner
		/// stream open and the NetworkStream does not own the socket, so the socket must be closed
		/// separately.
		/// </summary>
		static void OnAbortAuthenticateAsClient(DspClientConnection client, SslStream stream)
		{
			client.State = ConnectionState.Failed;
			stream.Dispose();
			var socket = client.m_socket;
			if (socket != null)
			{ // The Disconnect() method will attempt an (infinite) blocking wait
				socket.Close();
			}
		}

		/// <summary>
		/// When null, a server certificate is accepted only if it has no policy errors.
		/// </summary>
		public RemoteCertificateValidationCallback OnRemoteCertificateValidation { get; set; }

		/// <summary>
		/// When null, the Selection function in InternalConnectAsync picks the client certificate.
		/// </summary>
		public LocalCertificateSelectionCallback OnLocalCertificateSelection { get; set; }

		/// <summary>
		/// Order of steps: reuse or reset an existing connection, TCP connect, optional hook, TLS
		/// handshake, then publish the socket and stream. query only tags the DspWebException
		/// thrown on a TLS transport failure.
		/// </summary>
		internal async Task InternalConnectAsync(DspQuery query, Func<DspClientConnection, TimeoutTokenSource, Task<bool>> onBeforeSslHandshake, TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			// A recorded Connected state whose socket has dropped is torn down first, then a fresh
			// connection is made.
			if (m_state == ConnectionState.Connected)
			{
				if (m_socket.Connected)
				{
					if (Sioux.IsProfile) Sioux.Profile("DSP Client already connected to " + m_id);
					return;
				}
				// le socket a été déconnecté et pas nous, alors il faut le mettre à jour
				await this.DisconnectAsync(timeoutSource.Token).ConfigureAwait(false);
				if (Sioux.IsProfile) Sioux.Profile("DSP Client reconnecting to " + m_id + " ...");
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile("DSP Client connecting to " + m_id + " ...");
			}

			this.State = ConnectionState.Connecting;

			// Cleared so Send and Receive cannot reach a stale socket while the new one is being
			// opened.
			m_socket = null;
			m_stream = null;
			Socket clientSocket = null;
			try
			{
				clientSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
				if (m_enableKeepAlive)
				{
					clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
					SocketHelpers.SetKeepAliveValues(clientSocket, true, m_keepAliveTimout, DefaultKeepAliveInterval);
				}
				// Disables Nagle's algorithm so small request writes are sent at once instead of
				// being held back.
				clientSocket.NoDelay = true;
				// DnsEndPoint defers name resolution to the connect itself; if the timeout fires,
				// the abort callback closes the socket and the wait ends in TimeoutException.
				await timeoutSource.StartNewAsync<DspClientConnection, Socket, EndPoint>(
					this,
					clientSocket,
					new DnsEndPoint(this.Host, this.Port),
					s_beginConnectCallback,
					s_endConnectCallback,
					s_abortConnectCallback,
					TaskCreationOptions.None
				).ConfigureAwait(false);
				if (Sioux.IsDebug) Sioux.Debug("DSP Client connected to " + m_id);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("DSP Client failed to connect to " + m_id + " : [" + x.GetType().Name + "] " + x.Message);
				// Null-conditional because the Socket constructor itself may be what threw.
				clientSocket?.Close();
				throw;
			}
			finally
			{
				// Runs on success and failure; a failed connect that did not already set Failed is
				// marked Failed here.
				if (m_state == ConnectionState.Connecting) this.State = ConnectionState.Failed;
			}

			this.State = ConnectionState.Handshaking;

			// ownsSocket is false, so disposing this stream or an SslStream over it leaves the
			// socket open; each failure path closes the socket explicitly.
			Stream clientStream = new NetworkStream(clientSocket, FileAccess.ReadWrite, false);
			if (m_sslEnabled)
			{

				// SendAsync and ReceiveAsync require Connected and use m_stream, so both are
				// published before the hook runs to let it talk to the server in clear text.
				if (onBeforeSslHandshake != null)
				{
					// marquer comme connecté en attendant de faire le reste
					m_state = ConnectionState.Connected;
					m_socket = clientSocket;
					m_stream = clientStream;

					if (!(await onBeforeSslHandshake(this, timeoutSource).ConfigureAwait(false)))
					{
						if (Sioux.IsProfile) Sioux.Profile("Custom handshake aborted while connecting to " + this.HostAndPort);

						// une handshake doit supporter de pouvoir être abandonné
						this.State = ConnectionState.HandshakeFailed;
						// Fields are cleared and the socket closed with zero linger, and the
						// method returns normally; callers learn of the refusal only through
						// State.
						m_socket = null;
						m_stream = null;
						if (clientSocket.Connected) clientSocket.Close(0);
						return;
					}
					if (Sioux.IsProfile) Sioux.Profile("Custom handshake completed while connecting to " + this.HostAndPort);

				}

				bool Validation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
				{
					// A callback result wins; without one, any policy error rejects the
					// certificate.
					return this.OnRemoteCertificateValidation?.Invoke(sender as SslStream, certificate, chain, errors) ?? (errors == SslPolicyErrors.None);
				}

				// Example: with local certificates A issued by X and B issued by Y and acceptable
				// issuers {Y}, B is chosen; with no listed issuers or no exact issuer string
				// match, A; with an empty collection, null.
				X509Certificate Selection(object sender, string host, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
				{
					if (this.OnLocalCertificateSelection != null)
					{
						return this.OnLocalCertificateSelection(sender as SslStream, host, localCertificates, remoteCertificate, acceptableIssuers);
					}

					//note: code pompé de la doc (est-ce que vraiment utile?)
					if ((localCertificates == null) || (localCertificates.Count == 0))
					{
						return null;
					}
					if (acceptableIssuers != null && acceptableIssuers.Length != 0)
					{
						// Use the first certificate that is from an acceptable issuer.
						foreach (X509Certificate certificate in localCertificates)
						{
							string issuer = certificate.Issuer;
							if (Array.IndexOf(acceptableIssuers, issuer) != -1)
								return certificate;
						}
					}
					return localCertificates[0];
				}

				var sslStream = new SslStream(
					clientStream,
					// leave the stream open after the SSL stuff is closed
					true,
					// validate the server certificate
					Validation,
					// don't touch this!
					Selection,
					EncryptionPolicy.RequireEncryption
				);
				try
				{
					// Empty when no client certificate was set.
					var certColl = new X509CertificateCollection();
					if (m_sslClientCertificate != null) certColl.Add(m_sslClientCertificate);

					await timeoutSource.StartNewAsync<DspClientConnection, SslStream, X509CertificateCollection>(
						this,
						sslStream,
						certColl,
						s_beginAuthenticateAsClientCallback,
						s_endAuthenticateAsClientCallback,
						s_abortAuthenticateAsClientCallback,
						TaskCreationOptions.None
					).ConfigureAwait(false);
					// From here on every read and write goes through TLS.
					clientStream = sslStream;
				}
				catch (Exception x)
				{
					// State is set and the socket closed with zero linger before the exception is
					// classified.
					m_state = ConnectionState.Failed;
					if (clientSocket.Connected) clientSocket.Close(0);

					if (x.IsFatalError())
					{ // let's get the hell out of here!
						throw;
					}
					// Transport failures during negotiation are wrapped as DspWebException with
					// SecureChannelFailure, keeping the original as inner exception.
					if (x is IOException)
					{ // ouch, something when wrong while trying to negociate an SSL connection!
						if (Sioux.IsWarning) Sioux.Warning("DSP Client failed while trying to establish an SSL connection with " + this.m_id + ": " + x.Message);
						throw new DspWebException(query, WebExceptionStatus.SecureChannelFailure, x.Message, x);
					}
					// Other non-fatal exceptions are rethrown unchanged; the full exception is
					// logged only for likely bugs or authentication errors whose message mentions
					// SSPI.
					if (x.IsLikelyBug() || x is System.Security.Authentication.AuthenticationException && x.Message.IndexOf("SSPI", StringComparison.OrdinalIgnoreCase) > 0)
					{ // there is a problem in the logic, so we must log all the details of the exception to see what it came from
						if (Sioux.IsWarning) Sioux.Warning("Failed to establish SSL connection with " + this.m_id, x);
					}
					else
					{ // something else!? don't piss me off...
						if (Sioux.IsWarning) Sioux.Warning("Failed to establish SSL connection with " + this.m_id + ": " + x.Message);
					}
					throw;
				}
			}

			// Reached only after the TCP connect and, for secure schemes, the handshake succeeded.
			m_state = ConnectionState.Connected;
			m_socket = clientSocket;
			m_stream = clientStream;
		}


		/// <summary>
		/// Does nothing when neither a socket nor a stream is attached, leaving the state as it is.
		/// Otherwise the fields are detached first so no concurrent call reaches them, non-fatal
		/// close errors are logged and swallowed, and the state always ends in Disconnected.
		/// </summary>
		public async Task DisconnectAsync(CancellationToken ct = default)
		{
			var socket = m_socket;
			var stream = m_stream;
			if (socket == null && stream == null)
			{
				return;
			}

			this.State = ConnectionState.Disconnecting;

			m_socket = null;
			m_stream = null;
			m_sslServerCertificate = null;
			try
			{
				if (stream != null) stream.Dispose();
				if (socket != null && socket.Connected)
				{
					// we have to do this in a threadpool thread because it's a blocking method call !
					await ShutdownSocket(socket, ct).ConfigureAwait(false);
				}
				else if (socket != null) socket.Close(0);
			}
			catch (Exception x)
			{
				// log and throw away
				if (x.IsFatalError()) throw;
				if (Sioux.IsWarning) Sioux.Warning("Failed to disconnect properly from " + m_id + ": " + x.Message);
			}
			finally
			{
				m_sslServerCertificate = null;
				this.State = ConnectionState.Disconnected;
			}
		}

		/// <summary>
		/// Shutdown then Close(0) run on a pool thread; ct only stops the work if it is cancelled
		/// before the task starts.
		/// </summary>
		private static Task ShutdownSocket(Socket socket, CancellationToken ct)
		{
			return Task.Run(
				() =>
				{
					socket.Shutdown(SocketShutdown.Both);
					socket.Close(0);
				},
				ct
			);
		}

		/// <summary>
		/// Synchronous variant. The timeout becomes a linger time in whole seconds rounded up: 1.2
		/// s gives 2, 500 ms gives 1, and zero closes at once.
		/// </summary>
		public void Disconnect(TimeSpan timeout)
		{
			var socket = m_socket;
			var stream = m_stream;
			if (socket == null && stream == null)
			{
				return;
			}

			this.State = ConnectionState.Disconnecting;

			m_socket = null;
			m_stream = null;
			try
			{
				if (stream != null) stream.Dispose();
				if (socket != null && socket.Connected)
				{
					socket.Shutdown(SocketShutdown.Both);
					if (timeout == TimeSpan.Zero)
						socket.Close(0);
					else
						socket.Close((int)Math.Ceiling(timeout.TotalSeconds));
				}
				else if (socket != null) socket.Close(0);
			}
			catch (Exception x)
			{
				// log and throw away
				if (x.IsFatalError()) throw;
				if (Sioux.IsWarning) Sioux.Warning("Failed to disconnect properly from " + m_id + ": " + x.Message);
			}
			finally
			{
				m_sslServerCertificate = null;
				this.State = ConnectionState.Disconnected;
			}
		}

		#region Reading...

		static readonly Func<DspClientConnection, Stream, ReadWriteParameters, AsyncCallback, object, IAsyncResult> s_beginReadCallback = OnStreamBeginRead;
		static readonly Func<DspClientConnection, Stream, bool, IAsyncResult, int> s_endReadCallback = OnStreamEndRead;
		static readonly Action<DspClientConnection, Stream> s_abortReadCallback = OnStreamAbortRead;

		static IAsyncResult OnStreamBeginRead(DspClientConnection context, System.IO.Stream source, ReadWriteParameters prm, AsyncCallback cb, object state)
		{
			return source.BeginRead(prm.Buffer, prm.Offset, prm.Count, cb, state);
		}

		/// <summary>
		/// Counts bytes as each read completes; zero means end of stream. After an abort any
		/// non-fatal failure becomes a TimeoutException with the original as inner exception.
		/// </summary>
		static int OnStreamEndRead(DspClientConnection context, System.IO.Stream source, bool aborted, IAsyncResult ar)
		{
			try

			{
				int read = source.EndRead(ar);
				System.Threading.Interlocked.Add(ref context.m_bytesReceived, read);
				return read;
			}
			catch (Exception ioe) when (!ioe.IsFatalError())
			{
				if (!aborted) throw;
				throw new TimeoutException("Read timeout", ioe);
			}
		}

		/// <summary>
		/// Sets no state, unlike the connect and handshake aborts, so the connection still reads as
		/// Connected after a read timeout.
		/// </summary>
		static void OnStreamAbortRead(DspClientConnection context, System.IO.Stream source)
		{
			if (Sioux.IsProfile) Sioux.Profile("Receive timeout for " + context.m_id + ". Aborting request!");

			//HACKHACK: Stream.Close()/Dispose() est blocking s'il y a déjà une operation asynchrone en cours, il faut donc fermer le socket directement pour interrompre/annuler le read!
			var socket = context.m_socket;
			if (socket != null) socket.Close();
			source.Dispose();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static Exception FailCannotReadWhileDisconnected()
		{
			return new InvalidOperationException("Cannot read because client is not connected.");
		}

		/// <summary>
		/// One read: may return fewer than count bytes, and zero at end of stream.
		/// </summary>
		public Task<int> ReceiveAsync(byte[] buffer, int offset, int count, TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(buffer, nameof(buffer));
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			if (m_state != ConnectionState.Connected) throw FailCannotReadWhileDisconnected();

			return timeoutSource.StartNewAsync(this, m_stream, new ReadWriteParameters(buffer, offset, count), s_beginReadCallback, s_endReadCallback, s_abortReadCallback, TaskCreationOptions.None);
		}

		/// <summary>
		/// Loops until count bytes arrive or the stream ends, reusing the same timeout source for
		/// each read. Example: count 10 with reads of 4 and 6 returns 10; reads of 4 then 0 return
		/// 4.
		/// </summary>
		public async Task<int> ReceiveDataAsync(byte[] buffer, int offset, int count, TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(buffer, nameof(buffer));
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			int read = 0;
			while (count > 0)
			{
				int n = await ReceiveAsync(buffer, offset, count, timeoutSource).ConfigureAwait(false);
				if (n == 0) break;
				count -= n;
				offset += n;
				read += n;
			}
			return read;
		}
		#endregion

		#region Writing...


		static readonly Func<DspClientConnection, Stream, ReadWriteParameters, AsyncCallback, object, IAsyncResult> s_beginWriteCallback = OnStreamBeginWrite;
		static readonly Action<DspClientConnection, Stream, bool, IAsyncResult> s_endWriteCallback = OnStreamEndWrite;
		static readonly Action<DspClientConnection, Stream> s_abortWriteCallback = OnStreamAbortWrite;

		/// <summary>
		/// Bytes are counted when the write starts, so TotalBytesSent includes a write that later
		/// fails or times out.
		/// </summary>
		static IAsyncResult OnStreamBeginWrite(DspClientConnection cnx, System.IO.Stream instance, ReadWriteParameters arguments, AsyncCallback cb, object state)
		{
			System.Threading.Interlocked.Add(ref cnx.m_bytesSent, arguments.Count);
			return instance.BeginWrite(arguments.Buffer, arguments.Offset, arguments.Count, cb, state);
		}

		/// <summary>
		/// Only IOException is converted; other exception types propagate as they are, even after
		/// an abort.
		/// </summary>
		static void OnStreamEndWrite(DspClientConnection cnx, System.IO.Stream instance, bool aborted, IAsyncResult ar)
		{
			try
			{
				instance.EndWrite(ar);
			}
			catch (System.IO.IOException)
			{
				if (aborted)
				{
					throw new TimeoutException("Send timeout");
				}
				throw;
			}
		}

		static void OnStreamAbortWrite(DspClientConnection cnx, System.IO.Stream instance)
		{
			if (Sioux.IsProfile) Sioux.Profile("Send timeout for " + cnx.m_id + ". Aborting request!");

			//HACKHACK: Stream.Close()/Dispose() est blocking s'il y a déjà une operation asynchrone en cours, il faut donc fermer le socket directement pour interrompre/annuler le write!
			var socket = cnx.m_socket;
			if (socket != null) socket.Close();
			instance.Dispose();
		}

		public async Task SendAsync(byte[] buffer, int offset, int count, TimeSpan timeout, CancellationToken ct = default)
		{
			using (var cts = new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), ct))
			{
				await SendAsync(buffer, offset, count, cts).ConfigureAwait(false);
			}
		}

		public async Task SendAsync(Slice data, TimeSpan timeout, CancellationToken ct = default)
		{
			using (var cts = new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), ct))
			{
				await SendAsync(data, cts).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Throws itself, unlike FailCannotReadWhileDisconnected which returns the exception for
		/// the caller to throw.
		/// </summary>
		static void FailCannotWriteWhileDisconnected()
		{
			throw new InvalidOperationException("Cannot write because client is not connected");
		}

		/// <summary>
		/// Goes straight to the stream with no timeout.
		/// </summary>
		public void Flush()
		{
			if (m_state != ConnectionState.Connected) FailCannotWriteWhileDisconnected();

			m_stream.Flush();
		}

		public Task FlushAsync()
		{
			if (m_state != ConnectionState.Connected) FailCannotWriteWhileDisconnected();

			return m_stream.FlushAsync();
		}

		public Task SendAsync(byte[] buffer, int offset, int count, TimeoutTokenSource timeoutSource)
		{
			Contract.NotNull(buffer, nameof(buffer));
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			if (m_state != ConnectionState.Connected) FailCannotWriteWhileDisconnected();

			return timeoutSource.StartNewAsync(this, m_stream, new ReadWriteParameters(buffer, offset, count), s_beginWriteCallback, s_endWriteCallback, s_abortWriteCallback, TaskCreationOptions.None);
		}

		public Task SendAsync(Slice data, TimeoutTokenSource timeoutSource)
		{
			// A Slice with a null array is rejected; offset and count are passed through as they
			// are.
			Contract.NotNull(data.Array, nameof(data));
			Contract.NotNull(timeoutSource, nameof(timeoutSource));

			if (m_state != ConnectionState.Connected) FailCannotWriteWhileDisconnected();

			return timeoutSource.StartNewAsync(this, m_stream, new ReadWriteParameters(data.Array, data.Offset, data.Count), s_beginWriteCallback, s_endWriteCallback, s_abortWriteCallback, TaskCreationOptions.None);
		}

		/// <summary>
		/// Copies until the source read returns zero. The upload deadline is checked before each
		/// chunk while each read and send use sendTimeoutSource. Example: 10,000 bytes with the
		/// default 4096-byte buffer are sent as 4096, 4096 and 1808 and 10,000 is returned.
		/// </summary>
		public async Task<long> SendStreamAsync(Stream stream, byte[] buffer, TimeoutTokenSource uploadTimeoutSource, TimeoutTokenSource sendTimeoutSource)
		{
			Contract.NotNull(stream, nameof(stream));

			if (buffer == null) buffer = new byte[4096];

			long total = 0;
			while (true)
			{
				uploadTimeoutSource.Timeout.ThrowIfExpired();
				int n = await stream.ReadAsync(buffer, 0, buffer.Length, sendTimeoutSource.Token).ConfigureAwait(false);
				if (n <= 0) break;
				await this.SendAsync(buffer, 0, n, sendTimeoutSource).ConfigureAwait(false);
				total += n;
			}
			return total;
		}

		private static readonly byte[] s_emptyBuffer = System.Array.Empty<byte>();
		/// <summary>
		/// Probes with a zero-byte non-blocking send and returns an already completed task: true
		/// when the send succeeds or would block, false when the socket is missing, disposed or
		/// reports another error. The original blocking mode is restored in every case.
		/// </summary>
		public Task<bool> CheckIfStillConnected(TimeoutTokenSource timeoutSource)
		{
			var socket = m_socket;
			if (socket == null || !socket.Connected) return TaskHelpers.False;

			bool blocking = socket.Blocking;
			try
			{
				socket.Blocking = false;
				socket.Send(s_emptyBuffer, 0, SocketFlags.None);
				return TaskHelpers.True;
			}
			catch (ObjectDisposedException)
			{ // the socket is closed!
				return TaskHelpers.False;
			}
			catch (SocketException ex)
			{
				if (ex.NativeErrorCode == 10035)
				{ // WSAEWOULDBLOCK
					return TaskHelpers.True;
				}
				else
				{ //ex: 10057, "A request to send or receive data was disallowed because the socket is not connected and (when sending on a datagram socket using a sendto call) no address was supplied"
					return TaskHelpers.False;
				}
			}
			finally
			{
				socket.Blocking = blocking;
			}
		}

		#endregion

		#region Overrides...

		public override string ToString()
		{
			return (m_sslEnabled ? "https://" : "http://") + m_id;
		}

		#endregion

		#region IDisposable Members...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing true and a socket attached, disconnects with zero linger; the references
		/// are cleared even if Disconnect throws.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (disposing && m_socket != null)
				{
					this.Disconnect(TimeSpan.Zero);
				}
			}
			finally
			{
				m_socket = null;
				m_sslClientCertificate = null;
				m_sslServerCertificate = null;
			}
		}

		/// <summary>
		/// Async counterpart using DisconnectAsync, clearing the same references in its finally
		/// block.
		/// </summary>
		public virtual async Task DisposeAsync()
		{
			try
			{
				if (m_socket != null)
				{
					await this.DisconnectAsync();
				}
			}
			finally
			{
				m_socket = null;
				m_sslClientCertificate = null;
				m_sslServerCertificate = null;
			}
		}
		#endregion

	}

}
