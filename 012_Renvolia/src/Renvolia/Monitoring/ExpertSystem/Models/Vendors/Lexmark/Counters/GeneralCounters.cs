/*
 * Holds one device's set of thirteen integer page counters, each bound by an OidIndex attribute to
 * a column number from 1 to 13, with Total marked as the primary one. GetPropertyFromPdu is the
 * decoding hook: given one SNMP value block and the name of the property it belongs to, it returns
 * the value to store, or null. Every counter is decoded the same way, as a 32-bit integer. A value
 * the block cannot yield as Int32 therefore leaves that counter null rather than zero.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters
{
    public sealed class GeneralCounters
    {
        /// <summary>
        /// Primary = true marks Total as the one primary column of this class; the other twelve
        /// leave it unset. Every property is nullable so that an unreadable value stays
        /// distinguishable from a real zero count.
        /// </summary>
        [OidIndex(1, false, Primary = true)] // .1; INTEGER
        public int? Total { get; set; }

        [OidIndex(2, false)] // .2; INTEGER
        public int? Mono { get; set; }

        [OidIndex(3, false)] // .3; INTEGER
        public int? Color { get; set; }

        [OidIndex(4, false)] // .4; INTEGER
        public int? Copy { get; set; }

        [OidIndex(5, false)] // .5; INTEGER
        public int? Fax { get; set; }

        [OidIndex(6, false)] // .6; INTEGER
        public int? Scan { get; set; }

        [OidIndex(7, false)] // .7; INTEGER
        public int? MonoCopy { get; set; }

        [OidIndex(8, false)] // .8; INTEGER
        public int? ColorCopy { get; set; }

        [OidIndex(9, false)] // .9; INTEGER
        public int? MonoFax { get; set; }

        [OidIndex(10, false)] // .10; INTEGER
        public int? ColorFax { get; set; }

        [OidIndex(11, false)] // .11; INTEGER
        public int? SimplexAdfScan { get; set; }

        [OidIndex(12, false)] // .12; INTEGER
        public int? DuplexAdfScan { get; set; }

        [OidIndex(13, false)] // .13; INTEGER
        public int? FlatbedScan { get; set; }

        /// <summary>
        /// Maps a property name to its decoded value. The name must match a property name exactly,
        /// since a string switch compares case-sensitively; any other name falls to the default
        /// branch and yields null.
        /// </summary>
        public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, Renvolia.Networking.Snmp.EncodingTable encodings)
        {
            // Both checks run before the switch, so they apply even to a property name that
            // matches no case.
            Contract.NotNull(encodings, nameof(encodings));
            Contract.NotNull(encodings.Default, "encoding");

            switch(property)
            {
                case "Total":
				
                    {
                        // TryGetValueAsInt32 reports success apart from the value, so a counter of
                        // 0 comes back as a boxed 0 while a failed read comes back as null.
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "Mono":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "Color":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "Copy":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "Fax":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "Scan":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "MonoCopy":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "ColorCopy":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "MonoFax":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "ColorFax":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "SimplexAdfScan":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "DuplexAdfScan":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                case "FlatbedScan":
				
                    {
                        if (pdu.TryGetValueAsInt32(out var val))
                            return val;

                        return null;
                    }
				
                // Reached for misspelled names and for names this class does not declare, such as
                // Index.
                default: return null;
            }
        }
    }
}
