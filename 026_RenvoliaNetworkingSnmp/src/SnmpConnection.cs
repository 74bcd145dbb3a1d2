#pragma warning disable 618

namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Networking.Snmp.Networking.SNMP;
	using Renvolia.Tools;

	/// <summary>Represents a communication stream with an SNMP device</summary>
	[DebuggerDisplay("{m_protocol}, Host={m_host}, IP={m_address}, Port={m_port}, Retries={m_retryCount}, {m_debugChannelId}")]
	public sealed class SnmpConnection : CommonSnmpConnection
	{
		#region Factory Methods...

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <remarks>Default port will 161, Default timeout will be 5s, and 1 retry, Public read and write access</remarks>
		public static SnmpConnection Create(string address)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, DefaultSnmpPort, DefaultReadCommunity, DefaultWriteCommunity, DefaultRecvTimeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <remarks>Default port will 161, Default timeout will be 5s, and 1 retry, Public read and write access</remarks>
		public static SnmpConnection Create(string address, string community)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, DefaultSnmpPort, community, null, DefaultRecvTimeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address "host1.domain.com", "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="port">SNMP port (default 161)</param>
		/// <remarks>Default timeout will be 5s and 1 retry, Public read and write access</remarks>
		public static SnmpConnection Create(string address, int port)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, port, DefaultReadCommunity, DefaultWriteCommunity, DefaultRecvTimeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="port">SNMP port (default 161)</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <remarks>Default timeout will be 5s, and 1 retry, Public read and write access</remarks>
		public static SnmpConnection Create(string address, int port, string community)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, port, community, null, DefaultRecvTimeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="port">SNMP port (default 161)</param>
		/// <param name="timeout">Custom response timeout</param>
		/// <remarks>1 retry, Public read access</remarks>
		public static SnmpConnection Create(string address, int port, TimeSpan timeout)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, port, DefaultReadCommunity, null, timeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <param name="timeout">Custom response timeout</param>
		/// <remarks>Default port will 161, and 1 retry</remarks>
		public static SnmpConnection Create(string address, string community, TimeSpan timeout)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, DefaultSnmpPort, community, null, timeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address: "127.0.0.1", "192.168.0.1#161", "listen://127.0.0.1", "listen://192.168.0.1#161", or "file://path\to\file.bin"</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <param name="timeout">Custom response timeout</param>
		/// <param name="retries">Automatic retries if no response</param>
		/// <remarks>Default port will 161</remarks>
		public static SnmpConnection Create(string address, string community, TimeSpan timeout, int retries)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address, DefaultSnmpPort, community, null, timeout, retries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address</param>
		/// <param name="port">SNMP port (default 161)</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <remarks>Default timeout and 1 retry</remarks>
		public static SnmpConnection Create(IPAddress address, int port, string community)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address.ToString(), port, community, null, DefaultSendTimeout, DefaultRetries);
		}

		/// <summary>Creates a new SNMP connection to an SNMP agent</summary>
		/// <param name="address">Device address</param>
		/// <param name="port">SNMP port (default 161)</param>
		/// <param name="community">Community name to use (defaults to "public")</param>
		/// <param name="timeout">Custom response timeout</param>
		/// <remarks>1 retry</remarks>
		public static SnmpConnection Create(IPAddress address, int port, string community, TimeSpan timeout)
		{
			// => no mock SNMP PDU's
			return new SnmpConnection(address.ToString(), port, community, null, timeout, DefaultRetries);
		}

		/// <summary>Read SNMP mocked PDU's from file path.</summary>
		/// <param name="path">file path location for SNMP PDU's</param>
		/// <returns>returns instance of <see cref="SnmpConnection"/></returns>
		public static SnmpConnection FromFile(string path)
		{
			Contract.NotNullOrEmpty(path, nameof(path));
			return Create("file://" + path);
		}

		#endregion

		/// <summary>
		/// In this class the lock guards only Broadcast's use of the shared socket.
		/// </summary>
		private readonly object m_lock = new();

		/// <summary>Custom timeout for Broadcast requests</summary>
		private TimeSpan m_broadcastTimeout = DefaultBcastTimeout;

		/// <summary>Constructor of SnmpConnection</summary>
		/// <param name="address">Address of the SNMP Device (or "file://" to read SNMP data from file instead)</param>
		/// <param name="port">UDP port of the device (usually 161)</param>
		/// <param name="readCommunity">Community for read-only requests (usually "public")</param>
		/// <param name="writeCommunity">Community for writes (usually "private")</param>
		/// <param name="recvTimeout">Timeout before sending the next request..</param>
		/// <param name="retries">Number of times to retry (default 1)</param>
		/// <param name="logProvider">Log provider</param>
		/// <param name="pool">Byte array buffer pool</param>
		/// <param name="dnsHelper">Custom DNS Resolver</param>
		/// <param name="multipleFakeReq">Override for remote requests with multiple OIDs</param>
		/// <param name="singleFakeReq">Override for remote requests with a single OID</param>
		public SnmpConnection(string address, int port, string readCommunity, string? writeCommunity, TimeSpan recvTimeout, int retries,
			ILogProvider? logProvider = null, ArrayPool<byte>? pool = null, IDnsHelper? dnsHelper = null,
			Func<PduType, string, Oid[], CancellationToken, ValueTask<SnmpPacket>>? multipleFakeReq = null,
			Func<PduType, string, Oid, CancellationToken, ValueTask<SnmpPacket>>? singleFakeReq = null
		) : base(address, port, readCommunity, writeCommunity, recvTimeout, retries, logProvider, pool, dnsHelper, multipleFakeReq, singleFakeReq)
		{
		}

		/// <summary>TEST ONLY: Constructor of SnmpConnection</summary>
		/// <param name="image">Test Ghost image</param>
		/// <param name="community">Community</param>
		/// <param name="recvTimeout">Receive timeout</param>
		/// <param name="retries">Number of retries</param>
		/// <param name="channelId">Custom name of the debug channel</param>
		/// <param name="logProvider"><see cref="ILogProvider"/> to use for logging</param>
		/// <param name="pool">Array pool</param>
		public SnmpConnection(SnmpGhostImage image, string community, TimeSpan recvTimeout, int retries, string? channelId = null, ILogProvider? logProvider = null, ArrayPool<byte>? pool = null)
			: base(image, community, recvTimeout, retries, channelId, logProvider, pool)
		{
		}

		#region SYNCHRONOUS METHODS

		/// <summary>
		/// Blocking core of every synchronous request. When m_isFake is set, the packet goes to the
		/// replay delegates instead of the network, so sniffing, timing and the packet-id check are
		/// skipped on that path.
		/// </summary>
		private SnmpPacket RequestCore(SnmpPacket request)
		{
			Contract.NotNull(request, nameof(request));

			if (m_isFake)
			{
				var ghostOids = request.GetOids();
				// Exactly one OID uses the single-OID delegate; zero or several OIDs go to the
				// multiple-OID delegate.
				if (ghostOids.Length == 1)
				{
					// Blocks the calling thread on the delegate's ValueTask and passes no
					// cancellation.
					return m_singleFakeRequest(request.Request, request.Community, ghostOids[0], CancellationToken.None).GetAwaiter().GetResult();
				}
				else
				{
					return m_multipleFakeRequest(request.Request, request.Community, ghostOids, CancellationToken.None).GetAwaiter().GetResult();
				}
			}

			int rxLen = 0;
			// The send buffer is rented at m_bufferSize and the request is encoded into it. After
			// the base call, raw refers to the reply segment, and the array handed back to m_store
			// further down is the reply's.
			var raw = request.Forge(m_store.Rent(m_bufferSize));
			if (this.IsSnifferEnabled)
			{
				Sniff("> Sending {0} bytes ({1} - {2})", raw.Count, request.Request.ToString(), SnmpOids.Oids2List(request.GetOids()));
			}

			// ticks holds the start time here and the elapsed time after the finally block, so the
			// elapsed time is added to m_totalTicks even when the base call throws.
			long ticks = HiPerfTimer.Ticks;
			try
			{
				raw = base.RequestCore(raw);
				rxLen = raw.Count;
			}
			finally
			{
				ticks = HiPerfTimer.Ticks - ticks;
				//REVIEW: non thread safe!
				m_totalTicks += ticks;
				// rxLen stays 0 if the base call threw, so this message covers both a thrown call
				// and an empty reply.
				if (this.IsSnifferEnabled && rxLen == 0)
				{ // most probably mock or network down...
					Sniff("! Received null response after {0}. Network I/O error?", HiPerfTimer.FormatDurationMs(ticks));
				}
			}

			if (raw.Array == null)
			{
				throw new InvalidOperationException("Internal error: null raw packet returned!");
			}

			// Copies the reply out of the pooled array before parsing. The pooled array is
			// returned below and can be reused, which would overwrite data the parsed packet still
			// points to.
			var rawCopy = new byte[raw.Count];
			Array.Copy(raw.Array!, raw.Offset, rawCopy, 0, raw.Count);
			var response = SnmpPacket.Parse(rawCopy.AsSlice(0, raw.Count));
			response.Roundtrip = HiPerfTimer.GetDuration(ticks);

			if (this.IsSnifferEnabled)
			{
				Sniff("< Received {0} bytes ({1} - {2}/{3}) after {4}", rxLen, response.Request.ToString(), response.ErrorStatus.ToString(), response.ErrorIndex.ToString(), HiPerfTimer.FormatDurationMs(ticks));
				foreach (var dataBlock in response.DataBlocks)
				{
					Sniff("  - " + dataBlock.ToString());
				}
			}

			// release raw buffer
			m_store.Return(raw.Array);

			// A mismatched packet id is only reported; the response is still returned to the
			// caller.
			if (request.PacketId != response.PacketId)
			{
				NotifyPacketMismatch(request.PacketId, response.PacketId);
			}
			return response;
		}

		/// <summary>Sends an SNMP request, and waits for a response</summary>
		public SnmpPacket Request(SnmpPacket request)
		{
			Contract.NotNull(request, nameof(request));
			// Only request PDUs (Get, GetNext, GetBulk, Set) may be sent. Any other type throws
			// before anything is encoded or sent.
			if (request.Request != PduType.Get && request.Request != PduType.GetNext && request.Request != PduType.GetBulk && request.Request != PduType.Set)
			{
				throw new InvalidOperationException($"Cannot send packets of type '{request.Request}' to remote device!");
			}

			// m_retryCount is the total number of attempts. For example, 3 means up to three
			// calls, and the third failure is rethrown. Fatal errors are not caught and escape on
			// the first attempt.
			if (m_retryCount == 1)
			{
				return RequestCore(request);
			}
			else
			{
				int count = m_retryCount;
				while (count-- > 0)
				{
					try
					{
						return RequestCore(request);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// retry?
						if (count == 0) throw;
					}
				}
				// Reached only when m_retryCount is 0 or negative, because the loop then never
				// runs.
				throw new InvalidOperationException("Internal retry error");
			}
		}

		/// <summary>Sends an SNMP request for a single OID, and waits for a response</summary>
		public SnmpPacket Request(PduType type, Oid oid)
		{
			// Set requests use the write community; every other PDU type uses the read community.
			string community = type == PduType.Set ? this.WriteCommunity : this.ReadCommunity;
			return Request(SnmpPacket.Pack(type, community, oid));
		}

		/// <summary>Sends an SNMP request for multiple OIDs, and waits for a response</summary>
		public SnmpPacket Request(PduType type, params Oid[] oids)
		{
			string community = type == PduType.Set ? this.WriteCommunity : this.ReadCommunity;
			// The cast selects the IEnumerable<Oid> overload of Pack for the array.
			return Request(SnmpPacket.Pack(type, community, oids));
		}

		/// <summary>Sends an SNMP request for multiple OIDs, and waits for a response</summary>
		public SnmpPacket Request(PduType type, IEnumerable<Oid> oids)
		{
			string community = type == PduType.Set ? this.WriteCommunity : this.ReadCommunity;
			return Request(SnmpPacket.Pack(type, community, oids));
		}

		/// <summary>Retrieves the value of a single OID</summary>
		/// <param name="oid"></param>
		/// <returns>ISnmpPacket. Ex: snmp.Get(SnmpOids.sysUptime).Data; snmp.Get(SnmpOids.sysUptime).ToString(); snmp.Get(SnmpOids.sysUptime).ToPairs();</returns>
		public override ISnmpPacket Get(Oid oid)
		{
			return Request(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid));
		}

		/// <summary>Retrieves the value of the next OID</summary>
		/// <param name="oid"></param>
		/// <returns>Returns the value of the next OID (must exist!)</returns>
		public override ISnmpPacket GetNext(Oid oid)
		{
			return Request(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oid));
		}

		/// <summary>Retrieves a list of OIDs</summary>
		/// <param name="oids">List of OIDs to fetch</param>
		public override ISnmpPacket Get(Oid[] oids)
		{
			Contract.NotNull(oids, nameof(oids));
			// A one-element array is packed with the single-OID overload, and longer arrays with
			// the list overload. An empty array still goes through the list overload.
			return Request(
				oids.Length == 1 ?
					SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oids[0]) :
					SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oids)
			);
		}

		/// <summary>Retrieves a list of OIDs</summary>
		/// <param name="oids">List of OIDs to fetch</param>
		public override ISnmpPacket GetNext(Oid[] oids)
		{
			Contract.NotNull(oids, nameof(oids));
			return Request(
				oids.Length == 1 ?
					SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oids[0]) :
					SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oids)
			);
		}

		/// <summary>Writes a <see cref="String"/> to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write</param>
		public override ISnmpPacket Set(Oid oid, string value)
		{
			return Request(SnmpPacket.CreateSetPacket(this.WriteCommunity, SnmpDataBlock.CreateString(oid, value)));
		}

		/// <summary>Writes an integer to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write (High-Order first)</param>
		public override ISnmpPacket Set(Oid oid, int value)
		{
			var request = SnmpPacket.CreateSetPacket(this.WriteCommunity, SnmpDataBlock.CreateInteger(oid, value));
			return Request(request);
		}

		/// <summary>Writes a <see cref="Boolean"/> to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write</param>
		public override ISnmpPacket Set(Oid oid, bool value)
		{
			var request = SnmpPacket.CreateSetPacket(this.WriteCommunity, SnmpDataBlock.CreateBoolean(oid, value));
			return Request(request);
		}

		/// <summary>Returns the value of an OID, encoded as a string.</summary>
		/// <param name="oid">Target OID</param>
		/// <param name="encoding">Encoding to use, or default (UTF-8) if not set</param>
		/// <remarks>Contract will throw if type is different</remarks>
		[Obsolete]
		public override string GetString(Oid oid, Encoding? encoding = null)
		{
			return Request(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid))[0].GetValueAsString(encoding);
		}

		/// <summary>Returns the value of an OID, encoded as an integer.</summary>
		/// <param name="oid">Target OID</param>
		/// <remarks>Contract will throw if type is different</remarks>
		[Obsolete]
		public override int GetInt(Oid oid)
		{
			return Request(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid))[0].IntData;
		}

		/// <summary>Returns the value of an OID, encoded as an array of integers.</summary>
		/// <param name="oid">Target OID</param>
		/// <remarks>Contract will throw if type is different</remarks>
		[Obsolete]
		public override int[] GetIntArray(Oid oid)
		{
			// Walks the subtree with GetNext and collects IntData from the first data block of
			// each reply. It stops on an invalid reply, a reply without an OID, or an OID outside
			// the subtree.
			var packet = Request(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oid));
			List<int> list = [];
			while (packet.IsValid && packet.GetOid() is { } next && next.IsChildOf(oid))
			{
				list.Add(packet[0].IntData);
				packet = Request(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, next));
			}
			return list.ToArray();
		}

		/// <summary>Any Value that has a data type of Date is encoded as so: octets 1-2 represent the year. An eight digit hex number. The range of the number is 0x00 to 0x07CF. octet 3 is the month in the range and encoded as in: 0x01 to 0x0c. octet 4 is the day and is encoded as such: 0x01 to 0x1f. octet 5 is hours and is encoded as such: 0x00 to 0x18. octet 6 is minutes and is encoded as such: 0x00 to 0x3b.  octet 7 is seconds and is encoded as such: 0x00 to 0x3b.  octet 8 is deciseconds and is encoded as so: 0x00 to 0x09.</summary>
		/// <param name="packet">Response packet</param>
		/// <remarks>BUGGY: should use GetValueAsDateTime() instead !</remarks>
		[Obsolete("BUGGY!")]
		private static DateTime GetDateInternal(SnmpPacket packet)
		{
			byte[] raw = packet[0].RawData.GetBytes();

			// The length should be exactly 8 bytes
			if (raw.Length != 8)
			{
				return DateTime.MinValue;
			}

			// Read the components of the date
			// and cast them to the proper values into a new DateTime.
			// Read Year
			int year = (raw[0] << 8) + raw[1];
			// Year is invalid. No more calculations
			if (year == 0)
			{
				return DateTime.MinValue;
			}

			// Build the DateTime structure based on the 8 octects
			var result = new DateTime(
				year,
				raw[2],
				raw[3],
				raw[4],
				raw[5],
				raw[6],
				raw[7]
			);

			return result;
		}

		/// <summary>Returns the value of an OID, encoded as a <see cref="DateTime" />.</summary>
		/// <param name="oid">Target OID</param>
		/// <remarks>Contract will throw if type is different</remarks>
		[Obsolete]
		public override DateTime GetDate(Oid oid)
		{
			return Request(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid))[0].GetValueAsDateTime() ?? DateTime.MinValue;
		}

		/// <summary>Returns the value of an OID, encoded as an <see cref="Oid"/>.</summary>
		/// <param name="oid">Target OID</param>
		/// <remarks>Contract will throw if type is different</remarks>
		[Obsolete]
		public override Oid GetOid(Oid oid)
		{
			return Request(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid))[0].OidData;
		}

		/// <summary>Sends an SNMPwalk request, and waits for the response.</summary>
		/// <param name="reqOid">OID</param>
		public override List<ISnmpPacket> Walk(Oid reqOid)
		{
			var list = new List<ISnmpPacket>();

			var response = Request(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, reqOid));
			// The walk ends on an invalid reply, a reply with no OID, or the first OID outside
			// reqOid. One whole packet is added per step.
			while (response.IsValid && response.GetOid() is { } next && next.IsChildOf(reqOid))
			{
				// Stops if the agent answers with the root itself. Otherwise the next GetNext
				// would repeat the same request and the loop would never end.
				if (next == reqOid) break;
				list.Add(response);
				response = Request(SnmpPacket.Pack(PduType.GetNext, m_readCommunity!, next));
			}
			return list;
		}

		/// <summary>Executes a multi variable get-next-request to the specified hosts and returns the responses keyed by the host</summary>
		/// <param name="oids">Oids to send with the request.</param>
		/// <returns>Dictionary of hosts and their data</returns>
		public override Dictionary<string, ISnmpPacket> BroadcastGetNext(Oid[] oids)
		{
			// All OIDs go into a single GetNext packet, and every responder replies to that one
			// packet.
			return Broadcast(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oids));
		}

		private Dictionary<string, ISnmpPacket> Broadcast(SnmpPacket packet)
		{
			// Uses m_broadcastTimeout, which starts as DefaultBcastTimeout.
			return Broadcast(packet, m_broadcastTimeout);
		}

		///<inheritdoc/>
		public override Dictionary<string, ISnmpPacket> Broadcast(SnmpPacket packet, TimeSpan timeout)
		{
			Contract.NotNull(packet, nameof(packet));

			// Results are keyed by the responder's IP text with ordinal comparison. A host that
			// replies twice keeps only its last reply.
			var results = new Dictionary<string, ISnmpPacket>(StringComparer.Ordinal);

			// Serializes broadcasts because they change the timeouts of the shared m_socket and
			// read from it.
			lock (m_lock)
			{
				// The socket is rebuilt when it was flagged for reset or was never created.
				if (m_mustReset || m_socket == null)
				{
					Reset();
				}

				try
				{
					// These timeouts apply to each SendTo and ReceiveFrom call, not to the whole
					// broadcast. With a 2 s timeout, collection keeps going as long as a new reply
					// arrives within every 2 s window.
					m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, (int) timeout.TotalMilliseconds);
					m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int) timeout.TotalMilliseconds);

					// ReceiveFrom overwrites ep with each sender's address, so after the first
					// receive ep names the last responder rather than the target.
					EndPoint ep = new IPEndPoint(m_address, m_port);

					var packetCopy = packet.Forge(m_store.Rent(m_bufferSize));

					try
					{
						_ = m_socket.SendTo(packetCopy.Array!, packetCopy.Offset, packetCopy.Count, SocketFlags.None, ep);
					}
					finally
					{
						// The send buffer goes back to the pool right after SendTo, even if SendTo
						// throws.
						m_store.Return(packetCopy.Array);
					}

					// One receive buffer is reused for every reply; each reply is copied out
					// before parsing.
					byte[] data = m_store.Rent(m_bufferSize);

					while (true)
					{
						int rxLen;
						try
						{
							rxLen = m_socket.ReceiveFrom(data, 0, data.Length, SocketFlags.None, ref ep);
						}
						catch (SocketException se)
						{
							// 10060 means no datagram arrived within the receive timeout, which is
							// the normal end of collection. Any other socket error is logged and
							// receiving continues.
							if (se.ErrorCode is 10_060 /*WSAETIMEDOUT*/)
							{ // timeout, no more results
								break;
							}
							if (Log.IsDebug) Log.Debug($"Broadcast warning from {((IPEndPoint) ep).Address} : {se.Message}");
							continue;
						}

						// A zero-length receive also ends collection.
						if (rxLen <= 0)
						{
							break;
						}

						var rawData = new byte[rxLen];
						Array.Copy(data, 0, rawData, 0, rxLen);

						// A parse failure here leaves the loop through the outer catch, so the
						// replies gathered so far are still returned.
						var response = SnmpPacket.Parse(rawData.AsSlice(0, rxLen));
						_ = results[((IPEndPoint) ep).Address.ToString()] = response;
					}

					// release receive buffer
					m_store.Return(data);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Non-fatal failures are only logged. The caller gets whatever was collected,
					// possibly an empty dictionary, and never an exception for these.
					if (Log.IsWarning) Log.Warning("Broadcast failed: " + e.Message);
				}
			}

			if (Log.IsDebug) Log.Debug($"Broadcast result: {results.Count:N0} hosts");
			return results;
		}

		/// <summary>Checks if the internal ghost image has turned into FAILED mode</summary>
		public bool IsFailedGhostImage()
		{
			// Returns false when there is no ghost image.
			return m_ghost?.Failed ?? false;
		}

		#endregion

		#region ASYNCHRONOUS METHODS

		/// <summary>
		/// Asynchronous form of RequestCore. It follows the same order: fake path, encode, send and
		/// time, copy and parse, return the buffer, check the packet id.
		/// </summary>
		private async Task<ISnmpPacket> RequestCoreAsync(SnmpPacket request, CancellationToken ct)
		{
			Contract.NotNull(request, nameof(request));
			// Cancellation is checked once before any work. After that, ct only reaches the
			// delegate or the base call.
			ct.ThrowIfCancellationRequested();

			if (m_isFake)
			{
				var ghostOids = request.GetOids();
				if (ghostOids.Length == 1)
				{
					// The fake delegates receive ct, unlike in the blocking path.
					return await m_singleFakeRequest(request.Request, request.Community, ghostOids[0], ct);
				}
				else
				{
					return await m_multipleFakeRequest(request.Request, request.Community, ghostOids, ct);
				}
			}

			var raw = request.Forge(m_store.Rent(m_bufferSize));
			if (this.IsSnifferEnabled)
			{
				Sniff("> Sending {0} bytes ({1} - {2})", raw.Count, request.Request.ToString(), SnmpOids.Oids2List(request.GetOids()));
			}

			long ticks = HiPerfTimer.Ticks;
			try
			{
				// raw is replaced only when the base call completes. If it throws, raw still
				// refers to the request segment.
				raw = await base.RequestCoreAsync(raw, ct).ConfigureAwait(false);
			}
			finally
			{
				ticks = HiPerfTimer.Ticks - ticks;
				//REVIEW: non thread safe!
				m_totalTicks += ticks;
				// Because raw still holds the request when the base call throws, this message
				// fires only for an empty reply.
				if (this.IsSnifferEnabled && raw.Count == 0)
				{ // most probably mock or network down...
					Sniff("! Received null response after {0}. Network I/O error?", HiPerfTimer.FormatDurationMs(ticks));
				}
			}

			if (raw.Array == null)
			{
				throw new InvalidOperationException("Internal error: null raw packet returned!");
			}

			// The reply is copied out of the pooled array before that array is returned below, so
			// the parsed packet never points into a reused buffer.
			var rawCopy = new byte[raw.Count];
			Array.Copy(raw.Array!, raw.Offset, rawCopy, 0, raw.Count);
			var response = SnmpPacket.Parse(rawCopy.AsSlice(0, raw.Count));
			response.Roundtrip = HiPerfTimer.GetDuration(ticks);

			if (this.IsSnifferEnabled)
			{
				Sniff("< Received {0} bytes ({1} - {2}/{3}) after {4}", raw.Count, response.Request.ToString(), response.ErrorStatus.ToString(), response.ErrorIndex.ToString(), HiPerfTimer.FormatDurationMs(ticks));
				foreach (var dataBlock in response.DataBlocks)
				{
					Sniff("  - " + dataBlock.ToString());
				}
			}

			// release raw buffer
			m_store.Return(raw.Array);

			if (request.PacketId != response.PacketId)
			{
				NotifyPacketMismatch(request.PacketId, response.PacketId);
			}
			return response;
		}

		/// <summary>Sends an SNMP request, and waits for a response</summary>
		/// <param name="request">Request packet to send</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public Task<ISnmpPacket> RequestAsync(SnmpPacket request, CancellationToken ct = default)
		{
			// An already cancelled token gives a cancelled task instead of a synchronous throw.
			if (ct.IsCancellationRequested) return Task.FromCanceled<ISnmpPacket>(ct);

			// With a single attempt the core task is returned directly, without the retry wrapper.
			if (m_retryCount == 1)
			{
				return RequestCoreAsync(request, ct);
			}

			return RequestWithRetriesAsync(request, m_retryCount, ct);
		}

		/// <summary>Send the request and retry until we get an answer, or run out of allowed retries</summary>
		private async Task<ISnmpPacket> RequestWithRetriesAsync(SnmpPacket request, int count, CancellationToken ct)
		{
			// count is the total number of attempts. The last failure is rethrown, fatal errors
			// escape at once, and with count 0 or less the loop is skipped and the throw below
			// runs.
			while (count-- > 0)
			{
				try
				{
					return await RequestCoreAsync(request, ct).ConfigureAwait(false);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// retry?
					if (count == 0) throw;
				}
			}
			throw new InvalidOperationException("Internal retry error");
		}

		/// <summary>Retrieves the value of a single OID</summary>
		/// <param name="oid"></param>
		/// <param name="ct"></param>
		/// <returns>ISnmpPacket. Ex: useless = (await snmp.GetAsync(SnmpOids.sysUptime)).Data; useful = (await snmp.GetAsync(SnmpOids.sysUptime)).ToString(); my preferred = string.Join(", ", (await snmp.GetAsync(SnmpOids.sysUptime)).ToPairs());</returns>
		public override Task<ISnmpPacket> GetAsync(Oid oid, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oid), ct);
		}

		/// <summary>Retrieves the value of the next OID</summary>
		/// <param name="oid"></param>
		/// <param name="ct"></param>
		/// <returns>Returns the value of the next OID (must exist!)</returns>
		public override Task<ISnmpPacket> GetNextAsync(Oid oid, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oid), ct);
		}

		/// <summary>Retrieves a list of OIDs</summary>
		/// <param name="oids">List of OIDs to fetch</param>
		/// <param name="ct"></param>
		public override Task<ISnmpPacket> GetAsync(IEnumerable<Oid> oids, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.Pack(PduType.Get, this.ReadCommunity, oids), ct);
		}

		/// <summary>Retrieves a list of OIDs</summary>
		/// <param name="oids">List of OIDs to fetch</param>
		/// <param name="ct"></param>
		public override Task<ISnmpPacket> GetNextAsync(IEnumerable<Oid> oids, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, oids), ct);
		}

		/// <summary>Sends an SNMPwalk request asynchronously, and waits for the response.</summary>
		/// <param name="reqOid">OID</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override async Task<List<ISnmpPacket>> WalkAsync(Oid reqOid, CancellationToken ct = default)
		{
			// Only the initial state of ct is checked here. Each later request checks ct again
			// through RequestAsync.
			ct.ThrowIfCancellationRequested();

			var list = new List<ISnmpPacket>();

			var packet = await RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, reqOid), ct).ConfigureAwait(false);
			// Same end conditions as Walk: invalid reply, no OID, or an OID outside reqOid.
			while (packet.IsValid && packet.GetOid() is { } next && next.IsChildOf(reqOid))
			{
				// Stops if the agent echoes the root, which would otherwise repeat the same
				// GetNext forever.
				if (next == reqOid) break;
				list.Add(packet);
				packet = await RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, next), ct).ConfigureAwait(false);
			}
			return list;
		}

		/// <summary>Walks the tree asynchronously, and only return the first block that matches the predicate</summary>
		/// <param name="root">OID root</param>
		/// <param name="predicate">Stop iterating when this predicate returns <see langword="true"/></param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override async Task<ISnmpDataBlock?> WalkFirstOrDefault(Oid root, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct = default)
		{
			Contract.NotNull(predicate);
			// An empty root is rejected before any request is sent.
			if (root.IsEmpty) throw new ArgumentException("Root OID cannot be empty");

			var packet = await RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, root), ct).ConfigureAwait(false);

			while (packet.IsValid && packet.GetOid() is { } next && next.IsChildOf(root))
			{
				// Guards against an agent echoing the root, which would otherwise loop on the same
				// OID.
				if (next == root) break;

				// The predicate only sees the first data block of each reply.
				var db = packet[0];
				if (predicate(db)) return db;

				packet = await RequestAsync(SnmpPacket.Pack(PduType.GetNext, this.ReadCommunity, next), ct).ConfigureAwait(false);
			}

			// Null means the subtree ended, a reply was invalid, or no block matched.
			return null;
		}

		/// <summary>Writes a <see cref="String"/> to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(Oid oid, string value, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.CreateSetPacket(m_writeCommunity, SnmpDataBlock.CreateString(oid, value)), ct);
		}

		/// <summary>Writes an integer to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(Oid oid, int value, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.CreateSetPacket(m_writeCommunity, SnmpDataBlock.CreateInteger(oid, value)), ct);
		}

		/// <summary>Writes a <see cref="Boolean"/> to an OID</summary>
		/// <param name="oid">OID to write to</param>
		/// <param name="value">Value to write</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(Oid oid, bool value, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.CreateSetPacket(m_writeCommunity, SnmpDataBlock.CreateBoolean(oid, value)), ct);
		}

		/// <summary>Writes a list of values</summary>
		/// <param name="dataBlocks">List of value to write</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(SnmpDataBlock[] dataBlocks, CancellationToken ct = default)
		{
			return RequestAsync(SnmpPacket.CreateSetPacket(m_writeCommunity, dataBlocks), ct);
		}

		/// <summary>Writes a list of string values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, string>> list, CancellationToken ct = default)
		{
			// All pairs are materialized and sent together in one Set packet.
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateString(kv.Key, kv.Value)), ct);
		}

		/// <summary>Writes a list of string values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, string Value)> list, CancellationToken ct = default)
		{
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateString(kv.Oid, kv.Value)), ct);
		}

		/// <summary>Writes a list of integer values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, int>> list, CancellationToken ct = default)
		{
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateInteger(kv.Key, kv.Value)), ct);
		}

		/// <summary>Writes a list of integer values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, int Value)> list, CancellationToken ct = default)
		{
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateInteger(kv.Oid, kv.Value)), ct);
		}

		/// <summary>Writes a list of boolean values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, bool>> list, CancellationToken ct = default)
		{
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateBoolean(kv.Key, kv.Value)), ct);
		}

		/// <summary>Writes a list of boolean values</summary>
		/// <param name="list">List of Oid-Value pairs</param>
		/// <param name="ct"><see cref="CancellationToken"/> to cancel</param>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, bool Value)> list, CancellationToken ct = default)
		{
			return this.SetAsync(list.ToArray(kv => SnmpDataBlock.CreateBoolean(kv.Oid, kv.Value)), ct);
		}

		#endregion
	}
}
