/*
 * Decodes one row of size counters, one property per call to GetPropertyFromPdu, reading each
 * field from the PDU value as a 32-bit integer. Every field except FunctionIndex turns negative
 * readings into null. Function and MediaSize are cast to their enums only after that sign check.
 */
using System;
using Renvolia.Tools.Networking.SNMP;

// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters {

	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;
	using Renvolia.Tools.Networking.SNMP.SnmpMIB;

	public sealed class SizeCounter
	{

		[OidIndex(1, false)]
		public Nullable<int> FunctionIndex { get; set; }

		[OidIndex(2, false)]
		public Nullable<int> TypeIndex { get; set; }

		[OidIndex(3, false)]
		public kmSysSizeFunction? Function { get; set; }

		[OidIndex(4, false)]
		public kmSysSizeType? MediaSize { get; set; }

		[OidIndex(5, false)]
		public Nullable<int> Count { get; set; }

		[OidIndex(6, false)]
		public Nullable<int> MediaType { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");


			switch (property)
			{
				case "FunctionIndex":
				{
					// FunctionIndex is the only field read as a plain int with no sign check, so a
					// negative value is kept. A failed read breaks to the final return null.
					if (pdu.TryGetValueAsInt32(out int value))
					{
						return value;
					}
					break;
				}
				case "TypeIndex":
				{
					if (pdu.TryGetValueAsInt32(out int? typeIndex))
					{
						return ((typeIndex >= 0) ? typeIndex : default(int?));
					}
					return null;
				}
				case "Function":
				{
					if (pdu.TryGetValueAsInt32(out int? function))
					{
						// Negative values are rejected before the enum cast. For example, -1
						// yields null, while 3 is cast even if no member is named for it.
						// MediaSize below follows the same rule.
						return ((function >= 0) ? (kmSysSizeFunction?)function : default(kmSysSizeFunction?));
					}
					return null;
				}
				case "MediaSize":
				{
					if (pdu.TryGetValueAsInt32(out int? mediaSize))
					{
						return ((mediaSize >= 0) ? (kmSysSizeType?)mediaSize : default(kmSysSizeType?));
					}
					return null;
				}
				case "Count":
				{
					if (pdu.TryGetValueAsInt32(out int? count))
					{
						return ((count >= 0) ? count : default(int?));
					}
					return null;
				}
				case "MediaType":
				{
					if (pdu.TryGetValueAsInt32(out int? mediaType))
					{
						return ((mediaType >= 0) ? mediaType : default(int?));
					}
					return null;
				}
				default:
				{
					return null;
				}
			}
			// Reached only through the FunctionIndex break.
			return null;
		}

		public override string ToString()
		{
			// Null fields print as empty text, so a row with nothing set renders as ".=".
			return $"{MediaSize}.{Function}={Count}";
		}
	}
}
