namespace Renvolia.WES.Lexmark.eSF.Controllers
{
	/// <summary>Login and SHA-1 hashed password with which the Lexmark eSF connector authenticates to the WES server</summary>
	public sealed class AdminCredentialsResult
	{
		public AdminCredentialsResult(string login, string password)
		{
			this.Login = login;
			this.Password = password;
		}

		public string Login { get; }

		public string Password { get; }
	}
}
