/*
 * Builds a Toshiba device's general information record from SNMP data, one PDU at a time. Each
 * property carries an OidIndex number (1 to 14, then 28) that ties it to a column.
 * GetPropertyFromPdu turns one PDU into the typed value for the property named by the caller. Text
 * columns are decoded with the encoding table's default encoding, and the module-presence and
 * region columns are read as integers and cast to their enums.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Networking.Snmp;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba
{
    public sealed class ToshibaGeneralInfos
    {
        [OidIndex(1, false)]
        public int Index { get; set; }

        [OidIndex(2, false)]
        public string Name { get; set; }

        [OidIndex(3, false)]
        public string Model { get; set; }

        [OidIndex(4, false)]
        public string Location { get; set; }

        [OidIndex(5, false)]
        public string Version { get; set; }

        [OidIndex(6, false)]
        public string DsiVersion { get; set; }

        [OidIndex(7, false)]
        public string ManufacturersName { get; set; }

        [OidIndex(8, false)]
        public string MCpuVersion { get; set; }

        [OidIndex(9, false, Ignore = true)]
        public ToshibaFinisherModulePresence? ToshibaFinisherPresent { get; set; }

        [OidIndex(10, false)]
        public ToshibaModulePresence? DuplexerPresent { get; set; }

        [OidIndex(11, false)]
        public ToshibaModulePresence? FaxEnabled { get; set; }

        [OidIndex(12, false)]
        public ToshibaModulePresence? ScanEnabled { get; set; }

        [OidIndex(13, false, Ignore = true)]
        public ToshibaRegionCode? ToshibaRegionCode { get; set; }

        [OidIndex(14, false)]
        public string ScannerRomVersion { get; set; }

        [OidIndex(28, false)]
        public string SerialNumber { get; set; }

        public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            // Both checks run before the switch, so a missing table or default encoding fails even
            // for Index, which never uses the encoding.
            Contract.NotNull(encodings, nameof(encodings));
            var encoding = encodings.Default;
            Contract.NotNull(encoding, nameof(encoding));

            switch (property)
            {
                case "Index":
                    // When the OID ends in a 0 instance suffix, the index is the component before
                    // it; for example, an OID ending in .5.0 and one ending in .5 both yield 5.
                    return pdu.Oid.Last == 0 ? pdu.Oid.NextToLast : pdu.Oid.Last;

                case "Name":
                case "Model":
                case "Location":
                case "Version":
                case "DsiVersion":
                case "ManufacturersName":
                case "MCpuVersion":
                case "ScannerRomVersion":
                    // These plain text columns share the general trim set, while SerialNumber
                    // below is trimmed with its own set.
                    return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

                case "ToshibaFinisherPresent":
                case "DuplexerPresent":
                case "FaxEnabled":
                case "ScanEnabled":
                    // Casting an int to an enum does not check that the value is a defined member,
                    // so unknown codes come through as raw numbers. A value that can't be read as
                    // an integer gives null instead.
                    if (pdu.TryGetValueAsInt32(out int? presence))
                        return (ToshibaModulePresence?) presence;
                    return null;

                case "ToshibaRegionCode":
                    if (pdu.TryGetValueAsInt32(out int? oid))
                        return (ToshibaRegionCode?) oid;
                    return null;

                case "SerialNumber":
                    return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);

                // Property names not in this switch yield null.
                default:
                    return null;
            }
        }
    }
}
