namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	/// <summary>
	/// Auth level of a consumable, decoded from bits 0 to 6 of its CurrentStatus flags
	/// (HpConsumableCurrentState.AuthLevel): bit N-1 gives cAuthLevelN.
	/// </summary>
	public enum HpConsumableAuthLevel
	{
		cAuthLevel1,
		cAuthLevel2,
		cAuthLevel3,
		cAuthLevel4,
		cAuthLevel5,
		cAuthLevel6,
		cAuthLevel7
	}

	// The enums below hold an integer read from the device (HpConsumableStatus, HpConsumablesLife) as it is sent;
	// they name no member, so each value prints as its number, but for those that HpRules names, whose numbers are not confirmed.

	public enum HpSupplyCapacityUnits
	{
	}

	public enum HpSupplyUsageUnits
	{
	}

	public enum HpSupplyAuthentication
	{
	}

	public enum HpEDrumLifeLevel
	{
	}

	public enum HpConsumableLifeUsageUnit
	{
		ePagesRemaining = 1,
		eEstimatedPagesRemaining = 2,
	}

	public enum HpConsumableYieldUnit
	{
		eISOPages = 1,
	}
}
