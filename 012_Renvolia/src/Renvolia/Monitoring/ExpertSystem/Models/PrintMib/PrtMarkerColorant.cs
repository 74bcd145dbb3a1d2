/*
 * Models one colorant of a marker, filled property by property from SNMP data blocks by
 * GetPropertyFromPdu. Integers are taken as received, the role is converted from its integer code,
 * and Value is decoded as text with the default encoding, passing RulesHelpers.TrimChars. An
 * unknown property name yields null.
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
	/// <summary>Instance de colorant d'une unité de rendu (moteur d'impression)</summary>
	public sealed class PrtMarkerColorant
	{
		#region Schema...

		/// <summary>
		/// Without an integer value in the block, the last component of its OID is used.
		/// </summary>
		[OidIndex(1, ignore: false)]
		public int Index { get; set; }

		[OidIndex(2, ignore: false)]
		public int? MarkerIndex { get; set; }

		[OidIndex(3, ignore: false)]
		public PrtMarkerColorantRoleTC? Role { get; set; }

		[OidIndex(4, ignore: false, Primary = true)]
		public string? Value { get; set; }

		[OidIndex(5, ignore: false)]
		public int? Tonality { get; set; }

		/// <summary>Retourne la valeur d'un propriété, en fonction du nom ou de l'OID</summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The default encoding is required even when the requested property is not Value, the
			// only one that uses it.
			Contract.NotNull(encodings);
			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			return property switch
			{
				nameof(Index) => pdu.GetValueAsInt32() ?? pdu.Oid.Last,
				nameof(MarkerIndex) => pdu.TryGetValueAsInt32(out var index) ? index : null,
				nameof(Role) => pdu.GetValueAsInt32() is { } role ? (PrtMarkerColorantRoleTC) role : null,
				nameof(Value) => BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars),
				nameof(Tonality) => pdu.TryGetValueAsInt32(out var tonality) ? tonality : null,

				_ => null
			};
		}

		#endregion

	}

}
