namespace Renvolia.Authentication.LDAP
{
	/// <summary>Computes the PIN code of a user</summary>
	public interface IPinCodeAlgorithm
	{
		/// <summary>Code of a user, from the seed of his domain and his own seed</summary>
		string GenerateCode(long domainSeed, string userId, long userSeed);
	}
}
