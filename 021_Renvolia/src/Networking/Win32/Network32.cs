namespace Renvolia.Networking.Win32
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;

	// IPHLPAPI.h definitions

	/// <summary>Native API wrappers</summary>
	internal static class Network32
	{

		/// <summary>Defines the set of values used to indicate the type of IP node</summary>
		private enum NodeType_T
		{
			Broadcast       = 1,

			PeerToPeer      = 2,

			Mixed           = 4,

			Hybrid          = 8,
		}

		/// <summary>
		/// Read from native memory by PtrToStructure, so field order and types must match the
		/// level-100 workstation layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal class WKSTA_INFO_100
		{
			public int PlatformId;

			[MarshalAs(UnmanagedType.LPWStr)] public string? ComputerName;

			[MarshalAs(UnmanagedType.LPWStr)] public string? LanGroup;

			public int VerMajor;

			public int VerMinor;
		}

		/// <summary>Defines Magic Numbers</summary>
		private static class IPConfigConst
		{
			public const int MAX_ADAPTER_NAME         = 128;

			public const int MAX_HOSTNAME_LEN         = 128;

			public const int MAX_DOMAIN_NAME_LEN      = 128;

			public const int MAX_SCOPE_ID_LEN         = 256;

			public const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;

			public const int MAX_ADAPTER_NAME_LENGTH  = 256;

			public const int MAX_ADAPTER_ADDRESS_LENGTH = 8;

			/// <summary>
			/// Tells GetIpNetTable() to preorder its return value.
			/// </summary>
			public const int DEFAULT_MINIMUM_ENTITIES = 32;

			public const int ERROR_BUFFER_OVERFLOW    = 111;

			public const int ERROR_INSUFFICIENT_BUFFER= 122;

			public const int ERROR_NO_DATA            = 232;

			public const int ERROR_SUCCESS            = 0;

			/// <summary>
			/// Fixes the length of bPhysAddr and therefore the size of every ARP row that is
			/// stepped over.
			/// </summary>
			public const int MAXLEN_PHYSADDR          = 8;
		}

		/// <summary>Defines the flags used to initiate a network connection</summary>
		private enum IPAdapterType_T
		{
			UnknownOrOther  = 1,

			Ethernet        = 6,

			Tokenring	    = 9,

			FDDI		    = 15,

			PPP		        = 23,

			Loopback	    = 24,

			SLIP		    = 28,

			Wireless	    = 71
		}


		/// <summary>Assign name to an adapter</summary>
		/// <remarks>See MIB-II documentation - interfaces - ifTable - ifIndex</remarks>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct IPAdapterIndexMap
		{
			public int          Index;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_ADAPTER_NAME)]
			public string?		Name;
		}

		/// <summary>Contains information about an IP address string</summary>
		private struct IPAddrString
		{
			/// <summary>
			/// Native nodes form a linked list: NextPointer holds the next node, and zero ends the
			/// list.
			/// </summary>
			public nint NextPointer;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)]
			public string?	IPAddressString;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)]
			public string?	IPMaskString;

			public int		Context;
		}

		/// <summary>Contains information about the fixed IP configuration parameters</summary>
		private struct FixedInfo
		{
			/// <summary>
			/// The "+ 4" sizes reproduce the native fixed-length arrays. Changing any SizeConst
			/// shifts every later field.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_HOSTNAME_LEN + 4)]
			public string?      HostName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_DOMAIN_NAME_LEN + 4)]
			public string?      DomainName;

			public nint         CurrentServerList;

			public IPAddrString DnsServerList;

			public NodeType_T   NodeType;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_SCOPE_ID_LEN + 4)]
			public string?      ScopeId;

			public int          EnableRouting;

			public int          EnableProxy;

			public int          EnableDns;
		}

		/// <summary>Contains information for an adapter</summary>
		private struct IPAdapterInfo
		{
			/// <summary>
			/// ListWin32Adapters walks the adapter list through this pointer until it reads zero.
			/// </summary>
			public nint         NextPointer;

			public int          ComboIndex;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_ADAPTER_NAME_LENGTH + 4)]
			public string?      AdapterName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=IPConfigConst.MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
			public string?      Description;

			public int          AddressLength;

			/// <summary>
			/// Always 8 bytes. AddressLength says how many of them hold the hardware address.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=IPConfigConst.MAX_ADAPTER_ADDRESS_LENGTH)]
			public byte[]?      Address;

			public int          Index;

			public IPAdapterType_T Type;

			public int          DhcpEnabled;

			public nint         CurrentIPAddress;

			public IPAddrString IPAddressList;

			public IPAddrString GatewayList;

			public IPAddrString DhcpServer;

			/// <summary>
			/// A bool field marshals as a 4-byte Win32 BOOL, which keeps the following offsets
			/// aligned with the native struct.
			/// </summary>
			public bool         HaveWins;

			public IPAddrString PrimaryWinsServer;

			public IPAddrString SecondaryWinsServer;

			public int          LeaseObtained;

			public int          LeaseExpires;
		}

		/// <summary>Defines the IP_ADAPTER_INDEX_MAP array</summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct IPInterfaceInfo
		{
			public int                 NumAdapters;

			public IPAdapterIndexMap Adapter;
		}

		/// <summary>Contains information that the GetIpNetTable function retrieves about the IP-to-physical-address mapping table</summary>
		private struct MIB_IPNETROW
		{
			/// <summary>
			/// The row layout must stay fixed, because ResolveMacFromWin32ArpTable steps through
			/// rows by Marshal.SizeOf(MIB_IPNETROW).
			/// </summary>
			[MarshalAs(UnmanagedType.U4)] public int dwIndex;
			[MarshalAs(UnmanagedType.U4)] public int dwPhysAddrLen;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=IPConfigConst.MAXLEN_PHYSADDR)]public byte[]? bPhysAddr;
			/// <summary>
			/// Compared as a raw int with the value built from the IPv4 address bytes in
			/// ResolveMacFromWin32ArpTable.
			/// </summary>
			[MarshalAs(UnmanagedType.U4)] public int dwAddr;
			[MarshalAs(UnmanagedType.U4)] public int dwType;
		}
		
		/// <summary>Wrappers for safe P/Invoke calls to Windows32 native code</summary>
		[System.Security.SuppressUnmanagedCodeSecurity]
		private static class SafeNativeMethods
		{
			#region Implementation Details

			/// <summary>Obtains information about the IP (Internet Protocol) version 4 configuration of the local system</summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "GetNetworkParams", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int GetNetworkParams(byte[] PFixedInfoBuffer, ref int size);

			/// <summary>
			/// Obtains adapter information for the local computer.
			/// </summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int GetAdaptersInfo(byte[]? PAdapterInfoBuffer, ref int size);

			/// <summary>
			/// Retrieves the interface-to-adapter mapping list
			/// </summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "GetInterfaceInfo", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int GetInterfaceInfo(byte[] PIfTableBuffer, ref int size);

			/// <summary>
			/// Releases the DHCP address for an adapter.
			/// </summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "IpReleaseAddress", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int IpReleaseAddress(ref IPAdapterIndexMap AdapterInfo);

			/// <summary>
			/// Renews the DHCP address for an adapter.
			/// </summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "IpRenewAddress", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int IpRenewAddress(ref IPAdapterIndexMap AdapterInfo);

			/// <summary>
			/// Obtains the IP-to-physical address mapping table
			/// </summary>
			[DllImport("Iphlpapi.dll", EntryPoint = "GetIpNetTable", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int GetIpNetTable(nint pIpNetTable, ref int pdwSize, bool bOrder);

			#endregion

			#region PInvoke Structure Manipulation Methods

			/// <summary>
			/// Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.
			/// </summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void ByteArray_To_FixedInfo(ref FixedInfo dst, byte[]? src, int size);

			/// <summary>Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.</summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void IntPtr_To_IPAddrString(ref IPAddrString dst, nint src, int size);

			/// <summary>Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.</summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void ByteArray_To_IPAdapterInfo(ref IPAdapterInfo dst, byte[]? src, int size);

			/// <summary>Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.</summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void IntPtr_To_IPAdapterInfo(ref IPAdapterInfo dst, nint src, int size);

			/// <summary>Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.</summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void ByteRef_To_Int(ref int dst, ref byte src, int size);

			/// <summary>Der Kernel32 wird zum speicherrichtigen Kopieren der Übergabe(buffer) auf die Structure benötigt.</summary>
			[DllImport("Kernel32.dll", EntryPoint="CopyMemory")]
			internal static extern void ByteRef_To_IPAdapterIndexMap(ref IPAdapterIndexMap dst, ref byte src, int size);

			#endregion
		}
		
		/// <summary>Wrappers for unsafe P/Invoke calls to Windows32 native code</summary>
		[System.Security.SuppressUnmanagedCodeSecurity]
		internal static class UnsafeNativeMethods
		{

			#region DynamicLink Library Imports
			/// <summary>Sends a message to a specified recipient on a specified server or workstation.</summary>
			[DllImport("netapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
			internal static extern int NetMessageBufferSend(string? servername, string? msgname, string? fromname, string? buf, int buflen);

			/// <summary>
			/// Called twice: first with a null buffer to learn the size in dwOutBufLen, then with a
			/// buffer of that size.
			/// </summary>
			[DllImport("iphlpapi.dll", SetLastError = true)]
			public static extern int GetExtendedTcpTable(byte[]? pTcpTable, out int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

			/// <summary>Gets platform-specific network settings for this workstation.</summary>
			[DllImport("netapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
			internal static extern int NetWkstaGetInfo(string? server, int level, out nint info);

			/// <summary>Frees a buffer that was allocated by one of the network management functions</summary>
			[DllImport("netapi32.dll")]
			internal static extern int NetApiBufferFree(nint pBuf);

			#endregion

		}

		/// <summary>
		/// The native call receives the ordinal, so the order must not change.
		/// TCP_TABLE_OWNER_PID_ALL is 5.
		/// </summary>
		public enum TCP_TABLE_CLASS
		{
			TCP_TABLE_BASIC_LISTENER,
			TCP_TABLE_BASIC_CONNECTIONS,
			TCP_TABLE_BASIC_ALL,
			TCP_TABLE_OWNER_PID_LISTENER,
			TCP_TABLE_OWNER_PID_CONNECTIONS,
			TCP_TABLE_OWNER_PID_ALL,
			TCP_TABLE_OWNER_MODULE_LISTENER,
			TCP_TABLE_OWNER_MODULE_CONNECTIONS,
			TCP_TABLE_OWNER_MODULE_ALL
		}

		internal static class IPHelperAPI32
		{
			public const byte NoError = 0;
			/// <summary>
			/// Swaps the two low bytes through a little-endian read. For example 0x1F90 becomes
			/// 0x901F. dwPort must be below 65536, otherwise byte.Parse throws OverflowException.
			/// </summary>
			public static ushort ConvertPort(uint dwPort)
			{
				byte[] bPort=new byte[2];
				bPort[0]=byte.Parse((dwPort>>8).ToString());
				bPort[1]=byte.Parse((dwPort & 0x00FF).ToString());
				return BitConverter.ToUInt16(bPort, 0);
			}
			public static int BufferToInt(byte[] buffer, ref int nOffset)
			{
				// Reads a little-endian int32 and moves the offset on by 4.
				int nAddress=buffer[nOffset] + (buffer[nOffset+1]<<8) + (buffer[nOffset+2]<<16) + (buffer[nOffset+3]<<24);
				nOffset += 4;
				return nAddress;
			}
			public static System.Net.IPEndPoint BufferToIPEndPoint(byte[] buffer, ref int nOffset, bool IsRemote)
			{
				// Little-endian read masked to 32 bits as a long, which is the form
				// IPEndPoint(long, int) expects.
				long nAddress= (buffer[nOffset+3]<<24 | buffer[nOffset+2]<<16 | buffer[nOffset+1]<<8 | buffer[nOffset]) & 0xffffffff;
				nOffset += 4;
				int nPort=0;
				// A remote entry whose address is 0 gets port 0 whatever its bytes hold.
				if (IsRemote && nAddress == 0) nPort=0; 
				else nPort= (buffer[nOffset]<<8) + buffer[nOffset+1] + (buffer[nOffset+2]<<24) + (buffer[nOffset+3]<<16);
				nOffset += 4;
				System.Net.IPEndPoint endPoint= new System.Net.IPEndPoint(nAddress, nPort);
				return endPoint;
			}
			public static IList<SocketConnectionInfo> GetActiveTcpConnections()
			{
				byte[]? pTcpTable = null;

				// 2 is AF_INET, so only IPv4 rows are returned.
				const int ipVersion = 2;

				int pdwSize;

				// A size probe with no buffer. Any result other than NoError leads to the sized
				// second call.
				int nRet = UnsafeNativeMethods.GetExtendedTcpTable(null, out pdwSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
				if (nRet != NoError)
				{
					pTcpTable = new byte[pdwSize];
					nRet = UnsafeNativeMethods.GetExtendedTcpTable(pTcpTable, out pdwSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

					if (nRet != NoError)
					{
						return new List<SocketConnectionInfo>(0);
					}
				}

				int nOffset = 0;
				// The table starts with a 4-byte row count. Each row then takes 24 bytes: state,
				// local address, local port, remote address, remote port and owner PID.
				int nLength = BitConverter.ToInt32(pTcpTable, nOffset);
				var tableEntries = new List<SocketConnectionInfo>(nLength);
				nOffset += 4;
				for (int i = 0; i < nLength; i++)
				{
					// Only the low byte of the 4-byte state field is read, and it is cast directly
					// to TcpState.
					System.Net.NetworkInformation.TcpState nState = (System.Net.NetworkInformation.TcpState)Convert.ToInt32(pTcpTable[nOffset]);
					nOffset += 4;
					var localEndPoint = BufferToIPEndPoint(pTcpTable, ref nOffset, false);
					var remoteEndPoint = BufferToIPEndPoint(pTcpTable, ref nOffset, true);
					int nPid = BufferToInt(pTcpTable, ref nOffset);					
					tableEntries.Add(new SocketConnectionInfo(ProtocolType.Tcp, nState, localEndPoint, remoteEndPoint, nPid));
				}

				return tableEntries;
			}

		}

		/// <summary>Lists the active TCP connections on this machine</summary>
		public static IList<SocketConnectionInfo> GetActiveTcpConnections()
		{
			return IPHelperAPI32.GetActiveTcpConnections();
		}

		#region NetBios32 function

		/// <summary>Returns the name of the domain for this workstation</summary>
		public static string? GetServerNetBiosDomain()
		{
			nint pServerInfo= IntPtr.Zero;
			try
			{
				// Level 100 selects the WKSTA_INFO_100 layout marshalled below.
				int ret = UnsafeNativeMethods.NetWkstaGetInfo(null, 100, out pServerInfo);
				if (ret != 0) return null;
				var info= (WKSTA_INFO_100) Marshal.PtrToStructure(pServerInfo, typeof(WKSTA_INFO_100))!;
				return info.LanGroup;
			}
			finally
			{
				// The buffer comes from NetWkstaGetInfo and must go back through NetApiBufferFree,
				// even when marshalling throws.
				if (pServerInfo != IntPtr.Zero) UnsafeNativeMethods.NetApiBufferFree(pServerInfo);
			}
		}


		#endregion

		#region IPHelper32 functions

		/// <summary>Lists active network adapters</summary>
		[Obsolete("Use NetworkInterface.GetAllNetworkInterfaces() instead.")]
		internal static NetworkAdapterInfo[] ListWin32Adapters()
		{
			int nSize = 0;
			nint temp;
			// A size probe with no buffer. Both ERROR_SUCCESS and ERROR_BUFFER_OVERFLOW go on to a
			// second call with a buffer of that size.
			int nRet = SafeNativeMethods.GetAdaptersInfo(null, ref nSize);
			switch (nRet)
			{
				case IPConfigConst.ERROR_SUCCESS:
				case IPConfigConst.ERROR_BUFFER_OVERFLOW:
					var info = new byte[nSize];
					nRet = SafeNativeMethods.GetAdaptersInfo(info, ref nSize);
					if (nRet != IPConfigConst.ERROR_SUCCESS)
						throw new Exception("Error invoking GetAdaptersInfo().2 : " + nRet);
					var ipAdapterInfo = new IPAdapterInfo();
					// Copies the first node from the start of the buffer. Later nodes are reached
					// through NextPointer.
					SafeNativeMethods.ByteArray_To_IPAdapterInfo(ref ipAdapterInfo, info, Marshal.SizeOf(ipAdapterInfo));
					var ipAdapterInfoList = new List<NetworkAdapterInfo>();
					do
					{
						byte[]? mac;
						// The MAC is copied only when AddressLength fits the 8-byte fixed array.
						// Otherwise it stays null.
						if (ipAdapterInfo.Address != null && ipAdapterInfo.AddressLength <= ipAdapterInfo.Address.Length)
						{
							mac = new byte[ipAdapterInfo.AddressLength];
							Array.Copy(ipAdapterInfo.Address, 0, mac, 0, ipAdapterInfo.AddressLength);
						}
						else
						{
							mac = null;
						}

						// Only the first entry of each adapter's IP address list is reported in IP
						// and Mask.
						var networkAdapterInfo = new NetworkAdapterInfo
						{
							UID= ipAdapterInfo.AdapterName!,
							Name = ipAdapterInfo.Description!,
							Type = ipAdapterInfo.Type.ToString().ToLowerInvariant(),
							MAC = mac,
							IP = ipAdapterInfo.IPAddressList.IPAddressString!,
							Mask = ipAdapterInfo.IPAddressList.IPMaskString!,
						};
						ipAdapterInfoList.Add(networkAdapterInfo);
						temp = ipAdapterInfo.NextPointer;
						if (temp != IntPtr.Zero)
							SafeNativeMethods.IntPtr_To_IPAdapterInfo(ref ipAdapterInfo, temp, Marshal.SizeOf(ipAdapterInfo));
					} while (temp != IntPtr.Zero);
					return ipAdapterInfoList.ToArray();

				// No adapters gives an empty array instead of an exception.
				case IPConfigConst.ERROR_NO_DATA:
					return new NetworkAdapterInfo[0];

				default:
					throw new Exception("Error invoking GetAdaptersInfo().1 : " + nRet);
			}
		}

		/// <summary>Lauches ARP to get the remote MAC Address from an IPv4 address</summary>
		/// <remarks>
		/// <para>If the machine is not on the same subnet, this call will fail since ARP only works on direct "wire" facing adapters !</para>
		/// </remarks>
		internal static string? ResolveMacFromWin32ArpTable(string ip)
		{
			// Rejects anything that is not an IP address. IPv6 addresses are rejected just below.
			if (!IPAddressHelpers.IsValidIP(ip)) throw new ArgumentException("Invalid IP address '" + ip + "'", nameof(ip));

			var parsed = IPAddress.Parse(ip);
			if (parsed.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new ArgumentException("Can only resolve IPv4 addresses", nameof(ip));
			}

			byte[] addr = parsed.GetAddressBytes();
			if (addr.Length != 4) throw new InvalidOperationException("Was expecting 4 bytes for IPv4 address " + ip);

			int ipAddress = Renvolia.Tools.BitFlobuler.ToInt32(addr, 0);

			int bytesNeeded = 0;
			// The probe call must report ERROR_INSUFFICIENT_BUFFER. Any other result, success
			// included, throws.
			int result = SafeNativeMethods.GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

			if (result != IPConfigConst.ERROR_INSUFFICIENT_BUFFER)
				throw new Win32Exception(result);
			
			var buffer = IntPtr.Zero;
				
			try
			{
				buffer = Marshal.AllocCoTaskMem(bytesNeeded);
				result = SafeNativeMethods.GetIpNetTable(buffer, ref bytesNeeded, false);

				if (result != 0)
					throw new Win32Exception(result);

				// The native table is a 4-byte entry count followed by rows stepped by
				// SizeOf(MIB_IPNETROW).
				int entries= Marshal.ReadInt32(buffer);
				var p= new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));

				for (int i= 0; i < entries; i++)
				{
					var arpRow = (MIB_IPNETROW) Marshal.PtrToStructure(new IntPtr(p.ToInt64() + (i*Marshal.SizeOf(typeof(MIB_IPNETROW)))), typeof(MIB_IPNETROW))!;

					if (arpRow.dwAddr == ipAddress)
					{ // found it !
						// The first matching row wins.
						return IPAddressHelpers.MACAddressToString(arpRow.bPhysAddr!);
					}

				}

				// null means that no ARP entry matches the address.
				return null;

			} 
			finally
			{
				// FreeCoTaskMem accepts IntPtr.Zero, so this also runs cleanly when the allocation
				// itself threw.
				Marshal.FreeCoTaskMem(buffer);
			}

		}
		#endregion
	}
}
