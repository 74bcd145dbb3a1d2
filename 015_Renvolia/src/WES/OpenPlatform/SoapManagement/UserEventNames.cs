namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>User events that the device notifies</summary>
	public enum UserEventNames
	{
		LogIn,
		LogOut,
		AuthenticationError,
		CardReading,
	}
}
