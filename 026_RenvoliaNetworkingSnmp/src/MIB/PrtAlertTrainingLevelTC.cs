namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): who may act on an alert</summary>
	public enum PrtAlertTrainingLevelTC
	{
		Other = 1,
		Unknown = 2,
		Untrained = 3,
		Trained = 4,
		FieldService = 5,
		Management = 6,
		NoInterventionRequired = 7,
	}

}
