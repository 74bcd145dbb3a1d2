namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Host Resources MIB (RFC 2790): the bits of hrPrinterDetectedErrorState. Its first octet is the low byte (bit 0, lowPaper, is 0x80) and its second octet the next one; PaperJam is the jammed bit under the name that the monitor reads, Busy and Unknown are states that the monitor adds above them</summary>
	[System.Flags]
	public enum HrPrinterDetectedErrorState
	{
		LowPaper = 0x80,
		NoPaper = 0x40,
		LowToner = 0x20,
		NoToner = 0x10,
		DoorOpen = 0x08,
		Jammed = 0x04,
		Offline = 0x02,
		ServiceRequested = 0x01,
		InputTrayMissing = 0x8000,
		OutputTrayMissing = 0x4000,
		MarkerSupplyMissing = 0x2000,
		OutputNearFull = 0x1000,
		OutputFull = 0x0800,
		InputTrayEmpty = 0x0400,
		OverduePreventMaint = 0x0200,
		Busy = 0x10000,
		PaperJam = Jammed,
		Unknown = 0x40000,
	}

}
