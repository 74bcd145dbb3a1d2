/*
 * Model, the one primary field, is read by GetPropertyFromPdu, which decodes an SNMP block's value
 * as text with the encoding table's default encoding.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.BarCode
{

	public sealed class ToshibaBarcodeDeviceInfos
	{

		[OidIndex(1, ignore: false, Primary = true)]
		public string? Model { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case nameof(Model):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);
			}
			// Any property name other than Model yields null.
			return null;
		}

	}

}
