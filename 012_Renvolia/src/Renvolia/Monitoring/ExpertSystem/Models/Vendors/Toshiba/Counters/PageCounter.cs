/*
 * Models one counter row as a flat set of nullable integer properties, each tagged by OidIndex
 * with a number, plus an enum ColorMode whose OidIndex carries no arguments. The static
 * GetPropertyFromPdu turns one SNMP data block into the value for a named property. ColorMode is
 * taken from the last component of the block's OID, while every other name, known or not, reads
 * the block's value as a 32-bit integer. Total is the only property marked Primary, and numbers
 * from 36 up follow a grid of operation blocks in one fixed order, so a property's number can be
 * worked out from its name.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters
{

	/// <summary>
	/// GetPropertyFromPdu returns null when a block's value does not convert to Int32, and each
	/// int? property can hold that null instead of being forced to zero.
	/// </summary>
	public sealed class PageCounter
	{

		/// <summary>
		/// The only OidIndex here with no position or ignore argument. GetPropertyFromPdu derives
		/// this value from the OID itself rather than from the block's value.
		/// </summary>
		[OidIndex]
		public ToshibaColorMode ColorMode { get; set; }

		/// <summary>
		/// Index has its own case in GetPropertyFromPdu, but that case does the same Int32 read as
		/// the default branch.
		/// </summary>
		[OidIndex(1, ignore: false)]
		public int? Index { get; set; }

		/// <summary>
		/// Total is the one Primary property in this class, just as Model is in the barcode model.
		/// </summary>
		[OidIndex(2, ignore: false, Primary = true)]
		public int? Total { get; set; }

		/// <summary>
		/// Numbers 3 to 11 run Print, Copy, FaxSend, FaxReceived, FaxPrint, Scan, CopyScan, FaxScan
		/// and ListPrint. The size grid and every nine-wide block from 236 on repeat this operation
		/// order, counted as operation 0 to 8.
		/// </summary>
		[OidIndex(3, ignore: false)]
		public int? Print { get; set; }

		[OidIndex(4, ignore: false)]
		public int? Copy { get; set; }

		[OidIndex(5, ignore: false)]
		public int? FaxSend { get; set; }

		[OidIndex(6, ignore: false)]
		public int? FaxReceived { get; set; }

		[OidIndex(7, ignore: false)]
		public int? FaxPrint { get; set; }

		[OidIndex(8, ignore: false)]
		public int? Scan { get; set; }

		[OidIndex(9, ignore: false)]
		public int? CopyScan { get; set; }

		[OidIndex(10, ignore: false)]
		public int? FaxScan { get; set; }

		[OidIndex(11, ignore: false)]
		public int? ListPrint { get; set; }


		/// <summary>
		/// Numbers 36 to 206 form a grid of nine operations by nineteen paper sizes, where number =
		/// 36 + 19 × operation + size. Operations follow the order of 3 to 11, from Print 0 to
		/// ListPrint 8. Sizes run A3W 0, A3 1, A4 2, A5 3, A6 4, B4 5, B5 6, LedgerWide 7, Ledger
		/// 8, Legal 9, Letter 10, Computer 11, 85Square 12, GovernmentLegal 13, Folio 14, Statement
		/// 15, Other 16, 8K 17 and 16K 18. No property uses numbers 12 to 35.
		/// </summary>
		[OidIndex(36, ignore: false)]
		public int? PrintA3W { get; set; }

		[OidIndex(37, ignore: false)]
		public int? PrintA3 { get; set; }

		[OidIndex(38, ignore: false)]
		public int? PrintA4 { get; set; }

		[OidIndex(39, ignore: false)]
		public int? PrintA5 { get; set; }

		[OidIndex(40, ignore: false)]
		public int? PrintA6 { get; set; }

		[OidIndex(41, ignore: false)]
		public int? PrintB4 { get; set; }

		[OidIndex(42, ignore: false)]
		public int? PrintB5 { get; set; }

		[OidIndex(43, ignore: false)]
		public int? PrintLedgerWide { get; set; }

		[OidIndex(44, ignore: false)]
		public int? PrintLedger { get; set; }

		[OidIndex(45, ignore: false)]
		public int? PrintLegal { get; set; }

		[OidIndex(46, ignore: false)]
		public int? PrintLetter { get; set; }

		[OidIndex(47, ignore: false)]
		public int? PrintComputer { get; set; }

		[OidIndex(48, ignore: false)]
		public int? Print85Square { get; set; }

		[OidIndex(49, ignore: false)]
		public int? PrintGovernmentLegal { get; set; }

		[OidIndex(50, ignore: false)]
		public int? PrintFolio { get; set; }

		[OidIndex(51, ignore: false)]
		public int? PrintStatement { get; set; }

		[OidIndex(52, ignore: false)]
		public int? PrintOther { get; set; }

		[OidIndex(53, ignore: false)]
		public int? Print8K { get; set; }

		[OidIndex(54, ignore: false)]
		public int? Print16K { get; set; }

		/// <summary>
		/// Copy is operation 1, so its sizes start at 36 + 19 = 55.
		/// </summary>
		[OidIndex(55, ignore: false)]
		public int? CopyA3W { get; set; }

		[OidIndex(56, ignore: false)]
		public int? CopyA3 { get; set; }

		/// <summary>
		/// A worked example of the grid: Copy is operation 1 and A4 is size 2, so 36 + 19 × 1 + 2 =
		/// 57.
		/// </summary>
		[OidIndex(57, ignore: false)]
		public int? CopyA4 { get; set; }

		[OidIndex(58, ignore: false)]
		public int? CopyA5 { get; set; }

		[OidIndex(59, ignore: false)]
		public int? CopyA6 { get; set; }

		[OidIndex(60, ignore: false)]
		public int? CopyB4 { get; set; }

		[OidIndex(61, ignore: false)]
		public int? CopyB5 { get; set; }

		[OidIndex(62, ignore: false)]
		public int? CopyLedgerWide { get; set; }

		[OidIndex(63, ignore: false)]
		public int? CopyLedger { get; set; }

		[OidIndex(64, ignore: false)]
		public int? CopyLegal { get; set; }

		[OidIndex(65, ignore: false)]
		public int? CopyLetter { get; set; }

		[OidIndex(66, ignore: false)]
		public int? CopyComputer { get; set; }

		[OidIndex(67, ignore: false)]
		public int? Copy85Square { get; set; }

		[OidIndex(68, ignore: false)]
		public int? CopyGovernmentLegal { get; set; }

		[OidIndex(69, ignore: false)]
		public int? CopyFolio { get; set; }

		[OidIndex(70, ignore: false)]
		public int? CopyStatement { get; set; }

		[OidIndex(71, ignore: false)]
		public int? CopyOther { get; set; }

		[OidIndex(72, ignore: false)]
		public int? Copy8K { get; set; }

		[OidIndex(73, ignore: false)]
		public int? Copy16K { get; set; }

		/// <summary>
		/// FaxSend is operation 2, so its sizes run from 36 + 38 = 74 through 92.
		/// </summary>
		[OidIndex(74, ignore: false)]
		public int? FaxSendA3W { get; set; }

		[OidIndex(75, ignore: false)]
		public int? FaxSendA3 { get; set; }

		[OidIndex(76, ignore: false)]
		public int? FaxSendA4 { get; set; }

		[OidIndex(77, ignore: false)]
		public int? FaxSendA5 { get; set; }

		[OidIndex(78, ignore: false)]
		public int? FaxSendA6 { get; set; }

		[OidIndex(79, ignore: false)]
		public int? FaxSendB4 { get; set; }

		[OidIndex(80, ignore: false)]
		public int? FaxSendB5 { get; set; }

		[OidIndex(81, ignore: false)]
		public int? FaxSendLedgerWide { get; set; }

		[OidIndex(82, ignore: false)]
		public int? FaxSendLedger { get; set; }

		[OidIndex(83, ignore: false)]
		public int? FaxSendLegal { get; set; }

		[OidIndex(84, ignore: false)]
		public int? FaxSendLetter { get; set; }

		[OidIndex(85, ignore: false)]
		public int? FaxSendComputer { get; set; }

		[OidIndex(86, ignore: false)]
		public int? FaxSend85Square { get; set; }

		[OidIndex(87, ignore: false)]
		public int? FaxSendGovernmentLegal { get; set; }

		[OidIndex(88, ignore: false)]
		public int? FaxSendFolio { get; set; }

		[OidIndex(89, ignore: false)]
		public int? FaxSendStatement { get; set; }

		[OidIndex(90, ignore: false)]
		public int? FaxSendOther { get; set; }

		[OidIndex(91, ignore: false)]
		public int? FaxSend8K { get; set; }

		[OidIndex(92, ignore: false)]
		public int? FaxSend16K { get; set; }

		/// <summary>
		/// FaxReceive is operation 3 and starts at 93. These names use FaxReceive, whereas
		/// FaxReceived appears only at number 6 and in the two banner blocks.
		/// </summary>
		[OidIndex(93, ignore: false)]
		public int? FaxReceiveA3W { get; set; }

		[OidIndex(94, ignore: false)]
		public int? FaxReceiveA3 { get; set; }

		[OidIndex(95, ignore: false)]
		public int? FaxReceiveA4 { get; set; }

		[OidIndex(96, ignore: false)]
		public int? FaxReceiveA5 { get; set; }

		[OidIndex(97, ignore: false)]
		public int? FaxReceiveA6 { get; set; }

		[OidIndex(98, ignore: false)]
		public int? FaxReceiveB4 { get; set; }

		[OidIndex(99, ignore: false)]
		public int? FaxReceiveB5 { get; set; }

		[OidIndex(100, ignore: false)]
		public int? FaxReceiveLedgerWide { get; set; }

		[OidIndex(101, ignore: false)]
		public int? FaxReceiveLedger { get; set; }

		[OidIndex(102, ignore: false)]
		public int? FaxReceiveLegal { get; set; }

		[OidIndex(103, ignore: false)]
		public int? FaxReceiveLetter { get; set; }

		[OidIndex(104, ignore: false)]
		public int? FaxReceiveComputer { get; set; }

		[OidIndex(105, ignore: false)]
		public int? FaxReceive85Square { get; set; }

		[OidIndex(106, ignore: false)]
		public int? FaxReceiveGovernmentLegal { get; set; }

		[OidIndex(107, ignore: false)]
		public int? FaxReceiveFolio { get; set; }

		[OidIndex(108, ignore: false)]
		public int? FaxReceiveStatement { get; set; }

		[OidIndex(109, ignore: false)]
		public int? FaxReceiveOther { get; set; }

		[OidIndex(110, ignore: false)]
		public int? FaxReceive8K { get; set; }

		[OidIndex(111, ignore: false)]
		public int? FaxReceive16K { get; set; }

		/// <summary>
		/// FaxPrint is operation 4 and runs from 112 to 130.
		/// </summary>
		[OidIndex(112, ignore: false)]
		public int? FaxPrintA3W { get; set; }

		[OidIndex(113, ignore: false)]
		public int? FaxPrintA3 { get; set; }

		[OidIndex(114, ignore: false)]
		public int? FaxPrintA4 { get; set; }

		[OidIndex(115, ignore: false)]
		public int? FaxPrintA5 { get; set; }

		[OidIndex(116, ignore: false)]
		public int? FaxPrintA6 { get; set; }

		[OidIndex(117, ignore: false)]
		public int? FaxPrintB4 { get; set; }

		[OidIndex(118, ignore: false)]
		public int? FaxPrintB5 { get; set; }

		[OidIndex(119, ignore: false)]
		public int? FaxPrintLedgerWide { get; set; }

		[OidIndex(120, ignore: false)]
		public int? FaxPrintLedger { get; set; }

		[OidIndex(121, ignore: false)]
		public int? FaxPrintLegal { get; set; }

		[OidIndex(122, ignore: false)]
		public int? FaxPrintLetter { get; set; }

		[OidIndex(123, ignore: false)]
		public int? FaxPrintComputer { get; set; }

		[OidIndex(124, ignore: false)]
		public int? FaxPrint85Square { get; set; }

		[OidIndex(125, ignore: false)]
		public int? FaxPrintGovernmentLegal { get; set; }

		[OidIndex(126, ignore: false)]
		public int? FaxPrintFolio { get; set; }

		[OidIndex(127, ignore: false)]
		public int? FaxPrintStatement { get; set; }

		[OidIndex(128, ignore: false)]
		public int? FaxPrintOther { get; set; }

		[OidIndex(129, ignore: false)]
		public int? FaxPrint8K { get; set; }

		[OidIndex(130, ignore: false)]
		public int? FaxPrint16K { get; set; }

		/// <summary>
		/// Scan is operation 5 and runs from 131 to 149.
		/// </summary>
		[OidIndex(131, ignore: false)]
		public int? ScanA3W { get; set; }

		[OidIndex(132, ignore: false)]
		public int? ScanA3 { get; set; }

		[OidIndex(133, ignore: false)]
		public int? ScanA4 { get; set; }

		[OidIndex(134, ignore: false)]
		public int? ScanA5 { get; set; }

		[OidIndex(135, ignore: false)]
		public int? ScanA6 { get; set; }

		[OidIndex(136, ignore: false)]
		public int? ScanB4 { get; set; }

		[OidIndex(137, ignore: false)]
		public int? ScanB5 { get; set; }

		[OidIndex(138, ignore: false)]
		public int? ScanLedgerWide { get; set; }

		[OidIndex(139, ignore: false)]
		public int? ScanLedger { get; set; }

		[OidIndex(140, ignore: false)]
		public int? ScanLegal { get; set; }

		[OidIndex(141, ignore: false)]
		public int? ScanLetter { get; set; }

		[OidIndex(142, ignore: false)]
		public int? ScanComputer { get; set; }

		[OidIndex(143, ignore: false)]
		public int? Scan85Square { get; set; }

		[OidIndex(144, ignore: false)]
		public int? ScanGovernmentLegal { get; set; }

		[OidIndex(145, ignore: false)]
		public int? ScanFolio { get; set; }

		[OidIndex(146, ignore: false)]
		public int? ScanStatement { get; set; }

		[OidIndex(147, ignore: false)]
		public int? ScanOther { get; set; }

		[OidIndex(148, ignore: false)]
		public int? Scan8K { get; set; }

		[OidIndex(149, ignore: false)]
		public int? Scan16K { get; set; }

		/// <summary>
		/// CopyScan is operation 6 and runs from 150 to 168.
		/// </summary>
		[OidIndex(150, ignore: false)]
		public int? CopyScanA3W { get; set; }

		[OidIndex(151, ignore: false)]
		public int? CopyScanA3 { get; set; }

		[OidIndex(152, ignore: false)]
		public int? CopyScanA4 { get; set; }

		[OidIndex(153, ignore: false)]
		public int? CopyScanA5 { get; set; }

		[OidIndex(154, ignore: false)]
		public int? CopyScanA6 { get; set; }

		[OidIndex(155, ignore: false)]
		public int? CopyScanB4 { get; set; }

		[OidIndex(156, ignore: false)]
		public int? CopyScanB5 { get; set; }

		[OidIndex(157, ignore: false)]
		public int? CopyScanLedgerWide { get; set; }

		[OidIndex(158, ignore: false)]
		public int? CopyScanLedger { get; set; }

		[OidIndex(159, ignore: false)]
		public int? CopyScanLegal { get; set; }

		[OidIndex(160, ignore: false)]
		public int? CopyScanLetter { get; set; }

		[OidIndex(161, ignore: false)]
		public int? CopyScanComputer { get; set; }

		[OidIndex(162, ignore: false)]
		public int? CopyScan85Square { get; set; }

		[OidIndex(163, ignore: false)]
		public int? CopyScanGovernmentLegal { get; set; }

		[OidIndex(164, ignore: false)]
		public int? CopyScanFolio { get; set; }

		[OidIndex(165, ignore: false)]
		public int? CopyScanStatement { get; set; }

		[OidIndex(166, ignore: false)]
		public int? CopyScanOther { get; set; }

		[OidIndex(167, ignore: false)]
		public int? CopyScan8K { get; set; }

		[OidIndex(168, ignore: false)]
		public int? CopyScan16K { get; set; }

		/// <summary>
		/// FaxScan is operation 7 and runs from 169 to 187.
		/// </summary>
		[OidIndex(169, ignore: false)]
		public int? FaxScanA3W { get; set; }

		[OidIndex(170, ignore: false)]
		public int? FaxScanA3 { get; set; }

		[OidIndex(171, ignore: false)]
		public int? FaxScanA4 { get; set; }

		[OidIndex(172, ignore: false)]
		public int? FaxScanA5 { get; set; }

		[OidIndex(173, ignore: false)]
		public int? FaxScanA6 { get; set; }

		[OidIndex(174, ignore: false)]
		public int? FaxScanB4 { get; set; }

		[OidIndex(175, ignore: false)]
		public int? FaxScanB5 { get; set; }

		[OidIndex(176, ignore: false)]
		public int? FaxScanLedgerWide { get; set; }

		[OidIndex(177, ignore: false)]
		public int? FaxScanLedger { get; set; }

		[OidIndex(178, ignore: false)]
		public int? FaxScanLegal { get; set; }

		[OidIndex(179, ignore: false)]
		public int? FaxScanLetter { get; set; }

		[OidIndex(180, ignore: false)]
		public int? FaxScanComputer { get; set; }

		[OidIndex(181, ignore: false)]
		public int? FaxScan85Square { get; set; }

		[OidIndex(182, ignore: false)]
		public int? FaxScanGovernmentLegal { get; set; }

		[OidIndex(183, ignore: false)]
		public int? FaxScanFolio { get; set; }

		[OidIndex(184, ignore: false)]
		public int? FaxScanStatement { get; set; }

		[OidIndex(185, ignore: false)]
		public int? FaxScanOther { get; set; }

		[OidIndex(186, ignore: false)]
		public int? FaxScan8K { get; set; }

		[OidIndex(187, ignore: false)]
		public int? FaxScan16K { get; set; }

		/// <summary>
		/// ListPrint is operation 8 and ends the grid, with ListPrint16K at 36 + 152 + 18 = 206.
		/// </summary>
		[OidIndex(188, ignore: false)]
		public int? ListPrintA3W { get; set; }

		[OidIndex(189, ignore: false)]
		public int? ListPrintA3 { get; set; }

		[OidIndex(190, ignore: false)]
		public int? ListPrintA4 { get; set; }

		[OidIndex(191, ignore: false)]
		public int? ListPrintA5 { get; set; }

		[OidIndex(192, ignore: false)]
		public int? ListPrintA6 { get; set; }

		[OidIndex(193, ignore: false)]
		public int? ListPrintB4 { get; set; }

		[OidIndex(194, ignore: false)]
		public int? ListPrintB5 { get; set; }

		[OidIndex(195, ignore: false)]
		public int? ListPrintLedgerWide { get; set; }

		[OidIndex(196, ignore: false)]
		public int? ListPrintLedger { get; set; }

		[OidIndex(197, ignore: false)]
		public int? ListPrintLegal { get; set; }

		[OidIndex(198, ignore: false)]
		public int? ListPrintLetter { get; set; }

		[OidIndex(199, ignore: false)]
		public int? ListPrintComputer { get; set; }

		[OidIndex(200, ignore: false)]
		public int? ListPrint85Square { get; set; }

		[OidIndex(201, ignore: false)]
		public int? ListPrintGovernmentLegal { get; set; }

		[OidIndex(202, ignore: false)]
		public int? ListPrintFolio { get; set; }

		[OidIndex(203, ignore: false)]
		public int? ListPrintStatement { get; set; }

		[OidIndex(204, ignore: false)]
		public int? ListPrintOther { get; set; }

		[OidIndex(205, ignore: false)]
		public int? ListPrint8K { get; set; }

		[OidIndex(206, ignore: false)]
		public int? ListPrint16K { get; set; }

		/// <summary>
		/// Numbers 207 and 208 are the large and small paper values with no operation. After them,
		/// each operation gets a large/small pair at 209 + 2 × operation and the number after it.
		/// </summary>
		[OidIndex(207, ignore: false)]
		public int? LargePaper { get; set; }

		[OidIndex(208, ignore: false)]
		public int? SmallPaper { get; set; }

		[OidIndex(209, ignore: false)]
		public int? PrintLargePaper { get; set; }

		[OidIndex(210, ignore: false)]
		public int? PrintSmallPaper { get; set; }

		[OidIndex(211, ignore: false)]
		public int? CopyLargePaper { get; set; }

		[OidIndex(212, ignore: false)]
		public int? CopySmallPaper { get; set; }

		[OidIndex(213, ignore: false)]
		public int? FaxSendLargePaper { get; set; }

		[OidIndex(214, ignore: false)]
		public int? FaxSendSmallPaper { get; set; }

		[OidIndex(215, ignore: false)]
		public int? FaxReceiveLargePaper { get; set; }

		[OidIndex(216, ignore: false)]
		public int? FaxReceiveSmallPaper { get; set; }

		[OidIndex(217, ignore: false)]
		public int? FaxPrintLargePaper { get; set; }

		[OidIndex(218, ignore: false)]
		public int? FaxPrintSmallPaper { get; set; }

		[OidIndex(219, ignore: false)]
		public int? ScanLargePaper { get; set; }

		[OidIndex(220, ignore: false)]
		public int? ScanSmallPaper { get; set; }

		[OidIndex(221, ignore: false)]
		public int? CopyScanLargePaper { get; set; }

		[OidIndex(222, ignore: false)]
		public int? CopyScanSmallPaper { get; set; }

		[OidIndex(223, ignore: false)]
		public int? FaxScanLargePaper { get; set; }

		[OidIndex(224, ignore: false)]
		public int? FaxScanSmallPaper { get; set; }

		/// <summary>
		/// ListPrint is operation 8, so it takes 209 + 16 = 225 for large and 226 for small.
		/// </summary>
		[OidIndex(225, ignore: false)]
		public int? ListPrintLargePaper { get; set; }

		[OidIndex(226, ignore: false)]
		public int? ListPrintSmallPaper { get; set; }

		/// <summary>
		/// Numbers 227 to 234 cover only Print, Copy and FaxPrint, in no grid order. Print, Copy
		/// and FaxPrint continue at 245 to 252.
		/// </summary>
		[OidIndex(227, ignore: false)]
		public int? PrintDoubleSide { get; set; }

		[OidIndex(228, ignore: false)]
		public int? Print2In1DoubleSide { get; set; }

		[OidIndex(229, ignore: false)]
		public int? CopyDoubleSide { get; set; }

		[OidIndex(230, ignore: false)]
		public int? Copy2In1SingleSide { get; set; }

		[OidIndex(231, ignore: false)]
		public int? Copy2In1DoubleSide { get; set; }

		[OidIndex(232, ignore: false)]
		public int? Copy4In1SingleSide { get; set; }

		[OidIndex(233, ignore: false)]
		public int? Copy4In1DoubleSide { get; set; }

		[OidIndex(234, ignore: false)]
		public int? FaxPrintDoubleSide { get; set; }

		/// <summary>
		/// No property uses 235. A3L takes 236 + operation, so ListPrintA3L is 236 + 8 = 244.
		/// </summary>
		[OidIndex(236, ignore: false)]
		public int? PrintA3L { get; set; }

		[OidIndex(237, ignore: false)]
		public int? CopyA3L { get; set; }

		[OidIndex(238, ignore: false)]
		public int? FaxSendA3L { get; set; }

		[OidIndex(239, ignore: false)]
		public int? FaxReceiveA3L { get; set; }

		[OidIndex(240, ignore: false)]
		public int? FaxPrintA3L { get; set; }

		[OidIndex(241, ignore: false)]
		public int? ScanA3L { get; set; }

		[OidIndex(242, ignore: false)]
		public int? CopyScanA3L { get; set; }

		[OidIndex(243, ignore: false)]
		public int? FaxScanA3L { get; set; }

		[OidIndex(244, ignore: false)]
		public int? ListPrintA3L { get; set; }

		/// <summary>
		/// This is the second single/double-side run, 245 to 252, placed after the A3L block.
		/// </summary>
		[OidIndex(245, ignore: false)]
		public int? PrintSingleSide { get; set; }

		[OidIndex(246, ignore: false)]
		public int? Print2In1SingleSide { get; set; }

		[OidIndex(247, ignore: false)]
		public int? Print4In1SingleSide { get; set; }

		[OidIndex(248, ignore: false)]
		public int? Print4In1DoubleSide { get; set; }

		[OidIndex(249, ignore: false)]
		public int? PrintNIn1SingleSide { get; set; }

		[OidIndex(250, ignore: false)]
		public int? PrintNIn1DoubleSide { get; set; }

		[OidIndex(251, ignore: false)]
		public int? CopySingleSide { get; set; }

		[OidIndex(252, ignore: false)]
		public int? FaxPrintSingleSide { get; set; }

		/// <summary>
		/// No property uses 253. Banner takes 254 + operation, running 254 to 262, and its
		/// fax-receive name uses FaxReceived.
		/// </summary>
		[OidIndex(254, ignore: false)]
		public int? PrintBanner { get; set; }

		[OidIndex(255, ignore: false)]
		public int? CopyBanner { get; set; }

		[OidIndex(256, ignore: false)]
		public int? FaxSendBanner { get; set; }

		[OidIndex(257, ignore: false)]
		public int? FaxReceivedBanner { get; set; }

		[OidIndex(258, ignore: false)]
		public int? FaxPrintBanner { get; set; }

		[OidIndex(259, ignore: false)]
		public int? ScanBanner { get; set; }

		[OidIndex(260, ignore: false)]
		public int? CopyScanBanner { get; set; }

		[OidIndex(261, ignore: false)]
		public int? FaxScanBanner { get; set; }

		[OidIndex(262, ignore: false)]
		public int? ListPrintBanner { get; set; }


		/// <summary>
		/// BannerB repeats the banner layout at 264 + operation, and no property uses 263.
		/// </summary>
		[OidIndex(264, ignore: false)]
		public int? PrintBannerB { get; set; }

		[OidIndex(265, ignore: false)]
		public int? CopyBannerB { get; set; }

		[OidIndex(266, ignore: false)]
		public int? FaxSendBannerB { get; set; }

		[OidIndex(267, ignore: false)]
		public int? FaxReceivedBannerB { get; set; }

		[OidIndex(268, ignore: false)]
		public int? FaxPrintBannerB { get; set; }

		[OidIndex(269, ignore: false)]
		public int? ScanBannerB { get; set; }

		[OidIndex(270, ignore: false)]
		public int? CopyScanBannerB { get; set; }

		[OidIndex(271, ignore: false)]
		public int? FaxScanBannerB { get; set; }

		[OidIndex(272, ignore: false)]
		public int? ListPrintBannerB { get; set; }

		/// <summary>
		/// SRA3 takes 274 + operation, with 273 unused, so FaxScanSRA3 is 274 + 7 = 281.
		/// </summary>
		[OidIndex(274, ignore: false)]
		public int? PrintSRA3 { get; set; }

		[OidIndex(275, ignore: false)]
		public int? CopySRA3 { get; set; }

		[OidIndex(276, ignore: false)]
		public int? FaxSendSRA3 { get; set; }

		[OidIndex(277, ignore: false)]
		public int? FaxReceiveSRA3 { get; set; }

		[OidIndex(278, ignore: false)]
		public int? FaxPrintSRA3 { get; set; }

		[OidIndex(279, ignore: false)]
		public int? ScanSRA3 { get; set; }

		[OidIndex(280, ignore: false)]
		public int? CopyScanSRA3 { get; set; }

		[OidIndex(281, ignore: false)]
		public int? FaxScanSRA3 { get; set; }

		[OidIndex(282, ignore: false)]
		public int? ListPrintSRA3 { get; set; }


		/// <summary>
		/// SuperB takes 284 + operation, with 283 unused. ListPrintSuperB at 292 is the highest
		/// number in the class.
		/// </summary>
		[OidIndex(284, ignore: false)]
		public int? PrintSuperB { get; set; }

		[OidIndex(285, ignore: false)]
		public int? CopySuperB { get; set; }

		[OidIndex(286, ignore: false)]
		public int? FaxSendSuperB { get; set; }

		[OidIndex(287, ignore: false)]
		public int? FaxReceiveSuperB { get; set; }

		[OidIndex(288, ignore: false)]
		public int? FaxPrintSuperB { get; set; }

		[OidIndex(289, ignore: false)]
		public int? ScanSuperB { get; set; }

		[OidIndex(290, ignore: false)]
		public int? CopyScanSuperB { get; set; }

		[OidIndex(291, ignore: false)]
		public int? FaxScanSuperB { get; set; }

		[OidIndex(292, ignore: false)]
		public int? ListPrintSuperB { get; set; }

		/// <summary>
		/// Maps one SNMP data block to the value for the property named by property: an enum for
		/// ColorMode, the Int32 read result otherwise, or null when that read fails. The string
		/// switch is case-sensitive and matches nameof results exactly. Any other string, including
		/// names not in this class, still goes through the Int32 read rather than returning null
		/// straight away.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// These preconditions require encodings and its Default to be non-null.
			// Contract.NotNull checks them before any branch runs, so ColorMode requests need them
			// too.
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case nameof(ColorMode):
				{
					// ColorMode comes from the last OID component, not from the block's value. For
					// example, a block whose OID ends in 2 yields the enum value whose underlying
					// value is 2.
					return (ToshibaColorMode)pdu.Oid.Last;
				}
				case nameof(Index):
				{
					// TryGetValueAsInt32 reports whether the read succeeded, and its out result is
					// returned as is.
					if (pdu.TryGetValueAsInt32(out int? n))
						return n;
					// On failure the code falls out of the switch to the final return null instead
					// of throwing.
					break;
				}
				// Every property other than ColorMode and Index lands here, and so does any
				// unknown name.
				default:
				{
					if (pdu.TryGetValueAsInt32(out int? n))
						return n;
					break;
				}
			}
			// This is reached only when TryGetValueAsInt32 fails in the Index branch or the
			// default branch.
			return null;
		}
	}

}
