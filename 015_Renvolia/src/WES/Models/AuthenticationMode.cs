namespace Renvolia.WES.Models
{
	/// <summary>What the device shows before a user logs in (misc/authenticationMode)</summary>
	public enum AuthenticationMode
	{
		BlockScreen,
		ShowMenu,
	}
}
