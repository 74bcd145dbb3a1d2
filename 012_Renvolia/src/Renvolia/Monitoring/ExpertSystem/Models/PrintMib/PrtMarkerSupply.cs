/*
 * Models one supply (consumable) of a marker, filled property by property from SNMP data blocks
 * through GetPropertyFromPdu. That method converts each block to the type of the named property
 * and returns null for an absent value or an unknown name. MarkerIndex and ColorantIndex hold
 * plain integers read from the device. Description is decoded as text with the default encoding,
 * and class, type and unit are converted from their integer codes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	/// <summary>Instance de consommable d'une unité de rendu (moteur d'impression)</summary>
	public sealed class PrtMarkerSupply
	{
		#region Schema...

		/// <summary>
		/// Without an integer value, the last component of the block's OID is used, e.g. an OID
		/// ending in .7 gives Index 7.
		/// </summary>
		[OidIndex(1, ignore: false)]
		public int Index { get; set; }

		[OidIndex(2, ignore: false)]
		public int? MarkerIndex { get; set; }

		[OidIndex(3, ignore: false)]
		public int? ColorantIndex { get; set; }

		[OidIndex(4, ignore: false)]
		public PrtMarkerSuppliesClassTC? SupplyClass { get; set; }

		[OidIndex(5, ignore: false)]
		public PrtMarkerSuppliesTypeTC? SupplyType { get; set; }

		[OidIndex(6, ignore: false)]
		public string? Description { get; set; }

		[OidIndex(7, ignore: false)]
		public PrtMarkerSuppliesSupplyUnitTC? Unit { get; set; }

		/// <summary>
		/// Unlike the counters in PrtMarker, capacity and level get no negative filter, so a
		/// negative reading is stored as received.
		/// </summary>
		[OidIndex(8, ignore: false)]
		public int? MaxCapacity { get; set; }

		[OidIndex(9, ignore: false, Primary = true)]
		public int? Level { get; set; }

		/// <summary>Retourne la valeur d'un propriété, en fonction du nom ou de l'OID</summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The table and its default encoding must both be non-null even when the requested
			// property is numeric.
			Contract.NotNull(encodings);
			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			return property switch
			{
				nameof(Index) => pdu.GetValueAsInt32() ?? pdu.Oid.Last,
				nameof(MarkerIndex) => pdu.TryGetValueAsInt32(out var index) ? index : null,
				nameof(ColorantIndex) => pdu.TryGetValueAsInt32(out var index) ? index : null,
				nameof(SupplyClass) => pdu.GetValueAsInt32() is { } supplyClass ? (PrtMarkerSuppliesClassTC) supplyClass : null,
				nameof(SupplyType) => pdu.GetValueAsInt32() is { } supplyType ? (PrtMarkerSuppliesTypeTC) supplyType : null,
				nameof(Description) => BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars),
				nameof(Unit) => pdu.GetValueAsInt32() is { } unit ? (PrtMarkerSuppliesSupplyUnitTC) unit : null,
				nameof(MaxCapacity) => pdu.TryGetValueAsInt32(out var val) ? val : null,
				nameof(Level) => pdu.TryGetValueAsInt32(out var val) ? val : null,

				_ => null
			};
		}

		#endregion

	}

}
