/*
 * Mirrors the native RASCONN layout so RasEnumConnections can fill an array of it; the strings are
 * fixed-width UTF-16 buffers held inline.
 */
namespace Renvolia.Networking.Win32.RAS
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>A RAS connection, as RasEnumConnections lists it (RASCONN of ras.h)</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RASCONN
	{
		/// <summary>
		/// Must hold the struct's marshaled size before the call.
		/// </summary>
		public int dwSize;
		public IntPtr hrasconn;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string? szEntryName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string? szDeviceType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string? szDeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? szPhonebook;
		public int dwSubEntry;
	}
}
