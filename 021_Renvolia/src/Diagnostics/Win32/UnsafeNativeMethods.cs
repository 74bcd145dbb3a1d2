/*
 * Declares the kernel32 functions that walk a Toolhelp snapshot of the running processes and open
 * a process to read its times. The snapshot and process functions return ProcessHandle, so that
 * SafeHandle releases each handle through CloseHandle.
 */
namespace Renvolia.Diagnostics.Win32
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security;

	/// <summary>kernel32 imports used to list the processes and read their times</summary>
	[SuppressUnmanagedCodeSecurity]
	internal static class UnsafeNativeMethods
	{

		[DllImport("kernel32.dll")]
		internal static extern int GetCurrentProcessId();

		/// <summary>
		/// SetLastError lets the caller read the Win32 error through Marshal.GetLastWin32Error when
		/// the returned handle is invalid.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern ProcessHandle CreateToolhelp32Snapshot(SnapshotFlags dwFlags, uint th32ProcessID);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool Process32First(ProcessHandle hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool Process32Next(ProcessHandle hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern ProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

		/// <summary>The four times are FILETIME values, in 100 ns ticks</summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool GetProcessTimes(ProcessHandle hProcess, out long lpCreationTime, out long lpExitTime, out long lpKernelTime, out long lpUserTime);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr hObject);

	}

}
