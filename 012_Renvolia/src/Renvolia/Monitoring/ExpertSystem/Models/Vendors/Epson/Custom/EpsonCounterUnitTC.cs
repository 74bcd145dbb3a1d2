namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom
{
	/// <summary>
	/// Unit of a row of the marker counter table, the integer the printer sends. Impressions and sheets take the
	/// numbers of the Printer MIB's counter units (RFC 3805, PrtMarkerCounterUnitTC); none of the three is confirmed.
	/// </summary>
	public enum EpsonCounterUnitTC
	{
		impressions = 7,
		sheets = 8,
		cycle = 18,
	}
}
