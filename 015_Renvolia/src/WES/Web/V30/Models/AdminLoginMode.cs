namespace Renvolia.WES.Web.V30.Models
{
	/// <summary>Lock of the administration of the device's application</summary>
	public enum AdminLoginMode
	{
		None,
	}
}
