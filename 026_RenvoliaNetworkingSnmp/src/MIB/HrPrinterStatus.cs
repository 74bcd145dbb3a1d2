namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Host Resources MIB (RFC 2790): hrPrinterStatus</summary>
	public enum HrPrinterStatus
	{
		Other = 1,
		Unknown = 2,
		Idle = 3,
		Printing = 4,
		WarmUp = 5,
	}

}
