namespace Renvolia.WES.Scan
{
	/// <summary>Order in which a device lists the scan profiles of a user</summary>
	public enum ProfileSortOrder
	{
		/// <summary>Profiles grouped by their type (the instance's default)</summary>
		ProfileType,
	}
}
