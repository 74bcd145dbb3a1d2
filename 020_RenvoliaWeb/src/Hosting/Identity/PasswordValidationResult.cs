namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Result of checking a password against its hash</summary>
	public enum PasswordValidationResult
	{
		/// <summary>The password does not match</summary>
		Invalid = 0,
		/// <summary>The password matches</summary>
		Valid = 1,
		/// <summary>The password matches, but its hash should be made again</summary>
		ValidNeedRehash = 2,
	}

}
