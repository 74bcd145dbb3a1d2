namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Keys by which device logs are retrieved</summary>
	public enum GetLogRetrievalFilterKeys
	{
		RegisteredTime,
	}
}
