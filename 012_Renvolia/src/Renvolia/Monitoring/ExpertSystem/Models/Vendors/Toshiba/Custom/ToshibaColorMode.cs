namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Colour mode of a Toshiba page counter row, the last arc of its OID as the device numbers it</summary>
	public enum ToshibaColorMode
	{
	}
}
