namespace Renvolia.WES.Scan.HP
{
	/// <summary>State of one stage (scanning, processing, transmitting, cancelling) of a scan job event. The member names are the text sent and read on the wire.</summary>
	public enum ScanStatus
	{
		NotStarted,
	}
}
