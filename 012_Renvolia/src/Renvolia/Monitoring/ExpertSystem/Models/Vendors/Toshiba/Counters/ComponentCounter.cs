/*
 * Holds row models for two Toshiba SNMP MIB tables: per-department usage counters, and scan/print
 * counts. Each property's OidIndex attribute gives its column position in the row, and one
 * property per class is marked Primary. Each class's static GetPropertyFromPdu turns the value in
 * one PDU into the typed value for a named property. Integer columns are read with
 * TryGetValueAsInt32, and the department name and code are read as strings using the table's
 * default encoding. Property names with no case, and values that can't be read as Int32, come back
 * as null.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Networking.Snmp;

	/// <summary>M5525 MIB : Toshiba Department Code Counter Information Table</summary>
	public sealed class ComponentCounter
	{
		#region Properties...

		[OidIndex(index: 1, ignore: false)]
		public int Index { get; set; } // DepartmentCDCounterIndex: Department Key Operator Index
		/// <summary>
		/// Unlike the scan/print table, this table marks a string column, the department name, as
		/// Primary rather than an integer column.
		/// </summary>
		[OidIndex(index: 2, ignore: false, Primary = true)]
		public string DeptName { get; set; } // DepartmentCDCounterName: Department Key Operator DepartmentCDCounterName
		[OidIndex(index: 3, ignore: false)]
		public string DeptCode { get; set; } // DepartmentCDCounterCDNumber: Department Key Operator CD Name
		[OidIndex(index: 4, ignore: false)]
		public int? Copy { get; set; } // DepartmentCDCounterCopy: Counter for Department Copy
		[OidIndex(index: 5, ignore: false)]
		public int? FaxSend { get; set; } // DepartmentCDCounterFaxSend: Counter for Department Fax Send
		[OidIndex(index: 6, ignore: false)]
		public int? FaxReceive { get; set; } // DepartmentCDCounterFaxReceive: Counter for Department Fax Receive
		[OidIndex(index: 7, ignore: false)]
		public int? FaxList { get; set; } // DepartmentCDCounterFaxList: Counter for Department Fax List
		[OidIndex(index: 8, ignore: false)]
		public int? Printer { get; set; } // DepartmentCDCounterPrinter: Counter for Department Printer Use
		/// <summary>
		/// Columns 9 to 15 are flagged Ignore = true, and GetPropertyFromPdu has no case for them,
		/// so it always returns null for these names.
		/// </summary>
		[OidIndex(index: 9, ignore: false, Ignore = true)]
		public string AddDepartmentCode { get; set; }
		[OidIndex(index: 10, ignore: false, Ignore = true)]
		public string ChangeDepartmentCode { get; set; }
		[OidIndex(index: 11, ignore: false, Ignore = true)]
		public string DeleteDepartmentCode { get; set; }
		[OidIndex(index: 12, ignore: false, Ignore = true)]
		public string ResetDepartmentCode { get; set; }
		[OidIndex(index: 13, ignore: false, Ignore = true)]
		public int? DepartmentCodeEnforced { get; set; }
		[OidIndex(index: 14, ignore: false, Ignore = true)]
		public int? CopierDepartmentCodeEnableDisable { get; set; }
		[OidIndex(index: 15, ignore: false, Ignore = true)]
		public int? ClearUndefDepartmentCode { get; set; }

		#endregion

		#region IWalkSyncable

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its default encoding are checked before the switch, so they are
			// required even when only an integer column such as Index is asked for.
			Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case "Index":
				{
					int? value;
					if (pdu.TryGetValueAsInt32(out value))
					{
						return value;
					}
					// Breaking out of the case falls through to the final return null, so a value
					// that isn't an Int32 yields null instead of throwing.
					break;
				}
				case "DeptName":
				case "DeptCode":
				{
					// The name and code share one path: they are decoded with the default encoding
					// and passed RulesHelpers.TrimChars.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case "Copy":
				case "FaxSend":
				case "FaxReceive":
				case "FaxList":
				case "Printer":
				{
					int? value;
					if (pdu.TryGetValueAsInt32(out value))
					{
						return value;
					}
					break;
				}
			}

			return null;
		}

		#endregion

	}

	/// <summary>M5525 MIB : Toshiba Scan/Print Count Information Table</summary>
	public sealed class ComponentScanPrintCounter
	{
		#region Properties...

		[OidIndex(index: 1, ignore: false)]
		public int Index { get; set; } // ScanPrintCountIndex
		/// <summary>
		/// Here the integer Total column is the Primary one, unlike DeptName in ComponentCounter.
		/// </summary>
		[OidIndex(index: 2, ignore: false, Primary = true)]
		public int? Total { get; set; } // ScanPrintCountTotal
		[OidIndex(index: 3, ignore: false)]
		public int? Copy { get; set; } // ScanPrintCountCopy
		[OidIndex(index: 4, ignore: false)]
		public int? Fax { get; set; } // ScanPrintCountFax
		[OidIndex(index: 5, ignore: false)]
		public int? Network { get; set; } // ScanPrintCountNetwork

		#endregion

		#region IWalkSyncable

		/// <summary>
		/// Takes the same arguments and follows the same null rules as
		/// ComponentCounter.GetPropertyFromPdu, but every column it handles is an integer.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case "Index":
				{
					int? value;

					if (pdu.TryGetValueAsInt32(out value))
					{
						return value;
					}

					break;
				}
				// The four count columns are read exactly like Index, so a missing or non-integer
				// value gives null for each.
				case "Total":
				case "Copy":
				case "Fax":
				case "Network":
				{
					int? value;

					if (pdu.TryGetValueAsInt32(out value))
					{
						return value;
					}

					break;
				}
			}

			return null;
		}
		#endregion

	}
}
