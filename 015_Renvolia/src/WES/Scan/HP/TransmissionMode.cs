namespace Renvolia.WES.Scan.HP
{
	/// <summary>How the device hands the scanned images over. The member names are the text sent and read on the wire.</summary>
	public enum TransmissionMode
	{
		Job,
	}
}
