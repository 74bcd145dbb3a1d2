using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Diagnostics.Monitoring;
using Renvolia.Logging;
using Renvolia.Reactive;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Text;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Time;
using Renvolia.Web.Client;
using Renvolia.Web.Mvc.Profiling.Dashboard;
using Renvolia.Web.Owin.Hosting;
using JetBrains.Annotations;

namespace Renvolia.Web.Hosting
{

	/// <summary>Lightweight HTTP server</summary>
	[DebuggerDisplay("PrimaryEndPoint={" + nameof(m_primaryEndPoint) + ".ToString()}, Clients={" + nameof(m_clients) + ".Count}")]
	[PublicAPI]
	public class DspWebServer : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", nameof(DspWebServer));

		#region Resources...

		/// <summary>Default port to open for secure websites (5753)</summary>
		public static readonly int DefaultSslPort = 5753;

		/// <summary>Default port to open for insecure websites (5754)</summary>
		public static readonly int DefaultPort = 5754;

		/// <summary>Default value for naming this server, if none has been chosen</summary>
		internal static readonly string DefaultServerAgent = Renvolia.Oem.Watchdoc.Name + "/" + new AssemblyName(typeof(DspWebServer).Assembly.FullName).Version;

		private LogWriter LogWriter { get; set; }
		#endregion


		/// <summary>Retourne le port "standard" utilisé par un serveur pour le protocole SSL ou non</summary>
		/// <returns>5754 si pas SSL, 5753 sinon</returns>
		public static int GetDefaultPort(bool sslEnabled)
		{
			return sslEnabled ? DefaultSslPort : DefaultPort;
		}

		private sealed class CountersSchema : PerformanceCounterCategorySchema
		{
			public static readonly DspWebServer.CountersSchema Instance = new();

			private CountersSchema()
				: base("Watchdoc DSP Server", "Watchdoc embedded HTTP server")
			{
				this.ConcurrentConnectionsCount = this.Define("Concurrent Connections", "The current number of client connections opened.", PerformanceCounterType.NumberOfItems32);
				this.ConnectionRate = this.Define("Connections/sec", "The number of incoming connections per second.", PerformanceCounterType.RateOfCountsPerSecond32);
				this.ConnectionRate = this.Define("Clients served", "The total number of client connections served.", PerformanceCounterType.RateOfCountsPerSecond32);
				this.ConcurrentRequestsCount = this.Define("Concurrent Requests", "The current number of requests beging processed.", PerformanceCounterType.NumberOfItems32);
				this.RequestRate = this.Define("Requests/sec", "The number of requests processed per second.", PerformanceCounterType.RateOfCountsPerSecond32);
				this.RequestCount = this.Define("Requests processed", "The total number of requests processed.", PerformanceCounterType.NumberOfItems32);
				// The Windows performance counter API requires an AverageCount64 counter to be
				// followed directly by its AverageBase counter. Keep these two definitions
				// adjacent and in this order.
				this.RequestDuration = this.Define("Average Request Duration (ms)", "The average time (in milliseconds) to process a request", PerformanceCounterType.AverageCount64);
				this.RequestDurationBase = this.Define("Average Request Duration (ms) Base", "The average time (in milliseconds) to process a request", PerformanceCounterType.AverageBase);
			}

			public CounterCreationData ConcurrentConnectionsCount { get; }
			public CounterCreationData ConnectionRate { get; }
			public CounterCreationData ConcurrentRequestsCount { get; }
			public CounterCreationData RequestRate { get; }
			public CounterCreationData RequestCount { get; }
			public CounterCreationData RequestDuration { get; }
			public CounterCreationData RequestDurationBase { get; }
		}

		private sealed class CountersInstance : PerformanceCounterCategoryInstance
		{

			public CountersInstance(string instanceName)
				: base(CountersSchema.Instance, instanceName)
			{
				this.ConcurrentConnectionsCount = this.Create(CountersSchema.Instance.ConcurrentConnectionsCount);
				this.ConnectionRate = this.Create(CountersSchema.Instance.ConnectionRate);
				this.ConcurrentRequestsCount = this.Create(CountersSchema.Instance.ConcurrentRequestsCount);
				this.RequestRate = this.Create(CountersSchema.Instance.RequestRate);
				this.RequestCount = this.Create(CountersSchema.Instance.RequestCount);
				this.RequestDuration = this.Create(CountersSchema.Instance.RequestDuration);
				this.RequestDurationBase = this.Create(CountersSchema.Instance.RequestDurationBase);
			}

			public IPerformanceCounter ConcurrentConnectionsCount { get; }
			public IPerformanceCounter ConnectionRate { get; }
			public IPerformanceCounter ConcurrentRequestsCount { get; }
			public IPerformanceCounter RequestRate { get; }
			public IPerformanceCounter RequestCount { get; }
			public IPerformanceCounter RequestDuration { get; }
			public IPerformanceCounter RequestDurationBase { get; }

		}

		/// <summary>Default maximum number of simultaneous client connections</summary>
		public const int DefaultMaxClients = 1024;

		/// <summary>Default maximum length of a request's body. (POST, PUT, ...)</summary>
		/// <remarks>Default value is '150 MB'</remarks>
		public const int DefaultMaxContentLength = 1024 * 1024 * 150;

		/// <summary>Main end point where this server can be reached</summary>
		private IDspServerEndPoint m_primaryEndPoint;

		private readonly Dictionary<IDspServerEndPoint, IDisposable> m_endPointObservers = new();

		private readonly List<IDspServerEndPoint> m_endPoints;

		/// <summary>Table of client connections to this server</summary>
		private readonly ConcurrentDictionary<long, DspWebConnection> m_clients = new(Environment.ProcessorCount, 512);

		/// <summary>Maximum number of simultaneous client connections</summary>
		private int m_maxClients = DefaultMaxClients;

		/// <summary>Maximum length of a request's body. (POST, PUT, ...)</summary>
		/// <remarks>Default value is '150 MB'</remarks>
		private long m_maxRequestContentLength = DefaultMaxContentLength;

		private bool m_optimizeForMassClients;

		private bool m_optimizeForLan;

		/// <summary>If True, the server is currently running</summary>
		private bool m_active;

		/// <summary>Value for the Server: header</summary>
		/// <remarks>Sent back to the agent with every request</remarks>
		private string m_serverAgent = DefaultServerAgent;

		/// <summary>Human readable name of this server</summary>
		/// <remarks>Sent back to the agent inside messages and redirections</remarks>
		private string m_serverName = Environment.MachineName;

		/// <summary>File path (and prefix) of the log file</summary>
		private string m_logFilePath;

		/// <summary>Name of this log file</summary>
		private string m_logFileName = "dspweb.log";

		/// <summary>If True, Logging is enabled.</summary>
		private bool m_logEnabled = false;

		/// <summary>Optional custom writer that also receives each log line</summary>
		private TextWriter m_customLogger;

		private bool m_allowUpgrade = true;

		private bool m_allowKeepAlive = true;
		private int m_keepAliveMaxCount = 10000;
		private TimeSpan m_keepAliveTimeout = TimeSpan.FromSeconds(90);

		private TimeSpan m_clientRecvTimeout = TimeSpan.FromSeconds(30);
		private TimeSpan m_clientChunkRecvTimeout = TimeSpan.FromSeconds(30);
		private TimeSpan m_clientSendTimeout = TimeSpan.FromSeconds(60);
		private TimeSpan m_clientCnxTimeout = TimeSpan.FromSeconds(10);

		private readonly List<IDspWebApplication> m_applications = new List<IDspWebApplication>();
		private readonly Dictionary<string, IDspWebApplication> m_applicationById = new Dictionary<string, IDspWebApplication>(StringComparer.Ordinal);

		private DspAuthenticationMode m_defaultAuthenticationMode;

		private TimeoutQueue m_keepAliveTimeoutQueue;
		private TimeoutQueue m_clientRecvTimeoutQueue;
		private TimeoutQueue m_clientChunkRecvTimeoutQueue;
		private TimeoutQueue m_clientSendTimeoutQueue;
		private TimeoutQueue m_clientCnxTimeoutQueue;

		private long m_profSocketsAccepted;
		private long m_profClientsSeen;
		private long m_profClientsDone;
		private long m_profRequestsStarted;
		private long m_profRequestsCompleted;
		private int m_profRequestsInFlight;
		private long m_profRecvBytes;
		private long m_profSendBytes;
		private long m_profTotalDuration;

		private bool m_enablePerfCounters;
		private CountersInstance m_counters;

		/// <summary>
		/// The third value grows with the core count but is capped. With 8 cores it is 128 for
		/// every pool; with 32 cores it is 256, 256 and 128.
		/// </summary>
		private readonly BufferPoolCollection m_bufferPools = new BufferPoolCollection(new[] {
			// 256 x N
			new BufferPool(256, Environment.ProcessorCount, Math.Min(Environment.ProcessorCount * 16, 256), BufferPoolCleanup.Aggressive),
			// 1024 x N
			new BufferPool(1024, Environment.ProcessorCount, Math.Min(Environment.ProcessorCount * 16, 256), BufferPoolCleanup.Aggressive),
			// 4096 x N
			new BufferPool(4096, Environment.ProcessorCount, Math.Min(Environment.ProcessorCount * 16, 128), BufferPoolCleanup.Aggressive)
		}
		);

		/// <summary>Creates an instance of the DSP server</summary>
		public DspWebServer([NotNull] IPAddress address, int port, bool sslEnabled, SslProtocols secureProtocols)
			: this(new DspSocketEndPoint(address, port, sslEnabled), secureProtocols)
		{ }

		/// <summary>Creates an instance of the DSP server with a specific main endpoint</summary>
		public DspWebServer([NotNull] IDspServerEndPoint primaryEndPoint, SslProtocols secureProtocols)
			: this(new[] { primaryEndPoint }, secureProtocols)
		{ }

		/// <summary>Creates an instance of the DSP server with multiple endpoints</summary>
		public DspWebServer([NotNull] ICollection<IDspServerEndPoint> endPoints, SslProtocols secureProtocols)
		{
			// At least one endpoint is required and none may be null. The list is copied, so later
			// changes to the caller's collection have no effect, and the first entry becomes the
			// primary endpoint.
			Contract.NotNull(endPoints);
			if (endPoints.Count == 0)
			{
				throw new ArgumentException("There must be at least one endpoint defined", nameof(endPoints));
			}
			if (endPoints.Any(x => x == null)) throw new ArgumentException("The list of EndPoints cannot contain null values");

			this.SecureProtocols = secureProtocols;

			m_endPoints = new List<IDspServerEndPoint>(endPoints);
			m_primaryEndPoint = m_endPoints[0];

			// This is created last, after the endpoints and protocols are set.
			m_owinContext = new DspOwinServerContext(this);
		}

		~DspWebServer()
		{
			// Called from the finalizer, Dispose does not stop the server or dispose applications.
			// It only drops references.
			Dispose(false);
		}

		public static DspWebServer CreateLocalDynamicServer(bool secure = false, SslProtocols secureProtocols = SslProtocols.None)
		{
			// Port 0 lets the operating system choose any free port.
			return new DspWebServer(IPAddress.Loopback, 0, secure, secureProtocols);
		}

		public static DspWebServer CreateLocalServer(int port, bool secure = false, SslProtocols secureProtocols = SslProtocols.None)
		{
			// Zero is allowed and means a port chosen by the operating system. Only negative ports
			// are rejected.
			if (port < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(port), port, "Port number cannot be negative");
			}

			return new DspWebServer(IPAddress.Loopback, port, secure, secureProtocols);
		}

		public static DspWebServer CreatePublicDynamicServer(bool secure = false, SslProtocols secureProtocols = SslProtocols.None)
		{
			return new DspWebServer(IPAddress.Any, 0, secure, secureProtocols);
		}

		public static DspWebServer CreatePublicServer(int port, bool secure = false, SslProtocols secureProtocols = SslProtocols.None)
		{
			if (port < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(port), port, "Port number cannot be negative");
			}

			return new DspWebServer(IPAddress.Any, port, secure, secureProtocols);
		}

		public X509Certificate2 UseTemporarySelfSignedCertificate(string subjectName = null, string[] altNames = null)
		{
			// by default, we create a certificate for the local machine name.
			subjectName = subjectName ?? ("CN=" + Environment.MachineName);
			altNames = altNames ?? new[] { "localhost", "127.0.0.1" };

			// The key and the certificate without a private key are disposed when this block ends.
			// Only certWith, which is bound to the key, outlives the block.
			using (var key = System.Security.Cryptography.RSA.Create())
			using (var certWithout = Renvolia.Security.Certificates.CertificateHelper.CreateNewSelfSignedCertificate(subjectName, key, altNames))
			{
				var certWith = Renvolia.Security.Certificates.CertificateHelper.BindPrivateKeyToCertificate(certWithout, key);

				foreach (var endPoint in this.EndPoints)
				{
					if (endPoint.Secure)
					{
						// Only secure endpoints receive the certificate, always under the id
						// "test". Plain endpoints are skipped.
						endPoint.UseSslCertificate("test", certWith);
					}
				}
				return certWith;
			}
		}

		public void UseServerCertificate(string certId, X509Certificate2 cert)
		{
			foreach (var endPoint in this.EndPoints)
			{
				if (endPoint.Secure)
				{
					endPoint.UseSslCertificate(certId, cert);
				}
			}
		}

		#region SimulateXXX...

		/// <summary>
		/// This runs without a socket. If no application matches, the context is returned with no
		/// application set, as in the other Simulate methods.
		/// </summary>
		internal DspWebContext SimulateGet(string uri, string queryString = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.GET, uri, queryString: queryString, headers: headers?.ToArray());

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}

			return ctx;
		}

		internal DspWebContext SimulateHead(string uri, string queryString = null, IEnumerable<string> headers = null)
		{

			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.HEAD, uri, queryString: queryString, headers: headers?.ToArray());
			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulateOptions(string uri, string queryString = null, IEnumerable<string> headers = null)
		{

			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.OPTIONS, uri, queryString: queryString, headers: headers?.ToArray());

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulatePost(string uri, string queryString = null, string body = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			// With no headers given, a form-urlencoded Content-Type is assumed. Passing any
			// headers replaces that default entirely. A string body is encoded as UTF-8.
			var ctx = connection.CreateDummyContext(
				HttpMethods.POST,
				uri,
				queryString: queryString,
				headers: (headers ?? new[] { "Content-Type: application/x-www-form-urlencoded" }).ToArray(),
				body: body == null ? null : Encoding.UTF8.GetBytes(body)
			);

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulatePostBinary(string uri, string queryString = null, byte[] body = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.POST, uri, queryString: queryString, headers: headers?.ToArray(), body: body);

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulatePut(string uri, string queryString = null, string body = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.PUT, uri, queryString: queryString, headers: headers?.ToArray(), body: body == null ? null : Encoding.UTF8.GetBytes(body));

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulatePutBinary(string uri, string queryString = null, byte[] body = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.PUT, uri, queryString: queryString, headers: headers?.ToArray(), body: body);

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		internal DspWebContext SimulateDelete(string uri, string queryString = null, IEnumerable<string> headers = null)
		{
			// This is used when the website is running "locally"
			var connection = DspWebConnection.DummyConnection(this);
			var ctx = connection.CreateDummyContext(HttpMethods.DELETE, uri, queryString, headers?.ToArray());

			var app = FindApplicationForRequest(ctx.Request);

			if (app != null)
			{
				ctx.SetApplication(app);
			}
			return ctx;
		}

		#endregion

		/// <summary>Return the url to this server, using the specified path (or an empty path)</summary>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <param name="endPoint">Optional end point to use to get url and port info</param>
		/// <returns>Url that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public string GetInternalUrl(string path = null, IDspServerEndPoint endPoint = null)
		{
			if (endPoint == null) endPoint = m_primaryEndPoint;

			//note: '127.0.0.1' comes from 'Address' which is an IPAddress so can only have a limited number of values.
			var address = endPoint.Address;
			IPAddress ip;
			if (IPAddress.Any.Equals(address))
			{ // 0.0.0.0
				ip = IPAddress.Loopback; // 127.0.0.1
			}
			else if (IPAddress.IPv6Any.Equals(address))
			{ // [::]
				ip = IPAddress.IPv6Loopback; // [::1]
			}
			else
			{
				ip = address;
			}

			return KTL.FormatHttpUrl(ip.ToString(), endPoint.Secure, endPoint.ListeningPort, path);
		}

		/// <summary>Return the uri to this server, using the specified path (or an empty path)</summary>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <param name="endPoint">Optional end point to use to get url and port info</param>
		/// <returns>Uri that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public Uri GetInternalUri(string path = null, IDspServerEndPoint endPoint = null)
		{
			return new Uri(GetInternalUrl(path, endPoint));
		}

		/// <summary>Return the url to this server, using the specified path (or an empty path)</summary>
		/// <param name="publicHostName">Host part of the url</param>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <param name="endPoint">Optional end point to use to get url and port info</param>
		/// <returns>Url that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public string GetExternalUrl(string publicHostName, string path, IDspServerEndPoint endPoint = null)
		{
			// A null or empty host name falls back to ServerName.
			if (string.IsNullOrEmpty(publicHostName)) publicHostName = m_serverName;
			endPoint = endPoint ?? m_primaryEndPoint;

			// External urls use the public port and a host name. Internal urls use the listening
			// port and an IP address.
			return KTL.FormatHttpUrl(publicHostName, endPoint.Secure, endPoint.PublicPort, path);
		}

		/// <summary>Return the uri to this server, using the specified path (or an empty path)</summary>
		/// <param name="publicHostName">Host part of the url</param>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <param name="endPoint">Optional end point to use to get url and port info</param>
		/// <returns>Uri that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public Uri GetExternalUri(string publicHostName, string path, IDspServerEndPoint endPoint = null)
		{
			return new Uri(GetExternalUrl(publicHostName, path, endPoint));
		}

		/// <summary>Return the url to this server, using this server's ServerName and the specified path (or an empty path)</summary>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <returns>Url that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public string GetExternalUrl(string path)
		{
			return GetExternalUrl(m_serverName, path, m_primaryEndPoint);
		}

		/// <summary>Return the uri to this server, using this server's ServerName and the specified path (or an empty path)</summary>
		/// <param name="path">Optional end part of the url (example: "/music/today")</param>
		/// <returns>Uri that could be used by client code in the same machine (example: "http://127.0.0.1:5754/music/today")</returns>
		public Uri GetExternalUri(string path)
		{
			return new Uri(GetExternalUrl(path));
		}

		/// <summary>Create a new client that will talk to this server</summary>
		/// <returns></returns>
		public DspWebClient CreateLocalClient(IDspServerEndPoint endPoint = null)
		{
			return new DspWebClient(GetInternalUri(null, endPoint), null) { SecureProtocols = this.SecureProtocols };
		}

		/// <summary>Address of the endpoint where this server is listening on</summary>
		public IDspServerEndPoint PrimaryEndPoint
		{
			get { return m_primaryEndPoint; }
			set
			{
				Contract.NotNull(value);
				if (this.IsRunning) throw ThrowHelper.InvalidOperationException("Cannot change end point while server is running");
				// Setting the current primary again does nothing. A new primary must already be
				// one of the registered endpoints.
				if (!ReferenceEquals(m_primaryEndPoint, value))
				{
					if (!m_endPoints.Contains(value))
					{
						throw ThrowHelper.InvalidOperationException("You must add this end point to the server before using it as the primary end point");
					}
					m_primaryEndPoint = value;
				}
			}
		}

		public IReadOnlyList<IDspServerEndPoint> EndPoints => m_endPoints;

		public SslProtocols SecureProtocols { get; }

		/// <summary>Value of the 'Server:' header</summary>
		public string ServerAgent
		{
			get { return m_serverAgent; }
			set
			{
				// Null or empty restores the default agent string.
				m_serverAgent = string.IsNullOrEmpty(value) ? DefaultServerAgent : value;
			}
		}

		/// <summary>Human readable name of this server</summary>
		/// <remarks>Sent back to the agent inside messages and redirections</remarks>
		public string ServerName
		{
			get { return m_serverName; }
			set
			{
				Contract.NotNullOrEmpty(value);
				m_serverName = value;
			}
		}

		/// <summary>Is set to true when the server is in low profile mode</summary>
		/// <remarks>
		/// <para>If True, web applications should avoid consuming resources (CPU, Storage, Network, ...) and prefer returning cached information, when possible. Requests to dynamic contents may be delayed or discarded, if possible.</para>
		/// </remarks>
		public bool IsLowProfile { get; set; }

		/// <summary>Is set to true when the server is not able to receive any more requests</summary>
		public bool ServerIsBusy { get; set; }

		private void EnsureNotRunning()
		{
			if (m_active) throw ThrowHelper.InvalidOperationException("Value cannot be changed when the server is running");
		}

		/// <summary>Maximum number of clients that can be connected at the same time</summary>
		public int MaxConnectedClients
		{
			get { return m_maxClients; }
			set
			{
				EnsureNotRunning();
				Contract.GreaterThan(value, 0);
				m_maxClients = value;
			}
		}

		/// <summary>Should the server use smallest buffer sizes to support more conccurrent sockets ?</summary>
		/// <remarks>
		/// <para>You should activate this property if you expect to have many simultaneous client connections, at the expense of some speed.</para>
		/// <para>If you only expect a few client connections which could be quite data intensive and you value speed, you could set this property to false to get faster send and receive of data, at the expense of increased memory consumption.</para>
		/// <para>Default value is 'false'</para>
		/// </remarks>
		public bool OptimizeForMassClients
		{
			get { return m_optimizeForMassClients; }
			set
			{
				EnsureNotRunning();
				m_optimizeForMassClients = value;
			}
		}

		/// <summary>Should the server use optimize for clients connecting over a low latency network (like LAN)?</summary>
		/// <remarks>
		/// <para>If set to <c>true</c>, you could expect better throughput for local clients, at the expense of a higher memory usage</para>
		/// <para>Default value is 'false'</para>
		/// </remarks>
		public bool OptimizeForLocalNetwork
		{
			get { return m_optimizeForLan; }
			set
			{
				EnsureNotRunning();
				m_optimizeForLan = value;
			}
		}

		/// <summary>Enable or Disable the allocation of performance counters</summary>
		/// <remarks>Default is <see langword="false"/> (disabled)</remarks>
		public bool EnablePerformanceCounters
		{
			get { return m_enablePerfCounters; }
			set
			{
				EnsureNotRunning();
				m_enablePerfCounters = value;
			}
		}

		/// <summary>Gets or sets the mode for dynamic content compression based on the <see href="RFC7932"/> algorith\</summary>
		/// <remarks>Default is <see langword="Balanced"/></remarks>
		public DspDynamicCompressionMode DynamicContentCompression { get; set; } = DspDynamicCompressionMode.Auto;

		/// <summary>Gets or sets if uncompression of request content is allowed when requests are compressed</summary>
		public bool AllowRequestDecompression { get; set; } = true;

		/// <summary>Gets or sets the delegate used to verify if a <c>x-forwarded-for</c> header is allowed</summary>
		/// <remarks>Must be <see cref="ReverseProxyingMode"/> different than <see cref="DspReverseProxyMode.Disabled"/></remarks>
		public Func<IPAddress, bool, DspWebContext, int, bool> VerifyProxyOrigin { get; set; } = (ip, secure, ctx, depth) => ip != null && IPAddress.IsLoopback(ip);

		/// <summary>Gets or sets the current profiling mode</summary>
		public DspProfilingMode ProfilingMode { get; set; } = DspProfilingMode.Disabled;

		/// <summary>Total requested content length allowed by request</summary>
		public long MaxRequestContentLength
		{
			get { return m_maxRequestContentLength; }
			set
			{
				// This limit is not locked while running, so it can be changed on a live server.
				Contract.Positive(value);
				m_maxRequestContentLength = value;
			}
		}

		/// <summary>Should connection upgrades be enabled (Websockets...)</summary>
		public bool AllowConnectionUpgrade
		{
			get { return m_allowUpgrade; }
			set
			{
				EnsureNotRunning();
				m_allowUpgrade = value;
			}
		}

		/// <summary>Should the server keep alive client connections?</summary>
		/// <remarks>By default, the server will offer to keep the connection alive after the response was sent back to the client, but will actively close it after the timeout has elapsed</remarks>
		public bool AllowKeepAlive
		{
			get { return m_allowKeepAlive; }
			set
			{
				EnsureNotRunning();
				m_allowKeepAlive = value;
			}
		}

		/// <summary>Duration of the keep alive timer</summary>
		public TimeSpan KeepAliveTimeout
		{
			get { return m_keepAliveTimeout; }
			set
			{
				if (value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Timeout must be positive");
				if (value != m_keepAliveTimeout)
				{
					m_keepAliveTimeout = value;
					// Dropping the cached queue makes KeepAliveTimeoutQueue build a new one with
					// the new duration the next time it is read.
					m_keepAliveTimeoutQueue = null;
				}
			}
		}

		/// <summary>Nombre max de requetes acceptées durant le keep alive</summary>
		public int KeepAliveMaxCount
		{
			get { return m_keepAliveMaxCount; }
			set
			{
				// Zero is accepted. Only negative counts are rejected.
				if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), value, "Max count must be positive");
				m_keepAliveMaxCount = value;
			}
		}

		/// <summary>
		/// The queue is created on first use, with the timeout in effect at that moment.
		/// </summary>
		internal TimeoutQueue KeepAliveTimeoutQueue => m_keepAliveTimeoutQueue ?? (m_keepAliveTimeoutQueue = TimeoutManager.CreateQueue(m_keepAliveTimeout, "DspWebServer:KeepAlive"));

		public TimeSpan ClientConnectTimeout
		{
			get { return m_clientCnxTimeout; }
			set
			{
				// Zero is accepted here. Only negative timeouts are rejected.
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Timeout cannot be a negative value");
				m_clientCnxTimeout = value;
			}
		}

		internal TimeoutQueue ClientConnectTimeoutQueue => m_clientCnxTimeoutQueue ?? (m_clientCnxTimeoutQueue = TimeoutManager.CreateQueue(m_clientCnxTimeout, "DspWebServer:ClientConnect"));

		public TimeSpan ClientReceiveTimeout
		{
			get { return m_clientRecvTimeout; }
			set
			{
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Timeout cannot be a negative value");
				m_clientRecvTimeout = value;
			}
		}

		internal TimeoutQueue ClientReceiveTimeoutQueue => m_clientRecvTimeoutQueue ?? (m_clientRecvTimeoutQueue = TimeoutManager.CreateQueue(m_clientRecvTimeout, "DspWebServer:ClientRecv"));

		public TimeSpan ClientChunkReceiveTimeout
		{
			get { return m_clientChunkRecvTimeout; }
			set
			{
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Timeout cannot be a negative value");
				m_clientChunkRecvTimeout = value;
			}
		}
		internal TimeoutQueue ClientChunkReceiveTimeoutQueue => m_clientChunkRecvTimeoutQueue ?? (m_clientChunkRecvTimeoutQueue = TimeoutManager.CreateQueue(m_clientChunkRecvTimeout, "DspWebServer:ClientChunkRecv"));

		public TimeSpan ClientSendTimeout
		{
			get { return m_clientSendTimeout; }
			set
			{
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Timeout cannot be a negative value");
				m_clientSendTimeout = value;
			}
		}

		internal TimeoutQueue ClientSendTimeoutQueue => m_clientSendTimeoutQueue ?? (m_clientSendTimeoutQueue = TimeoutManager.CreateQueue(m_clientSendTimeout, "DspWebServer:ClientSend"));

		/// <summary>Liste des applications servies par ce serveur web</summary>
		public IReadOnlyList<IDspWebApplication> Applications { get { return m_applications; } }

		/// <summary>Mode d'authentification utilisé par defaut pour les applications</summary>
		public DspAuthenticationMode DefaultAuthenticationMode
		{
			get { return m_defaultAuthenticationMode; }
			set
			{
				// Values outside the enum, such as (DspAuthenticationMode)999, are rejected.
				if (!Enum.IsDefined(typeof(DspAuthenticationMode), value))
				{
					throw new ArgumentOutOfRangeException(nameof(value));
				}
				m_defaultAuthenticationMode = value;
			}
		}

		/// <summary>Gets the time provider to use. By default, should return the global clock </summary>
		public ITimeProvider Clock => m_clock ?? GlobalTime.Default;

		ITimeProvider m_clock;

		/// <summary>Specifies a special time provider for this web server instance</summary>
		/// <param name="provider"></param>
		public void SetTimeProvider(ITimeProvider provider)
		{
			// Passing null restores the global clock for Clock.
			m_clock = provider;
		}

		public DspRuntimeMode RuntimeMode { get; set; }

		/// <summary>Registers a new endpoint on this server (ex: 80, 443, ...)</summary>
		/// <param name="endPoint">Endpoint to add to this server</param>
		/// <returns>The registered endpoint</returns>
		public IDspServerEndPoint AddEndPoint(IDspServerEndPoint endPoint)
		{
			Contract.NotNull(endPoint);
			if (this.IsRunning) throw new InvalidOperationException("Cannot add end points while the server is running");

			lock (m_endPoints)
			{
				if (m_endPoints.Contains(endPoint)) throw new InvalidOperationException("This end point is already registered with this server");
				m_endPoints.Add(endPoint);
			}
			return endPoint;
		}

		/// <summary>Removes an endpoint previously added to this server</summary>
		/// <param name="endPoint">Endpoint to remove from this server</param>
		/// <returns>True if the end point was removed</returns>
		public bool RemoveEndPoint(IDspServerEndPoint endPoint)
		{
			Contract.NotNull(endPoint);
			if (this.IsRunning) throw new InvalidOperationException("Cannot add end points while the server is running");
			lock (m_endPoints)
			{
				// The primary endpoint can never be removed. Make another endpoint primary first.
				if (object.ReferenceEquals(endPoint, m_primaryEndPoint)) throw new InvalidOperationException("Cannot remove the primary end point");
				return m_endPoints.Remove(endPoint);
			}
		}

		/// <summary>Find the first endpoint that support some role</summary>
		/// <param name="roles">Required roles</param>
		/// <returns>First (primary) endpoint with these roles, or null if there is no match</returns>
		public IDspServerEndPoint FindEndPoint(DspEndPointRoles roles)
		{
			// None returns the primary endpoint. Otherwise an endpoint matches only if it has
			// every requested role bit, so an endpoint with roles A|B matches a request for A.
			if (roles == DspEndPointRoles.None) return m_primaryEndPoint;

			foreach (var e in m_endPoints)
			{
				if ((e.Roles & roles) == roles) return e;
			}
			return null;
		}

		/// <summary>Test if an application is installed on this server</summary>
		/// <param name="id">Id of the requested application</param>
		/// <returns>True if the request application is installed</returns>
		public bool HasApplication(string id)
		{
			Contract.NotNullOrEmpty(id);
			lock (m_applications)
			{
				return m_applicationById.ContainsKey(id);
			}
		}

		/// <summary>Returns an application installed on this server</summary>
		/// <param name="id">Identifier of the web application in this server</param>
		/// <returns>Instance if found, otherwise null</returns>
		public IDspWebApplication? GetApplication(string id)
		{
			Contract.NotNullOrEmpty(id);
			lock (m_applications)
			{
				return m_applicationById.TryGetValue(id, out var app) ? app : null;
			}
		}

		/// <summary>Returns an application of a known type installed on this server</summary>
		/// <param name="id">Identifier of the web application in this server</param>
		/// <returns>Instance if found, otherwise null</returns>
		public TApplication? GetApplication<TApplication>(string id)
			where TApplication : class, IDspWebApplication
		{
			Contract.NotNullOrEmpty(id);
			lock (m_applications)
			{
				if (!m_applicationById.TryGetValue(id, out var app))
				{
					return null;
				}

				// A wrong type throws instead of returning null. Null therefore only ever means
				// that no application has this id.
				if (app is not TApplication t)
				{
					throw new InvalidOperationException($"Web Application '{id}' is of type {app.GetType().Name} instead of expected {typeof(TApplication).Name}");
				}
				return t;
			}
		}

		/// <summary>Registers a new application on this server</summary>
		/// <param name="application">Application to add</param>
		private void RegisterApplication(IDspWebApplication application)
		{
			string id = application.Id;
			if (string.IsNullOrEmpty(id))
			{
				throw new InvalidOperationException("Cannot add Web Application with empty Id");
			}

			// Ids are compared ordinally, so "App" and "app" are distinct ids. Only an exact
			// duplicate is rejected.
			if (m_applicationById.ContainsKey(id))
			{
				IDspWebApplication existingApp = m_applicationById[id];
				throw ThrowHelper.InvalidOperationException($"There is already a web application named '{application.Id}' (of type {TypeHelper.GetFriendlyName(existingApp.GetType())}) registered on this server");
			}

			// Registration order is matching order in FindApplicationForRequest. An application
			// added earlier shadows later ones that accept the same request.
			m_applications.Add(application);
			m_applicationById[id] = application;

			if (Sioux.IsVerbose) Sioux.Verbose($"Web application '{application.Id}' ({TypeHelper.GetFriendlyName(application.GetType())}) added to DSP Web Server");
		}

		/// <summary>Registers a new application on this server</summary>
		/// <param name="application">Application to add</param>
		public TApplication AddApplication<TApplication>(TApplication application)
			where TApplication : class, IDspWebApplication
		{
			Contract.NotNull(application);

			lock (m_applications)
			{
				this.RegisterApplication(application);
			}

			return application;
		}

		/// <summary>Applicaton used to handle fallback requests</summary>
		public IDspWebApplication FallBackApplication { get; private set; }

		/// <summary>Sets a fallback application for requests that are no processed by regular applications</summary>
		/// <param name="application">Application that will handle requests that are not handled by other applications (should return 404). Use <c>null</c> to remove the fallback application.</param>
		public void SetFallbackApplication([CanBeNull] IDspWebApplication application)
		{
			if (application == null)
			{
				FallBackApplication = null;
			}
			else
			{
				if (FallBackApplication != null)
					throw new InvalidOperationException("There is already a fallback application registered on this server");

				FallBackApplication = application;
			}
		}

		/// <summary>Registers a callback that should be called to handle requests that exactly match the specified path</summary>
		public IDspWebApplication On(string virtualPath, Func<IDspWebContext, DspResult> handler)
		{
			Contract.NotNull(virtualPath);
			Contract.NotNull(handler);

			// The "n" format gives 32 hex digits without hyphens, so each anonymous handler gets
			// its own id.
			string appId = "APP_" + Guid.NewGuid().ToString("n");

			return AddApplication<DspSimpleApplicationHander>(new DspSimpleApplicationHander(appId, virtualPath, handler));
		}

		/// <summary>Registers a callback that should be called to handle requests that exactly match the specified path</summary>
		public IDspWebApplication On(string virtualPath, Func<IDspWebContext, Task<DspResult>> handler)
		{
			Contract.NotNull(virtualPath);
			Contract.NotNull(handler);

			string appId = "App_" + Guid.NewGuid().ToString("n");

			return AddApplication<DspSimpleApplicationHander>(new DspSimpleApplicationHander(appId, virtualPath, handler));
		}

		/// <summary>Registers multiple new applications on this server</summary>
		/// <param name="applications">List of applications to add</param>
		public void AddApplications(IEnumerable<IDspWebApplication> applications)
		{
			Contract.NotNull(applications);

			// The sequence is enumerated only once. If one application fails to register, those
			// registered before it stay registered.
			var list = (applications as ICollection<IDspWebApplication>) ?? applications.ToList();
			if (list.Count > 0)
			{
				lock (m_applications)
				{
					foreach (IDspWebApplication app in list)
					{
						this.RegisterApplication(app);
					}
				}
			}
		}

		/// <summary>Removes an previously added application fromm this server</summary>
		/// <param name="application">Application to remove</param>
		public bool RemoveApplication(IDspWebApplication application)
		{
			Contract.NotNull(application);
			lock (m_applications)
			{
				if (!m_applications.Contains(application)) return false;

				m_applications.Remove(application);
				m_applicationById.Remove(application.Id);
				if (Sioux.IsDebug) Sioux.Debug($"Web application '{application.Id}' ({TypeHelper.GetFriendlyName(application.GetType())}) removed from DSP Web Server");
				return true;
			}
		}

		/// <summary>Removes an application installed on this server given it's ID</summary>
		/// <param name="id">ID of the application to removed</param>
		public IDspWebApplication? RemoveApplication(string id)
		{
			Contract.NotNullOrEmpty(id);
			lock (m_applications)
			{
				if (!m_applicationById.TryGetValue(id, out var app)) return null;

				m_applications.Remove(app);
				m_applicationById.Remove(app.Id);
				if (Sioux.IsDebug) Sioux.Debug($"Web application '{app.Id}' ({TypeHelper.GetFriendlyName(app.GetType())}) removed from DSP Web Server");
				return app;
			}
		}

		/// <summary>Re-executed the processing of a request to a new target (typically a different application)</summary>
		/// <param name="context">Current context</param>
		/// <param name="uri">Target uri (relative to this server, ex: "/users/thomas/profile")</param>
		/// <returns>Result of the internal redirection, or null if the redirection has failed.</returns>
		public async Task<DspResult> RedirectInternally([NotNull] IDspWebContext context, string uri)
		{
			Contract.NotNull(context);
			Contract.NotNullOrEmpty(uri);

			// Redirecting to the very same virtual uri is refused outright, because it would
			// re-enter the same application.
			if (context.VirtualUri == uri)
			{
				throw new InvalidOperationException("Cannot internally redirect to the same initial uri");
			}

			var ctxx = context as DspWebContext;
			if (ctxx == null)
			{ // this is bad...
				return DspResult.AsHttp((int) HttpStatusCode.InternalServerError, "Failed to redirect request internally");
			}

			// loop limit ?
			if (ctxx.Request.RedirectedInternallyFrom != null)
			{
				return DspResult.AsHttp((int) HttpStatusCode.InternalServerError, "Too many internal redirects");
			}

			// patch request's uri
			ctxx.Request.ChangeUri(uri);

			// get new application
			var app = FindApplicationForRequest(ctxx.Request);
			if (app == null)
			{
				return DspResult.AsHttp((int) HttpStatusCode.InternalServerError, "Internal redirection unsuccessfull");
			}

			// patch context
			ctxx.SetApplication(app, true);

			// exec
			return await app.ProcessRequestAsync(ctxx);
		}

		internal IDspWebApplication? FindApplicationForRequest(DspWebRequest request)
		{
			// default Check request against all previously added applications
			foreach (IDspWebApplication app in m_applications)
			{
				try
				{
					if (app.WillHandleRequest(request))
					{
						return app;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsDebug) Sioux.Warning("Application " + app.Id + " failed to inspect request " + request.Uri, e);
				}
			}

			// otherwise, check the fallback app
			var fallback = this.FallBackApplication;
			// The fallback is consulted only when no registered application accepted the request.
			// Null means no handler, which the caller turns into a 404.
			if (fallback != null && fallback.WillHandleRequest(request))
			{
				return fallback;
			}

			// none found, will trigger a 404...
			return null;
		}

		public bool IsRunning => m_active;

		private TaskScheduler m_requestScheduler = TaskScheduler.Default;

		/// <summary>TaskScheduler utilisé pour les taches serveurs</summary>
		/// <remarks>Si default, utilise les thread du pool par défaut</remarks>
		public TaskScheduler RequestScheduler
		{
			get { return m_requestScheduler; }
			set
			{
				Contract.NotNull(value);
				this.EnsureNotRunning();
				m_requestScheduler = value;
			}
		}

		/// <summary>
		/// The source exists from construction, so the token can be read before Start. It is
		/// cancelled by Stop.
		/// </summary>
		private CancellationTokenSource m_globalCts = new();
		/// <summary>Token qui est utilisé pour canceller les requêtes en cours lors de l'arrêt du serveur</summary>
		/// <remarks>Les taches en cours devraient utilisé ce token en parallèle avec le token propre à la requête, afin de tout stopper proprement au moment de l'arrêt du serveur.</remarks>
		public CancellationToken GlobalCancellationToken => m_globalCts.Token;

		internal Task ScheduleRequest(DspWebConnection connection)
		{
			// StartNew with an async delegate yields a Task<Task>. Unwrap makes the returned task
			// finish when ProcessRequestAsync finishes, not when it merely starts. Passing the
			// connection as state avoids capturing it in a closure. If the connection's token is
			// already cancelled, the delegate never runs.
			return Task.Factory.StartNew((state) => ((DspWebConnection)state).ProcessRequestAsync(), connection, connection.Cancellation, TaskCreationOptions.DenyChildAttach, m_requestScheduler).Unwrap();
		}


		internal BufferPoolCollection BufferPools => m_bufferPools;

		/// <summary>Start the server</summary>
		public void Start()
		{
			if (m_active) throw new InvalidOperationException("DSP web server is already running");
			if (Sioux.IsDebug) Sioux.Debug("Starting DSP Web Server...");
			// A source cancelled by an earlier Stop is replaced. Otherwise GlobalCancellationToken
			// would already be cancelled when the server starts again.
			if (m_globalCts == null || m_globalCts.IsCancellationRequested)
			{
				m_globalCts = new CancellationTokenSource();
			}

			if (m_logEnabled)
			{
				CreateAndInstantiateLogWriter();
			}

			if (this.EnablePerformanceCounters)
			{
				// The instance is named after the primary endpoint's text. Two servers with the
				// same primary endpoint therefore share one counter instance name.
				m_counters = new CountersInstance(m_primaryEndPoint.ToString());
			}

			foreach(var endPoint in m_endPoints)
			{
				// Each loop iteration gets its own endPoint variable, so each subscription hands
				// sockets to its own endpoint. Subscribing before Open means sockets accepted as
				// soon as the endpoint opens already have a handler.
				var observer = RxMin.Subscribe(endPoint, (socket) => ProcessNewClient(endPoint, socket));
				m_endPointObservers[endPoint] = observer;
				if (!endPoint.Opened)
				{
					endPoint.Open();
				}
			}

			// This is set only after every endpoint has been subscribed and opened. If Open
			// throws, the server is not marked as running, and the settings guarded by
			// EnsureNotRunning stay writable.
			m_active = true;

			if (Sioux.IsInfo) Sioux.Info("DSP Web Server started");
		}

		/// <summary>Stop the server</summary>
		public void Stop()
		{
			if (Sioux.IsDebug) Sioux.Debug("Stopping DSP Web Server...");

			try
			{
				if (!m_active)
				{
					return;
				}

				// Cancellation is signalled before endpoints close and clients are aborted, so
				// running requests can see the shutdown before their sockets go away.
				if (m_globalCts != null)
				{
					m_globalCts.SafeCancel();
				}

				if (m_counters != null)
				{
					m_counters.Dispose();
				}

				if (m_endPoints != null && m_endPoints.Count > 0)
				{
					if (Sioux.IsDebug) Sioux.Debug($"Closing {m_endPoints.Count} endpoints...");
					foreach (var endPoint in m_endPoints)
					{
						endPoint?.Close();
					}
					if (Sioux.IsDebug) Sioux.Debug("All endpoints have been closed.");
				}

				if (m_endPointObservers != null && m_endPointObservers.Count > 0)
				{
					if (Sioux.IsDebug) Sioux.Debug($"Closing {m_endPointObservers.Count} endpoints observers...");

					foreach(var observer in m_endPointObservers.Values)
					{
						observer?.Dispose();
					}
					m_endPointObservers.Clear();

					if (Sioux.IsDebug) Sioux.Debug("All endpoints observers have been closed.");
				}

				//timeoute tous les clients connectes
				foreach (var client in m_clients.Values)
				{
					if (client != null && client.State != DspWebConnectionState.Disposed)
					{
						// Each abort is isolated, so one failing connection does not stop the
						// others from being aborted or the rest of the shutdown from running.
						try { client.Abort(); }
						catch (Exception e) when (!e.IsFatalError()) { }
					}
				}

				m_bufferPools.Dispose();

				if (Sioux.IsInfo) Sioux.Info("DSP Web Server stopped");
			}
			finally
			{
				// Running is cleared even if closing an endpoint, an observer or the buffer pools
				// throws. It is also cleared on the early return when the server was not running.
				m_active = false;
			}
		}

		/// <summary>Traiteur de socket accepté</summary>
		/// <param name="socket">Socket serveur qui a accepté une connexion</param>
		internal void ProcessNewClient(IDspServerEndPoint endPoint, Socket socket)
		{
			Contract.NotNull(endPoint);
			Contract.NotNull(socket);

			if (m_optimizeForMassClients)
			{ // max 4096 sockets
				// With linger enabled, Close waits up to 2 seconds for unsent data here, and up to
				// 5 seconds in the other branch, before the socket is reset.
				socket.LingerState = new LingerOption(true, 2);
				if (m_optimizeForLan)
				{
					socket.SendBufferSize = 8 * 1024;
					socket.ReceiveBufferSize = 4 * 1024;
				}
				else
				{
					// With mass clients over a WAN, each socket asks for 8712 + 5840 = 14552 bytes
					// of buffers. For 4096 sockets that is about 59.6 MB, against 12288 bytes per
					// socket (about 50 MB) in LAN mode.
					socket.SendBufferSize = 8712; //0.594 * 4096 (4096 connexions + 18%)
					socket.ReceiveBufferSize = 5840; //0.425 * 4096 (4096 connexions + 18%)
				}
			}
			else
			{
				socket.LingerState = new LingerOption(true, 5);
				if (m_optimizeForLan)
				{
					socket.SendBufferSize = 65536; // 64k for transfert over the LAN ?
					socket.ReceiveBufferSize = 32768; // 32k
				}
				else
				{
					// Without mass-client tuning, a WAN socket asks for 43560 + 29200 = 72760
					// bytes of buffers, and a LAN socket asks for 65536 + 32768 = 98304 bytes.
					socket.SendBufferSize = 43560; //0.594 * 64k (64 connexions + 18%)
					socket.ReceiveBufferSize = 29200; //0.425 * 32k (64 connexions + 18% default 64k on windows 4.2k)
				}
			}
			// Nagle's algorithm is disabled, so small responses and headers are sent at once
			// instead of waiting for an acknowledgement.
			socket.NoDelay = true;

			// on notifie le heartbeat
			this.OnSocketAccepted(endPoint, socket);

			if (Sioux.IsProfile) Sioux.Profile($"Incoming socket from {socket.RemoteEndPoint} via {endPoint}");

			if (m_clients == null) throw ThrowHelper.ObjectDisposedException(this);
			//trop de clients enregistres?
			if (m_clients.Count >= m_maxClients)
			{
				// we can maybe remove some clients that are idling...
				TryRemoveOldestInactiveClient();

				// Eviction may not free a slot, so the count is checked again before refusing. A
				// refused socket is closed without any HTTP response.
				if (m_clients.Count >= m_maxClients)
				{
					// refuse la connection (tant pis)
					if (Sioux.IsWarning) Sioux.Warning($"Refusing new web client connection: maximum of {m_maxClients:N0} reached!");
					socket.Close();
					return;
				}
			}

			var client = new DspWebConnection(this, endPoint, socket);

			// on garde une reference sur ce client
			m_clients[client.SerialId] = client;

			this.OnClientArriving(client);

			// On a reversed endpoint, the connection is treated as if it had just been kept alive.
			// It waits for its first request instead of starting request execution right away.
			if ((endPoint.Roles & DspEndPointRoles.ReverseHost) > 0)
			{
				try
				{
					if (Sioux.IsDebug) Sioux.Debug("Will wait for requests on reversed client " + client.Id + " ...");
					client.AssumeWasKeptAlive();
					client.WaitForInactiveConnectionToResume().Catch((ex) =>
					{
						// the task is already running in the background, so just need to log the exception here
						if (Sioux.IsDebug) Sioux.Debug("Unhandled execution while waiting for inactive HTTP request: [" + ex.GetType().Name + "] " + ex.Message);
					});
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// If arming the wait fails, the connection is disposed here, because nothing
					// else will drive it.
					client.Dispose();
				}
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile("Enqueuing client " + client.Id + " request...");

				// The task is not awaited. The continuation only logs, so failures never reach the
				// accepting endpoint.
				client.ExecuteAsync().Catch((ex) =>
				{
					// the task is already running in the background, so just need to log the exception here
					if (Sioux.IsDebug) Sioux.Debug("Unhandled execution while executing HTTP request: [" + ex.GetType().Name + "] " + ex.Message);
				});
			}
		}

		#region Profiling and Monitoring

		internal void OnSocketAccepted(IDspServerEndPoint endPoint, Socket socket)
		{
			Interlocked.Increment(ref m_profSocketsAccepted);
			m_counters?.ConnectionRate.Increment();
		}

		public Action<DspWebServer, DspWebConnection> OnClientArrivingHandler { get; set; }

		internal void OnClientArriving(DspWebConnection client)
		{
			Interlocked.Increment(ref m_profClientsSeen);

			var perf = m_counters;
			if (perf != null)
			{
				// The count is read after this client has been inserted into the table.
				perf.ConcurrentConnectionsCount.Set(m_clients.Count);
				perf.ConnectionRate.Increment();
			}

			this.OnClientArrivingHandler?.Invoke(this, client);
		}

		public Action<DspWebServer, DspWebContext> OnRequestStartedHandler { get; set; }

		internal void OnRequestStarted(DspWebConnection client)
		{
			Interlocked.Increment(ref m_profRequestsStarted);
			Interlocked.Increment(ref m_profRequestsInFlight);

			var perf = m_counters;
			if (perf != null)
			{
				// The in-flight value is read after the increment without a lock, so the counter
				// may briefly lag behind concurrent requests.
				perf.ConcurrentRequestsCount.Set(m_profRequestsInFlight);
				perf.RequestRate.Increment();
				perf.RequestCount.Increment();
			}

			// Any profiling mode other than Disabled or Enabled leaves the request's profiler as
			// the connection set it up.
			switch (this.ProfilingMode)
			{
				case DspProfilingMode.Disabled:
				{
					client.Context.Profiler.Stop(allowDiscard: true);
					break;
				}
				case DspProfilingMode.Enabled:
				{
					client.Context.Profiler.Start();
					break;
				}
			}

			this.OnRequestStartedHandler?.Invoke(this, client.Context);
		}

		public Action<DspWebServer, DspWebContext> OnRequestCompletedHandler { get; set; }

		internal void OnRequestCompleted(DspWebConnection client)
		{
			Interlocked.Increment(ref m_profRequestsCompleted);
			Interlocked.Decrement(ref m_profRequestsInFlight);

			Interlocked.Add(ref m_profRecvBytes, client.Metrics.RecvBytesLast);
			Interlocked.Add(ref m_profSendBytes, client.Metrics.SentBytesLast);
			// Durations are summed in ticks. ProfilingTotalDuration converts them back into a
			// TimeSpan.
			Interlocked.Add(ref m_profTotalDuration, client.DurationTotal.Ticks);

			var perf = m_counters;
			if (perf != null)
			{ // update performance counters
				perf.ConcurrentRequestsCount.Set(m_profRequestsInFlight);
				// AverageCount64 shows the sum divided by the base count. For example, requests
				// taking 10, 20 and 30 ms add 60 to this counter and 3 to the base, so the counter
				// shows 20.
				perf.RequestDuration.IncrementBy((long)client.DurationTotal.TotalMilliseconds);
				perf.RequestDurationBase.Increment();
			}

			this.OnRequestCompletedHandler?.Invoke(this, client.Context);
		}

		public Action<DspWebServer, DspWebConnection> OnClientDepartingHandler { get; set; }

		internal void OnClientDeparting(DspWebConnection client)
		{
			Interlocked.Increment(ref m_profClientsDone);
			var perf = m_counters;
			perf?.ConcurrentConnectionsCount.Set(m_clients.Count);
			this.OnClientDepartingHandler?.Invoke(this, client);
		}

		/// <summary>One-time attempt to find a client with an inactive connection and close it, to make room for a new one.</summary>
		/// <returns>True if a client connection was closed. False of no client was eligibe to be closed.</returns>
		private bool TryRemoveOldestInactiveClient()
		{
			// The chosen client can leave the KeptAlive state between the scan and the check
			// below. The scan is retried, at most 4 times, before giving up.
			int tries = 4;
			while (tries-- > 0)
			{
				DspWebConnection client = null;
				foreach (var c in m_clients.Values)
				{
					if (c.State == DspWebConnectionState.KeptAlive)
					{ // found an inactive client, find the one that is idling for the longuest duration!
						// Among the idle keep-alive connections, the one idle for the longest time
						// is evicted first.
						if (client == null || c.KeptAliveDuration > client.KeptAliveDuration) client = c;
					}
				}

				if (client == null)
				{ // out of luck!
					return false;
				}

				// found a candidate, verify its current state
				if (client.State == DspWebConnectionState.KeptAlive)
				{
					client.AbortKeepAlive();
					return true;
				}
			}

			// the client's state kept changing while we were processing it.
			return false;
		}

		/// <summary>
		/// The client is removed before OnClientDeparting, so the connections counter set there no
		/// longer counts it.
		/// </summary>
		internal bool RemoveClient(DspWebConnection client)
		{
			bool res = RemoveClient(client.SerialId);
			this.OnClientDeparting(client);
			return res;
		}

		private bool RemoveClient(long clientId)
		{
			return m_clients.TryRemove(clientId, out _);
		}

		/// <summary>Returns a snapshot of the current HTTP client connections to this server.</summary>
		/// <returns>Array of client connction objects</returns>
		public DspWebConnection[] GetConnectedClients()
		{
			return m_clients.Values.ToArray();
		}

		#endregion

		#region Simple Certificate Generator

		public static byte[] CreateNewSelfSignedCertificate(string serverName, string password, IEnumerable<string> altNames = null, string hashName = null, int keySize = 0, bool isCa = false)
		{
			Contract.NotNullOrEmpty(serverName);
			Contract.NotNull(password);
			Contract.Positive(keySize);
			// The password must be 1 to 32 characters long, and both limits are enforced before
			// any key is generated.
			if (password.Length == 0)
			{
				throw new InvalidOperationException("Empty P12 password are not supported on Windows Server 2003!");
			}
			if (password.Length > 32)
			{
				throw new InvalidOperationException("P12 password longer than 32 characters are not supported on Windows Server 2003!");
			}

			// The subject is always built as "CN=" plus the server name. The hash defaults to
			// SHA256 when none is given.
			var p12 = Renvolia.Security.Certificates.CertificateHelper.CreateNewSelfSignedP12(
				"CN=" + serverName,
				password,
				altNames?.ToArray(),
				hashName ?? "SHA256",
				keySize,
				null,
				null,
				isCa
			);

			return p12.GetBytes();
		}
		#endregion

		#region Configuration...

		public bool LogEnabled
		{
			get
			{
				return m_logEnabled;
			}

			set
			{
				m_logEnabled = value;
			}
		}

		public string LogFilePath
		{
			get
			{
				return m_logFilePath;
			}

			set
			{
				Contract.NotNull(value);
				m_logFilePath = value;
				m_logFileName = Path.GetFileName(value);
				m_logPath = Path.GetDirectoryName(value);

				// Setting the full path splits it into directory and file name, and rebuilds the
				// writer even while logging is disabled.
				CreateAndInstantiateLogWriter();
			}
		}

		public string LogFileName
		{
			get
			{
				return m_logFileName;
			}

			set
			{
				Contract.NotNull(value);
				m_logFileName = value;
				// The path is rebuilt from the current directory, which defaults to the relative
				// "./Logs".
				m_logFilePath = Path.Combine(m_logPath, m_logFileName);

				CreateAndInstantiateLogWriter();
			}
		}

		///<summary>Path to log file</summary>
		private string m_logPath = "./Logs";
		public string LogPath
		{
			get
			{
				return m_logPath;
			}

			set
			{
				Contract.NotNull(value);
				m_logPath = value;
				m_logFilePath = Path.Combine(m_logPath, m_logFileName);

				CreateAndInstantiateLogWriter();
			}
		}

		public TextWriter CustomLogger
		{
			get
			{
				return m_customLogger;
			}

			set
			{
				m_customLogger = value;
			}
		}

		///<summary>Creates the log file's writer</summary>
		///<remarks>
		///<para>The writer is only recreated if the log path or the log file name have changed.</para>
		///</remarks>
		private void CreateAndInstantiateLogWriter()
		{
			// The writer is rebuilt only when the normalized directory or the file name has
			// changed, compared without regard to case. Reassigning the same location keeps the
			// current writer.
			if (this.LogWriter == null || !string.Equals(NormalizePath(m_logPath), NormalizePath(this.LogWriter.LogPath), StringComparison.OrdinalIgnoreCase) || !string.Equals(m_logFileName, this.LogWriter.LogFileName, StringComparison.OrdinalIgnoreCase))
			{
				// 1024 * 1024 * 20 = 20,971,520 bytes. Archived files go to an "Archive" folder
				// under the log directory.
				var writerOptions = new LogWriterOptions(m_logFileName, m_logPath, 1024 * 1024 * 20/*20MB*/, 5, true, Path.Combine(m_logPath, "Archive"), 100);

				this.LogWriter = new LogWriter(writerOptions, OnLogStartResume, OnLogStartResume, OnWriteHeaders);
				this.LogWriter.Initialize();
			}
		}

		private string NormalizePath(string path)
		{
			// Trailing separators are removed and the text is upper-cased, so "C:\Logs\" and
			// "c:\logs" compare equal.
			return Path.GetFullPath(path)
			  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
			  .ToUpperInvariant();
		}

		private void OnLogStartResume(StringBuilder sb)
		{
			sb.AppendLine("#Software: " + DefaultServerAgent)
			  .AppendLine("#Version: 1.0")
			  .AppendLine($"#Date: {DateTime.Now:g}");
		}

		private void OnWriteHeaders(StringBuilder sb)
		{
			// This list of 27 space-separated fields, in W3C extended log style, must stay in the
			// exact order that LogRequestInternal writes them. Adding, removing or moving a field
			// on one side only shifts every column after it.
			sb.AppendLine(
					"#Fields: date time x-cnx-id x-cnx-req x-cnx-state c-ip cs-bytes time-taken sc-bytes sc-status cs-method cs-uri-stem cs-uri-query x-dsp-app-id cs-username cs(Content-Type) x-req-compress cs(Content-Length) sc(Content-Type) x-res-compress sc(Content-Length) x-ts-wait x-ts-parse x-ts-exec x-prof-id x-ts-lifetime cs(User-Agent)"
				);
		}
		#endregion

		/// <summary>
		/// The placeholder carries its own trailing space, so an empty field still ends with the
		/// single space that separates fields.
		/// </summary>
		private const string LOG_TOKEN_EMPTY = "- ";

		internal static void LogAppendNumber(StringBuilder sb, long value, int digits = 0)
		{
			KTL.AppendNumber(sb, value, digits);
			sb.Append(' ');
		}

		/// <summary>
		/// A null value is written as the "-" placeholder.
		/// </summary>
		internal static void LogAppendNumber(StringBuilder sb, long? value, int digits = 0)
		{
			if (value != null)
			{
				KTL.AppendNumber(sb, value.Value, digits);
				sb.Append(' ');
			}
			else
				sb.Append(LOG_TOKEN_EMPTY);
		}

		internal static void LogAppendString(StringBuilder sb, string? text, bool quoted)
		{
			if (string.IsNullOrEmpty(text))
			{
				sb.Append(LOG_TOKEN_EMPTY);
				return;
			}

			if (quoted) sb.Append('"');
			foreach (char c in text)
			{
				// Control characters and anything above 255 become '?', which keeps each entry on
				// one line and in single-byte characters. In unquoted fields, spaces become '+' so
				// they do not split the field. Quotes are doubled, so say "hi" is written as "say
				// ""hi""" when quoted.
				if (c < 32 || c > 255) sb.Append('?'); //replace unicode/junk by questionable-mark...
				else if (c == ' ') sb.Append(quoted ? ' ' : '+');
				else if (c == '"') sb.Append("\"\"");
				else sb.Append(c);
			}

			if (quoted)
			{
				sb.Append("\" ");
			}
			else
			{
				sb.Append(' ');
			}
		}

		/// <summary>Log la requete si ce n'est pas un succes ou si on est en mode trace (ou la config le demande)</summary>
		/// <param name="context">contexte associé à la réponse à logger</param>
		internal void LogRequest(DspWebContext context)
		{
			// With file logging off, entries reach the diagnostics sink only when warnings are
			// enabled. Successful requests, or requests without a status, are then logged only in
			// verbose mode.
			if (!m_logEnabled)
			{
				if (!Sioux.IsWarning) return;
				// A missing response counts as status 0, which is treated like a success.
				int statusCode = (int?) context.Response?.StatusCode ?? 0;
				if ((statusCode == 0 || (statusCode >= (int) HttpStatusCode.OK && statusCode < (int) HttpStatusCode.BadRequest)) && !Sioux.IsVerbose)
				{ // successful requests are only logged in verbose mode
					return;
				}
			}
			LogRequestInternal(context);
		}

		private void LogRequestInternal(DspWebContext context)
		{
			var connection = context.Connection;
			var request = context.Request;
			var response = context.Response;
			var user = context.GetUserOrNull()?.Identity; // can be null if no authentification
			var app = context.ApplicationInstance; // can be null if no application as matched the request
			int statusCode = (int)context.Response.StatusCode; // from outgoing response

			var text = StringBuilderCache.Acquire(128);

			// "date time " (22)
			text.Append(LogProviders.FastFormatDate(connection.Date)).Append(' ');
			text.Append(LogProviders.FastFormatTime(connection.Date)).Append(' ');

			// "x-cnx-id x-cnx-req x-cnx-state c-ip " (41)
			LogAppendNumber(text, connection.SerialId);
			// A connection that has served no request yet shows "-" instead of a count.
			if (connection.UsageCount > 0)
				LogAppendNumber(text, connection.UsageCount, 2);
			else
				text.Append(" - ");
			// These letters must follow DspWebConnectionState. Any state not listed here is
			// written as "?".
			text.Append(connection.State switch
			{
				// (must match DspWebConnectionState)
				DspWebConnectionState.KeptAlive => "K ",
				DspWebConnectionState.Aborted => "A ",
				DspWebConnectionState.Complete => "C ",
				DspWebConnectionState.Upgraded => "U ",
				DspWebConnectionState.Failed => "F ",
				_ => "? "
			});

			KTL.AppendRightAligned(text, request.RemoteAddress, 12).Append(' ');

			// "cs-bytes time-taken sc-bytes sc-status " (41)
			LogAppendNumber(text, connection.Metrics.RecvBytesLast, 7);
			KTL.AppendNumber(text, connection.DurationTotal.TotalMilliseconds, 1, 7).Append(' ');
			LogAppendNumber(text, connection.Metrics.SentBytesLast, 7);
			if (statusCode == 0)
				text.Append("--- ");
			else
				text.Append(statusCode).Append(' ');

			// "cs-method cs-uri-stem cs-uri-query x-dsp-app-id " (49*2=98)
			KTL.AppendRightAligned(text, request.HttpMethod ?? "????", 4).Append(' ');
			text.Append(request.Uri ?? "-").Append(' ');
			LogAppendString(text, request.QueryString.Value, quoted: false);
			text.Append(app == null ? "-" : app.Id).Append(' ');
			LogAppendString(text, user?.Name, quoted: true);

			// "cs(Content-Type) x-req-compress cs(Content-Length) sc(Content-Type) x-res-compress sc(Content-Length)" (54+2+=54+2+95=151)
			LogAppendString(text, request.ContentType, quoted: true);
			// "Z" marks a body that carries a content encoding.
			text.Append(request.ContentEncoding.Length > 0 ? "Z " : LOG_TOKEN_EMPTY);
			LogAppendNumber(text, request.ContentLength);

			LogAppendString(text, response.ContentType, quoted: true);
			text.Append(response.ContentEncoding.Length > 0 ? "Z " : LOG_TOKEN_EMPTY);
			// For chunked responses, the bytes actually sent are logged as the response length,
			// because no declared size is used. Otherwise the original, uncompressed size is
			// logged.
			if (response.Chunked)
				LogAppendNumber(text, connection.Metrics.SentBytesLast);
			else
				LogAppendNumber(text, response.OriginalSize);

			// "x-ts-wait x-ts-parse x-ts-exec x-prof-id x-ts-lifetime cs(User-Agent)" (17+17+17+14+12+45)
			KTL.AppendNumber(text, connection.DurationQueued.TotalMilliseconds, 3, 0).Append(' ');
			KTL.AppendNumber(text, connection.DurationProcessed.TotalMilliseconds, 3, 0).Append(' ');
			KTL.AppendNumber(text, connection.DurationExecution.TotalMilliseconds, 3, 0).Append(' ');
			LogAppendString(text, context.Profiler.Session?.Id, quoted: false);
			KTL.AppendNumber(text, connection.DurationLifetime.TotalSeconds, 2, 0).Append(' ');
			LogAppendString(text, request.UserAgent, quoted: true);
			// This drops the separator space that the last field appended.
			text.Length--;

			string s = StringBuilderCache.GetStringAndRelease(text);

			// Status 0, 2xx, 3xx and 408 are treated as routine and go to verbose output only.
			// Every other status is written as a warning.
			if (statusCode == 0 || (statusCode >= (int) HttpStatusCode.OK && statusCode < (int) HttpStatusCode.BadRequest) || statusCode == (int)HttpStatusCode.RequestTimeout)
			{
				if (Sioux.IsVerbose) Sioux.Verbose(s);
			}
			else
			{
				if (Sioux.IsWarning) Sioux.Warning(s);
			}
			if (this.m_logEnabled)
			{
				WriteToLog(s);
			}
		}

		internal void WriteToLog(string text)
		{
			// The custom writer is reached only when file logging is enabled.
			if (!this.m_logEnabled)
				return;

			try
			{
				// A write failure is reported but not rethrown, so request processing goes on, and
				// the custom writer still receives the line.
				this.LogWriter.WriteLine(text);
			}
#pragma warning disable ERP022
			catch (Exception e)
			{
				Sioux.Warning("Failed to add trace to web server log: " + e.Message);
			}
#pragma warning restore ERP022
			m_customLogger?.WriteLine(text);
		}

		public bool PacketDumpEnabled { get; set; }

		public DspReverseProxyMode ReverseProxyingMode { get; set; }

		#region Profiling...

		/// <summary>Returns the number of HTTP client currently tracked by this server.</summary>
		/// <remarks>This method is awlays thread-safe.</remarks>
		public int ClientsCount => m_clients.Count;

		/// <summary>Returns the number of HTTP requests currently being executed by the server</summary>
		/// <remarks>This method is not 100% thread-safe.</remarks>
		public int RequestsInFlight => m_profRequestsInFlight;

		/// <summary>Gets the total number of TCP sockets accepted by this server</summary>
		public long ProfilingAcceptedSockets => m_profSocketsAccepted;

		/// <summary>Gets the total number of HTTP clients served by this server</summary>
		public long ProfilingAcceptedClients => m_profClientsSeen;

		/// <summary>Gets the total number of HTTP clients that have been gracefully disconnected</summary>
		public long ProfilingCompletedClients => m_profClientsDone;

		/// <summary>Gets the total number of HTTP requests that have started to be processed by this server</summary>
		public long ProfilingStartedRequests => m_profRequestsStarted;

		/// <summary>Gets the total number of HTTP requests that have completed their processing by this server</summary>
		public long ProfilingCompletedRequests => m_profRequestsCompleted;

		/// <summary>Total number of HTTP request bytes received by this server</summary>
		public long ProfilingReceivedBytes => m_profRecvBytes;

		/// <summary>Total number of HTTP response bytes sent by this server</summary>
		public long ProfilingSentBytes => m_profSendBytes;

		/// <summary>Total accumulated duration of all HTTP requests processed by this server</summary>
		public TimeSpan ProfilingTotalDuration => TimeSpan.FromTicks(m_profTotalDuration);

		/// <summary>
		/// The in-flight count is left as it is. Requests still running will decrement it when they
		/// complete, so resetting it would drive it below zero.
		/// </summary>
		public void ProfilingClear()
		{
			m_profSocketsAccepted = 0;
			m_profClientsSeen = 0;
			m_profClientsDone = 0;
			m_profRequestsStarted = 0;
			m_profRequestsCompleted = 0;
			m_profRecvBytes = m_profSendBytes = m_profTotalDuration = 0;
		}

		public IDspWebApplication EnableWebProfilerApplication()
		{
			string appId = ProfilerController.AppId;

			// The profiler application is added only once. Later calls return the instance that is
			// already registered.
			if (!m_applicationById.ContainsKey(appId))
			{
				return AddApplication<IDspWebApplication>(ProfilerController.CreateApplication());
			}

			return m_applicationById[appId];
		}

		#endregion

		/// <summary>Default resource use when a controller returns a 'favicon' line result</summary>
		public const string DefaultFaviconResourceName = "Renvolia.Web.Hosting.Hosting.DefaultFavicon.ico";

		/// <summary>Favicon to override the default</summary>
		public byte[]? DefaultFavicon { get; set; }

		/// <summary>Revert the server to using the default favicon, if it has been overidden earlier.</summary>
		public void UseDefaultFavicon()
		{
			using (var res = typeof(DspWebServer).Assembly.GetManifestResourceStream(DefaultFaviconResourceName))
			{
				// If the resource is missing, the favicon is cleared instead of throwing.
				if (res == null)
				{ // hmmmm.......
					this.DefaultFavicon = null;
					return;
				}

				// The buffer is sized from the stream length of the embedded resource.
				var ico = new byte[res.Length];
				res.Read(ico, 0, ico.Length);

				this.DefaultFavicon = ico;
			}
		}

		private readonly DspOwinServerContext m_owinContext;

		public IOwinServerContext OwinEnvironment => m_owinContext;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// When disposing explicitly, a running server is stopped first, then every application
			// that is IDisposable is disposed and the list is cleared.
			if (disposing)
			{
				if (m_active)
				{
					Stop();
				}
				m_clients.Clear();
				lock (m_applications)
				{
					if (m_applications.Count > 0)
					{
						foreach (var app in m_applications)
						{
							(app as IDisposable)?.Dispose();
						}
						m_applications.Clear();
					}
				}

				m_globalCts?.Dispose();
			}

			// References are cleared on both the explicit and the finalizer path.
			m_primaryEndPoint = null;
			m_globalCts = null;
			m_keepAliveTimeoutQueue = null;
			m_clientRecvTimeoutQueue = null;
			m_clientSendTimeoutQueue = null;
			m_clientCnxTimeoutQueue = null;

		}

	}
}
