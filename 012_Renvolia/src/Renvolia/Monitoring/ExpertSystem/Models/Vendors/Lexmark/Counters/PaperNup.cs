/*
 * Models one row of an n-up table with an index, a Number used as the primary column, and two side
 * counts; GetPropertyFromPdu turns each SNMP value block into the value for one of these
 * properties.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    public sealed class PaperNup
    {
        [OidIndex(1, false)] // .1; INTEGER
        public int Index { get; set; }

        [OidIndex(2, false, Primary = true)] // .2; lexmarkNupNumber
        public LexmarkNupNumber? Number { get; set; }

        [OidIndex(3, false)] // .3; lexmarkNupSides
        public int? Sides { get; set; }

        [OidIndex(4, false)] // .4; lexmarkNupLogicalSides
        public int? LogicalSides { get; set; }

        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {
            Contract.NotNull(encodings, nameof(encodings));
            Contract.NotNull(encodings.Default, "encoding");

            switch(property)
            {
                case "Index":
				
                    {
                        // A missing integer value falls back to the last OID component, e.g. 7 for
                        // an OID ending in .7, so the non-nullable Index still gets a row number.
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return val.Value;
						
                        // default to the instance ID (last number in the OID)
                        return pdu.Oid.Last;
                    }
                case "Number":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        // Only Number is converted to another type; Sides and LogicalSides stay
                        // plain nullable ints even though their trailing comments name MIB types.
                        if (val != null)
                            return (LexmarkNupNumber)val;
						
                        return default(LexmarkNupNumber?);
                    }
                case "Sides":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "LogicalSides":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                // Unknown names, including properties of the other counter classes, decode to
                // null.
                default: return null;
            }
        }
    }
}
