namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the kind of an input</summary>
	public enum PrtInputTypeTC
	{
		other = 1,
		unknown = 2,
		sheetFeedAutoRemovableTray = 3,
		sheetFeedAutoNonRemovableTray = 4,
		sheetFeedManual = 5,
		continuousRoll = 6,
		continuousFanFold = 7,
	}

}
