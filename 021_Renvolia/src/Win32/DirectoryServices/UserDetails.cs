namespace Renvolia.Win32.DirectoryServices
{

	/// <summary>Account of a user, as the Windows directory (ADSI) describes it</summary>
	public sealed class UserDetails
	{
		/// <summary>Login of the user</summary>
		public string Name { get; set; }

		/// <summary>Domain (or machine) that holds the account</summary>
		public string Domain { get; set; }

		/// <summary>Display name of the user</summary>
		public string FullName { get; set; }

		/// <summary>Names of the groups that the user belongs to</summary>
		public string[] Groups { get; set; }

		/// <summary>E-mail address of the user, if the directory knows it</summary>
		public string Email { get; set; }

		/// <summary>Home directory of the user, if any</summary>
		public string HomeDirectory { get; set; }
	}

}
