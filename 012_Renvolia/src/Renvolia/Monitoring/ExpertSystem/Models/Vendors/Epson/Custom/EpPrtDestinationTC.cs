namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom
{
	/// <summary>
	/// Destination (sales region) of a supply of the marker supplies table, kept as the integer the
	/// device sends (the code names none of its values).
	/// </summary>
	public enum EpPrtDestinationTC
	{
	}
}
