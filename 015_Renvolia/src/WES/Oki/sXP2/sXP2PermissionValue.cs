namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>Value of a permission attached to an sXP-2 role, sent as its number.</summary>
	public enum sXP2PermissionValue
	{
		Deny = 0,
		Permit = 1
	}
}
