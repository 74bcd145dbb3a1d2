/*
 * Maps SNMP values onto the HpSystemId properties one at a time. A caller passes
 * GetPropertyFromPdu a single PDU and the name of the property it is filling, and gets back a
 * boxed value or null. Every text property is decoded with the encoding table's Default entry and
 * then trimmed, while the single integer property goes through a tolerant integer read. The case
 * labels in the switch must match the property names exactly, because any name that matches no
 * label falls through to null.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.HpSystemId {
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	/// <summary>
	/// Holds identification fields for one device. Properties marked Ignore = true still have
	/// decoding cases below, so the switch has a case for each of the fifteen properties declared
	/// here.
	/// </summary>
	public sealed class HpSystemId
	{

		[OidIndex(1, false)]
		public string ModelNumber { get; set; }

		[OidIndex(2, false)]
		public string ModelName { get; set; }

		[OidIndex(3, false)]
		public string SerialNumber { get; set; }

		[OidIndex(5, false)]
		public string FirmwareRomDatecode { get; set; }

		[OidIndex(6, false)]
		public string FirmwareRomRevision { get; set; }

		[OidIndex(8, false, Ignore = true)]
		public string FaxLocalPhoneNumber { get; set; }

		[OidIndex(9, false, Ignore = true)]
		public string FaxStationName { get; set; }

		[OidIndex(10, false)]
		public string DeviceName { get; set; }

		[OidIndex(11, false)]
		public string DeviceLocation { get; set; }

		[OidIndex(12, false)]
		public string AssetNumber { get; set; }

		[OidIndex(13, false, Ignore = true)]
		public string SystemContact { get; set; }

		[OidIndex(16, false, Ignore = true)]
		public string ModelDerivative { get; set; }

		[OidIndex(18, false, Ignore = true)]
		public Nullable<int> FaxLineInterfaceUnitId { get; set; }

		[OidIndex(20, false, Ignore = true)]
		public string FormatterSerialNumber { get; set; }

		[OidIndex(22, false, Ignore = true)]
		public string CompanyName { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both contract checks run before the switch, so a null table, or one whose Default is
			// null, throws even for FaxLineInterfaceUnitId, which never uses the encoding.
			Contract.NotNull(encodings, nameof(encodings));

			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case "ModelNumber":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "ModelName":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "SerialNumber":
				{
					// Serial numbers are trimmed with TrimSerialChars instead of TrimChars.
					// FormatterSerialNumber below uses the same rule, so both serials are trimmed
					// alike.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case "FirmwareRomDatecode":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "FirmwareRomRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "FaxLocalPhoneNumber":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "FaxStationName":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "DeviceName":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "DeviceLocation":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "AssetNumber":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "SystemContact":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "ModelDerivative":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "FaxLineInterfaceUnitId":
				{
					// A value that cannot be read as a 32-bit integer yields a null int?, which
					// boxes to plain null, leaving the property unset rather than zero.
					if (pdu.TryGetValueAsInt32(out int value))
					{
						return value;
					}
					return default(int?);
				}
				case "FormatterSerialNumber":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case "CompanyName":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				default:
				{
					// An unknown property name returns null instead of throwing.
					return null;
				}
			}
		}
	}
}
