/*
 * Describes one row of the counter-mode configuration table and turns raw SNMP values into typed
 * values for its properties. Each property carries an OidIndex column number from 1 to 9.
 * GetPropertyFromPdu receives a data block and the name of the property to fill. Enum columns are
 * read as 32-bit integers and cast, while the two URI columns are decoded by a shared string
 * helper that uses the table's default encoding. A value that cannot be read, or a name that
 * matches no case, yields null.
 */
using Renvolia.Networking.Snmp;
using Renvolia.Serialization;
using Renvolia.Tools.Networking.SNMP;
using Renvolia.Diagnostics.Contracts;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters
{
	/// <summary>
	/// Get system counter mode list.
	/// <para>.1.3.6.1.4.1.18334.1.1.1.6.1.1.1</para>
	/// </summary>
	public sealed class CounterConfig
	{
		/// <summary>
		/// This is column 1, and the other properties take columns 2 through 9 in declaration
		/// order. Each property name must match a case label in GetPropertyFromPdu exactly, or the
		/// lookup yields null.
		/// </summary>
		[OidIndex(1, false)]
		public SnmpMIB.kmSysCounterSupportedType? CounterSupportedType { get; set; }

		[OidIndex(2, false)]
		public SnmpMIB.kmSysDuplexCountMode? DuplexCountMode { get; set; }

		[OidIndex(3, false)]
		public SnmpMIB.kmSysLargeSizeCountMode? LargeSizeCountMode { get; set; }

		[OidIndex(4, false)]
		public SnmpMIB.kmSysLargeSizeMode? LargeSizeMode { get; set; }

		[OidIndex(5, false)]
		public SnmpMIB.kmSysColorCountSupportType? ColorCountSupportType { get; set; }

		[OidIndex(6, false)]
		public string DeviceCounterUri { get; set; }

		[OidIndex(7, false)]
		public string DeviceCounterSslUri { get; set; }

		[OidIndex(8, false)]
		public SnmpMIB.kmSysBannerCountMode? BannerCountMode { get; set; }

		[OidIndex(9, false)]
		public SnmpMIB.kmSysBannerDoubleCountMode? BannerDoubleCountMode { get; set; }

		/// <summary>
		/// Maps one column's raw value to the type of the property named by property. The match is
		/// case-sensitive, so "countersupportedtype" falls through to the final return null.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both checks run before the switch, so a null encodings or a null Default fails even
			// when an integer column is asked for.
			Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch(property)
			{
				#region CounterSupportedType
				case "CounterSupportedType":
					{
						int result;
						// The cast does not check that the integer is a defined member, so an
						// unlisted code such as 99 comes back as an enum value with no name.
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysCounterSupportedType)result;
						return null;
					}
				#endregion

				#region DuplexCountMode
				case "DuplexCountMode":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysDuplexCountMode)result;
						return null;
					}
				#endregion

				#region LargeSizeCountMode
				case "LargeSizeCountMode":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysLargeSizeCountMode)result;
						return null;
					}
				#endregion

				#region LargeSizeMode
				case "LargeSizeMode":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysLargeSizeMode)result;
						return null;
					}
				#endregion

				#region ColorCountSupportType
				case "ColorCountSupportType":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysColorCountSupportType)result;
						return null;
					}
				#endregion

				#region DeviceCounterUri
				case "DeviceCounterUri":
					{
						// Both URI columns are decoded the same way, with the default encoding and
						// the trim characters from the rules helpers.
						return Bravevo.BravevoHelpers.GetStringValue(pdu, encoding, Rules.RulesHelpers.TrimChars);
					}
				#endregion

				#region DeviceCounterSslUri
				case "DeviceCounterSslUri":
					{
						return Bravevo.BravevoHelpers.GetStringValue(pdu, encoding, Rules.RulesHelpers.TrimChars);
					}
				#endregion

				#region BannerCountMode
				case "BannerCountMode":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysBannerCountMode)result;
						return null;
					}
				#endregion

				#region BannerDoubleCountMode
				case "BannerDoubleCountMode":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysBannerDoubleCountMode)result;
						return null;
					}
				#endregion
			}
			// Reached only when property matches none of the nine case labels.
			return null;
		}
	}
}
