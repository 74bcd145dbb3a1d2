namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Region code of a Toshiba device, the integer the device reports</summary>
	public enum ToshibaRegionCode
	{
	}
}
