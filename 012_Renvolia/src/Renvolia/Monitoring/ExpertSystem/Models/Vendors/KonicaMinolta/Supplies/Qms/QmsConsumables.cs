/*
 * Reads one consumable column at a time from SNMP responses into eight small row types, each
 * pairing one value with the row's Index. Each static GetPropertyFromPdu takes a PDU and a
 * property name and returns the value for that name or null; it sets no property itself. Integer
 * columns go through TryGetValueAsInt32, and text columns go through GetStringValue trimmed with
 * RulesHelpers.TrimChars. Index always comes from the last OID sub-identifier, which gives all
 * eight tables the same key for one consumable.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Supplies.Qms
{
	/// <summary>
	/// Maps a consumable row to a supply index; PrintMibSupplyIndex comes back null when the device
	/// sends a value that is not an integer.
	/// </summary>
	public sealed class QmsEngineConsumeIndexTable
	{
		[OidIndex(1, false, Primary = true)]
		public int? PrintMibSupplyIndex { get; set; }

		[OidIndex]
		public int Index { get; set; }

		/// <summary>
		/// The property name must match a nameof case exactly; any other name, including one that
		/// differs only in letter case, falls through to the null return.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both checks run before the switch, so a null table or a null default encoding throws
			// even when the requested column is an integer or Index.
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeIndexTable.PrintMibSupplyIndex):
					// A false result breaks out to the null return; a true result with an empty
					// value also gives null, because a boxed empty int? becomes a null object.
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
				case nameof(QmsEngineConsumeIndexTable.Index):
					// For a response whose OID ends in .4, Index is 4; the PDU's own value is not
					// looked at here.
					return pdu.Oid.Last;
			}

			return null;

		}
	}

	public sealed class QmsEngineConsumeLevelTable
	{
		[OidIndex(1, false, Primary = true)]
		public int? Level { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeLevelTable.Level):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
				case nameof(QmsEngineConsumeLevelTable.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeMaximumLevelTable
	{
		[OidIndex(1, false, Primary = true)]
		public int? MaximumLevel { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeMaximumLevelTable.MaximumLevel):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
				case nameof(QmsEngineConsumeMaximumLevelTable.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeNameTable
	{
		[OidIndex(1, false, Primary = true)]
		public string? Name { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeNameTable.Name):
					// Text is decoded with the default encoding, and RulesHelpers.TrimChars is
					// stripped by GetStringValue; Note1, Note2 and Unit use the same call.
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);
				case nameof(QmsEngineConsumeNameTable.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeNote1Table
	{
		[OidIndex(1, false, Primary = true)]
		public string? Note1 { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeNote1Table.Note1):
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);
				case nameof(QmsEngineConsumeNote1Table.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeNote2Table
	{
		[OidIndex(1, false, Primary = true)]
		public string? Note2 { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeNote2Table.Note2):
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);
				case nameof(QmsEngineConsumeNote2Table.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeTypeTable
	{
		[OidIndex(1, false, Primary = true)]
		public QmsConsumableType? Type { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeTypeTable.Type):
					// The HasValue test keeps a null from reaching the cast. The cast does not
					// check that the number is a defined QmsConsumableType member, so an unknown
					// code such as 99 comes back as an unnamed enum value instead of null.
					if (pdu.TryGetValueAsInt32(out int? value) && value.HasValue)
						return (QmsConsumableType)value.Value;
					break;
				case nameof(QmsEngineConsumeTypeTable.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}


	public sealed class QmsEngineConsumeUnitTable
	{
		[OidIndex(1, false, Primary = true)]
		public string? Unit { get; set; }

		[OidIndex]
		public int Index { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(QmsEngineConsumeUnitTable.Unit):
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);
				case nameof(QmsEngineConsumeUnitTable.Index):
					return pdu.Oid.Last;
			}

			return null;

		}
	}
}
