namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Custom
{
	/// <summary>
	/// MIB support level of a Lexmark device, as its device table reads it (column 8). No code names a level, so
	/// the values stay the device's own numbers.
	/// </summary>
	public enum LexmarkMibSupportLevel
	{
	}
}
