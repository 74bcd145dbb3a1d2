namespace Renvolia.Networking.Snmp
{

	/// <summary>Error status of an SNMP response (RFC 3416)</summary>
	public enum SnmpError
	{
		noError = 0,
		tooBig = 1,
		noSuchName = 2,
		badValue = 3,
		readOnly = 4,
		genErr = 5,
		authorizationError = 16,
	}

}
