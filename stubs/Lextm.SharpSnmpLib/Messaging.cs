// Stand-in for the SNMPv3 messages (RFC 3412, RFC 3414) of the Lextm.SharpSnmpLib library, which no
// package registry serves: the v3 message with its USM security parameters, BER-encoded and decoded,
// the requests, the response and report, and engine discovery. Only what SnmpV3Connection calls.

namespace Lextm.SharpSnmpLib
{
	using Renvolia.Networking.Snmp;

	/// <summary>Message version</summary>
	public enum VersionCode
	{
		V1 = 0,
		V2 = 1,
		V3 = 3,
	}

	/// <summary>PDU error status</summary>
	public enum ErrorCode
	{
		/// <summary>
		/// This stub names only two error statuses, where the library's ErrorCode names every error
		/// status of RFC 3416, from NoError through InconsistentName, each with its protocol value.
		/// </summary>
		NoError = 0,
		AuthorizationError = 16,
	}

	/// <summary>A variable binding</summary>
	public sealed class Variable
	{
		public Variable(Oid id) : this(id, new Null()) { }

		public Variable(Oid id, ISnmpData data)
		{
			this.Id = new ObjectIdentifier(id);
			this.Data = data;
		}

		public ObjectIdentifier Id { get; }

		public ISnmpData Data { get; }
	}

}

namespace Lextm.SharpSnmpLib.Messaging
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using Renvolia.Networking.Snmp;
	using Lextm.SharpSnmpLib.Security;

	/// <summary>msgGlobalData</summary>
	public sealed class Header
	{
		public Header(int messageId, int maxSize, byte flags)
		{
			this.MessageId = messageId;
			this.MaxSize = maxSize;
			this.Flags = flags;
		}

		public int MessageId { get; }

		public int MaxSize { get; }

		/// <summary>1: authenticated, 2: encrypted, 4: reportable</summary>
		public byte Flags { get; }
	}

	/// <summary>UsmSecurityParameters</summary>
	public sealed class SecurityParameters
	{
		public OctetString EngineId { get; set; } = new OctetString(Array.Empty<byte>());
		public Integer32 EngineBoots { get; set; } = new Integer32(0);
		public Integer32 EngineTime { get; set; } = new Integer32(0);
		public OctetString UserName { get; set; } = new OctetString(Array.Empty<byte>());
		public OctetString AuthenticationParameters { get; set; } = new OctetString(Array.Empty<byte>());
		public OctetString PrivacyParameters { get; set; } = new OctetString(Array.Empty<byte>());
	}

	/// <summary>A PDU</summary>
	public sealed class SnmpPdu
	{
		public SnmpPdu(byte type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
		{
			this.TypeCode = type;
			this.RequestId = new Integer32(requestId);
			this.ErrorStatus = new Integer32(errorStatus);
			this.ErrorIndex = new Integer32(errorIndex);
			this.Variables = variables;
		}

		public byte TypeCode { get; }
		public Integer32 RequestId { get; }
		public Integer32 ErrorStatus { get; }
		public Integer32 ErrorIndex { get; }
		public IList<Variable> Variables { get; }

		public byte[] Encode()
		{
			var bindings = this.Variables.Select((v) => Ber.Tlv(0x30, Ber.Tlv((byte) v.Id.TypeCode, v.Id.GetRaw()), Ber.Tlv((byte) v.Data.TypeCode, v.Data.GetRaw())));
			return Ber.Tlv(this.TypeCode, Ber.Tlv(this.RequestId), Ber.Tlv(this.ErrorStatus), Ber.Tlv(this.ErrorIndex), Ber.Tlv(0x30, bindings.ToArray()));
		}
	}

	/// <summary>ScopedPDU</summary>
	public sealed class Scope
	{
		public Scope(OctetString contextEngineId, OctetString contextName, SnmpPdu pdu)
		{
			this.ContextEngineId = contextEngineId;
			this.ContextName = contextName;
			this.Pdu = pdu;
		}

		public OctetString ContextEngineId { get; }
		public OctetString ContextName { get; }
		public SnmpPdu Pdu { get; }
	}

	/// <summary>An SNMP message</summary>
	public interface ISnmpMessage
	{
		VersionCode Version { get; }
		Header Header { get; }
		SecurityParameters Parameters { get; }
		Scope Scope { get; }
		IPrivacyProvider Privacy { get; }
		TimeSpan Roundtrip { get; set; }

		/// <summary>Encodes the message into the buffer</summary>
		Slice Forge(byte[] buffer);
	}

	/// <summary>An SNMPv3 message (RFC 3412, 6)</summary>
	public abstract class SnmpV3Message : ISnmpMessage
	{
		protected SnmpV3Message(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy)
		{
			this.Version = version;
			this.Header = header;
			this.Parameters = parameters;
			this.Scope = scope;
			this.Privacy = privacy;
		}

		/// <summary>A request to the engine that a report (of discovery) names</summary>
		protected SnmpV3Message(byte type, VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, Integer32 maxSize, ISnmpMessage report)
			: this(version, new Header(messageId, maxSize.ToInt32(), Flags(privacy, 4)), new SecurityParameters { EngineId = report.Parameters.EngineId, EngineBoots = report.Parameters.EngineBoots, EngineTime = report.Parameters.EngineTime, UserName = userName },
				new Scope(report.Scope.ContextEngineId, contextName, new SnmpPdu(type, requestId, 0, 0, variables)), privacy)
		{
		}

		public VersionCode Version { get; }
		public Header Header { get; }
		public SecurityParameters Parameters { get; }
		public Scope Scope { get; }
		public IPrivacyProvider Privacy { get; }
		public TimeSpan Roundtrip { get; set; }

		internal static byte Flags(IPrivacyProvider privacy, byte reportable)
		{
			return (byte) (reportable | (privacy.AuthenticationProvider.DigestLength > 0 ? 1 : 0) | (privacy is DefaultPrivacyProvider ? 0 : 2));
		}

		public Slice Forge(byte[] buffer)
		{
			var p = this.Parameters;
			var scoped = Ber.Tlv(0x30, Ber.Tlv(this.Scope.ContextEngineId), Ber.Tlv(this.Scope.ContextName), this.Scope.Pdu.Encode());
			var data = (this.Header.Flags & 2) != 0 ? Ber.Tlv(0x04, this.Privacy.Encrypt(scoped, p)) : scoped;
			var auth = this.Privacy.AuthenticationProvider;
			int macLength = (this.Header.Flags & 1) != 0 ? auth.DigestLength : 0;
			p.AuthenticationParameters = new OctetString(new byte[macLength]);
			var privacyParameters = Ber.Tlv(p.PrivacyParameters);
			var security = Ber.Tlv(0x30, Ber.Tlv(p.EngineId), Ber.Tlv(p.EngineBoots), Ber.Tlv(p.EngineTime), Ber.Tlv(p.UserName), Ber.Tlv(p.AuthenticationParameters), privacyParameters);
			var header = Ber.Tlv(0x30, Ber.Tlv(new Integer32(this.Header.MessageId)), Ber.Tlv(new Integer32(this.Header.MaxSize)), Ber.Tlv(new OctetString(new[] { this.Header.Flags })), Ber.Tlv(new Integer32(3)));
			var message = Ber.Tlv(0x30, Ber.Tlv(new Integer32((int) this.Version)), header, Ber.Tlv(0x04, security), data);
			if (macLength > 0)
			{
				// the MAC goes in place of the zeros, just before msgPrivacyParameters
				var mac = auth.ComputeHash(message, p.EngineId.GetRaw());
				mac.CopyTo(message, message.Length - data.Length - privacyParameters.Length - macLength);
				p.AuthenticationParameters = new OctetString(mac);
			}
			message.CopyTo(buffer, 0);
			return buffer.AsSlice(0, message.Length);
		}
	}

	public sealed class GetRequestMessage : SnmpV3Message
	{
		public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, Integer32 maxSize, ISnmpMessage report)
			: base(0xA0, version, messageId, requestId, userName, contextName, variables, privacy, maxSize, report) { }
	}

	public sealed class GetNextRequestMessage : SnmpV3Message
	{
		public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, Integer32 maxSize, ISnmpMessage report)
			: base(0xA1, version, messageId, requestId, userName, contextName, variables, privacy, maxSize, report) { }
	}

	public sealed class SetRequestMessage : SnmpV3Message
	{
		public SetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, Integer32 maxSize, ISnmpMessage report)
			: base(0xA3, version, messageId, requestId, userName, contextName, variables, privacy, maxSize, report) { }
	}

	public sealed class ResponseMessage : SnmpV3Message
	{
		internal ResponseMessage(Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy) : base(VersionCode.V3, header, parameters, scope, privacy) { }

		/// <summary>A response made here, with the user name for community</summary>
		public ResponseMessage(int requestId, VersionCode version, OctetString community, ErrorCode error, int index, IList<Variable> variables)
			: base(version, new Header(0, 0, 0), new SecurityParameters { UserName = community }, new Scope(new OctetString(Array.Empty<byte>()), new OctetString(Array.Empty<byte>()), new SnmpPdu(0xA2, requestId, (int) error, index, variables)), new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance))
		{
		}
	}

	public sealed class ReportMessage : SnmpV3Message
	{
		internal ReportMessage(Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy) : base(VersionCode.V3, header, parameters, scope, privacy) { }
	}

	/// <summary>Engine discovery (RFC 3414, 4): an unauthenticated request that the agent answers by a report naming its engine</summary>
	public sealed class Discovery
	{
		private readonly ISnmpMessage m_message;

		public Discovery(int requestId, int messageId, Integer32 maxSize, SnmpType type)
		{
			var privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
			m_message = new ReportMessage(new Header(messageId, maxSize.ToInt32(), 4), new SecurityParameters(), new Scope(new OctetString(Array.Empty<byte>()), new OctetString(Array.Empty<byte>()), new SnmpPdu((byte) type, requestId, 0, 0, new List<Variable>())), privacy);
		}

		public ISnmpMessage GetMessage() => m_message;
	}

	public static class MessageExtensions
	{
		public static SnmpPdu Pdu(this ISnmpMessage message) => message.Scope.Pdu;

		public static int RequestId(this ISnmpMessage message) => message.Scope.Pdu.RequestId.ToInt32();

		/// <summary>The user name, which stands in an SNMPv3 message where a community stands in the others</summary>
		public static OctetString Community(this ISnmpMessage message) => message.Parameters.UserName;

		public static IList<Variable> Variables(this ISnmpMessage message) => message.Scope.Pdu.Variables;
	}

	public static class MessageFactory
	{
		/// <summary>Decodes the SNMPv3 messages of a datagram, checking and decrypting them with the user's keys</summary>
		public static IList<ISnmpMessage> ParseMessages(Slice bytes, UserRegistry registry)
		{
			var raw = bytes.GetBytesOrEmpty();
			var messages = new List<ISnmpMessage>();
			var reader = new Ber(raw, 0, raw.Length);
			while (reader.HasMore)
			{
				int start = reader.Position;
				var message = reader.Enter(0x30);
				var version = (VersionCode) message.ReadInteger();
				// This stub decodes only SNMPv3 and throws FormatException for any other version,
				// where the library's MessageFactory also parses SNMPv1 and SNMPv2c messages.
				if (version != VersionCode.V3) throw new FormatException($"Not an SNMPv3 message: version {(int) version}");
				var header = message.Enter(0x30);
				var h = new Header(header.ReadInteger(), header.ReadInteger(), header.Read(0x04)[0]);
				if (header.ReadInteger() != 3) throw new FormatException("Not a user-based security message");
				var security = message.Enter(0x04).Enter(0x30);
				var p = new SecurityParameters { EngineId = new OctetString(security.Read(0x04)), EngineBoots = new Integer32(security.ReadInteger()), EngineTime = new Integer32(security.ReadInteger()), UserName = new OctetString(security.Read(0x04)) };
				p.AuthenticationParameters = new OctetString(security.Read(0x04));
				int macOffset = security.Position - p.AuthenticationParameters.GetRaw().Length;
				p.PrivacyParameters = new OctetString(security.Read(0x04));
				var privacy = (h.Flags & 3) != 0 ? registry.Find(p.UserName) ?? throw new InvalidOperationException($"Unknown user {p.UserName}") : new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
				if ((h.Flags & 1) != 0)
				{
					var copy = new byte[reader.Position - start];
					Array.Copy(raw, start, copy, 0, copy.Length);
					Array.Clear(copy, macOffset - start, p.AuthenticationParameters.GetRaw().Length);
					if (!privacy.AuthenticationProvider.ComputeHash(copy, p.EngineId.GetRaw()).SequenceEqual(p.AuthenticationParameters.GetRaw()))
						throw new CryptographicException("Authentication failure: the message digest does not match");
				}
				if ((h.Flags & 2) != 0)
				{
					var clear = privacy.Decrypt(message.Read(0x04), p);
					message = new Ber(clear, 0, clear.Length);
				}
				var scoped = message.Enter(0x30);
				var contextEngineId = new OctetString(scoped.Read(0x04));
				var contextName = new OctetString(scoped.Read(0x04));
				byte type = scoped.PeekTag();
				var pdu = scoped.Enter(type);
				int requestId = pdu.ReadInteger(), errorStatus = pdu.ReadInteger(), errorIndex = pdu.ReadInteger();
				var variables = new List<Variable>();
				var bindings = pdu.Enter(0x30);
				while (bindings.HasMore)
				{
					var binding = bindings.Enter(0x30);
					var id = new Renvolia.Networking.Snmp.Oid(binding.Read(0x06));
					byte tag = binding.PeekTag();
					variables.Add(new Variable(id, new RawData((SnmpType) tag, binding.Read(tag))));
				}
				var scope = new Scope(contextEngineId, contextName, new SnmpPdu(type, requestId, errorStatus, errorIndex, variables));
				// This stub makes a ReportMessage for a Report PDU (tag 0xA8) and a
				// ResponseMessage for every other PDU type, where the library's MessageFactory
				// builds the message class that matches each PDU type, such as GetRequestMessage
				// or TrapV2Message.
				messages.Add(type == 0xA8 ? new ReportMessage(h, p, scope, privacy) : new ResponseMessage(h, p, scope, privacy));
			}
			return messages;
		}
	}

	/// <summary>BER (X.690) lengths and values, as SNMP uses them</summary>
	internal sealed class Ber
	{
		private readonly byte[] m_buffer;
		private readonly int m_end;

		public Ber(byte[] buffer, int offset, int end)
		{
			m_buffer = buffer;
			this.Position = offset;
			m_end = end;
		}

		/// <summary>Offset in the whole buffer</summary>
		public int Position { get; private set; }

		public bool HasMore => this.Position < m_end;

		public byte PeekTag() => this.HasMore ? m_buffer[this.Position] : throw new FormatException("Unexpected end of message");

		/// <summary>A reader over the content of the next value, which must have the tag</summary>
		public Ber Enter(byte tag)
		{
			if (PeekTag() != tag) throw new FormatException($"Expected tag 0x{tag:X2} at offset {this.Position}, found 0x{m_buffer[this.Position]:X2}");
			this.Position++;
			int length = m_buffer[this.Position++];
			if (length > 0x80)
			{
				int count = length & 0x7F;
				if (count > 3) throw new FormatException("BER length too long");
				length = 0;
				while (count-- > 0) length = (length << 8) | m_buffer[this.Position++];
			}
			if (length == 0x80 || this.Position + length > m_end) throw new FormatException($"BER value past the end at offset {this.Position}");
			var content = new Ber(m_buffer, this.Position, this.Position + length);
			this.Position += length;
			return content;
		}

		public byte[] Read(byte tag)
		{
			var content = Enter(tag);
			var bytes = new byte[content.m_end - content.Position];
			Array.Copy(m_buffer, content.Position, bytes, 0, bytes.Length);
			return bytes;
		}

		public int ReadInteger() => (int) Unsigned.ReadSigned(Read(0x02), 4);

		public static byte[] Tlv(ISnmpData data) => Tlv((byte) data.TypeCode, data.GetRaw());

		public static byte[] Tlv(byte tag, params byte[][] contents)
		{
			var stream = new MemoryStream();
			int length = contents.Sum((c) => c.Length);
			stream.WriteByte(tag);
			if (length < 0x80)
			{
				stream.WriteByte((byte) length);
			}
			else
			{
				int count = length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
				stream.WriteByte((byte) (0x80 | count));
				while (count-- > 0) stream.WriteByte((byte) (length >> (8 * count)));
			}
			foreach (var content in contents) stream.Write(content, 0, content.Length);
			return stream.ToArray();
		}
	}

}
