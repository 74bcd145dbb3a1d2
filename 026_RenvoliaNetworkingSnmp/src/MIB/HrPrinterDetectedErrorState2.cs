namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Host Resources MIB (RFC 2790): the bits of the second octet of hrPrinterDetectedErrorState (bit 8, inputTrayMissing, is 0x80); Unknown, above them, stands for a state that was not read</summary>
	[System.Flags]
	public enum HrPrinterDetectedErrorState2
	{
		InputTrayMissing = 0x80,
		OutputTrayMissing = 0x40,
		MarkerSupplyMissing = 0x20,
		OutputNearFull = 0x10,
		OutputFull = 0x08,
		InputTrayEmpty = 0x04,
		OverduePreventMaint = 0x02,
		Unknown = 0x100,
	}

}
