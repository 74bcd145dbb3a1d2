namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Net.Sockets;
	using System.Net;
	using System.Net.Security;
	using System.Security.Authentication;
	using System.Security.Cryptography.X509Certificates;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics;
	using Renvolia.Reactive.Disposables;
	using Renvolia.Serialization;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	/// <summary>Socket-based TCP End Point for the HTTP server</summary>
	[PublicAPI, DebuggerDisplay("Address={m_address.ToString()}, Port={m_port}, SSL={m_sslEnabled}")]
	public class DspSocketEndPoint : IDspServerEndPoint, IObservable<Socket>, IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", nameof(DspSocketEndPoint));

		#region Private Members...

		/// <summary>
		/// Backlog passed to Socket.Listen; ListenQueueDepth starts at this value.
		/// </summary>
		public const int DEFAULT_LISTEN_QUEUE = 4096;

		private int m_listenQueueDepth = DEFAULT_LISTEN_QUEUE;

		/// <summary>
		/// Recomputed whenever the address or the SSL flag changes.
		/// </summary>
		private DspEndPointRoles m_roles;
		/// <summary>Local Adress to which the server is bind</summary>
		private IPAddress m_address;
		/// <summary>Local Port on which the server is listening</summary>
		private int m_port;
		/// <summary>Optional public port sent to/receive from the browser, if different from the port the server is actually listenning to.</summary>
		private int? m_publicPort;
		/// <summary>If true, a random port will be used instead</summary>
		private bool m_dynamic;
		/// <summary>If true, this instance will receive SSL client connections</summary>
		private bool m_sslEnabled;
		/// <summary>SSL Certificate used by this end point, if m_sslEnabled === true</summary>
		private X509Certificate2 m_sslCertificate;
		/// <summary>ID of the SSL Certificate (testing, DI servers, ...)</summary>
		private string m_sslCertId;
		/// <summary>TCP Listening socket</summary>
		private Socket m_socket;
		/// <summary>If true, the socket is in the process of being closed and no longer accepts new connections</summary>
		private bool m_stop;

		private IObserver<Socket> m_observer;

		/// <summary>Callback for server socket accepting new connections</summary>
		private readonly AsyncCallback m_incomingClientCallack;

		#endregion

		#region Constructors...

		/// <summary>Creates a new network end point</summary>
		/// <param name="address">A local Address on which to listen</param>
		/// <param name="port">The port number to listen on</param>
		/// <param name="sslEnabled">Should this end point support SSL client connection ?</param>
		public DspSocketEndPoint(IPAddress address, int port, bool sslEnabled)
		{
			CheckIsValidAddress(address);
			if (port < 0) throw new ArgumentOutOfRangeException(nameof(port), port, "Port number cannot be negative. Use 0 for a dynamic port");
			m_address = address;
			m_port = port;
			// m_dynamic remembers that the OS picks the port, because Open later overwrites m_port
			// with the chosen port.
			m_dynamic = port == 0;
			m_sslEnabled = sslEnabled;
			// The delegate is cached once, so every BeginAccept in the accept loop reuses the same
			// instance.
			m_incomingClientCallack = IncomingClient;
			ComputeRoles();
		}

		/// <summary>Creates a new network end point which listening on a private address and port, but can be seen as a publicly exposed port</summary>
		/// <param name="address">A local Address on which to listen</param>
		/// <param name="listeningPort">The port number to listen on</param>
		/// <param name="publicPort">The port number to expose</param>
		/// <param name="sslEnabled">Should this end point support SSL client connection ?</param>
		public DspSocketEndPoint(IPAddress address, int listeningPort, int publicPort, bool sslEnabled)
		{
			CheckIsValidAddress(address);
			if (listeningPort < 0) throw new ArgumentOutOfRangeException(nameof(listeningPort), listeningPort, "Port number cannot be negative. Use 0 for a dynamic port");
			if (publicPort < 0) throw new ArgumentOutOfRangeException(nameof(publicPort), publicPort, "Port number cannot be negative. Use 0 for a dynamic port");
			m_address = address;
			m_port = listeningPort;
			m_dynamic = listeningPort == 0;
			// A publicPort of 0 is stored as 0, not null, so PublicPort then returns 0 instead of
			// falling back to the listening port.
			m_publicPort = publicPort;
			m_sslEnabled = sslEnabled;
			m_incomingClientCallack = IncomingClient;
			ComputeRoles();
		}

		/// <summary>Destructor</summary>
		~DspSocketEndPoint() { this.Dispose(false); }

		private void ComputeRoles()
		{
			var roles = DspEndPointRoles.HasBindAddress;

			if (!IPAddress.IsLoopback(m_address)) roles |= DspEndPointRoles.Public;
			if (m_sslEnabled) roles |= DspEndPointRoles.Secure;

			m_roles = roles;
		}

		public override string ToString()
		{
			return $"{m_address}:{m_port}";
		}

		#endregion

		#region Public Properties...

		/// <summary>Returns true if the server is currently opened and listening for incoming connections</summary>
		public bool Opened
		{
			get { return m_socket != null; }
		}

		public static void CheckIsValidAddress(IPAddress address)
		{
			Contract.NotNull(address, nameof(address));
			if (IPAddress.Broadcast.Equals(address) || IPAddress.None.Equals(address) || IPAddress.IPv6None.Equals(address))
			{
				throw new ArgumentException("This IP address cannot be used for server socket", nameof(address));
			}
		}

		/// <summary>Gets the Role(s) for the current end point</summary>
		public DspEndPointRoles Roles => m_roles;

		/// <summary>Gets or sets the binding address of this end point. All local addresses can be used with <see cref="IPAddress.Any"/> or <see cref="IPAddress.IPv6Any"/></summary>
		/// <example><c>new DspSocketEndPoint(IPAddress.Parse("127.0.3.1"), 80, false) { Address: "127.0.3.1" }</c></example>
		/// <exception cref="ArgumentOutOfRangeException">If the value is one of <see cref="IPAddress.Broadcast"/> or <see cref="IPAddress.None"/> or <see cref="IPAddress.IPv6None"/></exception>
		public IPAddress Address
		{
			get { return m_address; }
			set
			{
				// Refused while open, because the already bound socket would not pick up the new
				// address.
				if (Opened) throw new InvalidOperationException("Cannot change binding address while server is running");
				CheckIsValidAddress(value);
				m_address = value;
				ComputeRoles();
			}
		}

		/// <summary>Gets or sets the port on which to the server will be listening. If set to 0, will let the OS choose a port every time it starts</summary>
		/// <exception cref="ArgumentOutOfRangeException">If the value is negative</exception>
		public int ListeningPort
		{
			get { return m_port; }
			set
			{
				if (Opened) throw new InvalidOperationException("Cannot change port while server is running");
				if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), value, "Port number must cannot be negative");
				m_port = value;
				// The public port is left as it is; only the listening port changes.
				m_dynamic = value == 0;
			}
		}

		/// <summary>Gets or sets an optional value for the port on which the server can be seen as.</summary>
		/// <remarks>If set to a value different than 0, will return a value different than the port on which the server is listening, unless it has been changed via <see cref="ListeningPort"/></remarks>
		public int PublicPort
		{
			// Example: listening on 8080 with no public port gives 8080. After PublicPort = 443 it
			// gives 443, even if the listening port changes later.
			get { return m_publicPort ?? m_port; }
			set { m_publicPort = value; }
		}

		/// <summary>Gets a string that describes the local adress of this end point that can be seen by the clients</summary>
		/// <returns>IP:Port of the local end point, as seen by the clients (if different than the private one !)</returns>
		public IPEndPoint GetLocalAddress()
		{
			return new IPEndPoint(this.Address, this.PublicPort);
		}

		/// <summary>Gets or sets a boolean indicating if this end point supports SSL client connections (true), or not (false, default)</summary>
		/// <remarks>If set to true, the server will required a SSL server certificate to be setup before opening. If set to false, any loaded SSL certificate will be ignored</remarks>
		/// <exception cref="InvalidOperationException">Thrown if the end point is already open</exception>
		public bool Secure
		{
			get { return m_sslEnabled; }
			set
			{
				if (Opened) throw new InvalidOperationException("This property cannot be modified when the server is running");
				m_sslEnabled = value;
				// Turning SSL off drops the certificate but keeps m_sslCertId. Turning SSL back on
				// requires loading a certificate again before Open.
				if (!value) m_sslCertificate = null;
				ComputeRoles();
			}
		}

		/// <summary>Gets of sets the queue depth for this server endpoint.<br/>Default value is 4096, which should be OK for most services expecting less than 10k candidate connections per seconds</summary>
		/// <remarks>
		/// <para>If there are more connection attempts that the <see cref="ListenQueueDepth"/> value, the next attemps will block until another connection finishes opening.<br/>Connection timeouts are usually of the order of 200ms</para>
		/// <para>On Windows, depending on the OS edition, the Queue max depth value may be limited. See <a href="https://support.microsoft.com/en-ca/kb/196271">KB196271</a> for more details</para>
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">Thrown if the value is not strictly positive</exception>
		/// <exception cref="InvalidOperationException">Thrown if the end point is already open</exception>
		public int ListenQueueDepth
		{
			get { return m_listenQueueDepth; }
			set
			{
				if (Opened) throw new InvalidOperationException("This property cannot be modified when the server is running");
				if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), value, "Queue depth must be greater than zero");
				m_listenQueueDepth = value;
			}
		}

		#endregion

		#region Public Methods...

		/// <summary>Subscribe to new client connections</summary>
		/// <param name="observer">Observer for new TCP client connections</param>
		/// <returns>Disposable object that should be disposed to stop receving new connections</returns>
		public IDisposable Subscribe(IObserver<Socket> observer)
		{
			if (m_observer != null && !object.ReferenceEquals(observer, m_observer)) throw new InvalidOperationException("Endpoints only support one Observer at a time!");
			m_observer = observer;
			return Renvolia.Reactive.Disposables.Disposable.Create(() =>
			{
				if (object.ReferenceEquals(m_observer, observer)) m_observer = null;
			});
		}

		/// <summary>Start the server on this end point</summary>
		/// <exception cref="System.Net.Sockets.SocketException">If the IP address:port already in use</exception>
		public void Open()
		{
			// Checked before any socket is created, so a missing certificate leaves the endpoint
			// closed.
			if (m_sslEnabled && m_sslCertificate == null) throw new InvalidOperationException("No SSL certificate defined!");

			if (Sioux.IsDebug) Sioux.Debug("DSP Web Server binding " + KTL.FormatHttpUrl(m_address.ToString(), m_sslEnabled, m_port, null) + " ...");

			// Reopening closes the previous listener. For a dynamic port m_port is reset, so the
			// OS picks a new port.
			if (m_socket != null)
			{ // failsafe
				m_socket.Close();
				m_socket = null;
				if (m_dynamic)
				{
					m_port = 0;
				}
			}

			try
			{

				var addr = this.Address;
				var port = this.m_dynamic ? 0 : this.m_port;
				// ExclusiveAddressUse must be set before Bind, because the socket rejects a change
				// once it is bound.
				var socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
				{
					ExclusiveAddressUse = true
				};
				if (addr.AddressFamily == AddressFamily.InterNetworkV6)
				{
					// if we received a connection from an external IP address, won't be able to map to IpV4
					try
					{
						// Clearing IPv6Only lets IPv4 clients reach an IPv6 socket as mapped
						// addresses. This must happen before Bind. Where the option is refused,
						// the socket stays IPv6-only.
						socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
					}
					catch (SocketException)
					{ // this is not supported on all versions of windows, don't bother if it is not...
						;
					}
				}
				var ep = new IPEndPoint(addr, port);
				try
				{
					// try first with EnclusiveAddressUse = true, for added security
					socket.Bind(ep);
				}
				catch (SocketException x)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to bind server socket to {ep}, will retry without exclusive address use: {x.Message}");
					// try without
					socket.ExclusiveAddressUse = false;
					try
					{
						socket.Bind(ep);
					}
					catch (SocketException x2)
					{
						if (Sioux.IsError) Sioux.Error($"Failed to bind DSP Server socket to {ep}", x2);
						socket.Close();
						// The socket is closed before rethrowing; the outer catch still reports
						// the error to the observer.
						throw;
					}
				}
				if (m_dynamic)
				{
					// get the chosen port
					m_port = ((IPEndPoint)socket.LocalEndPoint).Port;
				}
				socket.Listen(m_listenQueueDepth);
				// Both are set before BeginAccept, because IncomingClient drops callbacks while
				// m_stop is set or when the socket differs from m_socket.
				m_stop = false;
				m_socket = socket;
				socket.BeginAccept(m_incomingClientCallack, socket);
			}
			catch (Exception x)
			{
				// fire the OnError event
				var obs = m_observer;
				// The observer sees the failure, and the exception still reaches the caller of
				// Open.
				obs?.OnError(x);
				throw;
			}

			if (Sioux.IsVerbose) Sioux.Verbose($"Web EndPoint enabled on {m_address}:{m_port}");
		}

		/// <summary>Stop listening for client connections</summary>
		public void Close()
		{
			// m_stop is set before the socket is closed, so the pending accept callback stops the
			// loop instead of re-arming it.
			m_stop = true;
			m_observer?.OnCompleted();

			//note: the EndAccept loop will BeginAccept on the closed socket that will failed and return an ObjectDisposedException

			var s = Interlocked.Exchange(ref m_socket, null);
			s?.Close();
		}

		#endregion

		#region Private Methods...

		private void IncomingClient(IAsyncResult ar)
		{
			if (m_stop) return; // we are closing ?

			var socket = (Socket)ar.AsyncState;
			// A callback for a replaced or closed listener returns before the try, so it does not
			// re-arm BeginAccept.
			if (socket == null || socket != m_socket) return; // server stopped ? we ignore this caller

			try
			{
				// new connection!
				var client = socket.EndAccept(ar);

				if (m_stop || m_observer == null)
				{ // we could get IncomingCLient call we closing...
					try
					{
						if (client.Connected) client.Shutdown(SocketShutdown.Both);
						// A connection accepted during shutdown, or with no subscriber, is dropped
						// at once with a zero close timeout.
						client.Close(0);
					}
					catch (SocketException) { }
				}
				else
				{ // we fire the OnNewClient event
					m_observer?.OnNext(client);
				}
			}
			catch (SocketException)
			{ // ignore socket exceptions!?
				// Returning from the catch still runs the finally, so a failed accept does not
				// stop the listener.
				return;
			}
			finally
			{
				// for now, continue to listen to new connections
				if (!m_stop)
				{
					// note: we may got an exception if the server is in the process of being disposed
					try
					{
						// Re-arming only after each callback keeps exactly one accept pending at a
						// time. ObjectDisposedException means Close won the race.
						socket.BeginAccept(m_incomingClientCallack, socket);
					}
					catch (ObjectDisposedException)
					{
					}
				}
			}
		}

		#endregion

		/// <summary>Raw socket used by this end point to accept new connections</summary>
		internal Socket Socket => m_socket;

		/// <summary>
		/// Bundles the per-connection handshake data, so the static callbacks below need no
		/// closure.
		/// </summary>
		private readonly struct ConfiguredSslStream
		{
			public readonly Socket Socket;
			public readonly SslStream Stream;
			public readonly SslProtocols Protocols;

			public ConfiguredSslStream(Socket socket, SslStream stream, SslProtocols protocols)
			{
				this.Socket = socket;
				this.Stream = stream;
				this.Protocols = protocols;
			}
		}

		/// <summary>
		/// The callbacks are static, so no delegate is allocated per connection; all per-connection
		/// data arrives through the ConfiguredSslStream argument.
		/// </summary>
		private static readonly Func<DspSocketEndPoint, ConfiguredSslStream, System.Security.Cryptography.X509Certificates.X509Certificate, AsyncCallback, object, IAsyncResult> s_beginAuthenticateAsServerCallback =
			(ep, ssl, certificate, callback, state) => ssl.Stream.BeginAuthenticateAsServer(certificate, ep.RequireClientCertificate, ssl.Protocols, ep.CheckCertificateRevocation, callback, state);

		private static readonly Action<DspSocketEndPoint, ConfiguredSslStream, bool, IAsyncResult> s_endAuthenticateAsServerCallback =
			(ep, ssl, aborted, iar) =>
			{
				try
				{
					ssl.Stream.EndAuthenticateAsServer(iar);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					// When aborted is true the handshake failure is reported as a timeout, not as
					// the socket error caused by the abort.
					if (aborted) throw new TimeoutException("SSL handshake attempt has been aborted");
					throw;
				}
			};

		/// <summary>
		/// Closing the raw socket makes the pending handshake fail.
		/// </summary>
		private static readonly Action<DspSocketEndPoint, ConfiguredSslStream> s_abortAuthenticateAsServerCallback = (ep, ssl) => ssl.Socket.Close();

		/// <summary>Return a stream to a connected client</summary>
		public async Task<Stream> GetConnectionStreamAsync(Socket socket, TimeoutTokenSource timeoutSource)
		{
			if (m_stop) throw new InvalidOperationException("The corresponding End Point has been stopped");

			// ownsSocket is true, so closing this stream also closes the socket.
			var connection = new NetworkStream(socket, System.IO.FileAccess.ReadWrite, true);
			if (m_sslEnabled)
			{
				// The validation handler is captured once per connection, whereas
				// OnServerCertificateSelection is read when the selection callback runs.
				var clientValidation = OnClientCertificateValidation;
				RemoteCertificateValidationCallback validationCallback = null;
				if (clientValidation != null)
				{
					validationCallback = (sender, certificate, chain, errors) => clientValidation(sender as SslStream, certificate, chain, errors);
				}
				// leaveInnerStreamOpen is false, so disposing the SslStream disposes the
				// NetworkStream and the socket.
				var ssl = new SslStream(
					connection,
					false,
					validationCallback,
					(sender, host, localCertificates, remoteCertificate, acceptableIssuers) =>
					{
						if (OnServerCertificateSelection != null) return OnServerCertificateSelection.Invoke(sender as SslStream, host, localCertificates, remoteCertificate, acceptableIssuers);
						// Fallback selection: the first local certificate whose issuer string
						// exactly matches one the client accepts, otherwise the first local
						// certificate. With no local certificates the result is null.
						if (localCertificates == null || localCertificates.Count == 0) return null;
						if (acceptableIssuers != null && acceptableIssuers.Length > 0)
						{
							foreach (System.Security.Cryptography.X509Certificates.X509Certificate certificate in localCertificates)
							{
								var issuer = certificate.Issuer;
								if (Array.IndexOf(acceptableIssuers, issuer) != -1) return certificate;
							}
						}
						return localCertificates[0];
					}
				);
				// The current m_sslCertificate and SecureProtocols are read at this point, so
				// changing them later only affects new connections.
				await timeoutSource.StartNewAsync(this, new ConfiguredSslStream(socket, ssl, SecureProtocols), m_sslCertificate,
					s_beginAuthenticateAsServerCallback,
					s_endAuthenticateAsServerCallback,
					s_abortAuthenticateAsServerCallback,
					TaskCreationOptions.None
				).ConfigureAwait(false);
				// Returned only after the handshake has completed.
				return ssl;
			}
			return connection;
		}

		/// <summary>Close a connected client stream</summary>
		public void CloseConnectionStream(Socket socket, Stream stream, bool aborted)
		{
			if (stream != null)
			{
				try
				{
					if (stream is NetworkStream connectionStream)
					{
						// Only a NetworkStream honours aborted. Any other stream, such as the
						// SslStream, is disposed normally. Errors while closing are ignored.
						if (aborted)
						{ // abort ungracefully
							connectionStream.Close(0);
						}
						else
						{ // close socket properly
							connectionStream.Close();
						}
					}
					else
					{
						stream.Dispose();
					}
				}
				catch
				{
					// ignore?
				}
			}

			// The socket is closed only if it still reports being connected. For an owned stream
			// it is normally already closed by the stream.
			if (socket != null && socket.Connected)
			{
				try
				{
					if (aborted)
					{ // abort ungracefully
						socket.Close(0);
					}
					else
					{ // close socket properly
						socket.Close();
					}
				}
				catch (SocketException)
				{
				}
			}
		}

		#region SSL Specific...

		/// <summary>Gets or sets the protocols that should be used for new SSL handshakes</summary>
		/// <remarks>By default, the value will be <see cref="SslProtocols.None"/>, which makes the runtime use the highest supported protocol</remarks>
		public SslProtocols SecureProtocols { get; set; }

		/// <summary>Use the current system crypto policy</summary>
		/// <remarks>Servers will use the highest version supported by both the server and client. This is the recommended option by Microsoft</remarks>
		public void UseSystemCrypto()
		{ // this is the default
			this.SecureProtocols = SslProtocols.None;
		}

		/// <summary>Use only the TLS protocols (Tls 1.0 up to Tls 1.3), excluding the legacy SSL protocols</summary>
		public void UseStrongCypto()
		{
			this.SecureProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
		}

		/// <summary>Allow weaker and deprecated protocols for backwards compatibility (Ssl 2.0 and Ssl 3.0)</summary>
		/// <remarks>Equivalent to forcing the protocol to an old insecure protocol, for backwards compatibility with old, obsolete clients.</remarks>
		public void UseWeakCrypto()
		{ // force the lowest
#pragma warning disable SYSLIB0039
			this.SecureProtocols = SslProtocols.Ssl2 | SslProtocols.Ssl3;
#pragma warning restore SYSLIB0039
		}

		/// <summary>Load a new SSL certificate from the disk</summary>
		/// <param name="certId">ID of the cert (staging, prod, ...)</param>
		/// <param name="p12Path">Path on disk of the PKCS 12 file</param>
		/// <param name="password">Optional password</param>
		public void LoadSslCertificate(string certId, string p12Path, string password)
		{
			Contract.NotNullOrEmpty(certId, nameof(certId));
			Contract.NotNullOrEmpty(p12Path, nameof(p12Path));

			// The path is mapped first, so both the log and the FileNotFoundException show the
			// mapped path.
			p12Path = PathEnv.MapPath(p12Path);

			if (Sioux.IsDebug) Sioux.Debug($"Loading '{certId}' SSL certificate from {p12Path}");

			if (!File.Exists(p12Path)) throw new FileNotFoundException("SSL Certificate not found", p12Path);

			using (var src = File.OpenRead(p12Path))
			{
				LoadSslCertificate(certId, src, password);
			}
		}

		/// <summary>Load a new SSL certificate from a stream</summary>
		/// <param name="certId">ID of the cert (staging, prod, ...)</param>
		/// <param name="p12">Stream with the PKCS 12 content</param>
		/// <param name="password">Optional password</param>
		public void LoadSslCertificate(string certId, Stream p12, string password)
		{
			Contract.NotNullOrEmpty(certId, nameof(certId));
			Contract.NotNull(p12, nameof(p12));

			if (!p12.CanRead) throw new ArgumentException("Cannot read from stream", nameof(p12));

			byte[] rawData;
			// ToArray copies the whole MemoryStream whatever its Position, while other streams are
			// read only from their current position.
			if (p12 is MemoryStream ms)
			{
				rawData = ms.ToArray();
			}
			else
			{
				using (var tmp = new MemoryStream())
				{
					p12.CopyTo(tmp);
					rawData = tmp.ToArray();
				}
			}

			X509Certificate2 cert;
			try
			{
				cert = new X509Certificate2(rawData, password);

				if (Sioux.IsInfo) Sioux.Info($"Loaded '{certId}' SSL certificate {cert.Subject} (serial {cert.SerialNumber}) expiring {cert.NotAfter.ToDateString()}, issued {cert.NotBefore.ToDateString()} by {cert.Issuer}");
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("Error while loading p12 data: " + x.Message);
				throw new InvalidOperationException($"Failed to load '{certId}' SSL certificate from memory", x);
			}
			// The fields are assigned only after every check passes, so a failed load keeps the
			// previous certificate and ID.
			if (!cert.HasPrivateKey) throw new InvalidOperationException($"The provided P12 data for certificate '{certId}' does not contain a valid private key");
			m_sslCertId = certId;
			m_sslCertificate = cert;
		}

		/// <summary>Use an already loaded SSL certificate</summary>
		/// <param name="certId">ID of the cert (staging, prod, ...)</param>
		/// <param name="certificate">Certificate that contains a private key</param>
		public void UseSslCertificate(string certId, X509Certificate2 certificate)
		{
			Contract.NotNullOrEmpty(certId, nameof(certId));
			Contract.NotNull(certificate, nameof(certificate));

			if (!certificate.HasPrivateKey) throw new InvalidOperationException("The provided X.509 Certificate data does not contain a valid private key");
			m_sslCertId = certId;
			m_sslCertificate = certificate;
		}

		/// <summary>Gets the SSL certificate loaded on this end point</summary>
		public X509Certificate2 SslCertificate => m_sslCertificate;

		/// <summary>Gets the ID of the SSL certificate loaded on this end point</summary>
		public string SslCertId => m_sslCertId;

		/// <summary>Gets or sets whether to require a valid client certificate when authenticating.</summary>
		/// <remarks>If set to <see langword="true"/> and the client does not provide a certificate, the handshake will fail. The client and server can always agree to authenticate with an external mechanism, such as OAuth2.</remarks>
		public bool RequireClientCertificate { get; set; }

		/// <summary>Gets or sets whether to verify that the certificates revocation status during authentication.</summary>
		public bool CheckCertificateRevocation { get; set; }

		/// <summary>Validate the client certificate sent by the client during the SSL handshake</summary>
		[CanBeNull]
		public Func<SslStream, X509Certificate, X509Chain, SslPolicyErrors, bool> OnClientCertificateValidation { get; set; }

		/// <summary>Callback triggered during the SSL handshake to select which certificate to use and send to the client.</summary>
		[CanBeNull]
		public Func<SslStream, string, X509CertificateCollection, X509Certificate, string[], X509Certificate> OnServerCertificateSelection { get; set; }

		/// <summary>Gets the SSL certificate send by the client connection</summary>
		public X509Certificate GetClientSslCertificate(Stream clientStream)
		{
			// Null for a stream that is not an SslStream, or when the client sent no certificate.
			return (clientStream as SslStream)?.RemoteCertificate; // or client.Certificate!
		}

		#endregion

		#region IDisposable Members...

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing,
		/// or resetting unmanaged resources
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer path does not touch the observer; it only closes a still connected socket
		/// and swallows errors.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_observer?.OnCompleted();
				m_socket?.Close();
			}
			else if (m_socket != null && m_socket.Connected)
			{ // GC before Dispose() ?
				try
				{
					m_socket.Close();
				}
				catch { }
			}
			m_socket = null;

			// The certificate is dropped, so an SSL endpoint needs a new certificate before it can
			// be opened again.
			m_sslCertificate = null;
			m_observer = null;
		}

		#endregion

	}

}
