namespace Renvolia.Web.Hosting.Authentication
{
	using System.Security.Claims;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Identity made of the user name and password that a client sent, to be checked by the application</summary>
	public class UserNamePasswordIdentity : ClaimsIdentity
	{
		public UserNamePasswordIdentity(string name, string password, string authenticationType)
			: base(new[] { new Claim(ClaimTypes.Name, Contract.ValueNotNull(name)) }, authenticationType)
		{
			this.Password = password;
		}

		/// <summary>Password sent by the client (may be null)</summary>
		public string Password { get; }
	}

}
