namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): whether the operator console accepts input</summary>
	public enum PrtConsoleDisableTC
	{
		enabled = 3,
		disabled = 4,
	}

}
