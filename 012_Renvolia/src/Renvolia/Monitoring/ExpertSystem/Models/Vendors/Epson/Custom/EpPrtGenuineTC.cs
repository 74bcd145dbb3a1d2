namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom
{
	/// <summary>
	/// Whether a supply of the marker supplies table is genuine, kept as the integer the device
	/// sends (the code names none of its values).
	/// </summary>
	public enum EpPrtGenuineTC
	{
	}
}
