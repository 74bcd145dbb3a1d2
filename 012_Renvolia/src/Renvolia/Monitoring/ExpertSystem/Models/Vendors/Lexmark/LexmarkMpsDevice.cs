/*
 * Maps the columns of a Lexmark MPS device SNMP table onto one row object. Each property carries
 * an OidIndex column number. GetPropertyFromPdu turns a single received PDU into the typed value
 * for the property whose name it is given, and returns null when the PDU holds no usable value or
 * the name is not one of the listed properties.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	using System;
	using Custom;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;


	public sealed class LexmarkMpsDevice
	{

		#region Primary OIDs...

		[OidIndex(1)]
		public int Index { get; set; }

		[OidIndex(2)]
		public int? Port { get; set; }

		[OidIndex(3)]
		public int? HrDeviceIndex { get; set; }

		[OidIndex(4)]
		public string Model { get; set; }

		[OidIndex(5)]
		public string SerialNumber { get; set; }

		[OidIndex(6)]
		public string MibVersion { get; set; }

		[OidIndex(7)]
		public DateTime? InstallDate { get; set; }

		[OidIndex(8)]
		public LexmarkMibSupportLevel? MibSupportLevel { get; set; }

		[OidIndex(9)]
		public string MachineType { get; set; }

		[OidIndex(10)]
		public string TopLevelIndicator { get; set; }

		#endregion

		/// <summary>Convert an SNMP datagram into a value bound to a known property of the entity</summary>
		/// <param name="pdu">Datagram contains the value</param>
		/// <param name="property">Name of the property of the entity that should be populated</param>
		/// <param name="encodings">Encoding used (if required)</param>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			// The default encoding is required before the switch runs, so a missing default
			// encoding fails even for numeric columns such as Index or Port.
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// When the PDU carries no integer, the row index comes from the last component
					// of its OID instead; for example, an OID ending in .3 gives 3.
					return value ?? pdu.Oid.Last;
				}
				case nameof(Port):
				{
					// A PDU that does not parse as Int32 breaks out to the final return null, so
					// Port stays null rather than becoming zero.
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(HrDeviceIndex):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Model):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(SerialNumber):
				{
					// Serial numbers are trimmed with their own TrimSerialChars set instead of
					// TrimChars.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case nameof(MibVersion):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(InstallDate):
				{
					if (pdu.TryGetValueAsDateTime(out var value)) return value;
					break;
				}
				case nameof(MibSupportLevel):
				{
					var value = pdu.GetValueAsInt32();
					// The raw integer is cast to the enum without a range check, so an undefined
					// code still yields a non-null value.
					return value.HasValue ? (LexmarkMibSupportLevel?) value.Value : null;
				}
				case nameof(MachineType):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(TopLevelIndicator):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
			}
			// Reached after a failed integer or date conversion and for any property name not
			// listed above.
			return null;
		}

	}
}
