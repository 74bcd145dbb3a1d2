/*
 * Reads a system's uptime and current date from SNMP data blocks, one property per call, and
 * returns null for unknown property names.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	public sealed class HrSystem
	{
		[OidIndex(1, false)]
		public TimeSpan? Uptime { get; set; }
		[OidIndex(2, false)]
		public DateTime? Date { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Host, "encoding");
			switch (property)
			{
				case nameof(Uptime):
					return pdu.GetValueAsTimeSpan();
				case nameof(Date):
					// A failed date read gives null instead of whatever the out value holds.
					return pdu.TryGetValueAsDateTime(out DateTime? value) ? value : null;
				default:
					return null;
			}
		}
	}
}
