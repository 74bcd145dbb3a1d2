/*
 * Holds the LDAP server settings: listen endpoints, timeout in seconds, connection limit, buffer
 * size, the attribute names for card and PIN searches, and packet dump options. Both public
 * constructors chain to a private one that replaces null values, and for the dump path also an
 * empty one, with the Default constants, and then set the endpoints.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Renvolia.Web.Hosting;

namespace Renvolia.Ldap.Server
{
	public class DspLdapServerConfig
	{
		public const int DefaultPort = 5389;
		public const int DefaultSslPort = 5636;

		public const int DefaultMaxConnections = 1000;

		public const int DefaultReceiveBufferSize = 1024;

		public const int DefaultTimeoutInSeconds = 10;

		public const string DefaultCardSearchAttributeName = "eBMUserCard";

		public const string DefaultPINSearchAttributeName = "eBMUserPin";

		public const bool DefaultDumpPacketEnable = false;

		public const string DefaultDumpPacketPath = "";

		/// <summary>
		/// SSL selects 5636, otherwise 5389.
		/// </summary>
		public static int GetDefaultPort(bool sslEnabled)
		{
			return sslEnabled ? DefaultSslPort : DefaultPort;
		}

		/// <summary>
		/// Parameters are nullable so an explicit null also gets the default. With no address both
		/// endpoints bind IPAddress.Any; the plain and SSL endpoints share that address and differ
		/// in port and SSL flag.
		/// </summary>
		public DspLdapServerConfig(ILdapResponder ldapResponder, IPAddress bindAddress = null, int? nonSslPort = null, int? sslPort = null, int? timeout = DefaultTimeoutInSeconds, int? maxConnections = DefaultMaxConnections, int? receiveBufferSize = DefaultReceiveBufferSize, string cardSearchAttributeName = DefaultCardSearchAttributeName, string pinSearchAttributeName = DefaultPINSearchAttributeName, bool? dumpPacketEnable = DefaultDumpPacketEnable, string dumpPacketPath = DefaultDumpPacketPath) : this(ldapResponder, timeout, maxConnections, receiveBufferSize, cardSearchAttributeName, pinSearchAttributeName, dumpPacketEnable, dumpPacketPath)
		{
			if (bindAddress == null)
				bindAddress = IPAddress.Any;
			if (!nonSslPort.HasValue)
				nonSslPort = GetDefaultPort(false);
			if (!sslPort.HasValue)
				sslPort = GetDefaultPort(true);
			Endpoint = new DspSocketEndPoint(bindAddress, nonSslPort.Value, false);
			SslEndpoint = new DspSocketEndPoint(bindAddress, sslPort.Value, true);
		}

		private DspLdapServerConfig(ILdapResponder ldapResponder, int? timeout = null, int? maxConnections = null, int? receiveBufferSize = null, string cardSearchAttributeName = null, string pinSearchAttributeName = null, bool? dumpPacketEnable = null, string dumpPacketPath = null)
		{
			LdapResponder = ldapResponder;
			if (!timeout.HasValue)
				timeout = DefaultTimeoutInSeconds;
			if (!maxConnections.HasValue)
				maxConnections = DefaultMaxConnections;
			if (!receiveBufferSize.HasValue)
				receiveBufferSize = DefaultReceiveBufferSize;
			// Only null is replaced; an empty attribute name is kept as given.
			if (cardSearchAttributeName == null)
				cardSearchAttributeName = DefaultCardSearchAttributeName;
			if (pinSearchAttributeName == null)
				pinSearchAttributeName = DefaultPINSearchAttributeName;
			if (!dumpPacketEnable.HasValue)
				dumpPacketEnable = DefaultDumpPacketEnable;
			// Null and empty both end up as the empty default, which DspLdapServer answers with a
			// dump folder beside the trace file.
			if (String.IsNullOrEmpty(dumpPacketPath))
				dumpPacketPath = DefaultDumpPacketPath;

			Timeout = timeout.Value;
			MaxConnections = maxConnections.Value;
			ReceiveBufferSize = receiveBufferSize.Value;
			CardSearchAttributeName = cardSearchAttributeName;
			PINSearchAttributeName = pinSearchAttributeName;
			DumpPacketEnable = dumpPacketEnable.Value;
			DumpPacketPath = dumpPacketPath;
		}

		/// <summary>
		/// Takes ready-made endpoints as given; null endpoints are not replaced here.
		/// </summary>
		public DspLdapServerConfig(ILdapResponder ldapResponder, DspSocketEndPoint endpoint, DspSocketEndPoint sslEndpoint, int timeout = DefaultTimeoutInSeconds, int maxConnections = DefaultMaxConnections, int receiveBufferSize = DefaultReceiveBufferSize, string cardSearchAttributeName = DefaultCardSearchAttributeName, string pinSearchAttributeName = DefaultPINSearchAttributeName, bool dumpPacketEnable = DefaultDumpPacketEnable, string dumpPacketPath = DefaultDumpPacketPath) : this(ldapResponder, timeout, maxConnections, receiveBufferSize, cardSearchAttributeName, pinSearchAttributeName, dumpPacketEnable, dumpPacketPath)
		{
			Endpoint = endpoint;
			SslEndpoint = sslEndpoint;
		}

		public DspSocketEndPoint Endpoint { get; }
		public DspSocketEndPoint SslEndpoint { get; }
		/// <summary>
		/// False whatever endpoints were set; DspLdapServer binds only Endpoint.
		/// </summary>
		public bool EnableSsl => false;
		public string CardSearchAttributeName { get; }
		public string PINSearchAttributeName { get; }
		/// <summary>
		/// In seconds; DspLdapServer turns it into a TimeSpan.
		/// </summary>
		public int Timeout { get; }
		public int MaxConnections { get; }
		public int ReceiveBufferSize { get; }
		public ILdapResponder LdapResponder { get; }
		public bool DumpPacketEnable { get; }
		public string DumpPacketPath { get; }
	}
}
