/*
 * Turns Toshiba page-counter records into a flat list of small entries, each holding one paper
 * size, function mode, color mode and positive count. A source record carries one color mode and a
 * nullable count for every pairing of function and paper size. The static converter resolves its
 * MediaSize values from CommonHelpers.KnownMediaPerSize once per call. It then walks each record
 * and, for every count that has a value, asks GenerateHumanReadableCounter for one entry. Entries
 * whose count is zero or below are removed at the end. ToString gives each entry a compact text
 * form, and the debugger display uses the same text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters;

	/// <summary>
	/// The nq specifier makes the debugger show the ToString text without surrounding quotes, so a
	/// watched entry reads as FunctionMode.ColorMode.Size : Value.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class BravevoCustomToshibaPageCounter
	{
		/// <summary>
		/// The converter takes this size from CommonHelpers.KnownMediaPerSize. It picks the size by
		/// which field of the source record the count came from, not by any size value stored in
		/// the record.
		/// </summary>
		public MediaSize Size { get; set; }

		/// <summary>
		/// Copied unchanged from the source record's ColorMode, so every entry built from one
		/// record shares the same color mode.
		/// </summary>
		public ToshibaColorMode ColorMode { get; set; }

		/// <summary>
		/// The converter sets one of nine modes: Print, Copy, FaxSend, FaxReceive, FaxPrint, Scan,
		/// CopyScan, FaxScan or ListPrint. The mode matches the prefix of the source field name.
		/// </summary>
		public ToshibaFunctionMode FunctionMode { get; set; }

		/// <summary>
		/// Count taken from the source field. Entries returned by the converter always hold a value
		/// above zero, but the public setter lets other code store any int.
		/// </summary>
		public int Value { get; set; }

		#region Creation

		/// <summary>
		/// Take a list of counters Toshiba and convert it to a custom counter
		/// </summary>
		public static List<BravevoCustomToshibaPageCounter> ToshibaCountersToHumanReadable( List<Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters.PageCounter> toshibaPageCounters)
		{
			// Every MediaSize is looked up here, once per call and before the loop, so the
			// dictionary is read a fixed number of times however many records arrive. M305457
			// holds the UNKNOWN_305_457 entry and is the size passed for every A3W field below.
			MediaSize M305457 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_305_457];
			// The variable A0 holds the ISO_A3 entry and is the size passed for every A3 field
			// below.
			MediaSize A0 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
			MediaSize A4 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
			MediaSize A5 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
			MediaSize A6 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6];
			MediaSize B4 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B4];
			MediaSize B5 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5];
			// A2 holds the UNKNOWN_12x18 entry and is the size passed for the LedgerWide fields.
			MediaSize A2 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_12x18];
			MediaSize LEDGER = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER];
			MediaSize LEGAL = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL];
			MediaSize LETTER = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];
			MediaSize UNKNOWN2 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
			// A2B holds the UNKNOWN_85SQ entry and is passed for the 85Square fields.
			MediaSize A2B = CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_85SQ];
			MediaSize GOVT_LEGAL = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LEGAL];
			// FOLIO holds the NA_FOOLSCAP entry and is passed for the Folio fields.
			MediaSize FOLIO = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_FOOLSCAP];
			// H2A4 holds the NA_HALF_LETTER entry and is passed for the Statement fields.
			MediaSize H2A4 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
			MediaSize UNKNOWN3 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
			// The ROC_8K and ROC_16K entries are passed for the 8K and 16K fields respectively.
			MediaSize EIGHT_K = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_8K];
			MediaSize SIXTEEN_K = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_16K];
			MediaSize UNKNOW4 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
			MediaSize UNKNOW5 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
			MediaSize UNKNOW6 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
			// SR_A3 and SUPER_B are passed for the SRA3 and SuperB fields, the last two groups
			// checked in the loop.
			MediaSize SR_A3 = CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA3];
			MediaSize SUPER_B = CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_SUPER_B];

			// Collects every entry from every record before filtering. The order runs record by
			// record, then by size group, then by function mode, and the final filter keeps that
			// order.
			var result = new List<BravevoCustomToshibaPageCounter>();

			// A null list throws NullReferenceException when the loop starts, and a null element
			// throws on the ColorMode read below. An empty list returns an empty result. Records
			// are never merged, so two records with the same color mode yield separate entries
			// that share size, mode and color.
			foreach (Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters.PageCounter pageCounter in toshibaPageCounters)
			{
				// Read once per record and passed to each entry built from it. The record has no
				// color mode per size, so every entry from one record carries this value.
				var colorMode = pageCounter.ColorMode;

				// Each record is checked in nineteen size groups of nine fields each, always in
				// the order Print, Copy, FaxSend, FaxReceive, FaxPrint, Scan, CopyScan, FaxScan,
				// ListPrint. That gives at most 171 entries per record. A null field adds nothing.
				// A field holding any value, zero included, adds an entry here that only the
				// filter before return can remove. This first group pairs the A3W fields with
				// M305457.
				if (pageCounter.PrintA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintA3W)); }
				if (pageCounter.CopyA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyA3W)); }
				if (pageCounter.FaxSendA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendA3W)); }
				if (pageCounter.FaxReceiveA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveA3W)); }
				if (pageCounter.FaxPrintA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintA3W)); }
				if (pageCounter.ScanA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanA3W)); }
				if (pageCounter.CopyScanA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanA3W)); }
				if (pageCounter.FaxScanA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanA3W)); }
				if (pageCounter.ListPrintA3W.HasValue) { result.Add(GenerateHumanReadableCounter(M305457, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintA3W)); }

				// A3 fields are paired with A0, which holds ISO_A3. Example: PrintA3 = 40 and
				// CopyA3 = 0 both pass the HasValue test and become two entries. Only the Print
				// entry with Value 40 survives the final filter.
				if (pageCounter.PrintA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintA3)); }
				if (pageCounter.CopyA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyA3)); }
				if (pageCounter.FaxSendA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendA3)); }
				if (pageCounter.FaxReceiveA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveA3)); }
				if (pageCounter.FaxPrintA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintA3)); }
				if (pageCounter.ScanA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanA3)); }
				if (pageCounter.CopyScanA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanA3)); }
				if (pageCounter.FaxScanA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanA3)); }
				if (pageCounter.ListPrintA3.HasValue) { result.Add(GenerateHumanReadableCounter(A0, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintA3)); }

				// A4 fields map to the ISO_A4 entry. If PrintA4 is 120 and ScanA4 is null, one
				// Print entry with Value 120 is added and no Scan entry is built at all.
				if (pageCounter.PrintA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintA4)); }
				if (pageCounter.CopyA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyA4)); }
				if (pageCounter.FaxSendA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendA4)); }
				if (pageCounter.FaxReceiveA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveA4)); }
				if (pageCounter.FaxPrintA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintA4)); }
				if (pageCounter.ScanA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanA4)); }
				if (pageCounter.CopyScanA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanA4)); }
				if (pageCounter.FaxScanA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanA4)); }
				if (pageCounter.ListPrintA4.HasValue) { result.Add(GenerateHumanReadableCounter(A4, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintA4)); }

				// A5 fields map to the ISO_A5 entry. Every group repeats the same nine-line
				// pattern with no loop over the modes. A new function mode would therefore need a
				// line in each of the nineteen groups to be read for every size.
				if (pageCounter.PrintA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintA5)); }
				if (pageCounter.CopyA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyA5)); }
				if (pageCounter.FaxSendA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendA5)); }
				if (pageCounter.FaxReceiveA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveA5)); }
				if (pageCounter.FaxPrintA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintA5)); }
				if (pageCounter.ScanA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanA5)); }
				if (pageCounter.CopyScanA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanA5)); }
				if (pageCounter.FaxScanA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanA5)); }
				if (pageCounter.ListPrintA5.HasValue) { result.Add(GenerateHumanReadableCounter(A5, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintA5)); }

				// A6 fields map to the ISO_A6 entry, following the same nine-mode order as the
				// groups above.
				if (pageCounter.PrintA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintA6)); }
				if (pageCounter.CopyA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyA6)); }
				if (pageCounter.FaxSendA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendA6)); }
				if (pageCounter.FaxReceiveA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveA6)); }
				if (pageCounter.FaxPrintA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintA6)); }
				if (pageCounter.ScanA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanA6)); }
				if (pageCounter.CopyScanA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanA6)); }
				if (pageCounter.FaxScanA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanA6)); }
				if (pageCounter.ListPrintA6.HasValue) { result.Add(GenerateHumanReadableCounter(A6, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintA6)); }

				// B4 fields map to the ISO_B4 entry.
				if (pageCounter.PrintB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintB4)); }
				if (pageCounter.CopyB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyB4)); }
				if (pageCounter.FaxSendB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendB4)); }
				if (pageCounter.FaxReceiveB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveB4)); }
				if (pageCounter.FaxPrintB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintB4)); }
				if (pageCounter.ScanB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanB4)); }
				if (pageCounter.CopyScanB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanB4)); }
				if (pageCounter.FaxScanB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanB4)); }
				if (pageCounter.ListPrintB4.HasValue) { result.Add(GenerateHumanReadableCounter(B4, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintB4)); }

				// B5 fields map to the ISO_B5 entry.
				if (pageCounter.PrintB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintB5)); }
				if (pageCounter.CopyB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyB5)); }
				if (pageCounter.FaxSendB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendB5)); }
				if (pageCounter.FaxReceiveB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveB5)); }
				if (pageCounter.FaxPrintB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintB5)); }
				if (pageCounter.ScanB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanB5)); }
				if (pageCounter.CopyScanB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanB5)); }
				if (pageCounter.FaxScanB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanB5)); }
				if (pageCounter.ListPrintB5.HasValue) { result.Add(GenerateHumanReadableCounter(B5, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintB5)); }

				// LedgerWide fields are paired with A2, which holds UNKNOWN_12x18, so their
				// entries carry that size rather than the NA_LEDGER entry used by the next group.
				if (pageCounter.PrintLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintLedgerWide)); }
				if (pageCounter.CopyLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyLedgerWide)); }
				if (pageCounter.FaxSendLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendLedgerWide)); }
				if (pageCounter.FaxReceiveLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveLedgerWide)); }
				if (pageCounter.FaxPrintLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintLedgerWide)); }
				if (pageCounter.ScanLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanLedgerWide)); }
				if (pageCounter.CopyScanLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanLedgerWide)); }
				if (pageCounter.FaxScanLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanLedgerWide)); }
				if (pageCounter.ListPrintLedgerWide.HasValue) { result.Add(GenerateHumanReadableCounter(A2, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintLedgerWide)); }

				// Ledger fields map to NA_LEDGER through the LEDGER variable.
				if (pageCounter.PrintLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintLedger)); }
				if (pageCounter.CopyLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyLedger)); }
				if (pageCounter.FaxSendLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendLedger)); }
				if (pageCounter.FaxReceiveLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveLedger)); }
				if (pageCounter.FaxPrintLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintLedger)); }
				if (pageCounter.ScanLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanLedger)); }
				if (pageCounter.CopyScanLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanLedger)); }
				if (pageCounter.FaxScanLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanLedger)); }
				if (pageCounter.ListPrintLedger.HasValue) { result.Add(GenerateHumanReadableCounter(LEDGER, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintLedger)); }

				// Legal fields map to the NA_LEGAL entry.
				if (pageCounter.PrintLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintLegal)); }
				if (pageCounter.CopyLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyLegal)); }
				if (pageCounter.FaxSendLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendLegal)); }
				if (pageCounter.FaxReceiveLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveLegal)); }
				if (pageCounter.FaxPrintLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintLegal)); }
				if (pageCounter.ScanLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanLegal)); }
				if (pageCounter.CopyScanLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanLegal)); }
				if (pageCounter.FaxScanLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanLegal)); }
				if (pageCounter.ListPrintLegal.HasValue) { result.Add(GenerateHumanReadableCounter(LEGAL, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintLegal)); }

				// Letter fields map to the NA_LETTER entry.
				if (pageCounter.PrintLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintLetter)); }
				if (pageCounter.CopyLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyLetter)); }
				if (pageCounter.FaxSendLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendLetter)); }
				if (pageCounter.FaxReceiveLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveLetter)); }
				if (pageCounter.FaxPrintLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintLetter)); }
				if (pageCounter.ScanLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanLetter)); }
				if (pageCounter.CopyScanLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanLetter)); }
				if (pageCounter.FaxScanLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanLetter)); }
				if (pageCounter.ListPrintLetter.HasValue) { result.Add(GenerateHumanReadableCounter(LETTER, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintLetter)); }

				// 85Square fields are paired with A2B, which holds UNKNOWN_85SQ.
				if (pageCounter.Print85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.Print, colorMode, pageCounter.Print85Square)); }
				if (pageCounter.Copy85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.Copy, colorMode, pageCounter.Copy85Square)); }
				if (pageCounter.FaxSend85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSend85Square)); }
				if (pageCounter.FaxReceive85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceive85Square)); }
				if (pageCounter.FaxPrint85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrint85Square)); }
				if (pageCounter.Scan85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.Scan, colorMode, pageCounter.Scan85Square)); }
				if (pageCounter.CopyScan85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScan85Square)); }
				if (pageCounter.FaxScan85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScan85Square)); }
				if (pageCounter.ListPrint85Square.HasValue) { result.Add(GenerateHumanReadableCounter(A2B, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrint85Square)); }

				// GovernmentLegal fields map to the NA_GOVT_LEGAL entry.
				if (pageCounter.PrintGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintGovernmentLegal)); }
				if (pageCounter.CopyGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyGovernmentLegal)); }
				if (pageCounter.FaxSendGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendGovernmentLegal)); }
				if (pageCounter.FaxReceiveGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveGovernmentLegal)); }
				if (pageCounter.FaxPrintGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintGovernmentLegal)); }
				if (pageCounter.ScanGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanGovernmentLegal)); }
				if (pageCounter.CopyScanGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanGovernmentLegal)); }
				if (pageCounter.FaxScanGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanGovernmentLegal)); }
				if (pageCounter.ListPrintGovernmentLegal.HasValue) { result.Add(GenerateHumanReadableCounter(GOVT_LEGAL, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintGovernmentLegal)); }

				// Folio fields map to FOLIO, which holds the NA_FOOLSCAP entry.
				if (pageCounter.PrintFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintFolio)); }
				if (pageCounter.CopyFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyFolio)); }
				if (pageCounter.FaxSendFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendFolio)); }
				if (pageCounter.FaxReceiveFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveFolio)); }
				if (pageCounter.FaxPrintFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintFolio)); }
				if (pageCounter.ScanFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanFolio)); }
				if (pageCounter.CopyScanFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanFolio)); }
				if (pageCounter.FaxScanFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanFolio)); }
				if (pageCounter.ListPrintFolio.HasValue) { result.Add(GenerateHumanReadableCounter(FOLIO, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintFolio)); }

				// Statement fields are paired with H2A4, which holds the NA_HALF_LETTER entry.
				if (pageCounter.PrintStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintStatement)); }
				if (pageCounter.CopyStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopyStatement)); }
				if (pageCounter.FaxSendStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendStatement)); }
				if (pageCounter.FaxReceiveStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveStatement)); }
				if (pageCounter.FaxPrintStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintStatement)); }
				if (pageCounter.ScanStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanStatement)); }
				if (pageCounter.CopyScanStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanStatement)); }
				if (pageCounter.FaxScanStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanStatement)); }
				if (pageCounter.ListPrintStatement.HasValue) { result.Add(GenerateHumanReadableCounter(H2A4, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintStatement)); }

				// 8K fields map to the ROC_8K entry.
				if (pageCounter.Print8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.Print, colorMode, pageCounter.Print8K)); }
				if (pageCounter.Copy8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.Copy, colorMode, pageCounter.Copy8K)); }
				if (pageCounter.FaxSend8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSend8K)); }
				if (pageCounter.FaxReceive8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceive8K)); }
				if (pageCounter.FaxPrint8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrint8K)); }
				if (pageCounter.Scan8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.Scan, colorMode, pageCounter.Scan8K)); }
				if (pageCounter.CopyScan8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScan8K)); }
				if (pageCounter.FaxScan8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScan8K)); }
				if (pageCounter.ListPrint8K.HasValue) { result.Add(GenerateHumanReadableCounter(EIGHT_K, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrint8K)); }

				// 16K fields map to the ROC_16K entry.
				if (pageCounter.Print16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.Print, colorMode, pageCounter.Print16K)); }
				if (pageCounter.Copy16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.Copy, colorMode, pageCounter.Copy16K)); }
				if (pageCounter.FaxSend16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSend16K)); }
				if (pageCounter.FaxReceive16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceive16K)); }
				if (pageCounter.FaxPrint16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrint16K)); }
				if (pageCounter.Scan16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.Scan, colorMode, pageCounter.Scan16K)); }
				if (pageCounter.CopyScan16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScan16K)); }
				if (pageCounter.FaxScan16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScan16K)); }
				if (pageCounter.ListPrint16K.HasValue) { result.Add(GenerateHumanReadableCounter(SIXTEEN_K, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrint16K)); }

				// SRA3 fields map to the ISO_SRA3 entry, a different key from the ISO_A3 entry
				// given to the A3 group.
				if (pageCounter.PrintSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintSRA3)); }
				if (pageCounter.CopySRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopySRA3)); }
				if (pageCounter.FaxSendSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendSRA3)); }
				if (pageCounter.FaxReceiveSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveSRA3)); }
				if (pageCounter.FaxPrintSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintSRA3)); }
				if (pageCounter.ScanSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanSRA3)); }
				if (pageCounter.CopyScanSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanSRA3)); }
				if (pageCounter.FaxScanSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanSRA3)); }
				if (pageCounter.ListPrintSRA3.HasValue) { result.Add(GenerateHumanReadableCounter(SR_A3, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintSRA3)); }

				// SuperB fields map to the US_PHOTO_SUPER_B entry. This is the last group, so a
				// record's entries end here before the next record's begin.
				if (pageCounter.PrintSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.Print, colorMode, pageCounter.PrintSuperB)); }
				if (pageCounter.CopySuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.Copy, colorMode, pageCounter.CopySuperB)); }
				if (pageCounter.FaxSendSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.FaxSend, colorMode, pageCounter.FaxSendSuperB)); }
				if (pageCounter.FaxReceiveSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.FaxReceive, colorMode, pageCounter.FaxReceiveSuperB)); }
				if (pageCounter.FaxPrintSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.FaxPrint, colorMode, pageCounter.FaxPrintSuperB)); }
				if (pageCounter.ScanSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.Scan, colorMode, pageCounter.ScanSuperB)); }
				if (pageCounter.CopyScanSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.CopyScan, colorMode, pageCounter.CopyScanSuperB)); }
				if (pageCounter.FaxScanSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.FaxScan, colorMode, pageCounter.FaxScanSuperB)); }
				if (pageCounter.ListPrintSuperB.HasValue) { result.Add(GenerateHumanReadableCounter(SUPER_B, ToshibaFunctionMode.ListPrint, colorMode, pageCounter.ListPrintSuperB)); }
			}

			// Removes every entry with a count of zero or less and keeps the order built above. A
			// record whose fields are all null or zero contributes nothing. Example: counts 120, 0
			// and 35 from one record yield two entries, 120 and 35.
			return result.Where(x => x.Value > 0).ToList();
		}

		/// <summary>
		/// Builds one entry from the four parts. It reads value.Value without a check, so a null
		/// argument makes Nullable throw InvalidOperationException. Each call site above tests
		/// HasValue first for that reason.
		/// </summary>
		private static BravevoCustomToshibaPageCounter GenerateHumanReadableCounter(MediaSize size, ToshibaFunctionMode functionMode, ToshibaColorMode colorMode, int? value)
		{
			// An object initializer sets all four properties in one step. The class declares no
			// constructor, so only the default one exists.
			return new BravevoCustomToshibaPageCounter { Size = size, FunctionMode = functionMode, ColorMode = colorMode, Value = value.Value };
		}

		#endregion

		#region Sérialisation

		/// <inheritdoc/>
		public override string ToString()
		{
			// Produces the text FunctionMode.ColorMode.Size : Value, with each part rendered by
			// its own ToString. For a Print entry with a count of 120, the text starts with
			// "Print." and ends with " : 120".
			return $"{this.FunctionMode}.{this.ColorMode}.{this.Size} : {this.Value}";
		}

		#endregion
	}

}
