/*
 * Handles IPv4 host ranges for monitoring. Factory helpers build context-tagged range lists from
 * strings, from addresses or from range text, and Merge joins several of them into one. The
 * address helpers step to the next host and count hosts while skipping addresses whose last octet
 * is 0 or 255, so stepping and counting agree on which addresses exist. ComputeRange turns a start
 * and end address into a display string. IPAddressComparer orders and compares addresses, and
 * compares IPv4 addresses as numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Monitoring
{

	public static class NetworkRange
	{

		public static NetworkRangeList<TContext> Create<TContext>(TContext context, string from, string to)
		{
			// IPAddress.Parse throws on malformed text, so a bad bound fails here before any list
			// is built.
			return new NetworkRangeList<TContext>(context, IPAddress.Parse(from), IPAddress.Parse(to));
		}

		public static NetworkRangeList<TContext> Create<TContext>(TContext context, IPAddress from, IPAddress to)
		{
			return new NetworkRangeList<TContext>(context, from, to);
		}

		public static NetworkRangeList<TContext> Create<TContext>(TContext context, string range)
		{
			return new NetworkRangeList<TContext>(context, range);
		}

		/// <summary>
		/// An empty call yields the shared Empty list. A single range is returned as it is, without
		/// a wrapper. Only two or more ranges get a concatenator.
		/// </summary>
		public static INetworkRangeWithContext<TContext> Merge<TContext>(params INetworkRangeWithContext<TContext>[] ranges)
		{
			if (ranges == null) throw new ArgumentNullException("ranges");
			if (ranges.Length == 0) return NetworkRangeList<TContext>.Empty;
			if (ranges.Length == 1) return ranges[0];

			return new NetworkRangeConcatenator<TContext>(ranges);
		}

		/// <summary>
		/// Flattens the collections into a new list in input order and skips null collections.
		/// Duplicate addresses are kept.
		/// </summary>
		public static ICollection<KeyValuePair<IPAddress, TContext>> Merge<TContext>(IEnumerable<ICollection<KeyValuePair<IPAddress, TContext>>> ranges)
		{
			if (ranges == null) throw new ArgumentNullException("ranges");

			var merged = new List<KeyValuePair<IPAddress, TContext>>();
			foreach (var range in ranges)
			{
				if (range != null) merged.AddRange(range);
			}
			return merged;
		}

		public static IPAddress GetFollowingHost(IPAddress address)
		{
			if (address == null) throw new ArgumentNullException("address");

			if (address.AddressFamily == AddressFamily.InterNetworkV6) throw new NotSupportedException("IPv6 not currently supported!!!");

			byte[] tmp = address.GetAddressBytes();
			if (tmp[3] == 0 || tmp[3] == 255) throw new ArgumentException("The specified IP is not an routable address (should not end with 0 or 255)", "address");

			if (tmp[3] < 254) tmp[3]++;
			else
			{ // fin du segment, on va incrémenter la partie du dessus
				tmp[3] = 1;
				for (int p = 2; p >= 0; p--)
				{
					if (tmp[p] == 255)
					{
						tmp[p] = 0;
					}
					else
					{
						tmp[p]++;
						break;
					}
				}
			}
			return new IPAddress(tmp);
		}

		/// <summary>
		/// Counts hosts from 'from' to 'to' inclusive, using the same 1..254 rule for each segment
		/// as GetFollowingHost.
		/// </summary>
		public static long GetHostCountBetween(IPAddress from, IPAddress to)
		{
			if (from == null) throw new ArgumentNullException("from");
			if (to == null) throw new ArgumentNullException("to");

			if (from.AddressFamily != to.AddressFamily)
				throw new ArgumentException("AddressFamily does not match", "to");

			if (from.AddressFamily == AddressFamily.InterNetworkV6) throw new NotSupportedException("IPv6 not currently supported!!!");

			if (from.Equals(to)) return 1L;

			byte[] next = from.GetAddressBytes();
			byte[] end = to.GetAddressBytes();

			// The first three octets form a 24-bit segment number, so the two addresses are
			// compared segment by segment.
			var nextPrefix = (next[0] << 16) + (next[1] << 8) + next[2];
			var endPrefix = (end[0] << 16) + (end[1] << 8) + end[2];
			if (endPrefix == nextPrefix)
			{
				// Within one segment, .10 to .20 gives 11. A lower 'to' gives zero or less and is
				// rejected.
				long localCount = (end[3] - next[3]) + 1;
				if (localCount <= 0) throw new ArgumentException("The 'to' address should be higher than or equal to the 'from' address!", "to");
				return localCount;
			}
			else if (endPrefix < nextPrefix)
			{
				throw new ArgumentException("The 'to' address should be higher than or equal to the 'from' address!", "to");
			}

			long totalCount = ((endPrefix - nextPrefix - 1) * 254) + (255 - next[3]) + end[3];
			return totalCount;
		}

		/// <summary>
		/// Only 10/8, 127/8, 192.168/16 and 172.16 through 172.31 return false. Every other address
		/// returns true.
		/// </summary>
		public static bool IsRoutableAddress(IPAddress address)
		{
			if (address == null) throw new ArgumentNullException("address");

			var bytes = address.GetAddressBytes();
			byte b1 = bytes[0];
			byte b2 = bytes[1];

			switch (b1)
			{
				case 10: // 10.x.y.z => private
				return false;

				case 127: // 127.x.y.z = loopback			
				return false;

				case 192:
				switch (b2)
				{
					case 168: // 192.168.x.x => private
					return false;
				}
				break;

				case 172:
				switch (b2)
				{
					case 16: case 17: case 18: case 19: case 20: case 21: case 22: case 23: case 24: case 25: case 26: case 27: case 28: case 29: case 30: case 31: // 172.16.x.y - 172.31.x.y => private
					return false;
				}
				break;
			}
			return true;
		}

		/// <summary>
		/// Equal bounds give a single address. IPv4 bounds that cover exactly one block give
		/// 'a.b.c.d/n'. Anything else, IPv6 included, falls back to 'from-to'.
		/// </summary>
		public static string ComputeRange(IPAddress from, IPAddress to)
		{
			if (from == null) throw new ArgumentNullException("from");
			if (to == null) throw new ArgumentNullException("to");

			//IPv6 ranges are quite harder to represent...

			if (object.Equals(from, to))
			{ // single IP
				return from.ToString();
			}

			if (from.AddressFamily == AddressFamily.InterNetwork)
			{ //IpV4

				// try to convert the range into a single CIDR prefix

				// extend a .1 - .254 range to the full segment
				uint f = BitFlobuler.ToUInt32BEUnsafe(from.GetAddressBytes(), 0);
				uint t = BitFlobuler.ToUInt32BEUnsafe(to.GetAddressBytes(), 0);
				// A .1 to .254 range holds the same hosts as the whole .0 to .255 segment, so it
				// is widened to let it match a block such as /24.
				if ((f & 0x000000FF) == 0x00000001 && (t & 0x000000FF) == 0x000000FE)
				{
					f--;
					t++;
				}
				
				// start by computing the number of common high bits between the two range to compute the prefix size
				uint d = f ^ t;
				int leadZero = BitFlobuler.MostSignificantBit(d);
				int prefix = 31 - leadZero;
				// Prefixes shorter than 8 bits are never written as a block. The mask keeps the
				// bits below the common prefix. The bounds span the whole block only when f has
				// all of those bits clear and t has all of them set.
				if (prefix >= 8)
				{
					uint mask = (1U << (leadZero + 1)) - 1U;
					if ((f & mask) == 0 && (t & mask) == mask)
					{
						byte[] buf = new byte[4];
						BitFlobuler.WriteUInt32BE(buf, 0, f);
						return new IPAddress(buf).ToString() + "/" + prefix.ToString();
					}
				}
			}

			// simple range
			return from.ToString() + '-' + to.ToString();
		}

	}

	public sealed class IPAddressComparer : IComparer<IPAddress>, IEqualityComparer<IPAddress>
	{

		/// <summary>
		/// A single shared instance, since the constructor is private.
		/// </summary>
		public static readonly IPAddressComparer Default = new IPAddressComparer();

		private IPAddressComparer()
		{ }

		/// <summary>
		/// Addresses of different families sort by their AddressFamily enum value. IPv4 pairs sort
		/// numerically, and other families sort by their byte arrays.
		/// </summary>
		public int Compare(IPAddress x, IPAddress y)
		{
			if (object.ReferenceEquals(x, y)) return 0;

			AddressFamily xf = x.AddressFamily;
			if (xf != y.AddressFamily)
			{ // different families are not comparable, so we'll just compare the address type
				return (int)xf - (int)y.AddressFamily;
			}

			if (xf == AddressFamily.InterNetwork)
			{ // boost for ipv4, use native comparison
#pragma warning disable 618
				// The addresses are compared as big-endian 32-bit values, so the first octet is the most significant.
				// Warning 618 is disabled around it.
				return Comparer<uint>.Default.Compare(BitFlobuler.ToUInt32BEUnsafe(x.GetAddressBytes(), 0), BitFlobuler.ToUInt32BEUnsafe(y.GetAddressBytes(), 0));
#pragma warning restore 618
			}

			// binary comparison
			return Renvolia.IO.BinaryComparer.Default.Compare(x.GetAddressBytes(), y.GetAddressBytes());
		}

		/// <summary>
		/// Two nulls are equal and one null is not; otherwise IPAddress.Equals decides. GetHashCode
		/// maps null to 0 to stay consistent with this.
		/// </summary>
		public bool Equals(IPAddress x, IPAddress y)
		{
			if (x == null) return y == null;
			if (y == null) return false;
			return x.Equals(y);
		}

		public int GetHashCode(IPAddress obj)
		{
			return obj == null ? default(int) : obj.GetHashCode();
		}
	}
}
