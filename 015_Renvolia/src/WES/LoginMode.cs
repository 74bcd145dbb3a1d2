namespace Renvolia.WES
{
	/// <summary>How a user logs in on a device: by card, by PIN or PUK code, by login alone or with a password, a PIN or a print pass, or by a secret</summary>
	public enum LoginMode
	{
		none,
		login,
		loginpwd,
		loginpin,
		loginprintpass,
		card,
		pin,
		puk,
		secret,
		invalid,
	}
}
