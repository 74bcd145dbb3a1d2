namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	/// <summary>
	/// Source of a row of the A4-equivalent counts by source (print, copy, fax), read off the device as the
	/// next-to-last number of the row's OID. Its numbers are not confirmed.
	/// </summary>
	public enum HpDataSource
	{
		Unknown = 0,
		Print = 1,
		Copy = 2,
		Fax = 3,
	}
}
