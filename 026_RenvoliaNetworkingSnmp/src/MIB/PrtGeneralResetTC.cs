namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the reset requested of a printer</summary>
	public enum PrtGeneralResetTC
	{
		notResetting = 3,
		powerCycleReset = 4,
		resetToNVRAM = 5,
		resetToFactoryDefaults = 6,
	}

}
