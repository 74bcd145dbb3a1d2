namespace Renvolia.Diagnostics.Win32
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Security;
	using Renvolia.Tools;

	/// <summary>Asks the Windows Restart Manager (rstrtmgr.dll) which processes hold a file open</summary>
	[SuppressUnmanagedCodeSecurity]
	public static class RestartManager
	{
		private const int ERROR_MORE_DATA = 234;

		[StructLayout(LayoutKind.Sequential)]
		private struct RM_UNIQUE_PROCESS
		{
			public int dwProcessId;
			public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct RM_PROCESS_INFO
		{
			public RM_UNIQUE_PROCESS Process;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
			public int ApplicationType;
			public uint AppStatus;
			public uint TSSessionId;
			[MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
		}

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

		[DllImport("rstrtmgr.dll")]
		private static extern int RmEndSession(uint pSessionHandle);

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, [In] RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

		[DllImport("rstrtmgr.dll")]
		private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

		/// <summary>Lists the processes that hold a lock on a file</summary>
		/// <param name="path">Full path of the file</param>
		/// <param name="processes">Processes that lock the file (those that have exited since are skipped)</param>
		/// <param name="error">Error that prevented the lookup, if any</param>
		/// <returns>False if the Restart Manager could not be asked (not on Windows, or the call failed)</returns>
		public static bool TryWhoIsLocking(string path, out List<Process>? processes, out Exception? error)
		{
			processes = null;
			error = null;
			try
			{
				int res = RmStartSession(out uint handle, 0, Guid.NewGuid().ToString());
				if (res != 0) throw new ExternalException("Could not start a Restart Manager session", res);
				try
				{
					res = RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null);
					if (res != 0) throw new ExternalException("Could not register the file with the Restart Manager", res);

					uint needed, count = 0, reasons = 0;
					RM_PROCESS_INFO[]? infos = null;
					while ((res = RmGetList(handle, out needed, ref count, infos, ref reasons)) == ERROR_MORE_DATA)
					{
						infos = new RM_PROCESS_INFO[needed];
						count = needed;
					}
					if (res != 0) throw new ExternalException("Could not list the processes from the Restart Manager", res);

					processes = new List<Process>((int) count);
					for (int i = 0; i < count; i++)
					{
						try
						{
							processes.Add(Process.GetProcessById(infos![i].Process.dwProcessId));
						}
						catch (ArgumentException)
						{ // the process has exited
						}
					}
					return true;
				}
				finally
				{
					RmEndSession(handle);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				error = e;
				return false;
			}
		}

	}
}
