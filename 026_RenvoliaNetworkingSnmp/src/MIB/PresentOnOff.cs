namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): whether a feature is present, and on or off</summary>
	public enum PresentOnOff
	{
		other = 1,
		on = 3,
		off = 4,
		notPresent = 5,
	}

}
