namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Rules that a password must follow, checked by <see cref="PasswordValidator{TUser}"/></summary>
	public sealed class PasswordOptions
	{
		/// <summary>Minimum number of characters</summary>
		public int RequiredLength { get; set; }

		/// <summary>The password holds a character that is neither a letter nor a digit</summary>
		public bool RequireNonLetterOrDigit { get; set; }

		/// <summary>The password holds a digit</summary>
		public bool RequireDigit { get; set; }

		/// <summary>The password holds a lowercase letter</summary>
		public bool RequireLowercase { get; set; }

		/// <summary>The password holds an uppercase letter</summary>
		public bool RequireUppercase { get; set; }
	}

}
