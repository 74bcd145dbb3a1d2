/*
 * Models one row of a scan count table: an index, a count type used as the primary column, a paper
 * size, and side and sheet counts, each filled from one SNMP value block by GetPropertyFromPdu.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    public sealed class ScanCount
    {
        [OidIndex(1, false)] // .1; INTEGER
        public int Index { get; set; }

        /// <summary>
        /// Type is built through a constructor rather than a cast, so its decoding differs from the
        /// cast-based Size column.
        /// </summary>
        [OidIndex(2, false, Primary = true)] // .2; lexmarkCountType
        public LexmarkScanCountType? Type { get; set; }
        [OidIndex(3, false)] // .3; lexmarkPaperSizeTC
        public LexmarkPaperSizeTC? Size { get; set; }

        [OidIndex(4, false)] // .4; lexmarkCountSides
        public int? Sides { get; set; }

        [OidIndex(5, false)] // .5; lexmarkCountSheets
        public int? Sheets { get; set; }

        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {
            Contract.NotNull(encodings, nameof(encodings));
            Contract.NotNull(encodings.Default, "encoding");


            switch(property)
            {
                case "Index":
				
                    {
                        // The Index fallback takes the OID's last component, e.g. 4 for an OID
                        // ending in .4.
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return val.Value;
						
                        // default to the instance ID (last number in the OID)
                        return pdu.Oid.Last;
                    }
                case "Type":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        // A present integer is wrapped with new LexmarkScanCountType(val.Value); a
                        // failed read returns plain null instead of the default of a nullable
                        // type.
                        if (val != null)
                            return new LexmarkScanCountType(val.Value);
						
                        return null;
                    }
                case "Size":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return (LexmarkPaperSizeTC)val;
						
                        return default(LexmarkPaperSizeTC?);
                    }
                case "Sides":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "Sheets":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                // Names outside these five cases return null, so a caller asking for a property
                // this class does not declare gets no error from this method.
                default: return null;
            }
        }
    }
}
