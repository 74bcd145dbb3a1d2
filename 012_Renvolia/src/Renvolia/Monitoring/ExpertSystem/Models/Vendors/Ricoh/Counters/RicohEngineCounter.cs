namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Counters
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	/// <summary>Represents the Engine prints counters from a Ricoh printer</summary>
	public class RicohEngineCounter
	{

		#region Primary OIDs...

		[OidIndex(1)]
		public int? Total { get; set; }

		[OidIndex(2)]
		public int? Printer { get; set; }

		[OidIndex(3)]
		public int? Fax { get; set; }

		[OidIndex(4)]
		public int? Copier { get; set; }

		#endregion

		/// <summary>Convert an SNMP datagram into a value bound to a known property of the entity</summary>
		/// <param name="pdu">Datagram contains the value</param>
		/// <param name="property">Name of the property of the entity that should be populated</param>
		/// <param name="encodings">Encoding used (if required)</param>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The encoding checks run before the switch. A null table or a missing default
			// encoding throws even though every property here is an integer.
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			// An unrecognised property name falls through to null instead of throwing.
			switch (property)
			{
				case nameof(Total):
				{
					// A value that cannot be read as Int32 returns null, leaving the nullable
					// property unset.
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Printer):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Fax):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Copier):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
			}
			return null;
		}

	}
}
