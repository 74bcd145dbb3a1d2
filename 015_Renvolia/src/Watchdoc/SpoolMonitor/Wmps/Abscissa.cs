namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Period covered by the operations chart: one point per hour for Today and Yesterday, one per
	/// day for LastSevenDays.
	/// </summary>
	public enum Abscissa
	{
		Today,
		Yesterday,
		LastSevenDays
	}
}
