namespace Renvolia.WES.Scan
{
	/// <summary>Stage of one scan job of a scan ticket</summary>
	public enum ScanJobStatus
	{
		Scanning,
		PostProcessing,
		Storing,
		Stored,
		Cancelled,
	}
}
