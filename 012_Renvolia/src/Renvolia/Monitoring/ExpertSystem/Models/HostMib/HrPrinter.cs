/*
 * Holds a printer's status and its detected error bits, and derives per-condition flags and toner,
 * paper and tray states from those bits. GetPropertyFromPdu fills Status and ErrorState one block
 * at a time, chosen by property name. Every derived property is recomputed from ErrorState on each
 * read, so setting ErrorState is enough to change them all. HasChangedSinceLastScan is only stored
 * here and is not touched by this code.
 */
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Diagnostics.Contracts;
using AgentAndBackendCommons.Shared.Enums;

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	public sealed class HrPrinter
	{
		[OidIndex(1, false)]
		public HrPrinterStatus? Status { get; set; }

		[OidIndex(2, false)]
		public HrPrinterDetectedErrorState? ErrorState { get; set; }

		public bool HasChangedSinceLastScan { get; set; }

		/// <summary>
		/// When ErrorState is null the masked result is null and GetValueOrDefault gives 0, so each
		/// of these flags reads false.
		/// </summary>
		public bool ServiceRequested => (ErrorState & HrPrinterDetectedErrorState.ServiceRequested).GetValueOrDefault() != 0;

		public bool Offline => (ErrorState & HrPrinterDetectedErrorState.Offline).GetValueOrDefault() != 0;

		public bool Jammed => (ErrorState & HrPrinterDetectedErrorState.Jammed).GetValueOrDefault() != 0;

		public bool DoorOpen => (ErrorState & HrPrinterDetectedErrorState.DoorOpen).GetValueOrDefault() != 0;

		public bool OverduePreventMaint => (ErrorState & HrPrinterDetectedErrorState.OverduePreventMaint).GetValueOrDefault() != 0;

		public bool MarkerSupplyMissing => (ErrorState & HrPrinterDetectedErrorState.MarkerSupplyMissing).GetValueOrDefault() != 0;

		/// <summary>
		/// Bits are tested in order and the first set one wins: with both LowToner and NoToner set
		/// the result is LowToner, and with neither set, or ErrorState null, it is Unknown.
		/// </summary>
		public TonerState TonerState => !ErrorState.HasValue ? TonerState.Unknown : (ErrorState & HrPrinterDetectedErrorState.LowToner) != 0 ? TonerState.LowToner : (ErrorState & HrPrinterDetectedErrorState.NoToner) != 0 ? TonerState.NoToner : TonerState.Unknown;

		public PaperState PaperState => !ErrorState.HasValue ? PaperState.Unknown : (ErrorState & HrPrinterDetectedErrorState.LowPaper) != 0 ? PaperState.LowPaper : (ErrorState & HrPrinterDetectedErrorState.NoPaper) != 0 ? PaperState.NoPaper : PaperState.Unknown;

		public InputTrayState InputTrayState => !ErrorState.HasValue ? InputTrayState.Unknown : (ErrorState & HrPrinterDetectedErrorState.InputTrayEmpty) != 0 ? InputTrayState.InputTrayEmpty : (ErrorState & HrPrinterDetectedErrorState.InputTrayMissing) != 0 ? InputTrayState.InputTrayMissing : InputTrayState.Unknown;

		/// <summary>
		/// OutputTrayMissing takes precedence over OutputNearFull, which takes precedence over
		/// OutputFull.
		/// </summary>
		public OutputTrayState OutputTrayState => !ErrorState.HasValue ? OutputTrayState.Unknown : (ErrorState & HrPrinterDetectedErrorState.OutputTrayMissing) != 0 ? OutputTrayState.OutputTrayMissing : (ErrorState & HrPrinterDetectedErrorState.OutputNearFull) != 0 ? OutputTrayState.OutputNearFull : (ErrorState & HrPrinterDetectedErrorState.OutputFull) != 0 ? OutputTrayState.OutputFull : OutputTrayState.Unknown;

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Host, "encoding");
			switch (property)
			{
				case nameof(Status):
				{
					if (!pdu.TryGetValueAsInt32(out int? value))
						return null;
					// A status of 0 is treated like a missing value and yields null.
					if (!value.HasValue || value.HasValue && value.Value == 0)
						return null;
					return (HrPrinterStatus?) value;
				}
				case nameof(ErrorState):
				{
					if (!pdu.TryGetValueAsInt32(out var value))
						return null;
					// Any integer is cast without an IsDefined check, so a value that combines
					// several error bits is kept whole.
					return value.HasValue ? (HrPrinterDetectedErrorState?) value : null;
				}
				default:
					return null;
			}
		}
	}
}
