namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>State of a user account</summary>
	public enum IdentityUserState
	{
		/// <summary>The user may sign in</summary>
		Active = 0,
		/// <summary>The account was disabled, and the user may not sign in</summary>
		Disabled,
	}

}
