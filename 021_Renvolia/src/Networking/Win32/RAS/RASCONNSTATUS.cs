namespace Renvolia.Networking.Win32.RAS
{
	using System.Runtime.InteropServices;

	/// <summary>Status of a RAS connection, as RasGetConnectStatus returns it (RASCONNSTATUS of ras.h)</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RASCONNSTATUS
	{
		public int dwSize;
		public RASCONNSTATE rasconnstate;
		public int dwError;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string? szDeviceType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string? szDeviceName;
	}
}
