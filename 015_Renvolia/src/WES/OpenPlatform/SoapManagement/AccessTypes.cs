namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Way a user reached the device, as a user event gives it</summary>
	public enum AccessTypes
	{
		Unknown,
		Panel,
		SOAPXML,
	}
}
