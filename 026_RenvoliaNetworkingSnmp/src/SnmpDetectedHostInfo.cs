/*
 * Builds a summary of one SNMP-responding host from fixed positions in a response packet: item 0
 * gives the system text, item 2 gives an OID that is mapped to an enterprise name, and item 4's
 * OID decides whether item 3 or item 1 becomes the label.
 */
using System;
using System.Runtime.ExceptionServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Networking.Snmp
{
	public struct SnmpDetectedHostInfo
	{
		public readonly bool IsPrinter;
		public readonly string IP;
		public readonly string System;
		public readonly Oid OID;
		public readonly string Label;
		public readonly string Enterprise;

		public SnmpDetectedHostInfo(string ip, ISnmpPacket packet)
		{
			Contract.NotNull(packet, nameof(packet));
			var oid = packet[4].Oid;
			// True when item 4's OID lies under 1.3.6.1.2.1.43, and this flag also picks the label
			// index below.
			this.IsPrinter = oid.IsChildOf(new Oid("1.3.6.1.2.1.43"));

			this.IP = ip;
			this.System = packet[0].StringData;
			this.OID = packet[2].OidData;
			this.Label = IsPrinter ? packet[3].StringData : packet[1].StringData;
			// A failed lookup becomes "unknown", so the switch below never sees null.
			this.Enterprise = SnmpOids.GetEnterpriseName(this.OID) ?? "unknown";

			switch(this.Enterprise)
			{ // fix misclassified stuff

				case "unix":
				{
					if (this.System != null && this.System.StartsWith("FreeBSD", StringComparison.OrdinalIgnoreCase))
					{
						this.Enterprise = "freebsd";
					}
					break;
				}
				case "lexmark":
				{ // some Dell devices are reported as Lexmark
					if (this.System != null && this.System.StartsWith("Dell", StringComparison.OrdinalIgnoreCase))
					{
						this.Enterprise = "dell";
					}
					break;
				}

			}

		}
	}
}
