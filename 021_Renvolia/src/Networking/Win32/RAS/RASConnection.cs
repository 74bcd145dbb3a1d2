/*
 * Wraps one RASCONN value and exposes its device, entry and phonebook strings, plus a connection
 * state that is queried live through RasGetConnectStatus on each read.
 */
namespace Renvolia.Networking.Win32.RAS
{
	using System;
	using System.ComponentModel;

	internal class RASConnection
	{
		RASCONN m_rasCnx;

		internal RASConnection(RASCONN rasconn)
		{
			m_rasCnx = rasconn;
		}

		public string DeviceName
		{
			get { return m_rasCnx.szDeviceName!; }
		}

		public string DeviceType
		{
			get { return m_rasCnx.szDeviceType!;}
		}

		public string EntryName
		{
			get { return m_rasCnx.szEntryName!;}
		}

		public string PhoneBook
		{
			get { return m_rasCnx.szPhonebook!;}
		}

		public bool IsConnected
		{
			get { return ConnectionState == RASCONNSTATE.RASCS_Connected; }
		}

		public RASCONNSTATE ConnectionState
		{
			get
			{
				// A zero handle returns RASCS_OpenPort without calling the native API.
				if (m_rasCnx.hrasconn == IntPtr.Zero)
					return RASCONNSTATE.RASCS_OpenPort;
				var status = new RASCONNSTATUS();
				status.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(RASCONNSTATUS));
				int error = RAS32.SafeNativeMethods.RasGetConnectStatus(m_rasCnx.hrasconn, ref status);
				// A non-zero status code becomes a Win32Exception, so IsConnected can throw as
				// well.
				if (error != 0) throw new Win32Exception(error);
				return status.rasconnstate;
			}
		}
	}
}
