/*
 * Decodes one row of a Ricoh engine counter table from SNMP PDUs. GetPropertyFromPdu converts each
 * column by property name into nullable ints, an enum, trimmed text, or a
 * RicohEgineCounterIncrement bitmask. ToString renders the row's Type, Name and Value as a single
 * line.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Counters
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	public class RicohEngineCounterTable
	{

		#region Primary OIDs...

		[OidIndex(1)]
		public int Index { get; set; }

		[OidIndex(2)]
		public int? Type { get; set; }

		/// <summary>
		/// Holds the counter's behaviour flags; each bit is read through its own property on the
		/// struct.
		/// </summary>
		[OidIndex(3)]
		public RicohEgineCounterIncrement? Increment { get; set; }

		[OidIndex(4)]
		public RicohEngineCounterUnit? Unit { get; set; }

		[OidIndex(5)]
		public string Name { get; set; }

		[OidIndex(6)]
		public string Description { get; set; }

		[OidIndex(7)]
		public int? RangeMax { get; set; }

		[OidIndex(8)]
		public int? RangeMin { get; set; }

		[OidIndex(9)]
		public int? Value { get; set; }

		#endregion

		/// <summary>Convert an SNMP datagram into a value bound to a known property of the entity</summary>
		/// <param name="pdu">Datagram contains the value</param>
		/// <param name="property">Name of the property of the entity that should be populated</param>
		/// <param name="encodings">Encoding used (if required)</param>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			// A missing default encoding fails here for every column, numeric or not.
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// If the PDU has no integer value, the last OID component is used as the row
					// index instead.
					return value ?? pdu.Oid.Last;
				}
				case nameof(Type):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Increment):
				{
					var value = pdu.GetValueAsInt32();
					// Unlike the other columns, this case never returns null: a missing value
					// becomes 0, a mask with no flags set. For example, 20 (binary 10100) sets
					// bits 2 and 4, so Increment and DoubleCountA3 read true.
					return new RicohEgineCounterIncrement((value ?? 0));
				}
				case nameof(Unit):
				{
					var value = pdu.GetValueAsInt32();
					// The integer is cast without a range check; only a missing value gives null.
					return value.HasValue ? (RicohEngineCounterUnit?) value.Value : null;
				}
				case nameof(Name):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(RangeMax):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(RangeMin):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Value):
				{
					// A PDU that is not an integer leaves Value null, and ToString then prints
					// only padding for it.
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
			}
			return null;
		}

		public override string ToString()
		{
			// Value is right-aligned in 7 characters with group separators; for example, 1234567
			// prints as 1,234,567 under an English culture, and a null value becomes 7 spaces.
			return $"[{this.Type}] Name = {this.Name}; Value = {this.Value,7:N0}";
		}
	}
}
