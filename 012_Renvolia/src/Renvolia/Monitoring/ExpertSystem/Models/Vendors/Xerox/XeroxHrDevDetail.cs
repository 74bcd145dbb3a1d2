/*
 * Holds one row of a Xerox device detail table read over SNMP, with each property numbered by its
 * OidIndex column. HandlePdu turns a single PDU into the typed value for the named property, and
 * ToString hands the row to XeroxHelpers for display.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Xerox
{
    public class XeroxHrDevDetail
    {
        [OidIndex(1, false)]
        public SnmpMIB.XcmHrDevDetailType? Type { get; set; }

        [OidIndex(2, false)]
        public int? Index { get; set; }

        [OidIndex(3, false)]
        public int? RowStatus { get; set; }

        [OidIndex(4, false)]
        public SnmpMIB.XcmHrDevDetailUnitClass? UnitClass { get; set; }

        [OidIndex(5, false)]
        public int? Unit { get; set; }

        [OidIndex(6, false)]
        public int? ValueInteger { get; set; }

        [OidIndex(7, false)]
        public Oid? ValueOid { get; set; }

        [OidIndex(8, false)]
        public string ValueString { get; set; }

        public static object HandlePdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            Contract.NotNull(encodings, nameof(encodings));
            var encoding = encodings.Default;
            Contract.NotNull(encoding, nameof(encoding));

            switch (property)
            {
                case "Type":
                    // Type and UnitClass are read with GetValueAsInt32, not the Try form used for
                    // the other integer columns, so a non-integer value is not turned into null
                    // here.
                    return (SnmpMIB.XcmHrDevDetailType?) pdu.GetValueAsInt32();

                case "Index":
                    // The Try form gives null when the value can't be read as an integer.
                    return pdu.TryGetValueAsInt32(out int? index) ? index : null;

                case "RowStatus":
                    return pdu.TryGetValueAsInt32(out int? rowStatus) ? rowStatus : null;

                case "UnitClass":
                    return (SnmpMIB.XcmHrDevDetailUnitClass?) pdu.GetValueAsInt32();

                case "Unit":
                    return pdu.TryGetValueAsInt32(out int? unit) ? unit : null;

                case "ValueInteger":
                    return pdu.TryGetValueAsInt32(out int? value) ? value : null;

                case "ValueOid":
                    {
                        // Gives null when the value is not an OID.
                        return pdu.TryGetValueAsOid(out Oid? valueOid) ? valueOid : null;
                    }

                case "ValueString":
                    // The text value is decoded with the default encoding, which the checks above
                    // require, and trimmed with the general trim set.
                    return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

                default:
                    return null;
            }
        }

        public override string ToString()
        {
            // Passes the whole row so the formatter can use UnitClass to read the Unit value.
            return XeroxHelpers.FormatXeroxHrDetail(this);
        }

    }

}
