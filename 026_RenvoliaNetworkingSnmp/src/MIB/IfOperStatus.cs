namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Interfaces MIB (RFC 2863): the current state of an interface (ifOperStatus)</summary>
	public enum IfOperStatus
	{
		up = 1,
		down = 2,
		testing = 3,
		unknown = 4,
		dormant = 5,
		notPresent = 6,
		lowerLayerDown = 7,
	}

}
