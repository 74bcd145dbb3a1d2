namespace Renvolia.Networking
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Networking.Win32.RAS;

	/// <summary>Classe provides methods to detect the network connection status</summary>
	public static class ConnectionMonitor
	{
		private static readonly SiouxSink Sioux = new("NET", nameof(ConnectionMonitor));

		// utilité: récupérer le résultat de InternalEnumConnections() dans une méthode
		private static int s_cnxCount;
		/// <summary>
		/// Shared between InternalEnumConnections and IsRASConnected. s_cnxCount only describes the
		/// array filled by the same call, so both are used under s_lock.
		/// </summary>
		private static RASCONN[] s_connexions = null!;
		private static object s_lock = new object();
		private static bool s_forceConnection;

		// State accessors

		/// <summary>Indicates if the machine is connected to the network</summary>
		public static bool IsInternetConnected
		{
			get
			{
				bool connected = false;
				// A forced connection skips every native check.
				if (s_forceConnection) return true;

				lock (s_lock)
				{
					// Is a modem installed ?
					try
					{
						// A RAS enumeration failure is logged and treated as no dial-up link, so
						// the code falls through to the generic check.
						if (InternalEnumConnections() > 0)
						{
							connected = IsRASConnected;
							if (Sioux.IsDebug) Sioux.Debug("Modem is installed - Connection is " + (connected ? "On" : "Off"));
						}
					}
					catch (Exception e)
					{
						Sioux.Warning("InternalEnumConnection() failed: [" + e.GetType().Name + "] " + e.Message);
					}

					if (!connected)
					{	// use the InternetGetConnectedState API
						var flags = InternetConnectionState.INTERNET_CONNECTION_OFFLINE;
						connected = RAS32.SafeNativeMethods.InternetGetConnectedState(ref flags, 0);
						// A LAN flag in the returned state counts as connected even when the call
						// itself returns false.
						if (!connected && (flags & InternetConnectionState.INTERNET_CONNECTION_LAN) > 0)
						{ // if machine says that it is connected, trust it !
							connected = true;
						}
						if (connected)
						{
							// Any positive answer must still be confirmed by a non-loopback local
							// address.
							connected = TestIP();
						}
					}
				}

				if (!connected && Sioux.IsDebug)
				{
					Sioux.Debug("No Internet Connection Available");
				}

				return connected;
			}
		}

		/// <summary>Simulate an active network connection</summary>
		public static bool ConnectionForced
		{
			get { return s_forceConnection; }
			set { s_forceConnection = value; }
		}

		/// <summary>Try to test a physical IP address</summary>
		/// <returns>True is a physical IP address is accessible</returns>
		private static bool TestIP()
		{
			// Weird, on some pc (Windows 2000), Dns.GetHostName() never works.
			// The workaround is to use Environment.MachineName instead.

			// NOTE : Changed from Dns.GetHostName(); to Dns.GetHostEntry(Environment.MachineName);
			// to try to fix connection errors when quitting the application
			var host = Environment.MachineName;
			// Without a machine name there is no address to test, so the result is "not
			// connected".
			if (host == null || host.Length == 0) return false;
			IPHostEntry entry = null;

			try
			{
				entry = Dns.GetHostEntry(host);
			}
			catch (SocketException ee)
			{
				if (Sioux.IsDebug) Sioux.Debug("GetHostByName failed : " + ee.Message);
			}

			if (entry == null) return false;
			if (entry.AddressList == null || entry.AddressList.Length == 0) return false;

			// check that we have one valid physical IP address
			foreach (IPAddress address in entry.AddressList)
			{
				// One address that is neither None nor loopback is enough.
				if (!IPAddress.None.Equals(address) && !IPAddress.IsLoopback(address)) return true;
			}
			return false;
		}

		/// <summary>Is the current connexion a RAS one ?</summary>
		private static int InternalEnumConnections()
		{
			int entriesRT = 0;
			int bytesRT = 0;
			s_cnxCount = 0;
			// The first call needs at least one element with dwSize set, because the native side
			// reads it to check the structure size.
			s_connexions = new RASCONN[1];
			var size = Marshal.SizeOf(typeof(RASCONN));
			s_connexions[0].dwSize = size;

			int result = RAS32.SafeNativeMethods.RasEnumConnections(s_connexions, ref bytesRT, ref entriesRT);

			if (result == 632)
			{ // no modem installed
				return 0;
			}
			// if there are more than 1 connexion, we need to realloc the list
			// CAUTION: we wanted to get this old code again, because s_connexions is not an out parameter
			if (entriesRT <= 0) return 0;
			// Byte size for the second call, e.g. 3 connections need 3 × SizeOf(RASCONN) bytes.
			bytesRT = size * entriesRT;
			if (entriesRT > 1)
			{ // Create the list
				s_connexions = new RASCONN[entriesRT];
			}
			// Set again because the array may have been reallocated. Only the first element needs
			// dwSize.
			s_connexions[0].dwSize = size;

			// Note: even when there is only ONE connection, if we do not use an Array with at least
			// ONE element, Windows 95 crashes when it fills the array..
			result = RAS32.SafeNativeMethods.RasEnumConnections(s_connexions, ref bytesRT, ref entriesRT);
			if (result != RAS32.ERROR.ERROR_SUCCESS)
				throw new InvalidOperationException("RasEnumConnections failed with error code " + result);
			s_cnxCount = 0;
			// Only entries with a non-null handle are counted.
			for (int i = 0; i < entriesRT; i++)
			{
				if (s_connexions[i].hrasconn != IntPtr.Zero) s_cnxCount++;
			}
			return s_cnxCount;
		}

		/// <summary>Is there any Dial-Up network connected ?</summary>
		private static bool IsRASConnected
		{
			get
			{
				if (s_cnxCount > 0)
				{
					for (int i = 0; i < s_cnxCount; i++)
					{
						if (s_connexions[i].hrasconn != IntPtr.Zero)
						{
							var status = new RASCONNSTATUS();
							status.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
							int error = RAS32.SafeNativeMethods.RasGetConnectStatus(s_connexions[i].hrasconn, ref status);
							// Native errors throw here. IsInternetConnected catches them, logs
							// them and falls back to the generic check.
							if (error != 0)
								throw new Win32Exception(error);
							// The first connected entry decides the result, but TestIP still has
							// to find a usable address.
							if (status.rasconnstate == RASCONNSTATE.RASCS_Connected)
							{
								//for RAS connection, check ip adress
								return TestIP();
							}
						}
					}
				}

				if (Sioux.IsProfile) Sioux.Profile("No dialup connection found");
				return false;
			}
		}

	}
}
