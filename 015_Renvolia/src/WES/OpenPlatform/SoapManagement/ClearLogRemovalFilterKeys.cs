namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Keys by which device logs are cleared</summary>
	public enum ClearLogRemovalFilterKeys
	{
		Id,
	}
}
