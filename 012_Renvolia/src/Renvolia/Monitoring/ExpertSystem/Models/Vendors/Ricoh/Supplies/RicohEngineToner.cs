/*
 * Holds one Ricoh engine toner entry and decodes SNMP values into it, one property per call.
 * Callers pass a PDU and a property name to GetPropertyFromPdu. It checks that a default encoding
 * exists, then chooses a decoding for that property. Names not listed return null. The
 * DebuggerDisplay attribute and ToString give readable summaries of a decoded entry.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using System.Diagnostics;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Supplies
{
    [DebuggerDisplay("Type={Type}, Name={Name}, Level={Level}, Desc={Description}")]
    public class RicohEngineToner
    {
        [OidIndex(1, false)]
        public int? Index { get; set; }

        /// <summary>
        /// This is the only property here with Primary set on its OidIndex attribute.
        /// </summary>
        [OidIndex(2, false, Primary = true)]
        public string Name { get; set; }

        [OidIndex(3, false)]
        public string Description { get; set; }

        [OidIndex(4, false)]
        public RicohEngineTonerType? Type { get; set; }

        [OidIndex(5, false)]
        public int? Level { get; set; }

        public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            Contract.NotNull(encodings);
            var encoding = encodings.Default;
            Contract.NotNull(encoding);

            switch (property)
            {
                case "Index":
                    {
                        // A PDU whose value is not an integer falls back to the OID's last
                        // sub-identifier, for example 2 for an OID ending in .2.
                        int? value = pdu.GetValueAsInt32();

                        // SNMP index is within the oid object
                        if (!value.HasValue)
                            return pdu.Oid.Last;

                        return value;
                    }

                case "Name":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

                case "Description":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

                case "Type":
                    {
                        // Casting an integer to a nullable enum never checks the value, so an
                        // integer with no named member still comes back typed as
                        // RicohEngineTonerType. Only a missing integer gives null.
                        int? value = pdu.GetValueAsInt32();

                        if (!value.HasValue)
                            return null;

                        return (RicohEngineTonerType?)value;
                    }

                case "Level":
                    {
                        int? value;
                        // Null is returned when the value cannot be read as Int32.
                        return pdu.TryGetValueAsInt32(out value) ? value : null;
                    }
            }

            return null;
        }

        public override string ToString()
        {
            // Null Type, Name or Level each print as an empty segment. An entry with only Name "K"
            // set therefore prints " | K | ".
            return this.Type.ToString() + " | " + this.Name + " | " + this.Level.ToString();
        }
    }
}
