namespace Renvolia.Networking
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Win32;
	using Renvolia.Tools;
	using Renvolia.Win32;

	[PublicAPI]
	public static class NetworkAPI
	{

		#region Private Constants...

		private static readonly SiouxSink Sioux = new("NET", nameof(NetworkAPI));

		/// <summary>
		/// While enabled, NetSend writes to the in-memory queue and nothing goes on the network.
		/// </summary>
		private static bool s_virtualBoxEnabled; // redirect packets to a local test queue, instead of the "real" network

		private static Queue<string>? s_virtualBoxQueue; // queue for incoming packets

		private delegate void NetSendAsyncDelegate(string to, string from, string message);
		#endregion

		internal static NetworkAdapterInfo[]? ListAdapters()
		{
			// The adapter list is only available on Win32; other platforms get null.
			if (HardwareInfo.IsWin32) return Network32.ListWin32Adapters();

			return null;
		}

		public static List<SocketConnectionInfo> FindActiveConnections(Predicate<SocketConnectionInfo>? select)
		{
			var results = new List<SocketConnectionInfo>();
			var cnxs = Network32.IPHelperAPI32.GetActiveTcpConnections();
			foreach (var cnx in cnxs)
			{
				// A null filter keeps every connection.
				if (select == null || select(cnx))
				{
					results.Add(cnx);
				}
			}
			return results;
		}

		public static SocketConnectionInfo? FindWhoOwnsTcpPort(int port)
		{
			// Only listening sockets count as owners. When several match, the first one in table
			// order is returned.
			var connections = FindActiveConnections((cnx) => cnx.State == TcpState.Listen && cnx.Local.Port == port && cnx.Protocol == ProtocolType.Tcp);
			return connections == null || connections.Count == 0 ? null : connections[0];
		}

		/// <summary>Get the MAC adress from the current ARP table, given the IP address of a host on the local network</summary>
		/// <param name="ip">IP of host on the local LAN</param>
		/// <returns>MAC address of the specified host, if found, or null if the host was not seen recently</returns>
		public static string? GetMacAddressFromIp(string ip)
		{
			if (ip == null) throw new ArgumentNullException(nameof(ip));

			if (HardwareInfo.IsWin32)
			{
				try
				{
					var mac = Network32.ResolveMacFromWin32ArpTable(ip);
					// An all-zero MAC means no ARP entry and is reported as null. Any failure of
					// the native lookup also returns null.
					if (mac == "00-00-00-00-00-00") mac = null;
					return mac;
				}
				catch
				{
					return null;
				}
			}
			return null;
		}

		internal static Queue<string>? VirtualBox => s_virtualBoxQueue;

		internal static bool SendToVirtualBox
		{
			get => s_virtualBoxEnabled;
			set
			{
				// Enabling always creates a new queue, which drops any pending messages. Disabling
				// discards the queue.
				s_virtualBoxEnabled = value;
				if (value)
				{
					s_virtualBoxQueue = new Queue<string>();
				}
				else
				{
					s_virtualBoxQueue = null;
				}
			}
		}

		internal static void NetSendClearVirtualBox()
		{
			if (s_virtualBoxQueue != null) s_virtualBoxQueue.Clear();
		}

		internal static string? NetSendWaitForIncoming(TimeSpan timeout)
		{
			if (s_virtualBoxQueue == null) return null;
			// It waits only when the queue is empty and returns null if no pulse arrives before
			// the timeout.
			lock (s_virtualBoxQueue)
			{
				if (s_virtualBoxQueue.Count == 0)
				{ // wait a little for a packet to come in ...
					// Monitor.Wait must be called while holding the lock and releases it while
					// waiting.
					if (!Monitor.Wait(s_virtualBoxQueue, timeout)) return null;
				}
				return s_virtualBoxQueue.Dequeue();
			}
		}

		public static void NetSend(string? to, string? from, string message)
		{
			// broadcast a network message
			// ... we are using the NetMessageBufferSend method, which is supposed to send "popup" messages across the network.

			if (s_virtualBoxEnabled)
			{ // drop it in an in-memory queue
				// Entries are stored as "from|to|message"; for example, from "a" to "b" with "hi"
				// gives "a|b|hi". The pulse wakes one waiter in NetSendWaitForIncoming.
				lock (s_virtualBoxQueue!)
				{
					s_virtualBoxQueue.Enqueue($"{from}|{to}|{message}");
					Monitor.Pulse(VirtualBox);
				}
				return;
			}

			// The last argument is the message size in UTF-16 bytes, so "hello" gives 10. A native
			// error is only logged, never thrown.
			var errCode = Network32.UnsafeNativeMethods.NetMessageBufferSend(null, to, null, message, Encoding.Unicode.GetByteCount(message));
			if (errCode != 0 && Sioux.IsWarning)
			{
				Sioux.Warning($"NetSend to '{to}' failed: {KTL32.GetErrorMessage(errCode)}");
			}
		}

		public static void NetSendAsync(string? to, string? from, string message)
		{
			var endpoint = new NetSendAsyncDelegate(NetSend);
			// BeginInvoke runs NetSend on a thread-pool thread. Its completion and any exception
			// are never observed.
			endpoint.BeginInvoke(to!, from!, message, null, null);
		}

		public static string ServerDomainName()
		{
			if (HardwareInfo.IsWin32)
			{
				// A null domain is returned as an empty string.
				return Network32.GetServerNetBiosDomain() ?? String.Empty;
			}
			return String.Empty;
		}

		/// <summary>Verify if the specified ip address is actually routable on the internet (or am I trying to connect to a minolta printer ???)</summary>
		/// <param name="addr">IP address to test.</param>
		/// <returns>True if the value seems to be a publicly visible server on the internet, False if it is a local root, a printer, a loopback or something.</returns>
		/// <remarks>Warning : this returns false for ip addresses in the range [10.0.0.0..10.255.255.255], [172.16.0.0..172.31.255.255] and [192.168.0.0..192.168.255.255]</remarks>
		public static bool IsPubliclyVisibleAddress(IPAddress addr)
		{
			Contract.NotNull(addr);

			if (IPAddress.IsLoopback(addr))
				return false;

			if (IPAddress.Any.Equals(addr) || IPAddress.IPv6Any.Equals(addr))
				return false;

			if (IPAddress.None.Equals(addr) || IPAddress.IPv6None.Equals(addr))
				return false;

			if (IPAddress.Broadcast.Equals(addr))
				return false;

			if (addr.IsIPv6Multicast)
				return false;

			// Private ranges are tested last, after the special addresses already rejected above.
			if (IPAddressHelpers.IsPrivateRange(addr))
				return false;

			return true;
		}

		public static IPAddress? GetVisibleAddressForTarget(string target)
		{
			return GetVisibleAddressForTarget(IPAddress.Parse(target));
		}

		public static IPAddress? GetVisibleAddressForTarget(IPAddress target)
		{
			var backup = new List<IPAddress>();
			var pairs = HardwareInfo.EnumNetworkAdapters();
			foreach (NetworkAdapterInfo pair in pairs)
			{
				if (pair.Type != "ethernet")
					continue;
				IPAddress mask = IPAddress.Parse(pair.Mask);
				IPAddress ip = IPAddress.Parse(pair.IP);
				if (IPAddress.Any.Equals(ip))
					continue;
				if (target.AddressFamily == AddressFamily.InterNetwork && ip.AddressFamily == AddressFamily.InterNetwork && mask.AddressFamily == AddressFamily.InterNetwork
					&& (target.Address & mask.Address) == (ip.Address & mask.Address))
					return ip;
				if (IsPubliclyVisibleAddress(ip))
					backup.Add(ip);
			}
			// When no adapter shares the target's subnet, the first publicly visible adapter is
			// used, or null if there is none.
			return backup.FirstOrDefault();
		}

		/// <summary>Returns true if at least one network card claims to be connected to a network</summary>
		public static bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

		/// <summary>Try to acquire the list of all known IP addresses for the current computer</summary>
		/// <param name="includeLoopback">If true, the loopback addresses 127.0.0.1 and ::1 should be included</param>
		/// <returns>List of all known IP addresses for the current computer, if the operation succeeded, otherwise null.</returns>
		public static List<IPAddress>? GetLocalIpAddresses(bool includeLoopback = false)
		{
			IPHostEntry info;
			try
			{
				// Any non-fatal failure to resolve the local name returns null rather than
				// throwing.
				info = Dns.GetHostEntry(Dns.GetHostName());
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return null;
			}

			var list = new List<IPAddress>();
			foreach (var addr in info.AddressList)
			{
				// Only IPv4 and IPv6 addresses are kept, so an empty list means resolution
				// succeeded but no such address remained.
				if (addr.AddressFamily == AddressFamily.InterNetwork || addr.AddressFamily == AddressFamily.InterNetworkV6)
				{
					if (includeLoopback || !IPAddress.IsLoopback(addr))
						list.Add(addr);
				}
			}

			return list;
		}

	}

}
