/*
 * Models one row of a per-paper sheet table, keyed by paper size, with picked and safe sheet
 * counts read from SNMP columns 4 and 5. GetPropertyFromPdu decodes each column. TotalJam is
 * derived on read from the two counts and has no column of its own, so the decoder never sets it.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    public sealed class PaperSheets
    {
        [OidIndex(1, false /*ImplicitResolution*/)] // .1; INTEGER
        public int Index { get; set; }

        [OidIndex(2, false /*ImplicitResolution*/, Primary = true /*PrimaryIndex*/)] // .2; lexmarkPaperSizeTC
        public LexmarkPaperSizeTC? Size { get; set; }

        [OidIndex(3, false /*ImplicitResolution*/)] // .3; lexmarkPaperTypeTC
        public LexmarkPaperTypeTC? Type { get; set; }

        [OidIndex(4, false /*ImplicitResolution*/)] // .4; INTEGER
        public int? Picked { get; set; }

        [OidIndex(5, false /*ImplicitResolution*/)] // .5; INTEGER
        public int? Safe { get; set; }

        /// <summary>
        /// TotalJam is Picked minus Safe: Picked 1200 and Safe 1185 give 15. If either count is
        /// missing the result is 0 rather than null, and a Safe larger than Picked gives a negative
        /// number.
        /// </summary>
        public int? TotalJam { get => Picked.HasValue && Safe.HasValue ? Picked - Safe : 0; }

        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {
            Contract.NotNull(encodings, nameof(encodings));
            Contract.NotNull(encodings.Default, "encoding");

            switch(property)
            {
                case "Index":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        if (val != null)
                            return val.Value;
						
                        // default to the instance ID (last number in the OID)
                        return pdu.Oid.Last;
                    }
                case "Size":
				
                    {
                        var val = pdu.GetValueAsInt32();
                        // Neither the Size nor the Type conversion checks the range; a failed read
                        // returns a null of the nullable type.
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
                case "Picked":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
                case "Safe":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                default: return null;
            }
        }
    }
}
