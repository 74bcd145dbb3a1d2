/*
 * Decodes one row of scan-function counters, one property per call to GetPropertyFromPdu. Index
 * and Type come from the PDU value, and Index falls back to the last OID arc when the value is not
 * an integer. Every counter is read as a 32-bit integer, and both negative readings and unreadable
 * values become null, so consumers see either a non-negative count or nothing. Properties whose
 * OidIndex has true as the second argument are decoded exactly like the others.
 */
using System;
using Renvolia.Tools.Networking.SNMP;

// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters {

	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;
	using Renvolia.Tools.Networking.SNMP.SnmpMIB;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// OidIndex numbers 3 and 4 are not mapped; the declared numbers run 1, 2, then 5 through 24.
	/// </summary>
	public sealed class ScanCounter
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false)]
		public kmSysScanFunctionType Type { get; set; }

		[OidIndex(5, false)]
		public Nullable<int> ReadTotalCount { get; set; }

		[OidIndex(6, false)]
		public Nullable<int> ReadLargeSizeCount { get; set; }

		[OidIndex(7, false)]
		public Nullable<int> PrintTotalCount { get; set; }

		[OidIndex(8, false)]
		public Nullable<int> PrintLargeSizeCount { get; set; }

		[OidIndex(9, false)]
		public Nullable<int> SendCount { get; set; }

		[OidIndex(10, false)]
		public Nullable<int> ReceiveCount { get; set; }

		[OidIndex(11, false)]
		public Nullable<int> PrintTotalColorCount { get; set; }

		[OidIndex(12, false)]
		public Nullable<int> PrintTotalBlackCount { get; set; }

		[OidIndex(13, false)]
		public Nullable<int> PrintLargeSizeColorCount { get; set; }

		[OidIndex(14, false)]
		public Nullable<int> PrintLargeSizeBlackCount { get; set; }

		[OidIndex(15, true)]
		public Nullable<int> DocxCount { get; set; }

		[OidIndex(16, true)]
		public Nullable<int> DocxCountWithOcr { get; set; }

		[OidIndex(17, true)]
		public Nullable<int> XlsxCount { get; set; }

		[OidIndex(18, true)]
		public Nullable<int> XlsxCountWithOcr { get; set; }

		[OidIndex(19, true)]
		public Nullable<int> PptxCount { get; set; }

		[OidIndex(20, true)]
		public Nullable<int> PptxCountWithOcr { get; set; }

		[OidIndex(21, false)]
		public Nullable<int> NetFaxSendBlackCount { get; set; }

		[OidIndex(22, false)]
		public Nullable<int> NetFaxSendColorCount { get; set; }

		[OidIndex(23, false)]
		public Nullable<int> BlackSendCount { get; set; }

		[OidIndex(24, false)]
		public Nullable<int> ColorSendCount { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both checks run before the switch, so a missing Default encoding throws even though
			// no case here decodes text.
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case "Index":
				{
					// The index is normally carried in the value. If that read fails, the last OID
					// arc is used, so the row still gets an index.
					if (pdu.TryGetValueAsInt32(out int index))
					{
						return index;
					}
					return (pdu.Oid).Last;
				}
				case "Type":
				{
					if (pdu.TryGetValueAsInt32(out int type))
					{
						// Any integer is cast, including ones with no named enum member. An
						// unreadable value returns a null enum.
						return (kmSysScanFunctionType)type;
					}
					return default(kmSysScanFunctionType?);
				}
				case "ReadTotalCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						// Negative readings map to null; for example, -1 becomes null while 0
						// stays 0. Each counter case below repeats this rule.
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "ReadLargeSizeCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintTotalCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintLargeSizeCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "SendCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "ReceiveCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintTotalColorCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintTotalBlackCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintLargeSizeColorCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				case "PrintLargeSizeBlackCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				// These ten names share one body with the same rule as the individual cases above,
				// so another counter with this behaviour only needs another label here.
				case "DocxCount":
				case "DocxCountWithOcr":
				case "XlsxCount":
				case "XlsxCountWithOcr":
				case "PptxCount":
				case "PptxCountWithOcr":
				case "NetFaxSendBlackCount":
				case "NetFaxSendColorCount":
				case "BlackSendCount":
				case "ColorSendCount":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return default(int?);
				}
				default:
				{
					// Every case returns, so the method needs no trailing return.
					return null;
				}
			}
		}
	}
}
