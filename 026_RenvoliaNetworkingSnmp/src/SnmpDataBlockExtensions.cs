namespace Renvolia.Networking.Snmp
{
	using System;

	/// <summary>
	/// The non-nullable forms of the Try... readers of <see cref="ISnmpDataBlock"/>. The interface holds the nullable forms
	/// alone, so that callers with <c>out var</c> get those; a null value (nullobj) fails here, as in CommonSnmpDataBlock.
	/// </summary>
	public static class SnmpDataBlockExtensions
	{

		public static bool TryGetValueAsInt32(this ISnmpDataBlock pdu, out Int32 value)
		{
			var ok = pdu.TryGetValueAsInt32(out Int32? val) && val.HasValue;
			value = ok ? val.Value : default(Int32);
			return ok;
		}

		public static bool TryGetValueAsDouble(this ISnmpDataBlock pdu, out double value)
		{
			var ok = pdu.TryGetValueAsDouble(out double? val) && val.HasValue;
			value = ok ? val.Value : default(double);
			return ok;
		}

		public static bool TryGetValueAsOid(this ISnmpDataBlock pdu, out Oid value)
		{
			var ok = pdu.TryGetValueAsOid(out Oid? val) && val.HasValue;
			value = ok ? val.Value : default(Oid);
			return ok;
		}

	}

}
