/*
 * Models one row of a per-paper table split by colour. Size and type identify the row, and four
 * counters hold the mono and colour picked and safe counts. GetPropertyFromPdu decodes columns 1
 * to 7 from SNMP value blocks, while MonoJam and ColorJam are computed on read from those
 * counters. The debugger display uses ToString, which shows only the identifying columns.
 */
using System;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PaperSides
    {

        [OidIndex(1, false /*ImplicitResolution=false*/)] // .1; INTEGER
        public int Index { get; set; }

        [OidIndex(2, false /*ImplicitResolution=false*/, Primary = true /*PrimaryIndex=true*/)] // .2; lexmarkPaperSizeTC
        public LexmarkPaperSizeTC? Size { get; set; }

        [OidIndex(3, false /*ImplicitResolution=false*/)] // .3; lexmarkPaperTypeTC
        public LexmarkPaperTypeTC? Type { get; set; }

        [OidIndex(4, false /*ImplicitResolution=false*/)] // .4; INTEGER
        public int? MonoPicked { get; set; }

        [OidIndex(5, false /*ImplicitResolution=false*/)] // .5; INTEGER
        public int? ColorPicked { get; set; }

        [OidIndex(6, false /*ImplicitResolution=false*/)] // .6; INTEGER
        public int? MonoSafe { get; set; }

        [OidIndex(7, false /*ImplicitResolution=false*/)] // .7; INTEGER
        public int? ColorSafe { get; set; }

        /// <summary>
        /// MonoPicked minus MonoSafe, e.g. 500 and 496 give 4; a missing operand yields 0, not
        /// null, so a row with no counters reads as zero jams.
        /// </summary>
        public int? MonoJam { get => MonoPicked.HasValue && MonoSafe.HasValue ? MonoPicked - MonoSafe : 0; }

        /// <summary>
        /// Same rule on the colour pair, independent of the mono pair: ColorPicked 80 with
        /// ColorSafe null gives 0 even when MonoJam is nonzero.
        /// </summary>
        public int? ColorJam { get => ColorPicked.HasValue && ColorSafe.HasValue ? ColorPicked - ColorSafe : 0; }

        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {
            // These checks run before the switch, whatever the property name.
            Contract.NotNull(encodings, nameof(encodings));
            Contract.NotNull(encodings.Default, "encoding");

            switch(property)
            {
                case "Index":
				
                    {
                        // A null read falls back to the OID's last component, so an OID ending in
                        // .12 gives Index 12.
                        var val = pdu.GetValueAsInt32();
                        if(val != null)
                           return val.Value;
                        
                        // default to the instance ID (last number in the OID)
                        return pdu.Oid.Last;
                    }
                case "Size":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return (LexmarkPaperSizeTC)val;
						
                        return default(LexmarkPaperSizeTC?);
                    }
                case "Type":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return (LexmarkPaperTypeTC)val;
						
                        return default(LexmarkPaperTypeTC?);
                    }
                case "MonoPicked":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "ColorPicked":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "MonoSafe":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "ColorSafe":
				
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
            // Counters and jam values are left out; a row whose Size and Type were not read prints
            // as e.g. Idx =1, Size =, Type =.
            return $"Idx ={Index}, Size ={Size}, Type ={Type}";
        }
    }
}
