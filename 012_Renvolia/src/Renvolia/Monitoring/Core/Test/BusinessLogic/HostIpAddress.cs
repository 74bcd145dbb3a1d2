using System;
using System.Net;
using System.Net.Sockets;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;

namespace Renvolia.Monitoring.Core.Test.BusinessLogic
{

    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public struct HostIpAddress : IEquatable<HostIpAddress>, IComparable<HostIpAddress>
    {
        private const ulong AFTER_IP_V4 = (1UL << 32);
        /// <summary>
        /// This lies above AFTER_IP_V4, so IsValid is false for it and it sorts after every valid
        /// address.
        /// </summary>
        private const ulong INVALID = 18446744069414584320UL;//uint64.max - UINT32.

        public readonly ulong Value;

        public static HostIpAddress Any
        {
            // Returns the default value 0, which is 0.0.0.0.
            get { return new HostIpAddress(); }
        }

        public static HostIpAddress Invalid
        {
            get { return new HostIpAddress(INVALID); }
        }

        private HostIpAddress(ulong value)
        {
            this.Value = value;
        }

        public HostIpAddress(int ipV4Address)
        {
            // The cast to uint keeps the bits, so a negative int maps to a high address: -1
            // becomes 255.255.255.255.
            this.Value = (uint) ipV4Address;
        }

        public HostIpAddress(int a, int b, int c, int d)
        {
            // Each part is masked to 8 bits, so an out-of-range part wraps instead of failing: 256
            // becomes 0 and -1 becomes 255. For example, (192,168,1,10) gives 0xC0A8010A.
            uint ip = (uint) (((a & 0xFF) << 24) | ((b & 0xFF) << 16) | ((c & 0xFF) << 8) | ((d & 0xFF)));
            this.Value = ip;
        }

        public HostIpAddress(IPAddress address)
        {
            if (address == null)
            {
                this.Value = 0;
            }
            else
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new NotSupportedException("Only IPV4 is supported right now");
                }

                // Reversing the bytes of IPAddress.Address puts the first octet in the top byte,
                // the same layout the four-part constructor builds. ToAddress swaps the bytes
                // back.
                this.Value = UnsafeHelpers.ByteSwap32((uint) address.Address);
            }
        }

        public int A
        {
            get
            {
                if (this.Value == AFTER_IP_V4) return 0xFF;
                return ((int) (this.Value >> 24)) & 0xFF;
            }
        }

        public int B
        {
            get
            {
                if (this.Value == AFTER_IP_V4) return 0xFF;
                return ((int) (this.Value >> 16)) & 0xFF;
            }
        }

        public int C
        {
            get
            {
                if (this.Value == AFTER_IP_V4) return 0xFF;
                return ((int) (this.Value >> 8)) & 0xFF;
            }
        }

        public int D
        {
            get
            {
                if (this.Value == AFTER_IP_V4) return 0x100;
                return (int) (this.Value & 0xFFU);
            }
        }

        public bool IsValid
        {
            // The end marker counts as valid here, so Add accepts it as an operand.
            get { return this.Value <= AFTER_IP_V4; }
        }

        /// <summary>Returns the previous IP address (the one before this one)</summary>
        public HostIpAddress Previous()
        {
            // Stepping back from the end marker lands on the last real address.
            if (this.Value == AFTER_IP_V4)
            {
                return new HostIpAddress(0xFFFFFFFFUL);
            }

            // Zero has no predecessor, and invalid values stay invalid.
            if (this.Value == 0 || this.Value > 0xFFFFFFFFUL)
            {
                return Invalid;
            }

            return new HostIpAddress(this.Value - 1);
        }

        /// <summary>Retourne l'adresse IP suivante (celle d'après)</summary>
        public HostIpAddress Next()
        {
            if (this.Value == 0xFFFFFFFFUL)
            {
                return new HostIpAddress(AFTER_IP_V4);
            }

            if (this.Value > 0xFFFFFFFFUL)
            {
                return Invalid;
            }

            return new HostIpAddress(this.Value + 1);
        }

        public HostIpAddress Add(HostIpAddress suffix)
        {
            if (!this.IsValid || !suffix.IsValid)
            {
                return Invalid;
            }

            return new HostIpAddress(this.Value + suffix.Value);
        }

        public IPAddress ToAddress()
        {
            // Rejects the end marker as well as invalid values, since neither fits in 32 bits.
            if (this.Value > 0xFFFFFFFF)
            {
                throw new InvalidOperationException("Not a valid IP address");
            }

            return new IPAddress(UnsafeHelpers.ByteSwap32((uint) this.Value));
        }

        public override string ToString()
        {
            if (this.Value == 0) return "0.0.0.0";
            if (this.Value > 0xFFFFFFFFUL)
            {
                if (this.Value == AFTER_IP_V4)
                {
                    return "255.255.255.256";
                }
                // Reached for every value above the end marker.
                return "#ERROR#";
            }

            return ToAddress().ToString();
        }

        public bool Equals(HostIpAddress other)
        {
            return this.Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is HostIpAddress x)
            {
                return this.Equals(x);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Keeps only the low 31 bits, so the end marker hashes like 0.0.0.0. Equals still
            // tells the two apart.
            return (int)this.Value & 0x7FFFFFFF;
        }

        public int CompareTo(HostIpAddress other)
        {
            // Orders by raw value, so the end marker follows every address and Invalid follows the
            // end marker.
            return this.Value.CompareTo(other.Value);
        }

        public static HostIpAddress operator ++(HostIpAddress ip)
        {
            return ip.Next();
        }

        public static HostIpAddress operator --(HostIpAddress ip)
        {
            return ip.Previous();
        }

        public static bool operator ==(HostIpAddress left, HostIpAddress right)
        {
            return left.Value == right.Value;
        }

        public static bool operator !=(HostIpAddress left, HostIpAddress right)
        {
            return left.Value != right.Value;
        }

        public static bool operator <(HostIpAddress left, HostIpAddress right)
        {
            return left.Value < right.Value;
        }

        public static bool operator <=(HostIpAddress left, HostIpAddress right)
        {
            return left.Value <= right.Value;
        }

        public static bool operator >(HostIpAddress left, HostIpAddress right)
        {
            return left.Value > right.Value;
        }

        public static bool operator >=(HostIpAddress left, HostIpAddress right)
        {
            return left.Value >= right.Value;
        }
    }
}
