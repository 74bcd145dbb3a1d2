namespace Renvolia.Web.DataProtection
{

	/// <summary>Algorithms and secret of a key, from which its encryptor is built</summary>
	public interface IAuthenticatedEncryptorDescriptor
	{
		IAuthenticatedEncryptor CreateEncryptorInstance();
	}

}
