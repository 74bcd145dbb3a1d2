using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Renvolia.Networking
{
	/// <summary>Checks and decodes IP addresses, ranges and MAC addresses written by users and devices</summary>
	public static class IPAddressHelpers
	{

		/// <summary>Returns true if the text is an IPv4 address in dotted form ("10.0.0.1") or an IPv6 address</summary>
		public static bool IsValidIP(string value)
		{
			return IsValidIPv4(value) || IsValidIPv6(value);
		}

		/// <summary>Returns true for exactly four dotted numbers from 0 to 255 (IPAddress.Parse would also take "10" or "10.1")</summary>
		public static bool IsValidIPv4(string value)
		{
			if (string.IsNullOrEmpty(value)) return false;
			var parts = value.Split('.');
			return parts.Length == 4 && parts.All(p => p.Length > 0 && p.Length <= 3 && p.All(c => c >= '0' && c <= '9') && int.Parse(p, CultureInfo.InvariantCulture) <= 255);
		}

		public static bool IsValidIPv6(string value)
		{
			return !string.IsNullOrEmpty(value) && value.IndexOf(':') >= 0 && IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;
		}

		/// <summary>Returns true for the private ranges of IPv4 (10/8, 172.16/12, 192.168/16) and the unique local range of IPv6 (fc00::/7)</summary>
		public static bool IsPrivateRange(IPAddress address)
		{
			var bytes = address.GetAddressBytes();
			if (address.AddressFamily == AddressFamily.InterNetworkV6) return (bytes[0] & 0xFE) == 0xFC;
			return bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] == 192 && bytes[1] == 168);
		}

		/// <summary>Returns true for the self-assigned addresses (169.254/16, fe80::/10)</summary>
		public static bool IsLinkLocal(this IPAddress address)
		{
			if (address.AddressFamily == AddressFamily.InterNetworkV6) return address.IsIPv6LinkLocal;
			var bytes = address.GetAddressBytes();
			return bytes[0] == 169 && bytes[1] == 254;
		}

		/// <summary>Address to use among those of a host: the first IPv4 address that is not a loopback, else the first other address</summary>
		public static IPAddress GetPreferredAddress(IPAddress[] addresses)
		{
			if (addresses == null || addresses.Length == 0) return null;
			return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
				?? addresses.FirstOrDefault(a => !IPAddress.IsLoopback(a))
				?? addresses[0];
		}

		/// <summary>Writes the address as its bytes in hexadecimal ("C0A80001" for 192.168.0.1), so that addresses sort in their numerical order</summary>
		public static string ToSortableAddress(this IPAddress address)
		{
			return string.Concat(address.GetAddressBytes().Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
		}

		/// <summary>Writes a MAC address as "00-1A-2B-3C-4D-5E"</summary>
		public static string MACAddressToString(byte[] mac)
		{
			return mac == null || mac.Length == 0 ? null : string.Join("-", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
		}

		public static string MACAddressToString(Slice mac)
		{
			return mac.Count == 0 ? null : MACAddressToString(mac.GetBytes());
		}

		/// <summary>Reads a MAC address written with '-', ':' or '.' between its bytes, or with none</summary>
		public static byte[] StringToMACAddress(string mac)
		{
			var hex = new string((mac ?? string.Empty).Where(c => c != '-' && c != ':' && c != '.' && !char.IsWhiteSpace(c)).ToArray());
			if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) throw new FormatException("Invalid MAC address '" + mac + "'");
			var bytes = new byte[6];
			for (int i = 0; i < 6; i++) bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
			return bytes;
		}

		/// <summary>
		/// Decodes the first and last address (both included) of a range: a single address, "from-to", a CIDR block "10.0.0.0/8",
		/// a wildcard form "192.168.1.*" (if supportWildcards), or a list "a;b" or "a,b" (if supportIplist, from its lowest to its highest address).
		/// Without nonExclusiveAddresses, a CIDR block leaves out its network and broadcast addresses.
		/// </summary>
		/// <exception cref="FormatException">If the range can't be read</exception>
		public static void DecodeIPRange(string range, out IPAddress from, out IPAddress to, bool supportIplist = true, bool supportWildcards = true, bool nonExclusiveAddresses = true)
		{
			range = (range ?? string.Empty).Trim();
			if (supportIplist && range.IndexOfAny(new[] { ',', ';' }) >= 0)
			{
				var bounds = range.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r =>
				{
					DecodeIPRange(r, out var f, out var t, false, supportWildcards, nonExclusiveAddresses);
					return (From: ToNumber(f), To: ToNumber(t));
				}).ToList();
				from = FromNumber(bounds.Min(b => b.From));
				to = FromNumber(bounds.Max(b => b.To));
				return;
			}

			int p = range.IndexOf('/');
			if (p > 0)
			{
				if (!IsValidIPv4(range.Substring(0, p)) || !int.TryParse(range.Substring(p + 1), out int prefix) || prefix < 0 || prefix > 32) throw new FormatException("Invalid IP range '" + range + "'");
				uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
				uint network = ToNumber(IPAddress.Parse(range.Substring(0, p))) & mask;
				uint broadcast = network | ~mask;
				bool trim = !nonExclusiveAddresses && prefix < 31;
				from = FromNumber(trim ? network + 1 : network);
				to = FromNumber(trim ? broadcast - 1 : broadcast);
				return;
			}

			if (supportWildcards && range.IndexOf('*') >= 0)
			{
				var parts = range.Split('.');
				if (parts.Length != 4 || !IsValidIPv4(range.Replace("*", "0"))) throw new FormatException("Invalid IP range '" + range + "'");
				from = IPAddress.Parse(string.Join(".", parts.Select(x => x == "*" ? "0" : x)));
				to = IPAddress.Parse(string.Join(".", parts.Select(x => x == "*" ? "255" : x)));
				return;
			}

			p = range.IndexOf('-');
			var first = p > 0 ? range.Substring(0, p).Trim() : range;
			var last = p > 0 ? range.Substring(p + 1).Trim() : range;
			if (!IsValidIP(first) || !IsValidIP(last)) throw new FormatException("Invalid IP range '" + range + "'");
			from = IPAddress.Parse(first);
			to = IPAddress.Parse(last);
		}

		/// <summary>Returns true if ip lies in one of the ranges that DecodeIPRange reads (lists and wildcards included)</summary>
		public static bool IPMatchRange(string ip, string range)
		{
			if (!IsValidIPv4(ip) || string.IsNullOrEmpty(range)) return false;
			uint value = ToNumber(IPAddress.Parse(ip));
			foreach (var part in range.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				DecodeIPRange(part, out var from, out var to, false, true);
				if (value >= ToNumber(from) && value <= ToNumber(to)) return true;
			}
			return false;
		}

		/// <summary>Number of IPv4 addresses from "from" to "to" (to included, from as asked)</summary>
		public static long GetHostCountBetween(IPAddress from, IPAddress to, bool includeFromValue = true)
		{
			long count = (long) ToNumber(to) - ToNumber(from);
			if (count < 0) throw new ArgumentException("The 'to' address should be higher than or equal to the 'from' address!", nameof(to));
			return includeFromValue ? count + 1 : count;
		}

		private static uint ToNumber(IPAddress address)
		{
			if (address.AddressFamily != AddressFamily.InterNetwork) throw new NotSupportedException("Only IPv4 ranges are supported");
			var b = address.GetAddressBytes();
			return ((uint) b[0] << 24) | ((uint) b[1] << 16) | ((uint) b[2] << 8) | b[3];
		}

		private static IPAddress FromNumber(uint value)
		{
			return new IPAddress(new[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value });
		}

	}
}
