namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	/// <summary>Status that a scan ticket reaches while the device sends its files, stored by name</summary>
	public enum ScanDetailedStatus
	{
		ControlFile2,
	}
}
