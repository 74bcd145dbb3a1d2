/*
 * Holds one Sharp host counter entry, made of class, type, count and description, and decodes each
 * SNMP value by property name. ClassIndex and TypeIndex are returned as the SharpHostCounterClass
 * and SharpHostCounterType enums. Value is returned as an integer and Description as trimmed text.
 * Any other name falls to the default case and returns null.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Sharp.Counters
{
	//
	//  iso.org.dod.internet.mgmt.mib-2.43.20.1.1.1.X.host.sharp_hostpcm
	//  SHARP-COMMON-MIB: jobMIB.counts.sharp_hostpcm
	//
    public sealed class SharpHostCounter
    {
        [OidIndex(1, false)]
        public int? ClassIndex { get; set; }

        [OidIndex(2, false)]
        public int? TypeIndex { get; set; }

        [OidIndex(3, false)]
        public int? Value { get; set; }

        [OidIndex(4, false)]
        public string Description { get; set; }

        public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            // A null table or null Default encoding fails here, before the switch.
            Contract.NotNull(encodings);
            var encoding = encodings.Default;
            Contract.NotNull(encoding);

            switch (property)
            {
                case "ClassIndex":
                    {
                        int? value = pdu.GetValueAsInt32();

                        if (!value.HasValue)
                            return null;

                        // The result is boxed as SharpHostCounterClass, not as int, even though
                        // ClassIndex is declared int?. The cast does not check that the integer
                        // has a named member.
                        return (SharpHostCounterClass?)value;
                    }

                case "TypeIndex":
                    {
                        int? value = pdu.GetValueAsInt32();

                        if (!value.HasValue)
                            return null;

                        // Like ClassIndex, any integer passes through as a SharpHostCounterType,
                        // and only a missing value gives null.
                        return (SharpHostCounterType?)value;
                    }

                case "Value":
                    {
                        int? value;
                        // A value that cannot be read as Int32 yields null, not 0.
                        return pdu.TryGetValueAsInt32(out value) ? value : null;
                    }

                case "Description":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

                default:
                    return null;
            }
        }
    }
}
