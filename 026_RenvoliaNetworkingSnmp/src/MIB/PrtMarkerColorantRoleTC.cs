namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the role of a colorant</summary>
	public enum PrtMarkerColorantRoleTC
	{
		other = 1,
		process = 3,
		spot = 4,
	}

}
