namespace Renvolia.WES.Models
{
	/// <summary>Secret that a user types to log in (auth/keyb/secret_type)</summary>
	public enum SecretType
	{
		puk,
		loginpin,
		printCode,
	}
}
