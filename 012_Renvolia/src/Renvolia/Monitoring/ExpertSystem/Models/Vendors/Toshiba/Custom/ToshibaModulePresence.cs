namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Presence of a Toshiba module (duplexer, fax, scanner), the integer the device reports</summary>
	public enum ToshibaModulePresence
	{
	}
}
