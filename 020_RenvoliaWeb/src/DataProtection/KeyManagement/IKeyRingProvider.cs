namespace Renvolia.Web.DataProtection.KeyManagement
{

	/// <summary>Gives the key ring in use now</summary>
	public interface IKeyRingProvider
	{
		IKeyRing GetCurrentKeyRing();
	}

}
