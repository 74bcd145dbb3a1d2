/*
 * Models one row of a paper counter table: an index, a count type used as the primary column, a
 * unit and the count itself, each decoded from one SNMP value block by GetPropertyFromPdu. Unlike
 * the other counter classes in this folder, its decoder makes no checks on the encoding table.
 */
using System;
using System.Diagnostics;
using Renvolia.Networking.Snmp;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PaperGeneral
    {

        [OidIndex(1, false /*ImplicitResolution=false*/)] // .1; INTEGER
        public int Index { get; set; }

        [OidIndex(2, false /*ImplicitResolution=false*/, Primary = true /*PrimaryIndex=true*/)] // .2; lexmarkPaperGeneralCountType
        public LexmarkPaperGeneralCountType? Type { get; set; }

        [OidIndex(3, false /*ImplicitResolution=false*/)] // .3; lexmarkUnitsTC
        public LexmarkUnitsTC? Unit { get; set; }

        [OidIndex(4, false /*ImplicitResolution=false*/)] // .4; INTEGER
        public int? Value { get; set; }

        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {

            switch(property)
            {
                case "Index":
				
                    {
                        // GetValueAsInt32 yields a nullable int here; when it is null the row
                        // number is taken from the OID itself, so an OID ending in .3 gives Index
                        // 3.
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return val.Value;
						
                        // default to the instance ID (last number in the OID)
                        return pdu.Oid.Last;
                    }
                case "Type":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        // The integer is cast to LexmarkPaperGeneralCountType with no range check
                        // in this method; a null read returns a null of the nullable type, which
                        // boxes to null.
                        if (val != null)
                            return (LexmarkPaperGeneralCountType)val;
						
                        return default(LexmarkPaperGeneralCountType?);
                    }
                case "Unit":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return (LexmarkUnitsTC)val;
						
                        return default(LexmarkUnitsTC?);
                    }
                case "Value":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                default: return null;
            }
        }

        public override string ToString()
        {
            // A null Type, Unit or Value prints nothing after its equals sign, e.g. Idx=2, Type=,
            // Value=, Unit=.
            return $"Idx={this.Index}, Type={this.Type}, Value={this.Value}, Unit={this.Unit}";
        }

    }
}
