namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Host Resources MIB (RFC 2790): hrDeviceStatus</summary>
	public enum HrDeviceStatus
	{
		Unknown = 1,
		Running = 2,
		Warning = 3,
		Testing = 4,
		Down = 5,
	}

}
