/*
 * Closed set of device address kinds. The private constructor limits instances to the three static
 * fields. The string conversion maps null to the server-ip value, so a missing choice is written
 * as ServerIp.
 */
using System;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class DeviceAddressType
    {
        public static readonly DeviceAddressType ServerDns = new DeviceAddressType("server-dns");
        public static readonly DeviceAddressType ServerIp = new DeviceAddressType("server-ip");
        public static readonly DeviceAddressType StaticAddress = new DeviceAddressType("static-address");

        private DeviceAddressType(string value)
        {
            this.Value = value;
        }

        public string Value { get; private set; }

        public static implicit operator String(DeviceAddressType type)
            => type?.Value ?? ServerIp.Value;
    }
}
