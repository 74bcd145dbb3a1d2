namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Capabilities asked of DeviceCapabilities (DC_*, wingdi.h)</summary>
	public enum DeviceCapability : ushort
	{
		MAXEXTENT = 5,
		DUPLEX = 7,
		COLORDEVICE = 32,
	}
}
