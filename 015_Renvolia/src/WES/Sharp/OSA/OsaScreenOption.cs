namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>Screens of a Sharp OSA device that a ShowScreen request names (as the member's name)</summary>
	public enum OsaScreenOption
	{
		TOP_LEVEL_SCREEN,
		HOME,
		COPY,
		IMAGE_SEND,
		SHARP_OSA
	}
}
