namespace Renvolia.WES.Scan
{
	/// <summary>Who made a scan profile: the instance's defaults, an administrator or the user</summary>
	public enum ProfileType
	{
		ByDefault,
		ByAdmin,
		ByUser,
	}
}
