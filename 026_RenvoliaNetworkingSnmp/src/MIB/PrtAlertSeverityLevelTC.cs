namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the severity of an alert</summary>
	public enum PrtAlertSeverityLevelTC
	{
		Other = 1,
		Critical = 3,
		Warning = 4,
		WarningBinaryChangeEvent = 5,
	}

}
