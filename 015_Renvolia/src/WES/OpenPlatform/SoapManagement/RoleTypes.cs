namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Role of the device's role settings</summary>
	public enum RoleTypes
	{
		Admin,
	}
}
