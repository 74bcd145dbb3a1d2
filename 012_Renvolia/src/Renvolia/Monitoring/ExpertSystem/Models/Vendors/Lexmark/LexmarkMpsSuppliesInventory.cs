namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Tools.Networking.SNMP.SnmpMIB;

	/// <summary>
	/// One row of the supplies inventory. OidIndex binds each property to a column number.
	/// </summary>
	public sealed class LexmarkMpsSuppliesInventory
	{
		#region Primary OIDs...

		[OidIndex(1)]
		public int Index { get; set; }

		/// <summary>
		/// Type, an enum column, is the one flagged Primary in this row type.
		/// </summary>
		[OidIndex(2, Primary = true)]
		public LexmarkSupplyTypeTC? Type { get; set; }

		[OidIndex(3)]
		public string ColorantValue { get; set; }

		[OidIndex(4)]
		public string Description { get; set; }

		#endregion

		/// <summary>Convert an SNMP datagram into a value bound to a known property of the entity</summary>
		/// <param name="pdu">Datagram contains the value</param>
		/// <param name="property">Name of the property of the entity that should be populated</param>
		/// <param name="encodings">Encoding used (if required)</param>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));
			switch (property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// With no integer value, the last OID arc becomes the row index.
					return value ?? pdu.Oid.Last;
				}
				case nameof(Type):
				{
					var value = pdu.GetValueAsInt32();
					// The cast does no range check, so an unlisted supply code is kept as an
					// undefined enum value.
					return value.HasValue ? (LexmarkSupplyTypeTC?) value.Value : null;
				}
				case nameof(ColorantValue):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
			}
			return null;
		}

	}
}
