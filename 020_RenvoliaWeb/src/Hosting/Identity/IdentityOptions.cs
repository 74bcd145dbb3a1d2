namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Options of a <see cref="UserManager{TUser}"/></summary>
	public sealed class IdentityOptions
	{
		/// <summary>Rules that a password must follow</summary>
		public PasswordOptions Password { get; } = new PasswordOptions();
	}

}
