namespace Renvolia.Diagnostics.Win32
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>One entry of a process snapshot, as filled by Process32First and Process32Next. Field order and sizes must match the native PROCESSENTRY32.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal struct PROCESSENTRY32
	{
		private const int MAX_PATH = 260;

		/// <summary>Value that dwSize must hold before the first call</summary>
		internal static readonly int SizeOfProcessEntry32 = Marshal.SizeOf(typeof(PROCESSENTRY32));

		internal uint dwSize;
		internal uint cntUsage;
		internal uint th32ProcessID;
		internal IntPtr th32DefaultHeapID;
		internal uint th32ModuleID;
		internal uint cntThreads;
		internal uint th32ParentProcessID;
		internal int pcPriClassBase;
		internal uint dwFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
		internal string szExeFile;
	}

}
