namespace Renvolia.WES.Scan.HP
{
	/// <summary>Result code of a scan job event. The member names are the text sent and read on the wire.</summary>
	public enum ScanJobResult
	{
		Pending,
		Succeeded,
	}
}
