namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the unit of a marker's addressability</summary>
	public enum PrtMarkerAddressabilityUnitTC
	{
		tenThousandthsOfInches = 3,
		micrometers = 4,
	}

}
