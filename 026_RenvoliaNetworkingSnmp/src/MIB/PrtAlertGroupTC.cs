namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the group of the subunit that raised an alert</summary>
	public enum PrtAlertGroupTC
	{
		Other = 1,
		GeneralPrinter = 5,
		Cover = 6,
		Input = 8,
		Output = 9,
		Marker = 10,
		MarkerSupplies = 11,
		MarkerColorant = 12,
	}

}
