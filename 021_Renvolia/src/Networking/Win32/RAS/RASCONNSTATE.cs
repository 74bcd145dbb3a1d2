namespace Renvolia.Networking.Win32.RAS
{
	/// <summary>State of a RAS connection (RASCONNSTATE of ras.h)</summary>
	public enum RASCONNSTATE
	{
		RASCS_OpenPort = 0,
		RASCS_Connected = 0x2000,
	}
}
