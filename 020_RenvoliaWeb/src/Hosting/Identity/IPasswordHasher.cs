namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Hashes the users' passwords, and checks a password against its hash</summary>
	public interface IPasswordHasher
	{
		string HashPassword(string password);

		PasswordValidationResult VerifyHashedPassword(string hashedPassword, string password);
	}

}
