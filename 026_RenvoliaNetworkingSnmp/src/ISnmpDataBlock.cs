namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Text;

	/// <summary>One variable binding of an SNMP packet: an OID, the type of its value and the raw bytes of that value</summary>
	public interface ISnmpDataBlock
	{
		Oid Oid { get; }

		SnmpType Type { get; }

		bool IsNull { get; }

		bool IsNumerical { get; }

		Slice RawData { get; }

		int IntData { get; }

		UInt64 UInt64Data { get; }

		string StringData { get; }

		Oid OidData { get; }

		DateTime DateTimeData { get; }

		Int32? GetValueAsInt32();

		bool TryGetValueAsInt32(out Int32? value);

		Int64? GetValueAsInt64();

		TEnum? GetValueAsEnum<TEnum>() where TEnum : struct, Enum;

		bool TryGetValueAsDouble(out double? value);

		TimeSpan? GetValueAsTimeSpan();

		DateTime? GetValueAsDateTime();

		bool TryGetValueAsDateTime(out DateTime? value);

		Oid? GetValueAsOid();

		bool TryGetValueAsOid(out Oid? value);

		string GetValueAsString(ISnmpEncoding encoding);

		string GetValueAsString(Encoding? encoding = null);

		bool TryGetValueAsString(out string? value, ISnmpEncoding encoding);

		bool TryGetValueAsString(out string? value, Encoding? encoding = null);
	}

}
