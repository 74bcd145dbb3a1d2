namespace Renvolia.Networking.Snmp.Networking.SNMP
{
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Logging;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;

	/// <summary>SnmpConnection represents a network SNMP manageable device</summary>
	public abstract class CommonSnmpConnection : ISnmpConnection, IDisposable
	{
		/// <summary>Default buffer size for SNMP transmissions</summary>
		private const int DefaultBufferSize = 10240;

		/// <summary>Default send timeout</summary>
		public static readonly TimeSpan DefaultSendTimeout = TimeSpan.FromSeconds(500);

		/// <summary>Default receive timeout</summary>
		public static readonly TimeSpan DefaultRecvTimeout = TimeSpan.FromSeconds(1);

		/// <summary>Default broadcast timeout</summary>
		public static readonly TimeSpan DefaultBcastTimeout = TimeSpan.FromSeconds(2);

		/// <summary>Default port for the SNMP protocol</summary>
		public static readonly int DefaultSnmpPort = 161;

		/// <summary>Default number of retries for single requests that times out.</summary>
		public static readonly int DefaultRetries = 1;

		/// <summary>Default read community (known as "public" read-only community)</summary>
		public static readonly string DefaultReadCommunity = "public";

		/// <summary>Default write community (known as "private" read-write community)</summary>
		public static readonly string DefaultWriteCommunity = "private";

		/// <summary>Exclusive lock for accessing internals</summary>
		private readonly object m_lock = new object();

		/// <summary>Remote host name (or IP)</summary>
		protected readonly string m_host;

		/// <summary>Port used on the remote host</summary>
		protected readonly int m_port;

		/// <summary>IPAddress of the remote host</summary>
		protected IPAddress m_address;

		/// <summary>True if the remote host was not specified by IP, and will need to be resolved at some point</summary>
		protected bool m_isDns;

		/// <summary>Active socket instance</summary>
		protected Socket? m_socket;

		/// <summary>Buffer size to use for SNMP transmissions</summary>
		protected int m_bufferSize = 10240;

		/// <summary>Underlying ghost image, if activated</summary>
		protected SnmpGhostImage? m_ghost;

		/// <summary>Timeout for each Send operation</summary>
		private TimeSpan m_sendTimeout = DefaultSendTimeout;

		/// <summary>Timeout for each Receive operation</summary>
		private TimeSpan m_recvTimeout;

		/// <summary>Timeout for Broadcast operations</summary>
		private TimeSpan m_broadcastTimeout = DefaultBcastTimeout;

		/// <summary>Flags indicating if the underlying socket must be reset on the next query</summary>
		protected bool m_mustReset = true;

		/// <summary>Protocol to use (udp or file)</summary>
		protected string m_protocol;

		/// <summary>True if the object has been disposed</summary>
		protected bool m_disposed = false;

		/// <summary>Number of query retries in case of timeout</summary>
		protected int m_retryCount = 1;

		/// <summary>Cumulative count of packets that have experienced failures (refused, timeout, etc...)</summary>
		protected long m_totalFailures = 0;
		/// <summary>Total count of packets sent or received</summary>
		protected long m_totalPackets = 0;

		/// <summary>Rolling count of packets sent or received, used to compute PacketLoss ratio</summary>
		/// <remarks>Used to smooth out the loss value over time</remarks>
		protected long m_avgPackets = 0;
		/// <summary>Rolling count of packets that experienced failures (refused, timeout, etc...), used to compute PacketLoss ratio</summary>
		/// <remarks>Used to smooth out the loss value over time</remarks>
		protected long m_avgFailures = 0;

		/// <summary>Number of CPU ticks spent waiting for a reply</summary>
		protected long m_totalTicks = 0;
		/// <summary>Timer starting time</summary>
		protected readonly long m_startTicks;

		/// <summary>Read community used for requests</summary>
		protected string m_readCommunity;

		/// <summary>Write community used for requests</summary>
		protected string m_writeCommunity;

		/// <summary>True if this connection uses a fake request method</summary>
		protected readonly bool m_isFake;

		/// <summary>Delegate used to generate fake requests and responses</summary>
		protected readonly Func<PduType, string, Oid[], CancellationToken, ValueTask<SnmpPacket>>? m_multipleFakeRequest;

		/// <summary>Delegate used to generate fake requests and responses</summary>
		protected readonly Func<PduType, string, Oid, CancellationToken, ValueTask<SnmpPacket>>? m_singleFakeRequest;

		/// <summary>Logger instance</summary>
		protected Logger Log;

		/// <summary>Instantiate a new SNMP connection to a remote host over UDP</summary>
		/// <param name="address">IP address or DNS resolvable name of the target SNMP Host (udp://xxx or file://)</param>
		/// <param name="port">Override the port to of the target SNMP Host (default is 161)</param>
		/// <param name="readCommunity">Read community name (default is "public")</param>
		/// <param name="writeCommunity">Write community name (default is "private")</param>
		/// <param name="recvTimeout">Timeout for receive operations (default is 1 second)</param>
		/// <param name="retries">Number of query retries if the target does not reply (default is 1)</param>
		/// <param name="logProvider">Optional log provider</param>
		protected CommonSnmpConnection(string address, int port, string? readCommunity, string? writeCommunity, TimeSpan recvTimeout, int retries, ILogProvider? logProvider = default, ArrayPool<byte>? pool = null, IDnsHelper? dnsHelper = default, Func<PduType, string, Oid[], CancellationToken, ValueTask<SnmpPacket>>? multipleFakeReq = null, Func<PduType, string, Oid, CancellationToken, ValueTask<SnmpPacket>>? singleFakeReq = null)
		{
			Contract.NotNullOrEmpty(address, nameof(address), "Address cannot be null or empty");

			this.Log = (logProvider ?? LogProviders.Default).CreateLogger("SNMP:SnmpConnection");

			m_dnsHelper = dnsHelper;
			// A null or empty community falls back to the default, and a zero or negative timeout
			// or retry count also falls back to its default.
			m_readCommunity = String.IsNullOrEmpty(readCommunity) ? DefaultReadCommunity : readCommunity;
			m_writeCommunity = String.IsNullOrEmpty(writeCommunity) ? DefaultWriteCommunity : writeCommunity;
			m_recvTimeout = recvTimeout <= TimeSpan.Zero ? DefaultRecvTimeout : recvTimeout;
			m_retryCount = retries <= 0 ? DefaultRetries : retries;
			m_multipleFakeRequest = multipleFakeReq;
			m_singleFakeRequest = singleFakeReq;
			// Fake mode requires both delegates; if only one is given, this stays false.
			m_isFake = m_multipleFakeRequest != null && m_singleFakeRequest != null;
			// This is the starting point for the elapsed time that LoadAverage divides by.
			m_startTicks = HiPerfTimer.Ticks;

			// pareil, si "udp://host" on active le proto "udp", sinon si on a "file://path" on active le proto "file"
			if (address.StartsWith("udp://", StringComparison.OrdinalIgnoreCase))
			{
				m_protocol = "udp";
				address = address.Substring(6);
			}
			else if (address.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				m_protocol = "file";
				address = address.Substring(7);
			}
			else
			{ // on considere implicitement que c'est du UDP
				// If there is no scheme, the address is used unchanged as a UDP host.
				m_protocol = "udp";
			}

			// l'adress peut etre du type "file://d:\maquette|3ms,5%{$channel}
			string? debugID = null;
			if (m_protocol == "file")
			{
				if (address.EndsWith("}", StringComparison.Ordinal))
				{ // on utilise un channel nommé pour le debug
					int pos = address.IndexOf("{$", StringComparison.Ordinal);
					if (pos >= 0)
					{
						// This drops the "{$" and the closing "}". For example, "img{$ch1}" gives
						// pos = 3 and Substring(5, 3) = "ch1", leaving "img" as the path.
						debugID = address.Substring(pos + 2, address.Length - pos - 3);
						address = address.Substring(0, pos);
					}
				}
				int index = address.IndexOf('|');
				// An index greater than 0 is required, so a leading '|' is not taken as the start
				// of the timing list. Timing entries that end in neither "ms" nor "%" are ignored.
				if (index > 0)
				{
					var avg = address.Substring(index + 1);
					address = address.Substring(0, index);
					m_ghost = new SnmpGhostImage(address);
					string[] values = avg.Split(',');
					foreach (var timing in values)
					{
						if (timing.EndsWith("ms", StringComparison.Ordinal))
						{ // moyenne de reponse en ms
							m_ghost.Roundtrip = TimeSpan.FromMilliseconds(StringConverters.ToInt32(timing.Substring(0, timing.Length - 2), 0));
						}
						if (timing.EndsWith("%", StringComparison.Ordinal))
						{ // pourcentage d'erreur
							// The percentage is scaled onto 0..Int32.MaxValue. For example, "5%"
							// gives 0.05 * 2147483647 = 107374182.
							m_ghost.ErrorRatio = (int) ((StringConverters.ToDouble(timing.Substring(0, timing.Length - 1), 0) / 100) * Int32.MaxValue);
						}
					}
				}
				else
				{
					m_ghost = new SnmpGhostImage(address);
				}
				// In file mode m_port is never assigned, so it stays 0.
				m_host = "127.0.0.1";
				m_address = IPAddress.Loopback;
			}
			else
			{ // objet physique, on utilise une vraie connection SNMP
				m_address = IPAddress.None;
				m_host = address;
				m_port = port <= 0 ? DefaultSnmpPort : port;
				// m_dnsHelper (148) and m_host (216) must be set before this call, because
				// resolution reads both. An unresolvable name makes construction fail with an
				// ArgumentException.
				var addr = InternalResolveAddress();
				if (addr == null) throw new ArgumentException("Unknown device host name '" + address + "'", nameof(address));
				m_address = addr;
			}

			// Addition to the debug channel
			if (!String.IsNullOrEmpty(debugID))
			{
				CreateDebugChannel(debugID);
			}

			m_store = pool ?? ArrayPool<byte>.Shared;

			// At this point address has lost its scheme and any timing or channel suffix. Only
			// letters, digits, '_' and '.' are kept in the log name.
			SnifferLogWriter = new LogWriter(new LogWriterOptions("netmon_snmp_" + FilterPathChars(address)));
		}

		/// <summary>Instantiates a connection to a fake SNMP device</summary>
		/// <param name="image">Source of responses</param>
		/// <param name="community">Fake community</param>
		/// <param name="recvTimeout">Timeout for receive operations (default is 1 second)</param>
		/// <param name="retries">Number of query retries if the target does not reply (default is 1)</param>
		/// <param name="channelId">ID used to debug this connection</param>
		/// <param name="logProvider">Optional log provider</param>
		protected CommonSnmpConnection(SnmpGhostImage image, string? community, TimeSpan recvTimeout, int retries, string? channelId = null, ILogProvider? logProvider = null, ArrayPool<byte>? pool = null)
		{
			Contract.NotNull(image);

			this.Log = (logProvider ?? LogProviders.Default).CreateLogger("SNMP:SnmpConnection");

			m_readCommunity = String.IsNullOrEmpty(community) ? DefaultReadCommunity : community;
			// A custom community is used for both reads and writes. Only the default read
			// community is paired with the default write community.
			m_writeCommunity = m_readCommunity == DefaultReadCommunity ? DefaultWriteCommunity : m_readCommunity;
			m_recvTimeout = recvTimeout <= TimeSpan.Zero ? DefaultRecvTimeout : recvTimeout;
			m_retryCount = retries <= 0 ? DefaultRetries : retries;
			m_protocol = "file";
			m_ghost = image;
			m_host = "127.0.0.1";
			m_address = IPAddress.Loopback;

			if (!String.IsNullOrEmpty(channelId))
			{
				CreateDebugChannel(channelId);
			}

			m_store = pool ?? ArrayPool<byte>.Shared;

			m_dnsHelper = null;

			SnifferLogWriter = new LogWriter(new LogWriterOptions("netmon_snmp_" + FilterPathChars(image.Path)));
		}

		/// <summary>Helper method that will pass a request over a Ghost connection</summary>
		private async Task<Slice> ProcessGhostRequestAsync(Slice rawRequest, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			IncPackets();
			//simulation d'une latence réseau

			long ticks = HiPerfTimer.Ticks;

			byte[] buffer = m_store.Rent(m_bufferSize);
			Slice response = m_ghost!.Process(rawRequest, buffer);
			// Only the image's processing time is added to m_totalTicks. The simulated timeout
			// delay is not counted.
			m_totalTicks += (HiPerfTimer.Ticks - ticks);
			// A null array means the image simulated a timeout. The rented buffer is returned, and
			// the full receive timeout is awaited before throwing, so callers see the same delay
			// as a real timeout.
			if (response.Array == null)
			{ // ghost timeout, on attend la latence maximale
				m_store.Return(buffer);
				await Task.Delay(m_recvTimeout, ct);
				IncFailures();
				throw new SocketException((int)SocketError.TimedOut);
			}
			// On success the caller owns the rented buffer behind the returned slice.
			return response;
		}

		/// <summary>Helper method that will pass a request over a Ghost connection</summary>
		private Slice ProcessGhostRequest(Slice rawRequest)
		{
			IncPackets();
			//simulation d'une latence réseau

			long x = HiPerfTimer.Ticks;

			byte[] buffer = m_store.Rent(m_bufferSize);
			var response = m_ghost!.Process(rawRequest, buffer);
			// The synchronous ghost path returns the request array to the pool, just as the UDP
			// path does.
			m_store.Return(rawRequest.Array!);
			m_totalTicks += (HiPerfTimer.Ticks - x);
			if (response.Array == null)
			{ // ghost timeout, on attend la latence maximale
				m_store.Return(buffer);
				System.Threading.Thread.Sleep(m_recvTimeout);
				IncFailures();
				throw new SocketException((int)SocketError.TimedOut);
			}
			return response;
		}

		private void IncPackets()
		{
			Interlocked.Increment(ref m_totalPackets);
			// When the rolling packet count reaches 512, both rolling counters are divided by 4.
			// This keeps their ratio and lets older history fade. For example, 512 packets with 40
			// failures become 128 and 10, which is still about 7.8%.
			if (Interlocked.Increment(ref m_avgPackets) == 512)
			{ // rolling average!
				m_avgPackets = Interlocked.Read(ref m_avgPackets) >> 2;
				m_avgFailures = Interlocked.Read(ref m_avgFailures) >> 2;
			}
		}

		/// <summary>Increments the received failure count, and the averaged fail ratio</summary>
		protected void IncFailures()
		{
			Interlocked.Increment(ref m_totalFailures);
			Interlocked.Increment(ref m_avgFailures);
		}

		internal void CreateDebugChannel(string id)
		{
			Contract.NotNullOrEmpty(id);

			if (s_debugChannels == null)
			{
				s_debugChannels = new Dictionary<string, ISnmpConnection>();
			}
			m_debugChannelId = id;
			// The dictionary is static and shared by all connections; registering an existing id
			// replaces the previous connection.
			s_debugChannels[id] = this;
			if (Log.IsProfile) Log.Profile(String.Format("Added named connection {0} to debug channel {1}", this, id));
		}

		/// <summary>Id of the channel used to debug this channel</summary>
		private string? m_debugChannelId;

		internal string? DebugChannelId => m_debugChannelId;

		/// <summary>Debug dictionary that can store a repository of debuggable SNMP connections</summary>
		private static Dictionary<string, ISnmpConnection>? s_debugChannels = null;

		/// <summary>Lookup a Debug Channel</summary>
		/// <param name="id">Channel unique ID</param>
		/// <returns>Connection instance if found</returns>
		public static ISnmpConnection? GetDebugChannel(string id)
		{
			Contract.NotNullOrEmpty(id);

			if (s_debugChannels == null)
				return null;
			if (!s_debugChannels.TryGetValue(id, out var cnx))
				return null;
			return cnx;
		}

		/// <summary>Activates of deactivates the sniffer on this connection</summary>
		public bool IsSnifferEnabled { get; set; }
		/// <summary>Writer used to record all network operations for this channel in debug mode</summary>
		public LogWriter? SnifferLogWriter { get; set; }
		/// <summary>Unique Id for the connection, when sniffing</summary>
		public string? SnifferName { get; set; }

		/// <summary>Last time an sniffed operation took place</summary>
		private DateTime m_snifferLast = DateTime.MinValue;

		/// <summary>Writes a new trace in the optional sniffer</summary>
		protected void Sniff(string format, params object[] args)
		{
			Sniff(String.Format(CultureInfo.InvariantCulture, format, args));
		}

		/// <summary>Writes a new trace in the optional sniffer</summary>
		protected void Sniff(string msg)
		{
			// Sniffing must never break a request, so every non-fatal exception is swallowed.
			if (!IsSnifferEnabled || SnifferLogWriter is null) return;
			try
			{
				var now = DateTime.Now;
				if (m_snifferLast == DateTime.MinValue)
				{ // 1st log line!
					SnifferLogWriter.WriteLine($"# ----- Starting new SnmpConnection to {m_host} ({m_address}:{m_port}) with community '{this.ReadCommunity}' -----");
				}
				else
				{
					var ellapsed = now.Subtract(m_snifferLast);
					// A separator line marks gaps of at least one second between sniffed
					// operations.
					if (ellapsed.TotalSeconds >= 1)
					{
						SnifferLogWriter.WriteLine($"# ---------------- {ellapsed.TotalSeconds:N1} s ----------------");
					}
				}
				if (String.IsNullOrEmpty(SnifferName))
				{
					SnifferLogWriter.WriteLine(LogProviders.FastFormatTime(now) + " " + msg);
				}
				else
				{
					SnifferLogWriter.WriteLine(LogProviders.FastFormatTime(now) + " [" + SnifferName + "] " + msg);
				}
				m_snifferLast = now;
			}
			catch(Exception e) when (!e.IsFatalError())
			{
			}
		}

		/// <summary>Returns a version of an host name that can be used as part of a filename</summary>
		/// <param name="value">Host name</param>
		/// <returns>Path-character filtered version of the host name</returns>
		public static string FilterPathChars(string value)
		{
			if (String.IsNullOrEmpty(value)) return value;
			var res = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				// Only ASCII letters, digits, '_' and '.' survive. For example, "d:\maquette"
				// becomes "dmaquette". A null or empty value is returned as is.
				if ("0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_.".IndexOf(c) >= 0) res.Append(c);
			}
			return res.ToString();
		}

		/// <summary>Changes the ghost image used by this connection.</summary>
		/// <param name="path">the file path of the new ghost image file</param>
		public void SetNewGhostImage(string path)
		{
			Contract.NotNull(path);
			if (m_socket != null && m_ghost == null) throw new InvalidOperationException("ChangeImage can be called only on Ghost connections");
			// A failed load is only logged, and the connection keeps whatever the image currently
			// holds.
			if (!m_ghost!.Load(path))
			{
				if (Log.IsWarning) Log.Warning("Ghost image load failed for " + path);
			}
			else
			{
				if (Log.IsProfile) Log.Profile("Changed ghost image to " + path);
			}
		}

		public bool Test(out string? error)
		{
			try
			{
				if (IsSnifferEnabled) Sniff("# Testing connection...");
				// Only an authorization error counts as a failed test. A reply carrying any other
				// error status still returns true.
				if (this.Get(Oid.Base).ErrorStatus == SnmpError.authorizationError)
				{
					error = "authentication error";
					return false;
				}
				if (IsSnifferEnabled) Sniff("# Test successful");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (IsSnifferEnabled) Sniff("# Test failed!");
				error = e.Message;
				return false;
			}
			error = null;
			return true;
		}

		public async Task<(bool Conneected, string? Error)> TestAsync()
		{
			try
			{
				if (IsSnifferEnabled) Sniff("# Testing connection...");
				if ((await this.GetAsync(Oid.Base).ConfigureAwait(false)).ErrorStatus == SnmpError.authorizationError)
				{
					return (false, "authentication_error");
				}
				if (IsSnifferEnabled) Sniff("# Test successful");
			}
			catch (Exception e)
			{
				if (IsSnifferEnabled) Sniff("# Test failed!");
				return (false, e.Message);
			}
			return (true, null);
		}

		/// <summary>Returns true if specified port is used by a protocol that is known to send broadcasts answers.
		/// In that case, we will tolerate messaged on that port even if they do not come from the expected IP ext point</summary>
		/// <param name="port">Port number to test</param>
		/// <returns>True if this port is known to used for UDP broadcasts</returns>
		private static bool IsKnownBroadcastUdpPort(int port)
		{
			if (port == 54915)
			{ // We can safely ignore received message that come from this UDP source port
				return true;
			}
			return false;
		}

		#region IDnsHelper ..

		/// <summary>Optional DNS lookup helper, that is shared between all SNMP connections to the same host</summary>
		private readonly IDnsHelper? m_dnsHelper;

		#endregion

		/// <summary>Attempts to resolve a textual address into its IP format</summary>
		private IPAddress? InternalResolveAddress()
		{
			if (String.IsNullOrEmpty(m_host))
			{
				return null;
			}

			string host = m_host;
			// A name that is not an IP address marks the connection as DNS-based, which allows
			// later re-resolution in SetInternals.
			if (!IPAddressHelpers.IsValidIP(host))
			{ // it is a host name, not an IP address
				m_isDns = true;
				if (m_dnsHelper is not null)
				{
					host = m_dnsHelper.GetHostIp(host, false);
				}
				else
				{ // no dns helper
					host = IPAddressHelpers.GetPreferredAddress(Dns.GetHostEntry(host).AddressList)?.ToString()!;
				}
				if (host == null)
				{
					return null;
				}
				// A helper that hands back the name itself is treated as unable to resolve it.
				if (host == m_host)
				{ // we cannot solve the IP address of this host. This generally means that our DNS resolver does not have it in cache, and cannot query any DNS servers.
					return null;
				}
			}
			if (!IPAddress.TryParse(host, out var addr)) return null;
			// Wildcard and "none" addresses are rejected, so the constructor throws and OpenSocket
			// never targets them.
			if (addr == null || addr.Equals(IPAddress.None) || addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6None) || addr.Equals(IPAddress.IPv6Any)) return null;
			return addr;
		}

		/// <summary>
		/// This always throws, after counting a failure and forcing a socket rebuild on the next
		/// request.
		/// </summary>
		internal void NotifyPacketMismatch(int packetId, int responsePacketId)
		{
			IncFailures();
			string msg = String.Format("Packet ID mismatch between request and response from {0} ({1} != {2})", m_host, packetId, responsePacketId);
			m_mustReset = true;

			throw new ProtocolViolationException(msg);
		}

		/// <summary>Exception type alert emitters</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", "CommonSnmpConnection");

		public override string ToString()
		{
			if (m_ghost != null)
				return "file://" + m_ghost.Path;
			else
				return "udp://" + m_host + (m_port == 161 ? ":161" : ":" + m_port.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Base method for making SNMP requests</summary>
		/// <param name="rawRequest">Raw request, ready to be sent.</param>
		/// <returns>Raw response</returns>
		protected Slice RequestCore(Slice rawRequest)
		{
			if (rawRequest.IsNull) throw new ArgumentNullException(nameof(rawRequest));

			if (m_ghost != null)
			{ // ghost image
				return ProcessGhostRequest(rawRequest);
			}

			var client = new IPEndPoint(m_address, m_port);
			// The lock keeps a send and its receive together, so one caller cannot consume another
			// caller's reply. The ghost path above runs outside the lock.
			lock (m_lock)
			{
				try
				{
					if (m_mustReset || m_socket == null)
					{
						Reset();
					}

					IncPackets();
					m_socket!.SendTo(rawRequest.Array!, rawRequest.Offset, rawRequest.Count, SocketFlags.None, client);
				}
				catch
				{
					IncFailures();
					m_mustReset = true;
					throw;
				}
				finally
				{
					// The request array goes back to m_store whether or not the send succeeds, so
					// the caller gives up ownership on entry and the array must come from this
					// same pool.
					m_store.Return(rawRequest.Array!);
				}
				var buffer = m_store.Rent(m_bufferSize);
				try
				{
					int received;
					EndPoint remoteClient = client;
					int foreignPackets = 10;
					while (true)
					{
						received = m_socket!.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteClient);
						var remote = (IPEndPoint)remoteClient;
						if (!client.Address.Equals(remote.Address) || client.Port != remote.Port)
						{
							// Datagrams from this source port are still discarded like any other
							// foreign reply; the only difference is that no profile line is
							// logged.
							if (!IsKnownBroadcastUdpPort(remote.Port))
							{
								if (Log.IsProfile) Log.Profile($"RecvFrom received a reply from {remoteClient} while expecting an answer from {client}");
							}
							// ReceiveFrom overwrites the endpoint passed by ref, so it is reset to
							// the target before the next receive.
							remoteClient = client;
							// The post-decrement allows ten foreign datagrams to be discarded; the
							// eleventh ends the request with an exception that wraps a TimedOut
							// SocketException.
							if (foreignPackets-- <= 0)
							{
								throw new InvalidOperationException($"Received too many foreign UDP packets not coming from {client}", new SocketException((int)SocketError.TimedOut));
							}
							continue;
						}

						break;
					}
					// The caller owns the rented buffer behind this slice and must return it to
					// m_store.
					return buffer.AsSlice(0, received);
				}
				catch
				{
					// A receive timeout from the socket's ReceiveTimeout option ends up here. It
					// is counted as a failure and forces a socket rebuild.
					IncFailures();
					m_mustReset = true;
					m_store.Return(buffer);
					throw;
				}
			}
		}

		/// <summary>Resets connection after failure</summary>
		public void Reset()
		{
			// ne pas utiliser en mode "ghost"
			if (m_ghost != null) return;

			// Reset is a no-op in ghost mode. It also clears m_disposed, so a request made after
			// Dispose opens a new socket.
			m_socket?.Close();

			m_socket = null;

			SetInternals();
			m_mustReset = false;
			m_disposed = false;
		}

		/// <summary>Instantiate UDP socket</summary>
		private void SetInternals()
		{
			if (m_ghost != null) return;

			if (m_socket != null)
			{
				try
				{
					m_socket.Close();
				}
				catch (ObjectDisposedException)
				{ /* timeout */}
			}

			// remet a jour l'adresse si elle n'as pas encore ete resolue, ou si elle est cachee
			bool tryResolveAddress = m_isDns && (m_address == null || m_address.Equals(IPAddress.None) || m_address.Equals(IPAddress.IPv6None));

			// si on a eu plus que X fois une failure de timeout sur ce point precis ...
			long count = m_totalFailures;
			// laisser passer un peu plus de timeout pour les premiers retry afin de privilegier une ip connue d'un host non disponible (shutdown/suspend/...)
			int mask = count < 100 ? 0xF : count < 1000 ? 0x3F : count < 4000 ? 0x7F : count < 8000 ? 0xFF : count < 16000 ? 0xFFF : 0xFFFF;
			// echec silencieux de X% des paquets pour reevaluer l'adresse du host
			if (count > 0 && (count & mask) == 0)
			{ // force un retry de resolution d'ip
				if (Log.IsWarning) Log.Warning("SNMP down " + m_host + " ! (#" + count.ToString(CultureInfo.InvariantCulture) + ")");
				if (m_isDns)
				{ // l'url a ete utilisée en tant que DNS, a priori, on force un refresh
					// Re-resolution happens only for DNS names; a host given as an IP only gets
					// the warning.
					tryResolveAddress = true;
					// le DNS helper doit aussi oublier notre host
					m_dnsHelper?.ForgetAbout(m_host);
				}
			}

			if (tryResolveAddress)
			{ // on doit refaire un ip, et verifier qqchose ....
				var addr = InternalResolveAddress();
				// If resolution fails, the last known address is kept, so the next socket still
				// targets the previous IP.
				if (addr != null && !addr.Equals(m_address))
				{ // on a finalement une autre addresse que celle qu'on avait en cache ...
					if (Log.IsInfo)
					{
						if (m_address != null)
							Log.Info($"SNMP IP address has changed from {m_address} to {addr} for {m_host}");
						else
							Log.Info($"SNMP got IP address {addr} for {m_host}");
					}
					m_address = addr;
				}
			}

			// (re)create our socket
			m_socket = OpenSocket();
		}

		/// <summary>Create a new socket for our protocol</summary>
		private Socket OpenSocket()
		{
			// The socket's address family follows the target, so IPv4 and IPv6 hosts both work.
			if (m_address is null || m_address.Equals(IPAddress.None) || m_address.Equals(IPAddress.IPv6None))
				throw new InvalidOperationException("Does not have a valid IP address for target host " + m_host);

			var socket = new Socket(m_address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			// Both timeouts are in milliseconds and apply to the synchronous SendTo and
			// ReceiveFrom. With the default send timeout of 500 s, that is 500000 ms.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, (int)m_sendTimeout.TotalMilliseconds);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)m_recvTimeout.TotalMilliseconds);
			return socket;
		}

		/// <summary>Timeout for each Receive operation</summary>
		public TimeSpan RecvTimeout
		{
			[DebuggerStepThrough]
			get => m_recvTimeout;
			[DebuggerStepThrough]
			set
			{
				if (value != m_recvTimeout)
				{ // must reset the socket
					m_recvTimeout = value;
					// Changing the timeout forces a new socket with the new ReceiveTimeout.
					// Dropping the queue makes it be recreated with the new duration.
					m_mustReset = true;
					m_recvTimeoutQueue = null;
				}
			}
		}

		/// <summary>Timeout for all broadcast requests</summary>
		public TimeSpan BcastTimeout
		{
			[DebuggerStepThrough]
			get => m_broadcastTimeout;
			[DebuggerStepThrough]
			set
			{
				if (value != m_broadcastTimeout)
				{
					// Only the queue is dropped, because the socket does not use the broadcast
					// timeout.
					m_broadcastTimeout = value;
					m_broadcastTimeoutQueue = null;
				}
			}
		}

		/// <summary>Returns the socket used by this connection instance</summary>
		public Socket? Socket
		{
			[DebuggerStepThrough]
			get { return m_socket; }
		}

		/// <summary>Remote host name or textual IP address</summary>
		public string Host
		{
			[DebuggerStepThrough]
			get { return m_host; }
		}

		/// <summary>IP address of the remote host</summary>
		public IPAddress? Address
		{
			[DebuggerStepThrough]
			get { return m_address; }
		}

		/// <summary>Port of the remote SNMP host</summary>
		public int Port
		{
			[DebuggerStepThrough]
			get { return m_port; }
		}

		/// <summary>Community used for reads</summary>
		public string ReadCommunity
		{
			[DebuggerStepThrough]
			get { return m_readCommunity ?? DefaultReadCommunity; }
			[DebuggerStepThrough]
			set { m_readCommunity = value; }
		}

		/// <summary>Community used for writes</summary>
		public string WriteCommunity
		{
			[DebuggerStepThrough]
			get { return m_writeCommunity ?? DefaultWriteCommunity; }
			[DebuggerStepThrough]
			set { m_writeCommunity = value; }
		}

		/// <summary>Number of retries for each request</summary>
		public int Retries
		{
			[DebuggerStepThrough]
			get { return m_retryCount; }
			set
			{
				// Unlike the constructor, which maps 0 or less to the default, this setter throws.
				if (value < 1) throw new ArgumentException("Retry count must be 1 or more", nameof(value));
				m_retryCount = value;
			}
		}

		/// <summary>Total Number of packets sent to, or received from, this device</summary>
		public long TotalPackets
		{
			[DebuggerStepThrough]
			get { return Interlocked.Read(ref m_totalPackets); }
		}

		/// <summary>Total number of packet that did not expect a response (timeout, error, ...), since the creation of this pool.</summary>
		public long TotalFailures
		{
			[DebuggerStepThrough]
			get { return Interlocked.Read(ref m_totalFailures); }
		}

		/// <summary>Ratio of packets that did not receive an answer, for the last 512 packets exchanged</summary>
		public double PacketLoss
		{
			[DebuggerStepThrough] get
			{
				long total = Interlocked.Read(ref m_avgPackets);
				long fails = Interlocked.Read(ref m_avgFailures);
				// This is a rolling ratio. For example, 10 failures out of 128 packets gives about
				// 0.078. It is 0 before any packet.
				return total != 0 ? (double)fails / total : 0;
			}
		}

		/// <summary>Returns the ratio between the time spent waiting for packets, and calling code. Large values means that this device does not reply instantly most likely because of a long transit time, or lots of retries.</summary>
		public double LoadAverage
		{
			get
			{
				if (m_totalPackets == 0)
					return 0;
				// The ratio compares accumulated m_totalTicks with the ticks elapsed since
				// construction.
				return (m_totalTicks) / (double)(HiPerfTimer.Ticks - m_startTicks);
			}
		}

		/// <summary>Closes the socket and releases the connection</summary>
		public void Dispose()
		{
			m_disposed = true;
			// remove the connection from the debug channel
			if (m_debugChannelId != null)
			{
				s_debugChannels?.Remove(m_debugChannelId);
			}

			// Under the lock, the socket is never closed while a synchronous request is using it.
			lock (m_lock)
			{
				if (m_socket != null)
				{
					m_socket.Close();
					m_mustReset = true;
				}
			}

			m_ghost = null;
			m_socket = null;
		}

		internal bool IsDisposed { get { return m_disposed; } }

		public abstract ISnmpPacket Get(Oid oid);

		public abstract Task<ISnmpPacket> GetAsync(Oid oid, CancellationToken ct = default);

		public abstract ISnmpPacket GetNext(Oid oid);

		public abstract Task<ISnmpPacket> GetNextAsync(Oid oid, CancellationToken ct = default);

		public abstract ISnmpPacket Get(Oid[] oids);

		public abstract Task<ISnmpPacket> GetAsync(IEnumerable<Oid> oids, CancellationToken ct = default);

		public abstract ISnmpPacket GetNext(Oid[] oids);

		public abstract Task<ISnmpPacket> GetNextAsync(IEnumerable<Oid> oids, CancellationToken ct = default);

		public abstract ISnmpPacket Set(Oid oid, string value);

		public abstract Task<ISnmpPacket> SetAsync(Oid oid, string value, CancellationToken ct = default);

		public abstract ISnmpPacket Set(Oid oid, int value);

		public abstract Task<ISnmpPacket> SetAsync(Oid oid, int value, CancellationToken ct = default);

		public abstract ISnmpPacket Set(Oid oid, bool value);

		public abstract Task<ISnmpPacket> SetAsync(Oid oid, bool value, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, string>> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, string Value)> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, int>> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, int Value)> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, bool>> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, bool Value)> list, CancellationToken ct = default);

		public abstract Task<ISnmpPacket> SetAsync(SnmpDataBlock[] dataBlocks, CancellationToken ct = default);

		public abstract string? GetString(Oid oid, Encoding? encoding = default);

		public abstract int GetInt(Oid oid);

		public abstract int[] GetIntArray(Oid oid);

		public abstract DateTime GetDate(Oid oid);

		public abstract Oid GetOid(Oid oid);

		public abstract List<ISnmpPacket> Walk(Oid reqOid);

		public abstract Task<List<ISnmpPacket>> WalkAsync(Oid reqOid, CancellationToken ct = default);

		public abstract Task<ISnmpDataBlock?> WalkFirstOrDefault(Oid root, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct = default);

		public abstract Dictionary<string, ISnmpPacket> BroadcastGetNext(Oid[] oids);

		public abstract Dictionary<string, ISnmpPacket> Broadcast(SnmpPacket packet, TimeSpan timeout);

		/// <summary>Timeout queue for all sent packets across all connections</summary>
		private TimeoutQueue? m_sendTimeoutQueue;

		/// <summary>Timeout queue for all packet reception across all connections</summary>
		private TimeoutQueue? m_recvTimeoutQueue;

		/// <summary>Timeout queue for all broadcast requests</summary>
		private TimeoutQueue? m_broadcastTimeoutQueue;

		internal TimeoutQueue SendTimeoutQueue
		{
			[DebuggerStepThrough]
			get { return m_sendTimeoutQueue ?? (m_sendTimeoutQueue = TimeoutManager.CreateQueue(m_sendTimeout, "SnmpConnection:Send:" + this.ToString())); }
		}

		internal TimeoutQueue RecvTimeoutQueue
		{
			[DebuggerStepThrough]
			get { return m_recvTimeoutQueue ?? (m_recvTimeoutQueue = TimeoutManager.CreateQueue(m_recvTimeout, "SnmpConnection:Recv:" + this.ToString())); }
		}

		internal TimeoutQueue BroadcastTimeoutQueue
		{
			[DebuggerStepThrough]
			get { return m_broadcastTimeoutQueue ?? (m_broadcastTimeoutQueue = TimeoutManager.CreateQueue(m_broadcastTimeout, "SnmpConnection:Boradcast:" + this.ToString())); }
		}

		/// <summary>Starts sending a datagram to the target end point</summary>
		private static readonly Func<CommonSnmpConnection, Socket, SendToArgs, AsyncCallback, object, IAsyncResult> s_beginSendTo = (cnx, sok, args, callback, state) => sok.BeginSendTo(args.Buffer.Array!, args.Buffer.Offset, args.Buffer.Count, SocketFlags.None, args.EndPoint, callback, state);

		/// <summary>Completes sending a datagram</summary>
		private static readonly Func<CommonSnmpConnection, Socket, bool, IAsyncResult, int> s_endSendTo = (cnx, sok, aborted, iar) => sok.EndSendTo(iar);

		/// <summary>Aborts a pending socket operation by closing the socket</summary>
		private static readonly Action<CommonSnmpConnection, Socket> s_abortSocket = (cnx, sok) => { sok.Close(); };

		/// <summary>Helper method that wraps common code to ensure that the current request is always synchronized</summary>
		/// <param name="rawRequest">Raw data to send for our request</param>
		/// <returns>Raw data of the first response</returns>
		protected async Task<Slice> RequestCoreAsync(Slice rawRequest, CancellationToken ct)
		{
			Contract.NotNull(rawRequest.Array, nameof(rawRequest));

			ct.ThrowIfCancellationRequested();
			if (m_ghost != null)
			{ // ghost image
				return await ProcessGhostRequestAsync(rawRequest, ct).ConfigureAwait(false);
			}

			// The socket is rebuilt before the send whenever a previous failure or a timeout
			// change has flagged it.
			var targetEndPoint = new IPEndPoint(m_address!, m_port);
			try
			{
				if (m_mustReset || m_socket == null)
				{
					Reset();
				}

				IncPackets();

				using var timeout = new TimeoutTokenSource(this.SendTimeoutQueue, ct);

				await timeout.ExecuteAsync(
					this,
					m_socket!,
					new SendToArgs(rawRequest, targetEndPoint),
					s_beginSendTo,
					s_endSendTo,
					s_abortSocket,
					TaskCreationOptions.None
				).ConfigureAwait(false);
			}
			catch (Exception)
			{
				IncFailures();
				m_mustReset = true;
				throw;
			}
			finally
			{
				// The request array is returned to m_store even when the send fails or times out,
				// so callers must not reuse rawRequest after this call.
				m_store.Return(rawRequest.Array);
			}

			var buffer = m_store.Rent(m_bufferSize);
			try
			{
				int received;

				//loop pour répondre
				using (var timeout = new TimeoutTokenSource(this.RecvTimeoutQueue, ct))
				{
					EndPoint responseEndPoint = targetEndPoint;
					while (true)
					{
						received = await timeout.StartNewAsync(
							this,
							m_socket!,
							buffer.AsSlice(),
							(cnx, sok, args, callback, state) => sok.BeginReceiveFrom(args.Array!, args.Offset, args.Count, SocketFlags.None, ref responseEndPoint, callback, state),
							(cnx, sok, aborted, iar) => sok.EndReceiveFrom(iar, ref responseEndPoint),
							s_abortSocket,
							TaskCreationOptions.None
						).ConfigureAwait(false);

						var remote = (IPEndPoint)responseEndPoint;
						if (targetEndPoint.Port == remote.Port && targetEndPoint.Address.Equals(remote.Address))
						{
							break;
						}

						if (!IsKnownBroadcastUdpPort(remote.Port))
						{ // An error occured on an unknown UDP port!
							if (Log.IsProfile) Log.Profile(String.Format("RecvFrom received a reply from {0} while expecting an answer from {1}", responseEndPoint, targetEndPoint));
						}
						// EndReceiveFrom overwrites responseEndPoint, so it is reset to the target
						// before a foreign datagram is discarded and the receive is started again.
						responseEndPoint = targetEndPoint;
					}
				}
				// The caller owns the rented buffer behind this slice and must return it to
				// m_store.
				return buffer.AsSlice(0, received);
			}
			catch
			{
				// Any failure, including a timeout that aborted by closing the socket, sets
				// m_mustReset, so the next request opens a new socket.
				IncFailures();
				m_mustReset = true;
				m_store.Return(buffer);
				throw;
			}
		}

		/// <summary>
		/// This bundles the buffer and endpoint so the static begin-send delegate can get them
		/// without capturing anything.
		/// </summary>
		private struct SendToArgs
		{
			public readonly Slice Buffer;
			public readonly EndPoint EndPoint;

			public SendToArgs(Slice buffer, EndPoint endPoint)
			{
				this.Buffer = buffer;
				this.EndPoint = endPoint;
			}
		}

		/// <summary>Pool of fixed-size byte buffer</summary>
		protected readonly System.Buffers.ArrayPool<byte> m_store;
	}

}
