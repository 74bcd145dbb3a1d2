namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Interfaces MIB (RFC 2863): the desired state of an interface (ifAdminStatus)</summary>
	public enum IfAdminStatus
	{
		up = 1,
		down = 2,
		testing = 3,
	}

}
