/*
 * Models one marker (print engine) read over SNMP, with an OidIndex position on each property.
 * GetPropertyFromPdu turns a single data block into the typed value of a named property, or null.
 * Counter values go through RejectNegative. The nested Comparer treats two readings as equal by
 * their counters, colorant counts, technology and status. ToString gives the debugger summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
	/// <summary>Instance d'unité de rendu (moteur d'impression)</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class PrtMarker
	{
		#region Schema...

		/// <summary>
		/// When the block carries no integer value, GetPropertyFromPdu falls back to the last
		/// component of its OID, so a block whose OID ends in .3 yields Index 3.
		/// </summary>
		[OidIndex(1, ignore: false)]
		public int Index { get; set; }

		[OidIndex(2, ignore: false)]
		public PrtMarkerMarkTechTC? MarkTech { get; set; }

		[OidIndex(3, ignore: false)]
		public PrtMarkerCounterUnitTC? CounterUnit { get; set; }

		[OidIndex(4, ignore: false, Primary = true)]
		public int? LifeCount { get; set; }

		[OidIndex(5, ignore: false)]
		public int? PowerOnCount { get; set; }

		[OidIndex(6, ignore: false)]
		public int? ProcessColorants { get; set; }

		[OidIndex(7, ignore: false)]
		public int? SpotColorants { get; set; }

		/// <summary>
		/// AddressabilityUnit through EastMargin also set Ignore = true; GetPropertyFromPdu still
		/// decodes them and keeps their integers as received, negatives included.
		/// </summary>
		[OidIndex(8, ignore: false, Ignore = true)]
		public PrtMarkerAddressabilityUnitTC? AddressabilityUnit { get; set; }

		[OidIndex(9, ignore: false, Ignore = true)]
		public int? AddressabilityFeedDir { get; set; }

		[OidIndex(10, ignore: false, Ignore = true)]
		public int? AddressabilityXFeedDir { get; set; }

		[OidIndex(11, ignore: false, Ignore = true)]
		public int? NorthMargin { get; set; }

		[OidIndex(12, ignore: false, Ignore = true)]
		public int? SouthMargin { get; set; }

		[OidIndex(13, ignore: false, Ignore = true)]
		public int? WestMargin { get; set; }

		[OidIndex(14, ignore: false, Ignore = true)]
		public int? EastMargin { get; set; }

		[OidIndex(15, ignore: false)]
		public PrtSubUnitStatusTC? Status { get; set; }

		/// <summary>Retourne la valeur d'un propriété, en fonction du nom ou de l'OID</summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its Default encoding must be non-null before any property is
			// decoded, whatever the property name.
			Contract.NotNull(encodings);
			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			// Dispatches on the name produced by nameof, so renaming a property changes the key
			// callers must pass; any other name yields null. Codes are converted straight from the
			// integer with no range check here, and a missing integer yields null.
			return property switch
			{
				nameof(Index) => pdu.GetValueAsInt32() ?? pdu.Oid.Last,
				nameof(MarkTech) => pdu.GetValueAsInt32() is { } markTech ? (PrtMarkerMarkTechTC) markTech : null,
				nameof(CounterUnit) => pdu.GetValueAsInt32() is { } counterUnit ? (PrtMarkerCounterUnitTC) counterUnit : null,
				nameof(LifeCount) => pdu.TryGetValueAsInt32(out var value) ? RejectNegative(value) : null,
				nameof(PowerOnCount) => pdu.TryGetValueAsInt32(out var value) ? RejectNegative(value) : null,
				nameof(ProcessColorants) => pdu.TryGetValueAsInt32(out var value) ? RejectNegative(value) : null,
				nameof(SpotColorants) => pdu.TryGetValueAsInt32(out var value) ? RejectNegative(value) : null,
				nameof(AddressabilityUnit) => pdu.GetValueAsInt32() is { } markTech ? (PrtMarkerAddressabilityUnitTC) markTech : null,
				nameof(AddressabilityFeedDir) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(AddressabilityXFeedDir) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(NorthMargin) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(SouthMargin) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(WestMargin) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(EastMargin) => pdu.TryGetValueAsInt32(out var value) ? value : null,
				nameof(Status) => pdu.GetValueAsInt32() is { } status ? (PrtSubUnitStatusTC) status : null,

				_ => null
			};
		}

		/// <summary>Rejette les compteurs négatifs (arrêt dans le debugger s'il est attaché)</summary>
		private static int? RejectNegative(int? value)
		{
			// Null passes through because the comparison is false for null; for example -1 becomes
			// null while 0 and 42 are returned as is.
			if (value < 0)
			{
				// Pauses only when a debugger is attached; otherwise the negative value is just
				// dropped.
				if (Debugger.IsAttached) Debugger.Break();
				return null;
			}
			return value;
		}

		#endregion

		/// <summary>Equality comparer that considers the counters, colorants, technology and status</summary>
		public sealed class Comparer : IEqualityComparer<PrtMarker>
		{
			private Comparer()
			{
			}

			public bool Equals(PrtMarker? x, PrtMarker? y)
			{
				// Two null markers are equal; a null and a non-null one are not.
				if (x == null) return y == null;
				if (y == null) return false;
				// Index, addressability and margins are not compared, so identical readings from
				// different rows count as equal.
				return x.MarkTech == y.MarkTech
				    && x.CounterUnit == y.CounterUnit
				    && x.LifeCount == y.LifeCount
				    && x.PowerOnCount == y.PowerOnCount
				    && x.ProcessColorants == y.ProcessColorants
				    && x.SpotColorants == y.SpotColorants
				    && x.Status?.Value == y.Status?.Value;
			}

			public int GetHashCode(PrtMarker obj)
			{
				// Hashes only fields that Equals also compares, so equal markers get equal hashes;
				// each null is replaced by a different constant, e.g. a null LifeCount hashes as 1
				// and a null PowerOnCount as 4.
				return HashCodes.Combine(obj.LifeCount ?? 1, (int?) obj.MarkTech ?? 2, (int?) obj.CounterUnit ?? 3, obj.PowerOnCount ?? 4);
			}

			public static readonly Comparer Default = new Comparer();
		}

		public override string ToString() => $"Index={Index}, Life={LifeCount}, Power={PowerOnCount}, Unit={CounterUnit}, Tech={MarkTech}, P.Colorants={ProcessColorants}, S.Colorants={SpotColorants}";

	}

}
