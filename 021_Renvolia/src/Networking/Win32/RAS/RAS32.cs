/*
 * Declares the native calls that list active RAS connections, read one connection's status and ask
 * WinINet for the machine's connection state; the RAS calls return ERROR_SUCCESS when they work.
 */
namespace Renvolia.Networking.Win32.RAS
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security;

	/// <summary>Imports of the Remote Access Service API (rasapi32.dll) and of the connection state of WinINet</summary>
	internal static class RAS32
	{
		internal static class ERROR
		{
			public const int ERROR_SUCCESS = 0;
		}

		[SuppressUnmanagedCodeSecurity]
		internal static class SafeNativeMethods
		{
			/// <summary>
			/// lpcb carries the array's byte size in and the size needed out; lpcConnections
			/// receives how many entries were written.
			/// </summary>
			[DllImport("rasapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RasEnumConnectionsW")]
			internal static extern int RasEnumConnections([In, Out] RASCONN[] lprasconn, ref int lpcb, ref int lpcConnections);

			[DllImport("rasapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RasGetConnectStatusW")]
			internal static extern int RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);

			[DllImport("wininet.dll")]
			internal static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);
		}
	}
}
