/*
 * Implements an SNMP version 3 client on top of CommonSnmpConnection, using SharpSnmpLib message
 * types. The constructor turns authentication and privacy names into providers and registers them
 * under the user name. Every Get, GetNext and Set overload passes a message-building lambda to
 * PerformRequest or PerformRequestAsync. These first send a discovery message, build the real
 * request from the discovery reply, and, if the agent answers with a NotInTimeWindow report,
 * rebuild the request from that report and send it once more. Request and RequestAsync add retries
 * around RequestCore and RequestCoreAsync, which forge the bytes, time the base-class transport
 * and parse the reply with the user registry; packet and message ids come from two static counters
 * shared by every instance.
 */
#pragma warning disable 1591

namespace Renvolia.Networking.Snmp.Networking.SNMP.SnmpV3
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using Lextm.SharpSnmpLib;
	using Lextm.SharpSnmpLib.Messaging;
	using Lextm.SharpSnmpLib.Security;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Text;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	/// <summary>SNMP v3 Connection</summary>
	public class SnmpV3Connection : CommonSnmpConnection
	{
		#region Private Fields...

		/// <summary>
		/// Shared by all instances; every use below checks IsWarning first, so the message strings
		/// are only formatted when warnings are enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", nameof(SnmpV3Connection));

		/// <summary>
		/// User name placed in every request, and also the key under which the privacy provider is
		/// registered in m_userRegistry.
		/// </summary>
		private OctetString m_userName;
		/// <summary>
		/// Context name placed in every request; it is an empty OctetString when the constructor
		/// receives a null context name.
		/// </summary>
		private OctetString m_contextName;
		/// <summary>
		/// Passed to MessageFactory.ParseMessages for every reply, so replies are read with the
		/// provider registered for m_userName; the constructor adds only that one user.
		/// </summary>
		private readonly UserRegistry m_userRegistry;
		/// <summary>
		/// Wraps the authentication provider, so this single object gives every request message
		/// both its authentication and its privacy settings.
		/// </summary>
		private IPrivacyProvider m_privacyProvider;

		/// <summary>Use that value</summary>
		public static readonly Integer32 DefaultMaxSize = new Integer32(65507);

		/// <summary>Report Message = NotInTimeWindow</summary>
		public static readonly Oid NotInTimeWindow = Oid.FromOid("1.3.6.1.6.3.15.1.1.2.0");
		/// <summary>Report Message = UnsupportedSecurityLevel</summary>
		public static readonly Oid UnsupportedSecurityLevel = Oid.FromOid("1.3.6.1.6.3.15.1.1.1.0");
		/// <summary>Report Message = UnknownSecurityName OID</summary>
		public static readonly Oid UnknownSecurityName = Oid.FromOid("1.3.6.1.6.3.15.1.1.3.0");
		/// <summary>Report Message = UnknownEngineId</summary>
		public static readonly Oid UnknownEngineId = Oid.FromOid("1.3.6.1.6.3.15.1.1.4.0");
		/// <summary>Report Message = AuthenticationFailure</summary>
		public static readonly Oid AuthenticationFailure = Oid.FromOid("1.3.6.1.6.3.15.1.1.5.0");
		/// <summary>Report Message = DecryptionError</summary>
		public static readonly Oid DecryptionError = Oid.FromOid("1.3.6.1.6.3.15.1.1.6.0");
		/// <summary>Report Message = UnknownContext</summary>
		public static readonly Oid UnknownContext = Oid.FromOid("1.3.6.1.6.3.12.1.5.0");

		/// <summary>
		/// Static, so all connections in the process share one packet id sequence; GetNextPacketId
		/// pre-increments it, so the first id issued is InitialPacketId + 1.
		/// </summary>
		private static int s_packetIdCounter = InitialPacketId;
		/// <summary>
		/// Shared message id sequence, advanced the same way by GetNextMessageId.
		/// </summary>
		private static int s_messageIdCounter = InitialMessageId;

		/// <summary>
		/// Seeds for the two counters above; the static initializers can read them although they
		/// are declared later, because constants are compile-time values.
		/// </summary>
		private const int InitialPacketId = 604182900;
		private const int InitialMessageId = 38809989;

		#endregion Private Fields...

		/// <summary>
		/// Authentication and privacy are selected by name: "NONE" selects
		/// DefaultAuthenticationProvider or DefaultPrivacyProvider, and any other name goes to
		/// GetAuthenticationProvider or GetPrivacyProvider, which throw on names they don't know.
		/// Community strings, timeout, retries, pool, DNS helper and the fake-request delegates go
		/// to the base class unchanged.
		/// </summary>
		public SnmpV3Connection(
			string address,
			int port,
			string readCommunity,
			string writeCommunity,
			TimeSpan recvTimeout,
			int retries,
			string userName,
			string authPassphrase,
			string contextName,
			string authentication,
			string privacy,
			string privacyPassphrase,
			ILogProvider? logProvider = null,
			ArrayPool<byte>? pool = null,
			Renvolia.Networking.IDnsHelper? dnsHelper = null,
			Func<PduType, string, Oid[], CancellationToken, ValueTask<SnmpPacket>>? multipleFakeReq = null,
			Func<PduType, string, Oid, CancellationToken, ValueTask<SnmpPacket>>? singleFakeReq = null)
			: base(address, port, readCommunity, writeCommunity, recvTimeout, retries, logProvider, pool, dnsHelper, multipleFakeReq, singleFakeReq)
		{
			// The comparison with "NONE" is case-sensitive, so "none" is passed to
			// GetAuthenticationProvider, matches none of its names and throws ArgumentException.
			var auth = authentication != "NONE" ? GetAuthenticationProvider(authentication, authPassphrase) : DefaultAuthenticationProvider.Instance;

			// The privacy provider is always built on top of auth, even when privacy is "NONE", so
			// the one object registered below carries both settings.
			this.m_privacyProvider = privacy != "NONE" ? GetPrivacyProvider(privacy, privacyPassphrase, auth) : new DefaultPrivacyProvider(auth);
			this.m_userName = new OctetString(userName);
			this.m_contextName = contextName != null ? new OctetString(contextName) : new OctetString(string.Empty);

			this.m_userRegistry = new UserRegistry();
			// This registration must happen before any request, because RequestCore and
			// RequestCoreAsync parse every reply against this registry.
			this.m_userRegistry.Add(this.m_userName, this.m_privacyProvider);

		}

		#region Helper functions...

		/// <summary>
		/// Upper-cases the name with the current culture, so "aes256" selects
		/// BouncyCastleAES256PrivacyProvider built from the passphrase and layered on auth. An
		/// unrecognized name logs a warning and throws InvalidOperationException, which escapes the
		/// constructor.
		/// </summary>
		private static IPrivacyProvider GetPrivacyProvider(string privacy, string phrase, IAuthenticationProvider auth)
		{
			Contract.NotNullOrEmpty(privacy);

			switch (privacy.ToUpper())
			{
				case "DES":
					return new DESPrivacyProvider(new OctetString(phrase), auth);
				case "AES192":
					return new BouncyCastleAES192PrivacyProvider(new OctetString(phrase), auth);
				case "AES256":
					return new BouncyCastleAES256PrivacyProvider(new OctetString(phrase), auth);
				case "TDES":
					return new TripleDESPrivacyProvider(new OctetString(phrase), auth);
				case "AES":
					return new BouncyCastleAESPrivacyProvider(new OctetString(phrase), auth);
				default:
					if (Sioux.IsWarning)
						Sioux.Warning("Cannot instanciate privacy provider associated with " + privacy + ", unknown type...");
					throw new InvalidOperationException("Cannot instanciate privacy provider..");
			}
		}

		/// <summary>
		/// Upper-cases the name with the invariant culture before each comparison, so "sha" yields
		/// SHA1AuthenticationProvider and "Sha256" yields SHA256AuthenticationProvider. Any name
		/// other than MD5, SHA, SHA256, SHA384 or SHA512 throws ArgumentException naming the auth
		/// parameter.
		/// </summary>
		private static IAuthenticationProvider GetAuthenticationProvider(string auth, string phrase)
		{
			Contract.NotNullOrEmpty(auth);

			if (auth.ToUpperInvariant() == "MD5")
				return new MD5AuthenticationProvider(new OctetString(phrase));
			if (auth.ToUpperInvariant() == "SHA")
				return new SHA1AuthenticationProvider(new OctetString(phrase));
			if (auth.ToUpperInvariant() == "SHA256")
				return new SHA256AuthenticationProvider(new OctetString(phrase));
			if (auth.ToUpperInvariant() == "SHA384")
				return new SHA384AuthenticationProvider(new OctetString(phrase));
			if (auth.ToUpperInvariant() == "SHA512")
				return new SHA512AuthenticationProvider(new OctetString(phrase));

			throw new ArgumentException("unknown name", nameof(auth));
		}

		#endregion

		// GetRequestPdu

		/// <summary>Sends an SNMP Get request for the specified Oid</summary>
		public override ISnmpPacket Get(Oid oid) { return PerformRequest(SnmpType.GetRequestPdu, (report) => new GetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid) }, this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP Get request for the specified Oid</summary>
		public override Task<ISnmpPacket> GetAsync(Oid oid, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.GetRequestPdu, (report) => new GetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid) }, this.m_privacyProvider, DefaultMaxSize, report), ct); }

		// GetNextRequestPdu

		/// <summary>Sends an SNMP GetNext request for the specified Oid</summary>
		public override ISnmpPacket GetNext(Oid oid) { return PerformRequest(SnmpType.GetNextRequestPdu, (report) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid) }, this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP GetNext request for the specified Oid</summary>
		public override Task<ISnmpPacket> GetNextAsync(Oid oid, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.GetNextRequestPdu, (report) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid) }, this.m_privacyProvider, DefaultMaxSize, report), ct); }


		/// <summary>Sends an SNMP Get request for multiple Oids</summary>
		public override ISnmpPacket Get(Oid[] oids) { return PerformRequest(SnmpType.GetRequestPdu, (report) => new GetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, oids.Select((oid) => new Variable(oid)).ToList(), this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP Get request for the specified Oid</summary>
		public override Task<ISnmpPacket> GetAsync(IEnumerable<Oid> oids, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.GetRequestPdu, (report) => new GetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, oids.Select((oid) => new Variable(oid)).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP GetNext request for the specified Oid</summary>
		public override ISnmpPacket GetNext(Oid[] oids) { return PerformRequest(SnmpType.GetNextRequestPdu, (report) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, oids.Select((oid) => new Variable(oid)).ToList(), this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP GetNext request for the specified Oid</summary>
		public override Task<ISnmpPacket> GetNextAsync(IEnumerable<Oid> oids, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.GetNextRequestPdu, (report) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, oids.Select((oid) => new Variable(oid)).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }


		// SetRequestPdu


		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override ISnmpPacket Set(Oid oid, string value) { return PerformRequest(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new OctetString(value)) }, this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(Oid oid, string value, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new OctetString(value)) }, this.m_privacyProvider, DefaultMaxSize, report), ct); }


		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override ISnmpPacket Set(Oid oid, int value) { return PerformRequest(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new Integer32(value)) }, this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(Oid oid, int value, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new Integer32(value)) }, this.m_privacyProvider, DefaultMaxSize, report), ct); }


		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override ISnmpPacket Set(Oid oid, bool value) { return PerformRequest(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new Integer32(value ? 1 : 0)) }, this.m_privacyProvider, DefaultMaxSize, report)); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(Oid oid, bool value, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid, new Integer32(value ? 1 : 0)) }, this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, string>> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((kvp) => new Variable(kvp.Key, new OctetString(kvp.Value))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, string Value)> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((t) => new Variable(t.Oid, new OctetString(t.Value))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, int>> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((kvp) => new Variable(kvp.Key, new Integer32(kvp.Value))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, int Value)> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((t) => new Variable(t.Oid, new Integer32(t.Value))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, bool>> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((kvp) => new Variable(kvp.Key, new Integer32(kvp.Value ? 1 : 0))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the value associated to the specified Oid</summary>
		public override Task<ISnmpPacket> SetAsync(IEnumerable<(Oid Oid, bool Value)> list, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, list.Select((t) => new Variable(t.Oid, new Integer32(t.Value ? 1 : 0))).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }

		/// <summary>Sends an SNMP Set request to set the values</summary>
		public override Task<ISnmpPacket> SetAsync(SnmpDataBlock[] dataBlocks, CancellationToken ct = default) { return PerformRequestAsync(SnmpType.SetRequestPdu, (report) => new SetRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, dataBlocks.Select((t) => new Variable(t.Oid, t.ToSnmp3Data())).ToList(), this.m_privacyProvider, DefaultMaxSize, report), ct); }


		// Methods common to all SnmpConnections
		// Most of them call one of the previously defined functions

		/// <summary>Sends a Get request to the device and returns the result as an string</summary>
		[Obsolete]
		[Pure]
		public override string GetString(Oid oid, Encoding encoding = null)
		{
			// Goes through PerformRequest, so even a single Get costs at least two exchanges:
			// discovery, then the request.
			var data = Get(oid);
			// A non-zero status, including the AuthorizationError response that PerformRequest
			// builds from an authentication-failure report, yields null rather than an exception.
			if (data.ErrorStatus != 0)
			{
				return null;
			}
			// Only the first variable binding is read; a null encoding is passed straight to
			// GetValueAsString.
			return data[0].GetValueAsString(encoding);
		}

		/// <summary>Sends a Get request to the device and returns the result as an integer</summary>
		[Pure]
		public override int GetInt(Oid oid)
		{
			var data = Get(oid);
			if (data.ErrorStatus != 0)
			{
				// int.MinValue is returned both for an error status and when GetValueAsInt32
				// yields null below.
				return int.MinValue;
			}
			var v = data[0].GetValueAsInt32();
			return v ?? int.MinValue;
		}

		/// <summary>Sends a Walk request (of type GetNext) to the device until the requested Oid is reached and 
		/// returns the result as an array of integers</summary>
		[Obsolete]
		public override int[] GetIntArray(Oid oid)
		{
			// The out report holds the discovery reply, or the NotInTimeWindow report if one
			// arrived, and every following GetNext is built from it directly, without a new
			// discovery.
			var response = PerformRequest(SnmpType.GetNextRequestPdu, (r) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(oid) }, this.m_privacyProvider, DefaultMaxSize, r), out var report);

			var list = new List<int>();
			Oid nextOid;
			// Each response's Oid becomes the start of the next GetNext; the loop ends at the
			// first invalid response or at the first returned Oid outside the subtree of oid.
			while ((response.IsValid) && ((nextOid = response.GetOid()).IsChildOf(oid)))
			{
				// Only the first binding of each response is collected, as an integer.
				list.Add(response[0].IntData);
				var getNextRequestMessage = new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(nextOid) }, this.m_privacyProvider, DefaultMaxSize, report);
				// Follow-up requests go through Request, so they get retries but not the report
				// handling of PerformRequest.
				response = Format(Request(getNextRequestMessage));
			}

			return list.ToArray();
		}

		/// <summary>Sends a Get request to the device and returns the result as a date</summary>
		[Pure]
		public override DateTime GetDate(Oid oid)
		{
			// DateTime.MinValue stands for any non-zero error status; otherwise the first
			// binding's date is returned.
			var data = Get(oid);
			return data.ErrorStatus != 0 ? DateTime.MinValue : data[0].DateTimeData;
		}

		/// <summary>Sends a Get request to the device and returns its result as an oid</summary>
		[Pure]
		public override Oid GetOid(Oid oid)
		{
			// Oid.Empty stands for any non-zero error status; otherwise the first binding's Oid
			// value is returned.
			var data = Get(oid);
			return data.ErrorStatus != 0 ? Oid.Empty : data[0].OidData;
		}


		/// <summary>Walks the device tree, returning all values under and lower than the pointed Oid</summary>
		/// <param name="reqOid">Oid to walk from</param>
		/// <returns>List containing all of the values</returns>
		public override List<ISnmpPacket> Walk(Oid reqOid)
		{
			// Each successful GetNext adds one whole packet. For example, walking 1.3.6.1.2.1.1
			// against an agent whose next Oids are 1.3.6.1.2.1.1.1.0, 1.3.6.1.2.1.1.2.0 and then
			// 1.3.6.1.2.1.2.1.0 adds two packets and stops at the third, which is outside the
			// subtree.
			var results = new List<ISnmpPacket>();

			// Only this first exchange does discovery and report handling; report is kept for
			// every later request in the walk.
			var response = PerformRequest(SnmpType.GetNextRequestPdu, (r) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(reqOid) }, this.m_privacyProvider, DefaultMaxSize, r), out var report);

			Oid nextOid;
			// The != reqOid test also ends the walk when the agent returns the starting Oid itself
			// instead of moving forward.
			while ((response.IsValid) && ((nextOid = response.GetOid()) != reqOid) && nextOid.IsChildOf(reqOid))
			{
				results.Add(response);
				var getNextRequestMessage = new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(nextOid) }, this.m_privacyProvider, DefaultMaxSize, report);
				// Format wraps the raw reply as an SnmpV3Packet so that the loop condition can
				// test IsValid and GetOid.
				response = Format(Request(getNextRequestMessage));
			}

			return results;
		}

		/// <summary>
		/// Asynchronous twin of Walk. It uses PerformRequestWithReportAsync because the loop needs
		/// the report from the first exchange to build each follow-up GetNext without another
		/// discovery.
		/// </summary>
		public override async Task<List<ISnmpPacket>> WalkAsync(Oid reqOid, CancellationToken ct = default)
		{
			var results = new List<ISnmpPacket>();

			var (response, report) = await PerformRequestWithReportAsync(SnmpType.GetNextRequestPdu, (r) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(reqOid) }, this.m_privacyProvider, DefaultMaxSize, r), ct);

			Oid nextOid;
			while ((response.IsValid) && ((nextOid = response.GetOid()) != reqOid) && nextOid.IsChildOf(reqOid))
			{
				results.Add(response);
				var getNextRequestMessage = new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(nextOid) }, this.m_privacyProvider, DefaultMaxSize, report);
				// The token is passed to each step; if it is already cancelled, RequestAsync
				// returns a cancelled task and the await throws an OperationCanceledException.
				response = Format(await RequestAsync(getNextRequestMessage, ct));
			}

			return results;
		}

		/// <summary>
		/// Walks the subtree under root the same way as WalkAsync but keeps no results: the first
		/// binding of each response is tested with predicate and returned at once, so the walk
		/// stops at the first match.
		/// </summary>
		public override async Task<ISnmpDataBlock> WalkFirstOrDefault(Oid root, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct = default)
		{
			var (response, report) = await PerformRequestWithReportAsync(SnmpType.GetNextRequestPdu, (r) => new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(root) }, this.m_privacyProvider, DefaultMaxSize, r), ct);

			Oid nextOid;
			while ((response.IsValid) && ((nextOid = response.GetOid()) != root) && nextOid.IsChildOf(root))
			{
				var db = response[0];
				if (predicate.Invoke(db))
				{
					return db;
				}

				var getNextRequestMessage = new GetNextRequestMessage(VersionCode.V3, GetNextMessageId(), GetNextPacketId(), this.m_userName, this.m_contextName, new List<Variable> { new Variable(nextOid) }, this.m_privacyProvider, DefaultMaxSize, report);
				response = Format(await RequestAsync(getNextRequestMessage, ct));
			}

			// Reached when the subtree ends, or a response is invalid, before any binding matched.
			return null;
		}


		/// <summary>
		/// Broadcasting is not offered for version 3 connections; both broadcast methods throw
		/// NotSupportedException on every call.
		/// </summary>
		public override Dictionary<string, ISnmpPacket> BroadcastGetNext(Oid[] oids) { throw new NotSupportedException(); }

		public override Dictionary<string, ISnmpPacket> Broadcast(SnmpPacket packet, TimeSpan timeout) { throw new NotSupportedException(); }


		/// <summary>
		/// Builds a SharpSnmpLib Discovery message for the request type, with fresh ids, and sends
		/// it through RequestAsync, so it gets the same retries as any request; the reply becomes
		/// the report handed to forgeMessage.
		/// </summary>
		private Task<ISnmpMessage> DiscoveryAsync(SnmpType type, CancellationToken ct)
		{
			var discovery = new Discovery(GetNextPacketId(), GetNextMessageId(), DefaultMaxSize, type);
			return RequestAsync(discovery.GetMessage(), ct);
		}

		/// <summary>
		/// Synchronous counterpart of DiscoveryAsync, sent through Request.
		/// </summary>
		private ISnmpMessage Discovery(SnmpType type)
		{
			var discovery = new Discovery(GetNextPacketId(), GetNextMessageId(), DefaultMaxSize, type);
			return Request(discovery.GetMessage());
		}

		/// <summary>
		/// Every packet returned to callers of this class passes through here as an SnmpV3Packet.
		/// </summary>
		private ISnmpPacket Format(ISnmpMessage message)
		{
			return new SnmpV3Packet(message);
		}

		/// <summary>
		/// For callers that don't continue a walk and so have no use for the report.
		/// </summary>
		private  ISnmpPacket PerformRequest(SnmpType reqType, Func<ISnmpMessage, ISnmpMessage> forgeMessage)
		{
			return PerformRequest(reqType, forgeMessage, out _);
		}

		/// <summary>
		/// Makes up to three exchanges: discovery, the forged request, and one resend after a
		/// NotInTimeWindow report. Of all report types, only AuthenticationFailure and
		/// NotInTimeWindow are handled without an exception. The out report lets walk methods build
		/// later requests from the same security state.
		/// </summary>
		private  ISnmpPacket PerformRequest(SnmpType reqType, Func<ISnmpMessage, ISnmpMessage> forgeMessage, out ISnmpMessage report)
		{
			ISnmpMessage response;
			try
			{
				// The discovery reply is passed to forgeMessage, which hands it to the
				// SharpSnmpLib message constructor as its report argument.
				report = Discovery(reqType);
				ISnmpMessage requestMessage = forgeMessage.Invoke(report);
				response = Request(requestMessage);
				// A Report instead of a Response means the agent did not process the request; the
				// first binding's Oid names the reason.
				if (response is ReportMessage)
				{
					// An empty report throws here; the catch below logs the exception and rethrows
					// it.
					if (response.Pdu().Variables.Count == 0)
					{
						throw new InvalidOperationException("invalid reportMessage returned by device...");
					}

					var id = response.Pdu().Variables [0].Id.Oid;
					// An authentication failure becomes a synthetic ResponseMessage with
					// ErrorCode.AuthorizationError and the report's bindings. Callers such as
					// GetInt then see a non-zero ErrorStatus instead of an exception, and this
					// early return skips the status check below.
					if (id == AuthenticationFailure)
					{
						if (Sioux.IsWarning)
							Sioux.Warning(string.Format("SNMP3[{0}] received authentication failure!", Address));
						return Format(new ResponseMessage(response.RequestId(), response.Version, response.Community(), ErrorCode.AuthorizationError, 0, response.Variables()));
					}
					// Any other report throws with text from ExtractErrorFromOid; an
					// UnknownSecurityName report, for example, gives "Could not retrieve report :
					// unknown user name".
					if (id != NotInTimeWindow)
					{
						throw new InvalidOperationException("Could not retrieve report : " + ExtractErrorFromOid(id));
					}
					// For NotInTimeWindow, the report replaces the discovery reply, and the
					// request is forged again with fresh ids and sent once. A second report is not
					// examined; it is formatted and returned as it is.
					report = response;
					response = Request(forgeMessage.Invoke(report));
				}
			}
			catch (Exception ex)
			{
				// Logs every failure, including the ones thrown above, then rethrows with a bare
				// throw, which keeps the original stack trace.
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("SNMP3[{0}] Error caught during {1}, {2}", Address, reqType, ex.Message));
				// We reshow the exception in order for the caller to know it occured
				throw;
			}

			// This check only logs; the response carrying AuthorizationError is still returned to
			// the caller.
			if (response.Scope.Pdu.ErrorStatus.ToInt32() == (int)ErrorCode.AuthorizationError)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("SNMP3[{0}] authorizationError caught.", Address));
			}

			return Format(response);
		}


		/// <summary>
		/// Drops the report for callers that only need the packet.
		/// </summary>
		private async Task<ISnmpPacket> PerformRequestAsync(SnmpType reqType, Func<ISnmpMessage, ISnmpMessage> forgeMessage, CancellationToken ct)
		{
			var (packet,_) = await PerformRequestWithReportAsync(reqType, forgeMessage, ct);
			return packet;
		}

		/// <summary>
		/// Mirrors PerformRequest step for step with awaited calls. The final report is returned in
		/// the tuple because async methods can't have out parameters.
		/// </summary>
		private async Task<(ISnmpPacket Response, ISnmpMessage Report)> PerformRequestWithReportAsync(SnmpType reqType, Func<ISnmpMessage, ISnmpMessage> forgeMessage, CancellationToken ct)
		{
			ISnmpMessage report;
			ISnmpMessage response;
			try
			{
				report = await DiscoveryAsync(reqType, ct);
				ISnmpMessage requestMessage = forgeMessage.Invoke(report);
				response = await RequestAsync(requestMessage, ct);
				if (response is ReportMessage)
				{
					if (response.Pdu().Variables.Count == 0)
					{
						throw new InvalidOperationException("invalid reportMessage returned by device...");
					}

					var id = response.Pdu().Variables[0].Id.Oid;
					if (id == AuthenticationFailure)
					{
						if (Sioux.IsWarning)
							Sioux.Warning(string.Format("SNMP3[{0}] received authentication failure!", Address));
						// On this path the tuple carries the discovery reply, not the failure
						// report.
						return (Format(new ResponseMessage(response.RequestId(), response.Version, response.Community(), ErrorCode.AuthorizationError, 0, response.Variables())), report);
					}
					if (id != NotInTimeWindow)
					{
						throw new InvalidOperationException($"Could not retrieve report device responded with: {ExtractErrorFromOid(id)}");
					}
					report = response;
					response = await RequestAsync(forgeMessage.Invoke(report), ct);
				}
			}
			catch (Exception ex)
			{
				// Same logging as the synchronous path, after which the exception is thrown again
				// to the caller.
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("SNMP3[{0}] Error caught during {1}, {2}", Address, reqType, ex.Message));
				// We reshow the exception in order for the caller to know it occured
				throw ex.PreserveStackTrace();
			}

			// Logs only; the response is returned unchanged.
			if (response.Scope.Pdu.ErrorStatus.ToInt32() == (int)ErrorCode.AuthorizationError)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("SNMP3[{0}] authorizationError caught.", Address));
			}

			return (Format(response), report);
		}

		/// <summary>
		/// Returns an already-cancelled task without sending when ct is cancelled. With
		/// m_retryCount of 1 it returns RequestCoreAsync's task directly, with no retry wrapper;
		/// otherwise it goes through RequestWithRetriesAsync.
		/// </summary>
		public Task<ISnmpMessage> RequestAsync(ISnmpMessage request, CancellationToken ct = default)
		{
			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled<ISnmpMessage>(ct);
			}

			if (m_retryCount == 1)
			{
				return RequestCoreAsync(request, ct);
			}

			return RequestWithRetriesAsync(request, m_retryCount, ct);
		}

		/// <summary>
		/// Resends the same, already-built message up to count times, swallowing exceptions for
		/// which IsFatalError is false until the last attempt. With count 3, the loop test runs
		/// with 3, 2 and 1, leaving count at 2, 1 and 0; the third failure sees count 0 and
		/// rethrows.
		/// </summary>
		private async Task<ISnmpMessage> RequestWithRetriesAsync(ISnmpMessage request, int count, CancellationToken ct)
		{
			while (count-- > 0)
			{
				try
				{
					return await RequestCoreAsync(request, ct).ConfigureAwait(false);
				}
				catch (Exception ex)
				when (!ex.IsFatalError())
				{
					// Only the last attempt's exception reaches the caller; earlier ones are
					// discarded.
					if (count == 0) throw;
				}
			}

			// NOTE: should never happen
			throw new InvalidOperationException("Internal retry error");
		}

		/// <summary>
		/// Serializes the message into a buffer rented from m_store with size m_bufferSize and
		/// sends the bytes through the base-class transport. It then parses the reply with
		/// m_userRegistry, so replies under the configured authentication and privacy can be read.
		/// </summary>
		private async Task<ISnmpMessage> RequestCoreAsync(ISnmpMessage message, CancellationToken ct)
		{
			Contract.NotNull(message, nameof(message));

			// Connections in fake mode can't send version 3 messages and throw
			// NotImplementedException here.
			if (m_isFake)
			{
				throw new NotImplementedException("fake connection not supported with SNMP v3");
			}

			var bufForgedReq = message.Forge(m_store.Rent(m_bufferSize));

			// Only the transport call is timed; the finally block makes m_totalTicks count failed
			// attempts too.
			long ticks = HiPerfTimer.Ticks;
			try
			{
				bufForgedReq = await base.RequestCoreAsync(bufForgedReq, ct);
			}
			finally
			{
				ticks = HiPerfTimer.Ticks - ticks;
				m_totalTicks += ticks;
			}

			// A reply slice with no backing array is treated as an internal error.
			if (bufForgedReq.Array == null)
			{
				throw new InvalidOperationException("Internal error: null raw packet returned!");
			}

			// Only the first parsed message is used; any further messages in the reply are
			// ignored.
			var responses = MessageFactory.ParseMessages(bufForgedReq, m_userRegistry);
			var response = responses[0];
			// The round trip is set from the same tick count that was added to m_totalTicks.
			response.Roundtrip = HiPerfTimer.GetDuration(ticks);
			// A reply with a different message id is reported through NotifyPacketMismatch but
			// still returned.
			if (message.Header.MessageId != response.Header.MessageId)
			{
				NotifyPacketMismatch(message.Header.MessageId, response.Header.MessageId);
			}
			return response;
		}

		/// <summary>
		/// Synchronous counterpart of RequestAsync: the same single-attempt shortcut when
		/// m_retryCount is 1, and the same counting, in which the failure of the last attempt is
		/// rethrown.
		/// </summary>
		public ISnmpMessage Request(ISnmpMessage request)
		{
			Contract.NotNull(request, nameof(request));

			if (m_retryCount == 1)
			{
				return RequestCore(request);
			}

			int count = m_retryCount;
			while (count-- > 0)
			{
				try
				{
					return RequestCore(request);
				}
				catch (Exception ex)
				when (!ex.IsFatalError())
				{
					if (count == 0) throw;
				}
			}

			// NOTE: should never happen
			throw new InvalidOperationException("Internal retry error");
		}

		/// <summary>
		/// Same steps as RequestCoreAsync, blocking on the base-class transport. For fake
		/// connections it throws InvalidOperationException, where the async path throws
		/// NotImplementedException.
		/// </summary>
		private ISnmpMessage RequestCore(ISnmpMessage request)
		{
			Contract.NotNull(request, nameof(request));
			if (m_isFake)
			{
				throw new InvalidOperationException("Fake request not supported with SNMP v3");
			}
			Slice newBuf = request.Forge(m_store.Rent(m_bufferSize));

			long ticks = HiPerfTimer.Ticks;
			try
			{
				newBuf = base.RequestCore(newBuf);
			}
			finally
			{
				ticks = HiPerfTimer.Ticks - ticks;
				m_totalTicks += ticks;
			}

			if (newBuf.Array == null)
			{
				throw new InvalidOperationException("Internal error: null raw packet returned!");
			}

			var responses = MessageFactory.ParseMessages(newBuf, m_userRegistry);
			var response = responses[0];
			response.Roundtrip = HiPerfTimer.GetDuration(ticks);
			if (request.Header.MessageId != response.Header.MessageId)
			{
				NotifyPacketMismatch(request.Header.MessageId, response.Header.MessageId);
			}
			return response;
		}

		/// <summary>
		/// Turns a report Oid into the text used in exception messages; an Oid not listed here
		/// gives "unknown error, Oid=" followed by the Oid.
		/// </summary>
		private string ExtractErrorFromOid(Oid oid)
		{
			if (oid == UnknownContext)
			{
				return "invalid context";
			}
			if (oid == UnsupportedSecurityLevel)
			{
				return "unsupported security level";
			}
			if (oid == NotInTimeWindow)
			{
				return "not in time window";
			}
			if (oid == UnknownSecurityName)
			{
				return "unknown user name";
			}
			if (oid == UnknownEngineId)
			{
				return "unknown engine ID";
			}
			if (oid == AuthenticationFailure)
			{
				return "authentication failure";
			}
			if (oid == DecryptionError)
			{
				return "decryption error";
			}
			return string.Format("unknown error, Oid={0}", oid);
		}

		/// <summary>
		/// Interlocked.Increment makes ids unique across threads and connections; after
		/// int.MaxValue it wraps to int.MinValue without an exception.
		/// </summary>
		private static int GetNextPacketId() { return Interlocked.Increment(ref s_packetIdCounter); }

		/// <summary>
		/// Message ids are taken again by each forgeMessage call, so a resent request never reuses
		/// the id of the attempt that drew a report.
		/// </summary>
		private static int GetNextMessageId() { return Interlocked.Increment(ref s_messageIdCounter); }

	}
}
