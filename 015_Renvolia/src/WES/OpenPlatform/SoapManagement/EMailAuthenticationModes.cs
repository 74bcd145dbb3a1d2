namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>How the device authenticates e-mail sending</summary>
	public enum EMailAuthenticationModes
	{
		Disable,
	}
}
