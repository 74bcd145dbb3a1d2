namespace Renvolia.Networking.Snmp
{

	/// <summary>Tag byte of an SNMP value (X.690 and RFC 2578 application tags), and of the PDUs from GetRequestPdu on</summary>
	public enum SnmpType : byte
	{
		boolean = 0x01,
		integer = 0x02,
		bitstr = 0x03,
		str = 0x04,
		nullobj = 0x05,
		objectOid = 0x06,
		ipAddress = 0x40,
		counter32 = 0x41,
		gauge = 0x42,
		timeticks = 0x43,
		opaque = 0x44,
		nsapAddress = 0x45,
		counter64 = 0x46,
		uinteger32 = 0x47,
		noSuchObject = 0x80,
		noSuchInstance = 0x81,
		GetRequestPdu = 0xA0,
		GetNextRequestPdu = 0xA1,
		SetRequestPdu = 0xA3,
	}

}
