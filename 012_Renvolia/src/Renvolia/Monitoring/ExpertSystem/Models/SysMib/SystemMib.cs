/*
 * Maps the SNMP system group (description, object OID, uptime, contact, name and location) from
 * individual values. GetPropertyFromPdu requires encodings.System to be non-null. Every text field
 * is decoded with that encoding and trimmed, and the other values become null when they cannot be
 * read as their type.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using System;
using static System.FormattableString;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.SysMib
{
	public sealed class SystemMib
	{

		[OidIndex(1 /* sysDescr - SysDescr */)]
		public string Description { get; set; }

		[OidIndex(2 /* sysObjectID - OIDValue */)]
		public Oid? ObjectOid { get; set; }

		[OidIndex(3 /* sysUpTime - TimeTicks */)]
		public TimeSpan? Uptime { get; set; }

		[OidIndex(4 /* sysContact - SysDescr */)]
		public string Contact { get; set; }

		[OidIndex(5 /* sysName - SysDescr */)]
		public string Name { get; set; }

		[OidIndex(6 /* sysLocation - SysDescr */)]
		public string Location { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.System;
			Contract.NotNull(encoding, nameof(encoding));

			switch(property)
			{
				case nameof(Description):
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				case nameof(ObjectOid):
				{
					// The value becomes null when it is not an OID.
					return pdu.TryGetValueAsOid(out var value) ? value : default(Oid?);
				}
				case nameof(Uptime):
					// The uptime is read through GetValueAsTimeSpan instead of being kept as a raw
					// number.
					return pdu.GetValueAsTimeSpan();
				case nameof(Contact):
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				case nameof(Name):
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				case nameof(Location):
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
			}

			return default;
		}
	}
}
