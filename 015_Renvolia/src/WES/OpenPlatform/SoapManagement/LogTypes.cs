namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Logs of the device that are read or cleared</summary>
	public enum LogTypes
	{
		All,
		Print,
		Scan,
		FaxSent,
		FaxReception,
	}
}
