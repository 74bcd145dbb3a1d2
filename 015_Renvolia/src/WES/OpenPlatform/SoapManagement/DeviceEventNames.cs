namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Device events that the device notifies</summary>
	public enum DeviceEventNames
	{
		PowerStatus,
	}
}
