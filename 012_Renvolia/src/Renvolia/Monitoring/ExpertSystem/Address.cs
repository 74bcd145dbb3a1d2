/*
 * Wraps an IPAddress together with its bytes, its first four bytes as a big-endian number, and its
 * hash, all computed once in the constructor. Equality compares the cached hashes first and then
 * the bytes. Ordering, and comparison with a raw IPAddress, go through IPAddressComparer.Default.
 * The nested Comparer adds null handling, so Address values can key hash-based and sorted
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Renvolia.IO;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Networking;
using Renvolia.Tools;
using Renvolia.Watchdoc.Monitoring;

namespace Renvolia.Monitoring.ExpertSystem
{
	[System.Diagnostics.DebuggerDisplay("{Ip}")]
	public sealed class Address : IEquatable<Address>, IEquatable<IPAddress>, IComparable<Address>, IComparable<IPAddress>
	{

		public IPAddress Ip { get; }

		/// <summary>Binary representation of the address (big-endian)</summary>
		public byte[] Bytes { get; }

		/// <summary>Binary representation of the first 4 bytes of the address, as an unsigned 32-bit integer (big-endian)</summary>
		public ulong AddressLong { get; }

		private int HashCode { get; }

		public Address(IPAddress address)
		{
			this.Ip = address;
			this.Bytes = address.GetAddressBytes();
			// Only the first four bytes feed AddressLong, so for a longer address it holds just
			// the start.
			this.AddressLong = BitFlobuler.ToUInt32BE(this.Bytes, 0);
			this.HashCode = address.GetHashCode();
		}

		public Address(byte[] ipBytes)
		{
			this.Ip = new IPAddress(ipBytes);
			// Bytes keeps the caller's own array, not a copy.
			this.Bytes = ipBytes;
			this.AddressLong = BitFlobuler.ToUInt32BE(ipBytes, 0);
			this.HashCode = this.Ip.GetHashCode();
		}

		public Address(string ipString)
			: this(IPAddress.Parse(ipString))
		{ }
		public bool Equals(Address other)
		{
			// The cached hash rejects most unequal addresses before the byte comparison runs.
			return other != null && other.HashCode == this.HashCode && BinaryHelper.AreEqual(this.Bytes, other.Bytes);
		}

		public int CompareTo(Address other)
		{
			return IPAddressComparer.Default.Compare(this.Ip, other.Ip);
		}

		public bool Equals(IPAddress other)
		{
			return IPAddressComparer.Default.Equals(this.Ip, other);
		}

		public int CompareTo(IPAddress other)
		{
			return IPAddressComparer.Default.Compare(this.Ip, other);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			var ipAddress = obj as Address;
			if (ipAddress != null) return Equals(ipAddress);

			// An Address also equals a raw IPAddress with the same value. Its hash comes from that
			// IPAddress, so the two hash alike.
			var raw = obj as IPAddress;
			if (raw != null) return Equals(raw);

			return false;
		}

		public override int GetHashCode()
		{
			return this.HashCode;
		}

		public override string ToString()
		{
			return this.Ip.ToString();
		}

		public sealed class Comparer : IEqualityComparer<Address>, IComparer<Address>
		{
			private Comparer() { }

			public static readonly Comparer Default = new Comparer();

			public bool Equals(Address x, Address y)
			{
				if (object.ReferenceEquals(x, y)) return true;
				return x != null && x.Equals(y);
			}

			public int GetHashCode(Address obj)
			{
				return obj == null ? 0 : obj.GetHashCode();
			}

			public int Compare(Address x, Address y)
			{
				if (object.ReferenceEquals(x, y)) return 0;
				// Null sorts before any Address. Two nulls are already caught by the reference
				// check above.
				if (x == null) return -1;
				return y != null ? x.CompareTo(y) : 1;
			}
		}
	}
}
