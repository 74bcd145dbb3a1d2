namespace Renvolia.WES.Lexmark.eSF
{
	/// <summary>
	/// Kind of application that WES installs on a Lexmark device: the eSF web application, the
	/// touch screen application, or the cSF (Cloud Solution Framework) application.
	/// </summary>
	public enum LexmarkAppType
	{
		ESFWEB,
		TOUCHSCREEN,
		CSF
	}
}
