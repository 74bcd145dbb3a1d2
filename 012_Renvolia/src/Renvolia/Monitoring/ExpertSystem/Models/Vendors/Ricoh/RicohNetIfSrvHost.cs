/*
 * Holds one row of a Ricoh network-interface host-name table, with each property tagged by an
 * OidIndex attribute, and decodes SNMP values into it. GetPropertyFromPdu is called with a
 * property's name and returns the decoded value of one PDU for that property. It returns null for
 * unknown names.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh
{
    public sealed class RicohNetIfSrvHost
    {
        [OidIndex(1, false)]
        public int? Index { get; set; }

        [OidIndex(2, false)]
        public string HostName { get; set; }

        [OidIndex(3, false)]
        public string CurrentHostName { get; set; }

        [OidIndex(4, false)]
        public int? HostNameMaxLength { get; set; }

        /// <summary>
        /// Both the encoding table and its Default encoding must be non-null before any decoding.
        /// Property names match the case labels exactly and with case sensitivity, so a renamed
        /// property must be renamed in its label too.
        /// </summary>
        public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            Contract.NotNull(encodings);
            var encoding = encodings.Default;
            Contract.NotNull(encoding);

            // compile using "switch(string)"
            switch (property)
            {
                case "Index":
                    {
                        int? value = pdu.GetValueAsInt32();

                        // SNMP index is within the oid object
                        if (!value.HasValue)
                            return pdu.Oid.Last;

                        return value;

                    }

                case "HostName":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

                case "CurrentHostName":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

                case "HostNameMaxLength":
                    {
                        int? value;
                        // A failed conversion returns null rather than whatever the out variable
                        // holds.
                        return pdu.TryGetValueAsInt32(out value) ? value : null;
                    }
            }

            return null;
        }
    }
}
