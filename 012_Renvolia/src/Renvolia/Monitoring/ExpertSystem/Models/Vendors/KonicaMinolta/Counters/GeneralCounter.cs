/*
 * Describes one row of the total-counter table, with ten nullable integer counters in columns 1 to
 * 10, and turns raw SNMP values into them. GetPropertyFromPdu picks the column by property name,
 * reads it as a 32-bit integer and returns it only when it is zero or more. So 0 and 1500 pass
 * through, while -1 and an unreadable value both become null, and callers cannot tell those two
 * cases apart.
 */
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters
{
	/// <summary>
	/// Get system total counter value list.
	/// <para>.1.3.6.1.4.1.18334.1.1.1.6.1.1.2</para>
	/// </summary>
	public sealed class GeneralCounter
	{
		/// <summary>
		/// Column numbers follow declaration order. Every counter is nullable, so a missing or
		/// negative reading leaves it null.
		/// </summary>
		[OidIndex(1, false)]
		public int? TotalCount { get; set; }

		[OidIndex(2, false)]
		public int? LargeSizeCount { get; set; }

		[OidIndex(3, false)]
		public int? DuplexCount { get; set; }

		[OidIndex(4, false)]
		public int? LargeDuplexCount { get; set; }

		[OidIndex(5, false)]
		public int? ScanTotalCount { get; set; }

		[OidIndex(6, false)]
		public int? TotalJamCount { get; set; }

		[OidIndex(7, false)]
		public int? TotalTroubleCount { get; set; }

		[OidIndex(8, false)]
		public int? TotalOriginalCount { get; set; }

		[OidIndex(9, false)]
		public int? TotalPaperCount { get; set; }

		[OidIndex(10, false)]
		public int? TotalPrintPageCount { get; set; }

		/// <summary>
		/// Each case uses the nullable overload of TryGetValueAsInt32, so the comparison 0 &lt;=
		/// result is lifted. A null out value compares as false and also returns null.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			// Default is checked even though no case here uses it, so a table without a default
			// encoding rejects every call.
			Contract.NotNull(encodings.Default, "encoding");

			switch(property)
			{
				#region TotalCount
				case "TotalCount":
					{
						int? result;
						// Like the other columns, TotalCount becomes null when negative.
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region LargeSizeCount
				case "LargeSizeCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region DuplexCount
				case "DuplexCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region LargeDuplexCount
				case "LargeDuplexCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region ScanTotalCount
				case "ScanTotalCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region TotalJamCount
				case "TotalJamCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region TotalTroubleCount
				case "TotalTroubleCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region TotalOriginalCount
				case "TotalOriginalCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region TotalPaperCount
				case "TotalPaperCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region TotalPrintPageCount
				case "TotalPrintPageCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion
			}
			// An unrecognized name, or one with different casing such as "totalcount", ends here
			// with null.
			return null;
		}
	}
}
