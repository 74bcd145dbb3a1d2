namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom
{
	/// <summary>
	/// Unit of the edge sizes of a Kyocera media row (column 3). No code names a unit, so the values stay the
	/// device's own numbers.
	/// </summary>
	public enum kmMediaSizeUnit
	{
	}
}
