namespace Renvolia.WES.Scan.HP
{
	/// <summary>Color mode of a scan. The member names are the text sent and read on the wire.</summary>
	public enum ScanColorMode
	{
		Auto,
	}
}
