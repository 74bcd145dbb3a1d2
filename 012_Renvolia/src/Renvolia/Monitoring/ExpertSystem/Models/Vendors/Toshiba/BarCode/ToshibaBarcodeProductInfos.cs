/*
 * Holds Toshiba barcode product information, keyed by Number, and decodes SNMP values into it by
 * property name. Number carries Primary on its OidIndex attribute. Destination, Model and
 * Resolution carry Ignore, yet the decoder still handles them. Names not listed return null.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.BarCode
{
    public sealed class ToshibaBarcodeProductInfos
    {
        [OidIndex(1, false, Primary = true)]
        public string Number { get; set; }

        [OidIndex(2, false)]
        public string Version { get; set; }

        [OidIndex(3, false, Ignore = true)]
        public string Destination { get; set; }

        [OidIndex(4, false, Ignore = true)]
        public string Model { get; set; }

        [OidIndex(5, false, Ignore = true)]
        public string Resolution { get; set; }

        public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
        {
            Contract.NotNull(encodings);
            var encoding = encodings.Default;
            Contract.NotNull(encoding);

            // compile using "switch(string)"
            switch (property)
            {
                // Number is the only property trimmed with TrimSerialChars.
                case "Number":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimSerialChars);
                // These four labels fall through to the same TrimChars decoding. A new text
                // property can be added by listing its name here.
                case "Version":
                case "Destination":
                case "Model":
                case "Resolution":
                    return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);
            }

            return null;
        }
    }
}
