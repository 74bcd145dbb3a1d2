namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Where the device takes the sender's name of an e-mail</summary>
	public enum FromNameGetMethod
	{
		SearchLDAP,
	}
}
