namespace Renvolia.WES.Models
{
	/// <summary>Field of a user that the gallery shows (auth/keyb/primary_field, secondary_field)</summary>
	public enum Field
	{
		none,
		login,
		email,
		fullname,
		domain,
	}
}
