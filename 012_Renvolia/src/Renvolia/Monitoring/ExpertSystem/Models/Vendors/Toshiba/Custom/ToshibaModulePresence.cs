namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Presence of a Toshiba module (duplexer, fax, scanner), the integer the device reports. Its numbers are not confirmed.</summary>
	public enum ToshibaModulePresence
	{
		present = 1,
		notPresent = 2,
	}
}
