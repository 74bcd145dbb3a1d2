namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom
{
	/// <summary>Type of a QMS engine consumable (its type column), the integer the device reports. Its numbers are not confirmed.</summary>
	public enum QmsConsumableType
	{
		Invalid = 0,
		Toner = 1,
		Opc = 2,
		FuserUnit = 3,
		FuserOil = 4,
		FuserCRoller = 5,
		WasteToner = 6,
		InputBin = 7,
		OutputBin = 8,
		PmService = 9,
		tonerK = 10,
		tonerC = 11,
		tonerM = 12,
		tonerY = 13,
		developer = 14,
		intermediateIBT = 15,
	}
}
