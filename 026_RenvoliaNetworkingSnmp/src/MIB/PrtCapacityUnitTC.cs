namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the unit of the capacity of an input or output</summary>
	public enum PrtCapacityUnitTC
	{
		other = 1,
		unknown = 2,
		tenThousandthsOfInches = 3,
		micrometers = 4,
		sheets = 8,
		feet = 16,
		meters = 17,
		items = 18,
		percent = 19,
	}

}
