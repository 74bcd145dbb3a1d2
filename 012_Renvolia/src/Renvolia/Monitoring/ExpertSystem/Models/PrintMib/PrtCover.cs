/*
 * Maps a printer cover table row from SNMP values: an index, a description decoded with the
 * default encoding, and a status checked against the PrtCoverStatusTC members.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using System;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	public class PrtCover
	{

		/// <summary>Index dans la table</summary>
		[OidIndex(1 /* prtCoverEntry - prtCoverIndex */)]
		public int Index { get; set; }

		/// <summary>Description du capot</summary>
		[OidIndex(2 /* prtCoverEntry - prtCoverDescription */)]
		public string Description { get; set; }

		/// <summary>Etat du capot</summary>
		[OidIndex(3 /* prtCoverEntry - prtCoverStatus */)]
		public PrtCoverStatusTC? Status { get; set; }

		/// <summary>
		/// encodings has a null default, but Contract.NotNull rejects null, so callers must still
		/// pass a table whose Default entry is set.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings = null)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				}

				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				}

				case nameof(Status):
				{
					// An unreadable or null value yields null, and so does a number that is not a
					// defined PrtCoverStatusTC member, so Status never holds an unnamed value.
					if (!pdu.TryGetValueAsInt32(out var val)) return default;
					if (val == null) return default;
					return !Enum.IsDefined(typeof(PrtCoverStatusTC), val)
						? default(PrtCoverStatusTC?)
						: (PrtCoverStatusTC?)val;
				}
			}

			return default;
		}
	}

}
