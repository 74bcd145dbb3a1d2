namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Presence of the Toshiba finisher, the integer the device reports</summary>
	public enum ToshibaFinisherModulePresence
	{
	}
}
