namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>Behaviour of the device's lock screen, sent as its number in the web browser settings.</summary>
	public enum LockScreenSettingsType
	{
		DisplaySignInButtonAndLogoutPreviousUser
	}
}
