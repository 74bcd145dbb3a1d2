namespace Renvolia.Networking.Snmp
{

	/// <summary>Type of an SNMP PDU, whose value is the PDU's tag byte (RFC 3416)</summary>
	public enum PduType
	{
		None = 0,
		Get = 0xA0,
		GetNext = 0xA1,
		Response = 0xA2,
		Set = 0xA3,
		GetBulk = 0xA5,
		Inform = 0xA6,
		V2Trap = 0xA7,
		Report = 0xA8,
	}

}
