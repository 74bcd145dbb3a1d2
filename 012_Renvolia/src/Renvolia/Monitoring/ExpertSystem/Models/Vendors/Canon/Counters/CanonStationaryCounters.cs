/*
 * Maps one row of a counter table from SNMP values: an index, a unit code and an optional
 * description decoded as text with the default encoding, and an integer count. GetPropertyFromPdu
 * requires encodings.Default to be non-null before it converts any property.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using System;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Canon.Counters
{
	public sealed class CanonStationaryCounters
	{

		/// <summary>Index dans la table (begin '1')</summary>
		[OidIndex(1 /* prtMarkerCounterUnitEntry - index */)]
		public int Index { get; set; }

		/// <summary>Unité de comptage</summary>
		[OidIndex(2 /* prtMarkerCounterUnitEntry - prtMarkerCounterUnit */)]
		public string Code { get; set; }

		/// <summary>Description des autre (=13)</summary>
		[OidIndex(3 /* prtMarkerCounterUnitEntry - prtMarkerCounterUnitOtherDescription  */)]
		public string Description { get; set; }

		/// <summary>Valeur du compteur</summary>
		[OidIndex(4 /* prtMarkerCounterUnitEntry - prtMarkerCounterUnitCount */)]
		public int? Value { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					// When the value is not an integer, the last component of the instance OID is
					// used instead.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				}

				case nameof(Code):
				{
					// The unit code is kept as decoded text, not as a number.
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				}
				case nameof(Value):
				{
					// A count that cannot be read as an integer becomes null.
					return pdu.TryGetValueAsInt32(out var value) ? value : default(int?);
				}
			}

			return default;
		}

		public override string ToString()
		{
			// Value is right-aligned in seven characters with group separators taken from the
			// current culture. For example, 12345 prints as " 12,345" under en-US, and a null
			// Value prints as seven spaces.
			return $"Code = {this.Code}; Value = {this.Value,7:N0}";
		}

	}

}
