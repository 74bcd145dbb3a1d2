/*
 * Keeps a map from IPv4 address ranges to sets of values, backed by a ColaRangeLookup keyed by
 * long. Single addresses, subnet strings and address ranges are each turned into a half-open key
 * interval [begin, end) and marked with a value. Lookups turn one address into a key and convert
 * the matching entry's bounds back into addresses. Only IPv4 is accepted: adding, or calling
 * Lookup, with another family throws, while TryLookup returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Renvolia.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Networking;

namespace Renvolia.Watchdoc.GeoSites
{

	/// <summary>Maps IPv4 addresses and address ranges to one or more values.</summary>
	public sealed class SubnetMap<T>
    {
        public ColaRangeLookup<long, T> MapV4 { get; }

        private IEqualityComparer<T> Comparer { get; }

        /// <summary>Create a new subnet map</summary>
        /// <param name="comparer">Optional custom comparer for the item values</param>
        public SubnetMap(IEqualityComparer<T>? comparer = null)
        {
            this.Comparer = comparer ?? EqualityComparer<T>.Default;
            // Item values are compared with the chosen comparer, while keys use the default long
            // ordering.
            this.MapV4 = new ColaRangeLookup<long, T>(Comparer<long>.Default, this.Comparer);
        }

        public void Clear()
        {
            // note: NOT thread-safe!
            this.MapV4.Clear();
        }

        public void AddSubnet(string subnet, T item)
        {
            Contract.NotNullOrEmpty(subnet);

            // The subnet string is turned into its first and last addresses, and AddRange then
            // makes the last one exclusive.
            IPAddressHelpers.DecodeIPRange(subnet, out var begin, out var end, true, true);

            AddRange(begin, end, item);
        }

        public void Add(IPAddress address, T item)
        {
            Contract.NotNull(address);

            EnsureSupportedAddress(address);

            long key = GetV4KeyFromAddress(address);

            long end = key + 1L; // beginning of the next IP

            MapV4.Mark(key, end, item);
        }

        public void AddRange(IPAddress begin, IPAddress end, T item)
        {
            Contract.NotNull(begin);
            Contract.NotNull(end);

            // Only begin goes through the family check below, so this comparison is what makes
            // that check cover end as well.
            if (end.AddressFamily != begin.AddressFamily)
            {
                throw new ArgumentException("Both begin and end address must have the same Family", nameof(end));
            }

            EnsureSupportedAddress(begin);

            long beginKey = GetV4KeyFromAddress(begin);
            // The inclusive end address is made exclusive by adding one, so a begin equal to end
            // marks exactly one address.
            long endKey = GetV4KeyFromAddress(end) + 1L;

            // A range whose end key falls before its begin key adds nothing and raises no error.
            if (endKey <= beginKey)
            {
                return;
            }

            MapV4.Mark(beginKey, endKey, item);
        }

        public bool TryLookup(IPAddress address, [MaybeNullWhen(false)] out IPAddress beginInclusive, [MaybeNullWhen(false)] out IPAddress endExclusive, [MaybeNullWhen(false)] out OneOrManySet<T> values)
        {
            // The family test comes first so that non-IPv4 addresses return false instead of
            // reaching the Address property, which throws for IPv6.
            if (address.AddressFamily != AddressFamily.InterNetwork || !this.MapV4.TryGetEntry(GetV4KeyFromAddress(address), out var e ))
            {
                beginInclusive = null;
                endExclusive = null;
                values = default;
                return false;
            }

            beginInclusive = GetAddressFromV4Key(e.Begin);
            endExclusive = GetAddressFromV4Key(e.End);
            values = e.Values;
            return true;
        }

        /// <summary>
        /// Unlike TryLookup, this throws for non-IPv4 input and reports a miss as two nulls and an
        /// empty array; found values are copied into a new array.
        /// </summary>
        public (IPAddress? Begin, IPAddress? End, T[] Values) Lookup(IPAddress addr)
        {
            EnsureSupportedAddress(addr);

            if (!this.MapV4.TryGetEntry(GetV4KeyFromAddress(addr), out var e))
            {
                return (null, null, Array.Empty<T>());
            }

            return (GetAddressFromV4Key(e.Begin), GetAddressFromV4Key(e.End), e.Values.ToArray());
        }

        private static void EnsureSupportedAddress(IPAddress addr)
        {
            if (addr.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new NotSupportedException($"Cannot lookup IP address {addr} of type {addr.AddressFamily}");
            }
        }

        private static long GetV4KeyFromAddress(IPAddress addr)
        {
            // The value is cast through uint before widening, so it never becomes a negative long.
            return UnsafeHelpers.ByteSwap32((uint) addr.Address);
        }

        private static IPAddress GetAddressFromV4Key(long key)
        {
            if (key > uint.MaxValue)
            {
                return IPAddress.None;
            }

            return new IPAddress(UnsafeHelpers.ByteSwap32((uint) key));
        }

        #region Debug

        /// <summary>Dump the current contents of the tree</summary>
        public string Dump()
        {
            var s = new StringBuilder();
            s.Append("IPv4: (").Append(this.MapV4.Count.ToString("N0")).AppendLine("): ");
            foreach (var x in this.MapV4)
            {
                s.Append("- [").Append(GetAddressFromV4Key(x.Begin)).Append("..").Append(GetAddressFromV4Key(x.End)).Append(") = [");
                // Starts true so that the first value gets no leading comma.
                bool sep = true;
                foreach (var item in x.Values)
                {
                    if (sep) sep = false;
                    else s.Append(", ");
                    s.Append(item);
                }
                s.AppendLine("]");
            }
            return s.ToString();
        }

        #endregion

    }

}
