namespace Renvolia.WES.Scan.HP
{
	/// <summary>Verdict of the device's scan service on one option of a scan ticket</summary>
	public enum ValidationCode
	{
		Ignored,
		Valid,
		ConflictsWithFileType,
		ConflictsWithColorMode,
	}
}
