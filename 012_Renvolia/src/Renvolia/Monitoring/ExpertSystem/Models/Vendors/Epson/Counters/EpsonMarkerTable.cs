/*
 * Maps one SNMP row of an Epson marker counter table onto typed properties, each tagged with its
 * OidIndex column number. GetPropertyFromPdu turns a single PDU into the value for one named
 * property. The switch compares against nameof strings, so a property that is added or renamed
 * without a matching case comes back as null.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Counters {
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom;
	using Renvolia.Networking.Snmp;

	public sealed class EpsonMarkerTable {

		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false, Primary = true)]
		public EpsonCounterUnitTC? CounterUnit { get; set; }

		[OidIndex(3, false)]
		public int? TotalPrinted { get; set; }

		[OidIndex(4, false)]
		public int? TotalColorPrinted { get; set; }

		[OidIndex(5, false)]
		public int? TotalPlane { get; set; }

		[OidIndex(6, false)]
		public int? TotalProcessColorPrintedForMono { get; set; }

		[OidIndex(7, false)]
		public int? TotalSpotColorPrintedForMono { get; set; }

		#region Conversion...

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings) {
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property) {
				case nameof(Index): {
					var value = pdu.GetValueAsInt32();
					// A PDU whose value does not read as Int32 falls back to the last component of
					// its OID.
					return value ?? pdu.Oid.Last;
				}

				case nameof(CounterUnit): {
					var value = pdu.GetValueAsInt32();
					// Any integer is cast, including one that matches no declared
					// EpsonCounterUnitTC member; a missing value stays null.
					return value == null ? default(EpsonCounterUnitTC?) : (EpsonCounterUnitTC) value.Value;
				}

				case nameof(TotalPrinted): {
					return pdu.GetEpsonCounterValue();
				}

				case nameof(TotalColorPrinted): {
					return pdu.GetEpsonCounterValue();
				}

				case nameof(TotalPlane): {
					return pdu.GetEpsonCounterValue();
				}

				case nameof(TotalProcessColorPrintedForMono): {
					return pdu.GetEpsonCounterValue();
				}

				case nameof(TotalSpotColorPrintedForMono): {
					return pdu.GetEpsonCounterValue();
				}

			}

			return null;
		}

		#endregion

	}

}
