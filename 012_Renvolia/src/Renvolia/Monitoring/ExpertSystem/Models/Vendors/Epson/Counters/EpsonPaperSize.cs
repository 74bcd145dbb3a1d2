/*
 * Maps one SNMP row of an Epson per-paper-size counter table onto typed properties, each tagged
 * with its OidIndex column number. GetPropertyFromPdu converts a single PDU for one named
 * property. Index and Unit are read as integers, and Name is decoded as text with the table's
 * default encoding. The counters go through GetEpsonCounterValue, while Selectable and
 * CountSupport use a plain Int32 attempt. Names are matched through nameof, so any name without a
 * case returns null.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Counters {
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Watchdoc.NetMon.Helpers;

	public sealed class EpsonPaperSize
	{

		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false, Primary = true)]
		public string Name { get; set; }

		[OidIndex(3, false)]
		public EpsonCounterUnitTC? Unit { get; set; }

		[OidIndex(4, false)]
		public int? Count { get; set; }

		[OidIndex(5, false)]
		public int? ProcessColorCount { get; set; }

		[OidIndex(6, false)]
		public int? SpotColorCount { get; set; }

		[OidIndex(7, false)]
		public int? SimplexCount { get; set; }

		[OidIndex(8, false)]
		public int? NullCount { get; set; }

		[OidIndex(9, false)]
		public int? ProcessColorSimplexCount { get; set; }
		
		[OidIndex(10, false)]
		public int? SpotColorSimplexCount { get; set; }

		[OidIndex(11, false)]
		public int? SpotColorDuplexCount { get; set; }

		[OidIndex(12, false)]
		public int? Selectable { get; set; }

		[OidIndex(15, false)]
		public int? CountSupport { get; set; }
		
		#region Conversion...

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings) {
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			// This check runs before the switch, so a missing default encoding fails even when a
			// numeric property is asked for.
			Contract.NotNull(encoding, nameof(encoding));

			switch(property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// When the value does not read as Int32, the last component of the PDU's OID
					// is used instead.
					return value ?? pdu.Oid.Last;
				}

				case nameof(Name):
				{
					// Name is the only property that uses the encoding; RulesHelpers.TrimChars is
					// passed along with it.
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);
				}

				case nameof(Unit):
				{
					var value = pdu.GetValueAsInt32();
					// Any integer is cast to EpsonCounterUnitTC, even one outside its declared
					// members; a missing value stays null.
					return value == null ? default(EpsonCounterUnitTC?) : (EpsonCounterUnitTC) value.Value;
				}

				case nameof(Count):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(ProcessColorCount):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(SpotColorCount):
				{
					return pdu.GetEpsonCounterValue();
				}				

				case nameof(SimplexCount):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(NullCount):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(ProcessColorSimplexCount):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(SpotColorSimplexCount):
				{
					return pdu.GetEpsonCounterValue();
				}

				case nameof(SpotColorDuplexCount):
				{
					return pdu.GetEpsonCounterValue();
				}		

				case nameof(Selectable):
				{
					int? i;
					// A failed conversion yields null here, with no OID fallback as for Index.
					return pdu.TryGetValueAsInt32(out i) ? i : default(int?);
				}

				case nameof(CountSupport):
				{
					int? i;
					return pdu.TryGetValueAsInt32(out i) ? i : default(int?);
				}
			}

			return null;
		}

		#endregion

	}

}
