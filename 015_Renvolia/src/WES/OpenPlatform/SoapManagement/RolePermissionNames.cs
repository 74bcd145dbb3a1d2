namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Permissions a role grants</summary>
	public enum RolePermissionNames
	{
		PrintJob,
		CopyJob,
		SendEmail,
	}
}
