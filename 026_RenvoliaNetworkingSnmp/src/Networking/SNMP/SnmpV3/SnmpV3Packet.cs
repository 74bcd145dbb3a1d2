/*
 * Makes an SNMPv3 message from SharpSnmpLib answer as an ISnmpPacket. The constructor rebuilds the
 * message's community and PDU as a v2c message, parses it with SnmpPacket.Parse, and the reading
 * members delegate to that parsed packet. Version, Forge and the first Roundtrip come from the v3
 * message instead.
 */
namespace Renvolia.Networking.Snmp.Networking.SNMP.SnmpV3
{
	using System;
	using Lextm.SharpSnmpLib.Messaging;

	/// <summary>An SNMPv3 message seen as a packet: its PDU is read as the PDU of an SNMP v2c packet</summary>
	public sealed class SnmpV3Packet : ISnmpPacket
	{
		private readonly ISnmpMessage m_message;
		private readonly SnmpPacket m_packet;

		public SnmpV3Packet(ISnmpMessage message)
		{
			m_message = message;
			// version 2c, the user name for community, then the PDU
			var community = message.Community().GetRaw();
			var pdu = message.Pdu().Encode();
			// This is the INTEGER 1 (the v2c version value), then the OCTET STRING tag and a
			// one-byte length, ahead of the community bytes.
			var frame = new byte[] { 0x02, 0x01, 0x01, 0x04, (byte) community.Length };
			var body = new byte[frame.Length + community.Length + pdu.Length];
			frame.CopyTo(body, 0);
			community.CopyTo(body, frame.Length);
			pdu.CopyTo(body, frame.Length + community.Length);
			// This is the BER length of the outer SEQUENCE: short form below 128, otherwise 0x82
			// and two bytes, so a 200-byte body gives 0x82 0x00 0xC8.
			var length = body.Length < 0x80 ? new byte[] { (byte) body.Length } : new byte[] { 0x82, (byte) (body.Length >> 8), (byte) body.Length };
			var raw = new byte[1 + length.Length + body.Length];
			raw[0] = 0x30;
			length.CopyTo(raw, 1);
			body.CopyTo(raw, 1 + length.Length);
			m_packet = SnmpPacket.Parse(raw, 0, raw.Length);
			this.Roundtrip = message.Roundtrip;
		}

		/// <summary>
		/// Reports Version3, though the parsed packet carries the v2c version value.
		/// </summary>
		public SnmpVersion Version => SnmpVersion.Version3;

		public int PacketId => m_packet.PacketId;

		public SnmpError ErrorStatus => m_packet.ErrorStatus;

		public int ErrorIndex => m_packet.ErrorIndex;

		public PduType Request => m_packet.Request;

		public string Community => m_packet.Community;

		public bool IsValid => m_packet.IsValid;

		public TimeSpan Roundtrip { get; set; }

		public bool IsEmpty => m_packet.IsEmpty;

		public ISnmpDataBlock First => m_packet.First;

		public ISnmpDataBlock[] DataBlocks => m_packet.DataBlocks;

		public ISnmpDataBlock this[int index] => m_packet[index];

		public ISnmpDataBlock GetDataBlock(int index) => m_packet.GetDataBlock(index);

		public Oid GetOid() => m_packet.GetOid();

		public Oid GetOid(int n) => m_packet.GetOid(n);

		public Oid[] GetOids() => m_packet.GetOids();

		public uint[][] GetOidArrays() => m_packet.GetOidArrays();

		public Slice DumpDataBlocks() => m_packet.DumpDataBlocks();

		/// <summary>Encodes the SNMPv3 message, with its security</summary>
		public Slice Forge(byte[] buffer) => m_message.Forge(buffer);
	}

}
