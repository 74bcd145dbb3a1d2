namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom
{
	/// <summary>Type of a QMS engine consumable (its type column), the integer the device reports</summary>
	public enum QmsConsumableType
	{
	}
}
