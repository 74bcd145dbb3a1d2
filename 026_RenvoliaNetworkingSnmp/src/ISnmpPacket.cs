namespace Renvolia.Networking.Snmp
{
	using System;

	/// <summary>An SNMP packet: its header (version, community, request type, id, error) and its data blocks</summary>
	public interface ISnmpPacket
	{
		SnmpVersion Version { get; }

		int PacketId { get; }

		SnmpError ErrorStatus { get; }

		int ErrorIndex { get; }

		PduType Request { get; }

		string Community { get; }

		/// <summary>The packet came back without an error</summary>
		bool IsValid { get; }

		TimeSpan Roundtrip { get; set; }

		bool IsEmpty { get; }

		ISnmpDataBlock First { get; }

		ISnmpDataBlock[] DataBlocks { get; }

		ISnmpDataBlock this[int index] { get; }

		ISnmpDataBlock GetDataBlock(int index);

		Oid GetOid();

		Oid GetOid(int n);

		Oid[] GetOids();

		uint[][] GetOidArrays();

		/// <summary>The data blocks, encoded as the sequence of the packet</summary>
		Slice DumpDataBlocks();

		/// <summary>Encodes the whole packet into the buffer</summary>
		Slice Forge(byte[] buffer);
	}

}
