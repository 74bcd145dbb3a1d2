using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters
{

	/// <summary>
	/// One colour mode's counters. ColorMode comes from the end of the OID, not from a reported
	/// value. Every other property is filled from the object its OidIndex number names. A property
	/// stays null when no Int32 could be read, so null is kept apart from a count of zero.
	/// </summary>
	public sealed class PageCounter
	{

		/// <summary>
		/// Takes no number because its value is the last OID component; see the ColorMode case in
		/// GetPropertyFromPdu.
		/// </summary>
		[OidIndex]
		public ToshibaColorMode ColorMode { get; set; }

		[OidIndex(1, isScalar: false)]
		public int? Index { get; set; }

		/// <summary>
		/// Total is the only property marked Primary. The size, duplex and N-up counters are read
		/// beside it and nothing here sums them into it.
		/// </summary>
		[OidIndex(2, isScalar: false, Primary = true)]
		public int? Total { get; set; }

		/// <summary>
		/// Print through ListPrint, numbered 3 to 11, fix the function order that every later
		/// per-function group repeats: Print, Copy, FaxSend, FaxReceive, FaxPrint, Scan, CopyScan,
		/// FaxScan, ListPrint.
		/// </summary>
		[OidIndex(3, isScalar: false)]
		public int? Print { get; set; }

		[OidIndex(4, isScalar: false)]
		public int? Copy { get; set; }

		[OidIndex(5, isScalar: false)]
		public int? FaxSend { get; set; }

		[OidIndex(6, isScalar: false)]
		public int? FaxReceived { get; set; }

		[OidIndex(7, isScalar: false)]
		public int? FaxPrint { get; set; }

		[OidIndex(8, isScalar: false)]
		public int? Scan { get; set; }

		[OidIndex(9, isScalar: false)]
		public int? CopyScan { get; set; }

		[OidIndex(10, isScalar: false)]
		public int? FaxScan { get; set; }

		[OidIndex(11, isScalar: false)]
		public int? ListPrint { get; set; }


		/// <summary>
		/// Numbers 12 to 35 map to no property. From 36 to 206 there are nine blocks of 19 sizes,
		/// one block per function in the order above. Each block lists A3W, A3, A4 through 16K in
		/// the same order. A counter's number is 36 + 19 × function position + size position,
		/// counting from zero. For example, ScanA4 is 36 + 19 × 5 + 2 = 133. Changing one number
		/// makes that property read a different counter, so renumber by this rule only.
		/// </summary>
		[OidIndex(36, isScalar: false)]
		public int? PrintA3W { get; set; }

		[OidIndex(37, isScalar: false)]
		public int? PrintA3 { get; set; }

		[OidIndex(38, isScalar: false)]
		public int? PrintA4 { get; set; }

		[OidIndex(39, isScalar: false)]
		public int? PrintA5 { get; set; }

		[OidIndex(40, isScalar: false)]
		public int? PrintA6 { get; set; }

		[OidIndex(41, isScalar: false)]
		public int? PrintB4 { get; set; }

		[OidIndex(42, isScalar: false)]
		public int? PrintB5 { get; set; }

		[OidIndex(43, isScalar: false)]
		public int? PrintLedgerWide { get; set; }

		[OidIndex(44, isScalar: false)]
		public int? PrintLedger { get; set; }

		[OidIndex(45, isScalar: false)]
		public int? PrintLegal { get; set; }

		[OidIndex(46, isScalar: false)]
		public int? PrintLetter { get; set; }

		[OidIndex(47, isScalar: false)]
		public int? PrintComputer { get; set; }

		[OidIndex(48, isScalar: false)]
		public int? Print85Square { get; set; }

		[OidIndex(49, isScalar: false)]
		public int? PrintGovernmentLegal { get; set; }

		[OidIndex(50, isScalar: false)]
		public int? PrintFolio { get; set; }

		[OidIndex(51, isScalar: false)]
		public int? PrintStatement { get; set; }

		[OidIndex(52, isScalar: false)]
		public int? PrintOther { get; set; }

		[OidIndex(53, isScalar: false)]
		public int? Print8K { get; set; }

		[OidIndex(54, isScalar: false)]
		public int? Print16K { get; set; }

		/// <summary>
		/// Copy sizes begin at 36 + 19 × 1 = 55.
		/// </summary>
		[OidIndex(55, isScalar: false)]
		public int? CopyA3W { get; set; }

		[OidIndex(56, isScalar: false)]
		public int? CopyA3 { get; set; }

		[OidIndex(57, isScalar: false)]
		public int? CopyA4 { get; set; }

		[OidIndex(58, isScalar: false)]
		public int? CopyA5 { get; set; }

		[OidIndex(59, isScalar: false)]
		public int? CopyA6 { get; set; }

		[OidIndex(60, isScalar: false)]
		public int? CopyB4 { get; set; }

		[OidIndex(61, isScalar: false)]
		public int? CopyB5 { get; set; }

		[OidIndex(62, isScalar: false)]
		public int? CopyLedgerWide { get; set; }

		[OidIndex(63, isScalar: false)]
		public int? CopyLedger { get; set; }

		[OidIndex(64, isScalar: false)]
		public int? CopyLegal { get; set; }

		[OidIndex(65, isScalar: false)]
		public int? CopyLetter { get; set; }

		[OidIndex(66, isScalar: false)]
		public int? CopyComputer { get; set; }

		[OidIndex(67, isScalar: false)]
		public int? Copy85Square { get; set; }

		[OidIndex(68, isScalar: false)]
		public int? CopyGovernmentLegal { get; set; }

		[OidIndex(69, isScalar: false)]
		public int? CopyFolio { get; set; }

		[OidIndex(70, isScalar: false)]
		public int? CopyStatement { get; set; }

		[OidIndex(71, isScalar: false)]
		public int? CopyOther { get; set; }

		[OidIndex(72, isScalar: false)]
		public int? Copy8K { get; set; }

		[OidIndex(73, isScalar: false)]
		public int? Copy16K { get; set; }

		/// <summary>
		/// FaxSend sizes begin at 36 + 19 × 2 = 74.
		/// </summary>
		[OidIndex(74, isScalar: false)]
		public int? FaxSendA3W { get; set; }

		[OidIndex(75, isScalar: false)]
		public int? FaxSendA3 { get; set; }

		[OidIndex(76, isScalar: false)]
		public int? FaxSendA4 { get; set; }

		[OidIndex(77, isScalar: false)]
		public int? FaxSendA5 { get; set; }

		[OidIndex(78, isScalar: false)]
		public int? FaxSendA6 { get; set; }

		[OidIndex(79, isScalar: false)]
		public int? FaxSendB4 { get; set; }

		[OidIndex(80, isScalar: false)]
		public int? FaxSendB5 { get; set; }

		[OidIndex(81, isScalar: false)]
		public int? FaxSendLedgerWide { get; set; }

		[OidIndex(82, isScalar: false)]
		public int? FaxSendLedger { get; set; }

		[OidIndex(83, isScalar: false)]
		public int? FaxSendLegal { get; set; }

		[OidIndex(84, isScalar: false)]
		public int? FaxSendLetter { get; set; }

		[OidIndex(85, isScalar: false)]
		public int? FaxSendComputer { get; set; }

		[OidIndex(86, isScalar: false)]
		public int? FaxSend85Square { get; set; }

		[OidIndex(87, isScalar: false)]
		public int? FaxSendGovernmentLegal { get; set; }

		[OidIndex(88, isScalar: false)]
		public int? FaxSendFolio { get; set; }

		[OidIndex(89, isScalar: false)]
		public int? FaxSendStatement { get; set; }

		[OidIndex(90, isScalar: false)]
		public int? FaxSendOther { get; set; }

		[OidIndex(91, isScalar: false)]
		public int? FaxSend8K { get; set; }

		[OidIndex(92, isScalar: false)]
		public int? FaxSend16K { get; set; }

		/// <summary>
		/// FaxReceive sizes begin at 36 + 19 × 3 = 93.
		/// </summary>
		[OidIndex(93, isScalar: false)]
		public int? FaxReceiveA3W { get; set; }

		[OidIndex(94, isScalar: false)]
		public int? FaxReceiveA3 { get; set; }

		[OidIndex(95, isScalar: false)]
		public int? FaxReceiveA4 { get; set; }

		[OidIndex(96, isScalar: false)]
		public int? FaxReceiveA5 { get; set; }

		[OidIndex(97, isScalar: false)]
		public int? FaxReceiveA6 { get; set; }

		[OidIndex(98, isScalar: false)]
		public int? FaxReceiveB4 { get; set; }

		[OidIndex(99, isScalar: false)]
		public int? FaxReceiveB5 { get; set; }

		[OidIndex(100, isScalar: false)]
		public int? FaxReceiveLedgerWide { get; set; }

		[OidIndex(101, isScalar: false)]
		public int? FaxReceiveLedger { get; set; }

		[OidIndex(102, isScalar: false)]
		public int? FaxReceiveLegal { get; set; }

		[OidIndex(103, isScalar: false)]
		public int? FaxReceiveLetter { get; set; }

		[OidIndex(104, isScalar: false)]
		public int? FaxReceiveComputer { get; set; }

		[OidIndex(105, isScalar: false)]
		public int? FaxReceive85Square { get; set; }

		[OidIndex(106, isScalar: false)]
		public int? FaxReceiveGovernmentLegal { get; set; }

		[OidIndex(107, isScalar: false)]
		public int? FaxReceiveFolio { get; set; }

		[OidIndex(108, isScalar: false)]
		public int? FaxReceiveStatement { get; set; }

		[OidIndex(109, isScalar: false)]
		public int? FaxReceiveOther { get; set; }

		[OidIndex(110, isScalar: false)]
		public int? FaxReceive8K { get; set; }

		[OidIndex(111, isScalar: false)]
		public int? FaxReceive16K { get; set; }

		/// <summary>
		/// FaxPrint sizes begin at 36 + 19 × 4 = 112.
		/// </summary>
		[OidIndex(112, isScalar: false)]
		public int? FaxPrintA3W { get; set; }

		[OidIndex(113, isScalar: false)]
		public int? FaxPrintA3 { get; set; }

		[OidIndex(114, isScalar: false)]
		public int? FaxPrintA4 { get; set; }

		[OidIndex(115, isScalar: false)]
		public int? FaxPrintA5 { get; set; }

		[OidIndex(116, isScalar: false)]
		public int? FaxPrintA6 { get; set; }

		[OidIndex(117, isScalar: false)]
		public int? FaxPrintB4 { get; set; }

		[OidIndex(118, isScalar: false)]
		public int? FaxPrintB5 { get; set; }

		[OidIndex(119, isScalar: false)]
		public int? FaxPrintLedgerWide { get; set; }

		[OidIndex(120, isScalar: false)]
		public int? FaxPrintLedger { get; set; }

		[OidIndex(121, isScalar: false)]
		public int? FaxPrintLegal { get; set; }

		[OidIndex(122, isScalar: false)]
		public int? FaxPrintLetter { get; set; }

		[OidIndex(123, isScalar: false)]
		public int? FaxPrintComputer { get; set; }

		[OidIndex(124, isScalar: false)]
		public int? FaxPrint85Square { get; set; }

		[OidIndex(125, isScalar: false)]
		public int? FaxPrintGovernmentLegal { get; set; }

		[OidIndex(126, isScalar: false)]
		public int? FaxPrintFolio { get; set; }

		[OidIndex(127, isScalar: false)]
		public int? FaxPrintStatement { get; set; }

		[OidIndex(128, isScalar: false)]
		public int? FaxPrintOther { get; set; }

		[OidIndex(129, isScalar: false)]
		public int? FaxPrint8K { get; set; }

		[OidIndex(130, isScalar: false)]
		public int? FaxPrint16K { get; set; }

		/// <summary>
		/// Scan sizes begin at 36 + 19 × 5 = 131.
		/// </summary>
		[OidIndex(131, isScalar: false)]
		public int? ScanA3W { get; set; }

		[OidIndex(132, isScalar: false)]
		public int? ScanA3 { get; set; }

		[OidIndex(133, isScalar: false)]
		public int? ScanA4 { get; set; }

		[OidIndex(134, isScalar: false)]
		public int? ScanA5 { get; set; }

		[OidIndex(135, isScalar: false)]
		public int? ScanA6 { get; set; }

		[OidIndex(136, isScalar: false)]
		public int? ScanB4 { get; set; }

		[OidIndex(137, isScalar: false)]
		public int? ScanB5 { get; set; }

		[OidIndex(138, isScalar: false)]
		public int? ScanLedgerWide { get; set; }

		[OidIndex(139, isScalar: false)]
		public int? ScanLedger { get; set; }

		[OidIndex(140, isScalar: false)]
		public int? ScanLegal { get; set; }

		[OidIndex(141, isScalar: false)]
		public int? ScanLetter { get; set; }

		[OidIndex(142, isScalar: false)]
		public int? ScanComputer { get; set; }

		[OidIndex(143, isScalar: false)]
		public int? Scan85Square { get; set; }

		[OidIndex(144, isScalar: false)]
		public int? ScanGovernmentLegal { get; set; }

		[OidIndex(145, isScalar: false)]
		public int? ScanFolio { get; set; }

		[OidIndex(146, isScalar: false)]
		public int? ScanStatement { get; set; }

		[OidIndex(147, isScalar: false)]
		public int? ScanOther { get; set; }

		[OidIndex(148, isScalar: false)]
		public int? Scan8K { get; set; }

		[OidIndex(149, isScalar: false)]
		public int? Scan16K { get; set; }

		/// <summary>
		/// CopyScan sizes begin at 36 + 19 × 6 = 150.
		/// </summary>
		[OidIndex(150, isScalar: false)]
		public int? CopyScanA3W { get; set; }

		[OidIndex(151, isScalar: false)]
		public int? CopyScanA3 { get; set; }

		[OidIndex(152, isScalar: false)]
		public int? CopyScanA4 { get; set; }

		[OidIndex(153, isScalar: false)]
		public int? CopyScanA5 { get; set; }

		[OidIndex(154, isScalar: false)]
		public int? CopyScanA6 { get; set; }

		[OidIndex(155, isScalar: false)]
		public int? CopyScanB4 { get; set; }

		[OidIndex(156, isScalar: false)]
		public int? CopyScanB5 { get; set; }

		[OidIndex(157, isScalar: false)]
		public int? CopyScanLedgerWide { get; set; }

		[OidIndex(158, isScalar: false)]
		public int? CopyScanLedger { get; set; }

		[OidIndex(159, isScalar: false)]
		public int? CopyScanLegal { get; set; }

		[OidIndex(160, isScalar: false)]
		public int? CopyScanLetter { get; set; }

		[OidIndex(161, isScalar: false)]
		public int? CopyScanComputer { get; set; }

		[OidIndex(162, isScalar: false)]
		public int? CopyScan85Square { get; set; }

		[OidIndex(163, isScalar: false)]
		public int? CopyScanGovernmentLegal { get; set; }

		[OidIndex(164, isScalar: false)]
		public int? CopyScanFolio { get; set; }

		[OidIndex(165, isScalar: false)]
		public int? CopyScanStatement { get; set; }

		[OidIndex(166, isScalar: false)]
		public int? CopyScanOther { get; set; }

		[OidIndex(167, isScalar: false)]
		public int? CopyScan8K { get; set; }

		[OidIndex(168, isScalar: false)]
		public int? CopyScan16K { get; set; }

		/// <summary>
		/// FaxScan sizes begin at 36 + 19 × 7 = 169.
		/// </summary>
		[OidIndex(169, isScalar: false)]
		public int? FaxScanA3W { get; set; }

		[OidIndex(170, isScalar: false)]
		public int? FaxScanA3 { get; set; }

		[OidIndex(171, isScalar: false)]
		public int? FaxScanA4 { get; set; }

		[OidIndex(172, isScalar: false)]
		public int? FaxScanA5 { get; set; }

		[OidIndex(173, isScalar: false)]
		public int? FaxScanA6 { get; set; }

		[OidIndex(174, isScalar: false)]
		public int? FaxScanB4 { get; set; }

		[OidIndex(175, isScalar: false)]
		public int? FaxScanB5 { get; set; }

		[OidIndex(176, isScalar: false)]
		public int? FaxScanLedgerWide { get; set; }

		[OidIndex(177, isScalar: false)]
		public int? FaxScanLedger { get; set; }

		[OidIndex(178, isScalar: false)]
		public int? FaxScanLegal { get; set; }

		[OidIndex(179, isScalar: false)]
		public int? FaxScanLetter { get; set; }

		[OidIndex(180, isScalar: false)]
		public int? FaxScanComputer { get; set; }

		[OidIndex(181, isScalar: false)]
		public int? FaxScan85Square { get; set; }

		[OidIndex(182, isScalar: false)]
		public int? FaxScanGovernmentLegal { get; set; }

		[OidIndex(183, isScalar: false)]
		public int? FaxScanFolio { get; set; }

		[OidIndex(184, isScalar: false)]
		public int? FaxScanStatement { get; set; }

		[OidIndex(185, isScalar: false)]
		public int? FaxScanOther { get; set; }

		[OidIndex(186, isScalar: false)]
		public int? FaxScan8K { get; set; }

		[OidIndex(187, isScalar: false)]
		public int? FaxScan16K { get; set; }

		/// <summary>
		/// ListPrint sizes begin at 36 + 19 × 8 = 188, so ListPrint16K, the last size, is 188 + 18
		/// = 206.
		/// </summary>
		[OidIndex(188, isScalar: false)]
		public int? ListPrintA3W { get; set; }

		[OidIndex(189, isScalar: false)]
		public int? ListPrintA3 { get; set; }

		[OidIndex(190, isScalar: false)]
		public int? ListPrintA4 { get; set; }

		[OidIndex(191, isScalar: false)]
		public int? ListPrintA5 { get; set; }

		[OidIndex(192, isScalar: false)]
		public int? ListPrintA6 { get; set; }

		[OidIndex(193, isScalar: false)]
		public int? ListPrintB4 { get; set; }

		[OidIndex(194, isScalar: false)]
		public int? ListPrintB5 { get; set; }

		[OidIndex(195, isScalar: false)]
		public int? ListPrintLedgerWide { get; set; }

		[OidIndex(196, isScalar: false)]
		public int? ListPrintLedger { get; set; }

		[OidIndex(197, isScalar: false)]
		public int? ListPrintLegal { get; set; }

		[OidIndex(198, isScalar: false)]
		public int? ListPrintLetter { get; set; }

		[OidIndex(199, isScalar: false)]
		public int? ListPrintComputer { get; set; }

		[OidIndex(200, isScalar: false)]
		public int? ListPrint85Square { get; set; }

		[OidIndex(201, isScalar: false)]
		public int? ListPrintGovernmentLegal { get; set; }

		[OidIndex(202, isScalar: false)]
		public int? ListPrintFolio { get; set; }

		[OidIndex(203, isScalar: false)]
		public int? ListPrintStatement { get; set; }

		[OidIndex(204, isScalar: false)]
		public int? ListPrintOther { get; set; }

		[OidIndex(205, isScalar: false)]
		public int? ListPrint8K { get; set; }

		[OidIndex(206, isScalar: false)]
		public int? ListPrint16K { get; set; }

		/// <summary>
		/// 207 and 208 are the large and small pair across all functions. From 209 each function
		/// gets its own pair in function order, with large at 209 + 2 × position and small one
		/// higher. For example, ScanLargePaper is 209 + 2 × 5 = 219.
		/// </summary>
		[OidIndex(207, isScalar: false)]
		public int? LargePaper { get; set; }

		[OidIndex(208, isScalar: false)]
		public int? SmallPaper { get; set; }

		[OidIndex(209, isScalar: false)]
		public int? PrintLargePaper { get; set; }

		[OidIndex(210, isScalar: false)]
		public int? PrintSmallPaper { get; set; }

		[OidIndex(211, isScalar: false)]
		public int? CopyLargePaper { get; set; }

		[OidIndex(212, isScalar: false)]
		public int? CopySmallPaper { get; set; }

		[OidIndex(213, isScalar: false)]
		public int? FaxSendLargePaper { get; set; }

		[OidIndex(214, isScalar: false)]
		public int? FaxSendSmallPaper { get; set; }

		[OidIndex(215, isScalar: false)]
		public int? FaxReceiveLargePaper { get; set; }

		[OidIndex(216, isScalar: false)]
		public int? FaxReceiveSmallPaper { get; set; }

		[OidIndex(217, isScalar: false)]
		public int? FaxPrintLargePaper { get; set; }

		[OidIndex(218, isScalar: false)]
		public int? FaxPrintSmallPaper { get; set; }

		[OidIndex(219, isScalar: false)]
		public int? ScanLargePaper { get; set; }

		[OidIndex(220, isScalar: false)]
		public int? ScanSmallPaper { get; set; }

		[OidIndex(221, isScalar: false)]
		public int? CopyScanLargePaper { get; set; }

		[OidIndex(222, isScalar: false)]
		public int? CopyScanSmallPaper { get; set; }

		[OidIndex(223, isScalar: false)]
		public int? FaxScanLargePaper { get; set; }

		[OidIndex(224, isScalar: false)]
		public int? FaxScanSmallPaper { get; set; }

		[OidIndex(225, isScalar: false)]
		public int? ListPrintLargePaper { get; set; }

		[OidIndex(226, isScalar: false)]
		public int? ListPrintSmallPaper { get; set; }

		/// <summary>
		/// 227 to 234 cover duplex and N-up only for the functions named, with no regular stride.
		/// Each number here has to be checked on its own, not derived from a neighbour.
		/// </summary>
		[OidIndex(227, isScalar: false)]
		public int? PrintDoubleSide { get; set; }

		[OidIndex(228, isScalar: false)]
		public int? Print2In1DoubleSide { get; set; }

		[OidIndex(229, isScalar: false)]
		public int? CopyDoubleSide { get; set; }

		[OidIndex(230, isScalar: false)]
		public int? Copy2In1SingleSide { get; set; }

		[OidIndex(231, isScalar: false)]
		public int? Copy2In1DoubleSide { get; set; }

		[OidIndex(232, isScalar: false)]
		public int? Copy4In1SingleSide { get; set; }

		[OidIndex(233, isScalar: false)]
		public int? Copy4In1DoubleSide { get; set; }

		[OidIndex(234, isScalar: false)]
		public int? FaxPrintDoubleSide { get; set; }

		/// <summary>
		/// 235 maps to no property. 236 to 244 hold A3L, one per function at 236 + position in the
		/// usual order, so ScanA3L is 236 + 5 = 241.
		/// </summary>
		[OidIndex(236, isScalar: false)]
		public int? PrintA3L { get; set; }

		[OidIndex(237, isScalar: false)]
		public int? CopyA3L { get; set; }

		[OidIndex(238, isScalar: false)]
		public int? FaxSendA3L { get; set; }

		[OidIndex(239, isScalar: false)]
		public int? FaxReceiveA3L { get; set; }

		[OidIndex(240, isScalar: false)]
		public int? FaxPrintA3L { get; set; }

		[OidIndex(241, isScalar: false)]
		public int? ScanA3L { get; set; }

		[OidIndex(242, isScalar: false)]
		public int? CopyScanA3L { get; set; }

		[OidIndex(243, isScalar: false)]
		public int? FaxScanA3L { get; set; }

		[OidIndex(244, isScalar: false)]
		public int? ListPrintA3L { get; set; }

		/// <summary>
		/// Single-side and N-up counters resume at 245 after the A3L block and, like 227 to 234,
		/// follow no stride. 253 maps to no property.
		/// </summary>
		[OidIndex(245, isScalar: false)]
		public int? PrintSingleSide { get; set; }

		[OidIndex(246, isScalar: false)]
		public int? Print2In1SingleSide { get; set; }

		[OidIndex(247, isScalar: false)]
		public int? Print4In1SingleSide { get; set; }

		[OidIndex(248, isScalar: false)]
		public int? Print4In1DoubleSide { get; set; }

		[OidIndex(249, isScalar: false)]
		public int? PrintNIn1SingleSide { get; set; }

		[OidIndex(250, isScalar: false)]
		public int? PrintNIn1DoubleSide { get; set; }

		[OidIndex(251, isScalar: false)]
		public int? CopySingleSide { get; set; }

		[OidIndex(252, isScalar: false)]
		public int? FaxPrintSingleSide { get; set; }

		/// <summary>
		/// Banner, BannerB, SRA3 and SuperB each take nine numbers in function order, starting at
		/// 254, 264, 274 and 284. The numbers 263, 273 and 283 between them map to no property.
		/// </summary>
		[OidIndex(254, isScalar: false)]
		public int? PrintBanner { get; set; }

		[OidIndex(255, isScalar: false)]
		public int? CopyBanner { get; set; }

		[OidIndex(256, isScalar: false)]
		public int? FaxSendBanner { get; set; }

		[OidIndex(257, isScalar: false)]
		public int? FaxReceivedBanner { get; set; }

		[OidIndex(258, isScalar: false)]
		public int? FaxPrintBanner { get; set; }

		[OidIndex(259, isScalar: false)]
		public int? ScanBanner { get; set; }

		[OidIndex(260, isScalar: false)]
		public int? CopyScanBanner { get; set; }

		[OidIndex(261, isScalar: false)]
		public int? FaxScanBanner { get; set; }

		[OidIndex(262, isScalar: false)]
		public int? ListPrintBanner { get; set; }


		/// <summary>
		/// BannerB starts at 264, so ScanBannerB is 264 + 5 = 269.
		/// </summary>
		[OidIndex(264, isScalar: false)]
		public int? PrintBannerB { get; set; }

		[OidIndex(265, isScalar: false)]
		public int? CopyBannerB { get; set; }

		[OidIndex(266, isScalar: false)]
		public int? FaxSendBannerB { get; set; }

		[OidIndex(267, isScalar: false)]
		public int? FaxReceivedBannerB { get; set; }

		[OidIndex(268, isScalar: false)]
		public int? FaxPrintBannerB { get; set; }

		[OidIndex(269, isScalar: false)]
		public int? ScanBannerB { get; set; }

		[OidIndex(270, isScalar: false)]
		public int? CopyScanBannerB { get; set; }

		[OidIndex(271, isScalar: false)]
		public int? FaxScanBannerB { get; set; }

		[OidIndex(272, isScalar: false)]
		public int? ListPrintBannerB { get; set; }

		/// <summary>
		/// SRA3 starts at 274, so ScanSRA3 is 274 + 5 = 279.
		/// </summary>
		[OidIndex(274, isScalar: false)]
		public int? PrintSRA3 { get; set; }

		[OidIndex(275, isScalar: false)]
		public int? CopySRA3 { get; set; }

		[OidIndex(276, isScalar: false)]
		public int? FaxSendSRA3 { get; set; }

		[OidIndex(277, isScalar: false)]
		public int? FaxReceiveSRA3 { get; set; }

		[OidIndex(278, isScalar: false)]
		public int? FaxPrintSRA3 { get; set; }

		[OidIndex(279, isScalar: false)]
		public int? ScanSRA3 { get; set; }

		[OidIndex(280, isScalar: false)]
		public int? CopyScanSRA3 { get; set; }

		[OidIndex(281, isScalar: false)]
		public int? FaxScanSRA3 { get; set; }

		[OidIndex(282, isScalar: false)]
		public int? ListPrintSRA3 { get; set; }


		/// <summary>
		/// SuperB starts at 284, so ListPrintSuperB, the last function, is 284 + 8 = 292.
		/// </summary>
		[OidIndex(284, isScalar: false)]
		public int? PrintSuperB { get; set; }

		[OidIndex(285, isScalar: false)]
		public int? CopySuperB { get; set; }

		[OidIndex(286, isScalar: false)]
		public int? FaxSendSuperB { get; set; }

		[OidIndex(287, isScalar: false)]
		public int? FaxReceiveSuperB { get; set; }

		[OidIndex(288, isScalar: false)]
		public int? FaxPrintSuperB { get; set; }

		[OidIndex(289, isScalar: false)]
		public int? ScanSuperB { get; set; }

		[OidIndex(290, isScalar: false)]
		public int? CopyScanSuperB { get; set; }

		[OidIndex(291, isScalar: false)]
		public int? FaxScanSuperB { get; set; }

		[OidIndex(292, isScalar: false)]
		public int? ListPrintSuperB { get; set; }

		/// <summary>
		/// Turns one received value into the value for the named property, or null when it cannot
		/// be read. Both contracts run before the switch. A table without a Default encoding
		/// therefore fails for every property, including the numeric ones.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");

			// The cases use nameof, so renaming ColorMode or Index keeps its case in step. Any
			// other name, including every counter, falls to default.
			switch (property)
			{
				case nameof(ColorMode):
				{
					// An enum cast does no range check, so an OID suffix that matches no
					// ToshibaColorMode member still yields a value rather than throwing.
					var type = (ToshibaColorMode)pdu.Oid.Last;
					return type;
				}
				// Index is read exactly as a counter is, as an Int32 value.
				case nameof(Index):
				{
					if (pdu.TryGetValueAsInt32(out int? n))
						return n;
					break;
				}
				default:
				{
					// When TryGetValueAsInt32 fails, control ends at the null return, so the
					// counter stays null rather than zero.
					if (pdu.TryGetValueAsInt32(out int? n))
						return n;
					break;
				}
			}
			return null;
		}
	}

}
