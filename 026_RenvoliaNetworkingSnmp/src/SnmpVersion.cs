namespace Renvolia.Networking.Snmp
{

	/// <summary>Version of the SNMP protocol, as its packets write it</summary>
	public enum SnmpVersion
	{
		Version1 = 0,
		Version2 = 1,
		Version3 = 3,
	}

}
