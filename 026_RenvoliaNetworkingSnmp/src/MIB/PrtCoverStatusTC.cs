namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the state of a cover or an interlock</summary>
	public enum PrtCoverStatusTC
	{
		other = 1,
		unknown = 2,
		coverOpen = 3,
		coverClosed = 4,
		interlockOpen = 5,
		interlockClosed = 6,
	}

}
