/*
 * Describes one row of the print counter table, which is keyed by colour and function, and turns
 * raw SNMP values into it, then renders the row as a compact dotted label. ColorIndex and
 * FunctionIndex are returned exactly as read, the two type columns are cast to their enums, and
 * the four counts are kept only when they are zero or more. ToString reads the properties filled
 * this way and builds "Function.Color", followed by any counts that have values.
 */
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters
{
	/// <summary>
	/// The color usage in print.
	/// <para>.1.3.6.1.4.1.18334.1.1.1.6.1.1.3</para>
	/// </summary>
	public sealed class PrintCounter
	{
		/// <summary>
		/// Columns 1 and 2 hold the row's index pair. Unlike the counts below, negative values here
		/// are not filtered out.
		/// </summary>
		[OidIndex(1, false)]
		public int? ColorIndex { get; set; }

		[OidIndex(2, false)]
		public int? FunctionIndex { get; set; }

		[OidIndex(3, false)]
		public SnmpMIB.kmSysPrintFunctionColorType? ColorType { get; set; }

		[OidIndex(4, false)]
		public SnmpMIB.kmSysPrintFunctionType? FunctionType { get; set; }

		[OidIndex(5, false)]
		public int? TotalCount { get; set; }

		[OidIndex(6, false)]
		public int? DuplexCount { get; set; }

		[OidIndex(7, false)]
		public int? LargeSizeCount { get; set; }

		[OidIndex(8, false)]
		public int? LargeSizeDuplexCount { get; set; }

		/// <summary>
		/// Dispatches on the exact property name. Names with no case, including differently cased
		/// variants, return null at the end.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			// Default is required here even though no case reads a string.
			Contract.NotNull(encodings.Default, "encoding");

			switch(property)
			{
				#region ColorIndex
				case "ColorIndex":
					{
						int? result;
						// The value is returned unchanged, so -1 stays -1 rather than becoming
						// null.
						if(pdu.TryGetValueAsInt32(out result)) return result;
						return null;
					}
				#endregion

				#region FunctionIndex
				case "FunctionIndex":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return result;
						return null;
					}
				#endregion

				#region ColorType
				case "ColorType":
					{
						int result;
						// Any integer is cast without checking that it is a defined value. An
						// undefined code later prints as the unknown label in ToString.
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysPrintFunctionColorType)result;
						return null;
					}
				#endregion

				#region FunctionType
				case "FunctionType":
					{
						int result;
						if(pdu.TryGetValueAsInt32(out result)) return (SnmpMIB.kmSysPrintFunctionType)result;
						return null;
					}
				#endregion

				#region TotalCount
				case "TotalCount":
					{
						int? result;
						// Counts below zero and unreadable values both become null, so ToString
						// leaves them out.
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

				#region LargeSizeCount
				case "LargeSizeCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion

				#region LargeSizeDuplexCount
				case "LargeSizeDuplexCount":
					{
						int? result;
						if(pdu.TryGetValueAsInt32(out result)) return (0 <= result ? result : null);
						return null;
					}
				#endregion
			}
			return null;
		}

		public override string ToString()
		{
			// paperPath prints as "PaperPath". Values with no label here, and a null ColorType,
			// print "UnknownColorMode".
			var sbColorMode = ColorType.HasValue
								? (ColorType == SnmpMIB.kmSysPrintFunctionColorType.bw ? "B&W" :
								   ColorType == SnmpMIB.kmSysPrintFunctionColorType.fourColor ? "FourColor" :
								   ColorType == SnmpMIB.kmSysPrintFunctionColorType.monoColor ? "MonoColor" :
								   ColorType == SnmpMIB.kmSysPrintFunctionColorType.paperPath ? "PaperPath" :
								   ColorType == SnmpMIB.kmSysPrintFunctionColorType.twoColor ? "TwoColor" :
								   "UnknownColorMode")
								: "UnknownColorMode";

			// Values outside the four listed function types, and a null FunctionType, print
			// "UnknownFunctionMode".
			var sbFunctionMode =
				FunctionType.HasValue
					? FunctionType == SnmpMIB.kmSysPrintFunctionType.copyFunction ? "Copy" :
					  FunctionType == SnmpMIB.kmSysPrintFunctionType.printFunction ? "Print" :
					  FunctionType == SnmpMIB.kmSysPrintFunctionType.reportPrint ? "Report" :
					  FunctionType == SnmpMIB.kmSysPrintFunctionType.totalPrint ? "Total" :
					  "UnknownFunctionMode"
					: "UnknownFunctionMode";

			// The function label comes first, so printFunction with bw gives "Print.B&W".
			var sb = sbFunctionMode + "." + sbColorMode;

			// Each count is appended only when it has a value, always in the order Total, Duplex,
			// Large, LargeDuplex. With TotalCount 120 and DuplexCount null, the example above
			// becomes "Print.B&W.Total=120".
			if(TotalCount.HasValue) sb += string.Format(".Total={0}", TotalCount);
			if(DuplexCount.HasValue) sb += string.Format(".Duplex={0}", DuplexCount);
			if(LargeSizeCount.HasValue) sb += string.Format(".Large={0}", LargeSizeCount);
			if(LargeSizeDuplexCount.HasValue) sb += string.Format(".LargeDuplex={0}", LargeSizeDuplexCount);

			return sb;
		}
	}
}
